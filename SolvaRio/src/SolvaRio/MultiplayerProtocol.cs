/*
 * Checks used by multiplayer sync of stack and station settings. Match accepts a pair only when
 * both sides equal Build. Valid bounds every field of a StackSnapshot, and Newer accepts a
 * snapshot only when it is valid and either nothing came before it or it has the same epoch and a
 * higher revision. RequestLedger keeps the last accepted sequence number for each owner, so
 * repeated or out-of-order requests are refused.
 */
using System;
using System.Collections.Generic;

namespace SolvaRio
{
    internal static class MultiplayerProtocol
    {
        internal const string Build = "1.0.0";
        internal const int Schema = 5;
        internal static bool Match(string host, string client)
        {
            // Two equal strings still fail unless they equal Build.
            return host == Build && client == Build;
        }
        internal static bool ValidEpoch(string epoch)
        {
            Guid parsed;
            // Format "N" takes 32 hex digits with no hyphens, so a hyphenated GUID string is
            // refused.
            return epoch != null && Guid.TryParseExact(epoch, "N", out parsed);
        }
        internal static bool Valid(StackSnapshot s)
        {
            // Drones must be in 0..300 and Vessels in 0..30; StackSettings and StationSettings
            // check the other values.
            return s != null && ValidEpoch(s.Epoch) && s.Revision >= 0 && s.Drones >= 0 && s.Drones <= 300 && s.Vessels >= 0 && s.Vessels <= 30 && StackSettings.Valid(s.Items) && StackSettings.Valid(s.Buildings) && StationSettings.Valid(s.PlanetSlots, s.StarSlots, s.PlanetFactor, s.StarFactor);
        }
        internal static bool Newer(StackSnapshot previous, StackSnapshot next)
        {
            // With a previous snapshot at epoch A, revision 4, a next snapshot at A with revision
            // 5 passes, while revision 4 or any other epoch fails.
            return Valid(next) && (previous == null || (previous.Epoch == next.Epoch && next.Revision > previous.Revision));
        }
        internal sealed class StackSnapshot
        {
            internal readonly string Epoch;
            internal readonly long Revision; internal readonly int Items; internal readonly int Buildings;
            internal readonly int PlanetSlots; internal readonly int StarSlots; internal readonly int Drones; internal readonly int Vessels;
            internal readonly float PlanetFactor; internal readonly float StarFactor;
            /// <summary>
            /// Zero slots and factors of 1 are used, and Drones and Vessels stay 0.
            /// </summary>
            internal StackSnapshot(string epoch, long revision, int items, int buildings) : this(epoch, revision, items, buildings, 0, 0, 1f, 1f)
            {
            }
            /// <summary>
            /// Drones and Vessels are not set here and stay 0.
            /// </summary>
            internal StackSnapshot(string epoch, long revision, int items, int buildings, int ps, int ss, float pf, float sf)
            {
                Epoch = epoch; Revision = revision; Items = items; Buildings = buildings; PlanetSlots = ps; StarSlots = ss; PlanetFactor = pf; StarFactor = sf;
            }
            internal StackSnapshot(string epoch, long revision, int items, int buildings, int ps, int ss, float pf, float sf, int drones, int vessels)
            {
                Epoch = epoch; Revision = revision; Items = items; Buildings = buildings; PlanetSlots = ps; StarSlots = ss; PlanetFactor = pf; StarFactor = sf;
                Drones = drones; Vessels = vessels;
            }
        }
        internal sealed class RequestLedger
        {
            readonly Dictionary<int, long> last = new Dictionary<int, long>();
            /// <summary>
            /// The first positive sequence for an owner is accepted. After that only strictly
            /// higher values pass: after 3, a second 3 fails, 5 passes, and then 4 fails. A refused
            /// call leaves the stored value unchanged.
            /// </summary>
            internal bool Accept(int owner, long sequence)
            {
                long previous;
                if (sequence <= 0 || (last.TryGetValue(owner, out previous) && sequence <= previous)) return false;
                last[owner] = sequence; return true;
            }
            /// <summary>
            /// After this, any positive sequence from that owner is accepted again.
            /// </summary>
            internal void Forget(int owner)
            {
                last.Remove(owner);
            }
            internal void Clear()
            {
                last.Clear();
            }
        }
    }
}
