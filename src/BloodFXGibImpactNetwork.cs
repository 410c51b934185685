using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace TelviVia.Experience.BloodFX
{
    /// <summary>
    /// Host impact tears for gib corpses: an armed corpse that is hit hard enough tears one
    /// limb off at the hit spot. The host judges the contact itself, records the tear in its
    /// ledger and broadcasts it; every peer queues the tear and applies it once the player's
    /// corpse is ready. Only corpses armed when they started are watched.
    /// </summary>
    internal static class BloodFXGibImpactNetwork
    {
        private const string LogPrefix = "[TelviVia.BloodFX.Gib] ";
        private const string TracePrefix = "GibTear: ";
        /// <summary>
        /// Host and clients register this same tag; a peer with a different tag never receives
        /// these tears.
        /// </summary>
        private const string GibTearTag = "ZENRIRIX.BloodFX.GibTear.v1";

        private const int PinBodyPart = 5;                 // The torso part that never tears.
        /// <summary>
        /// Capping at 31 keeps every part index a shift of 0..30. Parts past index 30 are never
        /// armed or counted.
        /// </summary>
        private const int MaxMaskedParts = 31;             // Chain masks are 32-bit ints.
        /// <summary>
        /// Multiplication binds before XOR, so the seed is deathId ^ (limb * SeedSalt) ^ index,
        /// wrapping in uint.
        /// </summary>
        private const uint SeedSalt = 0x5bd1e995u;         // Odd constant mixing death id, limb and tear index.
        /// <summary>
        /// Shared with BloodFXGibImpactProbe. A collider on this layer counts as a corpse in both
        /// places.
        /// </summary>
        internal const int GibCorpseLayer = 12;

        private static readonly BloodFXGibImpactLedger Ledger = new BloodFXGibImpactLedger();
        private static readonly BloodFXGibTearQueue Queue = new BloodFXGibTearQueue();
        /// <summary>
        /// One buffer for every send. Each Write must be followed by its SendToClients before the
        /// next tear is written.
        /// </summary>
        private static readonly BloodFXWireWriter Writer = new BloodFXWireWriter(BloodFXWire.GibTear.MaxPayloadBytes);
        /// <summary>
        /// Corpses whose sentinels are live. Only the host fills this; Disarm removes entries.
        /// </summary>
        private static readonly List<BloodFXGibImpactCorpse> Armed = new List<BloodFXGibImpactCorpse>(4);
        /// <summary>
        /// Scratch lists filled by Queue.Drain and emptied at the end of every Tick.
        /// </summary>
        private static readonly List<BloodFXGibTear> Ready = new List<BloodFXGibTear>(4);
        private static readonly List<BloodFXGibTear> Expired = new List<BloodFXGibTear>(4);
        private static readonly List<BloodFXGibTear> Voided = new List<BloodFXGibTear>(4);
        private static readonly List<string> NamesUpward = new List<string>(8);
        /// <summary>
        /// Instance ids of bodies consumed by a throw-impact tear. OnCorpseStarted never arms them.
        /// Only Clear empties this set.
        /// </summary>
        private static readonly HashSet<int> DisarmedBodies = new HashSet<int>();
        /// <summary>
        /// Cached once because converting a method group to a delegate allocates, and Drain takes
        /// it every tick.
        /// </summary>
        private static readonly Func<int, BloodFXGibTearSlotView> SlotView = ViewOf;

        private static bool _installed;
        private static bool _dropWarned;

        /// <summary>
        /// Scaled game time: corpse spawn times and windows are measured on it.
        /// </summary>
        private static double Now
        {
            get { return Time.timeAsDouble; }
        }

        /// <summary>
        /// Unscaled real time, independent of Time.timeScale. Queued tears age on this clock.
        /// </summary>
        private static double RealNow
        {
            get { return Time.realtimeSinceStartupAsDouble; }
        }

        internal static void Install(Harmony harmony)
        {
            // A second Install would register the handler, the round hooks and the tick twice.
            if (_installed)
                return;
            _installed = true;
            // Receiving is wired up before patching, so a failed patch below still leaves tears
            // from other hosts showing here.
            BloodFXNet.RegisterHandler(GibTearTag, OnMessage);
            BloodFXNet.RoundCleared += Clear;
            BloodFXNet.SessionReset += Clear;
            BloodFXRuntimeDriver.AddTick(Tick);

            try
            {
                harmony.PatchAll(typeof(BloodFXGibImpactPatches));
            }
            catch (Exception e)
            {
                BloodFXBootstrap.Log?.LogWarning(LogPrefix
                    + "Impact tear patch failed (" + e.GetType().Name + ": " + e.Message
                    + "); as host this machine never tears limbs on impact, other hosts' tears still show.");
            }
        }

        // DeadBodyInfo.Start calls this: arm the parts that carry limb material.
        internal static void OnCorpseStarted(DeadBodyInfo body)
        {
            // Only the host arms. An inactive or deactivated corpse, or one already consumed by a
            // throw tear, is skipped.
            if (body == null || !BloodFXNet.IsHost || body.deactivated || !body.gameObject.activeInHierarchy
                || DisarmedBodies.Contains(body.GetInstanceID()))
                return;
            BloodFXPolicy policy = BloodFXNet.Policy;
            if (!policy.GibAllowed || !policy.HasImpactRules || !policy.Impact.IsOn)
                return;

            int slot = body.playerObjectId;
            PlayerControllerB player = PlayerAt(slot);
            Rigidbody[] parts = body.bodyParts;
            if (player == null || body.playerScript == null || parts == null)
                return;

            // A head-gone variant is born headless, so its head never tears.
            BloodFXGibRagdollVariant variant = BloodFXGibPartialVariants.Classify(body.gameObject.name);
            // The same head-gone test is repeated in TearableLimbsOf; both must agree.
            bool headGone = variant == BloodFXGibRagdollVariant.HeadGone || variant == BloodFXGibRagdollVariant.HeadBurst;

            // Build the list once, walking each part up to the corpse root for its limb type.
            int count = Math.Min(parts.Length, MaxMaskedParts);
            BloodFXGibPartialLimb[] limbs = new BloodFXGibPartialLimb[count];
            for (int i = 0; i < count; i++)
            {
                Rigidbody part = parts[i];
                if (i == PinBodyPart || part == null)
                    continue;
                // The pinned torso part and parts mapping to no limb keep their slot in the array,
                // but get no sentinel.
                BloodFXGibPartialLimb limb = LimbOfPart(part.transform, body.transform);
                if (limb == BloodFXGibPartialLimb.None)
                    continue;
                if (headGone && limb == BloodFXGibPartialLimb.Head)
                    continue;
                limbs[i] = limb;
            }

            // Second pass: a chain mask needs every part's limb, which the first pass has just
            // filled in.
            BloodFXGibImpactCorpse corpse = new BloodFXGibImpactCorpse(body, slot, Now);
            for (int i = 0; i < count; i++)
            {
                BloodFXGibPartialLimb limb = limbs[i];
                if (limb == BloodFXGibPartialLimb.None)
                    continue;
                // For example, parts 2, 3 and 4 of one arm each get mask 0b11100 = 28.
                int chainMask = ChainMaskOf(limbs, limb);
                // Each armed part gets its own sentinel component, which sees that rigidbody's
                // collisions.
                BloodFXGibImpactSentinel sentinel = parts[i].gameObject.AddComponent<BloodFXGibImpactSentinel>();
                sentinel.Init(corpse, parts[i], limb, chainMask);
                corpse.Sentinels.Add(sentinel);
            }
            // A corpse with no sentinel is never added to Armed, so nothing needs disarming later.
            if (corpse.Sentinels.Count == 0)
            {
                BloodFXBootstrap.Trace(TracePrefix + string.Format(
                    "Slot {0}'s corpse '{1}' has no limb part to arm.", slot, body.gameObject.name));
                return;
            }
            // Set only once sentinels exist. Sentinels forward contacts only while this flag is
            // true.
            corpse.Armed = true;
            Armed.Add(corpse);
            BloodFXBootstrap.Trace(TracePrefix
                + string.Format("Armed slot {0}'s corpse '{1}' ({2} part(s)), ", slot, body.gameObject.name,
                    corpse.Sentinels.Count)
                + "impact tears " + policy.Impact.Describe() + ".");
        }

        // A sentinel's OnCollisionEnter: judge the hit and, on a tear, claim + broadcast.
        internal static void OnHostContact(BloodFXGibImpactSentinel sentinel, Collision collision)
        {
            BloodFXGibImpactCorpse corpse = sentinel.Corpse;
            DeadBodyInfo body = corpse.Body;
            // Checked per contact, not only at arming. A machine that is no longer host never
            // judges a hit.
            if (body == null || sentinel.Part == null || !BloodFXNet.IsHost)
                return;

            BloodFXPolicy policy = BloodFXNet.Policy;
            // Without gib permission or impact rules, the all-zero Off rules are judged, which
            // IsOn reports as off.
            BloodFXGibImpactRules rules = policy.GibAllowed && policy.HasImpactRules
                ? policy.Impact : BloodFXGibImpactRules.Off;

            Collider other = collision.collider;
            // The other collider counts as a corpse when it is on the gib layer or is a part of
            // this same corpse.
            bool otherIsCorpse = other != null
                && (other.gameObject.layer == GibCorpseLayer || other.transform.IsChildOf(corpse.Root));
            bool pinnedOrHeld = IsPinnedOrHeld(body);
            // The attached limb's index, or -1 when there is none. The bound check matters because
            // C# masks an int shift count to 5 bits: 1 << 32 would alias bit 0.
            int partIndex = IndexOfPart(body.bodyParts, body.attachedLimb);
            bool inChain = partIndex >= 0 && partIndex < MaxMaskedParts
                && (sentinel.ChainMask & (1 << partIndex)) != 0;

            // Use the first contact's normal and point when the collision reports any.
            BloodFXGibVec3 normal = default(BloodFXGibVec3);
            // With no contact points the part's own position is used, and the normal stays the
            // zero vector.
            Vector3 point = sentinel.Part.position;
            if (collision.contactCount > 0)
            {
                ContactPoint contact = collision.GetContact(0);
                normal = ToGib(contact.normal);
                point = contact.point;
            }
            // Limbs off by either path, the ragdoll variant or an earlier recorded tear, so
            // neither path tears a limb twice.
            BloodFXGibPartialLimb alreadyTorn = BloodFXGibPartialBody.TornLimbsOf(body)
                | Ledger.TornLimbs(corpse.Slot, corpse.BodyId);

            // SecondsSinceSpawn is game time since arming, the same clock the sweep's window uses.
            BloodFXGibImpactContact contactCase = new BloodFXGibImpactContact(
                sentinel.Limb,
                (float)(Now - corpse.SpawnedAt),
                alreadyTorn,
                Ledger.TearCount(corpse.Slot, corpse.BodyId),
                pinnedOrHeld,
                inChain,
                sentinel.Part.isKinematic,
                otherIsCorpse,
                ToGib(collision.relativeVelocity),
                normal);

            if (BloodFXGibImpactDecision.Decide(in rules, in contactCase) != BloodFXGibImpactVerdict.Tear)
                return;

            Tear(corpse, sentinel, in rules, in policy, in contactCase, point);
        }

        // Claim, broadcast, queue locally, and (when the cap is hit) stand the corpse down.
        // The impact point is the measured contact and the launch velocity is the part's own.
        private static void Tear(BloodFXGibImpactCorpse corpse, BloodFXGibImpactSentinel sentinel,
            in BloodFXGibImpactRules rules, in BloodFXPolicy policy, in BloodFXGibImpactContact contact,
            Vector3 point)
        {
            // Every tear of one corpse shares the first tear's death id. A new id is issued only
            // when the ledger holds none.
            uint deathId = Ledger.DeathIdOf(corpse.Slot, corpse.BodyId);
            if (deathId == 0)
                deathId = BloodFXGibNetwork.IssueImpactDeathId();   // host-only: never 0.
            byte index;
            // When the ledger refuses the tear, nothing is sent, queued or disarmed.
            if (!Ledger.TryTear(corpse.Slot, corpse.BodyId, deathId, sentinel.Limb, rules.MaxLimbs, out index))
                return;

            PlayerControllerB player = PlayerAt(corpse.Slot);
            BloodFXGibTear tear = new BloodFXGibTear(
                deathId,
                corpse.Slot,
                sentinel.Limb,
                index,
                BloodFXGibRoll.Mix(deathId ^ (byte)sentinel.Limb * SeedSalt ^ index),
                ToGib(point),
                BloodFXGibClaim.QuantizeVelocity(ToGib(sentinel.Part.velocity)),
                player != null ? player.currentSuitID : 0,
                policy.GibPieceLifetimeSeconds);
            // Clients need both the Gib capability and the GibImpactTear feature. When nothing
            // is sent, the tear is still shown here.
            tear.Write(Writer);
            bool sent = BloodFXNet.SendToClients(
                GibTearTag, Writer, BloodFXCapabilities.Gib, BloodFXFeatures.GibImpactTear);
            BloodFXBootstrap.Trace(TracePrefix
                + string.Format("Slot {0}'s {1} tore on impact ", corpse.Slot, tear.Limb)
                + string.Format("({0:0.#} m/s along the hit, ", BloodFXGibImpactDecision.NormalSpeed(in contact.RelativeVelocity, in contact.Normal))
                + string.Format("{0:0.##}s after spawn): death #{1}, tear {2}/{3}, ",
                    contact.SecondsSinceSpawn, deathId, index, rules.MaxLimbs)
                + (sent ? "sent to the capable clients." : "shown on the host only."));

            // The host builds the view from the corpse it just judged, instead of reading the slot
            // through ViewOf.
            BloodFXGibTearSlotView view = new BloodFXGibTearSlotView(
                true, corpse.BodyId, true);
            Enqueue(in tear, in view);

            // Once the cap is reached the corpse keeps to the vanilla behaviour.
            if (index >= rules.MaxLimbs)
                Disarm(corpse, "it lost its max limbs");
        }

        // ---------------------------------------------------------- join replays

        // Appends the joining client's owed tears to the replay batch.
        internal static void MergeForJoin(
            List<BloodFXGibPartialMessage> replays, byte peerKindMask, ulong clientId)
        {
            // Nothing recorded means nothing is owed to the joiner.
            if (Ledger.Count == 0)
                return;
            // Whether the joiner announced GibImpactTear is passed on; the ledger decides what to
            // replay from it.
            bool impactCapable = (BloodFXNet.FeaturesOf(clientId) & BloodFXFeatures.GibImpactTear) != 0;
            Ledger.MergeForJoin(replays, peerKindMask, impactCapable);
        }

        internal static bool HasTornLimbs
        {
            get { return Ledger.Count > 0; }
        }

        // ---------------------------------------------------------- public API

        // Limbs this corpse could lose right now: the policy mask minus anything already
        // off (gib variant or an earlier tear), never the head of a headless body, and only
        // limbs found on parts other than the pinned torso and the attached limb.
        internal static BloodFXGibPartialLimb TearableLimbsOf(int slot, DeadBodyInfo body,
            BloodFXGibLimbs allowedByPolicy)
        {
            if (body == null || body.deactivated || body.bodyParts == null)
                return BloodFXGibPartialLimb.None;
            int bodyId = body.GetInstanceID();
            // This cap is the wire maximum (MaxLimbCount), not the policy's MaxLimbs.
            if (Ledger.TearCount(slot, bodyId) >= BloodFXGibImpactRules.MaxLimbCount)
                return BloodFXGibPartialLimb.None;
            BloodFXGibPartialLimb allowed = BloodFXGibPartialLimbs.Expand(allowedByPolicy);
            BloodFXGibPartialLimb torn = BloodFXGibPartialBody.TornLimbsOf(body)
                | Ledger.TornLimbs(slot, bodyId);
            BloodFXGibPartialLimb tearable = allowed & ~torn;
            if (tearable == BloodFXGibPartialLimb.None)
                return BloodFXGibPartialLimb.None;
            BloodFXGibRagdollVariant variant = BloodFXGibPartialVariants.Classify(body.gameObject.name);
            if (variant == BloodFXGibRagdollVariant.HeadGone || variant == BloodFXGibRagdollVariant.HeadBurst)
                tearable &= ~BloodFXGibPartialLimb.Head;
            if (tearable == BloodFXGibPartialLimb.None)
                return BloodFXGibPartialLimb.None;

            Rigidbody[] parts = body.bodyParts;
            // -1 when there is no attached limb, which matches no index.
            int hip = IndexOfPart(parts, body.attachedLimb);
            int bodyPart = Math.Min(parts.Length, MaxMaskedParts);
            BloodFXGibPartialLimb observed = BloodFXGibPartialLimb.None;
            BloodFXGibPartialLimb removed = BloodFXGibPartialLimb.None;
            for (int i = 0; i < bodyPart; i++)
            {
                if (parts[i] == null)
                    continue;
                BloodFXGibPartialLimb limb = LimbOfPart(parts[i].transform, body.transform);
                if (limb == BloodFXGibPartialLimb.None)
                    continue;
                // A limb with any part on the pinned torso or the attached limb is dropped as a
                // whole. For example, leg parts 3 and 4 with part 4 attached: the leg lands in
                // both sets and is excluded.
                if (i == PinBodyPart || i == hip)
                    removed |= limb;
                else
                    observed |= limb;
            }
            return tearable & observed & ~removed;
        }

        // Direct corpse hit: may this corpse lose `limb`? Not past the cap, and not a limb
        // that is already off.
        internal static bool CanTearCorpse(int slot, DeadBodyInfo body, BloodFXGibPartialLimb limb)
        {
            // IsSingle rejects masks naming several limbs, or none.
            if (body == null || !BloodFXGibPartialLimbs.IsSingle(limb))
                return false;
            int bodyId = body.GetInstanceID();
            return Ledger.TearCount(slot, bodyId) < BloodFXGibImpactRules.MaxLimbCount
                && ((Ledger.TornLimbs(slot, bodyId) | BloodFXGibPartialBody.TornLimbsOf(body))
                    & limb) == BloodFXGibPartialLimb.None;
        }

        // Publish one host-resolved direct corpse tear; a zero fallback death id is refused.
        internal static bool TryPublishCorpseImpactTear(
            int slot,
            DeadBodyInfo body,
            uint fallbackDeathId,
            BloodFXGibPartialLimb limb,
            in BloodFXGibVec3 impactPoint,
            in BloodFXGibVec3 launchVelocity,
            int suitId,
            float lifetimeSeconds,
            out uint usedDeathId)
        {
            usedDeathId = 0;
            // A zero death id would read as "no id" to DeathIdOf, so it is refused outright.
            if (body == null || !BloodFXNet.IsHost || !BloodFXGibPartialLimbs.IsSingle(limb) || fallbackDeathId == 0)
                return false;

            int bodyId = body.GetInstanceID();
            uint deathId = Ledger.DeathIdOf(slot, bodyId);
            // An id already recorded for this body wins over the fallback. usedDeathId reports
            // which one was used.
            if (deathId == 0)
                deathId = fallbackDeathId;

            byte index;
            if (!Ledger.TryTear(slot, bodyId, deathId, limb, BloodFXGibImpactRules.MaxLimbCount, out index))
                return false;

            usedDeathId = deathId;
            // A throw tear consumes the body. It is never armed again, and any armed corpse of the
            // slot stands down.
            DisarmedBodies.Add(bodyId);
            DisarmSlot(slot, "consumed by throw-impact tear");
            BloodFXGibTear tear = new BloodFXGibTear(
                deathId, slot, limb, index,
                BloodFXGibRoll.Mix(deathId ^ (byte)limb * SeedSalt ^ index),
                impactPoint,
                BloodFXGibClaim.QuantizeVelocity(in launchVelocity),
                suitId, lifetimeSeconds);
            tear.Write(Writer);
            bool sent = BloodFXNet.SendToClients(
                GibTearTag, Writer, BloodFXCapabilities.Gib,
                BloodFXFeatures.GibImpactTear);
            BloodFXBootstrap.Trace(TracePrefix
                + string.Format("Slot {0}'s {1} tore on throw impact: death #{2}, tear {3}, ",
                    slot, tear.Limb, deathId, index)
                + (sent ? "sent to the capable clients." : "shown on the host only."));
            BloodFXGibTearSlotView view = new BloodFXGibTearSlotView(true, bodyId, true);
            Enqueue(in tear, in view);
            return true;
        }

        // A consumed corpse clears its ledger record, its armed watchers and its queued tears.
        internal static void OnCorpseConsumed(int slot)
        {
            // Ledger first, then watchers, then queued tears, so no later tick can apply or replay
            // a tear of the consumed corpse.
            Ledger.RemoveSlot(slot);
            DisarmSlot(slot, "corpse detonated");
            Queue.DropSlot(slot);
        }

        internal static void DisarmSlot(int slot, string reason)
        {
            // Backwards, because Disarm removes entries from Armed.
            for (int i = Armed.Count - 1; i >= 0; i--)
            {
                if (Armed[i].Slot == slot)
                    Disarm(Armed[i], reason);
            }
        }

        // A player left the game or the slot went to a joiner: clear the ledger record,
        // stand down any body still watched and drop (and report) queued tears.
        internal static void OnSlotGone(int slot)
        {
            Ledger.RemoveSlot(slot);
            for (int i = Armed.Count - 1; i >= 0; i--)
            {
                if (Armed[i].Slot == slot)
                    Disarm(Armed[i], "its player left");
            }
            // DropSlot returns how many tears it removed; only a non-zero count is traced.
            int dropped = Queue.DropSlot(slot);
            if (dropped > 0)
            {
                BloodFXBootstrap.Trace(TracePrefix
                    + string.Format("Slot {0} left or went to a joiner; dropped {1} queued tear(s).", slot, dropped));
            }
        }

        // ---------------------------------------------------------- receive side

        private static void OnMessage(ulong sender, ref BloodFXWireReader reader)
        {
            BloodFXGibTear tear;
            // Only the first malformed message warns; later ones go to the trace.
            if (!BloodFXGibTear.TryRead(ref reader, out tear))
            {
                WarnDropOnce("Dropped a malformed impact tear message from the host.");
                return;
            }
            // A received tear is judged against the slot's live player state.
            BloodFXGibTearSlotView view = ViewOf(tear.Slot);
            Enqueue(in tear, in view);
        }

        private static void Enqueue(in BloodFXGibTear tear, in BloodFXGibTearSlotView view)
        {
            // A refused tear is only traced; nothing retries it.
            if (!Queue.Enqueue(in tear, RealNow, in view))
            {
                BloodFXBootstrap.Trace(TracePrefix + string.Format(
                    "Death #{0}'s {1} is already shown or superseded; ignored.", tear.DeathId, tear.Limb));
            }
        }

        // Each tick: ready tears are applied to the player's corpse, expired and void ones
        // are logged; then armed corpses and revived ledger entries are swept.
        private static void Tick()
        {
            if (Queue.Count > 0)
            {
                // Drain sorts queued tears into the three lists by real time and the current slot
                // views.
                Queue.Drain(RealNow, SlotView, Ready, Expired, Voided);
                for (int i = 0; i < Ready.Count; i++)
                {
                    // A ready tear whose slot has no player is dropped without a trace.
                    PlayerControllerB owner = PlayerAt(Ready[i].Slot);
                    if (owner != null)
                    {
                        BloodFXGibTear ready = Ready[i];
                        BloodFXGibPartialBody.ApplyImpactTear(owner.deadBody, in ready);
                    }
                }
                for (int i = 0; i < Expired.Count; i++)
                {
                    BloodFXBootstrap.Trace(TracePrefix
                        + string.Format("Death #{0}: slot {1} showed no ready ragdoll within ",
                            Expired[i].DeathId, Expired[i].Slot)
                        + string.Format("{0:0.#}s; its {1} stays on.", 5d, Expired[i].Limb));
                }
                for (int i = 0; i < Voided.Count; i++)
                {
                    BloodFXBootstrap.Trace(TracePrefix
                        + string.Format("Death #{0}: slot {1} holds another corpse or is alive again; ",
                            Voided[i].DeathId, Voided[i].Slot)
                        + string.Format("its {0} tear is void.", Voided[i].Limb));
                }
                Ready.Clear();
                Expired.Clear();
                Voided.Clear();
            }
            // Sweeping runs on every machine. On a non-host, rulesOn is false, so any armed corpse
            // is disarmed.
            if (Armed.Count > 0)
                SweepArmed();
            // Only the host prunes the ledger.
            if (Ledger.Count > 0 && BloodFXNet.IsHost)
                DropRevivedEntries();
        }

        // The shared slot view: is the slot's player dead, which corpse do they hold,
        // and does that corpse belong to them.
        private static BloodFXGibTearSlotView ViewOf(int slot)
        {
            PlayerControllerB player = PlayerAt(slot);
            // No player: the default view, not dead and holding no body.
            if (player == null)
                return default(BloodFXGibTearSlotView);
            DeadBodyInfo body = player.deadBody;
            // Dead but with no corpse yet: body id 0.
            if (body == null)
                return new BloodFXGibTearSlotView(player.isPlayerDead, 0, false);
            return new BloodFXGibTearSlotView(
                player.isPlayerDead,
                body.GetInstanceID(),
                body.playerObjectId == slot && body.playerScript != null);
        }

        // Disarm armed corpses that should no longer tear (rules off or not host, despawned,
        // window over, pinned, or their player moved on).
        private static void SweepArmed()
        {
            BloodFXPolicy policy = BloodFXNet.Policy;
            // Computed once per sweep. Losing the host role or turning the rules off disarms every
            // corpse.
            bool rulesOn = BloodFXNet.IsHost && policy.GibAllowed && policy.HasImpactRules && policy.Impact.IsOn;
            double now = Now;
            // Backwards, because Disarm removes from Armed.
            for (int i = Armed.Count - 1; i >= 0; i--)
            {
                BloodFXGibImpactCorpse corpse = Armed[i];
                string reason = DisarmReason(corpse, rulesOn, policy.Impact.WindowSeconds, now);
                if (reason != null)
                    Disarm(corpse, reason);
            }
        }

        /// <summary>
        /// Returns the first reason that applies, or null to keep watching. The order sets which
        /// reason is traced.
        /// </summary>
        private static string DisarmReason(BloodFXGibImpactCorpse corpse, bool rulesOn, float windowSeconds, double now)
        {
            if (!rulesOn)
                return "impact tears are off";
            DeadBodyInfo body = corpse.Body;
            if (body == null || body.deactivated || !body.gameObject.activeInHierarchy)
                return "it despawned";
            if (now - corpse.SpawnedAt > windowSeconds)
                return "its window ended";
            if (IsPinnedOrHeld(body))
                return "it is pinned or held";
            PlayerControllerB player = PlayerAt(corpse.Slot);
            // A deadBody other than this body means the player now holds another corpse.
            if (player == null || !player.isPlayerDead || player.deadBody != body)
                return "its player is alive again";
            return null;
        }

        private static void Disarm(BloodFXGibImpactCorpse corpse, string reason)
        {
            corpse.Disarm();
            Armed.Remove(corpse);
            BloodFXBootstrap.Trace(TracePrefix + string.Format(
                "Disarmed slot {0}'s corpse: {1}.", corpse.Slot, reason));
        }

        // A player who is alive again voids the tear record of his old corpse. Iterate
        // backwards because removal shifts the later entries.
        private static void DropRevivedEntries()
        {
            for (int i = Ledger.Count - 1; i >= 0; i--)
            {
                int slot = Ledger.SlotAt(i);
                PlayerControllerB player = PlayerAt(slot);
                // RemoveSlot returning true keeps the trace to one line per removed record.
                if (player != null && !player.isPlayerDead && Ledger.RemoveSlot(slot))
                    BloodFXBootstrap.Trace(TracePrefix + string.Format(
                        "Slot {0} is alive again; its impact tear record is void.", slot));
            }
        }

        private static void Clear()
        {
            // Each corpse is disarmed directly, and the list is emptied once, without a trace per
            // corpse.
            for (int i = Armed.Count - 1; i >= 0; i--)
                Armed[i].Disarm();
            Armed.Clear();
            // Round clear and session reset both forget consumed bodies, so instance ids are not
            // carried over.
            DisarmedBodies.Clear();
            Ledger.Clear();
            Queue.Clear();
        }

        // ---------------------------------------------------------- limb mapping

        // Collect the names from the part up to the corpse root and let the decision code
        // map them to a limb.
        private static BloodFXGibPartialLimb LimbOfPart(Transform part, Transform root)
        {
            NamesUpward.Clear();
            // Names run from the part upward and stop before the root. A part not under the root
            // walks to the scene root.
            for (Transform t = part; t != null && t != root; t = t.parent)
                NamesUpward.Add(t.name);
            BloodFXGibPartialLimb limb = BloodFXGibImpactDecision.LimbOf(NamesUpward);
            // Emptied afterwards, so the shared list never keeps names between calls.
            NamesUpward.Clear();
            return limb;
        }

        // Bits of every part that belongs to the same limb.
        private static int ChainMaskOf(BloodFXGibPartialLimb[] limbs, BloodFXGibPartialLimb limb)
        {
            int mask = 0;
            // limbs holds at most 31 entries, so every shift stays within 0..30.
            for (int i = 0; i < limbs.Length; i++)
            {
                if (limbs[i] == limb)
                    mask |= 1 << i;
            }
            return mask;
        }

        // ---------------------------------------------------------- shared helpers

        private static bool IsPinnedOrHeld(DeadBodyInfo body)
        {
            // A body attached to something counts as pinned even when no one holds it.
            if (body.attachedTo != null)
                return true;
            GrabbableObject grab = body.grabBodyObject;
            return grab != null && (grab.isHeld || grab.isHeldByEnemy);
        }

        private static int IndexOfPart(Rigidbody[] parts, Rigidbody part)
        {
            if (parts == null || part == null)
                return -1;
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i] == part)
                    return i;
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
            // Null for no round, no player array, or an out-of-range slot. Callers treat null as
            // "no player".
            if (round == null || round.allPlayerScripts == null || slot < 0 || slot >= round.allPlayerScripts.Length)
                return null;
            return round.allPlayerScripts[slot];
        }

        private static void WarnDropOnce(string message)
        {
            // The first drop warns; every later drop goes only to the trace.
            if (_dropWarned)
            {
                BloodFXBootstrap.Trace(TracePrefix + message);
                return;
            }
            _dropWarned = true;
            BloodFXBootstrap.Log?.LogWarning(LogPrefix + message + " Further drops are logged only with Debug Logging.");
        }
    }

    /// <summary>
    /// Harmony patch for the impact feature: arms each corpse as its instance starts.
    /// </summary>
    [HarmonyPatch]
    internal static class BloodFXGibImpactPatches
    {
        [HarmonyPatch(typeof(DeadBodyInfo), "Start")]
        [HarmonyPostfix]
        private static void StartPostfix(DeadBodyInfo __instance)
        {
            // Arming cost is charged to the Corpse stage of the frame-cost meter.
            long begin = BloodFXGibFrameCost.Begin();
            BloodFXGibImpactNetwork.OnCorpseStarted(__instance);
            BloodFXGibFrameCost.End(BloodFXGibFrameCost.Stage.Corpse, begin);
        }
    }

    /// <summary>
    /// Sits on a thrown gib piece: on its first landing after being armed it plays the
    /// landing sound and hands the contact spot to <see cref="BloodFXDirector"/>.
    /// Hits on gib corpses are ignored.
    /// </summary>
    internal sealed class BloodFXGibImpactProbe : MonoBehaviour
    {
        private BloodFXGibLaunchLatch _latch;
        private uint _deathId;
        internal bool IsChunk;

        internal void Arm(uint deathId)
        {
            _deathId = deathId;
            _latch.Arm();
        }

        internal void Disarm()
        {
            _latch.Disarm();
        }

        private void OnCollisionEnter(Collision collision)
        {
            // An unarmed probe ignores every contact.
            if (!_latch.IsArmed || collision == null)
                return;
            GameObject other = collision.gameObject;
            if (other != null && other.layer == BloodFXGibImpactNetwork.GibCorpseLayer)
                return;      // bodies are still bouncing and sliding: not the resting place we want.
            // Only a contact the latch lets fire plays the sound and places a spot.
            if (!_latch.TryFire())
                return;
            if (collision.contactCount == 0)
            {
                // No point to anchor: still land the sound, at the chunk, so the thump
                // agrees with what the player sees.
                BloodFXGibAudio.PlayLand(transform.position, IsChunk);
                return;
            }
            ContactPoint contact = collision.GetContact(0);
            BloodFXGibAudio.PlayLand(contact.point, IsChunk);
            // The spot carries the death id the probe was armed with.
            BloodFXDirector.PlaceGibImpactSpot(_deathId, contact.point, contact.normal);
        }
    }
}
