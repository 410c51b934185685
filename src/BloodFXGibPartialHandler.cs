/*
 * Adapts the shared gib pipeline to partial, split and tear deaths. On the owner, ApplyOwner picks
 * the death animation. On the host, OnHostCertified builds the partial message from the stashed
 * roll or from the outcome seed, then publishes it through Sink.
 */
using System;

namespace TelviVia.Experience.BloodFX
{
    /// <summary>
    /// One handler for <see cref="BloodFXGibKind.Partial"/>, <see cref="BloodFXGibKind.Split"/> and
    /// <see cref="BloodFXGibKind.Tear"/>.
    /// </summary>
    internal sealed class BloodFXGibPartialHandler : IBloodFXGibKindHandler
    {
        // Late-bound: invoked on every read, never cached.
        internal static Func<BloodFXGibRagdollIndices> Indices;

        internal static IBloodFXGibPartialSink Sink;

        /// <summary>
        /// Without a delegate, the indices read as Unresolved.
        /// </summary>
        internal static BloodFXGibRagdollIndices CurrentIndices => Indices != null ? Indices() : BloodFXGibRagdollIndices.Unresolved;

        internal static bool HeadGoneReady
        {
            get
            {
                // Passes -1 as the current animation and keeps only whether a crush animation
                // resolves for the present indices.
                int crush = -1;
                return BloodFXGibPartialVariants.TryCrushDeathAnimation(crush, CurrentIndices, out _);
            }
        }

        readonly BloodFXGibKind _kind;

        internal BloodFXGibPartialHandler(BloodFXGibKind kind)
        {
            if (kind != BloodFXGibKind.Partial && kind != BloodFXGibKind.Split && kind != BloodFXGibKind.Tear)
                throw new ArgumentException($"A partial gib handler is for Partial, Split or Tear, not {kind}.", nameof(kind));
            _kind = kind;
        }

        public BloodFXGibKind Kind => _kind;

        public bool RequiresBody => true;

        public void ApplyOwner(ref BloodFXGibKillArgs args)
        {
            if (args.Crush)
            {
                // A crush writes DeathAnimation in place and skips the limb roll entirely.
                BloodFXGibPartialVariants.TryCrushDeathAnimation(args.DeathAnimation, CurrentIndices, out args.DeathAnimation);
                return;
            }
            // Only Partial rolls one aimed limb from the seed, the allowed limbs and the aim;
            // Split and Tear pick their animation with no limb.
            BloodFXGibPartialLimb chosen = _kind == BloodFXGibKind.Partial ? BloodFXGibPartialPlan.AimedLimb(args.RollSeed, args.PartialLimbs, in args.LimbAim) : BloodFXGibPartialLimb.None;
            args.DeathAnimation = BloodFXGibPartialVariants.ChooseDeathAnimation(_kind, chosen, args.DeathAnimation, CurrentIndices, args.RollSeed);
        }

        public void OnHostCertified(int slot, in BloodFXGibOutcome outcome)
        {
            // The stash entry is taken for any kind that matches it, so a later claim for the same
            // slot finds it empty.
            bool taken = BloodFXGibPartialClaimStash.TryTake(slot, _kind, out uint rollSeed, out BloodFXGibLimbs stashed, out BloodFXGibVec3 aim, out bool crush);
            BloodFXGibPartialLimb limbs;
            switch (_kind)
            {
                case BloodFXGibKind.Partial:
                    // Partial needs the host's stashed roll; without one, or when the roll allowed
                    // no limb, the claim is skipped with a reason.
                    if (!taken) { Sink?.Skip(slot, _kind, "the host kept no roll for this claim"); return; }
                    limbs = BloodFXGibPartialPlan.AimedLimb(rollSeed, stashed, aim);
                    if (limbs == BloodFXGibPartialLimb.None) { Sink?.Skip(slot, _kind, "'Limbs That Can Come Off' allowed no limb when the death was rolled"); return; }
                    break;
                case BloodFXGibKind.Tear:
                    // Tear limbs are the mask of DogTears(seed), the same call the dog timeline
                    // schedules its timings from.
                    limbs = BloodFXGibPartialPlan.DogTears(outcome.Seed).Mask;
                    break;
                default:
                    limbs = BloodFXGibPartialLimb.None;
                    break;
            }
            // Messages built here are never replays, and crush stays false unless the stash held
            // it.
            var message = new BloodFXGibPartialMessage(outcome.DeathId, slot, _kind, limbs, false, outcome.Seed, outcome.Velocity, outcome.SuitId, outcome.LifetimeSeconds, crush);
            Sink?.Publish(slot, in message);
        }

        public void ShowOutcome(in BloodFXGibOutcome outcome)
        {
        }

        void IBloodFXGibKindHandler.OnHostCertified(int slot, in BloodFXGibOutcome outcome) => OnHostCertified(slot, in outcome);

        void IBloodFXGibKindHandler.ShowOutcome(in BloodFXGibOutcome outcome) => ShowOutcome(in outcome);
    }
}
