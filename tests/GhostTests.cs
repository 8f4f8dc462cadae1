/*
 * Tests for sorters joined to pending buildings and belts (prebuilds): Pending adds a prebuild and
 * returns its negative object id, Hover sets the inserter tool's cursor on an object as a raycast
 * would, and HoldSorter selects the inserter tool with item 2011 in hand and in the package. The
 * tests check port choice between two prebuilds, the cursor texts, the GhostSorterConnections
 * option, collision checking that ignores the sorter's own ends, MatchInserter snapping to pending
 * or built belts, and the Aligned rule on port directions.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class GhostTests
{
    static PlanetFactory Factory => GameMain.mainPlayer.factory;
    static PlayerAction_Build Build => GameMain.mainPlayer.controller.actionBuild;
    static BuildTool_Inserter Tool => Build.inserterTool;
    /// <summary>
    /// AddPrebuildData returns the pool index; negating it gives the negative object id that
    /// ObjectPose, ReadObjectConn and the tool's castObjectId are given here.
    /// </summary>
    static int Pending(int proto, Vector3 pos) => -Factory.AddPrebuildData(new PrebuildData { protoId = (short)proto, pos = pos, rot = Quaternion.identity });

    static void Hover(int id)
    {
        // Cursor target is the object's own position, and cursorValid is set so the tool acts on
        // it this frame.
        Tool.castObjectId = id; Tool.cursorValid = true; Tool.cursorTarget = Factory.ObjectPose(id).position;
    }

    static void HoldSorter()
    {
        Build.SetTool(Tool); Tool.handItem = LDB.items.Select(2011); Tool.handPrefabDesc = Tool.handItem.prefabDesc;
        GameMain.mainPlayer.package.AddItem(2011, 5, 0, out _);
    }

    [Fact]
    public void J6_ASorterJoinsTwoPendingBuildingsAtTheirBestAlignedPorts()
    {
        Start.NewGame();
        // Two boxes 4 units apart along z, one in front of the other.
        int a = Pending(2101, new Vector3(0, 200, -30)), b = Pending(2101, new Vector3(0, 200, -26));
        HoldSorter();
        Hover(a); Host.Frame();
        Assert.Equal("Essentials: select pending building / belt", Build.model.cursorText);
        // Two frames after the click the tool records a as its start object.
        Host.Press(KeyCode.Mouse0); Host.Frame(); Host.Frame();
        Assert.Equal(a, Tool.startObjectId);
        Hover(b); Host.Frame();
        var preview = Build.buildPreviews.Single();
        Assert.Equal(a, preview.inputObjId); Assert.Equal(b, preview.outputObjId);
        // Slot 0 on a and slot 2 on b are the ports picked for these positions.
        Assert.Equal(0, preview.inputFromSlot); Assert.Equal(2, preview.outputToSlot);
        Assert.True(Tool.waitForConfirm);
        Assert.Equal("Essentials: connect pending construction", Build.model.cursorText);
        Assert.Equal(EBuildCondition.Ok, preview.condition);
        Host.Press(KeyCode.Mouse0); Host.Frame();
        // After confirming, a's slot 0 leads to a negative id, a prebuild of proto 2011, so the
        // sorter is itself pending.
        Factory.ReadObjectConn(a, 0, out _, out int sorter, out _);
        Assert.True(sorter < 0 && Factory.prebuildPool[-sorter].protoId == 2011);
        Build.SetTool(null);
    }

    [Fact]
    public void AGhostWithNoFreePortSaysSoAndWithTheOptionOffTheGameDecides()
    {
        Start.NewGame();
        int c = Pending(2101, new Vector3(10, 200, -30));
        // All four slots of c are written as taken by object 9999, leaving no free port.
        for (int i = 0; i < 4; i++) Factory.WriteObjectConn(c, i, true, 9999, 0);
        HoldSorter(); Hover(c); Host.Frame();
        Assert.Equal("Essentials: this ghost has no free sorter ports", Build.model.cursorText);
        // BepInEx's Bind returns the existing entry for the same section and key, so changing
        // Value switches the live option; with it off the game's own cursor text comes back.
        var option = Start.Plugin.Config.Bind("Construction", "GhostSorterConnections", true, "");
        option.Value = false; Host.Frame();
        Assert.Equal("Select a building", Build.model.cursorText);
        option.Value = true; Build.SetTool(null);
    }

    [Fact]
    public void TheCollisionCheckTakesPendingEndsAsEndsNotObstacles()
    {
        Start.NewGame();
        // other lies between a and b, one unit off to the side, while a and b are the sorter's
        // input and output.
        int a = Pending(2101, new Vector3(0, 200, -30)), b = Pending(2101, new Vector3(0, 200, -27)), other = Pending(2101, new Vector3(1, 200, -28.5f));
        Build.buildPreviews.Add(new BuildPreview { lpos = new Vector3(0, 200, -28.5f), lpos2 = new Vector3(0, 200, -28.5f), inputObjId = a, outputObjId = b });
        Tool.factory = Factory;
        // The check reports other but not a or b, so the pending ends do not count as obstacles.
        Assert.False(Tool.CheckBuildConditions());
        Assert.Equal("Collides with building " + other, Build.model.cursorText);
        // The failed check left the preview's condition changed, so it is reset to Ok before
        // checking again without other.
        Build.DoDismantleObject(other); Build.buildPreviews[0].condition = EBuildCondition.Ok;
        Assert.True(Tool.CheckBuildConditions());
        Build.buildPreviews.Clear();
    }

    [Fact]
    public void MatchInserterAttachesToAPendingBeltSlot()
    {
        Start.NewGame();
        int belt = Pending(2001, new Vector3(5, 200, 5));
        var bp = new BuildPreview { lpos = new Vector3(5, 200, 3), lpos2 = new Vector3(5, 200, 5.4f) };
        // An end at z 5.4 near the pending belt at z 5 attaches to it with output slot -1 and is
        // moved to z 5.5.
        Assert.True(Build.clickTool.MatchInserter(bp));
        Assert.Equal(belt, bp.outputObjId); Assert.Equal(-1, bp.outputToSlot);
        Assert.Equal(new Vector3(5, 200, 5.5f), bp.lpos2);
        // A built belt is matched too, by its positive entity id.
        int built = Factory.NewStorage(new Vector3(-5, 200, 5), 2001);
        var other = new BuildPreview { lpos2 = new Vector3(-5, 200, 5.4f) };
        Assert.True(Build.clickTool.MatchInserter(other));
        Assert.Equal(built, other.outputObjId);
    }

    [Fact]
    public void MatchInserterSkipsBeltsThatWereUndoneOrFinished()
    {
        Start.NewGame();
        // Two single belts at x 5 and 5.8 in separate batches; the undo removes the newer one at
        // 5.8.
        int belt = -ConstructionTests.Place(1, 5, 2001)[0]; ConstructionTests.Place(1, 5.8f, 2001);
        ConstructionTests.Undo();
        var bp = new BuildPreview { lpos2 = new Vector3(5.45f, 200, -30) };
        Assert.True(Build.clickTool.MatchInserter(bp));
        // An end at x 5.45 lies between both, yet only the remaining belt is matched and the end
        // moves to x 5.5.
        Assert.Equal(belt, bp.outputObjId); Assert.Equal(new Vector3(5.5f, 200, -30), bp.lpos2);
        // Once finished, the same belt is matched through its built entity id.
        int built = Factory.BuildFinally(-belt);
        var end = new BuildPreview { lpos2 = new Vector3(5, 200, -29.6f) };
        Assert.True(Build.clickTool.MatchInserter(end));
        Assert.Equal(built, end.outputObjId);
    }

    [Fact]
    public void PortsMustFaceEachOtherUnlessTheyAreBeltEnds()
    {
        // Opposite port directions with a forward third vector pass; a perpendicular pair fails
        // unless the first flag is set; a zero third vector fails even with both flags set.
        Assert.True(SolvaRio.GhostSorters.Aligned(Vector3.forward, -Vector3.forward, Vector3.forward, false, false));
        Assert.False(SolvaRio.GhostSorters.Aligned(Vector3.right, -Vector3.forward, Vector3.forward, false, false));
        Assert.True(SolvaRio.GhostSorters.Aligned(Vector3.right, -Vector3.forward, Vector3.forward, true, false));
        Assert.False(SolvaRio.GhostSorters.Aligned(Vector3.forward, -Vector3.forward, Vector3.zero, true, true));
    }
}
