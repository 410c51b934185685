using System;

namespace TelviVia.Experience.BloodFX
{
    /// <summary>
    /// Per-gib-death decal spend: each death gets half the world decal cap,
    /// counted by kind.
    /// </summary>
    internal sealed class BloodFXGibDecalShare
    {
        /// <summary>What a floor spot leaves unspent of a death's share.</summary>
        internal const int WallReserve = 4;

        /// <summary>The most gib deaths held at once.</summary>
        internal const int Capacity = 8;

        /// <summary>One death's share of the world decal cap.</summary>
        internal static int ShareFor(int worldDecalCap)
        {
            // A cap of 7 gives each death 3.
            if (worldDecalCap <= 0)
                return 0;

            // Half the cap, rounded down. The remainder belongs to the world.
            return worldDecalCap / 2;
        }

        /// <summary>Starts a fresh share for one death. A repeated id keeps what it has already spent.</summary>
        internal void Open(uint deathId, int worldDecalCap)
        {
            // A zero id is the empty slot marker and is never opened.
            if (deathId == 0 || IndexOf(deathId) >= 0)
                return;

            int index = _next;
            // With all eight slots in use, the oldest death is overwritten and its spend is lost.
            _next = (_next + 1) % Capacity;
            _deaths[index] = deathId;
            _shares[index] = ShareFor(worldDecalCap);
            _used[index] = 0;

            for (int kind = 0; kind < KindCount; kind++)
                _byKind[index * KindCount + kind] = 0;
        }

        /// <summary>
        /// How many more spends this death may publish. Floor spots leave four
        /// of the share unspent.
        /// </summary>
        internal int Available(uint deathId, BloodFXGibDecalKind kind)
        {
            int index = IndexOf(deathId);
            if (index < 0)
                return 0;
            // With a share of 10, floor spots stop after 6 while other kinds may use all 10; a
            // share under 4 gives floor spots nothing.
            int limit = kind == BloodFXGibDecalKind.FloorSpot
                ? _shares[index] - 4
                : _shares[index];
            return Math.Max(0, limit - _used[index]);
        }

        /// <summary>Consumes one spend of this death's share.</summary>
        internal bool TryTake(uint deathId, BloodFXGibDecalKind kind)
        {
            if (Available(deathId, kind) <= 0)
                return false;

            int index = IndexOf(deathId);
            _used[index]++;
            // The kind is used as a row offset, so BloodFXGibDecalKind values must stay within
            // 0..2.
            _byKind[index * KindCount + (int)kind]++;
            return true;
        }

        internal int Share(uint deathId)
        {
            int index = IndexOf(deathId);
            return index < 0 ? 0 : _shares[index];
        }

        /// <summary>One death's total spends.</summary>
        internal int Used(uint deathId)
        {
            int index = IndexOf(deathId);
            return index < 0 ? 0 : _used[index];
        }

        /// <summary>One death's spends of <paramref name="kind"/>.</summary>
        internal int Count(uint deathId, BloodFXGibDecalKind kind)
        {
            int index = IndexOf(deathId);
            return index < 0 ? 0 : _byKind[index * KindCount + (int)kind];
        }

        /// <summary>Drops every death.</summary>
        internal void Clear()
        {
            Array.Clear(_deaths, 0, Capacity);
            Array.Clear(_shares, 0, Capacity);
            Array.Clear(_used, 0, Capacity);
            Array.Clear(_byKind, 0, _byKind.Length);
            _next = 0;
        }

        private int IndexOf(uint deathId)
        {
            if (deathId == 0)
                return -1;

            for (int index = 0; index < Capacity; index++)
                if (_deaths[index] == deathId)
                    return index;

            return -1;
        }

        private readonly uint[] _deaths = new uint[Capacity];
        private readonly int[] _shares = new int[Capacity];
        private readonly int[] _used = new int[Capacity];
        private const int KindCount = 3;

        // One row of spend records per retained death, indexed by BloodFXGibDecalKind.
        private readonly int[] _byKind = new int[Capacity * KindCount];
        private int _next;
    }
}
