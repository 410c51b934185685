/*
 * On the host, spawns a network head for each certified gib death and records it in the Heads
 * ledger by slot and death id. Later events call back into that ledger to choose heads to despawn:
 * lifecycle events, disconnects and the per-tick revive check. Those heads are collected into the
 * shared Despawning list and drained by DespawnCollected. Clients that become ready late are shown
 * existing heads. At round end, CountInsuredHeads snapshots each head into States and lets
 * BloodFXHeadBodyTally decide how many count as recovered. Install must run first, since it hooks
 * the events and the tick.
 */
namespace TelviVia.Experience.BloodFX
{
    using System;
    using System.Collections.Generic;
    using BepInEx.Logging;
    using GameNetcodeStuff;
    using HarmonyLib;
    using Unity.Netcode;
    using UnityEngine;
    using Object = UnityEngine.Object;

    // Spawns, shows and removes grabbable heads on the host, and counts the ones recovered at round end.
    internal static class BloodFXHeadBodyHost
    {
        private const string LogPrefix = "[TelviVia.BloodFX.HeadBody] ";
        private const string TracePrefix = "HeadBody: ";
        /// <summary>
        /// Layer mask for the ceiling raycast in SpawnHeight.
        /// </summary>
        private const int FallMask = 268437760;
        /// <summary>
        /// These three feed the clamp in SpawnHeight; a worked example is there.
        /// </summary>
        private const float CeilingProbeStart = 0.2f;
        private const float CeilingClearance = 0.3f;
        private const float MinSpawnHeight = 0.3f;

        /// <summary>
        /// Set before patching, so a failed Install is not retried.
        /// </summary>
        private static bool _installed;
        private static bool _untaggedWarned;
        private static bool _noVisualWarned;
        private static bool _hostUnableLogged;

        /// <summary>
        /// The host's record of spawned heads. Off the host it is cleared on the next tick.
        /// </summary>
        private static readonly BloodFXHeadBodyLedger<BloodFXHeadBody> Heads = new();
        /// <summary>
        /// Shared scratch list: filled by a ledger query, then emptied by DespawnCollected. Callers
        /// clear it before filling.
        /// </summary>
        private static readonly List<BloodFXHeadBody> Despawning = new(8);
        /// <summary>
        /// Reused per call of CountInsuredHeads.
        /// </summary>
        private static readonly List<BloodFXHeadBodyState> States = new(8);
        /// <summary>
        /// Rebuilt in each CountInsuredHeads from the DeadBodyInfo objects marked isInShip.
        /// </summary>
        private static readonly HashSet<int> InsuredBodySlots = new();

        /// <summary>
        /// The second argument tells BloodFXNet whether the head is tagged no-pickup. Spawn picks
        /// one of these two delegates by that tag.
        /// </summary>
        private static readonly NetworkObject.VisibilityDelegate Visibility =
            clientId => BloodFXNet.IsHeadBodyVisibleTo(clientId, false);

        private static readonly NetworkObject.VisibilityDelegate NoPickupVisibility =
            clientId => BloodFXNet.IsHeadBodyVisibleTo(clientId, true);

        /// <summary>
        /// Cached delegates, so Tick and CountInsuredHeads don't build a new one each call.
        /// SlotHasInsuredBodyCheck is bound to the readonly set and sees whatever it holds when
        /// called.
        /// </summary>
        private static readonly Predicate<int> SlotIsDeadCheck = SlotIsDead;
        private static readonly Predicate<int> SlotHasInsuredBodyCheck = InsuredBodySlots.Contains;

