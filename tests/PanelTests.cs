/*
 * Checks the settings panel. The keyboard shortcut opens it with four tabs, and closing it by
 * Escape, the × button or the shortcut writes the config file. Outside a running game it shows
 * only the logistics settings, and the shortcut does nothing while a text field has focus.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class PanelTests
{
    [Fact]
    public void J1_ControlF10OpensThePanelWithItsTabsAndClosingItSavesTheConfig()
    {
        Start.NewGame();
        Start.OpenPanel();
        Assert.True(Host.Shows("Essentials · 1.0.0"));
        Assert.Equal(new[] { "Graphics", "Stacks", "Construction", "Logistics" }, Host.Drawn.Where(c => c.Kind == ControlKind.Tab).Take(4).Select(c => c.Text));
        Host.Press(KeyCode.Escape); Host.Frame();
        Assert.False(Start.Plugin.PanelOpen);

        Start.OpenPanel("Graphics");
        // The overlay label is checked after 70 more frames, not on the first one.
        Host.Click("Show FPS and frame time"); Host.Frame(); Host.Frames(70);
        Assert.Contains(Host.Drawn, c => c.Kind == ControlKind.Label && c.Text.StartsWith("Essentials  ") && c.Text.Contains(" FPS · "));
        // The config file is deleted before closing, so its return shows that closing writes it,
        // default panel key included.
        File.Delete(Start.ConfigFile);
        Host.Click("×"); Host.Frame();
        Assert.False(Start.Plugin.PanelOpen);
        string config = File.ReadAllText(Start.ConfigFile);
        Assert.Contains("ShowFPS = true", config);
        Assert.Contains("PanelKey = F10 + LeftControl", config);
        Start.OpenPanel("Graphics"); Host.Click("Show FPS and frame time"); Host.Frame();
        Host.Press(KeyCode.Escape); Host.Frame();
        Assert.Contains("ShowFPS = false", File.ReadAllText(Start.ConfigFile));
        // The panel is opened and the file deleted; the shortcut then closes the panel, and the
        // file must exist again.
        Start.OpenPanel(); Host.Frame(); File.Delete(Start.ConfigFile);
        Host.Press(KeyCode.LeftControl, KeyCode.F10); Host.Frame();
        Assert.True(File.Exists(Start.ConfigFile));
    }

    [Fact]
    public void OutsideARunningGameThePanelShowsOnlyTheLogisticsSettings()
    {
        Start.NewGame();
        Start.OpenPanel();
        // Ending the game with the panel open switches it to the menu layout, with no Graphics tab
        // and no stack limits.
        DSPGame.EndGame(); Host.Frames(2);
        Assert.True(Host.Shows("Logistics · next game"));
        Assert.True(Host.Shows("LOGISTICS · global per station type"));
        Assert.DoesNotContain(Host.Drawn, c => c.Text == "Graphics" || c.Text == "STACK LIMITS");
        Start.NewGame();
    }

    [Fact]
    public void ThePanelKeyIsIgnoredWhileATextFieldHasFocus()
    {
        Start.NewGame();
        // While this focused InputField exists the shortcut is ignored; once it is destroyed, the
        // same keys open the panel.
        var field = new GameObject("field", typeof(RectTransform), typeof(UnityEngine.UI.InputField)).GetComponent<UnityEngine.UI.InputField>();
        field.ActivateInputField(); Host.Frame();
        Host.Press(KeyCode.LeftControl, KeyCode.F10); Host.Frame();
        Assert.False(Start.Plugin.PanelOpen);
        Object.Destroy(field.gameObject); Host.Frame();
        Host.Press(KeyCode.LeftControl, KeyCode.F10); Host.Frame();
        Assert.True(Start.Plugin.PanelOpen);
        Start.Plugin.ClosePanel();
    }
}
