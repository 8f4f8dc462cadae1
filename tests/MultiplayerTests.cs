/*
 * Covers the multiplayer layer built on NebulaAPI. A host pushes stack-limit snapshots to joining
 * clients, serves undo requests for constructions a client placed, and relays pings under the
 * sending connection's own identity. A client applies the host's limits and station sync, disables
 * local stack changes and waits for undo replies with a timeout. Snapshot ordering, build matching
 * and the per-owner request ledger are also checked directly. The long test runs the host phase
 * and the client phase in one game and finishes by applying stacks of 0 and 0.
 */
using System.Linq;
using NebulaAPI;
using NebulaModel.Packets.Logistics;
using SolvaRio;
using UnityEngine;
using Xunit;

public class MultiplayerTests
{
    /// <summary>
    /// Field 0 takes the item limit and field 1 the building limit; the apply button commits both
    /// before the panel closes.
    /// </summary>
    static void Stacks(string items, string buildings)
    {
        Start.OpenPanel("Stacks"); Host.Type(0, items); Host.Type(1, buildings); Host.Frame(); Host.Click("Apply stacks"); Host.Frame(); Start.Plugin.ClosePanel();
    }
    /// <summary>
    /// Null when that peer has received no snapshot.
    /// </summary>
    static UtilitiesStackPacket LastSnapshot(Peer p) => p.Connection.Received<UtilitiesStackPacket>().LastOrDefault();

