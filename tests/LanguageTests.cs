/*
 * Checks the localization layer in two ways. One test switches the game language by numeric id and
 * then inspects panel text, undo tips, translated keys, the galaxy menu title and the window font.
 * The smaller tests call the locale predicates and the Spanish and Chinese translators directly.
 * The long test restores language 1033 in its finally block, so later tests start from that
 * language even when an assertion fails.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using SyteTo;

public class LanguageTests
{
    [Fact]
    public void J13_SpanishAndChineseTranslateThePanelTipsAndTheGamesStrings()
    {
        Start.NewGame();
        try
        {
            // Each SwitchLanguage call is followed by checks in the language it selects; this
            // first block expects Spanish text for the panel tip, the undo message and the game's
            // keyed strings.
            Localization.SwitchLanguage(3082);
            Start.OpenPanel("Construction");
            Assert.True(Host.Shows("Atajo de ajustes: F10 + LeftControl (configurable en BepInEx)."));
            Start.Plugin.ClosePanel();
            ConstructionTests.Place(1);
            Assert.StartsWith("Deshecho: 1 construcciones desmontadas", ConstructionTests.Undo());
            Assert.Equal("Densidad", Localization.Translate("Density"));
            Assert.Equal("BIOMA OCEANICO", Localization.Translate("XR_Container_009"));
            // The menu title is checked from the galaxy screen outside a running game; the screen
            // is closed and the game restarted before the next block, which needs a running game
            // for its panel checks.
            DSPGame.EndGame(); UIRoot.instance.galaxySelect._Open(); Host.Frame();
            Assert.Contains(UIRoot.instance.galaxySelect.GetComponentsInChildren<Text>(true), t => t.text == "MENÚ GALÁCTICO");
            UIRoot.instance.galaxySelect._Close(); DSPGame.StartGame(); Host.Frame();

            // The font is registered before the switch, so the panel window is expected to use it
            // while the global GUI skin keeps Arial.
            Font.Installed.Add("Noto Sans CJK SC");
            Localization.SwitchLanguage(2052);
            Start.OpenPanel("Graphics");
            Assert.True(Host.Shows("画面 · 当前：Normal · 1920 × 1080"));
            Assert.Equal("Noto Sans CJK SC", Host.Drawn.First(c => c.Kind == ControlKind.Window).Font.name);
            Assert.Equal("Arial", GUI.skin.font.name);
            Start.Plugin.ClosePanel();
            Assert.Equal("海洋原生态", Localization.Translate("XR_Container_000"));
            Assert.Equal("齿轮", L10n.Text("Gear"));

            Localization.SwitchLanguage(1033);
            Assert.Equal("GALAXY MENU", Localization.Translate("jps:menu:title"));
            // After switching to 1036, an English-only string comes back unchanged and the menu
            // title is still expected to be the Chinese text.
            Localization.SwitchLanguage(1036);
            Assert.Equal("Undo latest construction", L10n.Text("Undo latest construction"));
            Assert.Equal("银河菜单", Localization.Translate("jps:menu:title"));
        }
        finally { Localization.SwitchLanguage(1033); }
    }

    [Fact]
    public void LanguageIdsAreReadFromTheirLowTenBits()
    {
        // Only the low ten bits decide the language: 3082 & 0x3FF and 1034 & 0x3FF are both 10,
        // and 0x804 and 0x404 both give 4, so each pair counts as the same language.
        Assert.True(L10n.EnglishLocale(1033)); Assert.True(L10n.EnglishLocale(2057));
        Assert.True(L10n.SpanishLocale(3082)); Assert.True(L10n.SpanishLocale(1034)); Assert.False(L10n.SpanishLocale(1033));
        Assert.True(L10n.ChineseLocale(0x804)); Assert.True(L10n.ChineseLocale(0x404)); Assert.False(L10n.ChineseLocale(1041));
    }

    [Fact]
    public void SpanishKeepsPatternOrderWhitespaceAndLines()
    {
        Start.Boot();
        // The tier number in the English sentence is carried into the Spanish pattern, and leading
        // and trailing spaces, line breaks and the middle-dot separator stay where they were.
        Assert.Equal("Requiere un horno de nivel 2 o superior.", L10n.Spanish("Requires a tier 2 furnace or higher."));
        Assert.Equal("Densidad o superior", L10n.Spanish("Density or higher"));
        Assert.Equal("  Densidad \nFricción", L10n.Spanish("  Density \nFriction"));
        Assert.Equal("Minería · Densidad", L10n.Spanish("Mining · Density"));
    }

    [Fact]
    public void ChineseFallsBackToTheGamesTablesByKeyOrByEnglishText()
    {
        Start.Boot();
        // Text that matches no entry in the game's tables is returned unchanged.
        Assert.Equal("需要 3 级或更高级熔炉。", L10n.Chinese("Requires a tier 3 furnace or higher."));
        Assert.Equal("铁块矿床", L10n.Chinese("Iron Ingot deposit"));
        Assert.Equal("Unknown words", L10n.Chinese("Unknown words"));
    }
}
