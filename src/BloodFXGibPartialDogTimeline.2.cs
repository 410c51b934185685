using System.Collections.Generic;

namespace TelviVia.Experience.BloodFX
{
    /// <summary>
    /// One limb that came off during a Tick.
    /// </summary>
    internal readonly struct BloodFXGibDogTearEvent
    {
        internal readonly BloodFXGibPartialLimb Limb;
        // Set for replayed and untimed tears, which fire at once.
        internal readonly bool Silent;

        internal BloodFXGibDogTearEvent(BloodFXGibPartialLimb limb, bool silent)
        {
            Limb = limb;
            Silent = silent;
        }
    }

    // Pure lifecycle of one pinned chewing window: timed tears fire while the body stays held, a release before the
    // two-second window ends cancels those still pending, and a pin without a plan ends after the window and the hold.
    internal sealed class BloodFXGibPartialDogTimeline
    {
        internal const double WindowSeconds = 2.0;
        /// <summary>
        /// With the window this gives 5.01 seconds before a pin without a plan finishes.
        /// </summary>
        internal const double HoldSeconds = 3.01;
        internal const double PlanWithoutPinSeconds = 2.5;

        private readonly BloodFXGibPartialLimb[] _limbs = new BloodFXGibPartialLimb[BloodFXGibPartialLimbs.LimbCount];
        private readonly int[] _offsetMs = new int[BloodFXGibPartialLimbs.LimbCount];
        private readonly bool[] _silent = new bool[BloodFXGibPartialLimbs.LimbCount];
        private int _tearCount;

        private bool _pinned;
        private double _pinTime;
        private bool _hasPlan;
        private double _planTime;
        private bool _interrupted;
        private bool _finished;
        private BloodFXGibPartialLimb _pending;
        private BloodFXGibPartialLimb _torn;
        private BloodFXGibPartialLimb _cancelled;

        internal bool IsFinished
            => _finished;

        internal bool Interrupted
            => _interrupted;

        internal BloodFXGibPartialLimb TornMask
            => _torn;

        internal BloodFXGibPartialLimb CancelledMask
            => _cancelled;

        internal void OnPinned(double now)
        {
            if (_finished || _pinned)
                return;
            _pinned = true;
            _pinTime = now;
        }

        internal BloodFXGibDogPlanAdmission OnPlan(in BloodFXGibPartialMessage tear, double now)
        {
            // Only the first Tear plan is admitted; later plans and other kinds are dropped.
            if (tear.Kind != BloodFXGibKind.Tear || _hasPlan)
                return BloodFXGibDogPlanAdmission.Dropped;
            // Once a stop has already interrupted the timeline, no later plan from that same attack is admitted.
            if (_interrupted)
                return BloodFXGibDogPlanAdmission.Dropped;
            // HideNow tells the caller that a pin with no plan already ran its full time.
            if (_finished)
                return BloodFXGibDogPlanAdmission.HideNow;

            _hasPlan = true;
            _planTime = now;

            // The host still holding the body after the two-second window is a replay.
            bool replay = tear.Replay || (_pinned && now > _pinTime + WindowSeconds);
            BloodFXGibDogTearPlan timing = BloodFXGibPartialPlan.DogTears(tear.Seed);
            for (int index = 0; index < timing.Count; index++)
            {
                BloodFXGibPartialLimb limb = timing.Limb(index);
                if ((tear.Limbs & limb) != 0)
                    AddTear(limb, timing.OffsetMilliseconds(index), replay);
            }

            // Limbs outside the timed plan tear silently, in the order of their set bits.
            for (int bit = 0; bit < BloodFXGibPartialLimbs.LimbCount; bit++)
            {
                BloodFXGibPartialLimb limb = (BloodFXGibPartialLimb)(1 << bit);
                if ((tear.Limbs & limb) != 0 && (timing.Mask & limb) == 0)
                    AddTear(limb, -1, true);
            }
            // A plan with no limbs leaves nothing to wait for.
            if (_tearCount == 0)
                _finished = true;
            return BloodFXGibDogPlanAdmission.Timed;
        }

        internal void Interrupt()
        {
            if (_finished)
                return;
            // Silent tears stay pending and still fire on the next Tick.
            _interrupted = true;
            CancelTimed();
            FinishWhenIdle();
        }

        internal void Tick(double now, bool stillPinned, List<BloodFXGibDogTearEvent> fired)
        {
            if (_finished)
                return;

            // Releasing before the two-second window ends is an early stop; a later release lets the remaining
            // tears run.
            if (_pinned && !stillPinned && now < _pinTime + WindowSeconds)
            {
                _interrupted = true;
                CancelTimed();
            }

            for (int index = 0; index < _tearCount; index++)
            {
                BloodFXGibPartialLimb limb = _limbs[index];
                if ((_pending & limb) == 0)
                    continue;
                bool due = _silent[index]
                           || (!_interrupted && _pinned && now >= _pinTime + _offsetMs[index] / 1000.0);
                if (!due)
                    continue;

                _pending &= ~limb;
                _torn |= limb;
                fired.Add(new BloodFXGibDogTearEvent(limb, _silent[index]));
            }

            // A plan that never sees a pin cancels its timed tears after a grace period; silent tears still fire.
            if (_hasPlan && !_pinned && now >= _planTime + PlanWithoutPinSeconds)
                CancelTimed();

            // A pin that never receives a plan finishes once the window and the hold have both passed.
            if (!_hasPlan && _pinned && now >= _pinTime + WindowSeconds + HoldSeconds)
                _finished = true;
            FinishWhenIdle();
        }

        private void AddTear(BloodFXGibPartialLimb limb, int offsetMs, bool silent)
        {
            // A limb is queued once even when it appears in both the timed and the untimed pass.
            if ((_pending & limb) != 0)
                return;
            _limbs[_tearCount] = limb;
            _offsetMs[_tearCount] = offsetMs;
            _silent[_tearCount] = silent;
            _tearCount++;
            _pending |= limb;
        }

        private void CancelTimed()
        {
            for (int index = 0; index < _tearCount; index++)
            {
                BloodFXGibPartialLimb limb = _limbs[index];
                if ((_pending & limb) == 0 || _silent[index])
                    continue;
                _pending &= ~limb;
                _cancelled |= limb;
            }
        }

        private void FinishWhenIdle()
        {
            if (_pending != 0)
                return;
            // A pin with no plan and no interrupt stays open, so its hold time can still run out.
            if (_hasPlan || _interrupted)
                _finished = true;
        }
    }
}