        internal static void Install(Harmony harmony)
        {
            if (_installed)
            {
                return;
            }

            _installed = true;
            try
            {
                // If either PatchAll throws, the catch returns before any event or tick is hooked.
                harmony.PatchAll(typeof(BloodFXHeadBodyPatches));
                harmony.PatchAll(typeof(BloodFXHeadBodyRegistrationPatches));
            }
            catch (Exception exception)
            {
                BloodFXBootstrap.Log?.LogWarning(
                    LogPrefix + "Grabbable head patches failed (" + exception.GetType().Name + ": " + exception.Message +
                    "); gib deaths leave no head on this machine, and as host it spawns none.");
                return;
            }

            // These hooks and the tick run only after both patch sets applied.
            BloodFXNet.ClientReady += OnClientReady;
            BloodFXNet.RoundCleared += OnRoundCleared;
            BloodFXRuntimeDriver.AddTick(Tick);

            // The prefab is registered now when a network manager already exists.
            if (NetworkManager.Singleton != null)
            {
                // When no manager exists yet, this call does not register the prefab.
                BloodFXHeadBodyPrefab.EnsureRegistered(NetworkManager.Singleton);
            }
        }

        // Host only: a certified gib death leaves a head when this machine has the head prefab and the full
        // gib kit, and every client can show it.
        internal static void OnCertifiedDeath(int slot, in BloodFXGibOutcome outcome)
        {
            if (!BloodFXNet.IsHost)
            {
                return;
            }

            // Both capability bits must be set. For example, with only Gib set, the masked value
            // differs from Gib|HeadBody, so this logs once and returns.
            if (!BloodFXHeadBodyPrefab.IsRegistered ||
                (BloodFXNet.LocalCapabilities & (BloodFXCapabilities.Gib | BloodFXCapabilities.HeadBody)) !=
                (BloodFXCapabilities.Gib | BloodFXCapabilities.HeadBody))
            {
                if (!_hostUnableLogged)
                {
                    _hostUnableLogged = true;
                    BloodFXBootstrap.Log?.LogInfo(
                        LogPrefix + "This host has no registered head prefab or no complete gib kit; gib deaths leave " +
                        "no recoverable head, and their bodies count as lost.");
                }

                return;
            }

            // A gap other than None names one client in clientId. No head is spawned for anyone
            // then.
            var gap = BloodFXNet.HeadBodySpawnGap(out var clientId);
            if (gap != BloodFXPeerGap.None)
            {
                BloodFXBootstrap.Log?.LogInfo(LogPrefix +
                    $"Gib death #{outcome.DeathId} (slot {slot}) leaves no head: client {clientId} {ExplainGap(gap)}. " +
                    "That body counts as lost.");
                return;
            }

            var player = PlayerAt(slot);
            var round = StartOfRound.Instance;
            if (player == null || round == null)
            {
                return;
            }

            // A duplicate death or an invalid slot spawns nothing. Replace first despawns the head
            // from the slot's earlier death. Any other admission goes straight to spawning.
            switch (Heads.Admit(slot, outcome.DeathId, out var previous))
            {
                case BloodFXHeadBodyAdmission.DuplicateDeath:
                    BloodFXBootstrap.Trace(TracePrefix + $"Gib death #{outcome.DeathId} already had its head.");
                    return;
                case BloodFXHeadBodyAdmission.Invalid:
                    return;
                case BloodFXHeadBodyAdmission.Replace:
                    Despawn(previous, $"slot {slot} died again");
                    break;
            }

            // The ledger gets the head only after a successful spawn, so a failed spawn leaves no
            // entry.
            var spawned = Spawn(round, player, slot, outcome);
            if (spawned != null)
            {
                Heads.Add(slot, outcome.DeathId, spawned);
            }
        }

