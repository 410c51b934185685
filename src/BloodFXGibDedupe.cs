namespace TelviVia.Experience.BloodFX
{
    /// <summary>
    /// A ring of recently seen death ids: 32 slots, the oldest replaced first,
    /// and 0 means empty.
    /// </summary>
    internal sealed class BloodFXGibDedupe
    {
        internal const int Capacity = 32;

        internal int Count { get { return _count; } }

        internal bool Contains(uint deathId)
        {
            // Only filled slots are scanned, so an id of 0 is never found here.
            for (int index = 0; index < _count; index++)
                if (_ids[index] == deathId)
                    return true;

            return false;
        }

        /// <summary>False when the id was already queued or is 0 (empty).</summary>
        internal bool TryAdd(uint deathId)
        {
            if (deathId == 0 || Contains(deathId))
                return false;

            _ids[_next] = deathId;
            // Once full, the write index wraps and replaces the oldest id.
            _next = (_next + 1) % Capacity;
            if (_count < Capacity)
                _count++;

            return true;
        }

        internal void Clear()
        {
            // Old ids stay in the array but sit past Count, so Contains no longer sees them.
            _next = 0;
            _count = 0;
        }

        private readonly uint[] _ids = new uint[Capacity];
        private int _next;
        private int _count;
    }
}
