/*
 * Turns partial-gib inputs into a BloodFXGibPartialActions value: which limbs to hide, which to
 * throw as pieces, how many chunks to spawn and where blood goes. The inputs are a network
 * message, a dog tear event, an impact tear or a crush. Each decision takes the ragdoll variant
 * into account, so a head that is already gone or burst is not hidden again. Replayed and silent
 * inputs only hide limbs and spawn nothing. Tear holds the shared head rules, and
 * WithoutMissingHead clears the head bit for the hide-only paths.
 */
using System;
using UnityEngine;

namespace TelviVia.Experience.BloodFX
{
    /// <summary>
    /// The default value, exposed as None, means no hiding, no pieces, no chunks and no blood.
    /// </summary>
    internal readonly struct BloodFXGibPartialActions
    {
        internal static readonly BloodFXGibPartialActions None = default;

        internal readonly BloodFXGibPartialLimb HideLimbs;
        internal readonly BloodFXGibPartialLimb PieceLimbs;
        internal readonly int ChunkCount;
        internal readonly bool Blood;
        internal readonly bool BloodAtWaist;
        internal readonly bool HeadBurst;

        internal BloodFXGibPartialActions(
            BloodFXGibPartialLimb hideLimbs,
            BloodFXGibPartialLimb pieceLimbs,
            int chunkCount,
            bool blood,
            bool bloodAtWaist,
            bool headBurst = false)
        {
            HideLimbs = hideLimbs;
            PieceLimbs = pieceLimbs;
            ChunkCount = chunkCount;
            Blood = blood;
            BloodAtWaist = bloodAtWaist;
            HeadBurst = headBurst;
        }

        /// <summary>
        /// Only the hide set, piece set, chunk count and Blood flag are checked, so BloodAtWaist
        /// and HeadBurst alone do not make it non-empty.
        /// </summary>
        internal bool IsNone =>
            HideLimbs == BloodFXGibPartialLimb.None &&
            PieceLimbs == BloodFXGibPartialLimb.None &&
            ChunkCount == 0 &&
            !Blood;
    }

    internal static class BloodFXGibPartialApply
    {
        /// <summary>
        /// A replayed message only hides the limbs that were already torn; it spawns no pieces,
        /// chunks or blood.
        /// </summary>
        internal static BloodFXGibPartialActions Decide(
            in BloodFXGibPartialMessage msg,
            BloodFXGibRagdollVariant variant)
        {
            // Replay handling comes before the kind switch, so a replayed Split yields nothing and
            // a replayed Partial only re-hides its limbs.
            if (msg.Replay)
            {
                if (msg.Kind == BloodFXGibKind.Split)
                {
                    return BloodFXGibPartialActions.None;
                }

                return new BloodFXGibPartialActions(
                    WithoutMissingHead(msg.Limbs, variant),
                    BloodFXGibPartialLimb.None,
                    chunkCount: 0,
                    blood: false,
                    bloodAtWaist: false);
            }

            switch (msg.Kind)
            {
                case BloodFXGibKind.Partial:
                    // A crush ignores msg.Limbs and always targets the head.
                    return msg.Crush ? DecideCrush(variant) : Tear(msg.Limbs, variant);

                case BloodFXGibKind.Split:
                    // A split hides and throws no limbs, takes its chunk count only from the
                    // message seed, and places blood at the waist.
                    return new BloodFXGibPartialActions(
                        BloodFXGibPartialLimb.None,
                        BloodFXGibPartialLimb.None,
                        BloodFXGibPartialPlan.SplitChunkCount(msg.Seed),
                        blood: true,
                        bloodAtWaist: true);

                default:
                    return BloodFXGibPartialActions.None;
            }
        }

        internal static BloodFXGibPartialActions DecideTear(
            BloodFXGibDogTearEvent e,
            BloodFXGibRagdollVariant variant)
        {
            // A silent tear acts like a replay: the limb is hidden, minus a head that is already
            // missing, with no pieces or blood.
            if (e.Silent)
            {
                return new BloodFXGibPartialActions(
                    WithoutMissingHead(e.Limb, variant),
                    BloodFXGibPartialLimb.None,
                    0,
                    blood: false,
                    bloodAtWaist: false);
            }

            return Tear(e.Limb, variant);
        }

        internal static BloodFXGibPartialActions DecideImpactTear(
            BloodFXGibPartialLimb limb,
            BloodFXGibRagdollVariant variant)
        {
            // Clearing a missing head first means a head-only impact on a HeadGone or HeadBurst
            // ragdoll yields None rather than a thrown head or a blood-only action. Because the
            // head bit is cleared, Tear's head cases never apply here.
            var rest = WithoutMissingHead(limb, variant);
            return rest == BloodFXGibPartialLimb.None
                ? BloodFXGibPartialActions.None
                : Tear(rest, variant);
        }

        internal static BloodFXGibPartialActions DecideCrush(BloodFXGibRagdollVariant variant)
        {
            // Tear on the head alone supplies the hide set: Head for an intact ragdoll, None when
            // the head is gone or burst. Nothing is thrown, and Blood and HeadBurst are always
            // set.
            return new BloodFXGibPartialActions(Tear(BloodFXGibPartialLimb.Head, variant).HideLimbs, BloodFXGibPartialLimb.None, 0, true, false, true);
        }

        private static BloodFXGibPartialActions Tear(
            BloodFXGibPartialLimb limbs,
            BloodFXGibRagdollVariant variant)
        {
            // Only a request that includes the head can differ by variant; every other request
            // falls through to hiding and throwing exactly what was asked.
            if ((limbs & BloodFXGibPartialLimb.Head) != 0)
            {
                var rest = limbs & ~BloodFXGibPartialLimb.Head;

                switch (variant)
                {
                    // The head is already gone: hide only the rest, but still throw every asked-for piece.
                    case BloodFXGibRagdollVariant.HeadGone:
                        return new BloodFXGibPartialActions(rest, limbs, 0, true, false);

                    // The head has already burst: neither hide nor throw it again.
                    case BloodFXGibRagdollVariant.HeadBurst:
                        return new BloodFXGibPartialActions(rest, rest, 0, true, false);
                }
            }

            // For example, the head plus one other limb on an intact ragdoll hides and throws
            // both. Every Tear result has blood on, no chunks and no waist blood.
            return new BloodFXGibPartialActions(limbs, limbs, 0, true, false);
        }

        private static BloodFXGibPartialLimb WithoutMissingHead(
            BloodFXGibPartialLimb limbs,
            BloodFXGibRagdollVariant variant)
        {
            // Only these two variants lack a head to hide; for any other variant the limbs pass
            // through unchanged.
            if (variant != BloodFXGibRagdollVariant.HeadGone && variant != BloodFXGibRagdollVariant.HeadBurst)
            {
                return limbs;
            }

            return limbs & ~BloodFXGibPartialLimb.Head;
        }
    }
}
