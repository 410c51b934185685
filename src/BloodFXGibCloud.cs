namespace TelviVia.Experience.BloodFX
{
    /// <summary>
    /// What the explosion adds for one death, decided once.
    /// </summary>
    internal readonly struct BloodFXGibCloud
    {
        internal BloodFXGibCloud(int extraBursts, bool mist)
        {
            ExtraBursts = extraBursts;
            Mist = mist;
        }

        /// <summary>Extra debris bursts near the corpse -- 0 or <see cref="BloodFXGibCloudPlan.MinExtraBursts"/>..max.</summary>
        internal readonly int ExtraBursts;

        /// <summary>Whether the low mist rolls away too.</summary>
        internal readonly bool Mist;

        /// <summary>True when this death adds no cloud at all.</summary>
        internal bool IsEmpty { get { return ExtraBursts == 0 && !Mist; } }
    }

    /// <summary>
    /// Decides, per death, the cloud on top of the corpse puff. A death that
    /// follows the last cloud by less than <see cref="MinIntervalSeconds"/>
    /// gets none.
    /// </summary>
    internal sealed class BloodFXGibCloudPlan
    {
        /// <summary>Smallest additional scale.</summary>
        internal const float MinScale = 1.3f;

        /// <summary>Largest additional scale.</summary>
        internal const float MaxScale = 1.8f;

        /// <summary>Max extra burst offset.</summary>
        internal const float MaxOffsetMetres = 0.6f;

        /// <summary>Extra bursts per cloud, inclusive.</summary>
        internal const int MinExtraBursts = 2;
        internal const int MaxExtraBursts = 3;

        /// <summary>The shortest spacing between two clouds, in seconds.</summary>
        internal const double MinIntervalSeconds = 0.25;

        /// <summary>
        /// Before the first cloud there is no last time, so the spacing check is skipped.
        /// </summary>
        private bool _played;
        private double _lastAt;

        /// <summary>
        /// Decides this death's cloud and records it.
        /// </summary>
        /// <param name="now">Seconds from a clock that never steps back.</param>
        /// <param name="inViewerRange">Whether any player is near enough to see it.</param>
        /// <param name="mistAvailable">Whether the mist is available.</param>
        /// <param name="roll">0..1, for the burst count.</param>
        internal BloodFXGibCloud Next(
            double now,
            bool inViewerRange,
            bool mistAvailable,
            float roll)
        {
            if (!inViewerRange)
                return new BloodFXGibCloud(0, false);

            // A clock that reads earlier than the last cloud does not suppress; only a forward gap
            // under 0.25 s does.
            if (_played && now >= _lastAt && now - _lastAt < MinIntervalSeconds)
                return new BloodFXGibCloud(0, false);

            _played = true;
            _lastAt = now;

            // Roll 0 gives 2 and roll 0.5 gives 2 + (int)1.0 = 3; roll 1 gives 2 + 2 = 4, which
            // the next check caps back to 3.
            int extra = MinExtraBursts + (int)(Clamp01(roll) * (MaxExtraBursts - MinExtraBursts + 1));
            if (extra > MaxExtraBursts)
                extra = MaxExtraBursts;

            return new BloodFXGibCloud(extra, mistAvailable);
        }

        /// <summary>Maps roll 0..1 onto the scale range.</summary>
        internal static float ScaleFor(float roll)
        {
            return MinScale + (MaxScale - MinScale) * Clamp01(roll);
        }

        private static float Clamp01(float value)
        {
            // Written with negated comparisons so NaN falls through to 0 instead of spreading.
            if (!(value > 1)) return value > 0 ? value : 0;
            return 1;
        }
    }
}
