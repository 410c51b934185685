using System;

namespace TelviVia.Experience.BloodFX
{
    // Shared by the Partial demonstration, the direct Split choice and dog tears.
    internal sealed class BloodFXGibPartialHandler : IBloodFXGibKindHandler
    {
        // Supplied by the core so this file does not depend on the plugin.
        internal static Func<BloodFXGibRagdollIndices> Indices;
        // Supplied by the net code, which skips or publishes certified outcomes.
        internal static IBloodFXGibPartialSink Sink;

        internal BloodFXGibPartialHandler(BloodFXGibKind kind)
        {
            // Any other kind is rejected here, when the handler is built.
            if (kind != BloodFXGibKind.Partial && kind != BloodFXGibKind.Split && kind != BloodFXGibKind.Tear)
                throw new ArgumentException($"A partial gib handler is for Partial, Split or Tear, not {kind}.", nameof(kind));
            Kind = kind;
        }

        public BloodFXGibKind Kind { get; }

        public bool RequiresBody
            => true;

        public void ApplyOwner(ref BloodFXGibKillArgs args)
        {
            // Only a Partial predicts its limb; other kinds pass none.
            BloodFXGibPartialLimb predicted = Kind == BloodFXGibKind.Partial
                ? BloodFXGibPartialPlan.AimedLimb(args.RollSeed, args.PartialLimbs, args.LimbAim)
                : BloodFXGibPartialLimb.None;
            // Without a supplied resolver the indices stay unresolved.
            BloodFXGibRagdollIndices ragdoll = Indices != null ? Indices() : BloodFXGibRagdollIndices.Unresolved;
            args.DeathAnimation = BloodFXGibPartialVariants.ChooseDeathAnimation(Kind, predicted, args.DeathAnimation,
                in ragdoll, args.RollSeed);
        }

        public void OnHostCertified(int slot, in BloodFXGibOutcome outcome)
        {
            // The stashed claim is always taken, so no roll outlives its death.
            bool claimed = BloodFXGibPartialClaimStash.TryTake(slot, Kind, out uint seed,
                out BloodFXGibLimbs allowed, out BloodFXGibVec3 aim);

            BloodFXGibPartialLimb limbs;
            switch (Kind)
            {
                case BloodFXGibKind.Partial:
                    if (!claimed)
                    {
                        Sink?.Skip(slot, Kind, "the host kept no roll for this claim");
                        return;
                    }
                    limbs = BloodFXGibPartialPlan.AimedLimb(seed, allowed, in aim);
                    if (limbs == BloodFXGibPartialLimb.None)
                    {
                        Sink?.Skip(slot, Kind,
                            "'Gib Partial Limbs' allowed no limb when the death was rolled");
                        return;
                    }
                    break;
                case BloodFXGibKind.Tear:
                    // The limb set is derived from the certified seed, so the same seed gives the
                    // same limbs on every side.
                    limbs = BloodFXGibPartialPlan.DogTears(outcome.Seed).Mask;
                    break;
                default:
                    limbs = BloodFXGibPartialLimb.None;
                    break;
            }

            BloodFXGibPartialMessage message = new BloodFXGibPartialMessage(outcome.DeathId, slot, Kind, limbs,
                false, outcome.Seed, outcome.Velocity, outcome.SuitId, outcome.LifetimeSeconds);
            // A null sink drops the message without error.
            Sink?.Publish(slot, message);
        }

        public void ShowOutcome(in BloodFXGibOutcome outcome)
        {
        }

        // Interface calls forward to the public methods above.
        void IBloodFXGibKindHandler.OnHostCertified(int slot, in BloodFXGibOutcome outcome)
            => OnHostCertified(slot, outcome);

        void IBloodFXGibKindHandler.ShowOutcome(in BloodFXGibOutcome outcome)
            => ShowOutcome(outcome);
    }
}
