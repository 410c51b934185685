/*
 * Runs gib deaths between host and clients. The dying player's machine decides locally in
 * TryBeginOwnerGib and sends a claim. The host checks that claim against an issued policy epoch
 * and its ledger, certifies it through the kind handler and broadcasts an outcome, which each
 * client shows once per death id. Corpse impacts take a host-only path: a full detonation,
 * replayed to late joiners, or a limb tear; a detonated corpse is hidden on each machine that
 * handles it. Spills are published by the host with an enemy anchor, and ship-relative poses are
 * converted by the elevator on arrival. Install must run before any of this works.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace TelviVia.Experience.BloodFX
{
    // Host-authoritative gib deaths: owner claims, host certification, outcome broadcast, join snapshots,
    // remote spills, corpse detonations, and the per-frame tick that expires claim holds.
    internal static class BloodFXGibNetwork
    {
        /// <summary>
        /// LogPrefix starts info and warning lines written to the log, while TracePrefix starts the
        /// debug-only lines that go through BloodFXBootstrap.Trace.
        /// </summary>
        private const string LogPrefix = "[TelviVia.BloodFX.Gib] ";
        private const string TracePrefix = "Gib: ";

        // ButlerEnemyAI behaviour state in which it inspects a body.
        private const int ButlerMurderState = 2;

        /// <summary>
        /// Per-slot record of deaths and claims, with the rulings on them: it holds claims that
        /// come before their death, certifies post-death detonations and answers IsBodyGibbed. It
        /// is read on host paths such as OnClaim, Tick, OnHostObservedDeath and the corpse-impact
        /// request.
        /// </summary>
        private static readonly BloodFXGibLedger Ledger = new BloodFXGibLedger();
        /// <summary>
        /// Death ids already shown on this machine. Outcomes, join snapshots, spills and corpse
        /// bursts all check this one set, so a death spawns pieces only once, whichever message
        /// brings it first. BroadcastOutcome and PublishSpill add the host's own ids before
        /// sending.
        /// </summary>
        private static readonly BloodFXGibDedupe Seen = new BloodFXGibDedupe();
        /// <summary>
        /// Reused buffers. OutgoingSnapshot is cleared and refilled on the host for each joining
        /// client, and IncomingSnapshot is overwritten by each received snapshot.
        /// </summary>
        private static readonly BloodFXGibSnapshot OutgoingSnapshot = new BloodFXGibSnapshot();
        private static readonly BloodFXGibSnapshot IncomingSnapshot = new BloodFXGibSnapshot();

        /// <summary>
        /// There is one writer per message kind, reused for every send. Each caller writes and then
        /// sends right away, so a writer's content is only meaningful between those two steps.
        /// </summary>
        private static readonly BloodFXWireWriter ClaimWriter = new BloodFXWireWriter(81);
        private static readonly BloodFXWireWriter OutcomeWriter = new BloodFXWireWriter(87);
        private static readonly BloodFXWireWriter SnapshotWriter = new BloodFXWireWriter(5562);

        // Held claims whose death was not observed on the host in time.
        private static readonly List<int> ExpiredHolds = new List<int>(4);

        /// <summary>
        /// Unseeded generator behind NextSeed, used for host-side piece seeds. Unlike
        /// BloodFXGibRoll.Seed, its values are not built from the policy inputs.
        /// </summary>
        private static readonly System.Random Seeds = new System.Random();

        /// <summary>
        /// Guards the one-time part of Install.
        /// </summary>
        private static bool _installed;
        /// <summary>
        /// Each flag lets WarnDropOnce log one kind of malformed message as a warning once; later
        /// drops of that kind go only to trace.
        /// </summary>
        private static bool _claimDropWarned;
        private static bool _outcomeDropWarned;
        private static bool _outcomeKindWarned;
        private static bool _snapshotDropWarned;

        // One log line per verdict, the first time it refuses a claim.
        private static readonly bool[] RefusalLogged = new bool[Enum.GetValues(typeof(BloodFXGibClaimVerdict)).Length];

        /// <summary>
        /// Counts this machine's own death attempts. TryBeginOwnerGib increments it before any
        /// decision, so refused or vanilla deaths also use up a value. The value goes into the roll
        /// seed and the claim, and only OnSessionReset sets it back to zero.
        /// </summary>
        private static uint _deathCounter;

        // Remote "your body burst" spill handling (host decides, everyone shows).
        private static readonly BloodFXGibSpillHandler SpillHandler =
            new BloodFXGibSpillHandler(new SpillScene());

        /// <summary>
        /// Shared by PublishSpill for every spill it sends to clients.
        /// </summary>
        private static readonly BloodFXWireWriter SpillWriter =
            new BloodFXWireWriter(60);

        /// <summary>
        /// Adapter the spill handler calls for time, anchor lookup and publishing. Each member
        /// forwards to the static code of the enclosing class, so the handler never touches game
        /// objects itself.
        /// </summary>
        private sealed class SpillScene : IBloodFXGibSpillScene
        {
            public double Now => BloodFXGibNetwork.Now;

            public bool TryResolveAnchor(
                int source,
                int slot,
                in BloodFXGibVec3 deathPlace,
                out BloodFXGibSpillAnchor anchor)
            {
                // Chooses the anchor finder by source code. Source 3 asks the giant tracker with
                // the GiantTrackMaxAgeSeconds age limit, source 6 takes the nearest emerged worm,
                // and any other value looks for a bloom that burst this slot's player.
                switch (source)
                {
                case 3:
                    return BloodFXGibSpillHooks.TryGetGiantAnchor(slot, in deathPlace, BloodFXGibNetwork.Now,
                            GiantTrackMaxAgeSeconds, out anchor);
                case 6:
                    return BloodFXGibNetwork.TryGetWormAnchor(in deathPlace, out anchor);
                default:
                    return BloodFXGibNetwork.TryGetBloomAnchor(slot, in deathPlace, out anchor);
                }
            }

            /// <summary>
            /// The handler's publish goes straight to PublishSpill, which dedupes, sends and shows
            /// the spill locally.
            /// </summary>
            public void Publish(in BloodFXGibSpill spill)
            {
                BloodFXGibNetwork.PublishSpill(in spill);
            }
        }

        // Host records of corpse detonations, replayed to clients that join later, and the receiver-side
        // queue that holds a corpse handoff until that corpse exists locally.
        private static readonly BloodFXGibCorpseRecords CorpseRecords =
            new BloodFXGibCorpseRecords();
        /// <summary>
        /// Its seen set is separate from Seen. It stops a detonation being handled twice, while
        /// Seen only gates the visual burst.
        /// </summary>
        private static readonly BloodFXGibCorpseQueue CorpseQueue =
            new BloodFXGibCorpseQueue();
        /// <summary>
        /// Reused both for the live detonation broadcast and for each join replay, one message at a
        /// time.
        /// </summary>
        private static readonly BloodFXWireWriter CorpseWriter =
            new BloodFXWireWriter(BloodFXWire.GibCorpse.MaxPayloadBytes);
        /// <summary>
        /// Scratch list that SendCorpseReplaysTo fills from CorpseRecords and clears again after
        /// sending.
        /// </summary>
        private static readonly List<BloodFXGibCorpseDetonation> CorpseReplays =
            new List<BloodFXGibCorpseDetonation>(4);

        // Drain output buffers.
        private static readonly List<int> CorpseReadySlots = new List<int>(4);
        /// <summary>
        /// Both lists are cleared at the end of each drain in TickCorpseDetonations, so they never
        /// carry entries from one frame to the next.
        /// </summary>
        private static readonly List<uint> CorpseExpiredDeaths = new List<uint>(4);

        // Corpse-impact death counter. Reset on round clear / session reset.
        private static uint _corpseImpactCounter;
        /// <summary>
        /// One-time warning flag for malformed corpse detonation messages, used by WarnDropOnce.
        /// </summary>
        private static bool _corpseDropWarned;
        private const string CorpseTracePrefix = "GibCorpse: ";

        // Bodies whose grab object was not assigned yet when their corpse was consumed; the tick re-checks
        // each frame until the grab appears, for at most 5 s.
        private static readonly List<PendingGrabDisable> PendingGrabDisables =
            new List<PendingGrabDisable>(4);

        /// <summary>
        /// Entry for a body waiting for its grab object. It holds the body, its instance id so
        /// TrackPendingGrabCleanup can skip duplicates, and the time it was added, which the 5 s
        /// limit in TickCorpseDetonations is measured against.
        /// </summary>
        private readonly struct PendingGrabDisable
        {
            internal readonly DeadBodyInfo Body;
            internal readonly int BodyId;
            internal readonly double Since;

            internal PendingGrabDisable(DeadBodyInfo body, int bodyId, double since)
            {
                Body = body;
                BodyId = bodyId;
                Since = since;
            }
        }

        /// <summary>
        /// Delegates handed to CorpseQueue.Drain. Keeping them in fields means every frame's drain
        /// reuses the same instances.
        /// </summary>
        private static readonly Func<int, int> CorpseCurrentDeath = BloodFXGibPartialNetwork.CurrentDeath;
        private static readonly Func<int, BloodFXGibCorpseSlotView> CorpseSlotView = CorpseViewOf;

        /// <summary>
        /// Unscaled real time since startup as a double. Every hold, queue wait, record age and
        /// spill clock here reads it, so they all share one timeline.
        /// </summary>
        private static double Now => Time.realtimeSinceStartupAsDouble;

        /// <summary>
        /// Sets the two BloodFXGibApi hooks on every call. Only on the first call does it register
        /// the kind handlers, the partial and impact networks, the six message handlers, the
        /// lifecycle events and Tick, and apply the patches. If patching BloodFXGibPatches throws,
        /// a warning is logged and the source and spill hooks below are still installed.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            // Always wired, even on a repeated Install.
            BloodFXGibApi.BodyGibbedQuery = IsSlotBodyGibbed;
            BloodFXGibApi.CorpseImpactGibHandler = RequestCorpseImpactGibHost;

            if (_installed)
            {
                return;
            }
            _installed = true;

            // These registrations feed BloodFXGibKindRegistry.RegisteredMask, which the
            // corpse-impact request reads. They also let OnOutcome, Certify and TryBeginOwnerGib
            // find a handler for each kind.
            BloodFXGibKindRegistry.Register(new BloodFXGibFullHandler());
            BloodFXGibPartialNetwork.Install(harmony);
            BloodFXGibImpactNetwork.Install(harmony);
            BloodFXGibKindRegistry.Register(SpillHandler);

            // Version 2 and version 3 claims both end in OnClaim; only the decoder differs.
            BloodFXNet.RegisterHandler("ZENRIRIX.BloodFX.GibClaim.v2", OnClaimV2);
            BloodFXNet.RegisterHandler("ZENRIRIX.BloodFX.GibClaim.v3", OnClaimV3);
            BloodFXNet.RegisterHandler("ZENRIRIX.BloodFX.GibOutcome.v2", OnOutcome);
            BloodFXNet.RegisterHandler("ZENRIRIX.BloodFX.GibSnapshot.v1", OnSnapshot);
            BloodFXNet.RegisterHandler("ZENRIRIX.BloodFX.GibSpill.v1", OnSpill);
            BloodFXNet.RegisterHandler("ZENRIRIX.BloodFX.GibCorpse.v1", OnCorpseDetonation);
            // Lifecycle events: a join starts the catch-up sends, a leave invalidates that owner's
            // claims, and a round clear or session reset wipes state.
            BloodFXNet.ClientReady += OnClientReady;
            BloodFXNet.ClientLeft += OnClientLeft;
            BloodFXNet.RoundCleared += OnRoundCleared;
            BloodFXNet.SessionReset += OnSessionReset;
            BloodFXRuntimeDriver.AddTick(Tick);

            try
            {
                harmony.PatchAll(typeof(BloodFXGibPatches));
            }
            catch (Exception e)
            {
                // Without these patches this player's own deaths keep their body; other players' gib deaths
                // still show.
                BloodFXBootstrap.Log?.LogWarning(LogPrefix + "Gib death patches failed ("
                    + e.GetType().Name + ": " + e.Message + "); this player's own deaths keep their body, "
                    + "other players' gib deaths still show.");
            }

            // These installs come after the patch attempt and outside its try block, so they run
            // even when that attempt failed.
            BloodFXGibSources.Install(harmony);
            BloodFXGibSpillHooks.Install(harmony);
        }

        // Corpse-impact entry point on BloodFXGibApi: a damage source hits an existing corpse. Only the host
        // certifies; the plan decides between a full detonation and a limb tear, or refuses.
        private static bool RequestCorpseImpactGibHost(
            int playerSlot,
            string sourceKey,
            BloodFXGibVec3 impactPoint,
            BloodFXGibVec3 impactNormal,
            BloodFXGibVec3 impactVelocity)
        {
            // Every input is gathered before any decision, even on a client, and
            // BloodFXGibCorpsePlan.Decide makes the accept-or-refuse choice. On a non-host, player
            // and body are null and all host-only flags are false.
            bool isHost = BloodFXNet.IsHost;
            bool gibReady = (BloodFXBootstrap.Enabled?.Value ?? false) && BloodFXAssets.HasGibAssets;
            BloodFXPolicy policy = BloodFXNet.Policy;
            PlayerControllerB player = isHost ? PlayerAt(playerSlot) : null;
            DeadBodyInfo body = player != null && player.isPlayerDead ? player.deadBody : null;
            // A body counts as live only if it exists, is not flagged deactivated and is active in
            // the hierarchy. Tear limbs and yaw are read only from a live body.
            bool bodyLive = body != null && !body.deactivated && body.gameObject.activeInHierarchy;
            GrabbableObject grab = bodyLive ? body.grabBodyObject : null;
            // A body is held if a player or an enemy holds it, or if it is flagged as held on the
            // server. NeutralizeGrabObject sets heldByPlayerOnServer, so a grab object it has
            // already handled reads as held here.
            bool bodyHeld = grab != null
                && (grab.isHeld || grab.isHeldByEnemy || grab.heldByPlayerOnServer
                    || (grab is RagdollGrabbableObject ragdoll && ragdoll.heldByEnemy));
            bool alreadyGibbed = isHost && Ledger.IsBodyGibbed(playerSlot);
            byte registered = BloodFXGibKindRegistry.RegisteredMask;
            BloodFXFeatures features = BloodFXNet.LocalFeatures;
            // A full detonation needs Full in both the host kind mask and the registered mask, the
            // local GibCorpseDetonate feature with no feature gap reported, and no butler waiting
            // to inspect this player's body.
            bool fullAllowed = isHost
                && (policy.Rules.HostKindMask & registered & BloodFXGibKinds.Bit(BloodFXGibKind.Full)) != 0
                && (features & BloodFXFeatures.GibCorpseDetonate) != 0
                && !BloodFXNet.HasFeatureGap(BloodFXFeatures.GibCorpseDetonate)
                && (player == null || !IsButlerWaitingForBody(player));
            // Tearable limbs are only asked for when the body is live and a rule set is present;
            // otherwise no limb can be torn.
            BloodFXGibPartialLimb tearable = bodyLive && policy.HasRules
                ? BloodFXGibImpactNetwork.TearableLimbsOf(playerSlot, body, policy.Rules.PartialLimbs)
                : BloodFXGibPartialLimb.None;
            bool tearAllowed = isHost
                && (policy.Rules.HostKindMask & registered & BloodFXGibKinds.Bit(BloodFXGibKind.Partial)) != 0
                && (features & BloodFXFeatures.GibImpactTear) != 0
                && !BloodFXNet.HasFeatureGap(BloodFXFeatures.GibImpactTear)
                && tearable != BloodFXGibPartialLimb.None;
            // On the host the impact id goes up on every request, accepted or not, so two hits on
            // the same slot seed differently. Clients always use 0.
            uint impactId = isHost ? ++_corpseImpactCounter : 0u;
            uint seed = isHost && policy.HasRules
                ? BloodFXGibRoll.Seed(policy.Epoch, playerSlot, impactId, policy.Rules.RoundSalt)
                : 0u;

            BloodFXGibCorpseContext context = new BloodFXGibCorpseContext(isHost, gibReady, playerSlot, bodyLive,
                bodyHeld, alreadyGibbed, fullAllowed, tearAllowed, tearable,
                bodyLive ? body.transform.eulerAngles.y : 0f, seed);
            BloodFXGibCorpseDecision decision = BloodFXGibCorpsePlan.Decide(in context, in policy, sourceKey,
                in impactPoint, in impactNormal, in impactVelocity);
            // Refusals are traced with the planner's own explanation and the request returns false
            // to the API caller.
            if (!decision.Accepted)
            {
                BloodFXBootstrap.Trace(CorpseTracePrefix
                    + $"Refused RequestCorpseImpactGib(slot {playerSlot}, '{sourceKey}'): "
                    + BloodFXGibCorpsePlan.Explain(decision.Verdict) + ".");
                return false;
            }

            // Piece lifetime is clamped to between 10 and 300 seconds. A configured 5 becomes 10
            // and 600 becomes 300.
            float lifetime = Mathf.Clamp(policy.GibPieceLifetimeSeconds, 10f, 300f);
            // From here on player is dereferenced, so an accepted decision must come with a
            // non-null host-side player.
            int suitId = player.currentSuitID;
            // The normal is normalized once and the rebound velocity is derived from it. Both
            // branches below take these two values rather than the raw inputs.
            BloodFXGibVec3 unitNormal = BloodFXGibCorpsePlan.NormalizeNormal(in impactNormal);
            BloodFXGibVec3 reboundVelocity = BloodFXGibCorpsePlan.ReboundVelocity(in unitNormal, in impactVelocity);
            if (decision.Kind == BloodFXGibKind.Full)
            {
                return ExecuteHostFullDetonation(playerSlot, player, body, decision.CanonicalKey, in impactPoint,
                    in unitNormal, in reboundVelocity, suitId, lifetime);
            }
            return ExecuteHostPartialTear(playerSlot, player, body, decision.TearLimb, in impactPoint,
                in reboundVelocity, suitId, lifetime);
        }

        /// <summary>
        /// Host-only full detonation of an existing corpse. It certifies in the ledger, tells the
        /// impact and partial networks the corpse is gone, stores and broadcasts a detonation
        /// record, shows it locally, and then gives the head/body host an outcome at the floor
        /// below the detonation center. It returns false only when the ledger refuses
        /// certification.
        /// </summary>
        private static bool ExecuteHostFullDetonation(
            int slot,
            PlayerControllerB player,
            DeadBodyInfo body,
            string canonicalKey,
            in BloodFXGibVec3 impactPoint,
            in BloodFXGibVec3 unitNormal,
            in BloodFXGibVec3 reboundVelocity,
            int suitId,
            float lifetime)
        {
            // Certification comes first, so a ledger refusal leaves nothing recorded, sent or
            // shown.
            if (!Ledger.TryCertifyPostDeath(slot, BloodFXGibKind.Full, player.actualClientId, suitId, Now, lifetime,
                    out uint deathId))
            {
                return false;
            }
            BloodFXGibImpactNetwork.OnCorpseConsumed(slot);
            BloodFXGibPartialNetwork.OnCorpseConsumed(slot);

            // Whether the detonation is in the ship is judged at the detonation center against the
            // ship bounds, not from the body's own flags.
            StartOfRound round = StartOfRound.Instance;
            BloodFXGibVec3 centerGib = BloodFXGibCorpsePlan.DetonationCenter(in impactPoint, in unitNormal);
            Vector3 center = ToVector(in centerGib);
            bool inShip = round != null && BloodFXDirector.IsInShip(round.shipBounds, round.elevatorTransform, center);
            float yaw = body.transform.eulerAngles.y;
            // A fresh random seed per detonation. It travels in both the record and the head
            // outcome.
            uint seed = NextSeed();
            // Piece counts fall back to 6 survivors and 14 chunks when the config entries are
            // absent.
            int survivors = BloodFXBootstrap.GibSurvivorPieces?.Value ?? 6;
            int chunks = BloodFXBootstrap.GibChunkPieces?.Value ?? 14;

            BloodFXGibCorpseDetonation record = new BloodFXGibCorpseDetonation(deathId, slot, seed, inShip, false,
                impactPoint, unitNormal, reboundVelocity, yaw, suitId, lifetime, survivors, chunks);
            // The record is stored in world frame before any conversion, so join replays are built
            // from world data and only the live broadcast is made relative to the ship.
            CorpseRecords.Put(in record);
            BloodFXGibCorpseDetonation wire = ToShipFrame(in record);
            wire.Write(CorpseWriter);
            // Only clients with Gib, GibRules and the GibCorpseDetonate feature receive it. A
            // false result is logged as shown on the host only.
            bool sent = BloodFXNet.SendToClients("ZENRIRIX.BloodFX.GibCorpse.v1", CorpseWriter,
                BloodFXCapabilities.Gib | BloodFXCapabilities.GibRules, BloodFXFeatures.GibCorpseDetonate);
            BloodFXBootstrap.Log?.LogInfo(LogPrefix
                + $"Corpse detonation #{deathId}: slot {slot} (source {canonicalKey}, Full) at "
                + BloodFXDirector.Format(center) + " "
                + (sent ? "sent to capable clients." : "shown on host only."));
            // The host sends its own world-frame record through the receiver path, which marks the
            // id seen, spawns the burst and consumes the local corpse.
            ShowCorpseDetonation(in record);

            // The head outcome is placed on the floor hit under the center, or at the center
            // itself when nothing is within reach.
            Vector3 feet = ResolveCorpseHeadFeet(center);
            BloodFXGibOutcome outcome = new BloodFXGibOutcome(deathId, seed, ToGib(feet), yaw, reboundVelocity, suitId,
                inShip, lifetime, (float)Now, survivors, chunks, BloodFXGibKind.Full, canonicalKey);
            // The time spent in the head/body host is measured as the Head stage of the frame-cost
            // counter.
            long frameCost = BloodFXGibFrameCost.Begin();
            BloodFXHeadBodyHost.OnCertifiedDeath(slot, in outcome);
            BloodFXGibFrameCost.End(BloodFXGibFrameCost.Stage.Head, frameCost);
            return true;
        }

        /// <summary>
        /// Host-only limb tear on an existing corpse. It checks that the limb can still be torn,
        /// certifies a Partial in the ledger, then publishes the tear. If publishing fails, the
        /// slot is invalidated, so the ledger does not keep a certificate for something nobody was
        /// shown.
        /// </summary>
        private static bool ExecuteHostPartialTear(
            int slot,
            PlayerControllerB player,
            DeadBodyInfo body,
            BloodFXGibPartialLimb limb,
            in BloodFXGibVec3 impactPoint,
            in BloodFXGibVec3 reboundVelocity,
            int suitId,
            float lifetime)
        {
            if (!BloodFXGibImpactNetwork.CanTearCorpse(slot, body, limb))
            {
                return false;
            }
            if (!Ledger.TryCertifyPostDeath(slot, BloodFXGibKind.Partial, player.actualClientId, suitId, Now, lifetime,
                    out uint deathId))
            {
                return false;
            }
            if (!BloodFXGibImpactNetwork.TryPublishCorpseImpactTear(slot, body, deathId, limb, in impactPoint,
                    in reboundVelocity, suitId, lifetime, out _))
            {
                Ledger.InvalidateSlot(slot);
                return false;
            }
            return true;
        }

        // Owner side: decides before the body is spawned whether this death becomes a gib death.
        internal static bool TryBeginOwnerGib(
            PlayerControllerB player,
            Vector3 bodyVelocity,
            CauseOfDeath cause,
            bool spawnBody,
            int deathAnimation,
            in BloodFXGibPendingSource pending,
            out BloodFXGibClaim claim,
            out IBloodFXGibKindHandler handler,
            out uint rollSeed,
            out BloodFXGibLimbs partialLimbs,
            out BloodFXGibVec3 limbAim,
            out bool crush)
        {
            // Every out value is reset first, so a false return always leaves them empty. Callers
            // should read them only after true.
            claim = default;
            handler = null;
            rollSeed = 0u;
            partialLimbs = BloodFXGibLimbs.None;
            limbAim = default;
            crush = false;
            // Gib deaths need the mod enabled and the gib assets loaded; otherwise the death stays
            // normal.
            if (!(BloodFXBootstrap.Enabled?.Value ?? false) || !BloodFXAssets.HasGibAssets)
            {
                return false;
            }
            ulong slot = player.playerClientId;
            // A playerClientId above 65535 never becomes a claim.
            if (slot > ushort.MaxValue)
            {
                return false;
            }
            int causeId = (int)cause;
            BloodFXPolicy policy = BloodFXNet.Policy;
            // The counter is taken before any decision, so it counts attempts rather than gib
            // deaths.
            uint deathCounter = ++_deathCounter;
            // The seed is built from the policy epoch, slot, counter and round salt instead of the
            // random generator. The epoch and counter also go into the claim.
            uint seed = BloodFXGibRoll.Seed(policy.Epoch, (int)slot, deathCounter, policy.Rules.RoundSalt);
            Transform bodyTransform = player.thisPlayerBody != null ? player.thisPlayerBody : player.transform;
            // The elevator is only looked up when the player is in it, and inShip is true only if
            // it was found.
            Transform elevator = player.isInElevator ? ResolveElevator() : null;
            bool inShip = elevator != null;
            // Policies with velocity rules use the claim form that also carries death flags (body
            // kept, sliced); other policies use the shorter form. Kind stays None and the source
            // key empty until WithDecision fills them in.
            BloodFXGibClaim worldClaim = policy.Rules.HasVelocityRules
                ? new BloodFXGibClaim((int)slot, causeId, policy.Epoch, ToGib(bodyTransform.position),
                    bodyTransform.eulerAngles.y, ToGib(bodyVelocity), player.currentSuitID, inShip,
                    BloodFXGibKind.None, deathCounter, string.Empty, DeathFlagsFor(spawnBody, deathAnimation))
                : new BloodFXGibClaim((int)slot, causeId, policy.Epoch, ToGib(bodyTransform.position),
                    bodyTransform.eulerAngles.y, ToGib(bodyVelocity), player.currentSuitID, inShip,
                    BloodFXGibKind.None, deathCounter, string.Empty);
            // In the ship, the claim is moved into the elevator's frame before its motion is read,
            // so resolution sees ship-relative velocity. The host's kind check in OnClaim reads
            // the same wire frame.
            BloodFXGibClaim frameClaim = inShip ? ToShipFrame(in worldClaim, elevator) : worldClaim;
            BloodFXGibMotion motion = frameClaim.Motion;

            BloodFXGibResolution resolution = BloodFXGibResolver.ResolveOwner(in policy, pending.SourceKey,
                pending.RequestedKind, causeId, spawnBody, in motion, seed, BloodFXGibCauses.SupportedCauseMask);
            // A missing kind is announced once per round through BloodFXGibKindNotice; the death
            // still follows whatever kind the resolver settled on.
            if (resolution.MissingKind != BloodFXGibKind.None && BloodFXGibKindNotice.ShouldLog(resolution.MissingKind))
            {
                BloodFXBootstrap.Log?.LogInfo(LogPrefix + "The " + BloodFXGibKinds.ConfigName(resolution.MissingKind)
                    + " outcome is not in this build; " + resolution.SourceKey
                    + " deaths follow the velocity and cause rules ('Burst Speed', 'Limb Loss Speed', "
                    + "'Deaths That Burst The Body', 'Limb Loss Deaths'). Further ones this round are logged only "
                    + "with Debug Logging.");
            }
            // No kind means a vanilla death. LogVanilla says why, and all outputs stay empty.
            if (resolution.Kind == BloodFXGibKind.None)
            {
                LogVanilla(slot, causeId, in resolution);
                return false;
            }
            // A resolved kind with no registered handler also leaves the death normal, without a
            // log line.
            if (!BloodFXGibKindRegistry.TryGet(resolution.Kind, out IBloodFXGibKindHandler kindHandler))
            {
                return false;
            }
            // Only handlers that need the body gone are blocked by a waiting butler; other kinds
            // go ahead.
            if (kindHandler.RequiresBody && IsButlerWaitingForBody(player))
            {
                BloodFXBootstrap.Log?.LogInfo(LogPrefix
                    + $"Slot {slot} dies with a butler waiting to inspect the body (ButlerEnemyAI:303 needs it); "
                    + "keeping a normal body instead of a gib death.");
                return false;
            }

            BloodFXGibLimbs limbs = BloodFXGibResolver.PartialLimbs(resolution.Kind, resolution.SourceKey, in policy,
                out bool headCrush);
            // A head crush needs a crush variant of this death animation. Without one, the death
            // stays normal instead of showing a ragdoll that still has its head.
            if (headCrush)
            {
                BloodFXGibRagdollIndices indices = BloodFXGibPartialHandler.CurrentIndices;
                if (!BloodFXGibPartialVariants.TryCrushDeathAnimation(deathAnimation, in indices, out _))
                {
                    BloodFXBootstrap.Log?.LogInfo(LogPrefix
                        + $"Slot {slot}'s head crush has no head-gone ragdoll to show (deathAnimation {deathAnimation}); "
                        + "keeping a normal death.");
                    return false;
                }
            }

            // A claim that cannot be encoded for the wire is dropped before any output is set, so
            // the death stays normal.
            BloodFXGibClaim decided = frameClaim.WithDecision(resolution.Kind, resolution.SourceKey);
            if (!decided.IsEncodable)
            {
                return false;
            }
            claim = decided;
            handler = kindHandler;
            rollSeed = seed;
            partialLimbs = limbs;
            // The limb aim comes from the policy rules and the same frame-relative motion that
            // resolution used.
            limbAim = BloodFXGibResolver.PartialLimbAim(in policy.Rules, in motion);
            crush = headCrush;
            return true;
        }

        /// <summary>
        /// Sends the decided claim to the host under the wire name the claim itself reports. A
        /// failed send is only logged; the local death has already gone ahead and is not undone.
        /// </summary>
        internal static void SendOwnerClaim(in BloodFXGibClaim claim)
        {
            BloodFXBootstrap.Log?.LogInfo(LogPrefix
                + $"Gib death: slot {claim.Slot} ({Describe(claim.Cause, claim.SourceKey)}) took the "
                + $"{BloodFXGibKinds.ConfigName(claim.Kind)} outcome; claiming it from the host (policy epoch {claim.Epoch}).");
            claim.Write(ClaimWriter);
            if (!BloodFXNet.SendToServer(claim.WireName, ClaimWriter))
            {
                BloodFXBootstrap.Log?.LogWarning(LogPrefix
                    + $"The gib claim for slot {claim.Slot} could not be sent; the death went ahead, but no outcome will show.");
            }
        }

        /// <summary>
        /// NoHandler deaths whose rule kind BloodFXGibKindNotice still lets through get one info
        /// line. Every other reason, and any later NoHandler repeat, goes to trace with the reason
        /// and rule kind.
        /// </summary>
        private static void LogVanilla(ulong slot, int cause, in BloodFXGibResolution resolution)
        {
            if (resolution.Reason == BloodFXGibResolveReason.NoHandler
                && BloodFXGibKindNotice.ShouldLog(resolution.RuleKind))
            {
                BloodFXBootstrap.Log?.LogInfo(LogPrefix + "The " + BloodFXGibKinds.ConfigName(resolution.RuleKind)
                    + " outcome is not in this build; this " + Describe(cause, resolution.SourceKey)
                    + " death stays vanilla. Further ones this round are logged only with Debug Logging.");
                return;
            }
            BloodFXBootstrap.Trace(TracePrefix
                + $"Slot {slot} ({Describe(cause, resolution.SourceKey)}) dies without a gib: {resolution.Reason}"
                + (resolution.RuleKind != BloodFXGibKind.None
                    ? " (rule " + BloodFXGibKinds.ConfigName(resolution.RuleKind) + ")."
                    : "."));
        }

        /// <summary>
        /// True when any live ButlerEnemyAI is in the body-inspection state and targets this
        /// player. A missing RoundManager or enemy list counts as no butler.
        /// </summary>
        private static bool IsButlerWaitingForBody(PlayerControllerB player)
        {
            RoundManager round = RoundManager.Instance;
            if (round == null || round.SpawnedEnemies == null)
            {
                return false;
            }
            List<EnemyAI> enemies = round.SpawnedEnemies;
            for (int i = 0; i < enemies.Count; i++)
            {
                ButlerEnemyAI butler = enemies[i] as ButlerEnemyAI;
                if (butler != null && !butler.isEnemyDead
                    && butler.currentBehaviourStateIndex == ButlerMurderState
                    && butler.targetPlayer == player)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Backs BloodFXGibApi.BodyGibbedQuery. It is always false on a client; on the host it is
        /// true only for a dead player whose slot the ledger marks as gibbed.
        /// </summary>
        private static bool IsSlotBodyGibbed(int slot)
        {
            if (!BloodFXNet.IsHost)
            {
                return false;
            }
            PlayerControllerB player = PlayerAt(slot);
            return player != null && player.isPlayerDead && Ledger.IsBodyGibbed(slot);
        }

        /// <summary>
        /// Records each death the host sees, with its cause, owner, time, place and whether the
        /// body was kept. If a claim for that slot was held waiting for this death, it is resolved
        /// now with a fresh check and reported like a live claim.
        /// </summary>
        internal static void OnHostObservedDeath(int slot, int causeOfDeath, bool bodyKept)
        {
            PlayerControllerB player = PlayerAt(slot);
            if (player == null)
            {
                return;
            }
            BloodFXGibVec3 place = ToGib(player.placeOfDeath);
            Ledger.RecordDeath(slot, causeOfDeath, player.actualClientId, Now, in place, bodyKept);
            if (!bodyKept)
            {
                BloodFXBootstrap.Trace(TracePrefix
                    + $"Host observed slot {slot} die without a body ({CauseName(causeOfDeath)}).");
            }
            if (!Ledger.TryGetHeldSender(slot, out ulong heldSender))
            {
                return;
            }
            // The held claim's source key is read before ResolveHeld so the report can still name
            // it.
            string heldSourceKey = Ledger.HeldSourceKey(slot);
            BloodFXGibClaimCheck check = CheckFor(heldSender, slot, player);
            BloodFXGibClaimResult result = Ledger.ResolveHeld(slot, in check);
            Report(in result, heldSender, slot, causeOfDeath, heldSourceKey);
        }

        /// <summary>
        /// Clears every per-slot trace of a gib for the slot: ledger, impact network, corpse
        /// records and queued corpse handoffs. A new occupant therefore never inherits the previous
        /// player's state; OnSlotReassigned does the same three steps.
        /// </summary>
        internal static void OnSlotDisconnected(int slot)
        {
            Ledger.InvalidateSlot(slot);
            BloodFXGibImpactNetwork.OnSlotGone(slot);
            OnCorpseSlotGone(slot);
        }

        internal static void OnSlotReassigned(int slot)
        {
            Ledger.InvalidateSlot(slot);
            BloodFXGibImpactNetwork.OnSlotGone(slot);
            OnCorpseSlotGone(slot);
        }

        /// <summary>
        /// Impact deaths get their ids from the same ledger that certifies claims.
        /// </summary>
        internal static uint IssueImpactDeathId()
        {
            return Ledger.IssueDeathId();
        }

        private static void OnClaimV2(ulong sender, ref BloodFXWireReader reader)
        {
            OnClaim(sender, ref reader, false);
        }

        private static void OnClaimV3(ulong sender, ref BloodFXWireReader reader)
        {
            OnClaim(sender, ref reader, true);
        }

        /// <summary>
        /// Host-only. The checks run in order: decode, then the slot exists, then the epoch is one
        /// the host issued. Next, the kind the host's resolver expects for that epoch, the victim's
        /// kind mask and its features must equal the claimed kind. Only then does the ledger rule.
        /// Each early refusal is logged through LogRefusal, once per verdict at info level.
        /// </summary>
        private static void OnClaim(ulong sender, ref BloodFXWireReader reader, bool v3)
        {
            if (!BloodFXNet.IsHost)
            {
                return;
            }
            BloodFXGibClaim wire;
            bool read = v3
                ? BloodFXGibClaim.TryReadV3(ref reader, out wire)
                : BloodFXGibClaim.TryRead(ref reader, out wire);
            if (!read)
            {
                WarnDropOnce(ref _claimDropWarned, $"Dropped a malformed gib claim from client {sender}.");
                return;
            }
            PlayerControllerB player = PlayerAt(wire.Slot);
            if (player == null)
            {
                BloodFXBootstrap.Trace(TracePrefix
                    + $"Dropped a claim for unknown slot {wire.Slot} from client {sender}.");
                return;
            }
            if (!BloodFXNet.TryGetIssuedPolicy(wire.Epoch, out BloodFXPolicy policy))
            {
                LogRefusal(BloodFXGibClaimVerdict.UnknownEpoch,
                    $"Refused a gib claim for slot {wire.Slot} ({Describe(wire.Cause, wire.SourceKey)}) from client {sender}: "
                    + $"{Explain(BloodFXGibClaimVerdict.UnknownEpoch)} (epoch {wire.Epoch}).");
                return;
            }
            BloodFXGibKind expected = BloodFXGibResolver.ExpectedKind(in policy, in wire,
                BloodFXGibCauses.SupportedCauseMask, BloodFXNet.VictimKindMask(sender),
                BloodFXNet.VictimFeatures(sender), out uint rollSeed);
            if (expected != wire.Kind)
            {
                LogRefusal(BloodFXGibClaimVerdict.KindMismatch,
                    $"Refused a gib claim for slot {wire.Slot} ({Describe(wire.Cause, wire.SourceKey)}) from client {sender}: "
                    + Explain(BloodFXGibClaimVerdict.KindMismatch) + " (claimed " + BloodFXGibKinds.ConfigName(wire.Kind)
                    + ", expected " + BloodFXGibKinds.ConfigName(expected) + ").");
                return;
            }

            // The ledger works in world frame, so ship-relative claims are converted first. The
            // kind check above was done in the wire frame, which is the frame the owner resolved
            // in.
            BloodFXGibClaim world = ToWorldFrame(in wire);
            BloodFXGibClaimCheck check = CheckFor(sender, wire.Slot, player);
            BloodFXGibClaimResult result = Ledger.Submit(sender, in world, in check);
            // For Accepted and Held claims of the Partial, Split or Tear kinds, the limbs, roll
            // seed, aim and crush flag are stashed now, while this epoch's policy is at hand. A
            // held claim may only be certified later from OnHostObservedDeath.
            if (result.Verdict == BloodFXGibClaimVerdict.Accepted || result.Verdict == BloodFXGibClaimVerdict.Held)
            {
                if (wire.Kind == BloodFXGibKind.Partial || wire.Kind == BloodFXGibKind.Split
                    || wire.Kind == BloodFXGibKind.Tear)
                {
                    BloodFXGibLimbs limbs = BloodFXGibResolver.PartialLimbs(wire.Kind, wire.SourceKey, in policy,
                        out bool headCrush);
                    BloodFXGibMotion motion = wire.Motion;
                    BloodFXGibVec3 aim = BloodFXGibResolver.PartialLimbAim(in policy.Rules, in motion);
                    BloodFXGibPartialClaimStash.Note(wire.Slot, wire.Kind, rollSeed, limbs, in aim, headCrush);
                }
            }
            Report(in result, sender, wire.Slot, wire.Cause, wire.SourceKey);
        }

        /// <summary>
        /// Builds the host's view at check time: whether the sender owns the slot, whether the
        /// player is dead, the current time, a fresh seed, the current epoch, the clamped lifetime
        /// and the piece counts (default 6 and 14).
        /// </summary>
        private static BloodFXGibClaimCheck CheckFor(ulong sender, int slot, PlayerControllerB player)
        {
            BloodFXPolicy policy = BloodFXNet.Policy;
            float lifetime = Mathf.Clamp(policy.GibPieceLifetimeSeconds, 10f, 300f);
            return new BloodFXGibClaimCheck(BloodFXNet.SenderOwnsSlot(sender, slot), player.isPlayerDead, Now,
                NextSeed(), policy.Epoch, lifetime, BloodFXBootstrap.GibSurvivorPieces?.Value ?? 6,
                BloodFXBootstrap.GibChunkPieces?.Value ?? 14);
        }

        /// <summary>
        /// Accepted claims are logged and certified, Held claims are traced, and every other
        /// verdict goes through LogRefusal with its explanation.
        /// </summary>
        private static void Report(in BloodFXGibClaimResult result, ulong sender, int slot, int cause, string sourceKey)
        {
            switch (result.Verdict)
            {
            case BloodFXGibClaimVerdict.Accepted:
                BloodFXBootstrap.Log?.LogInfo(LogPrefix
                    + $"Gib death #{result.Outcome.DeathId}: slot {slot} ({Describe(cause, result.Outcome.SourceKey)}, "
                    + $"{BloodFXGibKinds.ConfigName(result.Outcome.Kind)}) from client {sender} accepted"
                    + (result.StaleEpoch
                        ? "; it was decided under an older policy epoch and is honoured, because the death already "
                          + "went ahead on every machine."
                        : "."));
                Certify(in result.Outcome, slot);
                return;
            case BloodFXGibClaimVerdict.Held:
                BloodFXBootstrap.Trace(TracePrefix
                    + $"Claim for slot {slot} from client {sender} waits up to {2d:0.#}s for its death.");
                return;
            default:
                LogRefusal(result.Verdict,
                    $"Refused a gib claim for slot {slot} ({Describe(cause, sourceKey)}) from client {sender}: "
                    + $"{Explain(result.Verdict)}.");
                return;
            }
        }

        /// <summary>
        /// Hands a certified outcome to its kind handler on the host. If the kind has no handler,
        /// only a warning is logged and nothing is shown.
        /// </summary>
        private static void Certify(in BloodFXGibOutcome outcome, int slot)
        {
            if (BloodFXGibKindRegistry.TryGet(outcome.Kind, out IBloodFXGibKindHandler handler))
            {
                handler.OnHostCertified(slot, in outcome);
                return;
            }
            BloodFXBootstrap.Log?.LogWarning(LogPrefix
                + $"Gib death #{outcome.DeathId} was certified as {BloodFXGibKinds.ConfigName(outcome.Kind)}, which this "
                + "build has no handler for; nothing is shown.");
        }

        /// <summary>
        /// Marks the id as seen first, so an echoed copy is ignored on this machine. It then sends
        /// a ship-relative copy to clients with both Gib and GibRules.
        /// </summary>
        internal static void BroadcastOutcome(in BloodFXGibOutcome outcome)
        {
            Seen.TryAdd(outcome.DeathId);
            ToShipFrame(in outcome).Write(OutcomeWriter);
            BloodFXNet.SendToClients("ZENRIRIX.BloodFX.GibOutcome.v2", OutcomeWriter,
                BloodFXCapabilities.Gib | BloodFXCapabilities.GibRules);
        }

        /// <summary>
        /// Host-only catch-up for a joining client with the Gib capability. Corpse detonation
        /// replays go first, then a snapshot of gib deaths still in progress, filtered by the
        /// client's kind mask. A client reporting no kinds is treated as supporting Full only.
        /// </summary>
        private static void OnClientReady(ulong clientId, BloodFXCapabilities capabilities)
        {
            if ((capabilities & BloodFXCapabilities.Gib) == 0 || !BloodFXNet.IsHost)
            {
                return;
            }
            SendCorpseReplaysTo(clientId, capabilities);
            byte kindMask = BloodFXKindCapabilities.KindMaskOf(capabilities);
            if (kindMask == 0)
            {
                kindMask = BloodFXGibKinds.Bit(BloodFXGibKind.Full);
            }
            // The buffer is cleared, filled with live deaths, given current piece poses and
            // stripped of entries with nothing to place. An empty result sends nothing.
            OutgoingSnapshot.Clear();
            Ledger.CollectLive(Now, OutgoingSnapshot, kindMask);
            BloodFXGibPieces.CapturePoses(OutgoingSnapshot);
            OutgoingSnapshot.RemoveEmpty();
            if (OutgoingSnapshot.Count == 0)
            {
                return;
            }
            OutgoingSnapshot.Write(SnapshotWriter);
            if (BloodFXNet.SendToClient(clientId, "ZENRIRIX.BloodFX.GibSnapshot.v1", SnapshotWriter))
            {
                BloodFXBootstrap.Trace(TracePrefix
                    + $"Sent client {clientId} {OutgoingSnapshot.Count} gib death(s) in progress ({SnapshotWriter.Length} bytes).");
            }
        }

        /// <summary>
        /// Claims from a client that left are dropped from the ledger.
        /// </summary>
        private static void OnClientLeft(ulong clientId)
        {
            Ledger.InvalidateOwner(clientId);
        }

        /// <summary>
        /// Client-side: decode, drop repeats by death id, find the kind handler, convert to world
        /// frame and show.
        /// </summary>
        private static void OnOutcome(ulong sender, ref BloodFXWireReader reader)
        {
            if (!BloodFXGibOutcome.TryRead(ref reader, out BloodFXGibOutcome wire))
            {
                WarnDropOnce(ref _outcomeDropWarned, "Dropped a malformed gib outcome from the host.");
                return;
            }
            if (!Seen.TryAdd(wire.DeathId))
            {
                BloodFXBootstrap.Trace(TracePrefix + $"Gib death #{wire.DeathId} already shown; duplicate ignored.");
                return;
            }
            if (!BloodFXGibKindRegistry.TryGet(wire.Kind, out IBloodFXGibKindHandler handler))
            {
                WarnDropOnce(ref _outcomeKindWarned,
                    $"Dropped gib death #{wire.DeathId}: its {BloodFXGibKinds.ConfigName(wire.Kind)} outcome is not in this build.");
                return;
            }
            BloodFXGibOutcome world = ToWorldFrame(in wire);
            handler.ShowOutcome(in world);
        }

        /// <summary>
        /// Spawns resting pieces only for deaths not already seen, and the trace counts only those.
        /// For example, a three-entry snapshot where one id already came as an outcome places
        /// pieces for two deaths.
        /// </summary>
        private static void OnSnapshot(ulong sender, ref BloodFXWireReader reader)
        {
            if (!IncomingSnapshot.TryRead(ref reader))
            {
                WarnDropOnce(ref _snapshotDropWarned, "Dropped a malformed gib snapshot from the host.");
                return;
            }
            int deaths = 0;
            int pieces = 0;
            for (int i = 0; i < IncomingSnapshot.Count; i++)
            {
                BloodFXGibSnapshot.Entry entry = IncomingSnapshot[i];
                if (Seen.TryAdd(entry.DeathId))
                {
                    deaths++;
                    pieces += BloodFXGibPieces.SpawnAtRest(entry);
                }
            }
            BloodFXBootstrap.Trace(TracePrefix
                + $"Join snapshot: {deaths} gib death(s) in progress, {pieces} piece(s) placed.");
        }

        /// <summary>
        /// Round end: every piece goes back and all per-round state is cleared, including the
        /// ledger, seen ids, pending sources, notices, spills, the partial stash and corpse state.
        /// </summary>
        private static void OnRoundCleared()
        {
            BloodFXGibPieces.ReturnAll();
            Ledger.Clear();
            Seen.Clear();
            BloodFXGibPending.Clear();
            BloodFXGibKindNotice.Reset();
            SpillHandler.Clear();
            BloodFXGibSpillHooks.Clear();
            BloodFXGibPartialClaimStash.Clear();
            ClearCorpseDetonations();
        }

        /// <summary>
        /// A session reset clears pending sources, spill state, the partial stash and corpse state,
        /// and restarts the owner death counter. The ledger, Seen and the pieces are left untouched
        /// here.
        /// </summary>
        private static void OnSessionReset()
        {
            BloodFXGibPending.Clear();
            _deathCounter = 0u;
            SpillHandler.Clear();
            BloodFXGibSpillHooks.Clear();
            BloodFXGibPartialClaimStash.Clear();
            ClearCorpseDetonations();
        }

        /// <summary>
        /// Runs every frame on every machine for pieces and corpse work. The spill tick runs only
        /// on the host when spills are pending, and ledger work only on the host when the ledger
        /// reports slot work.
        /// </summary>
        private static void Tick()
        {
            BloodFXGibPieces.Tick();
            TickCorpseDetonations();
            if (SpillHandler.PendingCount > 0 && BloodFXNet.IsHost)
            {
                SpillHandler.Tick(Now);
            }
            if (!Ledger.HasSlotWork || !BloodFXNet.IsHost)
            {
                return;
            }
            double now = Now;
            ExpiredHolds.Clear();
            // Each held claim whose death never arrived in time gets one info line, and no pieces
            // are shown for it.
            if (Ledger.ExpireHeld(now, ExpiredHolds) > 0)
            {
                for (int i = 0; i < ExpiredHolds.Count; i++)
                {
                    BloodFXBootstrap.Log?.LogInfo(LogPrefix
                        + $"A gib claim for slot {ExpiredHolds[i]} saw no matching death on the host within "
                        + $"{2d:0.#}s; no pieces shown.");
                }
            }
            // Death records that have aged out are dropped before the alive check below.
            Ledger.ExpireRecords(now);

            StartOfRound round = StartOfRound.Instance;
            if (round == null || round.allPlayerScripts == null)
            {
                return;
            }
            PlayerControllerB[] players = round.allPlayerScripts;
            // Only slots that are both in allPlayerScripts and within the ledger's capacity are
            // checked.
            int count = Math.Min(players.Length, Ledger.SlotCapacity);
            for (int slot = 0; slot < count; slot++)
            {
                PlayerControllerB player = players[slot];
                // A slot with a record whose player is alive again has respawned, so its record is
                // dropped. The trace is skipped when that record was an unclaimed death that kept
                // its body.
                if (Ledger.HasRecord(slot) && player != null && !player.isPlayerDead)
                {
                    bool unclaimedKeptBody = Ledger.HasUnclaimedKeptBodyRecord(slot);
                    Ledger.InvalidateSlot(slot);
                    if (!unclaimedKeptBody)
                    {
                        BloodFXBootstrap.Trace(TracePrefix + $"Slot {slot} is alive again; its gib record is void.");
                    }
                }
            }
        }

        /// <summary>
        /// Owner-side: converts position, yaw and velocity into the elevator frame and always marks
        /// the claim InShip. The caller passes in the elevator it already resolved.
        /// </summary>
        private static BloodFXGibClaim ToShipFrame(in BloodFXGibClaim world, Transform elevator)
        {
            WorldToShip(elevator, in world.Position, world.Yaw, in world.Velocity,
                        out BloodFXGibVec3 localPosition, out float localYaw, out BloodFXGibVec3 localVelocity);
            return world.WithPose(localPosition, localYaw, localVelocity, inShip: true);
        }

        /// <summary>
        /// Host-side inverse for claims. If the elevator is missing, the ship-relative values are
        /// kept unchanged and InShip is cleared.
        /// </summary>
        private static BloodFXGibClaim ToWorldFrame(in BloodFXGibClaim wire)
        {
            if (!wire.InShip)
            {
                return wire;
            }
            Transform elevator = ResolveElevator();
            if (elevator == null)
            {
                return wire.WithPose(wire.Position, wire.Yaw, wire.Velocity, inShip: false);
            }
            ShipToWorld(elevator, in wire.Position, wire.Yaw, in wire.Velocity,
                        out BloodFXGibVec3 worldPosition, out float worldYaw, out BloodFXGibVec3 worldVelocity);
            return wire.WithPose(worldPosition, worldYaw, worldVelocity, inShip: true);
        }

        /// <summary>
        /// The outgoing conversion for outcomes; outcomes not flagged InShip pass through
        /// unchanged.
        /// </summary>
        private static BloodFXGibOutcome ToShipFrame(in BloodFXGibOutcome world)
        {
            if (!world.InShip)
            {
                return world;
            }
            Transform elevator = ResolveElevator();
            if (elevator == null)
            {
                // Can't go ship-relative without the elevator; degrade to a plain world frame so the receiver
                // places the effect at the right spot.
                return world.WithPose(world.Position, world.Yaw, world.Velocity, inShip: false);
            }
            WorldToShip(elevator, in world.Position, world.Yaw, in world.Velocity,
                        out BloodFXGibVec3 localPosition, out float localYaw, out BloodFXGibVec3 localVelocity);
            return world.WithPose(localPosition, localYaw, localVelocity, inShip: true);
        }

        /// <summary>
        /// Receiver-side inverse for outcomes, the counterpart of the conversion above.
        /// </summary>
        private static BloodFXGibOutcome ToWorldFrame(in BloodFXGibOutcome wire)
        {
            if (!wire.InShip)
            {
                return wire;
            }
            Transform elevator = ResolveElevator();
            if (elevator == null)
            {
                // No elevator to offset by; leave the wire pose untouched. InShip stays false so the director
                // doesn't second-offset.
                return wire.WithPose(wire.Position, wire.Yaw, wire.Velocity, inShip: false);
            }
            ShipToWorld(elevator, in wire.Position, wire.Yaw, in wire.Velocity,
                        out BloodFXGibVec3 worldPosition, out float worldYaw, out BloodFXGibVec3 worldVelocity);
            return wire.WithPose(worldPosition, worldYaw, worldVelocity, inShip: true);
        }

        /// <summary>
        /// Position goes through the elevator's full inverse transform. Velocity goes through the
        /// direction-only inverse, with no translation. Yaw subtracts the elevator's yaw and is not
        /// wrapped: yaw 90 with elevator yaw 30 gives 60, and yaw 10 gives -20.
        /// </summary>
        private static void WorldToShip(
            Transform elevator,
            in BloodFXGibVec3 position,
            float yaw,
            in BloodFXGibVec3 velocity,
            out BloodFXGibVec3 localPosition,
            out float localYaw,
            out BloodFXGibVec3 localVelocity)
        {
            localPosition = ToGib(elevator.InverseTransformPoint(ToVector(position)));
            localYaw = yaw - elevator.eulerAngles.y;
            localVelocity = ToGib(elevator.InverseTransformDirection(ToVector(velocity)));
        }

        /// <summary>
        /// Exact counterpart of WorldToShip: 60 plus an elevator yaw of 30 gives back 90. If the
        /// elevator moved or turned in between, the result follows its current pose.
        /// </summary>
        private static void ShipToWorld(
            Transform elevator,
            in BloodFXGibVec3 localPosition,
            float localYaw,
            in BloodFXGibVec3 localVelocity,
            out BloodFXGibVec3 position,
            out float yaw,
            out BloodFXGibVec3 velocity)
        {
            position = ToGib(elevator.TransformPoint(ToVector(localPosition)));
            yaw = localYaw + elevator.eulerAngles.y;
            velocity = ToGib(elevator.TransformDirection(ToVector(localVelocity)));
        }

        /// <summary>
        /// Returns null when StartOfRound or its player array is missing or the slot is out of
        /// range. Otherwise it returns the array entry, which can itself be null.
        /// </summary>
        private static PlayerControllerB PlayerAt(int slot)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null || round.allPlayerScripts == null || slot < 0 || slot >= round.allPlayerScripts.Length)
            {
                return null;
            }
            return round.allPlayerScripts[slot];
        }

        /// <summary>
        /// Null when StartOfRound is missing; callers then fall back to world frame or treat the
        /// player as outside the ship.
        /// </summary>
        private static Transform ResolveElevator()
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null)
            {
                return null;
            }
            return round.elevatorTransform;
        }

        /// <summary>
        /// No body gives no flags. A kept body gets BodyKept, plus Sliced only when the current
        /// ragdoll indices define a sliced animation (non-negative) and this death used it. For
        /// example, Sliced 4 with deathAnimation 4 gives BodyKept|Sliced, while deathAnimation 1
        /// gives BodyKept alone.
        /// </summary>
        private static BloodFXGibDeathFlags DeathFlagsFor(bool spawnBody, int deathAnimation)
        {
            if (!spawnBody)
            {
                return BloodFXGibDeathFlags.None;
            }
            BloodFXGibRagdollIndices indices = BloodFXGibPartialHandler.CurrentIndices;
            if (indices.Sliced < 0 || deathAnimation != indices.Sliced)
            {
                return BloodFXGibDeathFlags.BodyKept;
            }
            return BloodFXGibDeathFlags.BodyKept | BloodFXGibDeathFlags.Sliced;
        }

        /// <summary>
        /// Random.Next never sets the top bit. Shifting the first draw left by one lets that bit be
        /// set, and XOR with the second draw fills the low bit. For example, draws 5 and 3 give 10
        /// ^ 3 = 9.
        /// </summary>
        private static uint NextSeed()
        {
            return (uint)((Seeds.Next() << 1) ^ Seeds.Next());
        }

        /// <summary>
        /// Numbers outside CauseOfDeath print as plain digits instead of a name.
        /// </summary>
        private static string CauseName(int cause)
        {
            if (!Enum.IsDefined(typeof(CauseOfDeath), cause))
            {
                return cause.ToString();
            }
            return ((CauseOfDeath)cause).ToString();
        }

        /// <summary>
        /// Adds the source key to the cause name only when one is set.
        /// </summary>
        private static string Describe(int cause, string sourceKey)
        {
            if (!string.IsNullOrEmpty(sourceKey))
            {
                return CauseName(cause) + ", source " + sourceKey;
            }
            return CauseName(cause);
        }

        /// <summary>
        /// Maps each refusal verdict to the phrase used in log lines; any other verdict gets the
        /// default phrase.
        /// </summary>
        private static string Explain(BloodFXGibClaimVerdict verdict)
        {
            switch (verdict)
            {
            case BloodFXGibClaimVerdict.NotSlotOwner:
                return "that client does not control the slot, or did not when it died";
            case BloodFXGibClaimVerdict.AlreadyClaimed:
                return "that death already has its pieces";
            case BloodFXGibClaimVerdict.HoldOccupied:
                return "another claim for the slot is already waiting for its death";
            case BloodFXGibClaimVerdict.HoldExpired:
                return $"it waited more than {2d:0.#}s for its death";
            case BloodFXGibClaimVerdict.WindowExpired:
                return $"the death is more than {10d:0.#}s old";
            case BloodFXGibClaimVerdict.SlotAlive:
                return "the slot is alive again";
            case BloodFXGibClaimVerdict.CauseMismatch:
                return "the host saw that slot die of another cause";
            case BloodFXGibClaimVerdict.UnknownEpoch:
                return $"its policy epoch is not one of the host's last {16} policies";
            case BloodFXGibClaimVerdict.KindMismatch:
                return "under that epoch's rules the host gives that death another outcome";
            case BloodFXGibClaimVerdict.BodyMismatch:
                return "the host saw that death keep its body where that outcome needs it gone, or the other way round";
            default:
                return "nothing was waiting for it";
            }
        }

        /// <summary>
        /// The first refusal of each verdict is logged at info level with a note that repeats are
        /// debug-only. Repeats, and verdicts whose value falls outside the array, go to trace.
        /// </summary>
        private static void LogRefusal(BloodFXGibClaimVerdict verdict, string message)
        {
            int index = (int)verdict;
            if (index >= 0 && index < RefusalLogged.Length && !RefusalLogged[index])
            {
                RefusalLogged[index] = true;
                BloodFXBootstrap.Log?.LogInfo(LogPrefix + message
                    + " Further refusals of this kind are logged only with Debug Logging.");
                return;
            }
            BloodFXBootstrap.Trace(TracePrefix + message);
        }

        /// <summary>
        /// Logs the first drop of a kind as a warning and sets its flag; later drops of that kind
        /// are traced.
        /// </summary>
        private static void WarnDropOnce(ref bool warned, string message)
        {
            if (warned)
            {
                BloodFXBootstrap.Trace(TracePrefix + message);
                return;
            }
            warned = true;
            BloodFXBootstrap.Log?.LogWarning(LogPrefix + message + " Further drops are logged only with Debug Logging.");
        }

        /// <summary>
        /// Plain component copies between Unity vectors and the wire vector type, used by every
        /// frame conversion.
        /// </summary>
        private static BloodFXGibVec3 ToGib(Vector3 value)
        {
            return new BloodFXGibVec3(value.x, value.y, value.z);
        }

        private static Vector3 ToVector(in BloodFXGibVec3 value)
        {
            return new Vector3(value.X, value.Y, value.Z);
        }

        // Remote "your body burst" spill handling (host decides, everyone shows). PublishSpill converts the
        // fallback position to the ship frame; OnSpill converts back.
        private static void OnSpill(ulong sender, ref BloodFXWireReader reader)
        {
            // Client-side: decode, drop repeats by death id, convert the fallback point back to
            // world frame, then show.
            if (!BloodFXGibSpill.TryRead(ref reader, out BloodFXGibSpill wire))
            {
                WarnDropOnce(ref _spillDropWarned, "Dropped a malformed gib spill from the host.");
                return;
            }
            if (!Seen.TryAdd(wire.DeathId))
            {
                BloodFXBootstrap.Trace(TracePrefix + $"Spill death #{wire.DeathId} already shown; duplicate ignored.");
                return;
            }
            BloodFXGibSpill world = ToWorldFrame(in wire);
            ShowSpill(in world);
        }

        /// <summary>
        /// Host-side publish from the spill handler. It dedupes by death id, sends a ship-relative
        /// copy to clients with Gib, GibRules and the Spill kind capability, and shows the
        /// world-frame spill locally.
        /// </summary>
        private static void PublishSpill(in BloodFXGibSpill spill)
        {
            if (!Seen.TryAdd(spill.DeathId))
            {
                BloodFXBootstrap.Trace(TracePrefix + $"Spill death #{spill.DeathId} already shown; not published again.");
                return;
            }
            BloodFXGibSpill wire = ToShipFrame(in spill);
            wire.Write(SpillWriter);
            BloodFXCapabilities need = BloodFXCapabilities.Gib | BloodFXCapabilities.GibRules
                | BloodFXKindCapabilities.ForKindMask(BloodFXGibKinds.Bit(BloodFXGibKind.Spill));
            BloodFXNet.SendToClients("ZENRIRIX.BloodFX.GibSpill.v1", SpillWriter, need);
            ShowSpill(in spill);
        }

        /// <summary>
        /// Resolves the anchor to a world point on this machine. BloodFXGibSpillLayout.Origin then
        /// picks between that point and the fallback place of death, and usedAnchor records which
        /// one it chose for the log.
        /// </summary>
        private static void ShowSpill(in BloodFXGibSpill world)
        {
            bool anchorFound = TryGetSpillAnchorWorld(world.AnchorId, in world.AnchorOffset, out BloodFXGibVec3 anchorWorld);
            BloodFXGibVec3 origin = BloodFXGibSpillLayout.Origin(
                anchorFound, in anchorWorld, in world.Fallback, out bool usedAnchor);
            Vector3 originPoint = ToVector(origin);
            int spawned = BloodFXGibPieces.SpawnSpill(in world, originPoint);
            BloodFXBootstrap.Log?.LogInfo(LogPrefix
                + $"Spill death #{world.DeathId} ({world.Style}): {spawned}/{world.ChunkCount} chunk(s) from "
                + DescribeSpillOrigin(in world, anchorFound, in anchorWorld, usedAnchor)
                + " at " + BloodFXDirector.Format(originPoint) + ".");
        }
        /// <summary>
        /// Explains the chosen origin: the anchor was used, there was no anchor (id 0), the anchor
        /// is not spawned here, or the anchor was found but not chosen, with its distance from the
        /// fallback.
        /// </summary>
        private static string DescribeSpillOrigin(in BloodFXGibSpill world, bool anchorFound, in BloodFXGibVec3 anchorWorld, bool usedAnchor)
        {
            if (usedAnchor)
            {
                return $"anchor {world.AnchorId}";
            }
            if (world.AnchorId == 0)
            {
                return "the place of death (no anchor)";
            }
            if (!anchorFound)
            {
                return $"the place of death (anchor {world.AnchorId} is not spawned here)";
            }
            return $"the place of death (anchor {world.AnchorId} is "
                + $"{BloodFXGibVec3.Distance(anchorWorld, world.Fallback):0.#} m away)";
        }

        /// <summary>
        /// Id 0 means no anchor. Otherwise the spawned NetworkObject's transform turns the local
        /// offset into a world point, so the spill follows where the anchor is on this machine now.
        /// </summary>
        private static bool TryGetSpillAnchorWorld(ulong anchorId, in BloodFXGibVec3 offset, out BloodFXGibVec3 world)
        {
            world = default;
            if (anchorId == 0)
            {
                return false;
            }
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || manager.SpawnManager == null
                || !manager.SpawnManager.SpawnedObjects.TryGetValue(anchorId, out NetworkObject anchorObj)
                || anchorObj == null)
            {
                return false;
            }
            world = ToGib(anchorObj.transform.TransformPoint(ToVector(offset)));
            return true;
        }

        /// <summary>
        /// Finds the nearest live, spawned CadaverBloomAI whose burstPlayer is this slot's player
        /// and which lies within 6 units of the death place (squared distance at most 36). For
        /// example, blooms at 4 and 7 units give 16 and 49, so only the first qualifies. The offset
        /// is one unit up in the bloom's local space.
        /// </summary>
        private static bool TryGetBloomAnchor(int slot, in BloodFXGibVec3 deathPlace, out BloodFXGibSpillAnchor anchor)
        {
            anchor = default;
            PlayerControllerB player = PlayerAt(slot);
            RoundManager round = RoundManager.Instance;
            if (player == null || round == null || round.SpawnedEnemies == null)
            {
                return false;
            }
            List<EnemyAI> enemies = round.SpawnedEnemies;
            Vector3 place = ToVector(deathPlace);
            ulong bestId = 0;
            float bestSqr = float.MaxValue;
            for (int i = 0; i < enemies.Count; i++)
            {
                CadaverBloomAI bloom = enemies[i] as CadaverBloomAI;
                if (bloom == null || bloom.isEnemyDead || bloom.burstPlayer != player)
                {
                    continue;
                }
                NetworkObject obj = bloom.NetworkObject;
                if (obj == null || !obj.IsSpawned)
                {
                    continue;
                }
                float sqr = (bloom.transform.position - place).sqrMagnitude;
                // Because of the >= test, a tie keeps the bloom found earlier in the enemy list.
                if (sqr > 36f || sqr >= bestSqr)
                {
                    continue;
                }
                bestSqr = sqr;
                bestId = obj.NetworkObjectId;
            }
            // A best id of 0 stands for none found, matching how id 0 means no anchor in
            // TryGetSpillAnchorWorld.
            if (bestId == 0)
            {
                return false;
            }
            anchor = new BloodFXGibSpillAnchor(bestId, new BloodFXGibVec3(0f, BloomAnchorHeight, 0f), default);
            return true;
        }

        // Sundew's spill anchor: the nearest emerged SandWormAI. The offset is the death place raised by
        // WormMouthHeight, in the worm's local space.
        private static bool TryGetWormAnchor(in BloodFXGibVec3 deathPlace, out BloodFXGibSpillAnchor anchor)
        {
            anchor = default;
            RoundManager round = RoundManager.Instance;
            if (round == null || round.SpawnedEnemies == null)
            {
                return false;
            }
            List<EnemyAI> enemies = round.SpawnedEnemies;
            Vector3 place = ToVector(deathPlace);
            NetworkObject bestObj = null;
            float bestSqr = float.MaxValue;
            for (int i = 0; i < enemies.Count; i++)
            {
                SandWormAI worm = enemies[i] as SandWormAI;
                if (worm == null || worm.isEnemyDead || !worm.emerged)
                {
                    continue;
                }
                NetworkObject obj = worm.NetworkObject;
                if (obj == null || !obj.IsSpawned)
                {
                    continue;
                }
                float sqr = (worm.transform.position - place).sqrMagnitude;
                // Unlike the bloom search there is no distance limit: the nearest emerged worm is
                // chosen wherever it is.
                if (sqr >= bestSqr)
                {
                    continue;
                }
                bestSqr = sqr;
                bestObj = obj;
            }
            if (bestObj == null)
            {
                return false;
            }
            // The raised death place is stored in the worm's local space, so
            // TryGetSpillAnchorWorld's TransformPoint returns the same spot relative to the worm
            // even after it moves.
            Vector3 mouthOffsetLocal = bestObj.transform.InverseTransformPoint(place + Vector3.up * WormMouthHeight);
            anchor = new BloodFXGibSpillAnchor(bestObj.NetworkObjectId, ToGib(mouthOffsetLocal), default);
            return true;
        }

        /// <summary>
        /// Only the fallback point is converted. The yaw and velocity passed in are placeholders
        /// whose outputs are thrown away, and a missing elevator clears InShip.
        /// </summary>
        private static BloodFXGibSpill ToShipFrame(in BloodFXGibSpill world)
        {
            if (!world.InShip)
            {
                return world;
            }
            Transform elevator = ResolveElevator();
            if (elevator == null)
            {
                return world.WithFallback(world.Fallback, false);
            }
            BloodFXGibVec3 noVelocity = default;
            WorldToShip(elevator, in world.Fallback, 0f, in noVelocity,
                        out BloodFXGibVec3 localFallback, out _, out _);
            return world.WithFallback(localFallback, true);
        }

        /// <summary>
        /// Receiver-side inverse of the conversion above; again only the fallback point is
        /// converted.
        /// </summary>
        private static BloodFXGibSpill ToWorldFrame(in BloodFXGibSpill wire)
        {
            if (!wire.InShip)
            {
                return wire;
            }
            Transform elevator = ResolveElevator();
            if (elevator == null)
            {
                return wire.WithFallback(wire.Fallback, false);
            }
            BloodFXGibVec3 noVelocity = default;
            ShipToWorld(elevator, in wire.Fallback, 0f, in noVelocity,
                        out BloodFXGibVec3 worldFallback, out _, out _);
            return wire.WithFallback(worldFallback, true);
        }

        /// <summary>
        /// Up offsets used by the bloom and worm anchors, and the age limit SpillScene passes to
        /// the giant tracker.
        /// </summary>
        private const float BloomAnchorHeight = 1f;
        private const float WormMouthHeight = 2f;
        private const double GiantTrackMaxAgeSeconds = 3d;

        private static bool _spillDropWarned;

        /// <summary>
        /// Exposes this class's clock to other code, so spill timing elsewhere reads the same time
        /// as the handler.
        /// </summary>
        internal static double SpillClock => Now;

        private static void OnCorpseDetonation(ulong sender, ref BloodFXWireReader reader)
        {
            // Client-side: decode, convert to world frame and hand off to ShowCorpseDetonation,
            // which does the dedupe.
            if (!BloodFXGibCorpseDetonation.TryRead(ref reader, out BloodFXGibCorpseDetonation wire))
            {
                WarnDropOnce(ref _corpseDropWarned, "Dropped a malformed corpse detonation from the host.");
                return;
            }
            BloodFXGibCorpseDetonation world = ToWorldFrame(in wire);
            ShowCorpseDetonation(in world);
        }

        // Replays the host's corpse detonation records to a joining client that can decode them.
        private static void SendCorpseReplaysTo(ulong clientId, BloodFXCapabilities capabilities)
        {
            // Nothing is sent from a client or when there are no records.
            if (CorpseRecords.Count == 0 || !BloodFXNet.IsHost)
            {
                return;
            }
            // The client needs both Gib and GibRules plus the GibCorpseDetonate feature; any one
            // of them alone is not enough.
            if ((capabilities & (BloodFXCapabilities.Gib | BloodFXCapabilities.GibRules))
                != (BloodFXCapabilities.Gib | BloodFXCapabilities.GibRules)
                || (BloodFXNet.FeaturesOf(clientId) & BloodFXFeatures.GibCorpseDetonate) == 0)
            {
                return;
            }

            CorpseReplays.Clear();
            // Each record is written and sent on its own through the shared corpse writer, and the
            // trace reports how many sends succeeded.
            CorpseRecords.CollectForJoin(CorpseReplays);
            int sent = 0;
            for (int i = 0; i < CorpseReplays.Count; i++)
            {
                CorpseReplays[i].Write(CorpseWriter);
                if (BloodFXNet.SendToClient(clientId, "ZENRIRIX.BloodFX.GibCorpse.v1", CorpseWriter))
                {
                    sent++;
                }
            }
            if (CorpseReplays.Count > 0)
            {
                BloodFXBootstrap.Trace(CorpseTracePrefix
                    + $"Sent client {clientId} {sent} of {CorpseReplays.Count} corpse detonation replay(s).");
            }
            CorpseReplays.Clear();
        }

        // Receiver side: show the Full burst once (replays skip the burst), then consume the corpse, or queue
        // the handoff until that corpse exists here.
        private static void ShowCorpseDetonation(in BloodFXGibCorpseDetonation world)
        {
            // A detonation that has been handled once is ignored on any later arrival, whether as
            // a broadcast, a replay or the host's own call.
            if (!CorpseQueue.TryMarkSeen(world.DeathId))
            {
                BloodFXBootstrap.Trace(CorpseTracePrefix
                    + $"Corpse detonation #{world.DeathId} already handled; duplicate ignored.");
                return;
            }
            // Replays, and ids that Seen already has, skip the burst, but the corpse below is
            // still consumed or queued.
            if (!world.Replay && Seen.TryAdd(world.DeathId))
            {
                BloodFXGibPieces.SpawnCorpseDetonation(in world);
            }
            // The impact network is told the corpse is gone before consumption, so it stops
            // offering that body for further hits.
            BloodFXGibImpactNetwork.OnCorpseConsumed(world.Slot);
            if (!TryConsumeSlotCorpse(world.Slot))
            {
                // When no dead body exists yet, the handoff is queued with the time, the slot's
                // current partial death id and the body id from CorpseViewOf.
                // TickCorpseDetonations drains the queue every frame.
                CorpseQueue.Enqueue(
                    world.DeathId,
                    world.Slot,
                    world.Replay,
                    Now,
                    BloodFXGibPartialNetwork.CurrentDeath(world.Slot),
                    CorpseViewOf(world.Slot).Dead);
            }
        }

        /// <summary>
        /// Succeeds only when the slot's player is dead and has a deadBody; otherwise the caller
        /// queues the handoff or leaves it.
        /// </summary>
        private static bool TryConsumeSlotCorpse(int slot)
        {
            PlayerControllerB player = PlayerAt(slot);
            if (player == null || !player.isPlayerDead || player.deadBody == null)
            {
                return false;
            }
            ConsumeCorpse(player.deadBody);
            return true;
        }

        // Detaches, hides and freezes a corpse that has burst: no attachments, no radar dot, no detached head,
        // no custom ragdoll, a neutralized grab object, no scan collider, and kinematic, collision-free parts.
        private static void ConsumeCorpse(DeadBodyInfo body)
        {
            if (body == null)
            {
                return;
            }

            // Links to anything holding or carrying the body are cut, and it is unparented while
            // keeping its world pose, so it no longer moves with the ship or a holder.
            body.attachedTo = null;
            body.attachedLimb = null;
            body.secondaryAttachedTo = null;
            body.secondaryAttachedLimb = null;
            body.parentedToShip = false;
            body.isInShip = false;
            if (body.transform.parent != null)
            {
                body.transform.SetParent(null, true);
            }

            if (body.radarDot != null)
            {
                body.radarDot.gameObject.SetActive(false);
            }
            // The separate head object is hidden only if the body actually has a detached head.
            if (body.detachedHead && body.detachedHeadObject != null)
            {
                body.detachedHeadObject.gameObject.SetActive(false);
            }

            // A custom ragdoll supplied through the avatar bridge is hidden as well, since it
            // would otherwise stay visible after the body is gone.
            if (BloodFXExternalAvatarBridge.TryGetCustomRagdoll(body, out GameObject customRagdoll, out Animator cntAnimator)
                && customRagdoll != null)
            {
                customRagdoll.SetActive(false);
            }

            // The grab object may be assigned a little later; track it for the tick if it is still missing.
            if (body.grabBodyObject != null)
            {
                NeutralizeGrabObject(body.grabBodyObject);
            }
            else if (!body.deactivated)
            {
                // Only a body that is not yet deactivated is tracked for a late grab object, and
                // TrackPendingGrabCleanup ignores a body it already tracks.
                TrackPendingGrabCleanup(body);
            }

            // The scan node's collider is turned off so the burst corpse no longer shows up on
            // scans.
            ScanNodeProperties body_scan = body.GetComponentInChildren<ScanNodeProperties>(includeInactive: true);
            if (body_scan != null && body_scan.TryGetComponent<Collider>(out Collider scan_collider))
            {
                scan_collider.enabled = false;
            }

            // A body already flagged deactivated but still active is deactivated again.
            if (!body.deactivated || body.gameObject.activeSelf)
            {
                body.DeactivateBody(false);
            }

            // Velocities are cleared only on parts that are still dynamic, right before they
            // become kinematic. Every part then stops detecting collisions and has its collider
            // turned off.
            if (body.bodyParts != null)
            {
                foreach (Rigidbody rb in body.bodyParts)
                {
                    if (rb == null)
                    {
                        continue;
                    }
                    if (!rb.isKinematic)
                    {
                        rb.velocity = Vector3.zero;
                        rb.angularVelocity = Vector3.zero;
                        rb.isKinematic = true;
                    }
                    rb.detectCollisions = false;
                    if (rb.TryGetComponent<Collider>(out Collider rb_collider))
                    {
                        rb_collider.enabled = false;
                    }
                }
            }
        }

        /// <summary>
        /// Makes the grab object ungrabbable for players and enemies and flags it as held on the
        /// server, which RequestCorpseImpactGibHost then reads as held. It also turns off its
        /// physics and component and removes it from the hoarding bug's item list.
        /// </summary>
        private static void NeutralizeGrabObject(GrabbableObject grab)
        {
            if (grab == null)
            {
                return;
            }
            grab.deactivated = true;
            grab.grabbable = false;
            grab.grabbableToEnemies = false;
            grab.heldByPlayerOnServer = true;
            grab.EnablePhysics(false);
            grab.enabled = false;
            if (HoarderBugAI.grabbableObjectsInMap != null)
            {
                HoarderBugAI.grabbableObjectsInMap.Remove(grab.gameObject);
            }
        }

        /// <summary>
        /// Adds the body at most once, matched by instance id, with the current time as the start
        /// of its 5 s wait.
        /// </summary>
        private static void TrackPendingGrabCleanup(DeadBodyInfo body)
        {
            int bodyId = body.GetInstanceID();
            for (int i = 0; i < PendingGrabDisables.Count; i++)
            {
                if (PendingGrabDisables[i].BodyId == bodyId)
                {
                    return;
                }
            }
            PendingGrabDisables.Add(new PendingGrabDisable(body, bodyId, Now));
        }

        // Per-frame corpse work: drain the handoff queue (consume ready corpses, log expired waits), retry
        // pending grab cleanups, and on the host void records of slots that are alive again.
        private static void TickCorpseDetonations()
        {
            // The drain fills the two output lists. Ready slots are consumed now, and expired
            // handoffs are only traced.
            if (CorpseQueue.Count > 0)
            {
                CorpseQueue.Drain(Now, CorpseCurrentDeath, CorpseSlotView,
                    CorpseReadySlots, CorpseExpiredDeaths);
                for (int i = 0; i < CorpseReadySlots.Count; i++)
                {
                    TryConsumeSlotCorpse(CorpseReadySlots[i]);
                }
                for (int i = 0; i < CorpseExpiredDeaths.Count; i++)
                {
                    BloodFXBootstrap.Trace(CorpseTracePrefix
                        + $"Corpse detonation #{CorpseExpiredDeaths[i]} found no corpse within "
                        + $"{5d:0.#}s; hide wait expired.");
                }
                CorpseReadySlots.Clear();
                CorpseExpiredDeaths.Clear();
            }

            if (PendingGrabDisables.Count > 0)
            {
                double now = Now;
                // The loop runs backwards so RemoveAt does not shift entries that are still to be
                // visited.
                for (int i = PendingGrabDisables.Count - 1; i >= 0; i--)
                {
                    PendingGrabDisable entry = PendingGrabDisables[i];
                    // Unity's null check also catches a destroyed body. Entries older than 5 s are
                    // dropped without any cleanup.
                    if (entry.Body == null || now - entry.Since >= 5d)
                    {
                        PendingGrabDisables.RemoveAt(i);
                        continue;
                    }
                    if (entry.Body.grabBodyObject != null)
                    {
                        NeutralizeGrabObject(entry.Body.grabBodyObject);
                        PendingGrabDisables.RemoveAt(i);
                    }
                }
            }

            // Host-only: a detonation record whose slot is alive again is removed, so later
            // joiners are not sent a replay for a respawned player.
            if (CorpseRecords.Count > 0 && BloodFXNet.IsHost)
            {
                for (int i = CorpseRecords.Count - 1; i >= 0; i--)
                {
                    int slot = CorpseRecords.SlotAt(i);
                    PlayerControllerB player = PlayerAt(slot);
                    if (player != null && !player.isPlayerDead)
                    {
                        if (CorpseRecords.RemoveSlot(slot))
                        {
                            BloodFXBootstrap.Trace(CorpseTracePrefix
                                + $"Slot {slot} is alive again; its corpse detonation record is void.");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Drops the slot's detonation records and any queued corpse handoff for it.
        /// </summary>
        private static void OnCorpseSlotGone(int slot)
        {
            CorpseRecords.RemoveSlot(slot);
            CorpseQueue.DropSlot(slot);
        }

        /// <summary>
        /// Clears the records, the queue and pending grab cleanups, and restarts the corpse-impact
        /// counter, so impact seeds begin again from 1.
        /// </summary>
        private static void ClearCorpseDetonations()
        {
            CorpseRecords.Clear();
            CorpseQueue.Clear();
            PendingGrabDisables.Clear();
            _corpseImpactCounter = 0;
        }

        /// <summary>
        /// Returns default for an unknown slot. A slot with no dead body reports a body id of 0.
        /// </summary>
        private static BloodFXGibCorpseSlotView CorpseViewOf(int slot)
        {
            PlayerControllerB player = PlayerAt(slot);
            if (player == null)
            {
                return default;
            }
            DeadBodyInfo body = player.deadBody;
            return new BloodFXGibCorpseSlotView(player.isPlayerDead,
                body != null ? body.GetInstanceID() : 0);
        }

        /// <summary>
        /// Layers 9, 11 and 28 are the ones the floor probe may hit.
        /// </summary>
        private const int CorpseHeadFloorMask = (1 << 9) | (1 << 11) | (1 << 28);
        private const float CorpseHeadFloorProbeReach = 2.5f;

        // The floor point under the detonation center, or the center itself when nothing is within reach.
        private static Vector3 ResolveCorpseHeadFeet(Vector3 center)
        {
            // Casts straight down at most 2.5 units and ignores triggers. A center 1 unit above
            // the floor returns the floor hit; a center more than 2.5 units above it returns the
            // center itself.
            if (Physics.Raycast(center, Vector3.down, out RaycastHit hit, CorpseHeadFloorProbeReach,
                    CorpseHeadFloorMask, QueryTriggerInteraction.Ignore))
            {
                return hit.point;
            }
            return center;
        }

        /// <summary>
        /// Replays and records not in the ship pass through unchanged. Point, yaw and velocity go
        /// through WorldToShip, while the normal is turned on its own as a direction and
        /// renormalized, because that helper does not carry it.
        /// </summary>
        private static BloodFXGibCorpseDetonation ToShipFrame(in BloodFXGibCorpseDetonation world)
        {
            if (!world.InShip || world.Replay)
            {
                return world;
            }
            Transform elevator = ResolveElevator();
            if (elevator == null)
            {
                return world.WithPose(world.ImpactPoint, world.ImpactNormal, world.LaunchVelocity,
                    world.Yaw, inShip: false);
            }
            WorldToShip(elevator, in world.ImpactPoint, world.Yaw, in world.LaunchVelocity,
                out BloodFXGibVec3 localPosition, out float localYaw, out BloodFXGibVec3 localVelocity);
            BloodFXGibVec3 localNormal =
                ToGib(elevator.InverseTransformDirection(ToVector(world.ImpactNormal)));
            BloodFXGibVec3 unitLocalNormal =
                BloodFXGibCorpsePlan.NormalizeNormal(in localNormal);
            return world.WithPose(localPosition, unitLocalNormal, localVelocity,
                localYaw, inShip: true);
        }

        // Inverse of ToShipFrame for a remote receiver.
        private static BloodFXGibCorpseDetonation ToWorldFrame(in BloodFXGibCorpseDetonation wire)
        {
            // Replays are left exactly as they arrived. A missing elevator clears InShip and keeps
            // the values; otherwise the normal is turned back as a direction and renormalized.
            if (!wire.InShip || wire.Replay)
            {
                return wire;
            }
            Transform elevator = ResolveElevator();
            if (elevator == null)
            {
                return wire.WithPose(wire.ImpactPoint, wire.ImpactNormal, wire.LaunchVelocity,
                    wire.Yaw, inShip: false);
            }
            ShipToWorld(elevator, in wire.ImpactPoint, wire.Yaw, in wire.LaunchVelocity,
                out BloodFXGibVec3 worldPosition, out float worldYaw, out BloodFXGibVec3 worldVelocity);
            BloodFXGibVec3 worldNormal =
                ToGib(elevator.TransformDirection(ToVector(wire.ImpactNormal)));
            BloodFXGibVec3 unitWorldNormal =
                BloodFXGibCorpsePlan.NormalizeNormal(in worldNormal);
            return wire.WithPose(worldPosition, unitWorldNormal, worldVelocity,
                worldYaw, inShip: true);
        }
    }
}