        // Spawns the head at the death spot, tagged with the variant and suit so every machine fits the same
        // mesh.
        private static BloodFXHeadBody Spawn(
            StartOfRound round,
            PlayerControllerB player,
            int slot,
            in BloodFXGibOutcome outcome)
        {
            // Parented to the ship when the death was in it, else to the props container.
            var parent = outcome.InShip ? round.elevatorTransform : round.propsContainer;
            var feet = new Vector3(outcome.Position.X, outcome.Position.Y, outcome.Position.Z);
            // The head starts above the death spot, at a height that SpawnHeight lowers under a
            // low ceiling.
            var position = feet + Vector3.up * SpawnHeight(feet);
            var rotation = Quaternion.Euler(0f, outcome.Yaw, 0f);

            var head = Object.Instantiate(BloodFXHeadBodyPrefab.Template, position, rotation, parent);
            var body = head.GetComponent<BloodFXHeadBody>();
            var networkObject = head.GetComponent<NetworkObject>();
            // Without either component the copy can't be spawned, so it is destroyed locally.
            if (body == null || networkObject == null)
            {
                Object.Destroy(head);
                return null;
            }

            body.isInElevator = outcome.InShip;
            // The ship-room flag is set only when the death was also in the ship.
            body.isInShipRoom = outcome.InShip && player.isInHangarShipRoom;
            body.isInFactory = player.isInsideFactory;

            // The variant comes from the death's seed.
            var heads = BloodFXAssets.GibHeadPrefabs;
            // The variant is Seed modulo min(count, 256). For example, Seed 1000 with 10 prefabs
            // gives 0, and with 300 prefabs the cap keeps variants in 0 to 255. With no prefabs
            // the variant is 0.
            var variant = heads != null && heads.Length > 0
                ? (int)(outcome.Seed % (uint)Math.Min(heads.Length, 256))
                : 0;

            // With pickup off, the head is tagged no-pickup and gets its own visibility check.
            var noPickup = !BloodFXBootstrap.HeadCanBePickedUp.Value;
            body.SetHostTag(new BloodFXHeadBodyTag(
                slot,
                outcome.DeathId,
                variant,
                outcome.SuitId,
                BloodFXHeadBodyTag.PlacementOf(body.isInElevator, body.isInShipRoom, body.isInFactory),
                noPickup));

            // Assigned before Spawn so the check applies when the object is first sent to clients.
            networkObject.CheckObjectVisibility = noPickup ? NoPickupVisibility : Visibility;
            try
            {
                networkObject.Spawn(destroyWithScene: false);
            }
            catch (Exception exception)
            {
                // The destroy plus the null return keeps a failed spawn out of the ledger.
                Object.Destroy(head);
                BloodFXBootstrap.Log?.LogWarning(LogPrefix +
                    $"Spawning the head of gib death #{outcome.DeathId} failed ({exception.GetType().Name}: {exception.Message}).");
                return null;
            }

            BloodFXBootstrap.Log?.LogInfo(LogPrefix +
                $"Gib death #{outcome.DeathId}: slot {slot}'s head lies " +
                (outcome.InShip ? "in the ship" : "where they died") +
                (noPickup
                    ? "; Severed Head Can Be Picked Up is off, so nobody can pick it up and that body counts as lost."
                    : "; carried into the ship before it leaves, it counts as a recovered body."));
            return body;
        }

        private static float SpawnHeight(Vector3 feet)
        {
            // With no ceiling hit, the head starts 2.3 m above the feet.
            var height = 2.3f;
            // Casts upward from 0.2 m above the feet for 2.1 m, ignoring triggers, so the top of
            // the cast still reaches 2.3 m.
            if (Physics.Raycast(
                feet + Vector3.up * CeilingProbeStart,
                Vector3.up,
                out var roof,
                height - CeilingProbeStart,
                FallMask,
                QueryTriggerInteraction.Ignore))
            {
                // Keeps 0.3 m under the hit, clamped to 0.3 to 2.3. A roof 1.0 m above the probe
                // start gives 0.2 + 1.0 - 0.3 = 0.9. A roof at 0.05 m gives -0.05, which clamps to
                // 0.3.
                height = Mathf.Clamp(CeilingProbeStart + roof.distance - CeilingClearance, MinSpawnHeight, height);
            }

            return height;
        }

