/*
 * Holds at most one waiting death pool per slot until it is claimed or times out. Defer stores or
 * replaces the slot's entry. NoteQueued restarts its timer and marks it queued. Take claims the
 * entry by corpse number, while Release claims it by death number. Expire moves entries out once 1
 * second has passed without a queued message, or 10 seconds after one was queued. All lookups are
 * linear scans by slot over a small list.
 */
using System.Collections.Generic;

namespace TelviVia.Experience.BloodFX
{
    /// <summary>
    /// Immutable description of a pool. At makes a copy with a new point and normal but keeps
    /// Aboard and Width.
    /// </summary>
    internal readonly struct BloodFXDeathPool
    {
        internal readonly UnityEngine.Vector3 Point;
        internal readonly UnityEngine.Vector3 Normal;
        internal readonly bool Aboard;
        internal readonly float Width;

        internal BloodFXDeathPool(UnityEngine.Vector3 point, UnityEngine.Vector3 normal, bool aboard, float width)
        {
            Point = point;
            Normal = normal;
            Aboard = aboard;
            Width = width;
        }

        internal BloodFXDeathPool At(UnityEngine.Vector3 point, UnityEngine.Vector3 normal)
        {
            return new BloodFXDeathPool(point, normal, Aboard, Width);
        }
    }

    internal sealed class BloodFXHeadBurstPoolLedger
    {
        private readonly List<BloodFXWaitingPool> _entries = new List<BloodFXWaitingPool>(4);

        internal int Count => _entries.Count;

        /// <summary>
        /// Replacing the entry in place keeps one entry per slot. A newer death on the same slot
        /// overwrites the older wait, whatever its death number.
        /// </summary>
        internal void Defer(int slot, int death, int corpse, double now, bool messageQueued, in BloodFXDeathPool pool)
        {
            var wait = new BloodFXWaitingPool(slot, death, corpse, now, messageQueued, in pool);
            var index = IndexOf(slot);
            if (index >= 0) _entries[index] = wait;
            else _entries.Add(wait);
        }

        /// <summary>
        /// Ignored when the slot has no entry or the entry belongs to a different death. Otherwise
        /// Since is reset to now, so the 10-second window counts from this call.
        /// </summary>
        internal void NoteQueued(int slot, int death, double now)
        {
            var index = IndexOf(slot);
            if (index < 0 || _entries[index].Death != death) return;
            var entry = _entries[index];
            _entries[index] = new BloodFXWaitingPool(entry.Slot, entry.Death, entry.Corpse, now, true, in entry.Pool);
        }

        /// <summary>
        /// Matches on the corpse number rather than the death number. A successful take removes the
        /// entry.
        /// </summary>
        internal bool Take(int slot, int corpse, out BloodFXDeathPool pool)
        {
            var index = IndexOf(slot);
            if (index < 0 || _entries[index].Corpse != corpse)
            {
                pool = default;
                return false;
            }
            pool = _entries[index].Pool;
            _entries.RemoveAt(index);
            return true;
        }

        internal bool Release(int slot, int death, out BloodFXWaitingPool released)
        {
            var index = IndexOf(slot);
            if (index < 0 || _entries[index].Death != death)
            {
                released = default;
                return false;
            }
            released = _entries[index];
            _entries.RemoveAt(index);
            return true;
        }

        /// <summary>
        /// Compacts the list in place: survivors are shifted forward in their original order, and
        /// then the tail is cut off. Into is cleared first, so the caller can reuse one list for
        /// every call. For example, an entry with Since = 5 that is not queued expires at now = 6,
        /// and a queued one expires at now = 15.
        /// </summary>
        internal void Expire(double now, List<BloodFXWaitingPool> into)
        {
            into.Clear();
            var kept = 0;
            for (var i = 0; i < _entries.Count; i++)
            {
                var entry = _entries[i];
                var limit = entry.MessageQueued
                    ? BloodFXHeadBurstPlan.PoolWaitSeconds
                    : BloodFXHeadBurstPlan.MessageWaitSeconds;
                if (now - entry.Since >= limit) into.Add(entry);
                else _entries[kept++] = entry;
            }
            _entries.RemoveRange(kept, _entries.Count - kept);
        }

        internal void Clear()
        {
            _entries.Clear();
        }

        private int IndexOf(int slot)
        {
            for (var i = 0; i < _entries.Count; i++)
                if (_entries[i].Slot == slot) return i;
            return -1;
        }
    }

    /// <summary>
    /// Since is the time of the Defer call or of the last NoteQueued call.
    /// </summary>
    internal readonly struct BloodFXWaitingPool
    {
        internal readonly int Slot;
        internal readonly int Death;
        internal readonly int Corpse;
        internal readonly double Since;
        internal readonly bool MessageQueued;
        internal readonly BloodFXDeathPool Pool;

        internal BloodFXWaitingPool(int slot, int death, int corpse, double since, bool messageQueued, in BloodFXDeathPool pool)
        {
            Slot = slot;
            Death = death;
            Corpse = corpse;
            Since = since;
            MessageQueued = messageQueued;
            Pool = pool;
        }
    }
}
