using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace TelviVia.Experience.BloodFX
{
    // Limb gibbing for bodies already on the ragdoll: hides the cut limb chains,
    // spawns loose pieces and blood, and keeps custom ragdoll avatars in step.
    //
    // This runs for host and client copies of every body, each acting on its own
    // local copy. Nothing here touches the net layer.
    internal static class BloodFXGibPartialBody
    {
        /// <summary>The index in <c>bodyParts</c> of the owner's pinned part.</summary>
        internal const int PinBodyPart = 5;

        private const string HeadFallbackBone = "spine.003";
        private const string WaistBone = "spine.001";
        private const string WaistFallbackBone = "spine";

        private const float LimbSpin = 3f;         // tumble on a lost limb
        private const float ChunkSpin = 8f;
        private const float ChunkSpread = 1.5f;    // chunks fan out
        private const float ChunkOffset = 0.08f;   // start the chunk on the wound, not inside the body
        // Lower-half separation: a small outward fling for the pelvis and each leg.
        private const float SplitPelvisSpread = 0.6f;
        private const float SplitLegSpread = 0.8f;
        // Where the two legs sit along `transform.right` from the waist when no thigh bone is found.
        private const float SplitHipHalfOffset = 0.14f;
        // Distinct per-piece rolls, all pure functions of the death's seed, so the host,
        // the client and a replay all place the same piece.
        private const uint LimbSalt = 0x9E3779B9u;
        private const uint ChunkSalt = 0x7F4A7C15u;
        private const uint PelvisSalt = 0x5045_4C56u; // "PELV" — the Split pelvis chunk's roll

        private static bool _customRagdollTickAdded;

        private static readonly List<TornBody> Torn = new List<TornBody>(4);

        // Scratch for the chain walk — cleared before every use, never shared.
        private static readonly List<int> ChainBones = new List<int>(16);
        private static readonly List<int> ChainBodyParts = new List<int>(8);
        private static readonly List<Collider> ColliderScratch = new List<Collider>(4);
        private static readonly List<Joint> JointScratch = new List<Joint>(2);

        // Scratch for the detached head's renderers, which are always hidden.
        private static readonly List<Renderer> DetachedRendererScratch = new List<Renderer>(4);

        /// <summary>
        /// The delegate is cached so the tick is registered with this single instance rather than a
        /// new one per call.
        /// </summary>
        private static readonly Action CustomRagdollTick = SyncCustomRagdollsTick;

        /// <summary>
        /// The ragdoll of a body with a custom avatar started: record its variant and keep
        /// the custom ragdoll in step with it.
        /// </summary>
        internal static void OnCorpseStarted(DeadBodyInfo body)
        {
            if (body == null || body.deactivated)
                return;

            if (!BloodFXExternalAvatarBridge.HasActiveExternalBody(ResolveBodyPlayer(body)))
                return;

            SuppressDetachedHeadRenderers(body);

            BloodFXGibRagdollVariant variant = BloodFXGibPartialVariants.Classify(body.gameObject.name);
            if (variant == BloodFXGibRagdollVariant.HeadGone
                || variant == BloodFXGibRagdollVariant.HeadBurst
                || variant == BloodFXGibRagdollVariant.SlicedInHalf)
            {
                // Only these three variants need the custom ragdoll widened. Other variants on a
                // custom avatar only get the detached head hidden.
                TornBody classified = Track(body);
                classified.Variant = variant;
                classified.NeedsCustomSync = true;
                EnsureCustomRagdollTick();
                SyncCustomRagdoll(classified);
            }
        }

        /// <summary>
        /// A death was delivered (live, or a replay): apply its limb cut to the body.
        /// </summary>
        internal static void ApplyMessage(DeadBodyInfo body, in BloodFXGibPartialMessage message)
        {
            if (body == null || body.deactivated)
                return;

            BloodFXGibRagdollVariant variant = BloodFXGibPartialVariants.Classify(body.gameObject.name);

            BloodFXGibPartialActions actions =
                BloodFXGibPartialApply.Decide(in message, variant);
            bool customAvatar = BloodFXExternalAvatarBridge.HasActiveExternalBody(ResolveBodyPlayer(body));
            if (customAvatar)
            {
                SuppressDetachedHeadRenderers(body);
                TornBody customTorn = Track(body);
                customTorn.Variant = variant;
                customTorn.NeedsCustomSync = true;
                EnsureCustomRagdollTick();
                // With no actions, Perform never runs and so never syncs, so the custom ragdoll is
                // converged here instead.
                if (actions.IsNone)
                    SyncCustomRagdoll(customTorn);
            }

            if (actions.IsNone)
            {
                BloodFXBootstrap.Trace(
                    $"GibPartial: death #{message.DeathId} ({message.Kind}{(message.Replay ? ", replay" : string.Empty)}) needs nothing on ragdoll '{body.gameObject.name}'.");
                return;
            }

            // velocityIsGiven is false so that each cut limb takes the velocity of its own chain
            // rather than the death's single velocity.
            Perform(body, in message, message.Limbs, variant, in actions, ToVector(in message.Velocity),
                velocityIsGiven: false, customAvatar);
        }

        /// <summary>
        /// The dog's drag ripped a named limb off: cut that limb with the jaw's velocity.
        /// </summary>
        internal static void ApplyDogTear(DeadBodyInfo body, in BloodFXGibPartialMessage plan,
            BloodFXGibDogTearEvent tear, Vector3 jawVelocity)
        {
            if (body == null || body.playerScript == null)
            {
                BloodFXBootstrap.Trace(
                    $"GibPartial: dog tear {tear.Limb} of death #{plan.DeathId} found no ready ragdoll; skipped.");
                return;
            }

            BloodFXGibRagdollVariant variant = BloodFXGibPartialVariants.Classify(body.gameObject.name);
            BloodFXGibPartialActions actions = BloodFXGibPartialApply.DecideTear(tear, variant);
            if (actions.IsNone)
                return;

            bool customAvatar = BloodFXExternalAvatarBridge.HasActiveExternalBody(ResolveBodyPlayer(body));
            Perform(body, in plan, tear.Limb, variant, in actions, jawVelocity,
                velocityIsGiven: true, customAvatar);
        }

        /// <summary>
        /// An impact tear bound to the body's death: cut the named limb with the tear's velocity,
        /// through the same <c>Perform</c> the dog's tear uses.
        /// </summary>
        internal static void ApplyImpactTear(DeadBodyInfo body, in BloodFXGibTear tear)
        {
            if (body == null || body.playerScript == null || body.deactivated)
            {
                BloodFXBootstrap.Trace(
                    $"GibTear: impact tear {tear.Limb} of death #{tear.DeathId} found no ready ragdoll; skipped.");
                return;
            }

            BloodFXGibRagdollVariant variant = BloodFXGibPartialVariants.Classify(body.gameObject.name);
            BloodFXGibPartialActions actions = BloodFXGibPartialApply.DecideImpactTear(tear.Limb, variant);
            if (actions.IsNone)
            {
                BloodFXBootstrap.Trace(
                    $"GibTear: death #{tear.DeathId}'s {tear.Limb} needs nothing on ragdoll '{body.gameObject.name}'.");
                return;
            }

            bool customAvatar = BloodFXExternalAvatarBridge.HasActiveExternalBody(ResolveBodyPlayer(body));
            BloodFXGibPartialMessage plan = tear.AsPartialPlan();
            Perform(body, in plan, tear.Limb, variant, in actions, ToVector(in tear.Velocity),
                velocityIsGiven: true, customAvatar);
        }

        /// <summary>Limbs already cut off this body's ragdoll.</summary>
        internal static BloodFXGibPartialLimb TornLimbsOf(DeadBodyInfo body)
        {
            if (body is null) return BloodFXGibPartialLimb.None;

            int id = body.GetInstanceID();
            // Torn stays small, so a linear scan is enough. A destroyed body reports no torn
            // limbs.
            for (int index = 0; index < Torn.Count; index++)
            {
                if (Torn[index].InstanceId == id && Torn[index].Body != null)
                    return Torn[index].TornLimbs;
            }

            return BloodFXGibPartialLimb.None;
        }

        /// <summary>
        /// The ragdoll's physics may have been re-enabled on `body`: hold every recorded
        /// chain again.
        /// </summary>
        internal static void Reapply(DeadBodyInfo body)
        {
            if (body is null || Torn.Count == 0)
                return;

            int id = body.GetInstanceID();
            // The loop runs in reverse so RemoveAt does not skip the next entry. Entries whose
            // body was destroyed are pruned on the way.
            for (int index = Torn.Count - 1; index >= 0; index--)
            {
                TornBody torn = Torn[index];
                if (torn.Body == null)
                {
                    Torn.RemoveAt(index);
                    continue;
                }
                if (torn.InstanceId != id)
                    continue;

                // Every chain is held again because re-enabled physics would let the zero-scaled
                // bones simulate and collide.
                for (int chainIndex = 0; chainIndex < torn.Chains.Count; chainIndex++)
                    Hold(torn.Chains[chainIndex]);
            }
        }

        /// <summary>Scene exit: the ragdolls are gone, only the bookkeeping lingers.</summary>
        internal static void Clear() => Torn.Clear();

        /// <summary>
        /// Cut the wound limbs off this copy of the rig, spawn their pieces and blood, and the
        /// waist burst and chunks of a split.
        /// </summary>
        private static void Perform(DeadBodyInfo body, in BloodFXGibPartialMessage message,
                                     BloodFXGibPartialLimb woundLimbs, BloodFXGibRagdollVariant variant,
                                     in BloodFXGibPartialActions actions, Vector3 velocity, bool velocityIsGiven,
                                     bool customAvatar)
        {
            // Every exit from the loop below is a continue, so End always pairs with this Begin.
            long frameCostStart = BloodFXGibFrameCost.Begin();

            TornBody torn = Track(body);
            torn.Variant = variant;
            if (customAvatar)
            {
                torn.NeedsCustomSync = true;
                EnsureCustomRagdollTick();
                SuppressDetachedHeadRenderers(body);
            }
            bool shareOpen = false;
            int hidden = 0;
            int spawned = 0;
            int spurts = 0;

            // Five limb flags, bits 1<<0 through 1<<4, are walked in bit order.
            for (int item = 0; item < 5; item++)
            {
                BloodFXGibPartialLimb limb = (BloodFXGibPartialLimb)(1 << item);

                if ((woundLimbs & limb) == 0)
                    continue;

                // A head burst on a custom avatar spawns the head piece at the detached head.
                bool suppressBurstCorpseHead = customAvatar
                    && !message.Replay
                    && !message.Crush
                    && message.Kind == BloodFXGibKind.Partial
                    && variant == BloodFXGibRagdollVariant.HeadBurst
                    && limb == BloodFXGibPartialLimb.Head;

                bool hideLimb = (actions.HideLimbs & limb) != 0;
                bool pieceLimb = (actions.PieceLimbs & limb) != 0 || suppressBurstCorpseHead;

                // The spurt does not depend on the limb being hidden or pieced. Every wound limb
                // gets one unless the blood belongs at the waist.
                bool spurtLimb = actions.Blood && !actions.BloodAtWaist;

                if (!hideLimb && !pieceLimb && !spurtLimb)
                    continue;

                Transform anchor;
                Vector3 anchorPosition, anchorNormal;
                Quaternion anchorRotation;
                Vector3 limbVelocity;

                if (hideLimb)
                {
                    // A limb is cut at most once per body. A repeat tear skips the hide, the piece
                    // and the spurt for that limb.
                    if ((torn.TornLimbs & limb) != 0)
                    {
                        BloodFXBootstrap.Trace(
                            $"GibPartial: death #{message.DeathId}'s {limb} is already off ragdoll '{body.gameObject.name}'; skipped.");
                        continue;
                    }

                    int pinBodyPart = PinBodyPartIndex(body);
                    int attachedBodyPart = BodyPartIndexOf(body, body.attachedLimb);
                    // PlanTear fills the shared ChainBones and ChainBodyParts lists, and Hide
                    // below reads ChainBones. Nothing may refill those lists between the plan and
                    // the Hide call in this iteration.
                    BloodFXGibTearPlanResult plan = BloodFXGibPartialRig.PlanTear(
                        torn.Bones, limb, pinBodyPart, attachedBodyPart, ChainBones, ChainBodyParts,
                        out int coverageChainIndex, out int chainBodyPartIndex);

                    if (plan != BloodFXGibTearPlanResult.Planned)
                    {
                        BloodFXBootstrap.Trace(
                            $"GibPartial: death #{message.DeathId} keeps its {limb} on ragdoll '{body.gameObject.name}' ({plan}).");
                        continue;
                    }

                    anchor = torn.Transforms[coverageChainIndex];
                    // Velocity from the chain being cut.
                    limbVelocity = velocityIsGiven ? velocity : BodyPartVelocity(body, chainBodyPartIndex, velocity);
                }
                else
                {
                    anchor = FindBone(torn, BloodFXGibPartialLimbs.RootBoneName(limb));
                    if (anchor == null && limb == BloodFXGibPartialLimb.Head)
                        anchor = FindBone(torn, HeadFallbackBone);

                    if (anchor == null)
                    {
                        BloodFXBootstrap.Trace(
                            $"GibPartial: death #{message.DeathId} found no {limb} bone on ragdoll '{body.gameObject.name}'; skipped.");
                        continue;
                    }

                    // Nothing to hide, so the presentation takes the wound's own velocity.
                    limbVelocity = velocityIsGiven ? velocity : NearestBodyVelocity(anchor, velocity);
                }

                anchorPosition = anchor.position;
                anchorRotation = anchor.rotation;
                anchorNormal = Outward(anchor, body.transform.up);

                if (hideLimb)
                {
                    Hide(torn, body, anchor);
                    torn.TornLimbs |= limb;
                    hidden++;
                }

                if (pieceLimb)
                {
                    Vector3 pieceAnchorPosition = anchorPosition;
                    Quaternion pieceAnchorRotation = anchorRotation;
                    Vector3 pieceVelocity = limbVelocity;

                    // The piece follows the detached head's pose, and its velocity when that
                    // rigidbody moves faster than 0.1 units per second (squared speed above 0.01).
                    if (suppressBurstCorpseHead && body.detachedHead && body.detachedHeadObject != null)
                    {
                        pieceAnchorPosition = body.detachedHeadObject.position;
                        pieceAnchorRotation = body.detachedHeadObject.rotation;
                        if (body.detachedHeadObject.TryGetComponent(out Rigidbody headRigidbody)
                            && headRigidbody.velocity.sqrMagnitude > 0.01f)
                        {
                            pieceVelocity = headRigidbody.velocity;
                        }
                    }

                    // The share is opened at most once per Perform call, and only if a piece is
                    // actually about to spawn.
                    OpenShare(message.DeathId, ref shareOpen);
                    uint pieceSeed = LimbSeed(message.Seed, limb);
                    if (BloodFXGibPieces.SpawnLoose(
                            BloodFXGibPartialLimbs.PieceCategory(limb), message.DeathId, pieceSeed,
                            pieceAnchorPosition, pieceAnchorRotation,
                            pieceVelocity, SeededVector(pieceSeed, LimbSpin),
                            message.LifetimeSeconds, message.SuitId, message.Slot))
                    {
                        spawned++;
                    }
                }

                if (spurtLimb)
                {
                    if (actions.HeadBurst)
                        BloodFXDirector.PlayHeadBurst(body, anchorPosition, anchorNormal, velocity);
                    else
                        BloodFXDirector.PlayLimbSpurt(body.transform, anchorPosition, anchorNormal, false);

                    spurts++;
                }
            }

            if (actions.BloodAtWaist || actions.ChunkCount > 0)
            {
                // Split: a burst and loose chunks at the waist.
                Transform waist = FindBone(torn, WaistBone);
                // The waist is looked up as spine.001, then spine, then the body's own transform,
                // so a waist position always exists.
                if (waist == null)
                    waist = FindBone(torn, WaistFallbackBone);
                if (waist == null)
                    waist = body.transform;
                Vector3 position = waist.position;

                if (actions.Blood)
                {
                    BloodFXDirector.PlayLimbSpurt(body.transform, position,
                        velocity.sqrMagnitude > 0.01f ? velocity : body.transform.up, true);
                    spurts++;
                }

                for (int chunk = 0; chunk < actions.ChunkCount; chunk++)
                {
                    OpenShare(message.DeathId, ref shareOpen);

                    // The multiplier is chunk + 1 so that chunk 0 is also salted. With chunk 0 the
                    // salt term would be zero and the roll would be Mix of the bare seed.
                    uint pieceSeed = BloodFXGibRoll.Mix(message.Seed ^ ((uint)(chunk + 1) * ChunkSalt));
                    Vector3 offset = SeededVector(pieceSeed ^ 0x0F0Fu, ChunkOffset);
                    Vector3 rollAngles = SeededVector(pieceSeed ^ 0x5A5Au, ChunkSpin);

                    if (BloodFXGibPieces.SpawnLoose(
                            BloodFXGibCategory.Chunk, message.DeathId, pieceSeed,
                            position + offset, Quaternion.Euler(SeededVector(pieceSeed ^ 0xF0F0u, 180f)),
                            velocity + SeededVector(pieceSeed, ChunkSpread), rollAngles,
                            message.LifetimeSeconds, message.SuitId, message.Slot))
                    {
                        spawned++;
                    }
                }

                // Live split on a custom avatar: the pelvis and the two legs fall apart as
                // their own pieces.
                if (customAvatar && !message.Replay && message.Kind == BloodFXGibKind.Split
                    && variant == BloodFXGibRagdollVariant.SlicedInHalf)
                {
                    // shareOpen is passed by ref so the pelvis and legs reuse this call's share
                    // instead of opening another.
                    spawned += SpawnCustomSplitLowerHalf(body, torn, waist, in message, velocity, ref shareOpen);
                }
            }

            if (customAvatar)
                SyncCustomRagdoll(torn);

            BloodFXGibFrameCost.End(BloodFXGibFrameCost.Stage.PartialApply, frameCostStart);
            BloodFXBootstrap.Trace(
                $"GibPartial: death #{message.DeathId} ({message.Kind}{(message.Replay ? ", replay" : string.Empty)}, {woundLimbs}) "
                + $"on ragdoll '{body.gameObject.name}': {hidden} limb(s) hidden, {spawned} piece(s), {spurts} spurt(s).");
        }

        /// <summary>
        /// Split on a custom avatar: spawn the pelvis and the two legs as their own pieces at the
        /// cross-section, each seeded from the death so every copy places the same pieces.
        /// A leg is anchored at its thigh bone when one is found, else beside the waist.
        /// Returns the pieces actually spawned.
        /// </summary>
        private static int SpawnCustomSplitLowerHalf(DeadBodyInfo body, TornBody torn, Transform waist,
            in BloodFXGibPartialMessage message, Vector3 fallbackVelocity, ref bool shareOpen)
        {
            int spawned = 0;

            // The detached head object is the reference when present, else the waist.
            Transform upperReference = body.detachedHead && body.detachedHeadObject != null
                ? body.detachedHeadObject
                : waist;
            Vector3 sharedVelocity = fallbackVelocity;
            // The reference's rigidbody velocity replaces the fallback only when its speed exceeds
            // 0.1.
            if (upperReference != null && upperReference.TryGetComponent(out Rigidbody upperBody)
                && upperBody.velocity.sqrMagnitude > 0.01f)
                sharedVelocity = upperBody.velocity;

            Vector3 waistPosition = upperReference != null ? upperReference.position : waist.position;
            Quaternion waistRotation = upperReference != null ? upperReference.rotation : waist.rotation;

            OpenShare(message.DeathId, ref shareOpen);
            uint pelvisSeed = BloodFXGibRoll.Mix(message.Seed ^ PelvisSalt);
            if (BloodFXGibPieces.SpawnLoose(
                    BloodFXGibCategory.Pelvis, message.DeathId, pelvisSeed,
                    waistPosition, waistRotation,
                    sharedVelocity + SeededVector(pelvisSeed, SplitPelvisSpread),
                    SeededVector(pelvisSeed ^ 0x5A5Au, LimbSpin),
                    message.LifetimeSeconds, message.SuitId, message.Slot))
            {
                spawned++;
            }

            // Leg L — at the left thigh bone, else to the left of the waist.
            UnityEngine.Quaternion thighLRot = waistRotation;
            Transform thighL = FindDescendantByName(upperReference, "thigh.L")
                               ?? FindBone(torn, "thigh.L");
            Vector3 thighLPos = thighL != null
                ? thighL.position
                : waistPosition - body.transform.right * SplitHipHalfOffset;
            if (thighL != null)
                thighLRot = thighL.rotation;
            Vector3 thighLVelocity = thighL != null
                ? NearestBodyVelocity(thighL, sharedVelocity)
                : sharedVelocity;
            uint legLSeed = LimbSeed(message.Seed, BloodFXGibPartialLimb.LegLeft);
            if (BloodFXGibPieces.SpawnLoose(
                    BloodFXGibCategory.LegLeft, message.DeathId, legLSeed,
                    thighLPos, thighLRot,
                    thighLVelocity + SeededVector(legLSeed, SplitLegSpread),
                    SeededVector(legLSeed, LimbSpin),
                    message.LifetimeSeconds, message.SuitId, message.Slot))
            {
                spawned++;
            }

            // Leg R — at the right thigh bone, else to the right of the waist.
            UnityEngine.Quaternion thighRRot = waistRotation;
            Transform thighR = FindDescendantByName(upperReference, "thigh.R")
                               ?? FindBone(torn, "thigh.R");
            Vector3 thighRPos = thighR != null
                ? thighR.position
                : waistPosition + body.transform.right * SplitHipHalfOffset;
            if (thighR != null)
                thighRRot = thighR.rotation;
            Vector3 thighRVelocity = thighR != null
                ? NearestBodyVelocity(thighR, sharedVelocity)
                : sharedVelocity;
            uint legRSeed = LimbSeed(message.Seed, BloodFXGibPartialLimb.LegRight);
            if (BloodFXGibPieces.SpawnLoose(
                    BloodFXGibCategory.LegRight, message.DeathId, legRSeed,
                    thighRPos, thighRRot,
                    thighRVelocity + SeededVector(legRSeed, SplitLegSpread),
                    SeededVector(legRSeed, LimbSpin),
                    message.LifetimeSeconds, message.SuitId, message.Slot))
            {
                spawned++;
            }

            return spawned;
        }

        /// <summary>
        /// Registers the custom-ragdoll sync tick, once.
        /// </summary>
        private static void EnsureCustomRagdollTick()
        {
            // The flag is never reset, not even by Clear, so the tick is registered once per
            // process. It early-outs while Torn is empty.
            if (_customRagdollTickAdded)
                return;

            _customRagdollTickAdded = true;
            BloodFXRuntimeDriver.AddTick(CustomRagdollTick);
        }

        private static void SyncCustomRagdollsTick()
        {
            if (Torn.Count == 0)
                return;

            // This loop is also reversed so destroyed bodies can be removed while iterating.
            for (int index = Torn.Count - 1; index >= 0; index--)
            {
                TornBody torn = Torn[index];
                if (torn.Body == null)
                {
                    Torn.RemoveAt(index);
                    continue;
                }

                if (torn.NeedsCustomSync)
                    SyncCustomRagdoll(torn);
            }
        }

        /// <summary>
        /// Converge one body's custom ragdoll avatar onto its torn limbs. Idempotent: a settled
        /// (ragdoll, limb-set) pair costs one compare; a changed pair collapses again.
        /// </summary>
        private static void SyncCustomRagdoll(TornBody torn)
        {
            // None means nothing to collapse, and the tick returns here each frame for such
            // bodies.
            BloodFXGibPartialLimb limbs = EffectiveCustomHide(torn);
            if (limbs == BloodFXGibPartialLimb.None)
                return;

            if (!BloodFXExternalAvatarBridge.TryGetCustomRagdoll(
                    torn.Body, out GameObject ragdoll, out Animator animator)
                || ragdoll == null)
            {
                return;
            }

            // A collapsed bone that grew back must be collapsed again even when the
            // bookkeeping already matches.
            bool displacedBone = torn.PrimaryCollapsedBone != null
                                 && torn.PrimaryCollapsedBone.localScale.sqrMagnitude > 1e-6f;
            // Converging is skipped only when the same ragdoll object, the same limb set and a
            // still-collapsed bone all match.
            if (ragdoll == torn.AppliedCustomRagdoll && limbs == torn.AppliedCustomLimbs && !displacedBone)
                return;

            Transform primary;
            BloodFXExternalAvatarBridge.CollapseCustomRagdollLimbs(ragdoll, animator, limbs, out primary);
            SuppressDetachedHeadRenderers(torn.Body);

            torn.AppliedCustomRagdoll = ragdoll;
            torn.AppliedCustomLimbs = limbs;
            torn.PrimaryCollapsedBone = primary;
        }

        /// <summary>
        /// The limbs the custom ragdoll must keep collapsed: the tracked wound set, widened
        /// by the variant (a head gone or bursting hides the head; a split hides both legs).
        /// </summary>
        private static BloodFXGibPartialLimb EffectiveCustomHide(TornBody torn)
        {
            // The variant widens the set but never narrows it, so limbs actually torn always stay
            // collapsed.
            BloodFXGibPartialLimb hide = torn.TornLimbs;
            if (torn.Variant == BloodFXGibRagdollVariant.HeadGone
                || torn.Variant == BloodFXGibRagdollVariant.HeadBurst)
            {
                hide |= BloodFXGibPartialLimb.Head;
            }
            else if (torn.Variant == BloodFXGibRagdollVariant.SlicedInHalf)
            {
                hide |= BloodFXGibPartialLimb.LegLeft | BloodFXGibPartialLimb.LegRight;
            }

            return hide;
        }

        /// <summary>
        /// Detached head renderers always stay hidden.
        /// </summary>
        private static void SuppressDetachedHeadRenderers(DeadBodyInfo body)
        {
            if (body == null || !body.detachedHead || body.detachedHeadObject == null)
                return;

            // The true argument includes inactive renderers. The list is cleared afterwards so it
            // keeps no references between calls.
            body.detachedHeadObject.GetComponentsInChildren(true, DetachedRendererScratch);
            for (int index = 0; index < DetachedRendererScratch.Count; index++)
            {
                Renderer renderer = DetachedRendererScratch[index];
                if (renderer != null)
                    renderer.enabled = false;
            }

            DetachedRendererScratch.Clear();
        }

        private static PlayerControllerB ResolveBodyPlayer(DeadBodyInfo body)
        {
            if (body == null)
                return null;
            // The player is resolved by object id when the body's playerScript reference is
            // missing.
            return body.playerScript != null
                ? body.playerScript
                : BloodFXExternalAvatarBridge.ResolvePlayerById(body.playerObjectId);
        }

        /// <summary>
        /// Name-scan the hierarchy for a bone, depth first.
        /// </summary>
        private static Transform FindDescendantByName(Transform root, string name)
        {
            if (root == null || string.IsNullOrEmpty(name))
                return null;
            if (string.Equals(root.name, name, StringComparison.Ordinal))
                return root;
            for (int index = 0, count = root.childCount; index < count; index++)
            {
                Transform found = FindDescendantByName(root.GetChild(index), name);
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>Open the death's gib decal share before its first piece.</summary>
        private static void OpenShare(uint deathId, ref bool open)
        {
            if (open)
                return;

            BloodFXDirector.OpenGibDecalShare(deathId);
            open = true;
        }

        /// <summary>
        /// The strike: remove the chain's own joints, then every other joint connected to
        /// the chain, collapse the anchor, then hold the chain.
        /// </summary>
        private static void Hide(TornBody torn, DeadBodyInfo body, Transform anchor)
        {
            // These are fresh lists, not scratch, because their arrays are kept in the TornChain
            // and held again on every Reapply.
            List<Rigidbody> rigidbodies = new List<Rigidbody>(ChainBones.Count);
            List<Collider> limbColliders = new List<Collider>(ChainBones.Count);

            for (int chainIndex = 0; chainIndex < ChainBones.Count; chainIndex++)
            {
                Transform bone = torn.Transforms[ChainBones[chainIndex]];
                if (bone == null)
                    continue;

                if (bone.TryGetComponent(out Rigidbody rigidbody))
                    rigidbodies.Add(rigidbody);

                bone.GetComponents(ColliderScratch);
                for (int index = 0; index < ColliderScratch.Count; index++)
                {
                    Collider collider = ColliderScratch[index];
                    // A collider that shares a GameObject with a ScanNodeProperties is left out of
                    // the chain, so Hold never disables it.
                    if (collider.GetComponent<ScanNodeProperties>() != null)
                        continue;

                    limbColliders.Add(collider);
                }

                bone.GetComponents(JointScratch);
                for (int index = 0; index < JointScratch.Count; index++)
                    UnityEngine.Object.Destroy(JointScratch[index]);
            }

            ColliderScratch.Clear();
            JointScratch.Clear();

            // Joints outside the anchor that still connect to the chain.
            foreach (Joint joint in body.GetComponentsInChildren<Joint>(true))
            {
                if (joint == null
                    || joint.transform.IsChildOf(anchor)
                    || joint.connectedBody == null
                    || !rigidbodies.Contains(joint.connectedBody))
                {
                    continue;
                }

                UnityEngine.Object.Destroy(joint);
            }

            // Zero scale on the anchor also collapses every bone under it, which is what hides the
            // whole chain. Hold then stops the invisible bones from simulating or colliding.
            anchor.localScale = Vector3.zero;

            TornChain trackedChain = new TornChain(
                rigidbodies.ToArray(),
                limbColliders.ToArray());
            torn.Chains.Add(trackedChain);
            Hold(trackedChain);
        }

        /// <summary>Make a torn chain static and non-colliding.</summary>
        private static void Hold(TornChain chain)
        {
            // Entries can have been destroyed since the chain was recorded, so each one is
            // null-checked.
            for (int index = 0; index < chain.Rigidbodies.Length; index++)
            {
                Rigidbody rigidbody = chain.Rigidbodies[index];
                if (rigidbody == null)
                    continue;

                rigidbody.isKinematic = true;
                rigidbody.detectCollisions = false;
            }

            for (int index = 0; index < chain.Colliders.Length; index++)
            {
                Collider collider = chain.Colliders[index];
                if (collider != null)
                    collider.enabled = false;
            }
        }

        /// <summary>
        /// The body's limb map — the bone list and each bone's parent and body part — built
        /// once per body. Entries whose body is gone are dropped on the way.
        /// </summary>
        private static TornBody Track(DeadBodyInfo body)
        {
            int id = body.GetInstanceID();

            // Bodies are matched by instance id. A destroyed body compares equal to null through
            // Unity's overload and is pruned, so a stale entry is never returned.
            for (int index = Torn.Count - 1; index >= 0; index--)
            {
                TornBody known = Torn[index];
                if (known.Body == null)
                {
                    Torn.RemoveAt(index);
                    continue;
                }

                if (known.InstanceId == id)
                    return known;
            }

            // The array includes the body's own transform, at index 0. Transforms and rigBones
            // share indices, so Bones[i] describes Transforms[i].
            Transform[] bones = body.GetComponentsInChildren<Transform>(true);

            // Bone -> index lookup for the parent link.
            Dictionary<Transform, int> boneIndex = new Dictionary<Transform, int>(bones.Length);
            for (int index = 0; index < bones.Length; index++)
                boneIndex[bones[index]] = index;

            // Bone -> body part index; the first part on a bone wins.
            Dictionary<Transform, int> bodyPartIndices = new Dictionary<Transform, int>();
            Rigidbody[] parts = body.bodyParts;
            if (parts != null)
            {
                for (int index = 0; index < parts.Length; index++)
                {
                    // When two body parts share one transform, the lower index is recorded.
                    if (parts[index] != null && !bodyPartIndices.ContainsKey(parts[index].transform))
                        bodyPartIndices.Add(parts[index].transform, index);
                }
            }

            BloodFXGibRigBone[] rigBones = new BloodFXGibRigBone[bones.Length];
            for (int index = 0; index < bones.Length; index++)
            {
                Transform bone = bones[index];
                Transform parent = bone.parent;
                // A bone whose parent is outside the gathered set, the root, gets parent index -1.
                int parentIndex = parent != null && boneIndex.TryGetValue(parent, out int found)
                    ? found
                    : -1;
                int bodyPartIndex = bodyPartIndices.TryGetValue(bone, out int part) ? part : -1;
                rigBones[index] = new BloodFXGibRigBone(bone.name, parentIndex, bodyPartIndex);
            }

            TornBody fresh = new TornBody(body, id, bones, rigBones);
            Torn.Add(fresh);
            return fresh;
        }

        private static Transform FindBone(TornBody torn, string name)
        {
            if (name == null)
                return null;

            for (int index = 0; index < torn.Bones.Length; index++)
            {
                if (string.Equals(torn.Bones[index].Name, name, StringComparison.Ordinal))
                    return torn.Transforms[index];
            }

            return null;
        }

        /// <summary>
        /// The index of `body.bodyParts[PinBodyPart]` — `-1` when the body has too few parts.
        /// </summary>
        private static int PinBodyPartIndex(DeadBodyInfo body)
        {
            Rigidbody[] parts = body.bodyParts;
            // This is -1 when there are six or fewer parts. BodyPartIndexOf returns the first
            // matching index, which can be lower than PinBodyPart if the same rigidbody is listed
            // twice.
            return parts != null && parts.Length > PinBodyPart
                ? BodyPartIndexOf(body, parts[PinBodyPart])
                : -1;
        }

        private static int BodyPartIndexOf(DeadBodyInfo body, Rigidbody part)
        {
            Rigidbody[] parts = body.bodyParts;
            if (part == null || parts == null)
                return -1;

            for (int index = 0; index < parts.Length; index++)
            {
                if (parts[index] == part)
                    return index;
            }

            return -1;
        }

        /// <summary>
        /// Velocity of `body.bodyParts[index]`, falling back to `fallback` when that part
        /// is missing.
        /// </summary>
        private static Vector3 BodyPartVelocity(DeadBodyInfo body, int index, Vector3 fallback)
        {
            Rigidbody[] parts = body.bodyParts;
            if (parts == null || index < 0 || index >= parts.Length || parts[index] == null)
                return fallback;

            return parts[index].velocity;
        }

        private static Vector3 NearestBodyVelocity(Transform bone, Vector3 fallback)
        {
            // This returns the rigidbody on the bone or its nearest ancestor, so a bone without
            // one borrows its parent's velocity.
            Rigidbody rigidbody = bone.GetComponentInParent<Rigidbody>();
            return rigidbody != null ? rigidbody.velocity : fallback;
        }

        private static Vector3 Outward(Transform anchor, Vector3 fallback)
        {
            // The outward direction points toward the anchor's first child, falling back to the
            // parent-to-anchor direction. If both are shorter than 0.001, the caller's fallback is
            // used.
            Vector3 outward = anchor.childCount > 0
                ? anchor.GetChild(0).position - anchor.position
                : Vector3.zero;

            if (outward.sqrMagnitude < 1e-6f && anchor.parent != null)
                outward = anchor.position - anchor.parent.position;

            return outward.sqrMagnitude < 1e-6f ? fallback : outward.normalized;
        }

        // A per-limb roll, pure in the death seed.
        private static uint LimbSeed(uint seed, BloodFXGibPartialLimb limb) =>
            BloodFXGibRoll.Mix(seed ^ ((byte)limb * LimbSalt));

        /// <summary>
        /// Each axis is drawn from the seed with its own salt, so every component lies in [-scale,
        /// scale). With ChunkSpread, each axis of the fling is between -1.5 and 1.5.
        /// </summary>
        private static Vector3 SeededVector(uint seed, float scale) =>
            new Vector3(Unit(seed, 0x68E31DA4u), Unit(seed, 0xB5297A4Du), Unit(seed, 0x1B56C4E9u)) * scale;

        private static float Unit(uint seed, uint salt)
        {
            uint value = BloodFXGibRoll.Mix(seed ^ salt);
            // value >> 8 keeps the top 24 bits (0 to 16777215), and multiplying by 1/2^23 maps
            // that onto 0 to just under 2, so the result lies in [-1, 1). For example, 0 gives -1,
            // 8388608 gives 0 and 16777215 gives about 0.99999988.
            return (value >> 8) * (1f / (1u << 23)) - 1f;
        }

        private static Vector3 ToVector(in BloodFXGibVec3 value) => new Vector3(value.X, value.Y, value.Z);

        private sealed class TornBody
        {
            internal readonly DeadBodyInfo Body;
            internal readonly int InstanceId;
            internal readonly Transform[] Transforms;
            internal readonly BloodFXGibRigBone[] Bones;
            internal BloodFXGibPartialLimb TornLimbs;

            internal readonly List<TornChain> Chains = new List<TornChain>(2);

            // How this body died — the custom-rig sync widens the hidden limbs by it.
            internal BloodFXGibRagdollVariant Variant;

            // Custom-rig sync state: whether the tick should converge this body, and the
            // last (ragdoll, limb-set) it converged to.
            internal bool NeedsCustomSync;
            internal GameObject AppliedCustomRagdoll;
            internal BloodFXGibPartialLimb AppliedCustomLimbs;
            internal Transform PrimaryCollapsedBone;

            internal TornBody(DeadBodyInfo body, int instanceId,
                Transform[] transforms, BloodFXGibRigBone[] bones)
            {
                Body = body;
                InstanceId = instanceId;
                Transforms = transforms;
                Bones = bones;
            }
        }

        private sealed class TornChain
        {
            internal readonly Rigidbody[] Rigidbodies;
            internal readonly Collider[] Colliders;

            internal TornChain(Rigidbody[] rigidbodies, Collider[] colliders)
            {
                Rigidbodies = rigidbodies;
                Colliders = colliders;
            }
        }
    }
}
