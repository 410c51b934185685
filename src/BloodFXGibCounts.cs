namespace TelviVia.Experience.BloodFX
{
    /// <summary>
    /// The chunk and survivor counts, clamped to what a gibbed death may show.
    /// </summary>
    internal static class BloodFXGibCounts
    {
        /// <summary>The most chunks one death may show.</summary>
        internal const int MaxChunksCap = 16;

        /// <summary>The most survivors one death may show.</summary>
        internal const int MaxSurvivorsCap = 6;

        /// <summary>The default survivor count.</summary>
        internal const int DefaultMaxSurvivors = 6;

        /// <summary>The default chunk count.</summary>
        internal const int DefaultMaxChunks = 14;

        /// <summary>Clamps a survivor count to 0..<see cref="MaxSurvivorsCap"/>.</summary>
        internal static int ClampSurvivors(int max)
        {
            return Clamp(max, MaxSurvivorsCap);
        }

        /// <summary>
        /// Clamps a chunk count to 0..<see cref="MaxChunksCap"/>. Negative is a
        /// count of nothing and clamps to 0.
        /// </summary>
        internal static int ClampChunks(int max)
        {
            return Clamp(max, MaxChunksCap);
        }

        /// <summary>
        /// Half of <c>max</c>, rounded up, so <c>min &lt;= max</c> holds for
        /// every value including 0.
        /// </summary>
        internal static int MinFor(int max)
        {
            // Examples: 0 gives 0, 1 gives 1, 6 gives 3, 7 gives 4.
            return max <= 0 ? 0 : (max + 1) / 2;
        }

        /// <summary>The blast's floor: halfway between <see cref="MinFor"/> and <c>max</c>, rounded up.</summary>
        internal static int BlastMinChunks(int max)
        {
            // For max 14, MinFor is 7 and the floor is (7 + 14 + 1) / 2 = 11; for max 1 it is 1.
            return max <= 0 ? 0 : (MinFor(max) + max + 1) / 2;
        }

        private static int Clamp(int max, int cap)
        {
            if (max < 0)
                return 0;

            return max <= cap ? max : cap;
        }
    }
}