        // A client that becomes ready is shown the heads already lying in the round.
        private static void OnClientReady(ulong clientId, BloodFXCapabilities capabilities)
        {
            if (!BloodFXNet.IsHost || Heads.Count == 0)
            {
                return;
            }

            var shown = 0;
            for (var index = 0; index < Heads.Count; index++)
            {
                var head = Heads.HeadAt(index);
                if (head == null)
                {
                    continue;
                }

                var networkObject = head.NetworkObject;
                // Heads not spawned on the network can't be shown.
                if (networkObject == null || !networkObject.IsSpawned)
                {
                    continue;
                }

                // The rules decide from the client's capabilities and features, the head's
                // no-pickup tag, and whether the client already sees it.
                if (!BloodFXHeadBodyRules.ShouldShowOnReady(
                        capabilities,
                        BloodFXNet.FeaturesOf(clientId),
                        head.NoPickup,
                        networkObject.IsNetworkVisibleTo(clientId)))
                {
                    continue;
                }

                // Each head is shown in its own try, so one failure doesn't stop the rest.
                try
                {
                    networkObject.NetworkShow(clientId);
                    shown++;
                }
                catch (Exception exception)
                {
                    BloodFXBootstrap.Trace(TracePrefix + $"Showing a head to client {clientId} failed: {exception.GetType().Name}: {exception.Message}");
                }
            }

            if (shown > 0)
            {
                BloodFXBootstrap.Log?.LogInfo(LogPrefix + $"Showed client {clientId} {shown} head(s) already lying in the round.");
            }
        }

        // A leaver's heads are removed.
        internal static void OnSlotDisconnected(int slot)
        {
            if (!BloodFXNet.IsHost || Heads.Count == 0)
            {
                return;
            }

            Despawning.Clear();
            // The ledger adds this slot's heads to Despawning, and DespawnCollected then despawns
            // and clears them.
            Heads.CollectSlot(slot, Despawning);
            DespawnCollected($"slot {slot} left");
        }

        private static void OnRoundCleared()
        {
            ApplyLifecycle(BloodFXHeadBodyEvent.RoundCleared, "the round was cleared");
        }

        internal static void OnAllRevived()
        {
            ApplyLifecycle(BloodFXHeadBodyEvent.AllRevived, "every player was revived");
        }

        internal static void OnRoundEnded()
        {
            ApplyLifecycle(BloodFXHeadBodyEvent.RoundEnded, "the round ended");
        }

        internal static void OnSessionEnded()
        {
            // Only drops the records; no object is despawned here.
            Heads.Clear();
        }

        // Drops a head that is going away from the ledger.
        internal static void Forget(BloodFXHeadBody head)
        {
            Heads.Forget(head);
        }

        private static void ApplyLifecycle(BloodFXHeadBodyEvent lifecycle, string reason)
        {
            if (!BloodFXNet.IsHost || Heads.Count == 0)
            {
                return;
            }

            Despawning.Clear();
            // The ledger decides, per event, which heads go.
            Heads.Apply(lifecycle, Despawning);
            DespawnCollected(reason);
        }

        // On the host, heads whose players are alive again are removed; elsewhere the ledger is cleared.
        private static void Tick()
        {
            // Runs every tick from BloodFXRuntimeDriver and returns at once when no heads are
            // recorded.
            if (Heads.Count == 0)
            {
                return;
            }

            if (!BloodFXNet.IsHost)
            {
                // A machine that is not host keeps no records.
                Heads.Clear();
                return;
            }

            Despawning.Clear();
            // A head is collected when SlotIsDeadCheck is false for its slot, and a missing player
            // counts as dead.
            Heads.CollectRevived(SlotIsDeadCheck, Despawning);
            DespawnCollected("its player is alive again");
        }

        private static void DespawnCollected(string reason)
        {
            for (var index = 0; index < Despawning.Count; index++)
            {
                Despawn(Despawning[index], reason);
            }

            // Cleared after draining, so the list never carries heads into the next call.
            Despawning.Clear();
        }

        private static void Despawn(BloodFXHeadBody head, string reason)
        {
            if (head == null)
            {
                return;
            }

            var networkObject = head.NetworkObject;
            try
            {
                if (networkObject == null || !networkObject.IsSpawned)
                {
                    // Not spawned: only this machine's object is destroyed.
                    Object.Destroy(head.gameObject);
                    return;
                }

                // A held head is dropped before it despawns.
                if (head.isHeld && head.playerHeldBy != null)
                {
                    // Without this drop, the holder would still hold an object that is about to be
                    // destroyed.
                    head.playerHeldBy.DropAllHeldItemsAndSyncNonexact();
                }

                // Read before Despawn, which destroys the object.
                var outcome = head.Tag.DeathId;
                networkObject.Despawn(destroyObject: true);
                BloodFXBootstrap.Trace(TracePrefix + $"Head of gib death #{outcome} removed: {reason}.");
            }
            catch (Exception exception)
            {
                BloodFXBootstrap.Log?.LogWarning(LogPrefix +
                    $"Removing a head ({reason}) failed: {exception.GetType().Name}: {exception.Message}");
            }
        }

