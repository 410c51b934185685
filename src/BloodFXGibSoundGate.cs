/*
 * Rate-limits landing thuds with a six-entry ring of admission times and chunk flags. Each
 * TryAdmit counts the stamps from the last second, refuses when either cap is already reached, and
 * otherwise records the admission over the oldest entry.
 */
namespace TelviVia.Experience.BloodFX
{
    // A rolling one-second budget for landing thuds: at most MaxPerWindow
    // sounds in any window, of which at most MaxChunksPerWindow are chunks.
    internal sealed class BloodFXGibSoundGate
    {
        internal const int MaxPerWindow = 6;
        internal const int MaxChunksPerWindow = 4;
        internal const double WindowSeconds = 1d;

        private readonly double[] _admitted = new double[MaxPerWindow];
        private readonly bool[] _chunk = new bool[MaxPerWindow];
        private int _next;
        private int _count;

        internal bool TryAdmit(double now, bool chunk = false)
        {
            int recent = 0;
            int recentChunks = 0;
            for (int i = 0; i < _count; i++)
            {
                double stamp = _admitted[i];
                // A stamp counts only if it is not in the future and is under one second old. For
                // example, with a stamp at 2.0, now = 3.0 no longer counts it.
                if (!(now < stamp) && !(now - stamp >= WindowSeconds))
                {
                    recent++;
                    if (_chunk[i])
                    {
                        recentChunks++;
                    }
                }
            }

            if (recent >= MaxPerWindow)
            {
                return false;
            }

            // A chunk needs room under both caps, while a non-chunk is limited only by the total.
            if (chunk && recentChunks >= MaxChunksPerWindow)
            {
                return false;
            }

            _admitted[_next] = now;
            _chunk[_next] = chunk;
            // The ring wraps, so once six stamps exist each admission overwrites the
            // oldest-inserted one.
            _next = (_next + 1) % MaxPerWindow;
            if (_count < MaxPerWindow)
            {
                _count++;
            }

            return true;
        }

        /// <summary>
        /// Old stamps stay in the arrays, but with _count at 0 they are never read before being
        /// overwritten.
        /// </summary>
        internal void Clear()
        {
            _next = 0;
            _count = 0;
        }
    }
}
