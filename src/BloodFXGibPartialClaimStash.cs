using System;

namespace TelviVia.Experience.BloodFX
{
    /// <summary>
    /// Holds the host's own allowed limb set, roll seed and aim from the kill until claim time, one entry
    /// per slot.
    /// </summary>
    internal static class BloodFXGibPartialClaimStash
    {
        private struct Entry
        {
            internal bool Present;
            internal BloodFXGibKind Kind;
            internal BloodFXGibLimbs PartialLimbs;
            internal uint RollSeed;
            internal BloodFXGibVec3 LimbAim;
            internal bool Crush;
        }

        /// <summary>
        /// Indexed directly by slot. Slots outside 0..255 are never stored, and TryTake for them
        /// returns false.
        /// </summary>
        private static readonly Entry[] Entries = new Entry[256];

        internal static void Note(int slot, BloodFXGibKind kind, uint rollSeed, BloodFXGibLimbs partialLimbs, in BloodFXGibVec3 limbAim, bool crush = false)
        {
            if (slot < 0 || slot >= Entries.Length) return;
            // A later Note for the same slot overwrites this entry, whatever its kind.
            Entries[slot] = new Entry { Present = true, Kind = kind, PartialLimbs = partialLimbs, RollSeed = rollSeed, LimbAim = limbAim, Crush = crush };
        }

        internal static bool TryTake(int slot, BloodFXGibKind kind, out uint rollSeed, out BloodFXGibLimbs partialLimbs, out BloodFXGibVec3 limbAim, out bool crush)
        {
            // The outputs are reset first, so every false return hands back zero, None, default
            // and false.
            rollSeed = 0;
            partialLimbs = BloodFXGibLimbs.None;
            limbAim = default;
            crush = false;
            if (slot < 0 || slot >= Entries.Length) return false;

            ref Entry entry = ref Entries[slot];
            // A kind mismatch leaves the entry in place for the claim that still needs it.
            if (!entry.Present || entry.Kind != kind) return false;

            rollSeed = entry.RollSeed;
            partialLimbs = entry.PartialLimbs;
            limbAim = entry.LimbAim;
            crush = entry.Crush;

            // Clearing makes each take one-shot: a second TryTake returns false until the slot is
            // noted again.
            entry = default;
            return true;
        }

        internal static void Clear()
        {
            Array.Clear(Entries, 0, Entries.Length);
        }
    }
}