        // Counts the heads that count as recovered bodies at round end.
        internal static int CountInsuredHeads(StartOfRound round)
        {
            if (round == null || Heads.Count == 0)
            {
                return 0;
            }

            var elevator = round.elevatorTransform;
            var ship = round.shipBounds;
            States.Clear();
            for (var index = 0; index < Heads.Count; index++)
            {
                var head = Heads.HeadAt(index);
                if (head == null)
                {
                    continue;
                }

                var holder = head.playerHeldBy;
                // Each snapshot carries the ship tests taken three ways (parent, flag, bounds),
                // holding and enemy state, and the no-pickup tag. The tally decides from those.
                States.Add(new BloodFXHeadBodyState(
                    Heads.SlotAt(index),
                    elevator != null && head.transform.parent == elevator, // parented to the ship
                    head.isInElevator,
                    ship != null && ship.bounds.Contains(head.transform.position), // within shipBounds
                    head.isHeld,
                    holder != null && holder.isInElevator, // holder in the ship
                    head.HeldByEnemy,
                    head.MovedByEnemy,
                    head.NoPickup));
            }

            InsuredBodySlots.Clear();
            // Slots whose dead body is already in the ship. The tally checks these through
            // SlotHasInsuredBodyCheck.
            var insuredBodies = UnityEngine.Object.FindObjectsOfType<DeadBodyInfo>();
            for (var index = 0; index < insuredBodies.Length; index++)
            {
                var body = insuredBodies[index];
                if (body != null && body.isInShip)
                {
                    InsuredBodySlots.Add(body.playerObjectId);
                }
            }

            // Returns how many heads count as recovered bodies; States.Count in the log is the
            // number of heads checked.
            var added = BloodFXHeadBodyTally.CountAdded(States, SlotIsDeadCheck, SlotHasInsuredBodyCheck);

            BloodFXBootstrap.Log?.LogInfo(LogPrefix +
                $"Round end: {added} of {States.Count} head(s) count as recovered bodies " + "(8% instead of 20% each).");
            return added;
        }

        // Each warning is logged once.
        internal static void WarnUntagged(ulong networkObjectId)
        {
            if (_untaggedWarned)
            {
                return;
            }

            _untaggedWarned = true;
            BloodFXBootstrap.Log?.LogWarning(LogPrefix +
                $"Head {networkObjectId} arrived without a readable tag; it shows no head mesh.");
        }

        internal static void WarnNoVisual()
        {
            if (_noVisualWarned)
            {
                return;
            }

            _noVisualWarned = true;
            BloodFXBootstrap.Log?.LogWarning(LogPrefix + "This machine has no gib head prefab; heads show no mesh.");
        }

        private static bool SlotIsDead(int slot)
        {
            // A missing player counts as dead.
            var player = PlayerAt(slot);
            return player == null || player.isPlayerDead;
        }

        private static PlayerControllerB PlayerAt(int slot)
        {
            var round = StartOfRound.Instance;
            // A slot outside the player array, or with no round, yields null.
            return round != null && round.allPlayerScripts != null && slot >= 0 && slot < round.allPlayerScripts.Length
                ? round.allPlayerScripts[slot]
                : null;
        }

        private static string ExplainGap(BloodFXPeerGap gap)
        {
            // Any gap other than these two gets the generic text.
            return gap switch
            {
                BloodFXPeerGap.Silent => "has not announced a compatible BloodVFX",
                BloodFXPeerGap.ProtocolMismatch => "speaks another BloodVFX protocol",
                _ => "cannot show grabbable heads",
            };
        }
    }
}
