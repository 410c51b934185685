using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace TelviVia.Experience.BloodFX
{
    // Impact-time limb tears. On the host, a fresh corpse's limb parts report their collisions while the
    // corpse is armed; a contact the rules let through tears that limb, is recorded in the ledger and is
    // broadcast to capable clients. Every machine queues the tear until its own ragdoll for that slot is
    // ready, then applies it.
    internal static class BloodFXGibImpactNetwork
    {
        private const string LogPrefix = "[TelviVia.BloodFX.Gib] ";
        private const string TracePrefix = "GibTear: ";

        // The bodyParts index that never arms a sentinel.
        private const int PinBodyPart = 5;
        // A sentinel's ChainMask is a 31-bit part mask, one bit per bodyParts index.
        private const int MaxMaskedParts = 31;
        // Spreads the tear seed per limb.
        private const uint SeedSalt = 0x5BD1E995u;

        // Host-side record of the committed impact tears per slot.
        private static readonly BloodFXGibImpactLedger Ledger = new BloodFXGibImpactLedger();
        private static readonly BloodFXGibTearQueue Queue = new BloodFXGibTearQueue();
        private static readonly BloodFXWireWriter Writer = new BloodFXWireWriter(BloodFXWire.GibTear.MaxPayloadBytes);
        // Host-only: corpses with a window still open.
        private static readonly List<BloodFXGibImpactCorpse> Armed = new List<BloodFXGibImpactCorpse>(4);
        // Reused by Tick for the queue's drain results.
        private static readonly List<BloodFXGibTear> Ready = new List<BloodFXGibTear>(4);
        private static readonly List<BloodFXGibTear> Expired = new List<BloodFXGibTear>(4);
        private static readonly List<BloodFXGibTear> Voided = new List<BloodFXGibTear>(4);
        // The classifier's name buffer, reused so a death does not allocate one.
        private static readonly List<string> NamesUpward = new List<string>(8);
        private static readonly Func<int, BloodFXGibTearSlotView> SlotView = ViewOf;

        private static bool _installed;
        private static bool _dropWarned;

        // The game's scaled clock, used for the corpse's impact window.
        private static double Now { get { return Time.timeAsDouble; } }

        // The unscaled clock, used for the queue's readiness timeout.
        private static double RealNow { get { return Time.realtimeSinceStartupAsDouble; } }

        internal static void Install(Harmony harmony)
        {
            if (_installed)
            {
                return;
            }
            _installed = true;

            BloodFXNet.RegisterHandler("ZENRIRIX.BloodFX.GibTear.v1", OnMessage);
            BloodFXNet.RoundCleared += Clear;
            BloodFXNet.SessionReset += Clear;
            BloodFXRuntimeDriver.AddTick(Tick);

            try
            {
                harmony.PatchAll(typeof(BloodFXGibImpactPatches));
            }
            catch (Exception exception)
            {
                BloodFXBootstrap.Log?.LogWarning(LogPrefix + "Impact tear patch failed (" + exception.GetType().Name
                    + ": " + exception.Message + "); as host this machine never tears limbs on impact, other hosts'"
                    + " tears still show.");
            }
        }

        // Runs after DeadBodyInfo.Start. On the host with impact tears on, every limb part of the corpse gets
        // a sentinel that reports its collisions.
        internal static void OnCorpseStarted(DeadBodyInfo body)
        {
            if (body == null || !BloodFXNet.IsHost)
            {
                return;
            }

            BloodFXPolicy policy = BloodFXNet.Policy;
            if (!policy.GibAllowed || !policy.HasImpactRules || !policy.Impact.IsOn)
            {
                return;
            }

            int slot = body.playerObjectId;
            PlayerControllerB player = PlayerAt(slot);
            Rigidbody[] parts = body.bodyParts;
            if (player == null || body.playerScript == null || parts == null)
            {
                return;
            }

            // Parts the classifier names no limb arm nothing. A corpse whose head is already gone or burst
            // never arms its head.
            BloodFXGibRagdollVariant variant = BloodFXGibPartialVariants.Classify(body.gameObject.name);
            bool headInFlight = variant == BloodFXGibRagdollVariant.HeadGone || variant == BloodFXGibRagdollVariant.HeadBurst;
            // A corpse with more than 31 parts arms only the first 31 of them.
            int partCount = Math.Min(parts.Length, MaxMaskedParts);
            BloodFXGibPartialLimb[] limbsOf = new BloodFXGibPartialLimb[partCount];
            for (int index = 0; index < partCount; index++)
            {
                if (index == PinBodyPart || parts[index] == null)
                {
                    continue;
                }
                BloodFXGibPartialLimb limb = LimbOfPart(parts[index].transform, body.transform);
                if (limb == BloodFXGibPartialLimb.None || (headInFlight && limb == BloodFXGibPartialLimb.Head))
                {
                    continue;
                }
                limbsOf[index] = limb;
            }

            BloodFXGibImpactCorpse corpse = new BloodFXGibImpactCorpse(body, slot, Now);
            for (int index = 0; index < partCount; index++)
            {
                BloodFXGibPartialLimb limb = limbsOf[index];
                if (limb == BloodFXGibPartialLimb.None)
                {
                    continue;
                }
                // Every part of the same limb gets the same chain mask. A hit on any of them can
                // then test whether the attached part is on its limb.
                int chain = ChainMaskOf(limbsOf, limb);
                BloodFXGibImpactSentinel sentinel = parts[index].gameObject.AddComponent<BloodFXGibImpactSentinel>();
                sentinel.Init(corpse, parts[index], limb, chain);
                corpse.Sentinels.Add(sentinel);
            }

            if (corpse.Sentinels.Count == 0)
            {
                BloodFXBootstrap.Trace(TracePrefix + $"Slot {slot}'s corpse '{body.gameObject.name}' has no limb part to arm.");
                return;
            }

            // Armed is set only after every sentinel exists, so no partial corpse forwards
            // contacts.
            corpse.Armed = true;
            Armed.Add(corpse);
            BloodFXBootstrap.Trace(TracePrefix + $"Armed slot {slot}'s corpse '{body.gameObject.name}' ({corpse.Sentinels.Count} part(s)), "
                + "impact tears " + policy.Impact.Describe() + ".");
        }

        // A sentinel's collision on the host: build the contact, let the rules decide, and tear on a fire.
        internal static void OnHostContact(BloodFXGibImpactSentinel sentinel, Collision collision)
        {
            BloodFXGibImpactCorpse corpse = sentinel.Corpse;
            DeadBodyInfo body = corpse.Body;
            if (body == null || sentinel.Part == null || !BloodFXNet.IsHost)
            {
                return;
            }

            BloodFXPolicy policy = BloodFXNet.Policy;
            BloodFXGibImpactRules rules = policy.GibAllowed && policy.HasImpactRules ? policy.Impact : BloodFXGibImpactRules.Off;

            // The floor flag: a layer-12 collider or one under the corpse's root.
            Collider other = collision.collider;
            // A hit on the corpse's own colliders counts as floor, the same as a layer-12
            // collider.
            bool floor = other != null && (other.gameObject.layer == 12 || other.transform.IsChildOf(corpse.Root));

            bool pinnedOrHeld = IsPinnedOrHeld(body);
            int attachedIndex = IndexOfPart(body.bodyParts, body.attachedLimb);
            // The bound check keeps the shift inside the 31-bit mask.
            bool attached = attachedIndex >= 0 && attachedIndex < MaxMaskedParts
                && (sentinel.ChainMask & (1 << attachedIndex)) != 0;

            Vector3 normal = default;
            Vector3 point = sentinel.Part.position;
            if (collision.contactCount > 0)
            {
                ContactPoint contact = collision.GetContact(0);
                normal = contact.normal;
                point = contact.point;
            }

            // Limbs already gone on the ragdoll or already committed in the ledger.
            BloodFXGibPartialLimb torn = BloodFXGibPartialBody.TornLimbsOf(body) | Ledger.TornLimbs(corpse.Slot, corpse.BodyId);
            BloodFXGibImpactContact contact2 = new BloodFXGibImpactContact(sentinel.Limb,
                (float)(Now - corpse.SpawnedAt), torn, Ledger.TearCount(corpse.Slot, corpse.BodyId),
                pinnedOrHeld, attached, sentinel.Part.isKinematic, floor, ToGib(collision.relativeVelocity), ToGib(normal));

            if (BloodFXGibImpactDecision.Decide(in rules, in contact2) != BloodFXGibDecision.Fire)
            {
                return;
            }

            Tear(corpse, sentinel, in rules, in policy, in contact2, point);
        }

        // Commits the limb in the ledger under the corpse's death id, broadcasts the tear to capable clients
        // and queues it locally.
        private static void Tear(BloodFXGibImpactCorpse corpse, BloodFXGibImpactSentinel sentinel, in BloodFXGibImpactRules rules,
            in BloodFXPolicy policy, in BloodFXGibImpactContact contact, Vector3 point)
        {
            // Later tears of the same body reuse the first tear's death id, so the ledger accepts
            // them as the same death.
            uint deathId = Ledger.DeathIdOf(corpse.Slot, corpse.BodyId);
            if (deathId == 0u)
            {
                deathId = BloodFXGibNetwork.IssueImpactDeathId();
            }

            if (!Ledger.TryTear(corpse.Slot, corpse.BodyId, deathId, sentinel.Limb, rules.MaxLimbs, out byte sequence))
            {
                return;
            }

            PlayerControllerB player = PlayerAt(corpse.Slot);
            // For example, a limb byte of 3 and sequence 2 give a seed of deathId ^ (3*SeedSalt) ^
            // 2. The second tear of a limb differs from the first, and two limbs differ from each
            // other.
            BloodFXGibTear tear = new BloodFXGibTear(deathId, corpse.Slot, sentinel.Limb, sequence,
                // One seed per death, limb and sequence.
                BloodFXGibRoll.Mix(deathId ^ (byte)sentinel.Limb * SeedSalt ^ sequence),
                ToGib(point), BloodFXGibClaim.QuantizeVelocity(ToGib(sentinel.Part.velocity)),
                player != null ? player.currentSuitID : 0, policy.GibPieceLifetimeSeconds);

            tear.Write(Writer);
            bool sent = BloodFXNet.SendToClients("ZENRIRIX.BloodFX.GibTear.v1", Writer,
                BloodFXCapabilities.Partial | BloodFXCapabilities.ImpactTear, BloodFXFeatures.GibImpactTear);

            BloodFXBootstrap.Trace(TracePrefix + $"Slot {corpse.Slot}'s {tear.Limb} tore on impact "
                + $"({BloodFXGibImpactDecision.NormalSpeed(contact.RelativeVelocity, contact.Normal):0.#} m/s along the hit, "
                + $"{contact.SecondsSinceSpawn:0.##}s after spawn): death #{deathId}, tear {sequence}/{rules.MaxLimbs}, "
                + (sent ? "sent to the capable clients." : "shown on the host only."));

            // On the host the view is built from the corpse itself, so the host's own tear always
            // matches its current body.
            BloodFXGibTearSlotView view = new BloodFXGibTearSlotView(true, corpse.BodyId, true);
            Enqueue(in tear, in view);

            // A corpse that reached its cap stops listening.
            if (sequence >= rules.MaxLimbs)
            {
                Disarm(corpse, "it lost its max limbs");
            }
        }

        // Adds the impact tears to a joining peer's replays. One Count check when nothing was torn.
        internal static void MergeForJoin(List<BloodFXGibPartialMessage> replays, byte peerKindMask, ulong clientId)
        {
            if (Ledger.Count == 0)
            {
                return;
            }

            // A peer without the feature gets only replay shapes that are valid on their own.
            bool peerReadsMergedReplays = (BloodFXNet.FeaturesOf(clientId) & BloodFXFeatures.GibImpactTear) != 0;
            Ledger.MergeForJoin(replays, peerKindMask, peerReadsMergedReplays);
        }

        // True while the ledger holds at least one impact tear.
        internal static bool HasTornLimbs
        {
            get { return Ledger.Count > 0; }
        }

        // The slot's impact memory, armed corpses and queued tears are dropped.
        internal static void OnSlotGone(int slot)
        {
            Ledger.RemoveSlot(slot);
            // The loop runs backwards because Disarm removes the corpse from Armed.
            for (int index = Armed.Count - 1; index >= 0; index--)
            {
                if (Armed[index].Slot == slot)
                {
                    Disarm(Armed[index], "its player left");
                }
            }

            int dropped = Queue.DropSlot(slot);
            if (dropped > 0)
            {
                BloodFXBootstrap.Trace(TracePrefix + $"Slot {slot} left or went to a joiner; dropped {dropped} queued tear(s).");
            }
        }

        // The peer side: read the host's tear and queue it against the slot's current state.
        private static void OnMessage(ulong sender, ref BloodFXWireReader reader)
        {
            if (!BloodFXGibTear.TryRead(ref reader, out BloodFXGibTear tear))
            {
                WarnDropOnce("Dropped a malformed impact tear message from the host.");
                return;
            }

            // The peer's view is taken when the message arrives. The queue then decides whether
            // the tear waits, applies or is voided.
            BloodFXGibTearSlotView view = ViewOf(tear.Slot);
            Enqueue(in tear, in view);
        }

        private static void Enqueue(in BloodFXGibTear tear, in BloodFXGibTearSlotView view)
        {
            if (!Queue.Enqueue(in tear, RealNow, in view))
            {
                BloodFXBootstrap.Trace(TracePrefix + $"Death #{tear.DeathId}'s {tear.Limb} is already shown or superseded; ignored.");
            }
        }

        // The client's clock: drain the queue against the local ragdoll state, and run the host's disarm sweep.
        private static void Tick()
        {
            if (Queue.Count > 0)
            {
                // The queue's timeout uses unscaled time, so a paused or slowed game still expires
                // stale tears.
                Queue.Drain(RealNow, SlotView, Ready, Expired, Voided);
                for (int index = 0; index < Ready.Count; index++)
                {
                    PlayerControllerB player = PlayerAt(Ready[index].Slot);
                    if (player != null)
                    {
                        BloodFXGibTear ready = Ready[index];
                        BloodFXGibPartialBody.ApplyImpactTear(player.deadBody, in ready);
                    }
                }

                for (int index = 0; index < Expired.Count; index++)
                {
                    BloodFXBootstrap.Trace(TracePrefix + $"Death #{Expired[index].DeathId}: slot {Expired[index].Slot} showed no ready ragdoll within "
                        + $"5s; its {Expired[index].Limb} stays on.");
                }
                for (int index = 0; index < Voided.Count; index++)
                {
                    BloodFXBootstrap.Trace(TracePrefix + $"Death #{Voided[index].DeathId}: slot {Voided[index].Slot} holds another corpse or is alive again; "
                        + $"its {Voided[index].Limb} tear is void.");
                }
                Ready.Clear();
                Expired.Clear();
                Voided.Clear();
            }

            if (Armed.Count > 0)
            {
                SweepArmed();
            }

            // The host forgets the tears of revived players, so a later joiner is not sent a
            // finished death.
            if (Ledger.Count > 0 && BloodFXNet.IsHost)
            {
                DropRevivedEntries();
            }
        }

        private static BloodFXGibTearSlotView ViewOf(int slot)
        {
            PlayerControllerB player = PlayerAt(slot);
            if (player == null)
            {
                return default;
            }
            DeadBodyInfo body = player.deadBody;
            if (body == null)
            {
                // A dead player with no body yet gives body id 0, which leaves the tear waiting
                // for the ragdoll.
                return new BloodFXGibTearSlotView(player.isPlayerDead, 0, false);
            }
            return new BloodFXGibTearSlotView(player.isPlayerDead, body.GetInstanceID(),
                body.playerObjectId == slot && body.playerScript != null);
        }

        // A corpse that no longer qualifies is disarmed once, for good.
        private static void SweepArmed()
        {
            BloodFXPolicy policy = BloodFXNet.Policy;
            bool rulesOn = BloodFXNet.IsHost && policy.GibAllowed && policy.HasImpactRules && policy.Impact.IsOn;
            double now = Now;

            for (int index = Armed.Count - 1; index >= 0; index--)
            {
                BloodFXGibImpactCorpse corpse = Armed[index];
                string reason = DisarmReason(corpse, rulesOn, policy.Impact.WindowSeconds, now);
                if (reason != null)
                {
                    Disarm(corpse, reason);
                }
            }
        }

        private static string DisarmReason(BloodFXGibImpactCorpse corpse, bool rulesOn, float windowSeconds, double now)
        {
            // Checks run in this order so that the first reason that matches is the one logged.
            if (!rulesOn)
            {
                return "impact tears are off";
            }

            DeadBodyInfo body = corpse.Body;
            if (body == null || body.deactivated || !body.gameObject.activeInHierarchy)
            {
                return "it despawned";
            }
            if (now - corpse.SpawnedAt > windowSeconds)
            {
                return "its window ended";
            }
            if (IsPinnedOrHeld(body))
            {
                return "it is pinned or held";
            }

            PlayerControllerB player = PlayerAt(corpse.Slot);
            // A reference to a different deadBody means the player died again with a new corpse,
            // so this corpse is stale.
            if (player == null || !player.isPlayerDead || player.deadBody != body)
            {
                return "its player is alive again";
            }

            return null;
        }

        private static void Disarm(BloodFXGibImpactCorpse corpse, string reason)
        {
            corpse.Disarm();
            Armed.Remove(corpse);
            BloodFXBootstrap.Trace(TracePrefix + $"Disarmed slot {corpse.Slot}'s corpse: {reason}.");
        }

        // A row whose slot's player is alive again belongs to a finished death, so it is forgotten.
        private static void DropRevivedEntries()
        {
            for (int index = Ledger.Count - 1; index >= 0; index--)
            {
                int slot = Ledger.SlotAt(index);
                PlayerControllerB player = PlayerAt(slot);
                if (player != null && !player.isPlayerDead && Ledger.RemoveSlot(slot))
                {
                    BloodFXBootstrap.Trace(TracePrefix + $"Slot {slot} is alive again; its impact tear record is void.");
                }
            }
        }

        private static void Clear()
        {
            for (int index = Armed.Count - 1; index >= 0; index--)
            {
                Armed[index].Disarm();
            }
            Armed.Clear();
            Ledger.Clear();
            Queue.Clear();
        }

        // A part's limb group, from the PART UP TO (never past) its own corpse root.
        private static BloodFXGibPartialLimb LimbOfPart(Transform part, Transform root)
        {
            NamesUpward.Clear();
            // The walk stops at the root so that names of the corpse's parents never decide the
            // limb.
            for (Transform t = part; t != null && t != root; t = t.parent)
            {
                NamesUpward.Add(t.name);
            }
            BloodFXGibPartialLimb limb = BloodFXGibImpactDecision.LimbOf(NamesUpward);
            NamesUpward.Clear();
            return limb;
        }

        // The masked indices that share one limb: the per-part chains the sentinels pass as their mask.
        private static int ChainMaskOf(BloodFXGibPartialLimb[] limbs, BloodFXGibPartialLimb limb)
        {
            int mask = 0;
            for (int index = 0; index < limbs.Length; index++)
            {
                if (limbs[index] == limb)
                {
                    mask |= 1 << index;
                }
            }
            return mask;
        }

        // Attached to something, or its grabbable body held by a player or an enemy.
        private static bool IsPinnedOrHeld(DeadBodyInfo body)
        {
            if (body.attachedTo != null)
            {
                return true;
            }
            GrabbableObject held = body.grabBodyObject;
            return held != null && (held.isHeld || held.isHeldByEnemy);
        }

        // The index of a part in the corpse's own bodyParts, or -1.
        private static int IndexOfPart(Rigidbody[] parts, Rigidbody part)
        {
            if (parts == null || part == null)
            {
                return -1;
            }
            for (int index = 0; index < parts.Length; index++)
            {
                if (System.Object.ReferenceEquals(parts[index], part))
                {
                    return index;
                }
            }
            return -1;
        }

        private static BloodFXGibVec3 ToGib(Vector3 value)
        {
            return new BloodFXGibVec3(value.x, value.y, value.z);
        }

        private static PlayerControllerB PlayerAt(int slot)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null || round.allPlayerScripts == null || slot < 0 || slot >= round.allPlayerScripts.Length)
            {
                return null;
            }
            return round.allPlayerScripts[slot];
        }

        // A warning logged once per session, then trace-only.
        private static void WarnDropOnce(string message)
        {
            if (_dropWarned)
            {
                BloodFXBootstrap.Trace(TracePrefix + message);
                return;
            }
            _dropWarned = true;
            BloodFXBootstrap.Log?.LogWarning(LogPrefix + message + " Further drops are logged only with Debug Logging.");
        }
    }

    // The impact tear's own Harmony patches, installed by BloodFXGibImpactNetwork.Install.
    [HarmonyPatch]
    internal static class BloodFXGibImpactPatches
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(DeadBodyInfo), "Start")]
        private static void StartPostfix(DeadBodyInfo __instance)
        {
            BloodFXGibImpactNetwork.OnCorpseStarted(__instance);
        }
    }
}
