/*
 * Spawns, tracks and removes networked grabbable heads on the host for gib deaths, and adds heads
 * that end up in the ship to the body tally. Install applies the patches, then hooks the
 * client-ready, round-cleared and tick handlers. OnCertifiedDeath passes each death through the
 * shared ledger's admission, spawns the head and records it there. Lifecycle events, slot
 * disconnects and the per-tick revival check move heads out of the ledger into the reusable
 * Despawning list, and DespawnCollected empties that list through Despawn. CountInsuredHeads
 * snapshots every tracked head into States and passes the snapshots, with the dead-slot and
 * in-ship-body predicates, to the tally.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace TelviVia.Experience.BloodFX;

/// <summary>
/// Host side of heads. A gib death spawns one grabbable head prefab where its
/// player died. A head that rides back in the ship counts as a recovered body.
/// It is despawned when the round ends, when its player is alive again, or
/// when its player leaves.
/// </summary>
internal static class BloodFXHeadBodyHost
{
    private const string LogPrefix = "[TelviVia.BloodFX.HeadBody] ";
    private const string TracePrefix = "HeadBody: ";

    /// <summary>
    /// Layer mask for the upward ceiling probe in SpawnHeight. Only colliders on its layers can
    /// lower the spawn height.
    /// </summary>
    private const int FallMask = 268437760;
    /// <summary>
    /// The probe starts this far above the feet, so both the cast length and the hit distance are
    /// offset by it.
    /// </summary>
    private const float CeilingProbeStart = 0.2f;
    /// <summary>
    /// Gap kept between the spawned head and a ceiling the probe hits.
    /// </summary>
    private const float CeilingClearance = 0.3f;
    /// <summary>
    /// Lower clamp: even under a very low ceiling, the head spawns at least this far above the
    /// feet.
    /// </summary>
    private const float MinSpawnHeight = 0.3f;

    /// <summary>
    /// Set on the first Install call and never reset, so the patches and hooks are attempted at
    /// most once, even when patching throws.
    /// </summary>
    private static bool _installed;
    /// <summary>
    /// One-shot flags: each marks a warning or info message that is logged at most once per
    /// process.
    /// </summary>
    private static bool _untaggedWarned;
    private static bool _noVisualWarned;
    private static bool _hostUnableLogged;

    /// <summary>
    /// Live heads by slot, plus the death ids already admitted. Every host path here reads or trims
    /// this single ledger.
    /// </summary>
    private static readonly BloodFXHeadBodyLedger<BloodFXHeadBody> Heads =
        new BloodFXHeadBodyLedger<BloodFXHeadBody>();
    /// <summary>
    /// Scratch list shared by every despawn path. It is cleared before collecting and again after
    /// DespawnCollected, so no head is despawned twice from stale entries.
    /// </summary>
    private static readonly List<BloodFXHeadBody> Despawning = new List<BloodFXHeadBody>(8);
    /// <summary>
    /// Per-head snapshots, rebuilt on each CountInsuredHeads call.
    /// </summary>
    private static readonly List<BloodFXHeadBodyState> States = new List<BloodFXHeadBodyState>(8);
    /// <summary>
    /// Slots whose own DeadBodyInfo lies in the ship, refilled on each tally.
    /// SlotHasInsuredBodyCheck reads it through a delegate bound to this set.
    /// </summary>
    private static readonly HashSet<int> InsuredBodySlots = new HashSet<int>();

    /// <summary>
    /// Visibility callback assigned to each spawned head's NetworkObject before it spawns.
    /// </summary>
    private static readonly NetworkObject.VisibilityDelegate Visibility = BloodFXNet.IsHeadBodyVisibleTo;
    /// <summary>
    /// Predicates bound once, then passed to the ledger and the tally.
    /// </summary>
    private static readonly System.Predicate<int> SlotIsDeadCheck = SlotIsDead;
    private static readonly System.Predicate<int> SlotHasInsuredBodyCheck = InsuredBodySlots.Contains;

    /// <summary>Applies the head patches, hooks the client-ready and
    /// round-cleared events and the runtime tick, and registers the head
    /// prefab.</summary>
    internal static void Install(Harmony harmony)
    {
        if (_installed)
        {
            return;
        }

        // Set before patching, so a failed PatchAll is not retried on a later call.
        _installed = true;
        try
        {
            harmony.PatchAll(typeof(BloodFXHeadBodyPatches));
            harmony.PatchAll(typeof(BloodFXHeadBodyRegistrationPatches));
        }
        catch (System.Exception e)
        {
            BloodFXBootstrap.Log?.LogWarning(LogPrefix
                + $"Grabbable head patches failed ({e.GetType().Name}: {e.Message}); gib deaths leave no head on this machine, and as host it spawns none.");
            // Returning here leaves the events, the tick and prefab registration unhooked, so this
            // machine never spawns, shows or sweeps heads.
            return;
        }

        BloodFXNet.ClientReady += OnClientReady;
        BloodFXNet.RoundCleared += OnRoundCleared;
        BloodFXRuntimeDriver.AddTick(Tick);

        // If the network manager already exists, the prefab is registered now; otherwise the
        // GameNetworkManager Start postfix registers it.
        NetworkManager manager = NetworkManager.Singleton;
        if (manager != null)
        {
            BloodFXHeadBodyPrefab.EnsureRegistered(manager);
        }
    }

    /// <summary>
    /// Checks run in order: host, registered prefab with the full capability pair, every peer
    /// ready, a real player and round, then ledger admission. Any failed check leaves no head.
    /// </summary>
    internal static void OnCertifiedDeath(int slot, in BloodFXGibOutcome outcome)
    {
        if (!BloodFXNet.IsHost)
        {
            return;
        }

        // Masking with the pair and comparing to the pair rejects a host that has only Gib or only
        // HeadBody.
        if (!BloodFXHeadBodyPrefab.IsRegistered
            || (BloodFXNet.LocalCapabilities & (BloodFXCapabilities.Gib | BloodFXCapabilities.HeadBody))
                != (BloodFXCapabilities.Gib | BloodFXCapabilities.HeadBody))
        {
            if (!_hostUnableLogged)
            {
                _hostUnableLogged = true;
                BloodFXBootstrap.Log?.LogInfo(LogPrefix
                    + "This host has no registered head prefab or no complete gib kit; gib deaths leave no recoverable head, and their bodies count as lost.");
            }

            return;
        }

        // One peer that is not ready blocks the spawn entirely; blockingClientId names that peer
        // for the log.
        BloodFXPeerGap gap = BloodFXNet.HeadBodySpawnGap(out ulong blockingClientId);
        if (gap != BloodFXPeerGap.Ready)
        {
            BloodFXBootstrap.Log?.LogInfo(LogPrefix
                + $"Gib death #{outcome.DeathId} (slot {slot}) leaves no head: client {blockingClientId} "
                + $"{ExplainGap(gap)}. That body counts as lost.");
            return;
        }

        PlayerControllerB player = PlayerAt(slot);
        StartOfRound round = StartOfRound.Instance;
        if (player == null || round == null)
        {
            return;
        }

        // Admit records the death id before the spawn is tried, so a failed Spawn still marks the
        // death as handled and a repeated message does not retry it. On Replace, the old entry is
        // already out of the ledger.
        switch (Heads.Admit(slot, outcome.DeathId, out BloodFXHeadBody previous))
        {
            case BloodFXHeadBodyAdmission.DuplicateDeath:
                BloodFXBootstrap.Trace(TracePrefix
                    + $"Gib death #{outcome.DeathId} already had its head.");
                return;
            case BloodFXHeadBodyAdmission.Invalid:
                return;
            case BloodFXHeadBodyAdmission.Replace:
                // The host folded two deaths into one slot: the older head
                // must not stay recoverable once its player is dead again.
                Despawn(previous, $"slot {slot} died again");
                break;
        }

        BloodFXHeadBody head = Spawn(round, player, slot, outcome);
        if (head != null)
        {
            // Only heads that spawned successfully enter the live list.
            Heads.Add(slot, outcome.DeathId, head);
        }
    }

    /// <summary>
    /// Instantiates the template above the death point, sets the placement flags and the host tag,
    /// then spawns it over the network. On any failure it destroys the object and returns null.
    /// </summary>
    private static BloodFXHeadBody Spawn(
        StartOfRound round,
        PlayerControllerB player,
        int slot,
        in BloodFXGibOutcome outcome)
    {
        // Ship deaths parent the head to the elevator transform so it moves with the ship; other
        // deaths go under the props container.
        Transform parent = outcome.InShip ? round.elevatorTransform : round.propsContainer;
        Vector3 feet = new Vector3(outcome.Position.X, outcome.Position.Y, outcome.Position.Z);
        Vector3 spawnPosition = feet + Vector3.up * SpawnHeight(feet);
        // Only yaw is applied, so the head spawns upright.
        Quaternion spawnRotation = Quaternion.Euler(0.0f, outcome.Yaw, 0.0f);

        GameObject host = Object.Instantiate(
            BloodFXHeadBodyPrefab.Template, spawnPosition, spawnRotation, parent);
        BloodFXHeadBody head = host.GetComponent<BloodFXHeadBody>();
        NetworkObject networkObject = host.GetComponent<NetworkObject>();
        if (head == null || networkObject == null)
        {
            Object.Destroy(host);
            return null;
        }

        head.isInElevator = outcome.InShip;
        // The ship-room flag is only set when the death was in the ship.
        head.isInShipRoom = outcome.InShip && player.isInHangarShipRoom;
        head.isInFactory = player.isInsideFactory;

        GameObject[] visuals = BloodFXAssets.GibHeadPrefabs;
        // The visual is the seed modulo the prefab count, capped at 256. Example: seed 1003 with 5
        // prefabs gives index 3. With no prefabs the index is 0.
        int visual = visuals != null && visuals.Length > 0
            ? (int)(outcome.Seed % (uint)System.Math.Min(visuals.Length, 256))
            : 0;
        head.SetHostTag(new BloodFXHeadBodyTag(
            slot,
            outcome.DeathId,
            visual,
            outcome.SuitId,
            BloodFXHeadBodyTag.PlacementOf(head.isInElevator, head.isInShipRoom, head.isInFactory)));

        // Joiners that are mid-handshake get the head through ClientReady;
        // established joiners through the network spawn message.
        networkObject.CheckObjectVisibility = Visibility;
        try
        {
            // If this throws, the object is destroyed and no ledger entry is made, but the death
            // id stays admitted.
            networkObject.Spawn(destroyWithScene: false);
        }
        catch (System.Exception e)
        {
            Object.Destroy(host);
            BloodFXBootstrap.Log?.LogWarning(LogPrefix
                + $"Spawning the head of gib death #{outcome.DeathId} failed ({e.GetType().Name}: {e.Message}).");
            return null;
        }

        BloodFXBootstrap.Log?.LogInfo(LogPrefix
            + $"Gib death #{outcome.DeathId}: slot {slot}'s head lies "
            + (outcome.InShip ? "in the ship" : "where they died")
            + "; carried into the ship before it leaves, it counts as a recovered body.");
        return head;
    }

    /// <summary>
    /// Default height is 2.3. The ray starts 0.2 above the feet and runs 2.1 up. On a hit, the
    /// height is 0.2 + distance − 0.3, clamped to 0.3–2.3. Example: a hit at 1.0 gives 0.9; a hit
    /// at 0.2 gives 0.1, which is clamped to 0.3.
    /// </summary>
    private static float SpawnHeight(Vector3 feet)
    {
        float height = 2.3f;
        if (Physics.Raycast(
            feet + Vector3.up * CeilingProbeStart,
            Vector3.up,
            out RaycastHit hit,
            height - CeilingProbeStart,
            FallMask,
            QueryTriggerInteraction.Ignore))
        {
            height = Mathf.Clamp(
                CeilingProbeStart + hit.distance - CeilingClearance,
                MinSpawnHeight,
                height);
        }

        return height;
    }

    /// <summary>
    /// For a client that finished its handshake, shows each spawned head that
    /// BloodFXHeadBodyRules.ShouldShowOnReady accepts, given the client's capabilities and whether
    /// the head is already visible to it.
    /// </summary>
    private static void OnClientReady(ulong clientId, BloodFXCapabilities capabilities)
    {
        if (!BloodFXNet.IsHost || Heads.Count == 0)
        {
            return;
        }

        int shown = 0;
        for (int i = 0; i < Heads.Count; i++)
        {
            BloodFXHeadBody head = Heads.HeadAt(i);
            if (head == null)
            {
                continue;
            }

            NetworkObject networkObject = head.NetworkObject;
            if (networkObject == null || !networkObject.IsSpawned
                || !BloodFXHeadBodyRules.ShouldShowOnReady(
                    capabilities,
                    networkObject.IsNetworkVisibleTo(clientId)))
            {
                continue;
            }

            // A failure for one head is traced and the loop moves on to the remaining heads.
            try
            {
                networkObject.NetworkShow(clientId);
                shown++;
            }
            catch (System.Exception e)
            {
                BloodFXBootstrap.Trace(TracePrefix
                    + $"Showing a head to client {clientId} failed: {e.GetType().Name}: {e.Message}");
            }
        }

        if (shown > 0)
        {
            BloodFXBootstrap.Log?.LogInfo(LogPrefix
                + $"Showed client {clientId} {shown} head(s) already lying in the round.");
        }
    }

    /// <summary>
    /// The ledger holds at most one entry per slot, so this despawns at most one head. The slot's
    /// admitted death ids stay recorded.
    /// </summary>
    internal static void OnSlotDisconnected(int slot)
    {
        if (!BloodFXNet.IsHost || Heads.Count == 0)
        {
            return;
        }

        Despawning.Clear();
        Heads.CollectSlot(slot, Despawning);
        DespawnCollected($"slot {slot} left");
    }

    private static void OnRoundCleared()
    {
        ApplyLifecycle(BloodFXHeadBodyEvent.RoundCleared, "the round was cleared");
    }

    /// <summary>The revival pass calls this: every player is alive again.</summary>
    internal static void OnAllRevived()
    {
        ApplyLifecycle(BloodFXHeadBodyEvent.AllRevived, "every player was revived");
    }

    /// <summary>The host's round-end despawn pass calls this.</summary>
    internal static void OnRoundEnded()
    {
        ApplyLifecycle(BloodFXHeadBodyEvent.RoundEnded, "the round ended");
    }

    internal static void OnSessionEnded()
    {
        // Empties both the live heads and the admitted ids without despawning any object.
        Heads.Clear();
    }

    internal static void Forget(BloodFXHeadBody head)
    {
        // Drops the ledger entry for exactly this head instance; nothing is despawned here.
        Heads.Forget(head);
    }

    private static void ApplyLifecycle(BloodFXHeadBodyEvent lifecycle, string reason)
    {
        if (!BloodFXNet.IsHost || Heads.Count == 0)
        {
            return;
        }

        Despawning.Clear();
        // The ledger decides which events collect heads. Collected heads leave the ledger before
        // they are despawned.
        Heads.Apply(lifecycle, Despawning);
        DespawnCollected(reason);
    }

    private static void Tick()
    {
        if (Heads.Count == 0)
        {
            return;
        }

        // A machine that is no longer host drops its entries without despawning anything.
        if (!BloodFXNet.IsHost)
        {
            Heads.Clear();
            return;
        }

        Despawning.Clear();
        // Collects heads whose player is alive again. A slot with no player counts as dead, so its
        // head is kept.
        Heads.CollectRevived(SlotIsDeadCheck, Despawning);
        DespawnCollected("its player is alive again");
    }

    private static void DespawnCollected(string reason)
    {
        for (int i = 0; i < Despawning.Count; i++)
        {
            Despawn(Despawning[i], reason);
        }

        Despawning.Clear();
    }

    /// <summary>
    /// An unspawned object is only destroyed locally. A spawned one first makes its holder drop
    /// everything, then is despawned and destroyed over the network. Exceptions are logged, never
    /// rethrown.
    /// </summary>
    private static void Despawn(BloodFXHeadBody head, string reason)
    {
        if (head == null)
        {
            return;
        }

        NetworkObject networkObject = head.NetworkObject;
        try
        {
            if (networkObject == null || !networkObject.IsSpawned)
            {
                Object.Destroy(head.gameObject);
                return;
            }

            if (head.isHeld && head.playerHeldBy != null)
            {
                head.playerHeldBy.DropAllHeldItemsAndSyncNonexact();
            }

            // The id is read before the despawn destroys the object, so the trace can still name
            // the death.
            ulong id = head.Tag.DeathId;
            networkObject.Despawn(destroyObject: true);
            BloodFXBootstrap.Trace(TracePrefix + $"Head of gib death #{id} removed: {reason}.");
        }
        catch (System.Exception e)
        {
            BloodFXBootstrap.Log?.LogWarning(LogPrefix
                + "Removing a head (" + reason + ") failed: " + e.GetType().Name + ": " + e.Message);
        }
    }

    /// <summary>Counts the heads that ride back in the ship as recovered
    /// bodies for the host's body tally.</summary>
    internal static int CountInsuredHeads(StartOfRound round)
    {
        if (round == null || Heads.Count == 0)
        {
            return 0;
        }

        // Each snapshot records the slot, parenting to the ship, the elevator flag, position
        // inside ship bounds, held state, whether the bearer is in the elevator, and enemy holding
        // or moving. The tally decides from these alone.
        Transform ship = round.elevatorTransform;
        Collider shipBounds = round.shipBounds;
        States.Clear();
        for (int i = 0; i < Heads.Count; i++)
        {
            BloodFXHeadBody head = Heads.HeadAt(i);
            if (head == null)
            {
                continue;
            }

            PlayerControllerB bearer = head.playerHeldBy;
            States.Add(new BloodFXHeadBodyState(
                Heads.SlotAt(i),
                ship != null && head.transform.parent == ship,
                head.isInElevator,
                shipBounds != null && shipBounds.bounds.Contains(head.transform.position),
                head.isHeld,
                bearer != null && bearer.isInElevator,
                head.HeldByEnemy,
                head.MovedByEnemy));
        }

        // Slots whose own body already lies in the ship.
        InsuredBodySlots.Clear();
        // Scans the scene on every call to mark slots whose own body is already in the ship.
        DeadBodyInfo[] bodies = Object.FindObjectsOfType<DeadBodyInfo>();
        for (int i = 0; i < bodies.Length; i++)
        {
            if (bodies[i] != null && bodies[i].isInShip)
            {
                InsuredBodySlots.Add(bodies[i].playerObjectId);
            }
        }

        // The tally receives both predicates, so a head can be weighed against its slot's death
        // state and against that slot's own body in the ship.
        int added = BloodFXHeadBodyTally.CountAdded(States, SlotIsDeadCheck, SlotHasInsuredBodyCheck);
        BloodFXBootstrap.Log?.LogInfo(LogPrefix + $"Round end: {added} of {States.Count} head(s) count as recovered bodies "
            + "(8% instead of 20% each).");
        return added;
    }

    internal static void WarnUntagged(ulong networkObjectId)
    {
        // Logs once per process, whichever head triggers it first.
        if (_untaggedWarned)
        {
            return;
        }

        _untaggedWarned = true;
        BloodFXBootstrap.Log?.LogWarning(LogPrefix
            + $"Head {networkObjectId} arrived without a readable tag; it shows no head mesh.");
    }

    internal static void WarnNoVisual()
    {
        if (_noVisualWarned)
        {
            return;
        }

        _noVisualWarned = true;
        BloodFXBootstrap.Log?.LogWarning(LogPrefix
            + "This machine has no gib head prefab; heads show no mesh.");
    }

    /// <summary>
    /// A missing or out-of-range slot counts as dead.
    /// </summary>
    private static bool SlotIsDead(int slot)
    {
        PlayerControllerB player = PlayerAt(slot);
        return player == null || player.isPlayerDead;
    }

    /// <summary>
    /// Returns null when there is no round, no player array, or the slot is outside the array.
    /// </summary>
    private static PlayerControllerB PlayerAt(int slot)
    {
        StartOfRound round = StartOfRound.Instance;
        if (round == null || round.allPlayerScripts == null
            || slot < 0 || slot >= round.allPlayerScripts.Length)
        {
            return null;
        }

        return round.allPlayerScripts[slot];
    }

    /// <summary>
    /// The caller only reaches this for gaps other than Ready; every gap not named here gets the
    /// generic text.
    /// </summary>
    private static string ExplainGap(BloodFXPeerGap gap)
    {
        return gap switch
        {
            BloodFXPeerGap.Silent => "has not announced a compatible BloodVFX",
            BloodFXPeerGap.ProtocolMismatch => "speaks another BloodVFX protocol",
            _ => "cannot show grabbable heads",
        };
    }
}
