/*
 * Tests for undoing the player's own constructions: Place buys items and turns previews into
 * prebuilds through the click tool as one batch, and Undo presses Ctrl+Z, waits four frames and
 * reads the last realtime tip. The tests check that batches come back newest first whether still
 * pending or already built, that a reused pool slot is skipped and counted, that only twenty
 * batches are kept, that blocked entries stay for a later undo, and that the Construction tab
 * button undoes while a new game empties the history.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class ConstructionTests
{
    /// <summary>
    /// Expression-bodied, so each access reads the current player's factory, which after
    /// Start.NewGame is the new game's.
    /// </summary>
    static PlanetFactory Factory => GameMain.mainPlayer.factory;
    static PlayerAction_Build Build => GameMain.mainPlayer.controller.actionBuild;

    /// <summary>The player places storage boxes with the click tool in one go; returns their prebuild ids.</summary>
    internal static int[] Place(int count, float x = 0, int proto = 2101)
    {
        GameMain.mainPlayer.package.AddItem(proto, count, 0, out _);
        Build.SetTool(Build.clickTool);
        // Previews sit 3 units apart along x from x, at height 200 and z -30, marked Ok so no
        // placement check decides; count 3 and x 0 give x = 0, 3 and 6.
        for (int i = 0; i < count; i++) Build.buildPreviews.Add(new BuildPreview { item = LDB.items.Select(proto), desc = LDB.items.Select(proto).prefabDesc, lpos = new Vector3(x + 3 * i, 200, -30), condition = EBuildCondition.Ok });
        Build.clickTool.CreatePrebuilds();
        // After CreatePrebuilds each preview's objId is a negative object id, so negating it gives
        // the prebuild pool index that Pending and BuildFinally take.
        var ids = Build.buildPreviews.Select(p => -p.objId).ToArray();
        Build.SetTool(null);
        return ids;
    }
    /// <summary>
    /// A slot is pending only while its stored id equals its index; a freed slot no longer matches.
    /// </summary>
    static bool Pending(int id) => Factory.prebuildPool[id].id == id;
    /// <summary>Undo works within a 3 ms budget a frame and may wait a frame behind it, so a batch of three is done four frames after the key.</summary>
    internal static string Undo() { Host.Press(KeyCode.LeftControl, KeyCode.Z); Host.Frames(4); return UIRealtimeTip.Last; }

    [Fact]
    public void J4_ControlZDismantlesTheNewestBatchPendingOrBuilt()
    {
        Start.NewGame();
        var first = Place(3); var second = Place(2, 20);
        // Finishing the middle box of the first batch means the second undo must remove one built
        // entity and two prebuilds in one count of 3.
        int built = Factory.BuildFinally(first[1]);
        // The newest batch, two boxes at x 20 and 23, is undone first while the older batch stays
        // pending.
        Assert.Equal("Undo: 2 constructions dismantled; 0 changed/removed entries skipped; 0 blocked (kept for retry).", Undo());
        Assert.DoesNotContain(second, Pending); Assert.True(Pending(first[0]));
        Assert.Equal("Undo: 3 constructions dismantled; 0 changed/removed entries skipped; 0 blocked (kept for retry).", Undo());
        Assert.DoesNotContain(first, Pending); Assert.Equal(0, Factory.entityPool[built].id);
        Assert.Equal("No recorded construction of yours to undo on this planet.", Undo());
    }

    [Fact]
    public void TheConstructionTabButtonUndoesAndANewGameClearsTheHistory()
    {
        Start.NewGame();
        var ids = Place(2);
        Start.OpenPanel("Construction"); Host.Click("Undo latest construction"); Host.Frames(4);
        Assert.StartsWith("Undo: 2 constructions dismantled", UIRealtimeTip.Last);
        Place(1); Start.Plugin.ClosePanel();
        // A batch placed just before StartGame is gone afterwards, so the history is cleared at
        // game start, not only emptied by undos.
        DSPGame.StartGame(); Host.Frame();
        Assert.Equal("No recorded construction of yours to undo on this planet.", Undo());
    }

    [Fact]
    public void AReusedPoolSlotIsSkippedAndCounted()
    {
        Start.NewGame();
        var ids = Place(2);
        // Freeing ids[1] lets the next AddPrebuildData reuse that slot, as the next assert
        // confirms; undo must then skip it rather than dismantle the other building, which stays
        // pending.
        Build.DoDismantleObject(-ids[1]);
        int other = Factory.AddPrebuildData(new PrebuildData { protoId = 2101, pos = new Vector3(50, 200, 50) });
        Assert.Equal(ids[1], other);
        Assert.Equal("Undo: 1 constructions dismantled; 1 changed/removed entries skipped; 0 blocked (kept for retry).", Undo());
        Assert.True(Pending(other));
    }

    [Fact]
    public void OnlyTheNewestTwentyBatchesAreKeptNewestFirst()
    {
        Start.NewGame();
        var batches = Enumerable.Range(0, 21).Select(i => Place(1, i * 3)).ToArray();
        // Twenty undos take batches 20 down to 1, each leaving the one below pending; the next
        // undo finds nothing although batch 0 still stands, so the oldest of 21 was dropped.
        for (int i = 20; i >= 1; i--) { Undo(); Assert.False(Pending(batches[i][0])); Assert.True(Pending(batches[i - 1][0])); }
        Assert.Equal("No recorded construction of yours to undo on this planet.", Undo());
        Assert.True(Pending(batches[0][0]));
    }

    [Fact]
    public void BlockedEntriesAreKeptForTheNextUndo()
    {
        Start.NewGame();
        var ids = Place(2);
        // A check that refuses every entry blocks both boxes; the message goes to the callback
        // instead of the tip.
        string blocked = null; SolvaRio.UndoConstruction.BeginUndo(Factory, 0, (f, id) => false, m => blocked = m); Host.Frames(3);
        Assert.Equal("Undo: 0 constructions dismantled; 0 changed/removed entries skipped; 2 blocked (kept for retry).", blocked);
        // The blocked pair is still recorded, so a normal undo afterwards dismantles both.
        Assert.Equal("Undo: 2 constructions dismantled; 0 changed/removed entries skipped; 0 blocked (kept for retry).", Undo());
    }
}
