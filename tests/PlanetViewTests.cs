/*
 * Tests the overlays drawn on a planet. One is the equator ring on a gas giant, switched from the
 * Construction tab. The other is the ping placed with Alt + middle click: it plays one sound,
 * shows a label for about eight seconds and becomes an edge arrow when off screen, and it is
 * refused in build mode or on a gas giant. The static helpers count textures drawn and sounds
 * played by the plugin's AudioSource. The ray, edge, rate and validity helpers are also checked
 * without a game.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class PlanetViewTests
{
    /// <summary>
    /// Ring and marker segments are counted as textures drawn in the current frame.
    /// </summary>
    static int Segments => Host.Drawn.Count(c => c.Kind == ControlKind.Texture);

    [Fact]
    public void J7_OnAGasGiantTheEquatorRingAndItsLabelAreDrawn()
    {
        Start.NewGame();
        GameMain.data.ArrivePlanet(GameMain.galaxy.PlanetById(102));
        GameLoop.LookAt(new Vector3(1, .3f, 0), 1200); Host.Frame();
        Assert.True(Segments > 20);
        var label = Host.Drawn.Single(c => c.Text == "Equator 0° · orbital collectors");
        Assert.InRange(label.Rect.x, 4, Screen.width); Assert.InRange(label.Rect.y, 4, Screen.height);
        // Unchecking the box removes every segment and the label; the box is checked again before
        // moving to planet 101, where no ring label is drawn.
        Start.OpenPanel("Construction"); Host.Click("Highlight gas giant equator"); Host.Frame(); Start.Plugin.ClosePanel(); Host.Frame();
        Assert.Equal(0, Segments); Assert.False(Host.Shows("Equator 0° · orbital collectors"));
        Start.OpenPanel("Construction"); Host.Click("Highlight gas giant equator"); Host.Frame(); Start.Plugin.ClosePanel();
        GameMain.data.ArrivePlanet(GameMain.galaxy.PlanetById(101)); Host.Frame();
        Assert.False(Host.Shows("Equator 0° · orbital collectors"));
    }

    static AudioSource Sound => Start.Plugin.GetComponent<AudioSource>();
    /// <summary>
    /// Zero when the plugin has no AudioSource yet.
    /// </summary>
    static int Sounds => Sound == null ? 0 : Sound.Played.Count;
    static void Ping() { Host.Press(KeyCode.LeftAlt, KeyCode.Mouse2); Host.Frame(); Host.Frame(); }

    [Fact]
    public void J12_AltMiddleClickOnTheGroundShowsAPingForEightSeconds()
    {
        Start.NewGame();
        GameLoop.LookAt(Vector3.up, 40); Host.MoveMouse(960, 540);
        int before = Sounds;
        Ping();
        Assert.Equal(before + 1, Sounds);
        var label = Host.Drawn.Single(c => c.Text == "You · Ping");
        Assert.InRange(label.Rect.x, 960, 1000);
        Assert.True(Segments > 10);
        // A second ping straight after the first plays no further sound.
        Ping();
        Assert.Equal(before + 1, Sounds);
        // The label is still shown after 7 s and gone after 1.5 s more, so it lasts between 7 and
        // 8.5 s.
        Host.Frames(1, 7f);
        Assert.True(Host.Shows("You · Ping"));
        Host.Frames(1, 1.5f);
        Assert.False(Host.Shows("You · Ping"));
    }

    [Fact]
    public void APingOffScreenShowsAnEdgeArrowAndBuildModeOrAGasGiantGivesNoPing()
    {
        Start.NewGame();
        GameLoop.LookAt(Vector3.up, 40); Host.MoveMouse(960, 540); Host.Frames(1, 2f);
        Ping();
        // Turning the view away puts the ping off screen, so its label is drawn near an edge of
        // the 1920 × 1080 screen.
        GameLoop.LookAt(Vector3.right, 40); Host.Frame();
        var label = Host.Drawn.Single(c => c.Text == "You · Ping");
        Assert.True(label.Rect.x < 50 || label.Rect.x > 1600 || label.Rect.y < 60 || label.Rect.y > 1000);
        Host.Frames(1, 2f);
        var build = GameMain.mainPlayer.controller.actionBuild;
        // With a build tool active the ping is refused with a tip.
        build.SetTool(build.clickTool); Ping();
        Assert.Equal("Essentials ping: exit construction mode first.", UIRealtimeTip.Last);
        build.SetTool(null);
        // The 9 s wait outlasts the earlier ping's label, so the final check sees only the result
        // of the ping on planet 102.
        Host.Frames(1, 9f);
        GameMain.data.ArrivePlanet(GameMain.galaxy.PlanetById(102)); GameLoop.LookAt(Vector3.up, 400);
        int sounds = Sounds; Ping();
        Assert.Equal(sounds, Sounds); Assert.False(Host.Shows("You · Ping"));
        GameMain.data.ArrivePlanet(GameMain.galaxy.PlanetById(101));
    }

    [Fact]
    public void TheRayHitsTheNearSideAndTheEdgeArrowStopsAtTheMargins()
    {
        // A ray from height 300 pointing down hits the radius-200 sphere on its near side at (0,
        // 200, 0); the same ray pointing up misses.
        Assert.True(SolvaRio.AstralPingView.RayPoint(new Vector3(0, 300, 0), new Vector3(0, -1, 0), 200, out var hit));
        Assert.Equal(new Vector3(0, 200, 0), hit);
        Assert.False(SolvaRio.AstralPingView.RayPoint(new Vector3(0, 300, 0), Vector3.up, 200, out _));
        // The arrow stops 35 px from a side and 65 px from the top or bottom: direction (1, 0)
        // gives (1920 − 35, 540), and (0, −5) gives (960, 65).
        Assert.Equal(new Vector2(1885, 540), SolvaRio.AstralPingView.Edge(new Vector2(1, 0), 1920, 1080));
        Assert.Equal(new Vector2(960, 65), SolvaRio.AstralPingView.Edge(new Vector2(0, -5), 1920, 1080));
    }

    [Fact]
    public void PingsFromOnePlayerAreLimitedToOneASecondAndMustLieOnThePlanet()
    {
        // The limit is per sender: after a ping at 0, 9999999 is refused and 10000000 is accepted,
        // which is one second in .NET ticks.
        Assert.True(SolvaRio.PingNetwork.AcceptRate(77, 0));
        Assert.False(SolvaRio.PingNetwork.AcceptRate(77, 9999999));
        Assert.True(SolvaRio.PingNetwork.AcceptRate(77, 10000000));
        // A valid ping has finite coordinates at the planet radius: 200 passes, while 260 and NaN
        // fail.
        Assert.True(SolvaRio.PingNetwork.Valid(new SolvaRio.AstralPingPacket401(101, new Vector3(0, 200, 0), 1, "a"), 200));
        Assert.False(SolvaRio.PingNetwork.Valid(new SolvaRio.AstralPingPacket401(101, new Vector3(0, 260, 0), 1, "a"), 200));
        Assert.False(SolvaRio.PingNetwork.Valid(new SolvaRio.AstralPingPacket401(101, new Vector3(float.NaN, 200, 0), 1, "a"), 200));
    }
}
