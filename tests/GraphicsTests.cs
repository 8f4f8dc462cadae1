/*
 * Tests for the graphics profiles in the Graphics panel: Profile opens the panel, clicks a profile
 * and runs a frame, after which Unity's QualitySettings, the screen size, post effects, vegetation
 * draws, the places the swarm is drawn and particle renderers are compared with each preset.
 * Potato also hides distant particles that are not under a canvas, and the choice is written to
 * the config file. Further tests cover Low, High and Custom, putting an override back after the
 * game's own options change it, and applying a saved override when the settings component starts.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class GraphicsTests
{
    /// <summary>
    /// Puts a particle renderer distance units ahead of the main camera, optionally under a new
    /// Canvas object, and optionally already hidden before any profile runs.
    /// </summary>
    static ParticleSystemRenderer Particle(float distance, bool underCanvas = false, bool hidden = false)
    {
        var parent = underCanvas ? new GameObject("canvas").AddComponent<Canvas>().transform : null;
        var go = new GameObject("effect"); go.transform.SetParent(parent);
        var cam = GameCamera.main.transform;
        // Rotating (0, 0, distance) by the camera rotation gives a point straight along its view;
        // distance 10 puts it 10 units ahead.
        go.transform.position = cam.position + cam.rotation * new Vector3(0, 0, distance);
        var r = go.AddComponent<ParticleSystemRenderer>(); r.forceRenderingOff = hidden; return r;
    }

    static void Profile(string name) { Start.OpenPanel("Graphics"); Host.Click(name); Host.Frame(); }

    [Fact]
    public void J3_PotatoLowersEverySettingAndDrawsNoVegetationSailsOrFarParticles()
    {
        Start.NewGame();
        GameLoop.LookAt(Vector3.up, 30);
        var near = Particle(10); var far = Particle(100); var ui = Particle(100, underCanvas: true); var off = Particle(5, hidden: true);
        Profile("Potato");
        // The swarm's draw record is cleared first so the 70 frames show only what is drawn under
        // Potato.
        GameLoop.swarm.Draws.Clear(); Host.Frames(70);
        Assert.Equal(.15f, QualitySettings.lodBias);
        Assert.Equal(ShadowQuality.Disable, QualitySettings.shadows);
        Assert.Equal(0, QualitySettings.antiAliasing);
        Assert.False(PostEffectController.masterToggle);
        Assert.Equal(960, Screen.width); Assert.Equal(540, Screen.height);
        Assert.Equal(0, GameMain.gpuiManager.vegetationDraws);
        Assert.DoesNotContain(ERenderPlace.Universe, GameLoop.swarm.Draws); Assert.Contains(ERenderPlace.Starmap, GameLoop.swarm.Draws);
        // The renderer 10 units ahead still draws and the one 100 ahead is hidden, but the
        // 100-unit one under a canvas is left alone and the pre-hidden one stays hidden.
        Assert.False(near.forceRenderingOff); Assert.True(far.forceRenderingOff); Assert.False(ui.forceRenderingOff); Assert.True(off.forceRenderingOff);
        Assert.True(Host.Shows("GRAPHICS · active: Potato · 960 × 540"));
        var config = File.ReadAllText(Start.ConfigFile);
        // The active profile is saved: the override switch and its LOD bias are both in the config
        // text.
        Assert.Contains("OverrideGraphics = true", config); Assert.Contains("LODBias = 0.15", config);

        Profile("Normal"); Host.Frames(2);
        Assert.Equal(1f, QualitySettings.lodBias); Assert.Equal(ShadowQuality.All, QualitySettings.shadows);
        Assert.Equal(1920, Screen.width); Assert.Equal(1, GameMain.gpuiManager.vegetationDraws);
        // Normal unhides the far particle yet keeps the one hidden before Potato hidden.
        Assert.False(far.forceRenderingOff); Assert.True(off.forceRenderingOff);
        Assert.Contains("OverrideGraphics = false", File.ReadAllText(Start.ConfigFile));
        Start.Plugin.ClosePanel();
        // Destroys the canvas object where there is one, so no test objects remain.
        foreach (var r in new[] { near, far, ui, off }) Object.Destroy(r.transform.parent != null ? r.transform.parent.gameObject : r.gameObject);
    }

    [Fact]
    public void LowAndHighGiveTheirPresets()
    {
        Start.NewGame();
        Profile("Low");
        Assert.Equal(.65f, QualitySettings.lodBias); Assert.Equal(1632, Screen.width); Assert.Equal(ShadowQuality.Disable, QualitySettings.shadows);
        Profile("High");
        Assert.Equal(2f, QualitySettings.lodBias); Assert.Equal(400f, QualitySettings.shadowDistance); Assert.Equal(4, QualitySettings.antiAliasing);
        Assert.True(PostEffectController.ssaoOn); Assert.Equal(1920, Screen.width);
        Profile("Normal");
        // Normal restores LOD bias 1, shadow distance 150 and 2x antialiasing.
        Assert.Equal(1f, QualitySettings.lodBias); Assert.Equal(150f, QualitySettings.shadowDistance); Assert.Equal(2, QualitySettings.antiAliasing);
        Start.Plugin.ClosePanel();
    }

    [Fact]
    public void CustomAppliesExactlyWhatWasSetWithTheTextureLimitAtZero()
    {
        Start.NewGame();
        Profile("Custom");
        Host.Click("Screen and image quality"); Host.Frame();
        // Slider 1 set to 2.5 and the 8x button are read back as LOD bias 2.5 and antialiasing 8.
        Host.Slide(1, 2.5f); Host.Click("8x"); Host.Frame();
        Host.Click("Apply manual settings"); Host.Frame(); Host.Frame();
        Assert.Equal(2.5f, QualitySettings.lodBias); Assert.Equal(8, QualitySettings.antiAliasing); Assert.Equal(0, QualitySettings.globalTextureMipmapLimit);
        Assert.True(Host.Shows("GRAPHICS · active: Custom · 1920 × 1080"));
        Profile("Normal");
        Start.Plugin.ClosePanel();
    }

    [Fact]
    public void ANativeOptionChangeIsPutBackAfterAFifteenthOfASecond()
    {
        Start.NewGame();
        Profile("Potato"); Start.Plugin.ClosePanel();
        DSPGame.globalOption.lodBias = 1.5f; DSPGame.globalOption.Apply();
        Assert.Equal(1.5f, QualitySettings.lodBias);
        // One 0.1 s frame after the game applies its option, its 1.5 still stands; the next frame
        // puts Potato's .15 back.
        Host.Frame(.1f);
        Assert.Equal(1.5f, QualitySettings.lodBias);
        Host.Frame(.1f);
        Assert.Equal(.15f, QualitySettings.lodBias);
        // Resets the game's own option before returning to Normal so later tests start from 1.
        DSPGame.globalOption.lodBias = 1f; Profile("Normal"); Start.Plugin.ClosePanel();
    }

    [Fact]
    public void ASavedOverrideIsAppliedAtTheNextStart()
    {
        Start.NewGame();
        Profile("Normal"); Start.Plugin.ClosePanel();
        var config = Start.Plugin.Config;
        // Writes an override straight into the saved settings without using the panel.
        config.Bind("Graphics", "OverrideGraphics", false, "").Value = true; config.Bind("Graphics", "LODBias", 1f, "").Value = .65f;
        var host = Start.Plugin.gameObject;
        Object.Destroy(host.GetComponent<SolvaRio.GraphicsSettings>());
        // A new GraphicsSettings applies the saved .65 on being added, with no frame run.
        host.AddComponent<SolvaRio.GraphicsSettings>();
        Assert.Equal(.65f, QualitySettings.lodBias);
        Profile("Normal"); Start.Plugin.ClosePanel();
    }
}
