/*
 * Holds gib partial messages per victim slot until that slot's body is ready. Enqueue stamps each
 * message with the time and the slot's death counter, and NoteDeath advances that counter. Drain
 * then hands out ready entries, drops entries outdated by a newer death, and gives up on entries
 * that have waited MaxWaitSeconds. Each id leaving through Drain or MarkHandled goes into a
 * 64-entry ring of seen ids, and Enqueue refuses any id found there.
 */
using System;
using System.Collections.Generic;

#pragma warning disable IDE0060

namespace TelviVia.Experience.BloodFX
{
    /// <summary>
    /// Unity-free: buffer one partial until its target
    /// body is ready, bounded by <see cref="MaxWaitSeconds"/>.
    /// </summary>
    internal sealed class BloodFXGibPartialQueue
    {
        internal const double MaxWaitSeconds = 10.0;
        private const int SeenCapacity = 64;

        private readonly List<BloodFXGibPartialPending> _pending =
            new List<BloodFXGibPartialPending>(4);
        /// <summary>
        /// Per-slot death counters, indexed by slot and grown on demand by NoteDeath; Clear leaves
        /// them as they are.
        /// </summary>
        private int[] _deaths = new int[4];

        /// <summary>
        /// Ring of finished death ids: _seenNext is the next write position and _seenCount the
        /// filled length, capped at 64. After that the oldest id is overwritten and can be enqueued
        /// again.
        /// </summary>
        private readonly uint[] _seen = new uint[SeenCapacity];
        private int _seenCount;
        private int _seenNext;

        internal int Count => _pending.Count;

        /// <summary>
        /// Keeps one entry per slot among messages that are not split replays, and a newer death id
        /// replaces that entry in place. Split replays never replace and are never replaced. With
        /// id 7 queued for slot 2, id 9 for slot 2 replaces it and returns true, while id 5 returns
        /// false.
        /// </summary>
        internal bool Enqueue(
            in BloodFXGibPartialMessage message,
            double now)
        {
            if (WasSeen(message.DeathId))
            {
                return false;
            }

            // The death counter is read now so Drain can tell later whether the slot has died
            // again since.
            var pending = new BloodFXGibPartialPending(
                in message, now, CurrentDeath(message.Slot));
            var incomingSplitReplay = IsSplitReplay(in message);

            for (var i = 0; i < _pending.Count; i++)
            {
                var queued = _pending[i].Message;
                if (queued.DeathId == message.DeathId)
                {
                    // Later copies of a queued death do not hide later events.
                    return false;
                }

                if (queued.Slot != message.Slot
                    || incomingSplitReplay
                    || IsSplitReplay(in queued))
                {
                    continue;
                }

                if (message.DeathId < queued.DeathId)
                {
                    // The queued entry is newer; do not revive an older event or
                    // let the older split camera replace a newer piece.
                    return false;
                }

                _pending[i] = pending;
                return true;
            }

            _pending.Add(pending);
            return true;
        }

        internal void NoteDeath(int slot)
        {
            if (slot < 0)
            {
                return;
            }

            if (slot >= _deaths.Length)
            {
                // Grows to at least slot + 1, doubling when that is larger: length 4 with slot 5
                // gives 8, and with slot 10 gives 11.
                Array.Resize(ref _deaths, Math.Max(slot + 1, _deaths.Length * 2));
            }

            _deaths[slot]++;
        }

        internal int CurrentDeath(int slot)
        {
            // Negative slots and slots never noted read as 0, the same stamp as a message enqueued
            // before any death.
            return slot >= 0 && slot < _deaths.Length
                ? _deaths[slot]
                : 0;
        }

        /// <summary>
        /// True only for a non-replay entry stamped with the slot's current counter, so an entry
        /// left from an earlier death does not count.
        /// </summary>
        internal bool HasLivePending(int slot)
        {
            var currentDeath = CurrentDeath(slot);
            for (var i = 0; i < _pending.Count; i++)
            {
                var item = _pending[i];
                if (item.Message.Slot == slot
                    && !item.Message.Replay
                    && item.Death == currentDeath)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Compacts the list in place with separate read and write indices, so kept entries stay in
        /// order. Ready and expired entries go out through the lists, which are cleared first. The
        /// return value counts only the outdated entries that were dropped.
        /// </summary>
        internal int Drain(
            double now,
            Func<int, bool> bodyReady,
            List<BloodFXGibPartialMessage> ready,
            List<BloodFXGibPartialPending> expired)
        {
            ready.Clear();
            expired.Clear();
            var write = 0;
            var discarded = 0;
            for (var read = 0; read < _pending.Count; read++)
            {
                var item = _pending[read];
                var slot = item.Message.Slot;
                // Checked before bodyReady so a partial from an earlier death is not applied to
                // the body of a later one; replays skip this check.
                if (!item.Message.Replay && item.Death < CurrentDeath(slot))
                {
                    discarded++;
                    MarkSeen(item.Message.DeathId);
                    continue;
                }

                if (bodyReady(slot))
                {
                    ready.Add(item.Message);
                    MarkSeen(item.Message.DeathId);
                    continue;
                }

                // An entry enqueued at 3.0 has waited 10.0 when now is 13.0, which reaches
                // MaxWaitSeconds, so it expires.
                if (now - item.Since >= MaxWaitSeconds)
                {
                    expired.Add(item);
                    MarkSeen(item.Message.DeathId);
                    continue;
                }

                _pending[write++] = item;
            }

            _pending.RemoveRange(write, _pending.Count - write);
            return discarded;
        }

        internal void MarkHandled(uint deathId)
        {
            // Walks backward so RemoveAt does not skip the element that shifts into the removed
            // index.
            for (var i = _pending.Count - 1; i >= 0; i--)
            {
                if (_pending[i].Message.DeathId == deathId)
                {
                    _pending.RemoveAt(i);
                }
            }

            // Avoids a second ring entry for the same id, which would push out another id sooner.
            if (!WasSeen(deathId))
            {
                MarkSeen(deathId);
            }
        }

        internal void Clear()
        {
            _pending.Clear();
            // Only the count and cursor are reset. Old ids left in the array are ignored because
            // WasSeen scans just the first _seenCount entries.
            _seenCount = 0;
            _seenNext = 0;
        }

        private bool WasSeen(uint deathId)
        {
            for (var i = 0; i < _seenCount; i++)
            {
                if (_seen[i] == deathId)
                {
                    return true;
                }
            }
            return false;
        }

        private void MarkSeen(uint deathId)
        {
            _seen[_seenNext] = deathId;
            _seenNext = (_seenNext + 1) % SeenCapacity;
            if (_seenCount < SeenCapacity)
            {
                _seenCount++;
            }
        }

        private static bool IsSplitReplay(in BloodFXGibPartialMessage message)
        {
            return message.Replay && message.Kind == BloodFXGibKind.Split;
        }
    }

    /// <summary>
    /// Queue entry: Since is the enqueue time on the caller's clock, and Death is the slot's death
    /// counter at enqueue.
    /// </summary>
    internal readonly struct BloodFXGibPartialPending
    {
        internal readonly BloodFXGibPartialMessage Message;
        internal readonly double Since;
        internal readonly int Death;

        internal BloodFXGibPartialPending(
            in BloodFXGibPartialMessage message,
            double since,
            int death)
        {
            Message = message;
            Since = since;
            Death = death;
        }
    }
}
