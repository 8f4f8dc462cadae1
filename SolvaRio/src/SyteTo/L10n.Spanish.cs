/*
 * Rewrites game text for the active UI language through Harmony postfixes on
 * Localization.Translate, on the galaxy-select screen, and on two optional TranslateUtils JSON
 * methods when that type can be resolved. Each Translate result goes through SpanishTranslation,
 * which picks a path from the current LCID. Chinese uses its own tables. Spanish uses keyed
 * tables, then a converter that pivots through an English form. English locales only replace
 * results that still contain Han. The converter caches what it changes. InstallSpanish must run
 * first, because TryInstallGenesisJson does nothing until the Harmony instance is stored.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

namespace SyteTo;

internal static partial class L10n {
    /// <summary>
    /// The mask keeps the low 10 bits (primary language id), so 1033 &amp; 1023 = 9 is English and
    /// 3082 &amp; 1023 = 10 is Spanish, whatever the regional sublanguage.
    /// </summary>
    internal static bool EnglishLocale(int lcid) => (lcid & 1023) == 9;

    /// <summary>
    /// Only CJK Unified Ideographs U+4E00–U+9FFF count as Han; a null string gives null == true,
    /// which is false.
    /// </summary>
    private static bool HasHan(string text) => text?.Any(c => c >= '\u4E00' && c <= '\u9FFF') == true;
    internal static bool SpanishLocale(int lcid) => (lcid & 1023) == 10;
    internal static bool IsSpanish => SpanishLocale(Localization.CurrentLanguageLCID);

    /// <summary>
    /// Safe to call repeatedly: it returns early without setting the flag while no Harmony instance
    /// is stored or the type cannot be resolved, so a later call can retry.
    /// </summary>
    internal static void TryInstallGenesisJson() {
        if (genesisJsonPatched || languagePatches == null) return;
        Type translateUtils = AccessTools.TypeByName("ProjectGenesis.Utils.TranslateUtils");
        if (translateUtils == null) return;
        foreach (string methodName in new[] { "TranslateFromJson", "TranslateFromJsonSpecial" }) {
            MethodInfo method = AccessTools.Method(translateUtils, methodName, new[] { typeof(string) });
            // Priority.Last makes this postfix run after other postfixes on the same method, so it
            // sees and can overwrite their result.
            if (method != null) languagePatches.Patch(method, postfix: new HarmonyMethod(typeof(L10n), nameof(SpanishTranslation)) { priority = Priority.Last });
        }
        genesisJsonPatched = true;
    }

    internal static void InstallSpanish(Harmony h) {
        // Stored before TryInstallGenesisJson, which needs this instance to patch anything.
        languagePatches = h;
        TryInstallGenesisJson();
        h.Patch(AccessTools.Method(typeof(Localization), nameof(Localization.Translate), new[] { typeof(string) }),
            postfix: new HarmonyMethod(typeof(L10n), nameof(SpanishTranslation)));
        h.Patch(AccessTools.Method(typeof(UIGalaxySelect), "_OnOpen"),
            postfix: new HarmonyMethod(typeof(L10n), nameof(LocalizeGalaxyMenu)) { priority = Priority.Last, after = ["org.LoShin.GenesisBook", "dsp.galactic-scale.2"] });
    }

    /// <summary>
    /// Harmony passes the Translate argument (the key) as __0 and the returned text as __result.
    /// The branches are checked in order: Chinese, keyed Spanish tables, the English Han cleanup,
    /// then general Spanish conversion.
    /// </summary>
    private static void SpanishTranslation(string __0, ref string __result) {
        if (IsChinese) {
            if (__0 != null && GenesisChineseByKey.TryGetValue(__0, out string genesisChinese)) {
                __result = genesisChinese;
                return;
            }
            string zh = Chinese(__0);
            // Converting the key is tried first; only when that leaves the key unchanged is the
            // already-rendered result converted instead.
            if (zh != __0) __result = zh; else __result = Chinese(__result);
            return;
        }
        // Exact keyed entries win over any pattern-based conversion.
        if (IsSpanish && __0 != null && (GenesisSpanishByKey.TryGetValue(__0, out string spanish) || Es.TryGetValue(__0, out spanish))) { __result = spanish; return; }
        // This applies only to an English locale whose result still contains Han. Other
        // non-Spanish locales are left untouched by the return below.
        if (!IsSpanish && EnglishLocale(Localization.CurrentLanguageLCID) && HasHan(__result)) {
            // Preserve English UI pages when major-mod prefixes change the
            // translation key. Translate the Han key first, then the rendered
            // original text, and never replace Han with an empty value.
            string translated = English(__0);
            if (HasHan(translated) || string.IsNullOrEmpty(translated)) translated = English(__result);
            if (!HasHan(translated) && !string.IsNullOrEmpty(translated)) __result = translated;
            return;
        }
        // Every non-Spanish locale that reaches this point keeps the game's own result.
        if (!IsSpanish) return;
        string converted = Spanish(__0);
        if (converted != __0) __result = converted; else __result = Spanish(__result);
    }

    /// <summary>
    /// Null or whitespace input comes back as-is. Only changed results are cached, and adding stops
    /// at 4096 entries, so untranslatable or overflow strings are converted again on every call.
    /// </summary>
    internal static string Spanish(string value) {
        if (string.IsNullOrWhiteSpace(value)) return value;
        if (EsCache.TryGetValue(value, out string cached)) return cached;
        cached = SpanishConvert(value);
        if (cached != value && EsCache.Count < 4096) EsCache.TryAdd(value, cached);
        return cached;
    }

    /// <summary>
    /// Checks run in order: an exact table hit, a table hit on the English form, then structural
    /// splits, English sentence templates, known prefixes and suffixes, the " · " split, native
    /// text, and finally the English form.
    /// </summary>
    private static string SpanishConvert(string value) {
        if (Es.TryGetValue(value, out string exact)) return exact;
        string en = English(value);
        // The English form is the pivot for input that is not English, such as Han text that only
        // the English tables know.
        if (en != value && Es.TryGetValue(en, out exact)) return exact;
        // Each line goes through the cached Spanish separately, so "A\nB" becomes Spanish("A") +
        // "\n" + Spanish("B").
        if (value.Contains('\n')) return string.Join("\n", value.Split('\n').Select(Spanish));
        // Surrounding whitespace is kept verbatim. For "  Tier 3 ", start = 2 and end = 8, so "  "
        // and " " wrap Spanish("Tier 3").
        if (value.Trim() != value) {
            int start = value.Length - value.TrimStart().Length;
            int end = value.TrimEnd().Length;
            return value.Substring(0, start) + Spanish(value.Trim()) + value.Substring(end);
        }
        // All templates below match the English form, not the raw input.
        string s = en;
        // Both separators are normalized to " — ". For "Assembler - Pro" the result is
        // Spanish("Assembler") + " — " + Spanish("Pro").
        Match m = Match(s, @"^(.+) (—| -) (Normal|Advanced|Pro|Stellar|Zirconium|Cybernetic|Thermocybernetic)$");
        if (m.Success) return Spanish(m.Groups[1].Value) + " — " + Spanish(m.Groups[3].Value);
        m = Match(s, @"^First (.+)$"); if (m.Success) return "Primera producción: " + Spanish(m.Groups[1].Value);
        m = Match(s, @"^At \{0\}, you produced your first (.+)\.$"); if (m.Success) return "A las {0}, produjiste por primera vez: " + Spanish(m.Groups[1].Value) + ".";
        m = Match(s, @"^Produce your first (.+)\.$"); if (m.Success) return "Produce por primera vez: " + Spanish(m.Groups[1].Value) + ".";
        m = Match(s, @"^Produce 1 (.+)$"); if (m.Success) return "Produce 1: " + Spanish(m.Groups[1].Value);
        m = Match(s, @"^(.+) deposit$"); if (m.Success) return "Depósito de " + Spanish(m.Groups[1].Value);
        m = Match(s, @"^Show (.+) Vein Labels$"); if (m.Success) return "Mostrar etiquetas de vetas de " + Spanish(m.Groups[1].Value);
        // Numbers are copied, not recursed. "Requires a tier 3 furnace or higher." becomes
        // "Requiere un horno de nivel 3 o superior."
        m = Match(s, @"^Requires a tier (\d+)( furnace| assembler) or higher\.$"); if (m.Success) return "Requiere " + (m.Groups[2].Value == " furnace" ? "un horno" : "una ensambladora") + " de nivel " + m.Groups[1].Value + " o superior.";
        m = Match(s, @"^An alternative production route for (.+)\.$"); if (m.Success) return "Ruta de producción alternativa para " + Spanish(m.Groups[1].Value) + ".";
        m = Match(s, @"^Produce (.+) using the listed inputs\.$"); if (m.Success) return "Produce " + Spanish(m.Groups[1].Value) + " con los ingredientes indicados.";
        m = Match(s, @"^Increases Icarus's hand-crafting speed by (\d+)%\. Does not affect factory machines\.$"); if (m.Success) return "Aumenta la velocidad de fabricación manual de Ícaro un " + m.Groups[1].Value + "%. No afecta a las máquinas de la fábrica.";
        m = Match(s, @"^Increase maximum cruising speed to (\d+) m/s\.$"); if (m.Success) return "Aumenta la velocidad máxima de crucero a " + m.Groups[1].Value + " m/s.";
        m = Match(s, @"^Increase Solar Sail lifetime by (\d+) seconds\. Early upgrades target 15 minutes total; later upgrades remain available\.$"); if (m.Success) return "Aumenta la vida útil de las velas solares en " + m.Groups[1].Value + " segundos. Las primeras mejoras buscan un total de 15 minutos; las posteriores siguen disponibles.";
        // The second group is optional; when it is absent, Groups[2].Success is false and no tier
        // list is appended.
        m = Match(s, @"^Normal-route industrial tier: ([\d]+)\.(?: Available recipe tiers: ([\d /]+)\.)?$"); if (m.Success) return "Nivel industrial de la ruta normal: " + m.Groups[1].Value + "." + (m.Groups[2].Success ? " Niveles de recetas disponibles: " + m.Groups[2].Value + "." : "");
        m = Match(s, @"^Undo: (\d+) constructions dismantled; (\d+) changed/removed entries skipped; (\d+) blocked \(kept for retry\)\.$"); if (m.Success) return "Deshecho: " + m.Groups[1].Value + " construcciones desmontadas; " + m.Groups[2].Value + " entradas modificadas/eliminadas omitidas; " + m.Groups[3].Value + " bloqueadas (se conservan para reintentar).";
        // Only the first segment is translated; the text after the second " · " is copied
        // unchanged.
        m = Match(s, @"^GRAPHICS · active: (.+) · (.+)$"); if (m.Success) return "GRÁFICOS · activo: " + Spanish(m.Groups[1].Value) + " · " + m.Groups[2].Value;
        m = Match(s, @"^GPU API: (.+) · settings affect rendering, not factory ticks\.$"); if (m.Success) return "API gráfica: " + m.Groups[1].Value + " · los ajustes afectan al renderizado, no a la simulación de la fábrica.";
        m = Match(s, @"^Multiplayer: the host controls stacks\. Current host limits: (.+) / (.+)$"); if (m.Success) return "Multijugador: el anfitrión controla el apilado. Límites actuales: " + m.Groups[1].Value + " / " + m.Groups[2].Value;
        // Both "Utilities" and "Essentials" render as "Essentials".
        m = Match(s, @"^(?:Utilities|Essentials) comparison: (BEFORE|AFTER) · keep camera and game speed unchanged · (.+) s$"); if (m.Success) return "Comparación de Essentials: " + Spanish(m.Groups[1].Value) + " · conserva la cámara y la velocidad del juego · " + m.Groups[2].Value + " s";
        // Only that one fixed sentence inside the captured text is translated; the rest of the
        // capture is kept.
        m = Match(s, @"^(Before|After): (.+)$"); if (m.Success) return Spanish(m.Groups[1].Value) + ": " + m.Groups[2].Value.Replace("Same camera; game-speed or factory activity changes can still affect results.", Spanish("Same camera; game-speed or factory activity changes can still affect results."));
        m = Match(s, @"^More buildings  (.+)  ›$"); if (m.Success) return "Más edificios  " + m.Groups[1].Value + "  ›";
        m = Match(s, @"^Settings shortcut: (.+) \(configurable in BepInEx\)\.$"); if (m.Success) return "Atajo de ajustes: " + m.Groups[1].Value + " (configurable en BepInEx).";
        m = Match(s, "^Astral: queued (.+)\\. Supply the laboratory to begin research\\.$"); if (m.Success) return "Astral: " + Spanish(m.Groups[1].Value) + " en la cola. Abastece el laboratorio para comenzar la investigación.";
        m = Match(s, "^Undo unavailable: unsupported Nebula dismantle API\\. (.+)$"); if (m.Success) return "No se puede deshacer: API de desmontaje de Nebula no compatible. " + m.Groups[1].Value;
        m = Match(s, @"^(.+) or higher$"); if (m.Success) return Spanish(m.Groups[1].Value) + " o superior";
        // The prefix and the remainder are translated separately. Spanish("Tier ") still works
        // without a table entry, because the trailing space is preserved by the trimming branch
        // while "Tier" is looked up.
        foreach (string prefix in new[] { "Screen size: ", "LOD bias: ", "FPS cap: ", "Depth of field: ", "Shadow distance: ", "Particle visual distance: ", "Astral difficulty: ", "Tier ", "Ghost sorter connections and Shift-drag: ", "Additional power consumption: " })
            if (s.StartsWith(prefix, StringComparison.Ordinal)) return Spanish(prefix) + Spanish(s.Substring(prefix.Length));
        const string extensionTail = " Need more power? Solar Sails generate more power in Astral. Explore Orbital Production and Ray Receivers to expand your energy supply.";
        // The fixed tail is moved to its own line, with its leading space trimmed before
        // translation.
        if (s.EndsWith(extensionTail, StringComparison.Ordinal)) return Spanish(s.Substring(0, s.Length - extensionTail.Length)) + "\n" + Spanish(extensionTail.Trim());
        // This generic split comes after the patterns above that contain " · " themselves
        // and would otherwise be split apart.
        if (s.Contains(" · ")) return string.Join(" · ", s.Split([" · "], StringSplitOptions.None).Select(Spanish));
        // When the current locale is not Spanish, 3082 is passed instead, which SpanishLocale
        // accepts. The result is used only when it differs from the input and contains no Han.
        string nativeTranslated = NativeText(value, IsSpanish ? Localization.CurrentLanguageLCID : 3082, true);
        if (nativeTranslated != value && !HasHan(nativeTranslated)) return nativeTranslated;
        // When no rule applies, the English form is returned rather than the input, so text with
        // an English rendering never stays in Han.
        return en;
    }
}
