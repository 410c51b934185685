/*
 * Coordinates gib deaths between the dying player's machine, the host and every other client. The
 * owner resolves a kind locally in TryBeginOwnerGib and, once applied, SendOwnerClaim ships the
 * claim. The host's OnClaim recomputes the kind under the claim's policy epoch and submits it to
 * the Ledger, which OnHostObservedDeath fills with the deaths the host saw, and may hold a claim
 * until its death arrives. Report then certifies accepted outcomes to the kind's handler. Clients
 * show each outcome once through the shared Seen set, joiners get a snapshot of deaths still in
 * progress, and spill bursts use their own publish path. Positions inside the ship travel in
 * ship-local coordinates, and Tick expires holds and records on the host.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using Random = System.Random;

namespace TelviVia.Experience.BloodFX {
    /// <summary>
    /// All state is static and shared by the host and client roles. Each message handler and Tick
    /// checks BloodFXNet.IsHost itself to decide which part runs on this machine.
    /// </summary>
    internal static class BloodFXGibNetwork {
        /// <summary>
        /// LogPrefix marks Info and Warning lines; TracePrefix marks lines that only go through
        /// BloodFXBootstrap.Trace.
        /// </summary>
        private const string LogPrefix = "[TelviVia.BloodFX.Gib] ";
        private const string TracePrefix = "Gib: ";
        // ButlerEnemyAI's murdering state index.
        private const int ButlerMurderState = 2;

        private static bool _installed;
        /// <summary>
        /// Each of these flags lets WarnDropOnce warn about the first malformed message of its type
        /// and send later ones to Trace. _installed keeps Install from registering everything
        /// twice.
        /// </summary>
        private static bool _claimDropWarned;
        private static bool _outcomeDropWarned;
        private static bool _outcomeKindWarned;
        private static bool _snapshotDropWarned;
        /// <summary>
        /// Per-session counter for the local player's deaths, so the first death after a reset gets
        /// id 1. OnSessionReset zeroes it, but OnRoundCleared does not.
        /// </summary>
        private static uint _deathCounter;

        // Host-only. Keyed by server slot.
        private static readonly BloodFXGibLedger Ledger = new BloodFXGibLedger();
        // Both sides. Outcome ids this client already showed or skipped.
        private static readonly BloodFXGibDedupe Seen = new BloodFXGibDedupe();
        /// <summary>
        /// Two reusable buffers: the outgoing one is cleared and refilled for each joining client,
        /// and the incoming one is refilled by each snapshot read.
        /// </summary>
        private static readonly BloodFXGibSnapshot OutgoingSnapshot = new BloodFXGibSnapshot();
        private static readonly BloodFXGibSnapshot IncomingSnapshot = new BloodFXGibSnapshot();
        /// <summary>
        /// One writer per message type, each reused for every send of that type instead of being
        /// allocated per message.
        /// </summary>
        private static readonly BloodFXWireWriter ClaimWriter = new BloodFXWireWriter(81);
        private static readonly BloodFXWireWriter OutcomeWriter = new BloodFXWireWriter(87);
        private static readonly BloodFXWireWriter SnapshotWriter = new BloodFXWireWriter(5562);
        /// <summary>
        /// Reused list that Tick clears before ExpireHeld fills it with the slots whose held claims
        /// ran out.
        /// </summary>
        private static readonly System.Collections.Generic.List<int> ExpiredHolds =
            new System.Collections.Generic.List<int>(4);
        /// <summary>
        /// An unseeded System.Random, aliased over UnityEngine.Random, that only feeds NextSeed for
        /// host-side claim checks. It is unrelated to the deterministic roll seed carried on the
        /// wire.
        /// </summary>
        private static readonly Random Seeds = new Random();
        /// <summary>
        /// One flag per verdict value, indexed by the verdict's integer value, so LogRefusal logs
        /// the first refusal of each verdict at Info.
        /// </summary>
        private static readonly bool[] RefusalLogged =
            new bool[Enum.GetValues(typeof(BloodFXGibClaimVerdict)).Length];

        /// <summary>
        /// Real time since startup as a double. It keeps advancing when the game's time scale
        /// changes, and every hold, record age and spill schedule is measured against it.
        /// </summary>
        private static double Now => Time.realtimeSinceStartupAsDouble;

        /// <summary>
        /// Registers the kind handlers, message handlers, network events, the per-tick callback and
        /// the Harmony patches. The body runs only on the first call.
        /// </summary>
        internal static void Install(Harmony harmony) {
            if (_installed) {
                return;
            }
            _installed = true;
            BloodFXGibKindRegistry.Register(new BloodFXGibFullHandler());
            BloodFXGibPartialNetwork.Install(harmony);
            BloodFXGibImpactNetwork.Install(harmony);
            BloodFXGibKindRegistry.Register(SpillHandler);
            // The v2 and v3 claim messages share OnClaim and differ only in which reader method
            // parses them.
            BloodFXNet.RegisterHandler("ZENRIRIX.BloodFX.GibClaim.v2", OnClaimV2);
            BloodFXNet.RegisterHandler("ZENRIRIX.BloodFX.GibClaim.v3", OnClaimV3);
            BloodFXNet.RegisterHandler("ZENRIRIX.BloodFX.GibOutcome.v2", OnOutcome);
            BloodFXNet.RegisterHandler("ZENRIRIX.BloodFX.GibSnapshot.v1", OnSnapshot);
            BloodFXNet.RegisterHandler("ZENRIRIX.BloodFX.GibSpill.v1", OnSpill);
            BloodFXNet.ClientReady += OnClientReady;
            BloodFXNet.ClientLeft += OnClientLeft;
            BloodFXNet.RoundCleared += OnRoundCleared;
            BloodFXNet.SessionReset += OnSessionReset;
            // Tick runs on every machine; the host-only parts are gated inside it.
            BloodFXRuntimeDriver.AddTick(Tick);
            // A failing patch class is logged and skipped, so the source and spill hooks below
            // still install.
            try {
                harmony.PatchAll(typeof(BloodFXGibPatches));
            } catch (Exception error) {
                BloodFXBootstrap.Log?.LogWarning(
                    $"{LogPrefix}Gib death patches failed ({error.GetType().Name}: {error.Message}); " +
                    "this player's own deaths keep their body, other players' gib deaths still show.");
            }
            BloodFXGibSources.Install(harmony);
            BloodFXGibSpillHooks.Install(harmony);
        }

        // Called for the local player's death. Returning false means vanilla: gibs
        // disabled, no kind resolved for the facts, no handler for that kind, a
        // butler waiting for the body, or a claim that cannot be encoded. The network
        // send happens separately in SendOwnerClaim.
        internal static bool TryBeginOwnerGib(
            PlayerControllerB player, Vector3 bodyVelocity, CauseOfDeath cause,
            bool spawnBody, int deathAnimation, in BloodFXGibPendingSource pending,
            out BloodFXGibClaim claim, out IBloodFXGibKindHandler handler,
            out uint rollSeed, out BloodFXGibLimbs partialLimbs, out BloodFXGibVec3 limbAim) {

            // Every out value is reset first, so every false return leaves the caller with
            // defaults.
            claim = default;
            handler = null;
            rollSeed = 0;
            partialLimbs = BloodFXGibLimbs.None;
            limbAim = default;
            // A missing Enabled config entry counts as disabled, and so do missing gib assets.
            if (!(BloodFXBootstrap.Enabled?.Value ?? false) || !BloodFXAssets.HasGibAssets) {
                return false;
            }
            ulong slot = player.playerClientId;
            // Slots above 65535 are refused before _deathCounter moves, so a refused death
            // consumes no id.
            if (slot > 65535) {
                return false;
            }
            int rawCause = (int)cause;
            BloodFXPolicy policy = BloodFXNet.Policy;
            // Seeds every dependent roll and is carried on the wire, so the host and
            // every client compute the same pieces.
            uint deathId = ++_deathCounter;
            // The roll seed mixes the policy epoch, slot, local death id and round salt. The host
            // recomputes the same kind from these values in OnClaim, and on that path ExpectedKind
            // also returns a roll seed.
            uint rollId = BloodFXGibRoll.Seed(policy.Epoch, (int)slot, deathId, policy.Rules.RoundSalt);
            // Falls back to the player's own transform when thisPlayerBody is unset.
            Transform playerBody = player.thisPlayerBody != null ? player.thisPlayerBody : player.transform;
            // The elevator is looked up only for players inside it. A null result, either because
            // the player is not in the elevator or because no round exists, leaves the claim in
            // world coordinates with its in-ship flag false.
            Transform elevator = player.isInElevator ? ResolveElevator() : null;
            // Only policies with velocity rules get the constructor that carries death flags. Kind
            // None and an empty source key are placeholders that WithDecision fills below.
            BloodFXGibClaim world = policy.Rules.HasVelocityRules
                ? new BloodFXGibClaim(
                    (int)slot, rawCause, policy.Epoch, ToGib(playerBody.position),
                    playerBody.eulerAngles.y, ToGib(bodyVelocity), player.currentSuitID,
                    elevator != null, BloodFXGibKind.None, deathId,
                    string.Empty, DeathFlagsFor(spawnBody, deathAnimation))
                : new BloodFXGibClaim(
                    (int)slot, rawCause, policy.Epoch, ToGib(playerBody.position),
                    playerBody.eulerAngles.y, ToGib(bodyVelocity), player.currentSuitID,
                    elevator != null, BloodFXGibKind.None, deathId,
                    string.Empty);
            // Inside the ship the claim is expressed in ship-local coordinates.
            BloodFXGibClaim decided = elevator != null ? ToShipFrame(world, elevator) : world;
            // When the player is inside the ship, this is the ship-frame motion. That is the same
            // frame the host hands to ExpectedKind before it converts the claim to world space, so
            // both sides resolve from identical inputs.
            BloodFXGibMotion decidedMotion = decided.Motion;
            BloodFXGibResolution resolution = BloodFXGibResolver.ResolveOwner(
                in policy, pending.SourceKey, rawCause, spawnBody, in decidedMotion,
                rollId, BloodFXGibCauses.SupportedCauseMask);
            // Reports, subject to the notice throttle, a kind the rules wanted but this build
            // lacks; the death then falls through to whatever the resolver chose instead.
            if (resolution.MissingKind != BloodFXGibKind.None &&
                BloodFXGibKindNotice.ShouldLog(resolution.MissingKind)) {
                BloodFXBootstrap.Log?.LogInfo(
                    $"{LogPrefix}The {BloodFXGibKinds.ConfigName(resolution.MissingKind)} outcome is not in this build; " +
                    $"{resolution.SourceKey} deaths follow the velocity and cause rules " +
                    "('Gib Full Velocity', 'Gib Partial Velocity', 'Gib Death Causes', 'Gib Partial Causes'). " +
                    "Further ones this round are logged only with Debug Logging.");
            }
            // No kind means a vanilla death; LogVanilla explains why, and nothing is claimed.
            if (resolution.Kind == BloodFXGibKind.None) {
                LogVanilla(slot, rawCause, resolution);
                return false;
            }
            if (!BloodFXGibKindRegistry.TryGet(resolution.Kind, out IBloodFXGibKindHandler kindHandler)) {
                // Enabled but unsupported in this build: keep vanilla, no claim.
                return false;
            }
            // Only kinds whose handler needs the body check for a butler; other kinds go ahead
            // even then.
            if (kindHandler.RequiresBody && IsButlerWaitingForBody(player)) {
                // A butler about to inspect this player's body needs that body; keep it.
                BloodFXBootstrap.Log?.LogInfo(LogPrefix +
                    $"Slot {slot} dies with a butler waiting to inspect the body (ButlerEnemyAI:303 needs it); " +
                    "keeping a normal body instead of a gib death.");
                return false;
            }
            // The encodability test comes after every other decision, and the out values are
            // assigned only once it passes, so a claim that cannot be written never reaches the
            // caller.
            BloodFXGibClaim result = decided.WithDecision(resolution.Kind, resolution.SourceKey);
            {
                if (!result.IsEncodable) {
                    return false;
                }
                claim = result;
                handler = kindHandler;
                rollSeed = rollId;
                // Limbs and aim come from the same rules and motion that the host stashes for
                // partial kinds in OnClaim, so both sides pick the same pieces.
                partialLimbs = policy.Rules.PartialLimbs;
                limbAim = BloodFXGibResolver.PartialLimbAim(in policy.Rules, in decidedMotion);
                return true;
            }
        }

        // Called once a kind has actually been applied; sends the claim to the host.
        internal static void SendOwnerClaim(in BloodFXGibClaim claim) {
            // The Info line is written before sending, so it appears even when the send fails.
            BloodFXBootstrap.Log?.LogInfo(
                $"{LogPrefix}Gib death: slot {claim.Slot} ({Describe(claim.Cause, claim.SourceKey)}) took the " +
                $"{BloodFXGibKinds.ConfigName(claim.Kind)} outcome; claiming it from the host " +
                $"(policy epoch {claim.Epoch}).");
            // The claim picks its own message name, v2 or v3; the writer is filled before the send
            // reads it.
            claim.Write(ClaimWriter);
            // A failed send is only a warning. The local death has already been applied and is not
            // undone.
            if (!BloodFXNet.SendToServer(claim.WireName, ClaimWriter)) {
                BloodFXBootstrap.Log?.LogWarning(
                    $"{LogPrefix}The gib claim for slot {claim.Slot} could not be sent; " +
                    "the death went ahead, but no outcome will show.");
            }
        }

        /// <summary>
        /// A NoHandler reason whose notice is still allowed this round goes to Info once; every
        /// other vanilla reason goes only to Trace, naming the rule kind when there is one.
        /// </summary>
        private static void LogVanilla(ulong slot, int cause, in BloodFXGibResolution resolution) {
            if (resolution.Reason == BloodFXGibResolveReason.NoHandler &&
                BloodFXGibKindNotice.ShouldLog(resolution.RuleKind)) {
                BloodFXBootstrap.Log?.LogInfo(
                    $"{LogPrefix}The {BloodFXGibKinds.ConfigName(resolution.RuleKind)} outcome is not in this build; " +
                    $"this {Describe(cause, resolution.SourceKey)} death stays vanilla. " +
                    "Further ones this round are logged only with Debug Logging.");
                return;
            }
            BloodFXBootstrap.Trace(
                TracePrefix + $"Slot {slot} ({Describe(cause, resolution.SourceKey)}) dies without a gib: " +
                $"{resolution.Reason}" +
                (resolution.RuleKind != BloodFXGibKind.None
                    ? $" (rule {BloodFXGibKinds.ConfigName(resolution.RuleKind)})."
                    : "."));
        }

        // True while any living butler is in its murdering state targeting this player.
        private static bool IsButlerWaitingForBody(PlayerControllerB player) {
            // With no round manager or enemy list, no butler can be waiting.
            RoundManager round = RoundManager.Instance;
            if (round == null || round.SpawnedEnemies == null) {
                return false;
            }
            System.Collections.Generic.List<EnemyAI> enemies = round.SpawnedEnemies;
            for (int i = 0; i < enemies.Count; i++) {
                // The second null test uses Unity's overloaded comparison, which treats destroyed
                // enemies as null even after the type test matched. ButlerMurderState is the state
                // index checked.
                if (enemies[i] is ButlerEnemyAI butler && butler != null && !butler.isEnemyDead &&
                    butler.currentBehaviourStateIndex == ButlerMurderState &&
                    butler.targetPlayer == player) {
                    return true;
                }
            }
            return false;
        }

        // ---- Host only: gib facts for every death -----------------------------

        // Records a death the host saw and resolves a claim that was waiting for it.
        internal static void OnHostObservedDeath(int slot, int causeOfDeath, bool bodyKept) {
            // A slot outside the player array records nothing and cannot release a held claim.
            PlayerControllerB player = PlayerAt(slot);
            if (player == null) {
                return;
            }
            // The record keeps the owning client, the host's time, the host's place of death and
            // whether a body was kept. Later claim checks compare against these values.
            Ledger.RecordDeath(slot, causeOfDeath, player.actualClientId, Now,
                ToGib(player.placeOfDeath), bodyKept);
            if (!bodyKept) {
                BloodFXBootstrap.Trace(TracePrefix +
                    $"Host observed slot {slot} die without a body ({CauseName(causeOfDeath)}).");
            }
            // Only a claim that arrived before its death is waiting here; without one, the record
            // just waits for a later claim or for expiry in Tick.
            if (!Ledger.TryGetHeldSender(slot, out ulong claimant)) {
                return;
            }
            // A claim was waiting that the host could not describe until now.
            string sourceKey = Ledger.HeldSourceKey(slot);
            Report(Ledger.ResolveHeld(slot, CheckFor(claimant, slot, player)), claimant, slot, causeOfDeath, sourceKey);
        }

        /// <summary>
        /// Invalidates the ledger entry and lets the impact network drop its own state for the
        /// slot.
        /// </summary>
        internal static void OnSlotDisconnected(int slot) {
            // A late claim for the departed player must find no record and be refused.
            Ledger.InvalidateSlot(slot);
            BloodFXGibImpactNetwork.OnSlotGone(slot);
        }

        /// <summary>
        /// Same effect as a disconnect: a reused slot must not inherit the previous occupant's
        /// record or hold.
        /// </summary>
        internal static void OnSlotReassigned(int slot) {
            Ledger.InvalidateSlot(slot);
            BloodFXGibImpactNetwork.OnSlotGone(slot);
        }

        // ---- Messages ---------------------------------------------------------

        private static void OnClaimV2(ulong sender, ref BloodFXWireReader reader) {
            OnClaim(sender, ref reader, v3: false);
        }

        /// <summary>
        /// Impact deaths take their ids from the ledger, not from _deathCounter, which only numbers
        /// the local player's own deaths.
        /// </summary>
        internal static uint IssueImpactDeathId() {
            return Ledger.IssueDeathId();
        }

        private static void OnClaimV3(ulong sender, ref BloodFXWireReader reader) {
            OnClaim(sender, ref reader, v3: true);
        }

        /// <summary>
        /// Host path for a claim: parse, find the player, look up the epoch's policy, recompute the
        /// kind, convert to world space, submit to the ledger, then report.
        /// </summary>
        private static void OnClaim(ulong sender, ref BloodFXWireReader reader, bool v3) {
            // Non-hosts ignore claims.
            if (!BloodFXNet.IsHost) {
                return;
            }
            if (!(v3
                ? BloodFXGibClaim.TryReadV3(ref reader, out BloodFXGibClaim claim)
                : BloodFXGibClaim.TryRead(ref reader, out claim))) {
                WarnDropOnce(ref _claimDropWarned,
                    $"Dropped a malformed gib claim from client {sender}.");
                return;
            }
            PlayerControllerB player = PlayerAt(claim.Slot);
            if (player == null) {
                BloodFXBootstrap.Trace(TracePrefix +
                    $"Dropped a claim for unknown slot {claim.Slot} from client {sender}.");
                return;
            }
            // The kind is recomputed here from the host's own record of that epoch's
            // policy rather than trusted from the claim.
            if (!BloodFXNet.TryGetIssuedPolicy(claim.Epoch, out BloodFXPolicy policy)) {
                LogRefusal(BloodFXGibClaimVerdict.UnknownEpoch,
                    $"Refused a gib claim for slot {claim.Slot} ({Describe(claim.Cause, claim.SourceKey)}) from client {sender}: " +
                    $"{Explain(BloodFXGibClaimVerdict.UnknownEpoch)} (epoch {claim.Epoch}).");
                return;
            }
            // The sender's victim kind mask also limits the expected kind. The roll seed returned
            // here is the host's own and is the one stashed below.
            BloodFXGibKind expected = BloodFXGibResolver.ExpectedKind(
                in policy, in claim, BloodFXGibCauses.SupportedCauseMask,
                BloodFXNet.VictimKindMask(sender), out uint rollSeed);
            if (expected != claim.Kind) {
                LogRefusal(BloodFXGibClaimVerdict.KindMismatch,
                    $"Refused a gib claim for slot {claim.Slot} ({Describe(claim.Cause, claim.SourceKey)}) from client {sender}: " +
                    $"{Explain(BloodFXGibClaimVerdict.KindMismatch)} " +
                    $"(claimed {BloodFXGibKinds.ConfigName(claim.Kind)}, expected {BloodFXGibKinds.ConfigName(expected)}).");
                return;
            }
            // The kind check above ran on the wire frame; the ledger compares positions in world
            // space.
            BloodFXGibClaim worldClaim = ToWorldFrame(claim);
            BloodFXGibClaimResult result = Ledger.Submit(sender, in worldClaim,
                CheckFor(sender, claim.Slot, player));
            // Held claims stash too, so when the death arrives and the hold resolves, the partial
            // pieces still match the owner's.
            if (result.Verdict == BloodFXGibClaimVerdict.Accepted ||
                result.Verdict == BloodFXGibClaimVerdict.Held) {
                // Partial kinds remember the roll and limbs so the pieces match the owner's.
                if (claim.Kind == BloodFXGibKind.Partial || claim.Kind == BloodFXGibKind.Split ||
                    claim.Kind == BloodFXGibKind.Tear) {
                    BloodFXGibPartialClaimStash.Note(claim.Slot, claim.Kind, rollSeed,
                        policy.Rules.PartialLimbs,
                        BloodFXGibResolver.PartialLimbAim(in policy.Rules, claim.Motion));
                }
            }
            Report(result, sender, claim.Slot, claim.Cause, claim.SourceKey);
        }

        /// <summary>
        /// Builds the facts the ledger checks a claim against. The piece lifetime is clamped to
        /// 10–300 s, so a configured 5 becomes 10 and 600 becomes 300; missing piece-count configs
        /// fall back to 6 and 14.
        /// </summary>
        private static BloodFXGibClaimCheck CheckFor(ulong sender, int slot, PlayerControllerB player) {
            BloodFXPolicy policy = BloodFXNet.Policy;
            float liveSeconds = Mathf.Clamp(policy.GibPieceLifetimeSeconds, 10f, 300f);
            return new BloodFXGibClaimCheck(
                BloodFXNet.SenderOwnsSlot(sender, slot), player.isPlayerDead, Now, NextSeed(),
                policy.Epoch, liveSeconds,
                BloodFXBootstrap.GibSurvivorPieces?.Value ?? 6,
                BloodFXBootstrap.GibChunkPieces?.Value ?? 14);
        }

        /// <summary>
        /// Accepted claims are logged and certified; held claims only trace; every other verdict
        /// goes through LogRefusal's once-per-verdict Info.
        /// </summary>
        private static void Report(in BloodFXGibClaimResult result, ulong sender, int slot, int cause, string sourceKey) {
            switch (result.Verdict) {
                case BloodFXGibClaimVerdict.Accepted:
                    BloodFXBootstrap.Log?.LogInfo(
                        $"{LogPrefix}Gib death #{result.Outcome.DeathId}: slot {slot} ({Describe(cause, result.Outcome.SourceKey)}, " +
                        $"{BloodFXGibKinds.ConfigName(result.Outcome.Kind)}) from client {sender} accepted" +
                        (result.StaleEpoch
                            ? "; it was decided under an older policy epoch and is honoured, because the death " +
                              "already went ahead on every machine."
                            : "."));
                    Certify(result.Outcome, slot);
                    break;
                case BloodFXGibClaimVerdict.Held:
                    BloodFXBootstrap.Trace(TracePrefix +
                        $"Claim for slot {slot} from client {sender} waits up to 2s for its death.");
                    break;
                default:
                    LogRefusal(result.Verdict,
                        $"Refused a gib claim for slot {slot} ({Describe(cause, sourceKey)}) from client {sender}: " +
                        $"{Explain(result.Verdict)}.");
                    break;
            }
        }

        // Host-only: hand an accepted outcome to its kind's handler.
        private static void Certify(in BloodFXGibOutcome outcome, int slot) {
            // A missing handler means the accepted outcome is logged and dropped; no one receives
            // it.
            IBloodFXGibKindHandler handler;
            if (BloodFXGibKindRegistry.TryGet(outcome.Kind, out handler)) {
                handler.OnHostCertified(slot, in outcome);
                return;
            }
            BloodFXBootstrap.Log?.LogWarning(
                $"{LogPrefix}Gib death #{outcome.DeathId} was certified as {BloodFXGibKinds.ConfigName(outcome.Kind)}, which this " +
                "build has no handler for; nothing is shown.");
        }

        internal static void BroadcastOutcome(in BloodFXGibOutcome outcome) {
            // Marks the death as shown here, so an outcome or snapshot entry with the same id that
            // reaches this machine is ignored.
            Seen.TryAdd(outcome.DeathId);
            // Converted back to the ship frame when flagged in-ship, and sent only to clients
            // announcing both the Gib and GibRules capabilities.
            ToShipFrame(outcome).Write(OutcomeWriter);
            BloodFXNet.SendToClients("ZENRIRIX.BloodFX.GibOutcome.v2", OutcomeWriter,
                BloodFXCapabilities.Gib | BloodFXCapabilities.GibRules);
        }

        // ---- Join snapshot, host side -----------------------------------------

        private static void OnClientReady(ulong clientId, BloodFXCapabilities capabilities) {
            // Only the host answers, and only for joiners that announce the Gib capability.
            if ((capabilities & BloodFXCapabilities.Gib) == 0 || !BloodFXNet.IsHost) {
                return;
            }
            // A client announcing no kind bits is treated as supporting Full only.
            byte kindMask = BloodFXKindCapabilities.KindMaskOf(capabilities);
            if (kindMask == 0) {
                kindMask = BloodFXGibKinds.Bit(BloodFXGibKind.Full);
            }
            OutgoingSnapshot.Clear();
            // Collects the ledger's still-live deaths whose kinds the joiner supports, into a
            // buffer cleared just above.
            Ledger.CollectLive(Now, OutgoingSnapshot, kindMask);
            // Must run before RemoveEmpty: a remote corpse contributes no piece but
            // still contributes its pose.
            BloodFXGibPieces.CapturePoses(OutgoingSnapshot);
            OutgoingSnapshot.RemoveEmpty();
            // Nothing is sent when no death survives the filtering.
            if (OutgoingSnapshot.Count == 0) {
                return;
            }
            OutgoingSnapshot.Write(SnapshotWriter);
            // The trace line is written only when the send succeeds.
            if (BloodFXNet.SendToClient(clientId, "ZENRIRIX.BloodFX.GibSnapshot.v1", SnapshotWriter)) {
                BloodFXBootstrap.Trace(TracePrefix +
                    $"Sent client {clientId} {OutgoingSnapshot.Count} gib death(s) in progress ({SnapshotWriter.Length} bytes).");
            }
        }

        private static void OnClientLeft(ulong clientId) {
            // Drops every ledger entry the leaving client owns; slot-based cleanup is done
            // separately by OnSlotDisconnected.
            Ledger.InvalidateOwner(clientId);
        }

        // ---- Client results ---------------------------------------------------

        private static void OnOutcome(ulong sender, ref BloodFXWireReader reader) {
            if (!BloodFXGibOutcome.TryRead(ref reader, out BloodFXGibOutcome outcome)) {
                WarnDropOnce(ref _outcomeDropWarned, "Dropped a malformed gib outcome from the host.");
                return;
            }
            // The duplicate check comes before the handler lookup, so a repeated outcome of an
            // unknown kind is not warned about twice.
            if (!Seen.TryAdd(outcome.DeathId)) {
                BloodFXBootstrap.Trace(TracePrefix +
                    $"Gib death #{outcome.DeathId} already shown; duplicate ignored.");
                return;
            }
            if (!BloodFXGibKindRegistry.TryGet(outcome.Kind, out IBloodFXGibKindHandler handler)) {
                WarnDropOnce(ref _outcomeKindWarned,
                    $"Dropped gib death #{outcome.DeathId}: its {BloodFXGibKinds.ConfigName(outcome.Kind)} outcome " +
                    "is not in this build.");
                return;
            }
            // Re-placed against this client's own elevator transform before being shown.
            BloodFXGibOutcome world = ToWorldFrame(outcome);
            handler.ShowOutcome(in world);
        }

        private static void OnSnapshot(ulong sender, ref BloodFXWireReader reader) {
            // A malformed snapshot is dropped whole; none of its entries are spawned.
            if (!IncomingSnapshot.TryRead(ref reader)) {
                WarnDropOnce(ref _snapshotDropWarned, "Dropped a malformed gib snapshot from the host.");
                return;
            }
            int fresh = 0;
            int pieces = 0;
            for (int i = 0; i < IncomingSnapshot.Count; i++) {
                BloodFXGibSnapshot.Entry entry = IncomingSnapshot[i];
                // Deaths this client already showed, through an outcome or an earlier snapshot,
                // are skipped, so the fresh count covers only new ones.
                if (!Seen.TryAdd(entry.DeathId)) {
                    continue;
                }
                fresh++;
                // Pieces are placed at rest instead of replaying the burst; the total counts
                // whatever SpawnAtRest reports for each entry.
                pieces += BloodFXGibPieces.SpawnAtRest(entry);
            }
            BloodFXBootstrap.Trace(TracePrefix +
                $"Join snapshot: {fresh} gib death(s) in progress, {pieces} piece(s) placed.");
        }

        // ---- Round / session --------------------------------------------------

        private static void OnRoundCleared() {
            // End of round: returns every piece and empties the ledger, the Seen set, pending
            // sources, the kind notices, spill state and the partial stash.
            BloodFXGibPieces.ReturnAll();
            Ledger.Clear();
            Seen.Clear();
            BloodFXGibPending.Clear();
            BloodFXGibKindNotice.Reset();
            SpillHandler.Clear();
            BloodFXGibSpillHooks.Clear();
            BloodFXGibPartialClaimStash.Clear();
        }

        private static void OnSessionReset() {
            // Unlike a round clear, a session reset keeps the ledger, the Seen set and the spawned
            // pieces, but restarts local death ids at 1.
            BloodFXGibPending.Clear();
            _deathCounter = 0;
            SpillHandler.Clear();
            BloodFXGibSpillHooks.Clear();
            BloodFXGibPartialClaimStash.Clear();
        }

        /// <summary>
        /// Pieces tick on every machine; spill scheduling and ledger upkeep run only on the host,
        /// and only when they have work.
        /// </summary>
        private static void Tick() {
            BloodFXGibPieces.Tick();
            if (SpillHandler.PendingCount > 0 && BloodFXNet.IsHost) {
                SpillHandler.Tick(Now);
            }
            if (!Ledger.HasSlotWork || !BloodFXNet.IsHost) {
                return;
            }
            double now = Now;
            ExpiredHolds.Clear();
            // Each expired hold gets its own Info line naming the slot.
            if (Ledger.ExpireHeld(now, ExpiredHolds) > 0) {
                for (int i = 0; i < ExpiredHolds.Count; i++) {
                    BloodFXBootstrap.Log?.LogInfo(
                        $"{LogPrefix}A gib claim for slot {ExpiredHolds[i]} saw no matching death on the host within " +
                        "2s; no pieces shown.");
                }
            }
            // Ages out death records after the holds are handled.
            Ledger.ExpireRecords(now);

            // A slot the host has watched live again is no longer dead.
            StartOfRound round = StartOfRound.Instance;
            if (round == null || round.allPlayerScripts == null) {
                return;
            }
            PlayerControllerB[] players = round.allPlayerScripts;
            // Checks only slots that both the player array and the ledger can hold; with 8 player
            // scripts and a capacity of 4, only slots 0–3 are visited.
            int live = Math.Min(players.Length, Ledger.SlotCapacity);
            for (int slot = 0; slot < live; slot++) {
                PlayerControllerB candidate = players[slot];
                // Only recorded slots whose player is present and alive again are voided.
                if (!Ledger.HasRecord(slot) || candidate == null || candidate.isPlayerDead) {
                    continue;
                }
                // A kept-body record nobody claimed is voided without a trace line.
                bool unfinishedRescue = Ledger.HasUnclaimedKeptBodyRecord(slot);
                Ledger.InvalidateSlot(slot);
                if (!unfinishedRescue) {
                    BloodFXBootstrap.Trace(TracePrefix + $"Slot {slot} is alive again; its gib record is void.");
                }
            }
        }

        // ---- Ship-local frame -------------------------------------------------

        private static BloodFXGibClaim ToShipFrame(in BloodFXGibClaim world, Transform elevator) {
            // Called only with a non-null elevator; the result is flagged as being in ship space.
            WorldToShip(elevator, world.Position, world.Yaw, world.Velocity,
                out BloodFXGibVec3 position, out float yaw, out BloodFXGibVec3 velocity);
            return world.WithPose(position, yaw, velocity, shipSpace: true);
        }

        /// <summary>
        /// Claims not flagged in-ship pass through unchanged.
        /// </summary>
        private static BloodFXGibClaim ToWorldFrame(in BloodFXGibClaim wire) {
            if (!wire.InShip) {
                return wire;
            }
            Transform elevator = ResolveElevator();
            // Without a local elevator, the coordinates stay as received and the in-ship flag is
            // cleared.
            if (elevator == null) {
                return wire.WithPose(wire.Position, wire.Yaw, wire.Velocity, shipSpace: false);
            }
            ShipToWorld(elevator, wire.Position, wire.Yaw, wire.Velocity,
                out BloodFXGibVec3 position, out float yaw, out BloodFXGibVec3 velocity);
            // The in-ship flag stays set on the world-space result.
            return wire.WithPose(position, yaw, velocity, shipSpace: true);
        }

        /// <summary>
        /// Outcomes not flagged in-ship pass through. Without an elevator the pose is kept and the
        /// flag cleared; otherwise the pose is moved into the ship frame.
        /// </summary>
        private static BloodFXGibOutcome ToShipFrame(in BloodFXGibOutcome world) {
            if (!world.InShip) {
                return world;
            }
            Transform elevator = ResolveElevator();
            if (elevator == null) {
                return world.WithPose(world.Position, world.Yaw, world.Velocity, shipSpace: false);
            }
            WorldToShip(elevator, world.Position, world.Yaw, world.Velocity,
                out BloodFXGibVec3 position, out float yaw, out BloodFXGibVec3 velocity);
            return world.WithPose(position, yaw, velocity, shipSpace: true);
        }

        /// <summary>
        /// Mirror of the outcome ToShipFrame. The flag stays set after conversion, so a later
        /// ToShipFrame on the result converts it again.
        /// </summary>
        private static BloodFXGibOutcome ToWorldFrame(in BloodFXGibOutcome wire) {
            if (!wire.InShip) {
                return wire;
            }
            Transform elevator = ResolveElevator();
            if (elevator == null) {
                return wire.WithPose(wire.Position, wire.Yaw, wire.Velocity, shipSpace: false);
            }
            ShipToWorld(elevator, wire.Position, wire.Yaw, wire.Velocity,
                out BloodFXGibVec3 position, out float yaw, out BloodFXGibVec3 velocity);
            return wire.WithPose(position, yaw, velocity, shipSpace: true);
        }

        private static void WorldToShip(Transform elevator, in BloodFXGibVec3 position, float yaw, in BloodFXGibVec3 velocity,
            out BloodFXGibVec3 localPosition, out float localYaw, out BloodFXGibVec3 localVelocity) {
            // The position uses the full inverse transform and the velocity the direction-only
            // inverse. Yaw is a plain subtraction: with the elevator at 90° and the player at
            // 120°, the local yaw is 30°.
            localPosition = ToGib(elevator.InverseTransformPoint(ToVector(position)));
            localYaw = yaw - elevator.eulerAngles.y;
            localVelocity = ToGib(elevator.InverseTransformDirection(ToVector(velocity)));
        }

        private static void ShipToWorld(Transform elevator, in BloodFXGibVec3 localPosition, float localYaw, in BloodFXGibVec3 localVelocity,
            out BloodFXGibVec3 position, out float yaw, out BloodFXGibVec3 velocity) {
            // Exact inverse of WorldToShip: local yaw 30° on an elevator at 90° gives back 120°.
            position = ToGib(elevator.TransformPoint(ToVector(localPosition)));
            yaw = localYaw + elevator.eulerAngles.y;
            velocity = ToGib(elevator.TransformDirection(ToVector(localVelocity)));
        }

        // ---- World lookups ----------------------------------------------------

        private static PlayerControllerB PlayerAt(int slot) {
            // Returns null for negative or out-of-range slots and when no round exists; the entry
            // itself may still be null.
            StartOfRound round = StartOfRound.Instance;
            if (round == null || round.allPlayerScripts == null || slot < 0 || slot >= round.allPlayerScripts.Length) {
                return null;
            }
            return round.allPlayerScripts[slot];
        }

        private static Transform ResolveElevator() {
            StartOfRound round = StartOfRound.Instance;
            return round != null ? round.elevatorTransform : null;
        }

        // The flags a player death carries on the wire: BodyKept when a body spawns,
        // plus Sliced when the death animation is the ragdoll's sliced one.
        private static BloodFXGibDeathFlags DeathFlagsFor(bool spawnBody, int deathAnimation) {
            // Without a body, the flags are None whatever the death animation.
            if (!spawnBody) {
                return BloodFXGibDeathFlags.None;
            }
            // If the ragdoll indices cannot be resolved, or the sliced index is negative, a kept
            // body is flagged BodyKept alone.
            BloodFXGibRagdollIndices indices = BloodFXGibPartialHandler.Indices != null
                ? BloodFXGibPartialHandler.Indices()
                : BloodFXGibRagdollIndices.Unresolved;
            if (indices.Sliced < 0 || deathAnimation != indices.Sliced) {
                return BloodFXGibDeathFlags.BodyKept;
            }
            return BloodFXGibDeathFlags.BodyKept | BloodFXGibDeathFlags.Sliced;
        }

        /// <summary>
        /// Next never sets bit 31, so shifting one value left lets bit 31 vary, and XOR with a
        /// second value fills bit 0.
        /// </summary>
        private static uint NextSeed() {
            return unchecked((uint)(Seeds.Next() << 1 ^ Seeds.Next()));
        }

        /// <summary>
        /// Values outside CauseOfDeath print as numbers; for example, 99 gives "99".
        /// </summary>
        private static string CauseName(int cause) {
            return Enum.IsDefined(typeof(CauseOfDeath), cause)
                ? ((CauseOfDeath)cause).ToString()
                : cause.ToString();
        }

        /// <summary>
        /// For example, cause 99 with source key "k" reads "99, source k"; a null or empty key
        /// leaves only the cause.
        /// </summary>
        private static string Describe(int cause, string sourceKey) {
            return string.IsNullOrEmpty(sourceKey)
                ? CauseName(cause)
                : CauseName(cause) + ", source " + sourceKey;
        }

        /// <summary>
        /// Any verdict not listed, such as one with nothing held to resolve, gets the default text.
        /// </summary>
        private static string Explain(BloodFXGibClaimVerdict verdict) {
            switch (verdict) {
                case BloodFXGibClaimVerdict.NotSlotOwner:
                    return "that client does not control the slot, or did not when it died";
                case BloodFXGibClaimVerdict.AlreadyClaimed:
                    return "that death already has its pieces";
                case BloodFXGibClaimVerdict.HoldOccupied:
                    return "another claim for the slot is already waiting for its death";
                case BloodFXGibClaimVerdict.HoldExpired:
                    return "it waited more than 2s for its death";
                case BloodFXGibClaimVerdict.WindowExpired:
                    return "the death is more than 10s old";
                case BloodFXGibClaimVerdict.SlotAlive:
                    return "the slot is alive again";
                case BloodFXGibClaimVerdict.CauseMismatch:
                    return "the host saw that slot die of another cause";
                case BloodFXGibClaimVerdict.UnknownEpoch:
                    return "its policy epoch is not one of the host's last 16 policies";
                case BloodFXGibClaimVerdict.KindMismatch:
                    return "under that epoch's rules the host gives that death another outcome";
                case BloodFXGibClaimVerdict.BodyMismatch:
                    return "the host saw that death keep its body where that outcome needs it gone, or the other way round";
                default:
                    return "nothing was waiting for it";
            }
        }

        // Refusals are an expected path, so the first of each kind logs at Info and
        // the rest at Trace.
        private static void LogRefusal(BloodFXGibClaimVerdict verdict, string message) {
            // A verdict whose integer value falls outside the array skips the Info line and goes
            // straight to Trace.
            int index = (int)verdict;
            if (index >= 0 && index < RefusalLogged.Length && !RefusalLogged[index]) {
                RefusalLogged[index] = true;
                BloodFXBootstrap.Log?.LogInfo($"{LogPrefix}{message} Further refusals of this kind are logged only with Debug Logging.");
            } else {
                BloodFXBootstrap.Trace(TracePrefix + message);
            }
        }

        private static void WarnDropOnce(ref bool warned, string message) {
            // The first drop logs as a warning, the rest only at Trace.
            if (warned) {
                BloodFXBootstrap.Trace(TracePrefix + message);
            } else {
                warned = true;
                BloodFXBootstrap.Log?.LogWarning($"{LogPrefix}{message} Further drops are logged only with Debug Logging.");
            }
        }

        /// <summary>
        /// Conversions between Unity vectors and the gib wire vector; they copy the components as
        /// they are.
        /// </summary>
        private static BloodFXGibVec3 ToGib(Vector3 value) {
            return new BloodFXGibVec3(value.x, value.y, value.z);
        }

        private static Vector3 ToVector(in BloodFXGibVec3 value) {
            return new Vector3(value.X, value.Y, value.Z);
        }

        // ---- Spill (giant mouth and bloom cloud) ------------------------------
        //
        // Anchor resolution, publish, and frame conversion are local; this block
        // binds them to the shared handler and owns its wire.

        private static readonly BloodFXGibSpillHandler SpillHandler =
            new BloodFXGibSpillHandler(new SpillScene());
        /// <summary>
        /// Spill messages get their own writer, separate from the claim, outcome and snapshot
        /// writers.
        /// </summary>
        private static readonly BloodFXWireWriter SpillWriter = new BloodFXWireWriter(60);

        /// <summary>
        /// Oldest giant track, in seconds, that TryGetGiantAnchor may use for the mouth style.
        /// </summary>
        private const double GiantTrackMaxAgeSeconds = 3d;

        // Sources schedule deferred bursts on the same clock the handler ticks on.
        internal static double SpillClock => Now;

        /// <summary>
        /// Connects the shared spill handler to this class's clock, anchor lookups and publish
        /// path.
        /// </summary>
        private sealed class SpillScene : IBloodFXGibSpillScene {
            public double Now => BloodFXGibNetwork.Now;

            public bool TryResolveAnchor(
                BloodFXGibSpillStyle style, int slot, in BloodFXGibVec3 deathPlace,
                out BloodFXGibSpillAnchor anchor) {
                // Mouth spills anchor to a tracked giant; every other style looks for a nearby
                // bloom enemy.
                return style == BloodFXGibSpillStyle.Mouth
                    ? BloodFXGibSpillHooks.TryGetGiantAnchor(slot, in deathPlace, Now,
                        GiantTrackMaxAgeSeconds, out anchor)
                    : BloodFXGibNetwork.TryGetBloomAnchor(slot, in deathPlace, out anchor);
            }

            public void Publish(in BloodFXGibSpill spill) {
                BloodFXGibNetwork.PublishSpill(in spill);
            }
        }

        private static bool _spillDropWarned;

        /// <summary>
        /// Client receipt of a spill: a malformed message warns once, and a death already seen is
        /// skipped before conversion.
        /// </summary>
        private static void OnSpill(ulong sender, ref BloodFXWireReader reader) {
            if (!BloodFXGibSpill.TryRead(ref reader, out BloodFXGibSpill spill)) {
                WarnDropOnce(ref _spillDropWarned, "Dropped a malformed gib spill from the host.");
                return;
            }
            if (!Seen.TryAdd(spill.DeathId)) {
                BloodFXBootstrap.Trace(TracePrefix +
                    $"Spill death #{spill.DeathId} already shown; duplicate ignored.");
                return;
            }
            BloodFXGibSpill world = ToWorldFrame(in spill);
            ShowSpill(in world);
        }

        /// <summary>
        /// Marks the death as seen first, so publishing the same death twice does nothing the
        /// second time.
        /// </summary>
        private static void PublishSpill(in BloodFXGibSpill spill) {
            if (!Seen.TryAdd(spill.DeathId)) {
                BloodFXBootstrap.Trace(TracePrefix +
                    $"Spill death #{spill.DeathId} already shown; not published again.");
                return;
            }
            // Only the wire copy is moved into the ship frame; the host's own burst below uses the
            // world-frame spill.
            BloodFXGibSpill shipped = ToShipFrame(spill);
            shipped.Write(SpillWriter);
            // Only clients supporting the Spill kind receive it.
            BloodFXNet.SendToClients("ZENRIRIX.BloodFX.GibSpill.v1", SpillWriter,
                BloodFXCapabilities.Gib | BloodFXCapabilities.GibRules |
                BloodFXKindCapabilities.ForKindMask(BloodFXGibKinds.Bit(BloodFXGibKind.Spill)));
            // The host shows its own burst directly: it never receives its own send.
            ShowSpill(spill);
        }

        /// <summary>
        /// The burst starts from the anchor's current pose when this machine has that anchor
        /// spawned, and from the fallback place of death otherwise.
        /// </summary>
        private static void ShowSpill(in BloodFXGibSpill world) {
            // The anchor's current pose places the burst; without it the place of
            // death is used.
            bool anchorFound = TryGetSpillAnchorWorld(world.AnchorId, world.AnchorOffset, out BloodFXGibVec3 anchorWorld);
            bool usedAnchor;
            // Origin may still choose the fallback even when an anchor was found; usedAnchor
            // reports the choice actually made.
            BloodFXGibVec3 origin = BloodFXGibSpillLayout.Origin(
                anchorFound, anchorWorld, world.Fallback, out usedAnchor);
            Vector3 center = ToVector(origin);
            int spawned = BloodFXGibPieces.SpawnSpill(world, center);
            BloodFXBootstrap.Log?.LogInfo(
                $"{LogPrefix}Spill death #{world.DeathId} ({world.Style}): {spawned}/{world.ChunkCount} chunk(s) from " +
                DescribeSpillOrigin(world, anchorFound, anchorWorld, usedAnchor) +
                " at " + BloodFXDirector.Format(center) + ".");
        }

        /// <summary>
        /// Picks the log wording: the anchor if it was used, then no anchor, then an anchor not
        /// spawned here, and finally the distance between the found anchor and the fallback.
        /// </summary>
        private static string DescribeSpillOrigin(in BloodFXGibSpill world, bool anchorFound,
            in BloodFXGibVec3 anchorWorld, bool usedAnchor) {
            if (usedAnchor) {
                return $"anchor {world.AnchorId}";
            }
            if (world.AnchorId == 0) {
                return "the place of death (no anchor)";
            }
            if (!anchorFound) {
                return $"the place of death (anchor {world.AnchorId} is not spawned here)";
            }
            return $"the place of death (anchor {world.AnchorId} is {BloodFXGibVec3.Distance(anchorWorld, world.Fallback):0.#} m away)";
        }

        private static bool TryGetSpillAnchorWorld(ulong anchorId, in BloodFXGibVec3 offset,
            out BloodFXGibVec3 world) {
            world = default;
            // An anchor id of 0 means no anchor.
            if (anchorId == 0) {
                return false;
            }
            NetworkManager net = NetworkManager.Singleton;
            // The anchor must be a spawned network object on this machine; clients that have not
            // spawned it fall back to the place of death.
            if (net == null || net.SpawnManager == null ||
                !net.SpawnManager.SpawnedObjects.TryGetValue(anchorId, out NetworkObject anchor) ||
                anchor == null) {
                return false;
            }
            // The offset is local to the anchor, so it follows the anchor's current pose.
            world = ToGib(anchor.transform.TransformPoint(ToVector(offset)));
            return true;
        }

        // ---- Spill: cloud-source anchor (CadaverBloom) ------------------------

        private static bool TryGetBloomAnchor(int slot, in BloodFXGibVec3 deathPlace, out BloodFXGibSpillAnchor anchor) {
            // Looks for the closest live, spawned bloom enemy bursting this player near the place
            // of death.
            anchor = default;
            PlayerControllerB player = PlayerAt(slot);
            RoundManager round = RoundManager.Instance;
            if (player == null || round == null || round.SpawnedEnemies == null) {
                return false;
            }
            System.Collections.Generic.List<EnemyAI> enemies = round.SpawnedEnemies;
            UnityEngine.Vector3 place = ToVector(deathPlace);
            ulong bestId = 0;
            float best = float.MaxValue;
            for (int i = 0; i < enemies.Count; i++) {
                CadaverBloomAI bloom = enemies[i] as CadaverBloomAI;
                if (bloom == null || bloom == null || bloom.isEnemyDead || bloom.burstPlayer != player) {
                    continue;
                }
                NetworkObject network = bloom.NetworkObject;
                if (network == null || !network.IsSpawned) {
                    continue;
                }
                float distanceSquared = (bloom.transform.position - place).sqrMagnitude;
                // 36 is the squared radius, so only blooms within 6 m count; the strict comparison
                // with the best distance keeps the first of equally close blooms.
                if (distanceSquared > 36f || distanceSquared >= best) {
                    continue;
                }
                best = distanceSquared;
                bestId = network.NetworkObjectId;
            }
            // An id of 0 means no bloom qualified.
            if (bestId == 0) {
                return false;
            }
            // The offset is local to the bloom, BloomAnchorHeight above its origin.
            anchor = new BloodFXGibSpillAnchor(bestId, new BloodFXGibVec3(0f, BloomAnchorHeight, 0f));
            return true;
        }

        private const float BloomAnchorHeight = 1f;

        // ---- Spill frame helpers ----------------------------------------------

        private static BloodFXGibSpill ToShipFrame(in BloodFXGibSpill world) {
            // Only the fallback position is converted for spills; yaw and velocity are passed as
            // zero and their results discarded.
            if (!world.InShip) {
                return world;
            }
            Transform elevator = ResolveElevator();
            if (elevator == null) {
                return world.WithFallback(world.Fallback, inShip: false);
            }
            WorldToShip(elevator, world.Fallback, 0f, default, out BloodFXGibVec3 position, out float _, out BloodFXGibVec3 __);
            return world.WithFallback(position, inShip: true);
        }

        /// <summary>
        /// Mirror of the spill ToShipFrame: only the fallback returns to world space, and the
        /// in-ship flag is cleared when no elevator exists.
        /// </summary>
        private static BloodFXGibSpill ToWorldFrame(in BloodFXGibSpill wire) {
            if (!wire.InShip) {
                return wire;
            }
            Transform elevator = ResolveElevator();
            if (elevator == null) {
                return wire.WithFallback(wire.Fallback, inShip: false);
            }
            ShipToWorld(elevator, wire.Fallback, 0f, default, out BloodFXGibVec3 position, out float _, out BloodFXGibVec3 __);
            return wire.WithFallback(position, inShip: true);
        }
    }
}