    [Fact]
    public void J14_AJoiningClientGetsTheHostsLimitsAndItsUndoIsServedByTheHost()
    {
        Start.NewGame();
        Stacks("500", "100");
        NebulaModAPI.Host(); Host.Frames(2);
        // A join reporting build 0.9.0 returns null, so that client is not admitted.
        Assert.Null(NebulaModAPI.Join(9, "Old", 101, "0.9.0"));
        var ann = NebulaModAPI.Join(2, "Ann", 101, "1.0.0"); var bob = NebulaModAPI.Join(3, "Bob", 101, "1.0.0"); Host.Frames(2);
        var first = LastSnapshot(ann);
        Assert.Equal(500, first.Items); Assert.Equal(100, first.Buildings);
        // The first message sent to this client is kept as raw bytes, so the client phase later
        // joins with the same settings.
        byte[] settings = (byte[])ann.Connection.Sent[0];
        Stacks("600", "100"); Host.Frame();
        // Changing a limit raises the revision by one within the same epoch and sends a new
        // snapshot to joined clients.
        Assert.Equal(first.Revision + 1, LastSnapshot(ann).Revision);
        int sent = ann.Connection.Sent.Count;
        // An explicit request from a client makes the host send exactly one more message, and it
        // carries the current 600 limit.
        NebulaModAPI.Receive(new UtilitiesStackPacket { Build = "1.0.0", Request = true }, ann.Connection); Host.Frame();
        Assert.Equal(sent + 1, ann.Connection.Sent.Count); Assert.Equal(600, LastSnapshot(ann).Items);

        var factories = NebulaModAPI.MultiplayerSession.Factories;
        // With PacketAuthor 2 the next two constructions count as the first client's; after
        // setting −1, the single later construction counts as the host's own.
        factories.PacketAuthor = 2; var hers = ConstructionTests.Place(2); factories.PacketAuthor = -1;
        var mine = ConstructionTests.Place(1, 30);
        // The undo uses the snapshot's epoch and sequence 1. It dismantles only the client's two
        // constructions, whose pool slots no longer carry their ids, and keeps the host's
        // construction.
        var undo = new UtilitiesUndoPacket { Build = "1.0.0", Epoch = first.Epoch, Sequence = 1, PlanetId = 101 };
        NebulaModAPI.Receive(undo, ann.Connection); Host.Frames(4);
        var factory = GameMain.mainPlayer.factory;
        Assert.All(hers, id => Assert.NotEqual(id, factory.prebuildPool[id].id)); Assert.Equal(mine[0], factory.prebuildPool[mine[0]].id);
        Assert.Equal("Undo: 2 constructions dismantled; 0 changed/removed entries skipped; 0 blocked (kept for retry).", ann.Connection.Received<UtilitiesUndoResult>().Single().Message);
        // Sending the same undo packet again produces no second result.
        NebulaModAPI.Receive(undo, ann.Connection); Host.Frames(3);
        Assert.Single(ann.Connection.Received<UtilitiesUndoResult>());

        // Two pings arrive from the same client back to back. Only one is relayed to the other
        // client, it carries sender 2 and the connection's player name instead of the packet's 77
        // and text, and nothing is echoed back to the sender.
        var ping = new AstralPingPacket401(101, new Vector3(0, 200.3f, 0), 77, "Spoof");
        NebulaModAPI.Receive(ping, ann.Connection); Host.Frame();
        NebulaModAPI.Receive(new AstralPingPacket401(101, new Vector3(0, 200.3f, 0), 77, "Again"), ann.Connection); Host.Frame();
        var relayed = bob.Connection.Received<AstralPingPacket401>().Single();
        Assert.Equal(2, relayed.Sender); Assert.Equal("Ann", relayed.Name);
        Assert.Empty(ann.Connection.Received<AstralPingPacket401>());
        NebulaModAPI.Leave(ann); NebulaModAPI.Leave(bob); Host.Frame();
        NebulaModAPI.EndGame(); Host.Frame();

        DSPGame.EndGame(); Host.Frame();
        // The client joins with the saved settings bytes, so it takes the host's 500/100 limits,
        // reports them in the panel and disables its apply button.
        Assert.True(NebulaModAPI.JoinAsClient(5, "1.0.0", settings));
        DSPGame.StartGame(); Host.Frames(2);
        Assert.Equal(500, LDB.items.Select(1101).StackSize); Assert.Equal(100, LDB.items.Select(2101).StackSize);
        Start.OpenPanel("Stacks");
        Assert.True(Host.Shows("Multiplayer: the host controls stacks. Current host limits: 500 / 100"));
        Assert.False(Host.Drawn.First(c => c.Text == "Apply stacks").Enabled);
        Start.Plugin.ClosePanel();
        var server = NebulaModAPI.ServerConnection;
        // A packet with revision + 1 in the same epoch is applied (800). The next packet repeats
        // an old revision, and the one after comes from a connection other than the server, so 800
        // stays in force.
        NebulaModAPI.Receive(new UtilitiesStackPacket { Build = "1.0.0", Epoch = first.Epoch, Revision = first.Revision + 1, Items = 800, Buildings = 80, PlanetFactor = 1, StarFactor = 1 }, server); Host.Frame();
        Assert.Equal(800, LDB.items.Select(1101).StackSize);
        NebulaModAPI.Receive(new UtilitiesStackPacket { Build = "1.0.0", Epoch = first.Epoch, Revision = first.Revision, Items = 300, Buildings = 80, PlanetFactor = 1, StarFactor = 1 }, server); Host.Frame();
        NebulaModAPI.Receive(new UtilitiesStackPacket { Build = "1.0.0", Epoch = first.Epoch, Revision = first.Revision + 5, Items = 300, Buildings = 80, PlanetFactor = 1, StarFactor = 1 }, new NebulaAPI.Networking.Connection()); Host.Frame();
        Assert.Equal(800, LDB.items.Select(1101).StackSize);

        // Ctrl+Z on a client sends one undo request to the host, and the reply with the matching
        // epoch and sequence is shown as a realtime tip.
        Host.Press(KeyCode.LeftControl, KeyCode.Z); Host.Frames(2);
        var request = server.Received<UtilitiesUndoPacket>().Single();
        NebulaModAPI.Receive(new UtilitiesUndoResult { Build = "1.0.0", Epoch = request.Epoch, Sequence = request.Sequence, Message = "Undo: 1 constructions dismantled; 0 changed/removed entries skipped; 0 blocked (kept for retry)." }, server); Host.Frame();
        Assert.StartsWith("Undo: 1 constructions dismantled", UIRealtimeTip.Last);
        // When no reply comes, a frame step of 121 ends in the timeout tip.
        Host.Press(KeyCode.LeftControl, KeyCode.Z); Host.Frames(2); Host.Frames(1, 121f);
        Assert.Equal("Undo response timed out. Check the host before retrying.", UIRealtimeTip.Last);
        GameLoop.LookAt(Vector3.up, 40);
        // A ping from the server connection is labelled with the host's name.
        NebulaModAPI.Receive(new AstralPingPacket401(101, new Vector3(0, 200.3f, 0), 1, "Host"), server); Host.Frames(2);
        Assert.True(Host.Shows("Host · Ping"));

        NebulaModAPI.EndGame(); DSPGame.EndGame(); Host.Frame();
        // Ending the session clears the host limits and the station policy and brings back the 600
        // item limit the host set locally.
        Assert.Null(UtilitiesPlugin.HostItems); Assert.Null(StationPolicy.Current);
        Assert.Equal(600, LDB.items.Select(1101).StackSize);
        DSPGame.StartGame(); Host.Frames(2);
        Stacks("0", "0");
    }

