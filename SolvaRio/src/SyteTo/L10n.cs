/*
 * Holds the shared static data for a localization layer. Two tables map the twenty-two keys
 * XR_Container_000 through XR_Container_021 to Spanish and Chinese biome names, and Es maps
 * English mod-settings and menu strings to Spanish. Every table and cache uses exact,
 * case-sensitive string equality, so a key that differs only in case or spacing finds no entry.
 * Alongside the tables sits the state the class keeps: a Harmony instance with a patch flag, two
 * font slots each paired with a tried flag, reflection handles on the game's Localization fields,
 * and ConcurrentDictionary caches for translated strings and compiled regular expressions. Because
 * every member is static, this state lasts for the whole process and is shared by all callers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;

namespace SyteTo;

internal static partial class L10n
{
    // ------------------------------------------------------------------
    //  DICCIONARIO ID → ES
    // ------------------------------------------------------------------
    internal static readonly Dictionary<string, string> GenesisSpanishByKey = new()
    {
        { "XR_Container_000", "BIOMA ACUATICO" },
        { "XR_Container_001", "BIOMA DESERTICO" },
        { "XR_Container_002", "BIOMA VOLCANICO/LAVA" },
        { "XR_Container_003", "BIOMA TORRIDO/OXIGENO" },
        { "XR_Container_004", "BIOMA ÁRIDO/MÉTANO" },
        { "XR_Container_005", "BIOMA HALLELUJAH/SULFURO" },
        { "XR_Container_006", "BIOMA ENANO/HIDROGENO" },
        { "XR_Container_007", "BIOMA GAS-GIGANTE/HELIO3" },
        { "XR_Container_008", "BIOMA FRIO" },
        { "XR_Container_009", "BIOMA OCEANICO" },
        { "XR_Container_010", "BIOMA ABISMAL" },
        { "XR_Container_011", "BIOMA CENIZA" },
        { "XR_Container_012", "BIOMA SELVA" },
        { "XR_Container_013", "GRANDES NUBES/AMONIACO" },
        { "XR_Container_014", "BIOMA HIELO/XENON" },
        { "XR_Container_015", "BIOMA MAR ROJO" },
        { "XR_Container_016", "BIOMA VIOLETA" },
        { "XR_Container_017", "BIOMA BOSQUE DEL LOTO" },
        { "XR_Container_018", "BIOMA ÁRIDO EN CARNE" },
        { "XR_Container_019", "BIOMA GENERICO A" },
        { "XR_Container_020", "BIOMA GENERICO B" },
        { "XR_Container_021", "BIOMA GENERICO C" },
    };

    // ── ID → chino ──
    private static readonly Dictionary<string, string> GenesisChineseByKey = new()
    {
        { "XR_Container_000", "海洋原生态" },
        { "XR_Container_001", "砂砾荒漠" },
        { "XR_Container_002", "熔岩炽炎" },
        { "XR_Container_003", "富氧酷暑" },
        { "XR_Container_004", "富甲一方" },
        { "XR_Container_005", "硫磺之主" },
        { "XR_Container_006", "燃爆高丘" },
        { "XR_Container_007", "氦大万象" },
        { "XR_Container_008", "酷寒之境" },
        { "XR_Container_009", "粘稠洋面" },
        { "XR_Container_010", "不见海底" },
        { "XR_Container_011", "郁郁寡欢" },
        { "XR_Container_012", "生生不息" },
        { "XR_Container_013", "黄云漫天" },
        { "XR_Container_014", "氙之恋歌" },
        { "XR_Container_015", "红色冲击" },
        { "XR_Container_016", "紫色幻梦" },
        { "XR_Container_017", "莲之幻海" },
        { "XR_Container_018", "寸草不生" },
        { "XR_Container_019", "苟延残喘A" },
        { "XR_Container_020", "苟延残喘B" },
        { "XR_Container_021", "苟延残喘C" },
    };

    // ------------------------------------------------------------------
    //  DICCIONARIO ES explícito para textos del menú Mod Settings
    // ------------------------------------------------------------------
    internal static readonly Dictionary<string, string> Es = new(StringComparer.Ordinal)
    {
        {"Reload translations", "Recargar traducciones"},
        {"Core Systems", "Sistemas de Ni\u00facleo"},
        {"Generated Map", "Mapa Generado"},
        {"Enables the Genesis edit system to modify existing planets.", "Habilita el sistema de edición Genesis para modificar planetas existentes."},
        {"Custom Colliders", "Colliders Personalizados"},
        {"Enables loading of custom collider database and handling.", "Habilita la carga de base de datos y manejo de colliders personalizados."},
        {"Abyssal Transition Fix", "Fix Transición Abisal"},
        {"Fixes abyssal space + atmosphere issues.", "Solucion al espacio abisal + a la atmosfera."},
        {"Cloud Repaint", "Repintado de Nubes"},
        {"Adds new foreign cloud rendering feature.", "A\u00f1ade funcionalidad al renderizado de nube foránea."},
        {"Ocean Bright Fix", "Fix Abismo Brillante"},
        {"Fixes absurd bright due to ocean SSS despite low sunlight.", "Solucion absurda del brillo por el oceano SSS a pesar de la poca luz solar."},
        {"Natural V2", "Natural V2"},
        {"Natural detail update v2.", "Actualizaci\u00f3n de detalles naturales v2."},
        {"Shader Optimization Framework", "Marco de Optimizaci\u00f3n de Sombreadores"},
        {"Physical material property overrides", "Anulaciones de propiedades de material f\u00edsico"},
        {"Density", "Densidad"},
        {"Friction", "Fricci\u00f3n"},
        {"Mining", "Miner\u00eda"},
        {"Moisture", "Humedad"},
        {"Thermal", "Termal"},
        {"Fertility", "Fertilidad"},
        {"N Element", "N (Nitr\u00f3geno)"},
        {"P Element", "P (F\u00f3sforo)"},
        {"K Element", "K (Potasio)"},
        {"Mg Element", "Mg (Magnesio)"},
        {"Ca Element", "Ca (Calcio)"},
        {"N Corrosive", "N Corrosivo"},
        {"Seed Culture", "Cultivo de Semillas"},
        {"Enable All", "Activar Todo"},
        {"Disable All", "Desactivar Todo"},
        {"GALAXY MENU", "MENÚ GALÁCTICO"},
        {"VERSỊON 2.7.0 READY", "VERSIÓN 2.7.0 LISTA"},
        {"CLOSE MENU", "CERRAR MENÚ"},
        {"Download New Game", "Descargar Nuevo Juego"},
        {"Single Match", "Nueva Partida"},
        {"Enter Cluster", "Crear Nueva Partida"},
        {"Random Cluster", "Aleatorio"},
        {"Dyson Sandbox", "Sandbox Dyson"},
        {"Local Cloud Cluster", "Clúster Local"},
        {"Multiplayer Online", "Multijugador Online"},
        {"Mods Loader", "Cargador de Mods"},
        {"Options", "Opciones"},
        {"System Download", "Descarga del sistema"},
        {"Reboot", "Reiniciar"},
        {"EXIT", "SALIR"},
    };

    // Cache para traducciones explícitas ES (evita lookups repetidos)
    private static readonly ConcurrentDictionary<string, string> EsCache =
        new ConcurrentDictionary<string, string>(StringComparer.Ordinal);

    // Cosas que hay que parchear
    private static Harmony languagePatches;
    /// <summary>
    /// This flag starts false and sits beside the languagePatches Harmony instance. Because it is
    /// static, once it is set it stays set for the rest of the process and every caller sees the
    /// same value.
    /// </summary>
    private static bool genesisJsonPatched;

    // ── Fuente china del menú ──
    private static UnityEngine.Font menuChineseFont;
    /// <summary>
    /// A null menuChineseFont cannot show on its own whether a lookup was never made or was made
    /// and found nothing. This flag starts false and is the field that can record that an attempt
    /// happened.
    /// </summary>
    private static bool menuFontTried;

    // ── Fuente CJK ──
    private static UnityEngine.Font chineseFont;
    /// <summary>
    /// The general CJK font slot chineseFont uses the same pairing. It is kept apart from the menu
    /// font fields, so each slot carries its own attempt state.
    /// </summary>
    private static bool triedFont;

    // ── Strings nativos del juego ──
    private static readonly FieldInfo NativeNames = AccessTools.Field(typeof(Localization), "names");
    /// <summary>
    /// Both handles are resolved once, when the class is first initialized, by field name through
    /// Harmony's AccessTools.Field, which also finds non-public fields. If Localization has no
    /// field named "names" or "strings", the handle is null instead of an exception being thrown.
    /// </summary>
    private static readonly FieldInfo NativeStrings = AccessTools.Field(typeof(Localization), "strings");

    // ── Cachés ──
    private static readonly ConcurrentDictionary<string, string> Cache = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);
    /// <summary>
    /// Like Cache above, this map is keyed with ordinal comparison, so each distinct string, down
    /// to its case, gets its own Regex entry. ConcurrentDictionary lets several threads read and
    /// add entries without an outside lock.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Regex> Patterns = new ConcurrentDictionary<string, Regex>(StringComparer.Ordinal);
}
