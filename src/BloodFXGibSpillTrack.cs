namespace TelviVia.Experience.BloodFX
{
    // The newest positions, in order, that the host recorded while one player was held - enough to
    // finite-difference the most recent velocity of the hold point. Plain arrays and indices, so the
    // host's hot path is storing three floats and a double: no LINQ, no per-frame garbage.
    //
    // A lost continuity (the hold ending and starting again) is just where the next recorded position
    // lands and the velocity sees a larger gap. This type has no Unity dependency.
    internal sealed class BloodFXGibSpillTrack
    {
        /// <summary>
        /// Four samples: the velocity is taken across the span from the oldest to the newest of
        /// them, not just the last frame.
        /// </summary>
        internal const int Capacity = 4;
        internal const float TeleportSpeed = 20f;   // m/s

        private readonly double[] _times = new double[Capacity];
        private readonly BloodFXGibVec3[] _worlds = new BloodFXGibVec3[Capacity];
        private int _next;
        private int _count;
        private int _slot = -1;

        internal int Slot { get { return _slot; } }
        /// <summary>
        /// 0 when the track is empty; callers check Count before using it.
        /// </summary>
        internal double LastTime { get { return _count == 0 ? 0 : _times[Newest]; } }
        internal int Count { get { return _count; } }

        private int Newest { get { return (_next + Capacity - 1) % Capacity; } }
        /// <summary>
        /// Example: with _next=1 and _count=4, the oldest index is (1+4-4)%4 = 1, the slot that
        /// will be overwritten next.
        /// </summary>
        private int Oldest { get { return (_next + Capacity - _count) % Capacity; } }

        internal void Record(int slot, double time, in BloodFXGibVec3 world)
        {
            // A non-finite sample is dropped without clearing the track, so the earlier samples
            // stay usable.
            if (!world.IsFinite)
            {
                return;
            }

            if (slot != _slot)
            {
                // A different player got this giant: keeping the other one's positions would attribute a
                // grab we did not observe to this victim.
                Clear();
                _slot = slot;
            }

            _times[_next] = time;
            _worlds[_next] = world;
            _next = (_next + 1) % Capacity;
            if (_count < Capacity)
            {
                _count++;
            }
        }

        // False only when nothing was recorded. The velocity is non-zero only with at least two
        // positions, a positive time step and a speed no higher than TeleportSpeed; it is then clamped
        // to MaxInheritedSpeed. Never a division by zero.
        internal bool TryGetVelocity(out BloodFXGibVec3 velocity)
        {
            velocity = default;
            if (_count == 0)
            {
                return false;
            }

            if (_count < 2)
            {
                return true;
            }

            int newest = Newest;
            int oldest = Oldest;
            double seconds = _times[newest] - _times[oldest];
            // Equal or backward timestamps give zero velocity instead of a division by zero or a
            // reversed direction.
            if (seconds <= 0)
            {
                return true;
            }

            BloodFXGibVec3 end = _worlds[newest];
            BloodFXGibVec3 start = _worlds[oldest];
            // Example: a 0.3 m move over 0.05 s gives 6 m/s; a 1.5 m move over 0.05 s gives 30
            // m/s, which is above TeleportSpeed and gives zero.
            float inverse = (float)(1.0 / seconds);
            BloodFXGibVec3 raw = new BloodFXGibVec3(
                (end.X - start.X) * inverse,
                (end.Y - start.Y) * inverse,
                (end.Z - start.Z) * inverse);
            if (raw.IsFinite && raw.Magnitude <= TeleportSpeed)
            {
                velocity = raw.ClampMagnitude(BloodFXGibSpillLayout.MaxInheritedSpeed);
            }

            return true;
        }

        internal void Clear()
        {
            // The arrays are not zeroed; _count alone decides which entries are valid.
            _next = 0;
            _count = 0;
            _slot = -1;
        }
    }
}
