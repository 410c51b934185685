using System;
using System.Globalization;
using UnityEngine;

namespace TelviVia.Experience.BloodFX
{
    /// <summary>The host's impact-tear configuration: how long a corpse stays watched, how hard it must be hit along the contact normal, and how many limbs it may lose.</summary>
    internal readonly struct BloodFXGibImpactRules
    {
        /// <summary>
        /// 4 + 4 + 1 = 9 bytes, in the same order as Write and TryRead.
        /// </summary>
        internal const int PayloadBytes =
            sizeof(float)    // velocity
            + sizeof(float)  // window
            + sizeof(byte);  // max-limbs

        /// <summary>
        /// TryRead rejects values above these maxima; Clamped clamps to them.
        /// </summary>
        internal const float MaxVelocity = 100f;      // m/s
        internal const float MaxWindowSeconds = 10f;

        /// <summary>
        /// Also the hard cap for throw tears and for TearableLimbsOf, whatever the policy's
        /// MaxLimbs.
        /// </summary>
        internal const int MaxLimbCount = 5;

        internal const float DefaultVelocity = 14f;
        internal const float DefaultWindowSeconds = 2f;
        internal const int DefaultMaxLimbs = 2;

        internal readonly float Velocity;        // m/s along the contact normal's closing direction.
        internal readonly float WindowSeconds;   // from the corpse's arming: past this it is disarmed.
        internal readonly byte MaxLimbs;         // limb count after which the corpse is disarmed.

        internal BloodFXGibImpactRules(float velocity, float windowSeconds, byte maxLimbs)
        {
            Velocity = velocity;
            WindowSeconds = windowSeconds;
            MaxLimbs = maxLimbs;
        }

        /// <summary>
        /// All fields zero, so IsOn is false.
        /// </summary>
        internal static BloodFXGibImpactRules Off
        {
            get { return default(BloodFXGibImpactRules); }
        }

        internal static BloodFXGibImpactRules Defaults
        {
            get { return new BloodFXGibImpactRules(DefaultVelocity, DefaultWindowSeconds, DefaultMaxLimbs); }
        }

        // Velocity 0, window 0 or max 0 can never match a hit, so an on-wire zero needs no
        // separate enabled byte: it reads as off by itself.
        internal bool IsOn
        {
            get { return Velocity > 0f && WindowSeconds > 0f && MaxLimbs > 0; }
        }

        /// <summary>
        /// float.Equals treats NaN as equal to NaN, unlike ==.
        /// </summary>
        internal bool SameContentAs(in BloodFXGibImpactRules other)
        {
            return Velocity.Equals(other.Velocity)
                && WindowSeconds.Equals(other.WindowSeconds)
                && MaxLimbs == other.MaxLimbs;
        }

        /// <summary>
        /// Field order must match TryRead.
        /// </summary>
        internal void Write(BloodFXWireWriter writer)
        {
            writer.WriteSingle(Velocity);
            writer.WriteSingle(WindowSeconds);
            writer.WriteByte(MaxLimbs);
        }

        internal static bool TryRead(ref BloodFXWireReader reader, out BloodFXGibImpactRules rules)
        {
            rules = default(BloodFXGibImpactRules);
            float velocity, window;
            byte max;
            if (!reader.TryReadSingle(out velocity) || !reader.TryReadSingle(out window)
                || !reader.TryReadByte(out max))
                return false;
            // One out-of-range field fails the whole read; nothing is clamped on receipt.
            if (!InRange(velocity, MaxVelocity) || !InRange(window, MaxWindowSeconds) || max > MaxLimbCount)
                return false;
            rules = new BloodFXGibImpactRules(velocity, window, max);
            return true;
        }

        // Menu path: clamp into the wire range; NaN and negative values become 0.
        internal static BloodFXGibImpactRules Clamped(float velocity, float windowSeconds, int maxLimbs)
        {
            // For example, velocity 250 becomes 100, and maxLimbs 9 becomes 5 while -1 becomes 0.
            return new BloodFXGibImpactRules(
                Clamp(velocity, MaxVelocity),
                Clamp(windowSeconds, MaxWindowSeconds),
                (byte)(maxLimbs < 0 ? 0 : maxLimbs > MaxLimbCount ? MaxLimbCount : maxLimbs));
        }

        internal string Describe()
        {
            if (!IsOn)
                return "off";
            return "from " + Velocity.ToString("0.#", CultureInfo.InvariantCulture) + " m/s"
                + " within " + WindowSeconds.ToString("0.#", CultureInfo.InvariantCulture) + " s"
                + ", at most " + MaxLimbs.ToString(CultureInfo.InvariantCulture)
                + (MaxLimbs == 1 ? " limb" : " limbs");
        }

        public override string ToString()
        {
            return FormattableString.Invariant(
                $"velocity={Velocity}, window={WindowSeconds}s, maxLimbs={MaxLimbs}");
        }

        private static bool InRange(float value, float max)
        {
            return !float.IsNaN(value) && value >= 0f && value <= max;
        }

        private static float Clamp(float value, float max)
        {
            return float.IsNaN(value) || value < 0f ? 0f : value > max ? max : value;
        }
    }
}
