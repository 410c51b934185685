using System.Collections.Generic;
using UnityEngine;

namespace TelviVia.Experience.BloodFX
{
    /// <summary>
    /// One rendered corpse whose limbs may tear off on a hard hit, with the
    /// sentinels placed on its bones.
    /// </summary>
    internal sealed class BloodFXGibImpactCorpse
    {
        internal readonly DeadBodyInfo Body;
        internal readonly Transform Root;
        internal readonly int Slot;

        /// <summary>InstanceID of the body.</summary>
        internal readonly int BodyId;

        /// <summary>When the body appeared.</summary>
        internal readonly double SpawnedAt;

        /// <summary>Whether hits on this corpse may tear limbs.</summary>
        internal bool Armed;

        /// <summary>The sentinels placed on the corpse's bones.</summary>
        internal readonly List<BloodFXGibImpactSentinel> Sentinels =
            new List<BloodFXGibImpactSentinel>(10);

        internal BloodFXGibImpactCorpse(DeadBodyInfo body, int slot, double spawnedAt)
        {
            Body = body;
            Root = body.transform;
            Slot = slot;
            // The instance id is read once at construction, so it stays usable as a key after the
            // body is destroyed.
            BodyId = body.GetInstanceID();
            SpawnedAt = spawnedAt;
        }

        /// <summary>Disarms the corpse and destroys its sentinels.</summary>
        internal void Disarm()
        {
            Armed = false;
            for (int index = 0; index < Sentinels.Count; index++)
            {
                BloodFXGibImpactSentinel sentinel = Sentinels[index];
                if (sentinel != null)
                {
                    // The back link is cut before destroying, since Object.Destroy runs at the end
                    // of the frame and a hit in that frame could still reach the sentinel.
                    sentinel.Corpse = null;
                    Object.Destroy(sentinel);
                }
            }

            Sentinels.Clear();
        }
    }

    /// <summary>The facts of one hit on a corpse.</summary>
    internal readonly struct BloodFXGibImpactContact
    {
        /// <summary>The limb the hit reached.</summary>
        internal readonly BloodFXGibPartialLimb Limb;

        /// <summary>Seconds since the body appeared, at the hit.</summary>
        internal readonly float SecondsSinceSpawn;

        /// <summary>The limbs already torn off.</summary>
        internal readonly BloodFXGibPartialLimb TornLimbs;

        /// <summary>Impact tears so far on this body.</summary>
        internal readonly int ImpactTears;

        /// <summary>Whether the body is being held.</summary>
        internal readonly bool BodyHeld;

        /// <summary>Whether the body's chain is pinned.</summary>
        internal readonly bool ChainHoldsPin;

        /// <summary>Whether the other collider's rigidbody is kinematic.</summary>
        internal readonly bool Kinematic;

        /// <summary>True when the other collider is to be ignored.</summary>
        internal readonly bool OtherIgnored;

        /// <summary>The relative velocity of the hit.</summary>
        internal readonly BloodFXGibVec3 RelativeVelocity;

        /// <summary>The hit's contact normal.</summary>
        internal readonly BloodFXGibVec3 Normal;

        internal BloodFXGibImpactContact(
            BloodFXGibPartialLimb limb,
            float secondsSinceSpawn,
            BloodFXGibPartialLimb tornLimbs,
            int impactTears,
            bool bodyHeld,
            bool chainHoldsPin,
            bool kinematic,
            bool otherIgnored,
            BloodFXGibVec3 relativeVelocity,
            BloodFXGibVec3 normal)
        {
            Limb = limb;
            SecondsSinceSpawn = secondsSinceSpawn;
            TornLimbs = tornLimbs;
            ImpactTears = impactTears;
            BodyHeld = bodyHeld;
            ChainHoldsPin = chainHoldsPin;
            Kinematic = kinematic;
            OtherIgnored = otherIgnored;
            RelativeVelocity = relativeVelocity;
            Normal = normal;
        }
    }

    /// <summary>
    /// Decides whether one hit tears a limb off.
    /// </summary>
    internal static class BloodFXGibImpactDecision
    {
        /// <summary>A normal shorter than this yields no speed.</summary>
        private const float MinNormalLength = 0.0001f;

