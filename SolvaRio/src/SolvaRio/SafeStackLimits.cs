/*
 * Keeps storage grids whose counts exceed current item stack sizes usable. A transpiler rewrites
 * each StorageComponent AddItem overload with at least four parameters. Before each "local minus
 * grids[index].count" pattern, it stores Capacity into that local, and Capacity is the larger of
 * the item's stack size (at least 1) and the grid's count. Track flags storages that hold an
 * oversized grid. After NotifyStorageChange, Changed raises each occupied grid's stackSize to
 * cover its count and then re-tracks, so the flag clears once no grid is oversized.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;

namespace SolvaRio
{
    internal static class SafeStackLimits
    {
        /// <summary>
        /// The weak table does not keep a storage alive, and its entry goes away with it.
        /// </summary>
        static readonly ConditionalWeakTable<StorageComponent, State> Tracked = new ConditionalWeakTable<StorageComponent, State>();
        sealed class State { internal bool overflow; }

        internal static void Install(Harmony h)
        {
            foreach (var m in typeof(StorageComponent).GetMethods().Where(m => m.Name.StartsWith("AddItem", StringComparison.Ordinal) && m.GetParameters().Length >= 4))
                h.Patch(original: m, transpiler: new HarmonyMethod(typeof(SafeStackLimits), nameof(Capacities)));
            h.Patch(AccessTools.Method(typeof(StorageComponent), "NotifyStorageChange"), postfix: new HarmonyMethod(typeof(SafeStackLimits), nameof(Changed)));
        }
        internal static void Track(StorageComponent s)
        {
            if (s?.grids != null)
                Tracked.GetOrCreateValue(s).overflow = s.grids.Any(g => g.itemId > 0 && g.count > (LDB.items.Select(g.itemId)?.StackSize ?? g.stackSize));
        }
        static void Changed(StorageComponent __instance)
        {
            State state;
            // Storages never passed to Track, or with no oversized grid, are left untouched.
            if (!Tracked.TryGetValue(__instance, out state) || !state.overflow) return;
            for (int i = 0; i < __instance.grids.Length; i++)
            {
                var g = __instance.grids[i];
                if (g.itemId <= 0) continue;
                int proto = LDB.items.Select(g.itemId)?.StackSize ?? g.stackSize;
                // With a proto size of 100, a count of 250 gives 250 and a count of 30 gives 100;
                // a proto size of 0 with an empty count gives 1.
                __instance.grids[i].stackSize = Math.Max(Math.Max(1, proto), g.count);
            }
            Track(__instance);
        }
        internal static int Capacity(StorageComponent s, int index)
        {
            // An empty grid looks up the size of its filter item.
            var g = s.grids[index]; int proto = LDB.items.Select(g.itemId > 0 ? g.itemId : g.filter)?.StackSize ?? g.stackSize;
            return Math.Max(Math.Max(1, proto), g.count);
        }
        static CodeInstruction Store(CodeInstruction load)
        {
            // The short forms cover locals 0 to 3, and any other load reuses its operand with
            // Stloc.
            if (load.opcode == OpCodes.Ldloc_0) return new CodeInstruction(OpCodes.Stloc_0);
            if (load.opcode == OpCodes.Ldloc_1) return new CodeInstruction(OpCodes.Stloc_1);
            if (load.opcode == OpCodes.Ldloc_2) return new CodeInstruction(OpCodes.Stloc_2);
            if (load.opcode == OpCodes.Ldloc_3) return new CodeInstruction(OpCodes.Stloc_3);
            return new CodeInstruction(OpCodes.Stloc, load.operand);
        }
        internal static IEnumerable<CodeInstruction> Capacities(IEnumerable<CodeInstruction> source)
        {
            var code = source.ToList();
            // The matched pattern spans seven instructions, from i through i+6.
            for (int i = 0; i + 6 < code.Count; i++)
            {
                // The match is ldloc X; ldarg.0; ldfld grids; ldloc index; ldelema; a field named
                // count; sub. That computes X minus grids[index].count, and the inserted code
                // first sets X to Capacity(this, index).
                if (!code[i].IsLdloc(null) || code[i + 1].opcode != OpCodes.Ldarg_0 || !code[i + 2].LoadsField(AccessTools.Field(typeof(StorageComponent), "grids")) ||
                    !code[i + 3].IsLdloc(null) || code[i + 4].opcode != OpCodes.Ldelema || !(code[i + 5].operand is System.Reflection.FieldInfo f) || f.Name != "count" || f.DeclaringType != typeof(StorageComponent.GRID) || code[i + 6].opcode != OpCodes.Sub) continue;
                var patch = new[]{ new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(code[i+3].opcode, code[i+3].operand), new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(SafeStackLimits), nameof(Capacity))), Store(code[i]) };
                // Moving the labels makes jumps to the original load run the inserted code first.
                // With the inserted code, the match ends at i+10, and the loop's i++ then moves
                // past it.
                patch[0].labels.AddRange(code[i].labels); code[i].labels.Clear(); code.InsertRange(i, patch); i += patch.Length + 6;
            }
            return code;
        }
    }
}
