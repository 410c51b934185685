/*
 * Rate-limits impact splatters per integer key. A key accepted within the interval is rejected
 * until the interval has passed, and the interval is never shorter than 0.12 seconds. Keys and
 * their last accepted times sit in two parallel fixed arrays of 16 entries. When the arrays are
 * full, a new key overwrites the entry with the oldest time.
 */
namespace TelviVia.Experience.BloodFX
{
    internal sealed class BloodFXImpactSplatterGate
    {
        internal const int TrackedKeys = 16;
        internal const double MinIntervalFloorSeconds = 0.12d;

        private readonly int[] _keys = new int[TrackedKeys];
        private readonly double[] _times = new double[TrackedKeys];
        private int _count;

        internal int Count => _count;

        internal bool TryAccept(int key, double now, double minIntervalSeconds)
        {
            // A non-finite clock value is rejected and nothing is recorded.
            if (double.IsNaN(now) || double.IsInfinity(now)) return false;

            // A NaN, infinite or too-small interval becomes 0.12. For example, 0.05 becomes 0.12.
            var interval = double.IsNaN(minIntervalSeconds) || double.IsInfinity(minIntervalSeconds)
                || minIntervalSeconds < MinIntervalFloorSeconds ? MinIntervalFloorSeconds : minIntervalSeconds;

            var index = IndexOf(key);
            if (index >= 0)
            {
                var elapsed = now - _times[index];
                // With the last time 1.00 and an interval of 0.12, now = 1.10 is rejected and now
                // = 1.12 is accepted. A negative elapsed time is accepted and overwrites the
                // stored time. Rejected calls leave the stored time alone, so the window counts
                // from the last accepted hit.
                if (elapsed >= 0d && elapsed < interval) return false;
            }

            Remember(index, key, now);
            return true;
        }

        internal void Reset()
        {
            // Only the count is cleared. Old array contents stay but are never read, because every
            // scan stops at _count.
            _count = 0;
        }

        private int IndexOf(int key)
        {
            for (var i = 0; i < _count; i++)
                if (_keys[i] == key) return i;
            return -1;
        }

        private void Remember(int known, int key, double now)
        {
            var index = known;
            // A known key updates its own entry. A new key takes the next free entry, or the
            // stalest one when all 16 are used.
            if (index < 0 && _count < TrackedKeys) index = _count++;
            else if (index < 0) index = Stalest();
            _keys[index] = key;
            _times[index] = now;
        }

        private int Stalest()
        {
            var oldest = 0;
            // When times tie, the lowest index wins.
            for (var i = 1; i < _count; i++) if (_times[i] < _times[oldest]) oldest = i;
            return oldest;
        }
    }
}
