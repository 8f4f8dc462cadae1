/*
 * Tests for cutting with Ctrl+X: without blueprint research the cut is refused, otherwise the
 * blueprint copy tool opens for selecting, and Ctrl+V dismantles the selection, puts it on the
 * clipboard and opens the paste tool on that clipboard. Keys presses Control with a key and runs
 * two frames; Boxes creates n storage buildings 3 units apart along x and returns their entity
 * ids. The tests also cover dismantling spread over frames, Esc skipping the paste, an invalidated
 * selection and a planet change mid-cut.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class CutTests
{
    static PlanetFactory Factory => GameMain.mainPlayer.factory;
    static PlayerAction_Build Build => GameMain.mainPlayer.controller.actionBuild;
    static void Keys(KeyCode key) { Host.Press(KeyCode.LeftControl, key); Host.Frame(); Host.Frame(); }
    static int[] Boxes(int n) => Enumerable.Range(0, n).Select(i => Factory.NewStorage(new Vector3(-40 + i * 3, 200, 40), 2101)).ToArray();
    static bool Alive(int id) => Factory.entityPool[id].id == id;

    [Fact]
    public void J5_ControlXThenControlVCutsTheSelectionAndOpensPaste()
    {
        Start.NewGame();
        // A blueprint limit of 0 makes the cut refuse with the research message.
        GameMain.history.blueprintLimit = 0;
        Keys(KeyCode.X);
        Assert.Equal("Cut requires blueprint research.", UIRealtimeTip.Last);
        GameMain.history.blueprintLimit = 10;
        // One more frame after the keys before the copy tool reports active.
        Keys(KeyCode.X); Host.Frame();
        Assert.True(Build.blueprintCopyTool.active);
        Assert.Equal("Cut: select buildings, then Ctrl+V to cut and paste. Esc cancels before cutting.", UIRealtimeTip.Last);
        // Ctrl+V with nothing selected only repeats the hint and starts no cut.
        Keys(KeyCode.V);
        Assert.Equal("Cut: select buildings first, then press Ctrl+V.", UIRealtimeTip.Last);
        var ids = Boxes(3);
        foreach (var id in ids) Build.blueprintCopyTool.selectedObjIds.Add(id);
        // Two extra frames let the three dismantles finish, after which the clipboard holds 3
        // buildings and the paste tool shows that same object.
        Keys(KeyCode.V); Host.Frames(2);
        Assert.Equal(3, Build.blueprintClipboard.buildings.Length);
        Assert.DoesNotContain(ids, Alive);
        Assert.True(Build.blueprintPasteTool.active);
        Assert.Same(Build.blueprintClipboard, Build.blueprintPasteTool.blueprint);
        Assert.Equal("Cut complete. Place the blueprint; Esc keeps it on the clipboard.", UIRealtimeTip.Last);
        Build.SetTool(null);
    }

    [Fact]
    public void TheCutDismantlesAtMost24AFrameAndEscSkipsThePaste()
    {
        Start.NewGame();
        GameMain.history.blueprintLimit = 10;
        Keys(KeyCode.X); Host.Frame();
        var ids = Boxes(30);
        foreach (var id in ids) Build.blueprintCopyTool.selectedObjIds.Add(id);
        Host.Press(KeyCode.LeftControl, KeyCode.V); Host.Frame(); Host.Frame();
        // Two frames after the press, 24 of the 30 boxes are gone and 6 remain.
        Assert.Equal(24, ids.Count(id => !Alive(id)));
        // Esc does not cancel the running cut: the last 6 are still dismantled and all 30 end on
        // the clipboard, but the paste tool stays closed.
        Host.Press(KeyCode.Escape); Host.Frames(2);
        Assert.DoesNotContain(ids, Alive);
        Assert.False(Build.blueprintPasteTool.active);
        Assert.Equal(30, Build.blueprintClipboard.buildings.Length);
    }

    [Fact]
    public void AChangedSelectionOrAPlanetChangeStopsTheCut()
    {
        Start.NewGame();
        GameMain.history.blueprintLimit = 10;
        Keys(KeyCode.X); Host.Frame();
        var ids = Boxes(2);
        foreach (var id in ids) Build.blueprintCopyTool.selectedObjIds.Add(id);
        // Removing a selected entity before Ctrl+V makes the selection fail the check, so nothing
        // is cut and the other box survives.
        Factory.RemoveEntityWithComponents(ids[0]);
        Keys(KeyCode.V);
        Assert.StartsWith("Cut: select 1-512 buildings", UIRealtimeTip.Last);
        Assert.True(Alive(ids[1]));

        Build.blueprintCopyTool.selectedObjIds.Remove(ids[0]);
        var more = Boxes(30);
        foreach (var id in more) Build.blueprintCopyTool.selectedObjIds.Add(id);
        Keys(KeyCode.V);
        // Arriving at another planet while the 31-box cut is running ends it with the clipboard
        // kept.
        GameMain.data.ArrivePlanet(GameMain.galaxy.PlanetById(102)); Host.Frame();
        Assert.Equal("Cut stopped: planet changed. Your blueprint remains on the clipboard.", UIRealtimeTip.Last);
        // Returns to planet 101 so later tests start where they expect.
        GameMain.data.ArrivePlanet(GameMain.galaxy.PlanetById(101));
    }
}
