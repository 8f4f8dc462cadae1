/*
 * Removes a single entity or prebuild on the host by running Nebula's own destruct-request
 * processor, whose types are found by name through reflection. Ready must succeed before Execute:
 * it resolves and caches the packet constructor, a processor instance initialized with true, and
 * its ProcessPacket method, and it returns a reason when they cannot be found. Execute builds a
 * request packet, passes it to the processor, restores the shared state that the processor
 * changes, and reports whether the object is gone.
 */
using System;
using System.Reflection;
using HarmonyLib;
using NebulaAPI;
using NebulaAPI.GameState;
using NebulaAPI.Networking;
using UnityEngine;

namespace SolvaRio
{
    // Undo uses Nebula's host-side dismantle processor through reflection.
    internal static class NebulaDismantle
    {
        static Type packetType, processorType;
        static ConstructorInfo packetCtor;
        static object processor;
        static MethodInfo process;
        internal static bool Ready(out string reason)
        {
            reason = null;
            // process is assigned last, so a non-null value means every cached member resolved.
            // After a failure, the next call tries again.
            if (process != null) return true;
            try
            {
                packetType = AccessTools.TypeByName("NebulaModel.Packets.Factory.DestructEntityRequest");
                processorType = AccessTools.TypeByName("NebulaNetwork.PacketProcessors.Factory.DestructEntityRequestProcessor");
                // The catch below turns this into the returned reason, which names the exception
                // type.
                if (packetType == null || processorType == null) throw new MissingMemberException("native dismantle processor");
                packetCtor = packetType.GetConstructor(new[] { typeof(int), typeof(int), typeof(int), typeof(int) });
                var p = processorType.GetMethod("ProcessPacket", BindingFlags.Public | BindingFlags.Instance, null, new[] { packetType, typeof(INebulaConnection) }, null);
                var init = AccessTools.Method(processorType, "Initialize", new[] { typeof(bool) });
                if (packetCtor == null || p == null || init == null) throw new MissingMemberException("native dismantle signature");
                processor = Activator.CreateInstance(processorType); init.Invoke(processor, new object[] { true }); process = p; return true;
            }
            catch (Exception e)
            {
                reason = "Undo unavailable: unsupported Nebula dismantle API. " + e.GetType().Name;
                Debug.LogError(reason); return false;
            }
        }
        internal static bool Execute(PlanetFactory factory, int id, int author, INebulaConnection conn)
        {
            var s = NebulaModAPI.MultiplayerSession;
            // Only the server acts; id 0 means there is no object.
            if (s == null || !s.IsServer || factory == null || id == 0) return false;
            // A positive id indexes entityPool directly, and a negative id indexes prebuildPool by
            // its negation; for example, id -12 reads prebuildPool[12].
            int proto = id > 0 ? factory.entityPool[id].protoId : factory.prebuildPool[-id].protoId;
            // The arguments follow the four-int constructor: planet id, object id, proto id,
            // author.
            var packet = packetCtor.Invoke(new object[]{factory.planetId,id,proto,author});
            IFactoryManager f = s.Factories;
            // Native handlers mutate several process-wide Nebula singletons. Save
            // and restore each of them around the call.
            var build = GameMain.mainPlayer.controller.actionBuild;
            int planet = f.TargetPlanet, who = f.PacketAuthor;
            var buildFactory = build.factory;
            var toolFactory = build.noneTool.factory;
            var specified = GameMain.gpuiManager.specifyPlanet;
            // Reflection wraps a processor exception in TargetInvocationException, and it still
            // propagates after the finally block restores state.
            try { process.Invoke(processor, new[]{packet,conn}); }
            finally { build.factory=buildFactory; build.noneTool.factory=toolFactory; f.TargetPlanet=planet; f.PacketAuthor=who; GameMain.gpuiManager.specifyPlanet=specified; }
            // Success means the pool slot no longer holds this id; for example, entityPool[57].id
            // no longer equal to 57 gives true.
            return id > 0 ? factory.entityPool[id].id != id : factory.prebuildPool[-id].id != -id;
        }
    }
}