        /// <summary>The number of limbs, one bit each.</summary>
        private const int LimbCount = 5;

        /// <summary>Order is priority: the first gate that fails decides the verdict.</summary>
        internal static BloodFXGibImpactVerdict Decide(
            in BloodFXGibImpactRules rules,
            in BloodFXGibImpactContact contact)
        {
            if (!rules.IsOn)
                return BloodFXGibImpactVerdict.Off;

            // Written negated so a NaN time counts as outside the window.
            if (!(contact.SecondsSinceSpawn >= 0f && contact.SecondsSinceSpawn <= rules.WindowSeconds))
                return BloodFXGibImpactVerdict.OutsideWindow;

            if (!BloodFXGibPartialLimbs.IsSingle(contact.Limb))
                return BloodFXGibImpactVerdict.NotALimb;

            // A limb already torn is refused before the cap, so it reports LimbTorn rather than
            // CapReached.
            if ((contact.TornLimbs & contact.Limb) != 0)
                return BloodFXGibImpactVerdict.LimbTorn;

            if (contact.ImpactTears >= rules.MaxLimbs)
                return BloodFXGibImpactVerdict.CapReached;

            if (contact.BodyHeld)
                return BloodFXGibImpactVerdict.BodyHeld;

            if (contact.ChainHoldsPin)
                return BloodFXGibImpactVerdict.PinChain;

            if (contact.Kinematic)
                return BloodFXGibImpactVerdict.Kinematic;

            if (contact.OtherIgnored)
                return BloodFXGibImpactVerdict.IgnoredCollider;

            // Negated so a NaN speed reads as too slow; a speed equal to the threshold tears.
            if (!(NormalSpeed(contact.RelativeVelocity, contact.Normal) >= rules.Velocity))
                return BloodFXGibImpactVerdict.TooSlow;

            return BloodFXGibImpactVerdict.Tear;
        }

        /// <summary>
        /// Speed along the hit: the absolute dot product of the relative velocity
        /// and the normal, divided by the normal's length. Non-finite inputs, a
        /// near-zero normal and a non-finite result all give 0.
        /// </summary>
        internal static float NormalSpeed(in BloodFXGibVec3 relativeVelocity, in BloodFXGibVec3 normal)
        {
            if (!relativeVelocity.IsFinite || !normal.IsFinite)
                return 0f;

            float length = normal.Magnitude;
            if (length < MinNormalLength)
                return 0f;

            // Worked in double and taken as an absolute value, so the sign of the normal does not
            // matter: velocity (0, -10, 0) against normal (0, 2, 0) gives 20 / 2 = 10 m/s.
            float magnitude = (float)(System.Math.Abs(
                (double)relativeVelocity.X * normal.X
                + (double)relativeVelocity.Y * normal.Y
                + (double)relativeVelocity.Z * normal.Z) / length);
            if (!BloodFXGibVec3.IsFiniteValue(magnitude))
                return 0f;

            return magnitude;
        }

        /// <summary>
        /// The limb named by the first bone name, closest to the hit first, that
        /// is a limb's root bone. Null entries are skipped.
        /// </summary>
        internal static BloodFXGibPartialLimb LimbOf(IReadOnlyList<string> namesUpward)
        {
            if (namesUpward == null)
                return BloodFXGibPartialLimb.None;

            // Names run from the hit bone upward, so a hand bone resolves to its arm before the
            // search reaches the torso.
            for (int index = 0; index < namesUpward.Count; index++)
            {
                string name = namesUpward[index];
                if (name == null)
                    continue;

                for (int bit = 0; bit < LimbCount; bit++)
                {
                    // Checks the five single-bit limb values 1, 2, 4, 8 and 16 in order.
                    BloodFXGibPartialLimb candidate = (BloodFXGibPartialLimb)(byte)(1 << bit);
                    if (string.Equals(name, BloodFXGibPartialLimbs.RootBoneName(candidate), System.StringComparison.Ordinal))
                        return candidate;
                }
            }

            return BloodFXGibPartialLimb.None;
        }
    }
}
