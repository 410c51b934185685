/*
 * Schedules the limb tears of one dog kill from two inputs that may arrive in either order: the
 * pin time and the host's tear plan. OnPlan turns the plan's limbs into tears timed in
 * milliseconds from the pin, or into silent tears that fire on the next Tick. Tick fires due tears
 * into the caller's list, cancels timed ones if the grip breaks early, and decides when the
 * timeline is finished. TornMask and CancelledMask record which limbs fired and which were
 * dropped.
 */
using System.Collections.Generic;

namespace TelviVia.Experience.BloodFX
{
    /// <summary>
    /// One fired tear; Silent marks a tear that was released at once instead of at its timed
    /// offset.
    /// </summary>
    internal readonly struct BloodFXGibDogTearEvent
    {
        internal readonly BloodFXGibPartialLimb Limb;
        internal readonly bool Silent;

        internal BloodFXGibDogTearEvent(BloodFXGibPartialLimb limb, bool silent)
        {
            Limb = limb;
            Silent = silent;
        }
    }

    internal sealed class BloodFXGibPartialDogTimeline
    {
        /// <summary>
        /// A release within this many seconds of the pin interrupts the timeline, and a plan that
        /// arrives later than this after the pin gets silent tears.
        /// </summary>
        internal const double WindowSeconds = 2.0;
        /// <summary>
        /// With no plan, a pinned timeline finishes WindowSeconds plus this after the pin, 5.01 s
        /// in all.
        /// </summary>
        internal const double HoldSeconds = 3.01;
        // A plan whose body never got pinned cancels its timed tears after this long.
        internal const double PlanWithoutPinSeconds = 2.5;

        /// <summary>
        /// Parallel arrays indexed in the order tears were added; the first _tearCount entries are
        /// in use.
        /// </summary>
        readonly BloodFXGibPartialLimb[] _limbs = new BloodFXGibPartialLimb[BloodFXGibPartialLimbs.LimbCount];
        readonly int[] _offsetMs = new int[BloodFXGibPartialLimbs.LimbCount];
        readonly bool[] _silent = new bool[BloodFXGibPartialLimbs.LimbCount];
        int _tearCount;
        bool _pinned;
        double _pinTime;
        bool _hasPlan;
        double _planTime;
        bool _interrupted;
        bool _finished;
        /// <summary>
        /// _pending holds limbs that are scheduled but not yet fired or cancelled; each limb leaves
        /// it for either _torn or _cancelled.
        /// </summary>
        BloodFXGibPartialLimb _pending;
        BloodFXGibPartialLimb _torn;
        BloodFXGibPartialLimb _cancelled;

        internal bool IsFinished => _finished;
        internal bool Interrupted => _interrupted;
        internal BloodFXGibPartialLimb TornMask => _torn;
        internal BloodFXGibPartialLimb CancelledMask => _cancelled;

        internal void OnPinned(double now)
        {
            if (_finished || _pinned) return;
            _pinned = true;
            _pinTime = now;
        }

        internal BloodFXGibDogPlanAdmission OnPlan(in BloodFXGibPartialMessage tear, double now)
        {
            // A plan of any other kind, or a second plan, is refused without changing any state.
            if (tear.Kind != BloodFXGibKind.Tear || _hasPlan) return BloodFXGibDogPlanAdmission.Dropped;
            if (_interrupted) return BloodFXGibDogPlanAdmission.Dropped;
            if (_finished) return BloodFXGibDogPlanAdmission.HideNow;

            _hasPlan = true;
            _planTime = now;
            // Replays, and plans that arrive after the window, are silent: each of their limbs
            // tears on the next Tick with no delay.
            bool immediate = tear.Replay || (_pinned && now > _pinTime + WindowSeconds);
            BloodFXGibDogTearPlan timings = BloodFXGibPartialPlan.DogTears(tear.Seed);
            for (int i = 0; i < timings.Count; i++)
            {
                BloodFXGibPartialLimb limb = timings.Limb(i);
                if ((tear.Limbs & limb) != 0) AddTear(limb, timings.OffsetMilliseconds(i), immediate);
            }
            for (int i = 0; i < BloodFXGibPartialLimbs.LimbCount; i++)
            {
                BloodFXGibPartialLimb limb = (BloodFXGibPartialLimb)(1 << i);
                // Limbs the plan asks for that the seeded timings do not cover are added as silent
                // tears with no offset.
                if ((tear.Limbs & limb) != 0 && (timings.Mask & limb) == 0) AddTear(limb, -1, true);
            }
            if (_tearCount == 0) _finished = true;
            return BloodFXGibDogPlanAdmission.Timed;
        }

        internal void Interrupt()
        {
            if (_finished) return;
            _interrupted = true;
            CancelTimed();
            FinishWhenIdle();
        }

        internal void Tick(double now, bool stillPinned, List<BloodFXGibDogTearEvent> fired)
        {
            if (_finished) return;
            // Losing the grip before the window ends cancels the timed tears; a release after the
            // window changes nothing here.
            if (_pinned && !stillPinned && now < _pinTime + WindowSeconds)
            {
                _interrupted = true;
                CancelTimed();
            }
            for (int i = 0; i < _tearCount; i++)
            {
                BloodFXGibPartialLimb limb = _limbs[i];
                if ((_pending & limb) == 0) continue;
                // Offsets count from the pin, not from the plan: pinned at 10.0 s, a 1500 ms tear
                // fires on the first tick at or after 11.5 s. Silent tears fire even after an
                // interruption.
                if (_silent[i] || (!_interrupted && _pinned && now >= _pinTime + _offsetMs[i] / 1000.0))
                {
                    _pending &= ~limb;
                    _torn |= limb;
                    fired.Add(new BloodFXGibDogTearEvent(limb, _silent[i]));
                }
            }
            // A plan that waited 2.5 s with no pin drops its timed tears, while its silent ones
            // still fire.
            if (_hasPlan && !_pinned && now >= _planTime + PlanWithoutPinSeconds) CancelTimed();
            if (!_hasPlan && _pinned && now >= _pinTime + WindowSeconds + HoldSeconds) _finished = true;
            FinishWhenIdle();
        }

        private void AddTear(BloodFXGibPartialLimb limb, int offsetMs, bool silent)
        {
            // A limb that is already pending is not added again, so each limb takes at most one
            // place in the arrays.
            if ((_pending & limb) != 0) return;
            _limbs[_tearCount] = limb;
            _offsetMs[_tearCount] = offsetMs;
            _silent[_tearCount] = silent;
            _tearCount++;
            _pending |= limb;
        }

        private void CancelTimed()
        {
            for (int i = 0; i < _tearCount; i++)
            {
                BloodFXGibPartialLimb limb = _limbs[i];
                if ((_pending & limb) != 0 && !_silent[i])
                {
                    _pending &= ~limb;
                    _cancelled |= limb;
                }
            }
        }

        private void FinishWhenIdle()
        {
            if (_pending != BloodFXGibPartialLimb.None) return;
            // An empty pending set finishes the timeline only once a plan has come or it has been
            // interrupted, so a pinned timeline with no plan stays open for one.
            if (_hasPlan || _interrupted) _finished = true;
        }
    }
}
