/*
 * Turns a partial death into work on the local ragdoll. BloodFXGibPartialApply takes a partial or
 * split message, a dog tear or an impact tear, plus the ragdoll variant read from its name, and
 * decides which limbs are hidden, which leave a loose piece, how many waist chunks spawn and where
 * blood spurts. BloodFXGibPartialBody then carries those actions out. It indexes each ragdoll once
 * into the static Torn list, which remembers the limbs already off and the frozen rigidbodies and
 * colliders so Reapply can freeze them again. Hide reads the shared ChainBones list that PlanTear
 * was handed just before it, so those two calls must stay paired.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TelviVia.Experience.BloodFX {
    // What one partial death does on a ragdoll: limbs to hide, limbs that leave a piece, the
    // number of waist chunks, and whether (and where) it bleeds.
    internal readonly struct BloodFXGibPartialActions {
        /// <summary>
        /// The struct's default, with every field zero; the deciders return it when a death needs
        /// nothing done.
        /// </summary>
        internal static readonly BloodFXGibPartialActions None;

        /// <summary>
        /// Limbs whose joint chain is cut and shrunk to zero scale.
        /// </summary>
        internal readonly BloodFXGibPartialLimb HideLimbs;
        /// <summary>
        /// Limbs that spawn a loose piece; on a HeadGone ragdoll this can include Head even though
        /// HeadLimbs does not.
        /// </summary>
        internal readonly BloodFXGibPartialLimb PieceLimbs;
        /// <summary>
        /// Waist chunks to spawn; only a fresh split sets it, from SplitChunkCount of the message
        /// seed.
        /// </summary>
        internal readonly int ChunkCount;
        internal readonly bool Blood;
        /// <summary>
        /// With Blood set, moves bleeding from one spurt per limb to a single spurt at the waist
        /// bone.
        /// </summary>
        internal readonly bool BloodAtWaist;

        internal BloodFXGibPartialActions(BloodFXGibPartialLimb hideLimbs,
            BloodFXGibPartialLimb pieceLimbs, int chunkCount, bool blood, bool bloodAtWaist) {
            HideLimbs = hideLimbs;
            PieceLimbs = pieceLimbs;
            ChunkCount = chunkCount;
            Blood = blood;
            BloodAtWaist = bloodAtWaist;
        }

        /// <summary>
        /// BloodAtWaist is left out because it has no effect unless Blood is set.
        /// </summary>
        internal bool IsNone {
            get {
                return HideLimbs == BloodFXGibPartialLimb.None
                    && PieceLimbs == BloodFXGibPartialLimb.None
                    && ChunkCount == 0 && !Blood;
            }
        }
    }

    // Maps a partial death (message, dog tear or impact tear) onto the actions for a ragdoll
    // variant. A ragdoll that already lost its head never gets it hidden again.
    internal static class BloodFXGibPartialApply {
        // A replay only re-hides the limbs; a replayed split does nothing.
        internal static BloodFXGibPartialActions Decide(in BloodFXGibPartialMessage msg,
            BloodFXGibRagdollVariant variant) {
            if (msg.Replay) {
                // A replayed split yields no actions, so no chunks or waist spurt are spawned
                // again.
                if (msg.Kind == BloodFXGibKind.Split) {
                    return BloodFXGibPartialActions.None;
                }
                // A replayed partial hides its limbs again, minus a head the variant lacks, with
                // no pieces, chunks or blood.
                return new BloodFXGibPartialActions(WithoutMissingHead(msg.Limbs, variant),
                    BloodFXGibPartialLimb.None, 0, false, false);
            }
            switch (msg.Kind) {
                case BloodFXGibKind.Partial:
                    return Tear(msg.Limbs, variant);
                case BloodFXGibKind.Split:
                    // A split hides nothing and bleeds only at the waist, with a seed-derived
                    // chunk count.
                    return new BloodFXGibPartialActions(BloodFXGibPartialLimb.None,
                        BloodFXGibPartialLimb.None, BloodFXGibPartialPlan.SplitChunkCount(msg.Seed),
                        true, true);
                // Any other kind, such as a full gib, changes nothing here.
                default:
                    return BloodFXGibPartialActions.None;
            }
        }

        // A silent tear only hides the limb.
        internal static BloodFXGibPartialActions DecideTear(BloodFXGibDogTearEvent tear,
            BloodFXGibRagdollVariant variant) {
            if (tear.Silent) {
                return new BloodFXGibPartialActions(WithoutMissingHead(tear.Limb, variant),
                    BloodFXGibPartialLimb.None, 0, false, false);
            }
            // A tear that is not silent gets the full Tear result, so a head torn from a HeadGone
            // ragdoll still leaves a piece and bleeds.
            return Tear(tear.Limb, variant);
        }

        internal static BloodFXGibPartialActions DecideImpactTear(BloodFXGibPartialLimb limb,
            BloodFXGibRagdollVariant variant) {
            // The head is stripped before Tear runs. Example: a head-only impact tear on a
            // HeadBurst ragdoll leaves None and returns no actions, whereas the same dog tear
            // would still bleed.
            BloodFXGibPartialLimb remaining = WithoutMissingHead(limb, variant);
            if (remaining == BloodFXGibPartialLimb.None) {
                return BloodFXGibPartialActions.None;
            }
            return Tear(remaining, variant);
        }

        // A head on a headless ragdoll is not hidden; a head that burst leaves no piece either.
        private static BloodFXGibPartialActions Tear(BloodFXGibPartialLimb limbs,
            BloodFXGibRagdollVariant variant) {
            // Only the two headless variants change the result; any other variant falls through to
            // the last return.
            if ((limbs & BloodFXGibPartialLimb.Head) != 0) {
                BloodFXGibPartialLimb withoutHead = limbs & ~BloodFXGibPartialLimb.Head;
                if (variant == BloodFXGibRagdollVariant.HeadGone) {
                    // Example: Head|LeftArm on HeadGone hides LeftArm only, spawns pieces for
                    // both, and bleeds per limb.
                    return new BloodFXGibPartialActions(withoutHead, limbs, 0, true, false);
                }
                if (variant == BloodFXGibRagdollVariant.HeadBurst) {
                    // A burst head neither hides nor leaves a piece, but the remaining limbs still
                    // bleed.
                    return new BloodFXGibPartialActions(withoutHead, withoutHead, 0, true, false);
                }
            }
            // Every named limb is hidden, leaves a piece and bleeds at its own bone.
            return new BloodFXGibPartialActions(limbs, limbs, 0, true, false);
        }

        private static BloodFXGibPartialLimb WithoutMissingHead(BloodFXGibPartialLimb limbs,
            BloodFXGibRagdollVariant variant) {
            // Only these two variants are treated as missing their head.
            if (variant != BloodFXGibRagdollVariant.HeadGone && variant != BloodFXGibRagdollVariant.HeadBurst) {
                return limbs;
            }
            return limbs & ~BloodFXGibPartialLimb.Head;
        }
    }

    // Acts on one accepted partial death on the local ragdoll: hides the torn limb chains,
    // spawns loose pieces and waist chunks, and plays the blood spurts.
    internal static class BloodFXGibPartialBody {
        // DeadBodyInfo.bodyParts index of the chest pin.
        internal const int PinBodyPart = 5;

        /// <summary>
        /// Used for a head that is only pieced or bled, when the head root bone is not found by
        /// name.
        /// </summary>
        private const string HeadFallbackBone = "spine.003";
        /// <summary>
        /// The waist point is this bone, then the fallback bone, then the body transform itself.
        /// </summary>
        private const string WaistBone = "spine.001";
        private const string WaistFallbackBone = "spine";
        /// <summary>
        /// Scales for SeededVector, whose components lie in [-1, 1); chunk velocity jitter is thus
        /// under 1.5 per axis.
        /// </summary>
        private const float LimbSpin = 3f;
        private const float ChunkSpin = 8f;
        private const float ChunkSpread = 1.5f;
        private const float ChunkOffset = 0.08f;
        /// <summary>
        /// XOR salts that give limb seeds and chunk seeds separate streams from the same death
        /// seed.
        /// </summary>
        private const uint LimbSalt = 0x9E3779B9u;
        private const uint ChunkSalt = 0x7F4A7C15u;

        /// <summary>
        /// Per-ragdoll cache. Transforms and Bones are parallel arrays with the same index, so a
        /// bone index from PlanTear addresses its transform directly.
        /// </summary>
        private sealed class TornBody {
            internal readonly DeadBodyInfo Body;
            internal readonly int InstanceId;
            internal readonly Transform[] Transforms;
            internal readonly BloodFXGibRigBone[] Bones;
            /// <summary>
            /// Accumulates every limb hidden so far; a limb already set is never torn twice.
            /// </summary>
            internal BloodFXGibPartialLimb TornLimbs;
            /// <summary>
            /// Every frozen chain of this ragdoll, kept so Reapply can freeze them again.
            /// </summary>
            internal readonly List<TornChain> Chains = new List<TornChain>(2);

            internal TornBody(DeadBodyInfo body, int instanceId, Transform[] transforms,
                BloodFXGibRigBone[] bones) {
                Body = body;
                InstanceId = instanceId;
                Transforms = transforms;
                Bones = bones;
            }
        }

        /// <summary>
        /// The rigidbodies and colliders of one hidden limb, held kinematic and disabled.
        /// </summary>
        private sealed class TornChain {
            internal readonly Rigidbody[] Rigidbodies;
            internal readonly Collider[] Colliders;
            internal TornChain(Rigidbody[] rigidbodies, Collider[] colliders) {
                Rigidbodies = rigidbodies;
                Colliders = colliders;
            }
        }

        /// <summary>
        /// Shared by all calls; entries of destroyed bodies are removed lazily by Track and
        /// Reapply.
        /// </summary>
        private static readonly List<TornBody> Torn = new List<TornBody>(4);
        /// <summary>
        /// Scratch lists reused by every call: PlanTear is handed them and Hide reads ChainBones
        /// right after, so nothing may touch them in between.
        /// </summary>
        private static readonly List<int> ChainBones = new List<int>(16);
        private static readonly List<int> ChainBodyParts = new List<int>(8);
        private static readonly List<Collider> ColliderScratch = new List<Collider>(4);
        private static readonly List<Joint> JointScratch = new List<Joint>(2);

        // Applies an arrived partial-death message to the local ragdoll, using the message's
        // own limbs and velocity.
        internal static void ApplyMessage(DeadBodyInfo body, in BloodFXGibPartialMessage message) {
            if (body == null) {
                return;
            }
            // The variant comes from the GameObject's name alone.
            BloodFXGibRagdollVariant variant = BloodFXGibPartialVariants.Classify(body.gameObject.name);
            BloodFXGibPartialActions actions = BloodFXGibPartialApply.Decide(in message, variant);
            if (actions.IsNone) {
                BloodFXBootstrap.Trace($"GibPartial: death #{message.DeathId} " +
                    $"({message.Kind}{(message.Replay ? ", replay" : "")}) needs nothing on ragdoll '{body.gameObject.name}'.");
                return;
            }
            // No velocity is forced, so each hidden limb takes its body part's velocity; the
            // message velocity serves as fallback and as the base for waist blood and chunks.
            Perform(body, in message, message.Limbs, actions, ToVector(in message.Velocity), false);
        }

        // A dog's tear of one limb; the debris takes the given jaw velocity.
        internal static void ApplyDogTear(DeadBodyInfo body, in BloodFXGibPartialMessage plan,
            BloodFXGibDogTearEvent tear, Vector3 jawVelocity) {
            // A dog tear also needs playerScript set before it acts.
            if (body == null || body.playerScript == null) {
                BloodFXBootstrap.Trace($"GibPartial: dog tear {tear.Limb} of death #{plan.DeathId} " +
                    "found no ready ragdoll; skipped.");
                return;
            }
            BloodFXGibRagdollVariant variant = BloodFXGibPartialVariants.Classify(body.gameObject.name);
            BloodFXGibPartialActions actions = BloodFXGibPartialApply.DecideTear(tear, variant);
            if (actions.IsNone) {
                return;
            }
            // The plan supplies the death id, seed, lifetime and suit; only the torn limb is
            // processed, with the jaw velocity forced on its debris.
            Perform(body, in plan, tear.Limb, actions, jawVelocity, true);
        }

        // An impact tear of one limb, with the tear's own velocity.
        internal static void ApplyImpactTear(DeadBodyInfo body, in BloodFXGibTear tear) {
            if (body == null || body.playerScript == null) {
                BloodFXBootstrap.Trace($"GibTear: impact tear {tear.Limb} of death #{tear.DeathId} " +
                    "found no ready ragdoll; skipped.");
                return;
            }
            BloodFXGibRagdollVariant variant = BloodFXGibPartialVariants.Classify(body.gameObject.name);
            BloodFXGibPartialActions actions = BloodFXGibPartialApply.DecideImpactTear(tear.Limb, variant);
            if (actions.IsNone) {
                BloodFXBootstrap.Trace($"GibTear: death #{tear.DeathId}'s {tear.Limb} needs nothing on " +
                    $"ragdoll '{body.gameObject.name}'.");
                return;
            }
            // AsPartialPlan supplies the message-shaped fields Perform reads, such as the death id
            // and seed.
            BloodFXGibPartialBody.Perform(body, tear.AsPartialPlan(), tear.Limb, actions,
                ToVector(tear.Velocity), true);
        }

        // The limbs already torn off this ragdoll. None = nothing has been torn off.
        internal static BloodFXGibPartialLimb TornLimbsOf(DeadBodyInfo body) {
            // The reference check admits a destroyed body; its entry then fails Unity's null test
            // below and yields None.
            if ((object)body == null) {
                return BloodFXGibPartialLimb.None;
            }
            int instanceId = body.GetInstanceID();
            for (int i = 0; i < Torn.Count; i++) {
                if (Torn[i].InstanceId == instanceId && Torn[i].Body != null) {
                    return Torn[i].TornLimbs;
                }
            }
            return BloodFXGibPartialLimb.None;
        }

        // Holds the torn chains of this ragdoll frozen again, dropping entries of destroyed bodies.
        internal static void Reapply(DeadBodyInfo body) {
            if ((object)body == null || Torn.Count == 0) {
                return;
            }
            int instanceId = body.GetInstanceID();
            // Walks backwards so RemoveAt does not skip the entry that slides into place.
            for (int i = Torn.Count - 1; i >= 0; i--) {
                TornBody entry = Torn[i];
                if (entry.Body == null) {
                    Torn.RemoveAt(i);
                    continue;
                }
                if (entry.InstanceId != instanceId) {
                    continue;
                }
                // Sets isKinematic, detectCollisions and collider state again on every stored
                // chain.
                for (int j = 0; j < entry.Chains.Count; j++) {
                    Hold(entry.Chains[j]);
                }
            }
        }

        /// <summary>
        /// Forgets every ragdoll; the next call re-indexes it and loses its record of torn limbs.
        /// </summary>
        internal static void Clear() {
            Torn.Clear();
        }

        // Runs the actions for every wound limb, then the waist blood and chunks.
        private static void Perform(DeadBodyInfo body, in BloodFXGibPartialMessage message,
            BloodFXGibPartialLimb woundLimbs, in BloodFXGibPartialActions actions, Vector3 velocity,
            bool velocityIsGiven) {
            // Reuses or builds the ragdoll's index; also prunes destroyed entries.
            TornBody torn = Track(body);
            // Makes OpenGibDecalShare run at most once per Perform, just before the first piece or
            // chunk.
            bool shareOpened = false;
            int hidden = 0, pieces = 0, spurts = 0;
            // Walks the five flag bits 1, 2, 4, 8 and 16; for example i = 3 tests bit 8. Higher
            // bits in woundLimbs are ignored.
            for (int i = 0; i < 5; i++) {
                BloodFXGibPartialLimb limb = (BloodFXGibPartialLimb)(byte)(1 << i);
                if ((woundLimbs & limb) == 0) {
                    continue;
                }
                bool hide = (actions.HideLimbs & limb) != 0;
                bool piece = (actions.PieceLimbs & limb) != 0;
                // Each limb spurts unless the blood goes to the waist instead.
                bool bleed = actions.Blood && !actions.BloodAtWaist;
                if (!hide && !piece && !bleed) {
                    continue;
                }
                Transform bone;
                Vector3 limbVelocity, emit, outward;
                Quaternion emitRotation;
                if (hide) {
                    // A limb already torn off is skipped whole, including its piece and spurt.
                    if ((torn.TornLimbs & limb) != 0) {
                        BloodFXBootstrap.Trace($"GibPartial: death #{message.DeathId}'s " +
                            $"{limb} is already off ragdoll '{body.gameObject.name}'; skipped.");
                        continue;
                    }
                    // Yields -1 when bodyParts has no entry at PinBodyPart.
                    int pinBodyPart = PinBodyPartIndex(body);
                    // The body part the ragdoll is attached by, resolved to its index; -1 when
                    // there is none.
                    int bodyPart = BodyPartIndexOf(body, body.attachedLimb);
                    int chainRoot, detachChild;
                    BloodFXGibTearPlanResult plan = BloodFXGibPartialRig.PlanTear(
                        torn.Bones, limb, pinBodyPart, bodyPart, ChainBones, ChainBodyParts,
                        out chainRoot, out detachChild);
                    // Any planning failure leaves the limb attached and skips its piece and spurt
                    // too.
                    if (plan != BloodFXGibTearPlanResult.Success) {
                        BloodFXBootstrap.Trace($"GibPartial: death #{message.DeathId} keeps its " +
                            $"{limb} on ragdoll '{body.gameObject.name}' ({plan}).");
                        continue;
                    }
                    // chainRoot indexes Transforms directly because the two arrays are parallel.
                    bone = torn.Transforms[chainRoot];
                    // A given velocity wins; otherwise the detached body part's own velocity.
                    limbVelocity = velocityIsGiven ? velocity : BodyPartVelocity(body, detachChild, velocity);
                } else {
                    // Pieces or blood without hiding only need an emit point, found by the limb's
                    // root bone name.
                    bone = FindBone(torn, BloodFXGibPartialLimbs.RootBoneName(limb));
                    if (bone == null && limb == BloodFXGibPartialLimb.Head) {
                        bone = FindBone(torn, HeadFallbackBone);
                    }
                    if (bone == null) {
                        BloodFXBootstrap.Trace($"GibPartial: death #{message.DeathId} found no " +
                            $"{limb} bone on ragdoll '{body.gameObject.name}'; skipped.");
                        continue;
                    }
                    // A given velocity wins; otherwise the nearest rigidbody's velocity.
                    limbVelocity = velocityIsGiven ? velocity : NearestBodyVelocity(bone, velocity);
                }
                // Read before Hide: after the anchor is scaled to zero its children sit on it, and
                // Outward would fall back to the parent direction.
                emit = bone.position;
                emitRotation = bone.rotation;
                outward = Outward(bone, body.transform.up);

                if (hide) {
                    Hide(torn, body, bone);
                    // Recorded only after a successful hide, so TornLimbsOf and later duplicate
                    // checks see it.
                    torn.TornLimbs |= limb;
                    hidden++;
                }
                if (piece) {
                    OpenShare(message.DeathId, ref shareOpened);
                    // Each limb of one death gets its own seed, so pieces differ by limb yet match
                    // on every client given the same seed.
                    uint pieceSeed = LimbSeed(message.Seed, limb);
                    // Counted only when SpawnLoose reports success.
                    if (BloodFXGibPieces.SpawnLoose(
                            BloodFXGibPartialLimbs.PieceCategory(limb), message.DeathId,
                            pieceSeed, emit, emitRotation, limbVelocity,
                            SeededVector(pieceSeed, LimbSpin), message.LifetimeSeconds,
                            message.SuitId)) {
                        pieces++;
                    }
                }
                // Spurts at the limb bone, aimed along its outward direction.
                if (bleed) {
                    BloodFXDirector.PlayLimbSpurt(body.transform, emit, outward, false);
                    spurts++;
                }
            }
            // Reached for a split, which sets both fields, or any future action with chunks.
            if (actions.BloodAtWaist || actions.ChunkCount > 0) {
                Transform waist = FindBone(torn, WaistBone);
                if (waist == null) {
                    waist = FindBone(torn, WaistFallbackBone);
                }
                if (waist == null) {
                    waist = body.transform;
                }
                Vector3 pelvis = waist.position;
                if (actions.Blood) {
                    BloodFXDirector.PlayLimbSpurt(body.transform, pelvis,
                        velocity.sqrMagnitude > 0.01f ? velocity : body.transform.up, true);
                    spurts++;
                }
                // Chunk c uses seed ^ ((c + 1) * ChunkSalt) wrapped in uint, so chunk 0 uses the
                // salt itself and no chunk reuses the bare seed.
                for (int c = 0; c < actions.ChunkCount; c++) {
                    OpenShare(message.DeathId, ref shareOpened);
                    uint chunkSeed = BloodFXGibRoll.Mix(
                        message.Seed ^ (uint)((c + 1) * ChunkSalt));
                    // Distinct XOR masks give offset, rotation, velocity and spin different rolls
                    // from one chunk seed.
                    Vector3 offset = SeededVector(chunkSeed ^ 0x0F0Fu, ChunkOffset);
                    // Each Euler angle falls in [-180, 180) degrees.
                    Quaternion rotation = Quaternion.Euler(SeededVector(chunkSeed ^ 0xF0F0u, 180f));
                    if (BloodFXGibPieces.SpawnLoose(
                            BloodFXGibCategory.Chunk, message.DeathId, chunkSeed,
                            pelvis + offset, rotation, velocity + SeededVector(chunkSeed, ChunkSpread),
                            SeededVector(chunkSeed ^ 0x5A5Au, ChunkSpin), message.LifetimeSeconds,
                            message.SuitId)) {
                        pieces++;
                    }
                }
            }
            // Summarises counts even when every limb was skipped.
            BloodFXBootstrap.Trace(
                $"GibPartial: death #{message.DeathId} ({message.Kind}{(message.Replay ? ", replay" : "")}, {woundLimbs}) on ragdoll " +
                $"'{body.gameObject.name}': {hidden} limb(s) hidden, {pieces} piece(s), {spurts} spurt(s).");
        }

        private static void OpenShare(uint deathId, ref bool open) {
            if (open) {
                return;
            }
            BloodFXDirector.OpenGibDecalShare(deathId);
            open = true;
        }

        // Destroys the joints of every node in the planned chain, collects its rigidbodies and
        // its colliders (scan nodes excepted) to hold frozen, and drops joints elsewhere that
        // connect to the chain.
        private static void Hide(TornBody torn, DeadBodyInfo body, Transform anchor) {
            // Fresh lists each call, because their arrays are stored in the chain and outlive the
            // scratch lists.
            List<Rigidbody> chainRigidbodies = new List<Rigidbody>(ChainBones.Count);
            List<Collider> chainColliders = new List<Collider>(ChainBones.Count);
            for (int i = 0; i < ChainBones.Count; i++) {
                Transform node = torn.Transforms[ChainBones[i]];
                if (node == null) {
                    continue;
                }
                if (node.TryGetComponent(out Rigidbody rigidbody)) {
                    chainRigidbodies.Add(rigidbody);
                }
                // GetComponents replaces the list's contents, so no clear is needed between nodes.
                node.GetComponents(ColliderScratch);
                for (int j = 0; j < ColliderScratch.Count; j++) {
                    // Colliders carrying scan node properties stay enabled.
                    if (ColliderScratch[j].GetComponent<ScanNodeProperties>() != null) {
                        continue;
                    }
                    chainColliders.Add(ColliderScratch[j]);
                }
                node.GetComponents(JointScratch);
                for (int j = 0; j < JointScratch.Count; j++) {
                    // Destroy is deferred, so these joints still exist for the rest of this frame.
                    UnityEngine.Object.Destroy(JointScratch[j]);
                }
            }
            // Emptied so the shared lists hold no references to components once Hide returns.
            ColliderScratch.Clear();
            JointScratch.Clear();

            // Joints outside the torn limb that connect to one of its rigidbodies go too.
            Joint[] all = ((Component)body).GetComponentsInChildren<Joint>(true);
            for (int i = 0; i < all.Length; i++) {
                Joint joint = all[i];
                // Joints under the anchor and unconnected joints are left alone; only outside
                // joints reaching into the chain are removed.
                if (joint == null || joint.transform.IsChildOf(anchor) || joint.connectedBody == null) {
                    continue;
                }
                if (chainRigidbodies.Contains(joint.connectedBody)) {
                    UnityEngine.Object.Destroy(joint);
                }
            }

            // Shrinks the torn limb out of sight.
            anchor.localScale = Vector3.zero;

            // Stored before holding, so a later Reapply freezes the same rigidbodies and colliders
            // again.
            TornChain chain = new TornChain(chainRigidbodies.ToArray(), chainColliders.ToArray());
            torn.Chains.Add(chain);
            Hold(chain);
        }

        private static void Hold(TornChain chain) {
            for (int i = 0; i < chain.Rigidbodies.Length; i++) {
                Rigidbody rigidbody = chain.Rigidbodies[i];
                if (rigidbody == null) {
                    continue;
                }
                // Kinematic with collisions off, the hidden rigidbodies stop simulating and
                // touching anything.
                rigidbody.isKinematic = true;
                rigidbody.detectCollisions = false;
            }
            for (int i = 0; i < chain.Colliders.Length; i++) {
                Collider collider = chain.Colliders[i];
                if (collider != null) {
                    collider.enabled = false;
                }
            }
        }

        // Returns the ragdoll's cached index, or indexes it once: every transform with its
        // parent's index and its bodyParts index. Entries of destroyed bodies are dropped.
        private static TornBody Track(DeadBodyInfo body) {
            // Returns the cached entry when one exists, removing destroyed entries met on the way.
            int instanceId = body.GetInstanceID();
            for (int i = Torn.Count - 1; i >= 0; i--) {
                TornBody entry = Torn[i];
                if (entry.Body == null) {
                    Torn.RemoveAt(i);
                    continue;
                }
                if (entry.InstanceId == instanceId) {
                    return entry;
                }
            }

            // Includes inactive transforms; the order found here fixes every bone index for this
            // body.
            Transform[] transforms = ((Component)body).GetComponentsInChildren<Transform>(true);
            Dictionary<Transform, int> indexOf = new Dictionary<Transform, int>(transforms.Length);
            for (int i = 0; i < transforms.Length; i++) {
                indexOf[transforms[i]] = i;
            }
            Dictionary<Transform, int> bodyPartOf = new Dictionary<Transform, int>();
            Rigidbody[] bodyParts = body.bodyParts;
            if (bodyParts != null) {
                for (int i = 0; i < bodyParts.Length; i++) {
                    // When one transform appears twice in bodyParts, its first index wins.
                    if (bodyParts[i] != null && !bodyPartOf.ContainsKey(bodyParts[i].transform)) {
                        bodyPartOf.Add(bodyParts[i].transform, i);
                    }
                }
            }
            BloodFXGibRigBone[] bones = new BloodFXGibRigBone[transforms.Length];
            for (int i = 0; i < transforms.Length; i++) {
                Transform node = transforms[i];
                Transform parent = node.parent;
                // A parent outside this hierarchy, such as the root's parent, is stored as -1.
                int parentIndex = parent != null && indexOf.TryGetValue(parent, out int parsed)
                    ? parsed : -1;
                // Transforms that are not a body part get -1.
                int bodyPart = bodyPartOf.TryGetValue(node, out int part) ? part : -1;
                bones[i] = new BloodFXGibRigBone(node.name, parentIndex, bodyPart);
            }
            TornBody created = new TornBody(body, instanceId, transforms, bones);
            Torn.Add(created);
            return created;
        }

        /// <summary>
        /// Returns the first transform in hierarchy order whose name matches exactly; a null name
        /// finds nothing.
        /// </summary>
        private static Transform FindBone(TornBody torn, string name) {
            if (name == null) {
                return null;
            }
            for (int i = 0; i < torn.Bones.Length; i++) {
                if (string.Equals(torn.Bones[i].Name, name, StringComparison.Ordinal)) {
                    return torn.Transforms[i];
                }
            }
            return null;
        }

        private static int PinBodyPartIndex(DeadBodyInfo body) {
            Rigidbody[] bodyParts = body.bodyParts;
            // Needs at least six entries; otherwise -1.
            if (bodyParts == null || bodyParts.Length <= PinBodyPart) {
                return -1;
            }
            // Resolved through BodyPartIndexOf, so a rigidbody listed earlier as well gives that
            // earlier index.
            return BodyPartIndexOf(body, bodyParts[PinBodyPart]);
        }

        private static int BodyPartIndexOf(DeadBodyInfo body, Rigidbody part) {
            Rigidbody[] bodyParts = body.bodyParts;
            if (part == null || bodyParts == null) {
                return -1;
            }
            for (int i = 0; i < bodyParts.Length; i++) {
                if (bodyParts[i] == part) {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Out-of-range, negative or null entries fall back, which covers -1 from a failed lookup.
        /// </summary>
        private static Vector3 BodyPartVelocity(DeadBodyInfo body, int index, Vector3 fallback) {
            Rigidbody[] bodyParts = body.bodyParts;
            if (bodyParts == null || index < 0 || index >= bodyParts.Length || bodyParts[index] == null) {
                return fallback;
            }
            return bodyParts[index].velocity;
        }

        // The velocity of the nearest rigidbody at or above the bone; the fallback when there
        // is none.
        private static Vector3 NearestBodyVelocity(Transform bone, Vector3 fallback) {
            // GetComponentInParent checks the bone itself before its ancestors.
            Rigidbody body = bone.GetComponentInParent<Rigidbody>();
            return body != null ? body.velocity : fallback;
        }

        // The anchor's outward direction: towards its first child, away from its parent when
        // that gives nothing, the fallback as the last resort.
        private static Vector3 Outward(Transform anchor, Vector3 fallback) {
            // A squared length under 1e-6 (length under 0.001) counts as no direction.
            Vector3 direction = anchor.childCount > 0
                ? anchor.GetChild(0).position - anchor.position : Vector3.zero;
            if (direction.sqrMagnitude < 1e-6f && anchor.parent != null) {
                direction = anchor.position - anchor.parent.position;
            }
            return direction.sqrMagnitude >= 1e-6f ? direction.normalized : fallback;
        }

        // Per-limb piece seed: the death's seed mixed with the limb bit times an odd salt, so
        // every limb of one death rolls on its own.
        private static uint LimbSeed(uint seed, BloodFXGibPartialLimb limb) {
            // The limb byte times the salt wraps in uint before the XOR; for example bit 1 XORs
            // the salt itself.
            return BloodFXGibRoll.Mix(seed ^ ((byte)limb * LimbSalt));
        }

        /// <summary>
        /// Three salts give three independent components from one seed, each in [-1, 1) before
        /// scaling.
        /// </summary>
        private static Vector3 SeededVector(uint seed, float scale) {
            return new Vector3(
                Unit(seed, 0x68E31DA4u), Unit(seed, 0xB5297A4Du), Unit(seed, 0x1B56C4E9u)) * scale;
        }

        private static float Unit(uint seed, uint salt) {
            // The top 24 bits of the mix times 2^-23 give [0, 2), then minus 1: raw 0 gives -1,
            // 8388608 gives 0, and 16777215 gives just under 1.
            return (BloodFXGibRoll.Mix(seed ^ salt) >> 8) * (1f / (1 << 23)) - 1f;
        }

        /// <summary>
        /// Copies the wire vector's three floats into a Unity vector.
        /// </summary>
        private static Vector3 ToVector(in BloodFXGibVec3 value) {
            return new Vector3(value.X, value.Y, value.Z);
        }
    }
}
