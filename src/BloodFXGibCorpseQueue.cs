using System;
using System.Collections.Generic;

namespace TelviVia.Experience.BloodFX
{
    /// <summary>
    /// The framework-free core of corpse-keyed gib detonation: a record waits here until the
    /// corpse it names is dead and present on this client, and is then reported ready.
    ///
    /// Decisions, rejections and the teardown they imply are all readable here without a game
    /// build: the death counts, the slot views and the clock are passed in.
    ///
    /// Decisions:
    /// - An original record builds once its corpse is dead, as long as no more than one later
    ///   death has passed it.
    /// - A record already seen dead is dropped once its corpse is no longer dead or a later
    ///   death has passed it.
    /// - A replay waits for its corpse to be dead; once seen dead and then gone it is dropped.
    /// - Nothing arrived: keep waiting, and when the five seconds run out report the record as
    ///   expired.
    /// </summary>
    internal sealed class BloodFXGibCorpseQueue
    {
        /// <summary>
        /// How long a record waits for its corpse before it expires.
        /// </summary>
        internal const double MaxWaitSeconds = 5.0;
        const int SeenCapacity = 64;

        readonly List<Pending> _pending = new List<Pending>(4);
        readonly uint[] _seen = new uint[SeenCapacity];
        int _seenCount;
        int _seenNext;

        internal int Count { get { return _pending.Count; } }

        /// <summary>
        /// Reports whether a deathId was not seen before, recording it if so. Only the last
        /// 64 ids are remembered.
        /// </summary>
        internal bool TryMarkSeen(uint deathId)
        {
            // The seen ids form a ring of 64. The 65th distinct id overwrites the oldest, after
            // which that oldest id is accepted as new again.
            if (deathId == 0u || WasSeen(deathId)) return false;
            MarkSeen(deathId);
            return true;
        }

        /// <summary>
        /// initiallyDead marks a corpse that is already dead on its first observation.
        /// </summary>
        internal void Enqueue(uint deathId, int slot, bool replay, double now, int deathCount, bool initiallyDead = false)
        {
            // Id 0 and negative slots are ignored. The queue keeps at most one pending record per
            // slot.
            if (deathId == 0u || slot < 0) return;
            var pending = new Pending(deathId, slot, replay, now, deathCount, initiallyDead);
            for (int i = 0; i < _pending.Count; i++)
            {
                if (_pending[i].Slot == slot)
                {
                    // Unordered datagrams: an older detonation arriving after a newer one
                    // for the same slot must not steal the build of the corpse standing there
                    // now.
                    if (deathId < _pending[i].DeathId) return;
                    // An equal or newer id replaces the entry, which restarts its wait from now.
                    _pending[i] = pending;
                    return;
                }
            }
            _pending.Add(pending);
        }

        /// <summary>
        /// One presentation tick.
        ///
        /// `currentDeathOf` reports the death count for a slot NOW. `viewOf` reports whether
        /// this client holds a dead corpse for the slot and its body id. Slots that are ready to
        /// build are added to `ready`; records whose corpse did not arrive within
        /// MaxWaitSeconds are added to `expired`.
        /// </summary>
        internal void Drain(double now, Func<int, int> currentDeathOf, Func<int, BloodFXGibCorpseSlotView> viewOf,
            List<int> ready, List<uint> expired)
        {
            ready.Clear();
            expired.Clear();
            // This is in-place compaction: kept entries move to the front and the tail is cut at
            // the end. Records that go to ready, expire or are dropped all leave the queue, and
            // only the expired ones are reported.
            int kept = 0;
            for (int i = 0; i < _pending.Count; i++)
            {
                Pending entry = _pending[i];
                BloodFXGibCorpseSlotView view = viewOf(entry.Slot);

                if (!entry.Replay)
                {
                    // For example, a record enqueued at death count 3 builds when the slot reports
                    // 3 or 4 with a dead corpse and a body id; at 5 it is dropped. Before its
                    // corpse is dead, even a count of 4 drops it.
                    int deathCount = currentDeathOf(entry.Slot);
                    if (entry.SawDead)
                    {
                        // Seen dead before: go on only while a later death has not passed it
                        // and the corpse is still dead.
                        if (entry.DeathCount < deathCount) continue;
                        if (!view.Dead) continue;
                    }
                    else
                    {
                        // More than one later death has passed this record.
                        if (deathCount > entry.DeathCount + 1) continue;

                        if (!view.Dead)
                        {
                            // Not dead yet: wait, unless a later death already passed it.
                            if (deathCount > entry.DeathCount) continue;
                            // The wait runs from Since, the enqueue time, and the record expires
                            // once now - Since >= 5 s. For example, a record enqueued at 10.0
                            // expires from 15.0 on.
                            if (now - entry.Since >= MaxWaitSeconds) { expired.Add(entry.DeathId); continue; }
                            _pending[kept++] = entry;
                            continue;
                        }

                        // This adopts the current count, so any further death on the slot drops
                        // the record on a later tick.
                        entry = entry.WithSawDead(deathCount);
                    }
                }
                else if (!view.Dead)
                {
                    // A replay waits while its corpse is not dead yet, and is dropped once the
                    // corpse it saw dead is gone.
                    if (entry.SawDead) continue;
                    if (now - entry.Since >= MaxWaitSeconds) { expired.Add(entry.DeathId); continue; }
                    _pending[kept++] = entry;
                    continue;
                }

                // A dead corpse with no body id keeps waiting with SawDead set, so the record is
                // dropped if the corpse stops being dead.
                if (view.BodyId != 0)
                {
                    ready.Add(entry.Slot);
                    continue;
                }
                if (now - entry.Since >= MaxWaitSeconds) { expired.Add(entry.DeathId); continue; }
                _pending[kept++] = entry.WithSawDead(entry.DeathCount);
            }
            _pending.RemoveRange(kept, _pending.Count - kept);
        }

        internal int DropSlot(int slot)
        {
            int removed = 0;
            // The loop walks backwards so RemoveAt does not skip the next entry.
            for (int i = _pending.Count - 1; i >= 0; i--)
            {
                if (_pending[i].Slot == slot) { _pending.RemoveAt(i); removed++; }
            }
            return removed;
        }

        internal void Clear()
        {
            _pending.Clear();
            // The seen array is not wiped. Resetting the count is enough, because WasSeen reads
            // only the first _seenCount entries.
            _seenCount = 0;
            _seenNext = 0;
        }

        bool WasSeen(uint deathId)
        {
            for (int i = 0; i < _seenCount; i++)
            {
                if (_seen[i] == deathId) return true;
            }
            return false;
        }

        void MarkSeen(uint deathId)
        {
            _seen[_seenNext] = deathId;
            _seenNext = (_seenNext + 1) % SeenCapacity;
            if (_seenCount < SeenCapacity) _seenCount++;
        }

        readonly struct Pending
        {
            internal readonly uint DeathId;
            internal readonly int Slot;
            internal readonly bool Replay;
            internal readonly double Since;
            internal readonly int DeathCount;
            internal readonly bool SawDead;

            internal Pending(uint deathId, int slot, bool replay, double since, int deathCount, bool sawDead = false)
            {
                DeathId = deathId; Slot = slot; Replay = replay; Since = since;
                DeathCount = deathCount; SawDead = sawDead;
            }

            // Since is kept, so marking a record dead again never extends its wait.
            internal Pending WithSawDead(int deathCount)
            {
                return (SawDead && DeathCount == deathCount)
                    ? this
                    : new Pending(DeathId, Slot, Replay, Since, deathCount, true);
            }
        }
    }
}
