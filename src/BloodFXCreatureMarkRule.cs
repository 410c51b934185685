namespace TelviVia.Experience.BloodFX
{
    /// <summary>
    /// Pure rules for a permanent, body-parented gush decal: its sizes, scale range and
    /// cap arithmetic.
    /// </summary>
    internal static class BloodFXCreatureMarkRule
    {
        /// <summary>
        /// Hard ceiling regardless of config.
        /// </summary>
        internal const int MaxPerCreature = 6;

        /// <summary>
        /// Sizes at scale 1.
        /// </summary>
        internal const float Radius = 0.3f;
        internal const float MinWidth = 0.32f;
        internal const float MaxWidth = 0.48f;

        internal const float Depth = 0.34f;
        internal const float FrontMargin = 0.04f;
        internal const float HeavyScale = 1.15f;

        internal const float MinScale = 0.25f;
        internal const float MaxScale = 4f;

        /// <summary>
        /// Zero or less disables marks. Otherwise at most six, so 10 becomes 6.
        /// </summary>
        internal static int Cap(int configCap)
        {
            if (configCap <= 0)
            {
                return 0;
            }
            return configCap < MaxPerCreature ? configCap : MaxPerCreature;
        }

        /// <summary>
        /// Non-finite scales fall back to 1 and the rest are clamped to the allowed range.
        /// </summary>
        internal static float SanitizeScale(float scale)
        {
            // 0.1 becomes 0.25, 9 becomes 4, and NaN becomes 1.
            if (float.IsNaN(scale) || float.IsInfinity(scale))
            {
                return 1f;
            }
            if (scale < MinScale)
            {
                return MinScale;
            }
            return scale > MaxScale ? MaxScale : scale;
        }

        /// <summary>
        /// True when this mark takes the last slot the cap allows.
        /// </summary>
        internal static bool IsFinal(int count, int cap)
        {
            // count is the number of existing marks. With a cap of 3, the third mark (count 2) is
            // final.
            return count >= cap - 1;
        }
    }
}
