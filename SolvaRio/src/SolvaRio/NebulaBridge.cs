/*
 * Carries this plugin's state over the Nebula multiplayer API: host stack and station settings,
 * undo requests and location pings. Packet processors only validate, copy and push actions onto
 * the Work queue, which MainThread drains on the game thread. Settings snapshots are versioned by
 * a random epoch per host session plus a revision that grows when settings change. Clients keep
 * only newer snapshots within their epoch. Undo requests carry a per-client sequence, and one may
 * be pending at a time until the host answers or the client times out.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using HarmonyLib;
using SyteTo;
using NebulaAPI;
using NebulaAPI.DataStructures;
using NebulaAPI.GameState;
using NebulaAPI.Networking;
using NebulaAPI.Packets;
using UnityEngine;
namespace SolvaRio{public class UtilitiesStackPacket{public string Build{get;set;} public string Epoch{get;set;} public long Revision{get;set;} public bool Request{get;set;} public int Items{get;set;} public int Buildings{get;set;} public int PlanetSlots{get;set;} public int StarSlots{get;set;} public float PlanetFactor{get;set;} public float StarFactor{get;set;} public int Drones{get;set;} public int Vessels{get;set;}}
public class UtilitiesUndoPacket{public string Build{get;set;} public string Epoch{get;set;} public long Sequence{get;set;} public int PlanetId{get;set;}}
public class UtilitiesUndoResult{public string Build{get;set;} public string Epoch{get;set;} public long Sequence{get;set;} public string Message{get;set;}}
[RegisterPacketProcessor] public class UtilitiesPingProcessor:BasePacketProcessor<AstralPingPacket401>{public override void ProcessPacket(AstralPingPacket401 packet,INebulaConnection conn){NebulaBridge.Receive(packet,conn);}}
[RegisterPacketProcessor] public class UtilitiesStackProcessor:BasePacketProcessor<UtilitiesStackPacket>{public override void ProcessPacket(UtilitiesStackPacket packet,INebulaConnection conn){NebulaBridge.Stack(packet,conn);}}
[RegisterPacketProcessor] public class UtilitiesUndoProcessor:BasePacketProcessor<UtilitiesUndoPacket>{public override void ProcessPacket(UtilitiesUndoPacket packet,INebulaConnection conn){NebulaBridge.Undo(packet,conn);}}
[RegisterPacketProcessor] public class UtilitiesUndoResultProcessor:BasePacketProcessor<UtilitiesUndoResult>{public override void ProcessPacket(UtilitiesUndoResult packet,INebulaConnection conn){NebulaBridge.Result(packet,conn);}}
/// <summary>
/// Work is filled from packet and event callbacks and emptied by MainThread. lastItems and
/// lastBuildings start at -1 so the first Snapshot records values without raising the revision.
/// </summary>
internal static class NebulaBridge{private static readonly ConcurrentQueue<Action> Work=new ConcurrentQueue<Action>();private static string epoch;private static long revision,sequence;private static int lastItems=-1,lastBuildings=-1;private static float nextSync;private static readonly MultiplayerProtocol.RequestLedger UndoLedger=new MultiplayerProtocol.RequestLedger();private static MultiplayerProtocol.StackSnapshot accepted;private static string lastStation;
 /// <summary>
 /// Outside multiplayer the local game counts as the server.
 /// </summary>
 internal static bool IsServer=>NebulaModAPI.IsMultiplayerActive?NebulaModAPI.MultiplayerSession?.IsServer==true:true;
 /// <summary>
 /// Returns 0 outside multiplayer and -1 on a client. On the host it returns the packet author,
 /// else the local player when no incoming request is being handled, else -1.
 /// </summary>
 internal static int CaptureOwner(){if(!NebulaModAPI.IsMultiplayerActive)return 0;var session=NebulaModAPI.MultiplayerSession;if(session==null||!session.IsServer)return -1;int author=session.Factories.PacketAuthor;return author==-1?(!session.Factories.IsIncomingRequest.Value?session.LocalPlayer.Id:-1):author;}
 public static void Install(){UtilitiesPlugin.IsMultiplayer=()=>NebulaModAPI.IsMultiplayerActive;UtilitiesPlugin.IsClient=()=>NebulaModAPI.IsMultiplayerActive&&NebulaModAPI.MultiplayerSession?.IsClient==true;NebulaModAPI.RegisterPackets(typeof(NebulaBridge).Assembly);
  StationSettings.InstallNebula(UtilitiesPlugin.Patches);
  UtilitiesPlugin.PublishSettings=Edited;UtilitiesPlugin.NetworkTick=MainThread;
  PingNetwork.Sender=Send;PingNetwork.Identity=Identity;
  // A fresh game start clears undo history, the request ledger, any pending undo and pings before
  // syncing settings.
  NebulaModAPI.OnMultiplayerGameStarted+=()=>Work.Enqueue(()=>{UndoConstruction.Reset();UndoLedger.Clear();pendingUndo=0;PingNetwork.Reset();Sync();});
  NebulaModAPI.OnPlayerJoinedGame+=p=>Work.Enqueue(Sync);
  NebulaModAPI.OnPlayerLeftGame+=p=>{int id=p.PlayerId;Work.Enqueue(()=>{UndoConstruction.ForgetOwner(id);UndoLedger.Forget(id);});};
  // epoch, accepted and pendingUndo are cleared at once so packets arriving before the queue
  // drains fail their epoch checks. HostItems and HostBuildings are cleared and settings reapplied
  // on the main thread.
  NebulaModAPI.OnMultiplayerGameEnded+=()=>{epoch=null;accepted=null;pendingUndo=0;Work.Enqueue(()=>{UtilitiesPlugin.HostItems=UtilitiesPlugin.HostBuildings=null;StationPolicy.EndNetwork();StackSettings.Apply();StationSettings.Apply();UndoConstruction.Reset();UndoLedger.Clear();PingNetwork.Reset();});};
 }
 private static Tuple<int,string> Identity(){var p=NebulaModAPI.IsMultiplayerActive?NebulaModAPI.MultiplayerSession?.LocalPlayer:null;return p==null?null:Tuple.Create((int)p.Id,p.Data?.Username??"Player");}
 /// <summary>
 /// A new 32-digit hex GUID starts a fresh session. revision returns to 0 and the last values
 /// reset, so the next Snapshot records them without counting a change.
 /// </summary>
 private static void EnsureEpoch(){if(!MultiplayerProtocol.ValidEpoch(epoch)){epoch=Guid.NewGuid().ToString("N");revision=0;lastItems=lastBuildings=-1;}}
 /// <summary>
 /// Field order must match Import. Snapshot runs first so epoch and revision are current.
 /// </summary>
 internal static void Export(BinaryWriter writer){Snapshot();writer.Write(MultiplayerProtocol.Schema);writer.Write(MultiplayerProtocol.Build);writer.Write(epoch);writer.Write(revision);writer.Write(UtilitiesPlugin.Instance.materials.Value);writer.Write(UtilitiesPlugin.Instance.buildings.Value);writer.Write(StationSettings.PSlots);writer.Write(StationSettings.SSlots);writer.Write(StationSettings.PFactor);writer.Write(StationSettings.SFactor);writer.Write(StationSettings.Drones);writer.Write(StationSettings.Vessels);}
 internal static void Import(BinaryReader reader){int schema=reader.ReadInt32();string build=reader.ReadString();var snap=new MultiplayerProtocol.StackSnapshot(reader.ReadString(),reader.ReadInt64(),reader.ReadInt32(),reader.ReadInt32(),reader.ReadInt32(),reader.ReadInt32(),reader.ReadSingle(),reader.ReadSingle(),reader.ReadInt32(),reader.ReadInt32());
  // Any schema, build or validity mismatch throws before any of the host's values are taken.
  if(schema!=MultiplayerProtocol.Schema||build!=MultiplayerProtocol.Build||!MultiplayerProtocol.Valid(snap))throw new InvalidDataException("Utilities host settings/version mismatch");
  StationPolicy.AcceptHost(snap);
  // epoch and accepted are set now so packets handled before the queued apply already compare
  // against this snapshot.
  epoch=snap.Epoch;accepted=snap;StationSettings.Host=snap;Work.Enqueue(()=>ApplySnapshot(snap));
 }
 private static UtilitiesStackPacket Snapshot(){
  StationPolicy.PrepareHost();
  EnsureEpoch();int items=UtilitiesPlugin.Instance.materials.Value,buildings=UtilitiesPlugin.Instance.buildings.Value;
  // Any change to items, buildings or the station key bumps the revision once and reapplies
  // settings. For example, items going from 100 to 200 after the first record moves revision from
  // 0 to 1.
  if(lastItems!=items||lastBuildings!=buildings||lastStation!=StationSettings.Key){if(lastItems>=0)revision++;lastItems=items;lastBuildings=buildings;lastStation=StationSettings.Key;StackSettings.Apply();StationSettings.Apply();}
  return new UtilitiesStackPacket{Build=MultiplayerProtocol.Build,Epoch=epoch,Revision=revision,Items=UtilitiesPlugin.Instance.materials.Value,Buildings=UtilitiesPlugin.Instance.buildings.Value,PlanetSlots=StationSettings.PSlots,StarSlots=StationSettings.SSlots,PlanetFactor=StationSettings.PFactor,StarFactor=StationSettings.SFactor,Drones=StationSettings.Drones,Vessels=StationSettings.Vessels};
 }
 /// <summary>
 /// Skipped if the client left, the epoch changed, or a newer snapshot was accepted after this one
 /// was queued.
 /// </summary>
 private static void ApplySnapshot(MultiplayerProtocol.StackSnapshot snap){if(NebulaModAPI.IsMultiplayerActive&&UtilitiesPlugin.IsClient()&&snap.Epoch==epoch&&accepted!=null&&snap.Revision==accepted.Revision){StationPolicy.AcceptHost(snap);UtilitiesPlugin.HostItems=snap.Items;UtilitiesPlugin.HostBuildings=snap.Buildings;StationSettings.Host=snap;StackSettings.Apply();StationSettings.Apply();}}
 private static void Edited(){if(!NebulaModAPI.IsMultiplayerActive||NebulaModAPI.MultiplayerSession?.IsServer!=true)return;Sync();}
 private static void Sync(){if(!NebulaModAPI.IsMultiplayerActive)return;var session=NebulaModAPI.MultiplayerSession;if(session==null)return;
  // The host broadcasts its snapshot, while a client sends a request so the host replies with one.
  if(session.IsServer)session.Network.SendPacket(Snapshot());else session.Network.SendPacket(new UtilitiesStackPacket{Build=MultiplayerProtocol.Build,Epoch=epoch,Request=true});
 }
 /// <summary>
 /// Finds the connection in the network's Players collection by reflection, trying connected
 /// players and then syncing ones. Returns null on a client or for an unknown connection.
 /// </summary>
 internal static INebulaPlayer Player(INebulaConnection conn){var session=NebulaModAPI.MultiplayerSession;if(session==null||!session.IsServer||conn==null)return null;var prop=AccessTools.Property(session.Network.GetType(),"Players");var players=prop?.GetValue(session.Network,null) as ConcurrentPlayerCollection;return players?.Get(conn,EConnectionStatus.Connected)??players?.Get(conn,EConnectionStatus.Syncing);}
 /// <summary>
 /// Host only: reapplies stack limits to every remote player's mecha inventory, reactor storage and
 /// warp storage.
 /// </summary>
 internal static void RefreshRemoteStacks(){var session=NebulaModAPI.MultiplayerSession;if(!NebulaModAPI.IsMultiplayerActive||session==null||!session.IsServer)return;var prop=AccessTools.Property(session.Network.GetType(),"Players");var players=prop?.GetValue(session.Network,null) as ConcurrentPlayerCollection;if(players==null)return;foreach(var data in players.GetAllPlayerData()){var mecha=data?.Mecha;if(mecha==null)continue;StackSettings.Refresh(mecha.Inventory);StackSettings.Refresh(mecha.ReactorStorage);StackSettings.Refresh(mecha.WarpStorage);}}
 /// <summary>
 /// True only on a client when conn is the network's serverConnection field.
 /// </summary>
 private static bool FromServer(INebulaConnection conn){var session=NebulaModAPI.MultiplayerSession;if(session==null||!session.IsClient||conn==null)return false;var field=AccessTools.Field(session.Network.GetType(),"serverConnection");return field!=null&&field.GetValue(session.Network)==conn;}
 internal static void Stack(UtilitiesStackPacket packet,INebulaConnection conn){if(packet==null||packet.Build!=MultiplayerProtocol.Build||!NebulaModAPI.IsMultiplayerActive)return;
  // The host answers requests from known players only, and checks again on the main thread because
  // the player may have left meanwhile.
  if(IsServer){if(packet.Request&&Player(conn)!=null)Work.Enqueue(()=>{if(NebulaModAPI.IsMultiplayerActive&&IsServer&&Player(conn)!=null)conn.SendPacket(Snapshot());});return;}
  // A client keeps a snapshot only if it comes from the server connection, is in its epoch and is
  // newer than the accepted one. accepted updates here so later, older packets are dropped.
  if(!packet.Request&&FromServer(conn)&&packet.Epoch==epoch){var snap=new MultiplayerProtocol.StackSnapshot(packet.Epoch,packet.Revision,packet.Items,packet.Buildings,packet.PlanetSlots,packet.StarSlots,packet.PlanetFactor,packet.StarFactor,packet.Drones,packet.Vessels);if(!MultiplayerProtocol.Newer(accepted,snap))return;accepted=snap;Work.Enqueue(()=>ApplySnapshot(snap));}
 }
 /// <summary>
 /// Runs at most 128 queued actions per call and logs failures so one bad action does not stop the
 /// rest.
 /// </summary>
 internal static void MainThread(){Action action;int done=0;while(done++<128&&Work.TryDequeue(out action)){try{action();}catch(Exception e){Debug.LogError("Essentials network action: "+e);}}
  if(!NebulaModAPI.IsMultiplayerActive)return;var session=NebulaModAPI.MultiplayerSession;if(session==null||!session.IsGameLoaded)return;
  if(Time.unscaledTime>=nextSync){nextSync=Time.unscaledTime+5;Sync();}
  // An undo with no answer after 120 seconds is abandoned so a new one can be sent.
  if(pendingUndo!=0&&Time.unscaledTime-pendingAt>120){pendingUndo=0;UIRealtimeTip.Popup(L10n.Text("Undo response timed out. Check the host before retrying."),true);}
 }
 private static float pendingAt;private static long pendingUndo;
 /// <summary>
 /// Only one undo may be pending, and each request gets the next sequence. The host runs its own
 /// through the queue with no connection, while a client sends it to the host.
 /// </summary>
 internal static void RequestUndo(int planet){if(!UtilitiesPlugin.NetworkReady)return;var session=NebulaModAPI.MultiplayerSession;if(!NebulaModAPI.IsMultiplayerActive||session==null||!session.IsGameLoaded||!MultiplayerProtocol.ValidEpoch(epoch)){UIRealtimeTip.Popup(L10n.Text("Essentials: waiting for multiplayer settings."),true);return;}if(pendingUndo!=0)return;pendingUndo=++sequence;pendingAt=Time.unscaledTime;var request=new UtilitiesUndoPacket{Build=MultiplayerProtocol.Build,Epoch=epoch,Sequence=sequence,PlanetId=planet};if(session.IsServer)Work.Enqueue(()=>RunUndo(request,null));else session.Network.SendPacket(request);}
 /// <summary>
 /// The packet is copied before queueing, and requests are dropped while the queue holds 128 or
 /// more actions.
 /// </summary>
 internal static void Undo(UtilitiesUndoPacket packet,INebulaConnection conn){if(packet==null||packet.Build!=MultiplayerProtocol.Build||packet.Epoch!=epoch||packet.Sequence<=0||!NebulaModAPI.IsMultiplayerActive||!IsServer||Player(conn)==null)return;var copy=new UtilitiesUndoPacket{Build=packet.Build,Epoch=packet.Epoch,Sequence=packet.Sequence,PlanetId=packet.PlanetId};if(Work.Count<128)Work.Enqueue(()=>RunUndo(copy,conn));}
 private static void RunUndo(UtilitiesUndoPacket packet,INebulaConnection conn){var session=NebulaModAPI.MultiplayerSession;if(!NebulaModAPI.IsMultiplayerActive||session?.IsServer!=true||!session.IsGameLoaded||packet.Epoch!=epoch)return;var player=conn==null?null:Player(conn);if(conn!=null&&player==null)return;
  // Owner and planet come from the requesting player, or from the host's own player when conn is
  // null. The request must name that planet and pass the ledger's check for the owner's sequence.
  int owner=player==null?session.LocalPlayer.Id:player.Id,planet=player==null?(GameMain.localPlanet?.id??0):(player.Data?.LocalPlanetId??0);if(planet!=packet.PlanetId||!UndoLedger.Accept(owner,packet.Sequence))return;
  var factory=GameMain.galaxy?.PlanetById(planet)?.factory;
  // Replies are dropped if the session epoch changed. Local requests resolve directly, and remote
  // replies go only to a player who is still known.
  var sessionEpoch=epoch;string reason;Action<string> reply=m=>{if(epoch!=sessionEpoch)return;var result=new UtilitiesUndoResult{Build=MultiplayerProtocol.Build,Epoch=sessionEpoch,Sequence=packet.Sequence,Message=m};if(conn==null)ResultLocal(result);else if(Player(conn)!=null)conn.SendPacket(result);};
  if(factory==null)reply("Undo: planet factory is not loaded on host.");
  else if(!NebulaDismantle.Ready(out reason))reply(reason);
  else UndoConstruction.BeginUndo(factory,owner,(f,id)=>NebulaDismantle.Execute(f,id,owner,conn),reply,()=>NebulaModAPI.IsMultiplayerActive&&epoch==sessionEpoch&&(conn!=null?Player(conn)?.Data?.LocalPlanetId==planet:GameMain.localPlanet?.id==planet));
 }
 /// <summary>
 /// Only results from the server are accepted; each is copied and handled on the main thread.
 /// </summary>
 internal static void Result(UtilitiesUndoResult result,INebulaConnection conn){if(result==null||!FromServer(conn))return;var copy=new UtilitiesUndoResult{Build=result.Build,Epoch=result.Epoch,Sequence=result.Sequence,Message=result.Message};Work.Enqueue(()=>ResultLocal(copy));}
 /// <summary>
 /// A result clears the pending undo only when build, epoch and sequence all match. The message, or
 /// a default text, is cut to 250 characters before it is shown.
 /// </summary>
 private static void ResultLocal(UtilitiesUndoResult result){if(result.Build==MultiplayerProtocol.Build&&result.Epoch==epoch&&result.Sequence==pendingUndo){pendingUndo=0;UIRealtimeTip.Popup(L10n.Text((result.Message??"Undo response received.").Substring(0,Math.Min(250,(result.Message??"Undo response received.").Length))),true);}}
 /// <summary>
 /// The host sends pings to players on the ping's planet, while a client sends them to the host.
 /// </summary>
 private static void Send(AstralPingPacket401 packet){if(!NebulaModAPI.IsMultiplayerActive)return;var session=NebulaModAPI.MultiplayerSession;if(session==null||!session.IsGameLoaded)return;if(session.IsServer)session.Network.SendPacketToPlanet(packet,packet.PlanetId);else session.Network.SendPacket(packet);}
 /// <summary>
 /// Schema must be 401. The packet is copied and queued only while fewer than 128 actions wait.
 /// </summary>
 internal static void Receive(AstralPingPacket401 packet,INebulaConnection conn){if(packet==null||packet.Schema!=401||packet.Build!=MultiplayerProtocol.Build||!NebulaModAPI.IsMultiplayerActive)return;var copy=new AstralPingPacket401{Schema=packet.Schema,Build=packet.Build,PlanetId=packet.PlanetId,X=packet.X,Y=packet.Y,Z=packet.Z,Sender=packet.Sender,Name=packet.Name};if(Work.Count<128)Work.Enqueue(()=>ReceiveMain(copy,conn));}
 private static void ReceiveMain(AstralPingPacket401 packet,INebulaConnection conn){var session=NebulaModAPI.MultiplayerSession;if(!NebulaModAPI.IsMultiplayerActive||session?.IsGameLoaded!=true)return;var planet=GameMain.galaxy?.PlanetById(packet.PlanetId);if(planet==null||!PingNetwork.Valid(packet,planet.realRadius))return;
  // The host accepts a ping only from a player on that planet who passes PingNetwork.AcceptRate.
  // It overwrites sender and name from its own player data, then relays the ping to the other
  // players on the planet.
  if(session.IsServer){var player=Player(conn);if(player?.Data==null||player.Data.LocalPlanetId!=packet.PlanetId||!PingNetwork.AcceptRate(player.Id,DateTime.UtcNow.Ticks))return;packet.Sender=player.Id;packet.Name=AstralPingPacket401.CleanName(player.Data.Username);session.Network.SendToMatching(packet,p=>p.Connection!=conn&&p.Data?.LocalPlanetId==packet.PlanetId);}
  else if(!FromServer(conn))return;
  // At most 32 pings wait locally, and extra pings are dropped.
  if(PingNetwork.Incoming.Count<32)PingNetwork.Incoming.Enqueue(packet);
 }
}}
