using System;
using System.Collections.Generic;

namespace TelviVia.Experience.BloodFX
{
    // The engine side of a wound book: makes, poses, plays, parks and destroys one rig instance.
    internal interface IBloodFXWoundRig<TAnchor, TInstance, TTint>
        where TAnchor : class
        where TInstance : class
        where TTint : struct
    {
        TInstance Create();
        bool IsUsable(TInstance instance);
        void Attach(TInstance instance, TAnchor anchor, in BloodFXCreatureWoundPose pose, float scale,
            BloodFXRendererTintStep tintStep, in TTint tint);
        void Replay(TInstance instance);
        void Sustain(TInstance instance);
        // Returns the seconds the released rig still needs to drain.
        float Release(TInstance instance);
        void SetPlayRate(TInstance instance, float playRate);
        void Park(TInstance instance, bool clearBlock);
        void Destroy(TInstance instance);
    }

    // Pairs the stream ledger's open events with pooled rigs: an open list
    // that is sustained every frame, a fading list that settles after an end,
    // and an idle pool of parked rigs waiting for later events.
    internal sealed class BloodFXCreatureWoundBook<TAnchor, TInstance, TTint>
        where TAnchor : class
        where TInstance : class
        where TTint : struct
    {
        // Open events one creature may hold at once.
        internal const int PerCreature = 2;

        // Open events across all creatures at once.
        internal const int Max = 8;

        // The decal budget handed to the ledger's settings.
        internal const int DecalWounds = 4;

        // How many parked rigs stand ready for later events; past this a
        // parked rig is destroyed.
        internal const int MaxIdle = 16;

        // The reason reported when an open rig's instance is found destroyed.
        internal const string ReasonInstanceDestroyed = "instance destroyed";

        private readonly IBloodFXWoundRig<TAnchor, TInstance, TTint> _rig;
        private readonly BloodFXCreatureStreamLedger<TAnchor> _ledger = new BloodFXCreatureStreamLedger<TAnchor>();

        // Rigs of events the ledger holds open, and rigs settling after their
        // event ended.
        private readonly List<Slot> _open = new List<Slot>(Max);
        private readonly List<Slot> _fading = new List<Slot>(Max);

        // Parked rigs ready for reuse, capped at MaxIdle.
        private readonly List<Slot> _idle = new List<Slot>(MaxIdle);

        // The ledger's ends for the current call, reused across calls.
        private readonly List<BloodFXCreatureStreamEnded> _scratch = new List<BloodFXCreatureStreamEnded>(Max);

        internal BloodFXCreatureWoundBook(IBloodFXWoundRig<TAnchor, TInstance, TTint> rig)
        {
            if ((object)rig == null)
            {
                throw new ArgumentNullException("rig");
            }
            _rig = rig;
        }

        // The ledger's settings with this book's caps.
        internal static BloodFXCreatureStreamSettings Settings(bool enabled)
        {
            return new BloodFXCreatureStreamSettings(enabled, PerCreature, Max, DecalWounds, 1f);
        }

        internal int OpenCount
        {
            get { return _open.Count; }
        }

        internal int FadingCount
        {
            get { return _fading.Count; }
        }

        internal int IdleCount
        {
            get { return _idle.Count; }
        }

        internal int OpenFor(int creatureId)
        {
            return _ledger.CountFor(creatureId);
        }

        internal bool IsOpen(int key)
        {
            return IndexOf(key) >= 0;
        }

        internal bool TryBegin(int key, int creatureId, TAnchor anchor, bool anchorAlive, in BloodFXCreatureWoundPose pose, float viewerDistance, double now, in BloodFXCreatureStreamSettings settings, bool available, float scale, in TTint tint, bool tinted, string label, List<BloodFXCreatureStreamEnded> ended, out BloodFXCreatureStreamRefusal refusal)
        {
            _scratch.Clear();
            // The anchor counts as alive only when it is also non-null. The ledger may end other
            // events in this same call, and those ends land in _scratch.
            bool began = _ledger.TryBegin(key, creatureId, anchor, anchorAlive && (object)anchor != null, pose.IsValid, viewerDistance, now, settings, available, _scratch, out refusal);

            // Ends the ledger reported are released before a rig is rented.
            ReleaseEnded(now, ended);
            // Ends are released and reported even when this begin is refused.
            if (!began)
            {
                return false;
            }

            Slot slot = Rent();
            // Create gave no instance. The ledger already counts the event, so it is ended again
            // and the begin is reported as Unavailable.
            if (slot == null)
            {
                _ledger.End(key);
                refusal = BloodFXCreatureStreamRefusal.Unavailable;
                return false;
            }

            // The step depends on whether this rig's renderers still hold a tint from an earlier
            // event.
            BloodFXRendererTintStep step = BloodFXTintRule.RendererStep(tinted, slot.BlockSet);
            try
            {
                _rig.Attach(slot.Instance, anchor, pose, scale, step, tint);
            }
            catch
            {
                // The ledger must not keep an event without a rig. A renderer
                // may already carry this event's colour, so an applied tint
                // counts as set before the rig is parked.
                _ledger.End(key);
                slot.BlockSet |= step == BloodFXRendererTintStep.Apply;
                Park(slot);
                // The slot never reaches the open list, and the caller sees the original
                // exception.
                throw;
            }

            // BlockSet tracks whether the renderers carry a per-event tint, and any other step
            // leaves it as it was. Park hands it to the rig.
            if (step == BloodFXRendererTintStep.Apply)
            {
                slot.BlockSet = true;
            }
            else if (step == BloodFXRendererTintStep.Clear)
            {
                slot.BlockSet = false;
            }

            // Park resets the tint and label but not Key, Beats or Decals, so a reused slot is set
            // in full here.
            slot.Key = key;
            slot.Label = label;
            slot.Tint = tint;
            slot.Beats = 0;
            slot.Decals = 0;
            _open.Add(slot);
            return true;
        }

        // Counts a beat for an open event and replays its rig when the ledger
        // accepts the pulse.
        internal bool TryPulse(int key, float intensity, double now, double decalRoll, bool viewerInRange, in BloodFXCreatureStreamSettings settings, out BloodFXCreatureStreamBeat beat)
        {
            int index = IndexOf(key);
            // An unknown key never reaches the ledger, and a refused pulse leaves beat at its
            // default.
            if (index < 0 || !_ledger.TryPulse(key, intensity, now, decalRoll, viewerInRange, settings, out beat))
            {
                beat = default(BloodFXCreatureStreamBeat);
                return false;
            }

            Slot slot = _open[index];
            // The beat is counted even when the rig is not replayed.
            slot.Beats++;

            // A destroyed rig is not replayed.
            if (_rig.IsUsable(slot.Instance))
            {
                _rig.Replay(slot.Instance);
            }
            return true;
        }

        // Ends an open event; its rig settles on the fading list before it is
        // parked.
        internal bool End(int key, double now)
        {
            int index = IndexOf(key);
            if (index < 0)
            {
                return false;
            }

            Slot slot = _open[index];
            _open.RemoveAt(index);
            _ledger.End(key);
            Release(slot, now);
            return true;
        }

        // Per frame: ticks the ledger, drops open rigs whose instance was
        // destroyed, releases what the ledger ended, sustains the open rigs
        // and parks the fading ones whose settle time has passed.
        internal void Tick(double now, Func<TAnchor, bool> anchorAlive, List<BloodFXCreatureStreamEnded> ended)
        {
            _scratch.Clear();
            _ledger.Tick(now, anchorAlive, _scratch);

            // This loop runs backwards because destroyed slots are removed in place.
            for (int i = _open.Count - 1; i >= 0; i--)
            {
                Slot slot = _open[i];
                if (!_rig.IsUsable(slot.Instance))
                {
                    // A destroyed instance is neither sustained nor parked; its
                    // event ends with the instance-destroyed reason.
                    _open.RemoveAt(i);
                    _rig.Destroy(slot.Instance);
                    // Reported here only when the ledger's End returns true. Ends the ledger
                    // produced in its own Tick above are reported by ReleaseEnded with the
                    // ledger's reason.
                    if (_ledger.End(slot.Key))
                    {
                        ended?.Add(new BloodFXCreatureStreamEnded(slot.Key, ReasonInstanceDestroyed));
                    }
                    continue;
                }
            }
            // This runs after the sweep, so a destroyed slot is already off the open list and is
            // not released a second time.
            ReleaseEnded(now, ended);

            // Only rigs still open and usable after both removals are sustained.
            for (int i = 0; i < _open.Count; i++)
            {
                _rig.Sustain(_open[i].Instance);
            }

            // Fading rigs are parked once their settle time has passed.
            for (int i = _fading.Count - 1; i >= 0; i--)
            {
                Slot slot = _fading[i];
                // ParkAt was set by Release from the rig's remaining settle time.
                if (now < slot.ParkAt)
                {
                    continue;
                }
                _fading.RemoveAt(i);
                Park(slot);
            }
        }

        // Refreshes each open event's viewer distance from its rig.
        internal void UpdateDistances(Func<TInstance, float> viewerDistance)
        {
            for (int i = 0; i < _open.Count; i++)
            {
                Slot slot = _open[i];
                // A destroyed rig is skipped and its event keeps its last distance until Tick
                // removes it.
                if (!_rig.IsUsable(slot.Instance))
                {
                    continue;
                }
                _ledger.UpdateDistance(slot.Key, viewerDistance(slot.Instance));
            }
        }

        internal void UpdateDistance(int key, float viewerDistance)
        {
            _ledger.UpdateDistance(key, viewerDistance);
        }

        internal bool TryGetOpen(int key, out TInstance instance, out TTint tint)
        {
            int index = IndexOf(key);
            if (index < 0)
            {
                instance = null;
                tint = default(TTint);
                return false;
            }

            instance = _open[index].Instance;
            tint = _open[index].Tint;
            return true;
        }

        // Adds the decals actually placed for an open event.
        internal void CountDecals(int key, int placed)
        {
            int index = IndexOf(key);
            if (index >= 0)
            {
                _open[index].Decals += placed;
            }
        }

        // Label, beats and placed decals of one open event, for diagnostics.
        internal bool TryDescribe(int key, out string label, out int beats, out int decals)
        {
            int index = IndexOf(key);
            if (index < 0)
            {
                label = null;
                beats = 0;
                decals = 0;
                return false;
            }

            Slot slot = _open[index];
            label = slot.Label;
            beats = slot.Beats;
            decals = slot.Decals;
            return true;
        }

        internal void ClearAll(string reason, List<BloodFXCreatureStreamEnded> ended)
        {
            // The ledger reports its ends straight into the caller's list, and _scratch is not
            // used here.
            _ledger.ClearAll(reason, ended);

            // Open rigs are parked too, not only the fading ones.
            for (int i = 0; i < _open.Count; i++)
            {
                Park(_open[i]);
            }
            // Open rigs skip the fading list and are parked at once. The idle pool is kept.
            _open.Clear();

            for (int i = 0; i < _fading.Count; i++)
            {
                Park(_fading[i]);
            }
            _fading.Clear();
        }

        // Lends a rig built outside Create to the idle pool. Returns false when
        // parking did not grow the pool, because the instance was unusable or
        // the pool was full and the rig was destroyed.
        internal bool Adopt(TInstance instance)
        {
            if ((object)instance == null)
            {
                return false;
            }

            int before = _idle.Count;
            // A fresh slot has BlockSet false, so Park is not told of any tint on it.
            Park(new Slot { Instance = instance });
            // Comparing counts covers both outcomes of Park: an unusable instance destroyed, or a
            // full pool.
            return _idle.Count > before;
        }

        private int IndexOf(int key)
        {
            // Linear scan, in which the first open slot with the key wins.
            for (int i = 0; i < _open.Count; i++)
            {
                if (_open[i].Key == key)
                {
                    return i;
                }
            }
            return -1;
        }

        // A parked rig whose instance was destroyed is discarded; with none
        // left, a new rig is created.
        private Slot Rent()
        {
            while (_idle.Count > 0)
            {
                // Taken from the end, so the most recently parked rig is reused first.
                Slot slot = _idle[_idle.Count - 1];
                _idle.RemoveAt(_idle.Count - 1);
                if (_rig.IsUsable(slot.Instance))
                {
                    return slot;
                }
                _rig.Destroy(slot.Instance);
            }

            TInstance created = _rig.Create();
            return (object)created == null ? null : new Slot { Instance = created };
        }

        // Passes the ledger's ends on to the caller and releases their open
        // rigs.
        private void ReleaseEnded(double now, List<BloodFXCreatureStreamEnded> ended)
        {
            for (int i = 0; i < _scratch.Count; i++)
            {
                BloodFXCreatureStreamEnded item = _scratch[i];
                // Every end is forwarded, including those of events with no open rig in this book.
                ended?.Add(item);

                int index = IndexOf(item.Key);
                if (index < 0)
                {
                    continue;
                }
                Slot slot = _open[index];
                _open.RemoveAt(index);
                Release(slot, now);
            }
            // Cleared so a later call does not report these ends again.
            _scratch.Clear();
        }

        private void Release(Slot slot, double now)
        {
            if (!_rig.IsUsable(slot.Instance))
            {
                _rig.Destroy(slot.Instance);
                return;
            }

            float remaining = _rig.Release(slot.Instance);
            // The negated test also turns NaN into zero.
            if (!(remaining > 0f))
            {
                remaining = 0f;
            }

            // The rig plays on at the ledger's end rate and is parked once its
            // remaining settle time, at most 0.6 seconds, has passed.
            float playRate = BloodFXCreatureStreamLedger.EndPlayRate(remaining);
            _rig.SetPlayRate(slot.Instance, playRate);
            // For example, remaining 2.0 parks at now + 0.6 and remaining 0.25 parks at now +
            // 0.25. Zero parks on the first Tick at or after now.
            slot.ParkAt = now + (double)Math.Min(remaining, 0.6f);

            _fading.Add(slot);
        }

        private void Park(Slot slot)
        {
            if (!_rig.IsUsable(slot.Instance))
            {
                _rig.Destroy(slot.Instance);
                return;
            }

            _rig.SetPlayRate(slot.Instance, 1f);
            _rig.Park(slot.Instance, slot.BlockSet);
            // BlockSet is cleared only after Park has been given its value.
            slot.BlockSet = false;
            slot.Label = null;
            slot.Tint = default(TTint);

            // The slot keeps its Key, Beats and Decals while idle, and TryBegin overwrites them.
            if (_idle.Count < MaxIdle)
            {
                _idle.Add(slot);
                return;
            }

            // Past the idle cap the surplus rig is destroyed.
            _rig.Destroy(slot.Instance);
        }

        /// <summary>
        /// Key, Label, Beats and Decals matter only while the slot is on the open list, and ParkAt
        /// only while it is fading.
        /// </summary>
        private sealed class Slot
        {
            internal TInstance Instance;
            internal bool BlockSet;
            internal int Key;
            internal string Label;
            internal TTint Tint;
            internal int Beats;
            internal int Decals;
            internal double ParkAt;
        }
    }
}
