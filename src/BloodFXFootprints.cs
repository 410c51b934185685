/*
 * Produces bloody footprints for the local player and shares them across the session. A footstep
 * continuation on the owner builds a step state, asks the gait tracker whether the step stamps,
 * turns the foot's floor hit into a contact local to the ship, a spawned network object or world
 * space, paints it and sends it to the host. The host checks slot ownership and a per-sender
 * bucket, stores the contact in its ring, forwards it and paints it itself, while clients paint
 * relayed contacts that are not their own. When a capable client becomes ready, the host packs its
 * pools and, when relaying, its ring into one snapshot that replaces that client's pools and
 * prints.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace TelviVia.Experience.BloodFX;

/// <summary>
/// Bloody footprints. The local owner raycasts the floor under its own foot bones and paints each
/// accepted step locally, then sends it to the host. The host rate-limits each sender, keeps a bounded
/// ring of recent prints and relays them to the other clients. A client that joins later gets the
/// host's blood pools and ring in one snapshot.
/// </summary>
internal static class BloodFXFootprints
{
    // --- tuning ---------------------------------------------------------------------------------------------------------------

    private const int FloorMask = 1107298561;

    /// <summary>
    /// The ray starts this far above the foot bone and runs FootRayLength straight down, so it
    /// finds floor from 0.25 above the bone to 0.35 below it.
    /// </summary>
    private const float FootRayLift = 0.25f;
    private const float FootRayLength = 0.6f;
    /// <summary>
    /// Fallbacks used when the matching config entry is null: bloody steps granted per wound and
    /// the pool step count handed to the gait tracker.
    /// </summary>
    private const int DefaultStepsFromWound = 8;
    private const int DefaultStepsFromPool = 14;
    private const int DefaultBudget = 64;
    /// <summary>
    /// Fallback lifetime handed to Ring.Collect when a join snapshot is built.
    /// </summary>
    private const float DefaultLifetimeSeconds = 45f;

    // --- hosted state ---------------------------------------------------------------------------------------------------------

    internal static double Now => Time.realtimeSinceStartupAsDouble;

    /// <summary>
    /// Shared by the owner's send and the host's relay; each rewrites it with WriteContact right
    /// before its send.
    /// </summary>
    private static readonly BloodFXWireWriter ContactWriter =
        new(BloodFXWire.Footprint.MaxPayloadBytes);
    // Reused for the late-join snapshot, shipped synchronously inside OnClientReady.
    private static BloodFXWireWriter _snapshotWriter;

    /// <summary>
    /// Contamination, Gait and Feet hold the owner's step state, Ring and Buckets the host's relay
    /// state; OnRoundCleared empties all five.
    /// </summary>
    private static readonly BloodFXFootprintContamination Contamination = new();
    private static readonly BloodFXFootprintGait Gait = new();
    private static readonly BloodFXFootprintRing Ring = new();
    private static readonly BloodFXFootprintBuckets Buckets = new();
    private static readonly OwnerFeet Feet = new();

    // Snapshot scratch survives the call, so both lists are allocated once.
    private static readonly List<BloodFXPoolRecord> PoolScratch = new(16);
    /// <summary>
    /// Holds records between reading or collecting and replaying or writing; every user clears both
    /// lists when done.
    /// </summary>
    private static readonly List<BloodFXAgedFootprint> PrintScratch = new(64);

    // --- gates ----------------------------------------------------------------------------------------------------------------

    private static bool PrintsEnabled =>
        (BloodFXBootstrap.Enabled?.Value ?? false) &&
        (BloodFXBootstrap.BloodyFootprintsEnabled?.Value ?? false) &&
        BloodFXAssets.HasFootprintAssets;

    /// <summary>
    /// The configured budget clamped to 0..256: 300 gives 256, -5 gives 0, a missing entry gives
    /// 64.
    /// </summary>
    private static int HostRingCapacity => Mathf.Clamp(
        BloodFXBootstrap.FootprintBudget?.Value ?? DefaultBudget, 0, 256);

    // --- wiring ---------------------------------------------------------------------------------------------------------------

    private static bool _initialized;
    /// <summary>
    /// One-shot flags handed to WarnOnce, one for each kind of warning.
    /// </summary>
    private static bool _jumpUnboundLogged;
    private static bool _badContactLogged, _badSnapshotLogged, _foreignSlotLogged;
    /// <summary>
    /// Pre-incremented per owner print, so the first print is #1; nothing here resets it.
    /// </summary>
    private static uint _serial;

    /// <summary>
    /// Repeat calls return at once, so the patch and the handlers are only attached once.
    /// </summary>
    internal static void Initialize(Harmony harmony)
    {
        if (_initialized) return;
        _initialized = true;

        // The one patch this slice owns. A failure only costs this player's own prints; prints
        // relayed from other players still show.
        try { harmony.PatchAll(typeof(BloodFXFootprintPatches)); }
        catch (Exception ex)
        {
            BloodFXBootstrap.Log?.LogWarning(
                $"{LogPrefix}Footstep patch failed ({ex.GetType().Name}: {ex.Message}); this player " +
                "leaves no bloody footprints but still shows other players' prints.");
        }

        // Bound before the handlers, so IsJumping already has its accessor, or null, when the
        // first footstep arrives.
        BindJumpState();

        // Registered even when the patch failed, so this machine still relays and shows prints
        // from other players.
        BloodFXNet.RegisterHandler("ZENRIRIX.BloodFX.Footprint.v1", OnFootprint);
        BloodFXNet.RegisterHandler("ZENRIRIX.BloodFX.FootprintSnapshot.v1", OnFootprintSnapshot);
        BloodFXNet.ClientReady += OnClientReady;
        BloodFXNet.ClientLeft += OnClientLeft;
        BloodFXNet.RoundCleared += OnRoundCleared;
    }

    // --- owner-only contaminants -------------------------------------------------------------------------------------------------

    /// <summary>Raises the number of bloody steps when the local owner is wounded.</summary>
    internal static void OnOwnerWound(PlayerControllerB player)
    {
        // Only the local owner gathers wound steps; wounds on other players' controllers add
        // nothing here.
        if (IsLocalOwner(player)) Contamination.Raise(
            BloodFXBootstrap.FootprintStepsFromWound?.Value ?? DefaultStepsFromWound);
    }

    // --- the owner's own feet ------------------------------------------------------------------------------------------------------

    /// <summary>Owner-local <c>PlayerControllerB.PlayFootstepLocal</c> continuation; only the owner ticks it.</summary>
    internal static void OnOwnerFootstep(PlayerControllerB player)
    {
        // Cheap gates first; Feet.Bind runs last because a first bind walks the whole body rig.
        if (player == null || !player.IsOwner) return;
        if (!(BloodFXBootstrap.Enabled?.Value ?? false)) return;
        if (!IsLocalOwner(player) || !Feet.Bind(player)) return;

        // Grounded is false when the controller is missing, which the gait tracker sees like an
        // airborne step.
        var state = new BloodFXOwnerStepState(
            player.isPlayerControlled,
            player.isPlayerDead,
            player.thisController != null && player.thisController.isGrounded,
            IsJumping(player),
            player.isFallingFromJump,
            player.isFallingNoJump,
            player.isClimbingLadder,
            player.inSpecialInteractAnimation,
            player.isUnderwater);

        double now = Now;
        // Pools are pruned right before the gait tracker reads BloodFXDecalRegistry.Pools.
        BloodFXDecalRegistry.PrunePools();
        var result = Gait.TryStep(in state, now, Contamination,
            BloodFXDecalRegistry.Pools,
            BloodFXBootstrap.FootprintStepsFromPool?.Value ?? DefaultStepsFromPool,
            Feet, out var foot, out float intensity);
        // A step that does not stamp is traced only in verbose mode and only while bloody steps
        // remain.
        if (result != BloodFXStepResult.Stamped)
        {
            if (BloodFXBootstrap.Verbose && Contamination.Steps > 0)
                BloodFXBootstrap.Trace($"Footprints: step not printed ({result}), {Contamination.Steps} bloody step(s) left.");
            return;
        }

        EmitOwnerPrint(player, foot, intensity);
    }

    /// <summary>
    /// Turns the stamped foot's last floor hit into a contact, paints it here and, when policy
    /// allows, sends it to the host.
    /// </summary>
    private static void EmitOwnerPrint(PlayerControllerB player, BloodFXFoot foot, float intensity)
    {
        if (!PrintsEnabled) return;

        // LastHit holds whichever probe Feet ran most recently, so this relies on the TryStep call
        // just made having probed the stamped foot.
        var footHit = Feet.LastHit;
        var normal = footHit.normal;
        // Heading comes off the body's facing, projected onto the slope — not the foot bone's own
        // axes, which model rigs rotate arbitrarily.
        Transform body = player.thisPlayerBody != null ? player.thisPlayerBody : player.transform;
        var forward = Vector3.ProjectOnPlane(body.forward, normal);
        // A facing nearly parallel to the floor normal (squared length at most 0.0001, as when the
        // hit surface faces the body head-on) leaves no heading, so no print is made.
        if (forward.sqrMagnitude <= 0.0001f) return;

        // +Z points into the floor, with the projected facing as up.
        var rotation = Quaternion.LookRotation(-normal, forward.normalized);
        // The print is stored local to its frame so that a moving ship or object carries it; a
        // null frame means world coordinates pass through.
        ResolveOwnerFrame(player, out var parent, out Transform frame, out ulong networkObjectId);
        Vector3 localPoint = BloodFXRigidFrame.ToLocal(frame, footHit.point);
        var localRotation = BloodFXRigidFrame.ToLocal(frame, rotation);

        // Slot is playerClientId clamped into a byte: client 3 gives 3, anything above 255 gives
        // 255.
        var contact = new BloodFXFootprintContact(
            slot: (byte)Mathf.Clamp((int)player.playerClientId, 0, 255),
            serial: ++_serial,
            foot: foot, parent: parent, networkObjectId: networkObjectId,
            positionX: localPoint.x, positionY: localPoint.y, positionZ: localPoint.z,
            rotationX: localRotation.x, rotationY: localRotation.y,
            rotationZ: localRotation.z, rotationW: localRotation.w,
            intensity: BloodFXFootprintContact.QuantizeIntensity(intensity));

        // Painted here with age 0 before any send, so the owner sees the print whether or not the
        // send succeeds.
        bool shown = BloodFXFootprintRenderer.Place(foot, frame, localPoint, localRotation,
            contact.IntensityFraction, 0.0);

        // Sent to the host for relay when the session's policy allows it.
        bool sent = false;
        if (BloodFXNet.Policy.HostRelaysFootprints)
        {
            BloodFXFootprintWire.WriteContact(ContactWriter, in contact);
            sent = BloodFXNet.SendToServer("ZENRIRIX.BloodFX.Footprint.v1", ContactWriter);
        }

        if (BloodFXBootstrap.Verbose)
            BloodFXBootstrap.Trace($"Footprints: owner print #{contact.Serial} foot={foot} parent={parent} " +
                $"intensity={contact.IntensityFraction:0.00} shown={shown} sent={sent} " +
                $"stepsLeft={Contamination.Steps} live={BloodFXFootprintRenderer.LiveCount}.");
    }

    /// <summary>
    /// Resolves the print's parent frame: the ship when the player is inside it, else the spawned
    /// NetworkObject behind the player's physics parent, else world space.
    /// </summary>
    private static void ResolveOwnerFrame(PlayerControllerB player, out BloodFXFootprintParent parent,
        out Transform frame, out ulong networkObjectId)
    {
        // Stays 0 for ship and world parents; only the network-object branch sets it.
        networkObjectId = 0;
        var round = StartOfRound.Instance;
        // Being inside the ship wins over any physics parent the player also has.
        if (player.isInElevator && round != null && round.elevatorTransform != null)
        {
            parent = BloodFXFootprintParent.Ship;
            frame = round.elevatorTransform;
            return;
        }

        NetworkObject frameNetworkObject = null;
        // An override physics parent is used directly; otherwise the region list is searched for
        // the player's physics parent.
        if (player.overridePhysicsParent != null)
            frameNetworkObject = player.overridePhysicsParent.GetComponent<NetworkObject>();
        else if (player.physicsParent != null && round != null)
            frameNetworkObject = FindRegionNetworkObject(round, player.physicsParent);

        // An unspawned object has no id the other machines can look up, so the print falls back to
        // world space.
        if (frameNetworkObject != null && frameNetworkObject.IsSpawned)
        {
            parent = BloodFXFootprintParent.NetworkObject;
            frame = FrameOf(frameNetworkObject);
            networkObjectId = frameNetworkObject.NetworkObjectId;
            return;
        }

        parent = BloodFXFootprintParent.World;
        frame = null;
    }

    // The highest-priority physics region on this transform that has a network object.
    private static NetworkObject FindRegionNetworkObject(StartOfRound round, Transform physicsParent)
    {
        var regions = round.CurrentPlayerPhysicsRegions;
        if (regions == null) return null;

        NetworkObject frame = null;
        int bestPriority = int.MinValue;
        for (int index = 0; index < regions.Count; index++)
        {
            var region = regions[index];
            if (region == null || region.physicsTransform != physicsParent || region.parentNetworkObject == null)
                continue;
            // Strictly greater, so on equal priority the earliest region in the list keeps the
            // frame: priorities 2, 5, 5 choose the first 5.
            if (region.priority <= bestPriority) continue;
            bestPriority = region.priority;
            frame = region.parentNetworkObject;
        }
        return frame;
    }

    private static Transform FrameOf(NetworkObject networkObject)
    {
        // Used by both the sender and the receivers, so both map local coordinates through the
        // same transform.
        var region = networkObject.GetComponentInChildren<PlayerPhysicsRegion>();
        if (region != null && region.physicsTransform != null) return region.physicsTransform;
        return networkObject.transform;
    }

    // --- wire handlers (host and client) -------------------------------------------------------------------------------------------

    private static void OnFootprint(ulong sender, ref BloodFXWireReader reader)
    {
        // A bad frame is dropped without touching any state.
        if (!BloodFXFootprintWire.TryReadContact(ref reader, out var contact))
        {
            WarnOnce(ref _badContactLogged, $"Dropped a malformed footprint contact from client {sender}.");
            return;
        }

        // On the host the contact came from an owner and needs checks and relay; elsewhere it came
        // from the host and is only shown.
        if (BloodFXNet.IsHost) RelayFromOwner(sender, in contact);
        else ShowRelayed(in contact);
    }

    private static void RelayFromOwner(ulong sender, in BloodFXFootprintContact contact)
    {
        // Relaying is off for this session.
        if (!BloodFXNet.Policy.HostRelaysFootprints) return;
        // A sender may only speak for its own player slot, checked against the connection before
        // any rate limiting.
        if (!BloodFXNet.SenderOwnsSlot(sender, contact.Slot))
        {
            WarnOnce(ref _foreignSlotLogged,
                $"Dropped a footprint from client {sender} for slot {contact.Slot} it does not own.");
            return;
        }
        double now = Now;
        // One bucket per sender id; OnClientLeft drops the bucket and a round clear drops them
        // all.
        if (!Buckets.TryTake(sender, now))
        {
            if (BloodFXBootstrap.Verbose) BloodFXBootstrap.Trace(
                $"Footprints: client {sender} over its print rate; contact #{contact.Serial} dropped.");
            return;
        }

        // Ring first, so a host with prints switched off still keeps the print for joins.
        Ring.Add(in contact, now, HostRingCapacity);

        // ContactWriter is rewritten here because it may still hold an earlier frame.
        BloodFXFootprintWire.WriteContact(ContactWriter, in contact);
        BloodFXNet.SendToClients("ZENRIRIX.BloodFX.Footprint.v1", ContactWriter,
            BloodFXCapabilities.Footprint, sender);

        // The host-local client gets its copy here; every connected client got the frame above.
        var manager = NetworkManager.Singleton;
        // When the sender is the host's own client, that print was already painted in
        // EmitOwnerPrint.
        if (manager != null && sender != manager.LocalClientId) Show(in contact, ageSeconds: 0.0);
    }

    private static void ShowRelayed(in BloodFXFootprintContact contact)
    {
        // Never on the owner's own machine: it already painted that exact print.
        var local = StartOfRound.Instance;
        // Slot is compared with the local player's id, so a client that receives its own print
        // back paints nothing twice.
        if (local != null && local.localPlayerController != null
            && (int)local.localPlayerController.playerClientId == contact.Slot) return;

        Show(in contact, ageSeconds: 0.0);
    }

    // --- join snapshot -------------------------------------------------------------------------------------------------------------

    private static void OnFootprintSnapshot(ulong sender, ref BloodFXWireReader reader)
    {
        // Parsed straight into the static scratch lists, which the loops below consume.
        if (!BloodFXFootprintWire.TryReadSnapshot(ref reader, PoolScratch, PrintScratch))
        {
            WarnOnce(ref _badSnapshotLogged, "Dropped a malformed footprint snapshot from the host.");
            return;
        }

        double now = Now;
        // Replaces rather than merges: the host's pools become this client's only pools.
        BloodFXDecalRegistry.ClearPools();
        int pools = 0;
        for (int index = 0; index < PoolScratch.Count; index++)
        {
            var record = PoolScratch[index];
            if (ReplayPool(in record, now)) pools++;
        }

        // Prints are replaced the same way, and each keeps the age it had on the host.
        BloodFXFootprintRenderer.Clear();
        int prints = 0;
        for (int index = 0; index < PrintScratch.Count; index++)
        {
            var print = PrintScratch[index];
            if (Show(in print.Contact, print.AgeSeconds)) prints++;
        }

        // Counts compare successes with records received, e.g. prints 10/12 when two frames were
        // not present yet.
        BloodFXBootstrap.Trace($"Footprints: join snapshot applied, pools {pools}/{PoolScratch.Count}, " +
            $"prints {prints}/{PrintScratch.Count}.");
        // Emptied so the next OnClientReady or snapshot starts from empty lists.
        PoolScratch.Clear();
        PrintScratch.Clear();
    }

    /// <summary>
    /// Replays one pool record from the host: places the decal and registers it with its original
    /// age, without rebroadcasting it.
    /// </summary>
    private static bool ReplayPool(in BloodFXPoolRecord record, double now)
    {
        // A world decal cap of 0 (the fallback is 48) turns replay off; negative values count as
        // 0.
        if (Mathf.Max(0, BloodFXBootstrap.WorldDecalCap?.Value ?? 48) == 0) return false;
        var prefab = BloodFXAssets.PuddlePrefab;
        if (prefab == null) return false;

        Transform frame = null;
        // Only ship pools need the elevator; any other parent is replayed in world space with a
        // null frame.
        if (record.Parent == BloodFXPoolParent.Ship)
        {
            var round = StartOfRound.Instance;
            frame = round != null ? round.elevatorTransform : null;
            if (frame == null) return false;
        }

        var localPoint = new Vector3(record.X, record.Y, record.Z);
        var worldPoint = BloodFXRigidFrame.ToWorld(frame, localPoint);
        var worldUp = frame != null ? frame.up : Vector3.up;
        var instance = BloodFXDirector.PlacePoolDecal(prefab, frame, worldPoint, worldUp,
            BloodFXPoolRegistry.WidthFromRadius(record.Radius));

        // Registered with a start time of now minus age: now 100 and age 12 give 88, so the pool
        // keeps aging from where the host had it.
        BloodFXDecalRegistry.RegisterPool(instance, record.Parent, localPoint,
            record.Radius, now - record.AgeSeconds);
        return true;
    }

    // --- show (every machine) -------------------------------------------------------------------------------------------------

    /// <summary>One print onto this machine. False when prints are off or the space is not here yet.</summary>
    private static bool Show(in BloodFXFootprintContact contact, double ageSeconds)
    {
        // A print turned off or without a frame returns false, which the snapshot counts as not
        // placed.
        if (!PrintsEnabled) return false;
        if (!TryResolveFrame(in contact, out Transform frame))
        {
            if (BloodFXBootstrap.Verbose) BloodFXBootstrap.Trace(
                $"Footprints: print #{contact.Serial} from slot {contact.Slot} dropped; parent {contact.Parent} " +
                $"(NetworkObject {contact.NetworkObjectId}) is not here.");
            return false;
        }

        var localPoint = new Vector3(contact.PositionX, contact.PositionY, contact.PositionZ);
        // The contact's position and rotation are local to the frame resolved above.
        var localRotation = new Quaternion(contact.RotationX, contact.RotationY, contact.RotationZ, contact.RotationW);
        // Wire rotations may drift off unit length; normalize before placing.
        return BloodFXFootprintRenderer.Place(contact.Foot, frame, localPoint, Normalize(localRotation),
            contact.IntensityFraction, ageSeconds);
    }

    private static bool TryResolveFrame(in BloodFXFootprintContact contact, out Transform frame)
    {
        frame = null;
        // The parent byte came off the wire, so every case decides for itself whether the frame
        // exists on this machine.
        switch (contact.Parent)
        {
            case BloodFXFootprintParent.World:
                // Null frame means world space.
                return true;

            case BloodFXFootprintParent.Ship:
                var round = StartOfRound.Instance;
                frame = round != null ? round.elevatorTransform : null;
                return frame != null;

            case BloodFXFootprintParent.NetworkObject:
                var manager = NetworkManager.Singleton;
                if (manager == null || manager.SpawnManager == null) return false;
                // The id is looked up among this machine's spawned objects; an object not spawned
                // here yet drops the print.
                if (!manager.SpawnManager.SpawnedObjects.TryGetValue(contact.NetworkObjectId, out var networkObject)
                    || networkObject == null) return false;
                frame = FrameOf(networkObject);
                return frame != null;

            // Any other parent value, such as an unknown value from a frame, is refused.
            default:
                return false;
        }
    }

    /// <summary>
    /// Divides each component by the length: (0, 0, 0, 2) becomes (0, 0, 0, 1).
    /// </summary>
    private static Quaternion Normalize(Quaternion rotation)
    {
        float magnitude = Mathf.Sqrt(rotation.x * rotation.x + rotation.y * rotation.y
            + rotation.z * rotation.z + rotation.w * rotation.w);
        return new Quaternion(rotation.x / magnitude, rotation.y / magnitude,
            rotation.z / magnitude, rotation.w / magnitude);
    }

    // --- connection and round lifecycle ------------------------------------------------------------------------------------------------

    private static void OnClientReady(ulong clientId, BloodFXCapabilities capabilities)
    {
        // Only clients that advertise footprint support get a snapshot.
        if ((capabilities & BloodFXCapabilities.Footprint) == 0) return;

        double now = Now;
        BloodFXDecalRegistry.PrunePools();
        PoolScratch.Clear();
        // Pools are pruned first so the snapshot only carries pools still in the registry.
        BloodFXDecalRegistry.Pools.CollectRecords(now, PoolScratch);

        PrintScratch.Clear();
        // Pools are always collected; ring prints only while this session relays footprints.
        if (BloodFXNet.Policy.HostRelaysFootprints)
            Ring.Collect(now, BloodFXBootstrap.FootprintLifetimeSeconds?.Value ?? DefaultLifetimeSeconds, PrintScratch);

        // Nothing is sent when both lists are empty.
        if (PoolScratch.Count > 0 || PrintScratch.Count > 0)
        {
            // Created on the first snapshot and reused after, since the send happens before this
            // method returns.
            _snapshotWriter ??= new BloodFXWireWriter(BloodFXWire.FootprintSnapshot.MaxPayloadBytes);
            BloodFXFootprintWire.WriteSnapshot(_snapshotWriter, PoolScratch, PrintScratch);
            bool sent = BloodFXNet.SendToClient(clientId, "ZENRIRIX.BloodFX.FootprintSnapshot.v1", _snapshotWriter);
            BloodFXBootstrap.Trace($"Footprints: join snapshot to client {clientId}: pools {PoolScratch.Count}, " +
                $"prints {PrintScratch.Count}, {_snapshotWriter.Length} bytes, sent={sent}.");
        }
        // Cleared after sending so the shared scratch is empty for the next join or snapshot.
        PoolScratch.Clear();
        PrintScratch.Clear();
    }

    /// <summary>
    /// Forgets the leaving client's rate bucket.
    /// </summary>
    private static void OnClientLeft(ulong clientId) => Buckets.Remove(clientId);

    /// <summary>
    /// Resets owner state, host ring and buckets, and live prints together, so nothing from the old
    /// round survives into the next.
    /// </summary>
    private static void OnRoundCleared()
    {
        Contamination.Clear();
        Gait.Reset();
        Feet.Reset();
        Ring.Clear();
        Buckets.Clear();
        BloodFXFootprintRenderer.Clear();
    }

    // --- helpers --------------------------------------------------------------------------------------------------------------------

    private static bool IsLocalOwner(PlayerControllerB player)
    {
        var round = StartOfRound.Instance;
        // Both checks are needed: the controller must be this machine's player and also owned
        // here.
        return player != null && round != null && player == round.localPlayerController && player.IsOwner;
    }

    // isJumping has no accessor; a rename must not take footprints with it.
    private static AccessTools.FieldRef<PlayerControllerB, bool> _isJumping;

    private static void BindJumpState()
    {
        // Bound once by field name through Harmony; a failure leaves jumps judged without it.
        try { _isJumping = AccessTools.FieldRefAccess<PlayerControllerB, bool>("isJumping"); }
        catch (Exception ex)
        {
            _isJumping = null;
            WarnOnce(ref _jumpUnboundLogged,
                $"PlayerControllerB.isJumping is unreadable ({ex.GetType().Name}); footprints judge jumps " +
                "by grounded and falling state alone.");
        }
    }

    /// <summary>
    /// Reads false whenever the accessor could not be bound.
    /// </summary>
    private static bool IsJumping(PlayerControllerB player) => _isJumping != null && _isJumping(player);

    // The first warning goes to the log; repeats go to the trace instead.
    private const string LogPrefix = "[TelviVia.BloodFX.Footprints] ";

    /// <summary>
    /// The flag is passed by reference so each caller keeps its own once-only state.
    /// </summary>
    private static void WarnOnce(ref bool logged, string message)
    {
        if (logged)
        {
            BloodFXBootstrap.Trace($"Footprints: {message}");
            return;
        }
        logged = true;
        BloodFXBootstrap.Log?.LogWarning($"{LogPrefix}{message}");
    }

    /// <summary>The owner's foot bones, bound by name, and the floor raycast under each.</summary>
    private sealed class OwnerFeet : IBloodFXFootSurface
    {
        /// <summary>
        /// The player whose bones are cached; a different player forces a fresh bind.
        /// </summary>
        private PlayerControllerB _player;
        private Transform _left, _right;
        private bool _bindFailed, _missingLogged;
        private readonly List<Transform> _scratch = new(64);

        /// <summary>
        /// Overwritten by every TryProbe and exposed as LastHit.
        /// </summary>
        private RaycastHit _hit;

        internal RaycastHit LastHit => _hit;

        internal bool Bind(PlayerControllerB player)
        {
            // Same player: a failed bind stays failed and a complete bind is reused without
            // walking the rig again.
            if (_player == player)
            {
                if (_bindFailed) return false;
                if (_left != null && _right != null) return true;
            }

            // Any other case starts from empty, including a cached bone that has since been
            // destroyed.
            _player = player; _left = null; _right = null; _bindFailed = false;
            Transform root = BloodFXBodyWounds.ResolveBodyRigRoot(player);
            if (root != null)
            {
                // Bone names come from the wound bone table at indices 14 and 15.
                string leftName = BloodFXWoundBones.NameOf(14);
                string rightName = BloodFXWoundBones.NameOf(15);
                root.GetComponentsInChildren(true, _scratch);
                // Stops as soon as both are found, and the first transform with a matching name
                // wins.
                for (int index = 0; index < _scratch.Count && (_left == null || _right == null); index++)
                {
                    var transform = _scratch[index];
                    if (_left == null && transform.name == leftName) _left = transform;
                    else if (_right == null && transform.name == rightName) _right = transform;
                }
                _scratch.Clear();
            }

            if (_left != null && _right != null) return true;

            // The failure sticks until Reset or another player; _missingLogged is never reset, so
            // the warning is written once.
            _bindFailed = true;
            if (!_missingLogged)
            {
                _missingLogged = true;
                BloodFXBootstrap.Log?.LogWarning(
                    $"{LogPrefix}No foot.L/foot.R bones under '{(root != null ? root.name : "<none>")}' " +
                    "(model replacement?); this player leaves no bloody footprints.");
            }
            return false;
        }

        /// <summary>
        /// Leaves _missingLogged set, so a later failed bind does not warn again.
        /// </summary>
        internal void Reset()
        {
            _player = null;
            _left = null;
            _right = null;
            _bindFailed = false;
        }

        public bool TryProbe(BloodFXFoot foot, out BloodFXFootHit result)
        {
            result = default;
            // A foot that never bound cannot be probed.
            var bone = foot == BloodFXFoot.Left ? _left : _right;
            if (bone == null) return false;

            var origin = bone.position + Vector3.up * FootRayLift;
            // Trigger colliders are ignored; only solid colliders in FloorMask count.
            if (!Physics.Raycast(origin, Vector3.down, out _hit, FootRayLength, FloorMask, QueryTriggerInteraction.Ignore))
                return false;

            var point = _hit.point;
            var round = StartOfRound.Instance;
            var elevator = round != null ? round.elevatorTransform : null;
            // The elevator-local point is zero and the flag false when there is no elevator.
            var localPoint = elevator != null ? BloodFXRigidFrame.ToLocal(elevator, point) : Vector3.zero;

            // The normal's y tells how flat the floor is: 1 for level ground, 0 for a wall.
            result = new BloodFXFootHit(
                _hit.normal.y, IsActor(_hit.collider),
                point.x, point.y, point.z,
                elevator != null, localPoint.x, localPoint.y, localPoint.z);
            return true;
        }

        /// <summary>Players, enemies and items count as actors, as does a missing collider.</summary>
        private static bool IsActor(Collider collider) =>
            collider == null ||
            collider.GetComponentInParent<PlayerControllerB>() != null ||
            collider.GetComponentInParent<EnemyAI>() != null ||
            collider.GetComponentInParent<GrabbableObject>() != null;
    }
}

/// <summary>
/// One footprint as it travels between machines: owner slot, serial, foot, parent space, the
/// position and rotation local to that space, and a quantized intensity.
/// </summary>
internal readonly struct BloodFXFootprintContact
{
    internal readonly byte Slot;
    internal readonly uint Serial;
    internal readonly BloodFXFoot Foot;
    internal readonly BloodFXFootprintParent Parent;
    /// <summary>
    /// Forced to 0 by the constructor for every other parent.
    /// </summary>
    internal readonly ulong NetworkObjectId; // 0 unless Parent is NetworkObject

    internal readonly float PositionX;
    internal readonly float PositionY;
    internal readonly float PositionZ;
    internal readonly float RotationX;
    internal readonly float RotationY;
    internal readonly float RotationZ;
    internal readonly float RotationW;
    /// <summary>
    /// Fixed-point intensity in 1..255 when built through QuantizeIntensity.
    /// </summary>
    internal readonly byte Intensity;

    internal BloodFXFootprintContact(
        byte slot, uint serial, BloodFXFoot foot, BloodFXFootprintParent parent, ulong networkObjectId,
        float positionX, float positionY, float positionZ,
        float rotationX, float rotationY, float rotationZ, float rotationW,
        byte intensity)
    {
        Slot = slot;
        Serial = serial;
        Foot = foot;
        Parent = parent;
        // The id only means something for this parent.
        NetworkObjectId = parent == BloodFXFootprintParent.NetworkObject ? networkObjectId : 0;

        PositionX = positionX;
        PositionY = positionY;
        PositionZ = positionZ;
        RotationX = rotationX;
        RotationY = rotationY;
        RotationZ = rotationZ;
        RotationW = rotationW;
        Intensity = intensity;
    }

    /// <summary>
    /// Byte 128 gives about 0.502, byte 255 gives 1.
    /// </summary>
    internal float IntensityFraction => Intensity / 255f;

    /// <summary>Fractional intensity to the wire byte; never zero, so a sent print always stamps.</summary>
    internal static byte QuantizeIntensity(float intensity)
    {
        // Zero, negative and NaN all become 1, the smallest value that still stamps.
        if (!(intensity > 0f)) return 1;
        // Values above 1 cap at 255; 0.5 gives 127.5, which Math.Round takes to the even 128, and
        // 0.001 rounds to 0 and is raised to 1.
        int fixedPointValue = (int)Math.Round(Math.Min(intensity, 1f) * 255f);
        return (byte)Math.Max(1, Math.Min(255, fixedPointValue));
    }
}

/// <summary>One print as it came out of the host's ring, with how long it had been down.</summary>
internal readonly struct BloodFXAgedFootprint
{
    internal readonly BloodFXFootprintContact Contact;
    /// <summary>
    /// Seconds since the host ringed the print; Show passes it to the renderer as the starting age.
    /// </summary>
    internal readonly float AgeSeconds;

    internal BloodFXAgedFootprint(in BloodFXFootprintContact contact, float ageSeconds)
    {
        Contact = contact;
        AgeSeconds = ageSeconds;
    }
}

/// <summary>One blood pool as collected from the host's registry, with its age.</summary>
internal readonly struct BloodFXPoolRecord
{
    internal readonly BloodFXPoolParent Parent;
    internal readonly float X;
    internal readonly float Y;
    internal readonly float Z;
    internal readonly float Radius;
    /// <summary>
    /// Seconds the pool had existed on the host, subtracted from now when it is registered again.
    /// </summary>
    internal readonly float AgeSeconds;

    internal BloodFXPoolRecord(BloodFXPoolParent parent, float x, float y, float z, float radius, float ageSeconds)
    {
        Parent = parent;
        X = x;
        Y = y;
        Z = z;
        Radius = radius;
        AgeSeconds = ageSeconds;
    }
}
