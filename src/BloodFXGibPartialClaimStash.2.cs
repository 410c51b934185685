using System;

namespace TelviVia.Experience.BloodFX {
    // Hands an execution's roll seed, limb set and limb aim over to the later claim of the same
    // slot and kind.
    internal static class BloodFXGibPartialClaimStash {
        private struct Entry {
            internal bool Present;
            internal BloodFXGibKind Kind;
            internal BloodFXGibLimbs PartialLimbs;
            internal uint RollSeed;
            internal BloodFXGibVec3 LimbAim;
        }

        /// <summary>
        /// One slot per index 0..255; a slot holds only the latest Note.
        /// </summary>
        private static readonly Entry[] Entries = new Entry[256];

        // Overwrites the slot's entry; out-of-range slots are ignored.
        internal static void Note(int slot, BloodFXGibKind kind, uint rollSeed,
            BloodFXGibLimbs partialLimbs, in BloodFXGibVec3 limbAim) {
            if (slot < 0 || slot >= Entries.Length) {
                return;
            }
            // A second Note before the claim replaces the first: the last execution for a slot
            // wins.
            Entries[slot] = new Entry {
                Present = true, Kind = kind, PartialLimbs = partialLimbs,
                RollSeed = rollSeed, LimbAim = limbAim,
            };
        }

        // Read-then-clear: one transfer per claim, and any stale leftover for another kind simply
        // never matches.
        internal static bool TryTake(int slot, BloodFXGibKind kind, out uint rollSeed,
            out BloodFXGibLimbs partialLimbs, out BloodFXGibVec3 limbAim) {
            rollSeed = 0u;
            partialLimbs = BloodFXGibLimbs.None;
            limbAim = default;
            if (slot < 0 || slot >= Entries.Length) {
                return false;
            }
            ref Entry entry = ref Entries[slot];
            if (!entry.Present || entry.Kind != kind) {
                return false;
            }
            rollSeed = entry.RollSeed;
            partialLimbs = entry.PartialLimbs;
            limbAim = entry.LimbAim;
            // Clearing takes place only on a match, so a claim for a different kind leaves the
            // entry in place.
            entry = default;
            return true;
        }

        internal static void Clear() {
            Array.Clear(Entries, 0, Entries.Length);
        }
    }
}