    [Fact]
    public void NebulasStationSyncOnAClientTakesTheHostsSlotCountButKeepsOccupiedSlots()
    {
        // Defaults of 7 planetary and 9 interstellar slots are saved before hosting, so the
        // settings bytes a client receives carry them.
        Start.NewGame(); LogisticsTests.SaveDefaults(7, 9, 1, 1, 0, 0); DSPGame.StartGame(); Host.Frame();
        NebulaModAPI.Host(); Host.Frames(2);
        byte[] settings = (byte[])NebulaModAPI.Join(2, "Ann", 101, "1.0.0").Connection.Sent[0];
        NebulaModAPI.EndGame(); DSPGame.EndGame(); Host.Frame();
        Assert.True(NebulaModAPI.JoinAsClient(5, "1.0.0", settings)); DSPGame.StartGame(); Host.Frames(2);
        var f = GameMain.mainPlayer.factory;
        int p = f.NewStation(new Vector3(20, 200, 0), 2103), i = f.NewStation(new Vector3(-20, 200, 0), 2104);
        var planetary = f.transport.stationPool[f.entityPool[p].stationId]; var stellar = f.transport.stationPool[f.entityPool[i].stationId];
        // Both station arrays are cut to 5 so the sync has to grow them back to the host's counts.
        System.Array.Resize(ref planetary.storage, 5); System.Array.Resize(ref stellar.storage, 5);
        var server = NebulaModAPI.ServerConnection;
        // Seven items in the initial sync give 7 slots, with the last item in slot 6.
        NebulaModAPI.Receive(new StationUIInitialSync { PlanetId = 101, StationId = planetary.id, ItemId = new[] { 1001, 1002, 1101, 1102, 1104, 1201, 1210 } }, server);
        Assert.Equal(7, planetary.storage.Length); Assert.Equal(1210, planetary.storage[6].itemId);
        // The arrival response sets the length from StorageLength, here 9.
        NebulaModAPI.Receive(new ILSArriveStarPlanetResponse { StationGId = new[] { stellar.gid }, StorageLength = new[] { 9 }, ItemId = new int[9], ItemCount = new int[9] }, server);
        Assert.Equal(9, stellar.storage.Length);
        // A sync listing only five empty items would drop occupied slots, so it throws, and the
        // station keeps its 7 slots and their items.
        var refused = Assert.Throws<System.InvalidOperationException>(() => NebulaModAPI.Receive(new StationUIInitialSync { PlanetId = 101, StationId = planetary.id, ItemId = new int[5] }, server));
        Assert.Equal("Station synchronization would discard occupied slots", refused.Message);
        Assert.Equal(7, planetary.storage.Length); Assert.Equal(1001, planetary.storage[0].itemId);
        NebulaModAPI.EndGame(); DSPGame.EndGame(); Host.Frame();
        LogisticsTests.SaveDefaults(0, 0, 1, 1, 0, 0); DSPGame.StartGame(); Host.Frame();
    }

    [Fact]
    public void SnapshotsNeedTheSameEpochAndAHigherRevision()
    {
        string epoch = System.Guid.NewGuid().ToString("N");
        var one = new MultiplayerProtocol.StackSnapshot(epoch, 1, 100, 50);
        // Any valid snapshot is newer when none is held. After that only a higher revision in the
        // same epoch counts, and a different epoch is refused even at revision 5.
        Assert.True(MultiplayerProtocol.Newer(null, one));
        Assert.True(MultiplayerProtocol.Newer(one, new MultiplayerProtocol.StackSnapshot(epoch, 2, 100, 50)));
        Assert.False(MultiplayerProtocol.Newer(one, new MultiplayerProtocol.StackSnapshot(epoch, 1, 100, 50)));
        Assert.False(MultiplayerProtocol.Newer(one, new MultiplayerProtocol.StackSnapshot(System.Guid.NewGuid().ToString("N"), 5, 100, 50)));
        // The epoch must be a GUID string, and a limit of 40000 fails validation.
        Assert.False(MultiplayerProtocol.Valid(new MultiplayerProtocol.StackSnapshot("not-a-guid", 1, 100, 50)));
        Assert.False(MultiplayerProtocol.Valid(new MultiplayerProtocol.StackSnapshot(epoch, 1, 40000, 50)));
        // Match accepts 1.0.0 on both sides but refuses 1.0.1 even when both sides agree.
        Assert.True(MultiplayerProtocol.Match("1.0.0", "1.0.0")); Assert.False(MultiplayerProtocol.Match("1.0.1", "1.0.1"));
    }

    [Fact]
    public void TheRequestLedgerRefusesReplaysUntilTheOwnerIsForgotten()
    {
        // Sequence 0 is refused, each owner's sequences must rise (3 twice, or 2 after 3, fail),
        // and owners are tracked separately; Forget resets an owner so 1 is accepted again.
        var ledger = new MultiplayerProtocol.RequestLedger();
        Assert.False(ledger.Accept(2, 0));
        Assert.True(ledger.Accept(2, 3)); Assert.False(ledger.Accept(2, 3)); Assert.False(ledger.Accept(2, 2)); Assert.True(ledger.Accept(3, 1));
        ledger.Forget(2);
        Assert.True(ledger.Accept(2, 1));
    }
}
