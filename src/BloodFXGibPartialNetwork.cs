/*
 * Runs the partial ragdoll gibs (Partial, Split and Tear) on both host and clients. On the host, a
 * handler's Publish call stores the message in Records, which keeps one record per slot. The
 * message then goes to capable clients as v1, or as v2 for a head crush, and is fed into the same
 * Receive path that clients use. Receive sends a live Tear plan through the dog tracker;
 * everything else enters Queue, which Tick drains each frame, applying a message once its slot has
 * a ready corpse. A joining client is sent the stored records as v1 replays, and round clears,
 * session resets and revivals discard state.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace TelviVia.Experience.BloodFX;

/// <summary>
/// Host glue for the partial ragdoll gibs: publishes a rolled partial outcome to capable clients, applies it
/// locally once the body is ready, and replays the stored copy to a client that joins while a corpse still
/// carries it. Install once at startup.
/// </summary>
internal static class BloodFXGibPartialNetwork
{
    internal static void Install(Harmony harmony)
    {
        // The flag keeps a second call from registering the handlers, events and tick a second
        // time.
        if (_installed) return;
        _installed = true;

        // Indices and Sink are static on the handler type, so the three handler instances
        // registered below share one resolver and one sink.
        BloodFXGibPartialHandler.Indices = ResolveIndices;
        BloodFXGibPartialHandler.Sink = new HostSink();
        BloodFXGibKindRegistry.Register(new BloodFXGibPartialHandler(BloodFXGibKind.Partial));
        BloodFXGibKindRegistry.Register(new BloodFXGibPartialHandler(BloodFXGibKind.Split));
        BloodFXGibKindRegistry.Register(new BloodFXGibPartialHandler(BloodFXGibKind.Tear));
        // v1 carries the plain partial outcomes; v2 carries the head crushes.
        BloodFXNet.RegisterHandler("ZENRIRIX.BloodFX.GibPartial.v1", OnMessage);
        // A v2 message differs only in decoding (TryReadV2); it then takes the same Receive path
        // as v1.
        BloodFXNet.RegisterHandler("ZENRIRIX.BloodFX.GibPartial.v2", OnMessageV2);
        BloodFXNet.ClientReady += OnClientReady;
        BloodFXNet.RoundCleared += OnRoundCleared;
        BloodFXNet.SessionReset += OnSessionReset;
        // Tick runs through the runtime driver and drives the dog tracker, the message queue and
        // the deferred pools.
        BloodFXRuntimeDriver.AddTick(Tick);

        // Patches come after the kinds are registered, because a failed dog patch unregisters Tear
        // and that needs Tear registered already.
        BloodFXGibPartialPatches.Install(harmony);
    }

    /// <summary>
    /// Unity's realtime clock ignores Time.timeScale; the queue compares these stamps to expire
    /// messages that wait too long for a body.
    /// </summary>
    private static double Now => Time.realtimeSinceStartupAsDouble;

    // ----------------------------------------------------------------- host side

    /// <summary>
    /// A Tear ended early: the record keeps only the limbs that actually tore, or is dropped when none did.
    /// Guarded against the same death having been superseded.
    /// </summary>
    internal static void OnHostTearsCut(int slot, uint deathId, BloodFXGibPartialLimb torn)
    {
        // ShrinkLimbs returns false when the slot has no record, the record belongs to another
        // death, or torn keeps every limb. In those cases nothing is traced. With Limbs
        // ArmLeft|LegRight and torn ArmLeft, the record narrows to ArmLeft; with torn None, the
        // record is removed.
        if (!BloodFXNet.IsHost || !Records.ShrinkLimbs(slot, deathId, torn)) return;
        BloodFXBootstrap.Trace(TracePrefix + $"Gib death #{deathId}: the dog let go early; "
            + (torn == BloodFXGibPartialLimb.None
                ? "nothing tore, so joiners see none of it."
                : $"joiners hide only {torn}."));
    }

    /// <summary>The corpse of the slot was consumed; its record has no body left.</summary>
    internal static void OnCorpseConsumed(int slot) => Records.RemoveSlot(slot);

    private static void Publish(in BloodFXGibPartialMessage message)
    {
        // The record is stored before sending, replacing any earlier record of the same slot, so a
        // join during this frame already replays it.
        Records.Put(message);
        // LiveWireName supplies the first argument of SendToClients and, through its out
        // parameter, the feature a receiver needs.
        var devices = message.LiveWireName(out var feature);
        // A head crush rides v2; every other outcome rides v1.
        if (message.Crush) message.WriteV2(Writer);
        else message.Write(Writer);
        // sent is false when no client got the message; the host still shows it through Receive
        // below.
        var sent = BloodFXNet.SendToClients(devices, Writer, RequiredFor(message.Kind), feature);
        BloodFXBootstrap.Trace(TracePrefix + $"Gib death #{message.DeathId}: slot {message.Slot} "
            + $"{BloodFXGibKinds.ConfigName(message.Kind)} ({message.Limbs}) {(sent ? "sent to the capable clients" : "shown on the host only")}.");
        // The host applies its own outcome through the client path, so queueing, body readiness
        // and expiry behave the same on both sides.
        Receive(message);
    }

    /// <summary>
    /// Gib and GibRules are always required; ForKindMask adds whatever capability the kind's own
    /// bit maps to.
    /// </summary>
    private static BloodFXCapabilities RequiredFor(BloodFXGibKind kind)
        => BloodFXCapabilities.Gib | BloodFXCapabilities.GibRules | BloodFXKindCapabilities.ForKindMask(BloodFXGibKinds.Bit(kind));

    /// <summary>True when this client has the partial gib capabilities and the head crush feature.</summary>
    internal static bool ReceivesHeadCrushes
    {
        get
        {
            // Head crushes are Partial outcomes, so the Partial requirement is reused and
            // GibHeadCrush is checked on top of it.
            var required = RequiredFor(BloodFXGibKind.Partial);
            return (BloodFXNet.LocalCapabilities & required) == required
                && (BloodFXNet.LocalFeatures & BloodFXFeatures.GibHeadCrush) != 0;
        }
    }

    /// <summary>
    /// A client finished its handshake: replay every stored record of a partial death of a kind it can show,
    /// merged with the torn-limb replays, all as v1 messages.
    /// </summary>
    private static void OnClientReady(ulong clientId, BloodFXCapabilities capabilities)
    {
        // && binds tighter than ||, so this returns when there is nothing at all to replay or when
        // this peer is not the host.
        if (Records.Count == 0 && !BloodFXGibImpactNetwork.HasTornLimbs || !BloodFXNet.IsHost) return;
        // Replays is shared scratch space, cleared before use and again afterwards so no stale
        // entries carry into the next join.
        Replays.Clear();
        // The kind mask taken from the client's capabilities drops any record of a kind that
        // client cannot show.
        var kindMask = BloodFXKindCapabilities.KindMaskOf(capabilities);
        Records.CollectForJoin(kindMask, Replays);
        // Torn-limb replays from the impact network are added to the same list and go out through
        // the same v1 loop.
        BloodFXGibImpactNetwork.MergeForJoin(Replays, kindMask, clientId);
        var sent = 0;
        for (var i = 0; i < Replays.Count; i++)
        {
            // The single Writer is overwritten for each replay, so every message is written and
            // sent before the next one is written.
            Replays[i].Write(Writer);
            if (BloodFXNet.SendToClient(clientId, "ZENRIRIX.BloodFX.GibPartial.v1", Writer)) ++sent;
        }
        if (Replays.Count > 0)
            BloodFXBootstrap.Trace(TracePrefix + $"Sent client {clientId} {sent} of {Replays.Count} partial gib replay(s).");
        Replays.Clear();
    }

    // ----------------------------------------------------------------- client side

    private static void OnMessage(ulong sender, ref BloodFXWireReader reader)
    {
        // A message that fails TryRead is never queued.
        if (!BloodFXGibPartialMessage.TryRead(ref reader, out var message))
        {
            WarnDropOnce("Dropped a malformed partial gib message from the host.");
            return;
        }
        Receive(message);
    }

    private static void OnMessageV2(ulong sender, ref BloodFXWireReader reader)
    {
        if (!BloodFXGibPartialMessage.TryReadV2(ref reader, out var message))
        {
            WarnDropOnce("Dropped a malformed head crush message from the host.");
            return;
        }
        Receive(message);
    }

    private static void Receive(in BloodFXGibPartialMessage message)
    {
        // Only a live Tear goes to the dog tracker; a Tear replay skips it and is queued like any
        // other outcome.
        if (message.Kind == BloodFXGibKind.Tear && !message.Replay)
        {
            // Timed means the dog tracker performs the cuts itself, so the queue only notes the
            // death as handled. HideNow requeues the message as a replay, which skips the body
            // marking and sampler below.
            switch (BloodFXGibPartialDog.OnPlan(message, out var failed))
            {
                case BloodFXGibDogPlanAdmission.Timed:
                    Queue.MarkHandled(message.DeathId);
                    return;
                case BloodFXGibDogPlanAdmission.HideNow:
                    Enqueue(message.WithReplay());
                    return;
                default:
                    // A failed plan on the host drops the slot's record through OnHostTearsCut
                    // with None; on a client that call returns at its host check.
                    if (failed) OnHostTearsCut(message.Slot, message.DeathId, BloodFXGibPartialLimb.None);
                    BloodFXBootstrap.Trace(TracePrefix + (!failed
                        ? $"Gib death #{message.DeathId}: a second tear plan; ignored."
                        : $"Gib death #{message.DeathId}: the dog let go before its tear plan arrived; nothing torn."));
                    return;
            }
        }
        Enqueue(message);
    }

    private static void Enqueue(in BloodFXGibPartialMessage message)
    {
        // Enqueue refuses a death the queue has already shown or that a later death of the slot
        // has superseded.
        if (!Queue.Enqueue(message, Now))
        {
            BloodFXBootstrap.Trace(TracePrefix + $"Gib death #{message.DeathId} is already shown or superseded; ignored.");
            return;
        }
        // Only a live message marks its body and opens a frame-cost window; a replay names a death that already ended.
        if (!message.Replay)
        {
            // The director learns the slot together with the queue's current death number, which
            // the expiry path later passes back as expired.Death.
            BloodFXDirector.NoteQueuedGibMessage(message.Slot, Queue.CurrentDeath(message.Slot));
            // Tear is left out, so the frame-cost sampler only covers Partial and Split.
            if (message.Kind is BloodFXGibKind.Partial or BloodFXGibKind.Split)
                BloodFXGibFrameCost.OpenSampler(message.DeathId);
        }
    }

    private static void Tick()
    {
        // The dog tracker ticks every frame, even when the queue is empty.
        BloodFXGibPartialDog.Tick();
        if (Queue.Count > 0)
        {
            // Drain uses BodyReady to split pending messages into Ready and Expired; its return
            // value counts live messages of an earlier death of a slot that were discarded.
            var dropped = Queue.Drain(Now, BodyReady, Ready, Expired);
            if (dropped > 0)
                BloodFXBootstrap.Trace(TracePrefix + $"{dropped} live gib message(s) of an earlier death of their slot dropped unshown.");
            foreach (var message in Ready)
            {
                // PlayerAt returns null for a slot outside allPlayerScripts, and a ready message
                // for such a slot is dropped without a trace.
                var player = PlayerAt(message.Slot);
                if (player != null)
                {
                    BloodFXGibPartialBody.ApplyMessage(player.deadBody, message);
                    BloodFXDirector.ReleaseDeferredPool(player.deadBody);
                }
            }
            foreach (var expired in Expired)
            {
                var message = expired.Message;
                BloodFXBootstrap.Trace(TracePrefix + $"Gib death #{message.DeathId}: slot {message.Slot} showed no ready ragdoll within "
                    + "10s; nothing shown.");
                // An expired live message releases its reserved Blood Pool slot here.
                if (!message.Replay) BloodFXDirector.ReleaseUnshownPool(message.Slot, expired.Death);
            }
            // Both lists are reused each tick and must be empty before the next Drain fills them.
            Ready.Clear();
            Expired.Clear();
        }
        BloodFXDirector.TickDeferredPools();
        // A body that came back to life keeps no half-gibbed copy.
        if (Records.Count > 0 && BloodFXNet.IsHost) DropRevivedRecords();
    }

    private static bool IsBodyReady(int slot)
    {
        var player = PlayerAt(slot);
        // A body counts as ready only when its player is dead and it has a deadBody whose
        // playerObjectId matches this slot and whose playerScript is set.
        if (player == null || !player.isPlayerDead) return false;
        var body = player.deadBody;
        return body != null && body.playerObjectId == slot && body.playerScript != null;
    }

    internal static bool HasQueuedLiveMessage(int slot) => Queue.HasLivePending(slot);

    /// <summary>Binds a slot's pending gib messages to the death just recorded.</summary>
    internal static void NoteDeath(int slot) => Queue.NoteDeath(slot);

    /// <summary>The slot's current death number in the gib message queue.</summary>
    internal static int CurrentDeath(int slot) => Queue.CurrentDeath(slot);

    private static void DropRevivedRecords()
    {
        var round = StartOfRound.Instance;
        if (round == null || round.allPlayerScripts == null) return;
        var players = round.allPlayerScripts;
        for (var slot = 0; slot < players.Length; slot++)
        {
            var player = players[slot];
            // && keeps RemoveSlot from running for dead players, so only the record of a living
            // slot is removed.
            if (player != null && !player.isPlayerDead && Records.RemoveSlot(slot))
                BloodFXBootstrap.Trace(TracePrefix + $"Slot {slot} is alive again; its partial gib record is void.");
        }
    }

    private static void OnRoundCleared() => Clear();

    private static void OnSessionReset() => Clear();

    /// <summary>
    /// Shared by round clear and session reset; it leaves the ragdoll index cache and the
    /// missing-variant log flags as they are.
    /// </summary>
    private static void Clear()
    {
        Records.Clear();
        Queue.Clear();
        BloodFXGibPartialDog.Clear();
        BloodFXGibPartialBody.Clear();
        BloodFXDirector.ClearDeferredPools();
    }

    // ----------------------------------------------------------------- shared

    /// <summary>Resolve the variant ragdoll children now, at a round start, instead of in the first death's frame.</summary>
    internal static void PrewarmIndices() => ResolveIndices();

    // Cached per StartOfRound instance and ragdoll list length; a change of either re-reads the names.
    private static int _indicesCount = -1;
    /// <summary>
    /// The cache key is the StartOfRound instance plus the ragdoll count; a list with renamed
    /// entries but the same count reuses the old indices.
    /// </summary>
    private static BloodFXGibRagdollIndices _indices = BloodFXGibRagdollIndices.Unresolved;
    private static StartOfRound? _indicesRound;
    /// <summary>
    /// Flags of missing variants already logged, so each missing variant is reported at most once
    /// per process.
    /// </summary>
    private static BloodFXGibRagdollMissing _missingLogged;

    private static BloodFXGibRagdollIndices ResolveIndices()
    {
        var round = StartOfRound.Instance;
        // When there is no round or no ragdoll list yet, nothing is cached, so the next call tries
        // again.
        if (round == null || round.playerRagdolls == null) return BloodFXGibRagdollIndices.Unresolved;
        var list = round.playerRagdolls;
        if (ReferenceEquals(round, _indicesRound) && list.Count == _indicesCount) return _indices;
        RagdollNames.Clear();
        // A null entry adds a null name, keeping each name at the same index as its ragdoll in the
        // list.
        for (var i = 0; i < list.Count; i++) RagdollNames.Add(list[i] != null ? list[i].name : null);
        _indices = BloodFXGibRagdollIndices.Resolve(RagdollNames);
        _indicesRound = round;
        _indicesCount = list.Count;
        // The scratch list is emptied so it holds no names between resolves.
        RagdollNames.Clear();
        LogMissing(_indices.Missing);
        return _indices;
    }

    private static void LogMissing(BloodFXGibRagdollMissing missing)
    {
        // Only newly missing bits are reported. If Sliced was logged before and missing is
        // Sliced|HeadBurst, newMissing is HeadBurst, and only the head-burst line is written.
        var newMissing = missing & ~_missingLogged;
        if (newMissing == BloodFXGibRagdollMissing.None) return;
        _missingLogged |= newMissing;
        if ((newMissing & BloodFXGibRagdollMissing.Plain) != 0)
            LogMissingVariant("'PlayerRagdoll'", "a Partial that takes the head never swaps ragdolls; "
                + "the head is torn off the victim's own");
        if ((newMissing & BloodFXGibRagdollMissing.Sliced) != 0)
            LogMissingVariant("PlayerRagdollSlicedInHalf*", "a Split death keeps the victim's own ragdoll; its waist blood and chunks still show");
        if ((newMissing & BloodFXGibRagdollMissing.HeadGone) != 0)
            LogMissingVariant("PlayerRagdollHeadGone*", "a Partial that takes the head never uses the head-gone ragdoll");
        if ((newMissing & BloodFXGibRagdollMissing.HeadBurst) != 0)
            LogMissingVariant("PlayerRagdollHeadBurst*", "a Partial that takes the head never uses the head-burst ragdoll");
    }

    private static void LogMissingVariant(string name, string effect)
    {
        BloodFXBootstrap.Log?.LogInfo($"{LogPrefix}No {name} among StartOfRound.playerRagdolls; {effect}.");
    }

    internal static PlayerControllerB? PlayerAt(int slot)
    {
        var round = StartOfRound.Instance;
        // The uint cast rejects negative slots in the same compare: -1 becomes 4294967295, which
        // is never below Length.
        if (round == null || round.allPlayerScripts == null || (uint)slot >= (uint)round.allPlayerScripts.Length) return null;
        return round.allPlayerScripts[slot];
    }

    private static void WarnDropOnce(string message)
    {
        // Only the first malformed message logs at warning level; later ones go through Trace
        // alone.
        if (_dropWarned)
        {
            BloodFXBootstrap.Trace(TracePrefix + message);
            return;
        }
        _dropWarned = true;
        BloodFXBootstrap.Log?.LogWarning($"{LogPrefix}{message} Further drops are logged only with Debug Logging.");
    }

    private const string LogPrefix = "[TelviVia.BloodFX.Gib] ";
    private const string TracePrefix = "GibPartial: ";

    private static readonly BloodFXGibPartialRecords Records = new();
    private static readonly BloodFXGibPartialQueue Queue = new();
    /// <summary>
    /// Publish and OnClientReady share this one writer, which is sized to the GibPartial payload
    /// limit.
    /// </summary>
    private static readonly BloodFXWireWriter Writer = new(BloodFXWire.GibPartial.MaxPayloadBytes);
    private static readonly List<BloodFXGibPartialMessage> Ready = new(4);
    private static readonly List<BloodFXGibPartialPending> Expired = new(4);
    private static readonly List<BloodFXGibPartialMessage> Replays = new(8);
    private static readonly List<string?> RagdollNames = new(16);
    /// <summary>
    /// Kept in a field so every Drain call receives the same delegate instance.
    /// </summary>
    private static readonly System.Func<int, bool> BodyReady = IsBodyReady;
    private static bool _installed, _dropWarned;

    private sealed class HostSink : IBloodFXGibPartialSink
    {
        /// <summary>
        /// The slot argument is unused because the message carries its own Slot.
        /// </summary>
        public void Publish(int slot, in BloodFXGibPartialMessage message) => BloodFXGibPartialNetwork.Publish(message);

        public void Skip(int slot, BloodFXGibKind kind, string reason)
            => BloodFXBootstrap.Trace(TracePrefix + $"Slot {slot}'s {BloodFXGibKinds.ConfigName(kind)} death shows nothing: {reason}.");
    }
}

/// <summary>
/// Reapplies a partial gib after the game's own corpse shifts, and follows the Eyeless Dog's pin and release
/// of a body.
/// </summary>
internal static class BloodFXGibPartialPatches
{
    private const string LogPrefix = "[TelviVia.BloodFX.Gib] ";

    internal static void Install(Harmony harmony)
    {
        if (_installed) return;
        _installed = true;

        // Each patch group has its own try block, so a failure in one does not stop the other from
        // installing.
        try
        {
            harmony.PatchAll(typeof(CorpsePatches));
        }
        catch (System.Exception ex)
        {
            BloodFXBootstrap.Log?.LogWarning($"{LogPrefix}Partial gib corpse patches failed ({ex.GetType().Name}: {ex.Message}); "
                + "a torn limb may wake again when the game moves the body.");
        }

        try
        {
            harmony.PatchAll(typeof(DogPatches));
        }
        catch (System.Exception ex)
        {
            // Without the dog patches no pin or release is tracked, so the Tear kind registered
            // earlier is removed.
            BloodFXGibKindRegistry.Unregister(BloodFXGibKind.Tear);
            BloodFXBootstrap.Log?.LogWarning($"{LogPrefix}Eyeless Dog tear patches failed ({ex.GetType().Name}: {ex.Message}); "
                + "the Tear outcome is off and dog deaths follow the cause rules.");
        }
    }

    private static bool _installed;

    /// <summary>Vanilla's own shifts in DeadBodyInfo: the kinematic switch and the collision wake.</summary>
    [HarmonyPatch]
    private static class CorpsePatches
    {
        /// <summary>
        /// These postfixes run after the game changes a corpse's rigidbodies, so Reapply can
        /// restore the gib state.
        /// </summary>
        [HarmonyPatch(typeof(DeadBodyInfo), "SetBodyPartsKinematic", new[] { typeof(bool) })]
        [HarmonyPostfix]
        private static void SetBodyPartsKinematicPostfix(DeadBodyInfo __instance) => BloodFXGibPartialBody.Reapply(__instance);

        [HarmonyPatch(typeof(DeadBodyInfo), "EnableCollisionOnBodyParts", new System.Type[] { })]
        [HarmonyPostfix]
        private static void EnableCollisionOnBodyPartsPostfix(DeadBodyInfo __instance) => BloodFXGibPartialBody.Reapply(__instance);
    }

    /// <summary>The Eyeless Dog's pin and release of a body.</summary>
    [HarmonyPatch]
    private static class DogPatches
    {
        [HarmonyPatch(typeof(MouthDogAI), "TakeBodyInMouth", new[] { typeof(DeadBodyInfo) })]
        [HarmonyPostfix]
        private static void TakeBodyInMouthPostfix(MouthDogAI __instance, DeadBodyInfo body) => BloodFXGibPartialDog.OnPinned(__instance, body);

        /// <summary>
        /// As a prefix, OnStopped runs before the body of the game's own StopKillAnimation.
        /// </summary>
        [HarmonyPatch(typeof(MouthDogAI), "StopKillAnimation", new System.Type[] { })]
        [HarmonyPrefix]
        private static void StopKillAnimationPrefix(MouthDogAI __instance) => BloodFXGibPartialDog.OnStopped(__instance);
    }
}
