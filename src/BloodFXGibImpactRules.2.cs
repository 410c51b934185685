using System;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace TelviVia.Experience.BloodFX
{
    // The host's limb-on-impact rule: when a corpse hits something fast enough inside its window after
    // spawning, the landing limb can tear, the host's contact deciding for every machine.
    //
    // OFF (all zero) is the default: no contact ever meets the all-zero thresholds. The defaults are
    // 14 m/s on the contact axis inside a 2 s window, at most 2 limbs.
    internal readonly struct BloodFXGibImpactRules
    {
        // 9 bytes: a float velocity threshold, a float window, and the limb cap.
        internal const int PayloadBytes = 9;

        internal const float MaxVelocity = 100f;
        internal const float MaxWindowSeconds = 10f;
        internal const int MaxLimbCount = 5;

        internal const float DefaultVelocity = 14f;
        internal const float DefaultWindowSeconds = 2f;
        internal const int DefaultMaxLimbs = 2;

        // Velocity: the contact axis's closing speed floor, m/s; 0 retires the rule. WindowSeconds: the
        // post-spawn window; 0 also retires the rule. MaxLimbs: the corpse's tear cap, 0..5; 0 also retires it.
        internal readonly float Velocity;
        internal readonly float WindowSeconds;
        internal readonly byte MaxLimbs;

        internal BloodFXGibImpactRules(float velocity, float windowSeconds, byte maxLimbs)
        {
            Velocity = velocity;
            WindowSeconds = windowSeconds;
            MaxLimbs = maxLimbs;
        }

        internal static BloodFXGibImpactRules Off
        {
            get { return default; }
        }

        internal static BloodFXGibImpactRules Defaults
        {
            get { return new BloodFXGibImpactRules(DefaultVelocity, DefaultWindowSeconds, DefaultMaxLimbs); }
        }

        // True only when ALL THREE parts do something.
        internal bool IsOn
        {
            get { return Velocity > 0f && WindowSeconds > 0f && MaxLimbs > 0; }
        }

        // Content comparison through float.Equals, so identical NaN values compare equal.
        internal bool SameContentAs(in BloodFXGibImpactRules other)
        {
            // float.Equals treats NaN as equal to NaN, so rules read back with NaN still count as
            // unchanged. The == operator would not.
            return Velocity.Equals(other.Velocity)
                && WindowSeconds.Equals(other.WindowSeconds)
                && MaxLimbs == other.MaxLimbs;
        }

        internal void Write(BloodFXWireWriter writer)
        {
            writer.WriteSingle(Velocity);
            writer.WriteSingle(WindowSeconds);
            writer.WriteByte(MaxLimbs);
        }

        internal static bool TryRead(ref BloodFXWireReader reader, out BloodFXGibImpactRules rules)
        {
            rules = default;
            if (!reader.TryReadSingle(out float velocity)
                || !reader.TryReadSingle(out float windowSeconds)
                || !reader.TryReadByte(out byte maxLimbs))
            {
                return false;
            }

            // NaN and out-of-range values read as malformed.
            if (!InRange(velocity, MaxVelocity)
                || !InRange(windowSeconds, MaxWindowSeconds)
                || maxLimbs > MaxLimbCount)
            {
                return false;
            }

            rules = new BloodFXGibImpactRules(velocity, windowSeconds, maxLimbs);
            return true;
        }

        // Each part clamps independently: NaN and negatives read as zero, values past the ceiling as the ceiling.
        internal static BloodFXGibImpactRules Clamped(float velocity, float windowSeconds, int maxLimbs)
        {
            return new BloodFXGibImpactRules(
                Clamp(velocity, MaxVelocity),
                Clamp(windowSeconds, MaxWindowSeconds),
                (byte)(maxLimbs < 0 ? 0 : maxLimbs > MaxLimbCount ? MaxLimbCount : maxLimbs));
        }

        internal string Describe()
        {
            if (!IsOn)
            {
                return "off";
            }
            return "from " + Velocity.ToString("0.#", CultureInfo.InvariantCulture) + " m/s within "
                + WindowSeconds.ToString("0.#", CultureInfo.InvariantCulture) + " s, at most "
                + MaxLimbs.ToString(CultureInfo.InvariantCulture) + (MaxLimbs == 1 ? " limb" : " limbs");
        }

        public override string ToString()
        {
            return FormattableString.Invariant($"velocity={Velocity}, window={WindowSeconds}s, maxLimbs={MaxLimbs}");
        }

        private static bool InRange(float value, float max)
        {
            return !float.IsNaN(value) && value >= 0f && value <= max;
        }

        private static float Clamp(float value, float max)
        {
            if (float.IsNaN(value) || value < 0f)
            {
                return 0f;
            }
            return value > max ? max : value;
        }
    }
}
