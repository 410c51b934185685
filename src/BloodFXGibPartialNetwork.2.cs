/*
 * Wires the Partial, Split and Tear gib outcomes into the mod's networking. The host publishes
 * each outcome: it saves it in Records, sends it to clients that report the needed capabilities,
 * and feeds it to its own Receive. Clients feed wire messages into that same Receive. Receive
 * hands live Tear plans to the dog side first and queues everything else in Queue. Tick drains the
 * queue each frame, applying outcomes whose ragdoll is ready and tracing those that waited too
 * long. Joiners get the host's saved records as replays, and round ends or session resets clear
 * records, queue, dog and body state together.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace TelviVia.Experience.BloodFX;

// The glue between the wire, the replay records, the host's outcome and the queue that waits for
// each corpse's ragdoll.
internal static class BloodFXGibPartialNetwork
{
    private const string LogPrefix = "[TelviVia.BloodFX.Gib] ";
    private const string TracePrefix = "GibPartial: ";
    private const string MessageName = "ZENRIRIX.BloodFX.GibPartial.v1";

    /// <summary>
    /// Guards Install so a second call registers no handler, event, tick or patch twice.
    /// </summary>
    private static bool _installed;

    /// <summary>
    /// Unscaled real time since startup, used to stamp and age queued outcomes.
    /// </summary>
    private static double Now => Time.realtimeSinceStartupAsDouble;

    internal static void Install(Harmony harmony)
    {
        if (_installed)
        {
            return;
        }

        _installed = true;
        // The handler statics are set before any of the three handlers is registered, so each has
        // its index resolver and sink from the start.
        BloodFXGibPartialHandler.Indices = ResolveIndices;
        BloodFXGibPartialHandler.Sink = new HostSink();
        BloodFXGibKindRegistry.Register(new BloodFXGibPartialHandler(BloodFXGibKind.Partial));
        BloodFXGibKindRegistry.Register(new BloodFXGibPartialHandler(BloodFXGibKind.Split));
        BloodFXGibKindRegistry.Register(new BloodFXGibPartialHandler(BloodFXGibKind.Tear));
        BloodFXNet.RegisterHandler(MessageName, OnMessage);
        BloodFXNet.ClientReady += OnClientReady;
        BloodFXNet.RoundCleared += OnRoundCleared;
        BloodFXNet.SessionReset += OnSessionReset;
        BloodFXRuntimeDriver.AddTick(Tick);
        BloodFXGibPartialPatches.Install(harmony);
    }

    // The host trims the saved record to the limbs that actually tore, so a joiner replays only
    // what was shown.
    internal static void OnHostTearsCut(int slot, uint deathId, BloodFXGibPartialLimb torn)
    {
        if (!BloodFXNet.IsHost || !Records.ShrinkLimbs(slot, deathId, torn))
        {
            return;
        }

        BloodFXBootstrap.Trace(TracePrefix + $"Gib death #{deathId}: the dog let go early; " +
            ((byte)torn == 0 ? "nothing tore, so joiners see none of it." :
                $"joiners hide only {torn}."));
    }

    // Saves the outcome for joiners, sends it to the clients that can show it, and shows it here.
    private static void Publish(in BloodFXGibPartialMessage message)
    {
        // The record is saved before sending, so a joiner that reports ready after this point gets
        // it as a replay; Put replaces any earlier record for the same slot.
        Records.Put(message);
        message.Write(Writer);
        // A client must report the general gib and rule capabilities plus the capability for this
        // message's kind; SendToClients's result only changes the trace wording below.
        BloodFXCapabilities required = BloodFXCapabilities.Gib | BloodFXCapabilities.GibRules |
            BloodFXKindCapabilities.ForKindMask(BloodFXGibKinds.Bit(message.Kind));
        bool sentToClients = BloodFXNet.SendToClients(MessageName, Writer, required);
        BloodFXBootstrap.Trace(TracePrefix + $"Gib death #{message.DeathId}: slot {message.Slot} " +
            $"{BloodFXGibKinds.ConfigName(message.Kind)} ({message.Limbs}) " +
            $"{(sentToClients ? "sent to the capable clients" : "shown on the host only")}.");
        // The host shows its own outcome through the same Receive the clients use, so a live Tear
        // plan reaches the dog side here too.
        Receive(message);
    }

    private static void OnClientReady(ulong clientId, BloodFXCapabilities capabilities)
    {
        // && binds tighter than ||, so this returns on any non-host, and on the host only when
        // there are no records and the impact side holds no torn limbs.
        if (Records.Count == 0 && !BloodFXGibImpactNetwork.HasTornLimbs || !BloodFXNet.IsHost)
        {
            return;
        }

        // _replays is shared scratch; it is cleared before collecting and again after sending, so
        // no message lingers between joins.
        _replays.Clear();
        byte peerKindMask = BloodFXKindCapabilities.KindMaskOf(capabilities);
        // Only kinds in the peer's capability mask are collected, each marked as a replay, and the
        // impact side then merges its own entries into the same list.
        Records.CollectForJoin(peerKindMask, _replays);
        BloodFXGibImpactNetwork.MergeForJoin(_replays, peerKindMask, clientId);
        int delivered = 0;
        for (int i = 0; i < _replays.Count; i++)
        {
            // The one Writer is rewritten for each replay before its send; delivered counts only
            // sends that reported success, so the trace can show fewer than collected.
            _replays[i].Write(Writer);
            if (BloodFXNet.SendToClient(clientId, MessageName, Writer))
            {
                delivered++;
            }
        }

        if (_replays.Count > 0)
        {
            BloodFXBootstrap.Trace(TracePrefix + $"Sent client {clientId} {delivered} of " +
                $"{_replays.Count} partial gib replay(s).");
        }

        _replays.Clear();
    }

    private static void OnMessage(ulong sender, ref BloodFXWireReader reader)
    {
        // A message that fails to parse never reaches the queue; only the first such drop is a
        // warning.
        if (!BloodFXGibPartialMessage.TryRead(ref reader, out BloodFXGibPartialMessage message))
        {
            WarnDropOnce("Dropped a malformed partial gib message from the host.");
            return;
        }

        Receive(message);
    }

    // A live tear plan goes to the dog first: it either times the cut itself, asks for the body to
    // be hidden now, or turns the plan down.
    private static void Receive(in BloodFXGibPartialMessage message)
    {
        // Replays skip this branch, which is how the HideNow case below avoids entering the dog
        // side a second time.
        if (message.Kind == BloodFXGibKind.Tear && !message.Replay)
        {
            BloodFXGibDogPlanAdmission admission = BloodFXGibPartialDog.OnPlan(message,
                out bool clearedShownOutcome);
            if (admission == BloodFXGibDogPlanAdmission.Timed)
            {
                // The dog cuts on its own timeline; this death id needs no queued work.
                Queue.MarkHandled(message.DeathId);
                return;
            }

            if (admission == BloodFXGibDogPlanAdmission.HideNow)
            {
                // Marked as a replay, the plan takes the plain queue path and is applied once the
                // ragdoll is ready.
                BloodFXGibPartialMessage replay = message.WithReplay();
                Enqueue(replay);
                return;
            }

            if (!clearedShownOutcome)
            {
                BloodFXBootstrap.Trace(TracePrefix + $"Gib death #{message.DeathId}: a second tear plan; ignored.");
                return;
            }

            // The dog let go between the throw and the plan: nothing tore.
            OnHostTearsCut(message.Slot, message.DeathId, BloodFXGibPartialLimb.None);
            BloodFXBootstrap.Trace(TracePrefix + $"Gib death #{message.DeathId}: the dog let go before " +
                "its tear plan arrived; nothing torn.");
            return;
        }

        Enqueue(message);
    }

    private static void Enqueue(in BloodFXGibPartialMessage message)
    {
        // Queue refuses a death id it already shown, expired or handled, one already waiting, and
        // a death older than the one waiting for the same slot.
        if (!Queue.Enqueue(message, Now))
        {
            BloodFXBootstrap.Trace(TracePrefix + $"Gib death #{message.DeathId} is already shown or superseded; ignored.");
        }
    }

    private static void Tick()
    {
        // The dog side ticks every frame, even when nothing is queued.
        BloodFXGibPartialDog.Tick();
        if (Queue.Count > 0)
        {
            // Drain empties Ready and Expired before filling them; both are cleared again below so
            // they hold no messages between frames.
            Queue.Drain(Now, BodyReady, Ready, Expired);
            for (int i = 0; i < Ready.Count; i++)
            {
                PlayerControllerB corpse = PlayerAt(Ready[i].Slot);
                // Drain has already marked this death as seen, so an outcome skipped here is not
                // retried.
                if (corpse != null)
                {
                    DeadBodyInfo deadBody = corpse.deadBody;
                    BloodFXGibPartialMessage ready = Ready[i];
                    BloodFXGibPartialBody.ApplyMessage(deadBody, ready);
                }
            }

            for (int i = 0; i < Expired.Count; i++)
            {
                BloodFXBootstrap.Trace(TracePrefix + $"Gib death #{Expired[i].DeathId}: slot {Expired[i].Slot} showed no ready ragdoll within " +
                    $"{BloodFXGibPartialQueue.MaxWaitSeconds:0.#}s; nothing shown.");
            }

            Ready.Clear();
            Expired.Clear();
        }

        // Only the host keeps records, and the revival check runs only while any exist.
        if (Records.Count > 0 && BloodFXNet.IsHost)
        {
            DropRevivedRecords();
        }
    }

    // Ready means: the slot's player is dead and its ragdoll exists and belongs to that slot.
    private static bool IsBodyReady(int slot)
    {
        PlayerControllerB player = PlayerAt(slot);
        if (player == null || !player.isPlayerDead)
        {
            return false;
        }

        DeadBodyInfo body = player.deadBody;
        // The id check rejects a ragdoll whose playerObjectId names a different slot.
        return body != null && body.playerObjectId == slot && body.playerScript != null;
    }

    // Host only: a revived player's record is dropped, so no joiner replays it onto a living body.
    private static void DropRevivedRecords()
    {
        StartOfRound round = StartOfRound.Instance;
        if (round == null || round.allPlayerScripts == null)
        {
            return;
        }

        PlayerControllerB[] players = round.allPlayerScripts;
        for (int slot = 0; slot < players.Length; slot++)
        {
            PlayerControllerB player = players[slot];
            // Each living player with a record loses it; a slot with no record makes RemoveSlot
            // return false, so no trace is written.
            if (player != null && !player.isPlayerDead && Records.RemoveSlot(slot))
            {
                BloodFXBootstrap.Trace(TracePrefix + $"Slot {slot} is alive again; its partial gib record is void.");
            }
        }
    }

    // A round's end and a session reset drop every record and queued outcome.
    private static void OnRoundCleared()
    {
        Clear();
    }

    private static void OnSessionReset()
    {
        Clear();
    }

    /// <summary>
    /// The ragdoll index cache and the once-only log flags are not reset here; the cache resolves
    /// again on its own when the round instance or ragdoll count changes.
    /// </summary>
    private static void Clear()
    {
        Records.Clear();
        Queue.Clear();
        BloodFXGibPartialDog.Clear();
        BloodFXGibPartialBody.Clear();
    }

    private static readonly BloodFXGibPartialRecords Records = new BloodFXGibPartialRecords();
    private static readonly BloodFXGibPartialQueue Queue = new BloodFXGibPartialQueue();
    /// <summary>
    /// One writer, sized to the largest partial gib payload, is reused for every send.
    /// </summary>
    private static readonly BloodFXWireWriter Writer =
        new BloodFXWireWriter(BloodFXWire.GibPartial.MaxPayloadBytes);
    private static readonly List<BloodFXGibPartialMessage> Ready = new List<BloodFXGibPartialMessage>(4);
    private static readonly List<BloodFXGibPartialMessage> Expired = new List<BloodFXGibPartialMessage>(4);
    private static readonly List<BloodFXGibPartialMessage> _replays = new List<BloodFXGibPartialMessage>(8);
    /// <summary>
    /// Cached delegate, so each Drain call passes the same instance instead of converting the
    /// method group every frame.
    /// </summary>
    private static readonly Func<int, bool> BodyReady = IsBodyReady;

    // The round's ragdoll names, cached so the indices resolve once per round and ragdoll count.
    private static readonly List<string> RagdollNames = new List<string>(16);
    /// <summary>
    /// -1 never equals a list count, so the first call with a round always resolves.
    /// </summary>
    private static int _indicesCount = -1;
    private static BloodFXGibRagdollIndices _indices = BloodFXGibRagdollIndices.Unresolved;
    private static BloodFXGibRagdollMissing _missingLogged;

    private static PlayerControllerB PlayerAt(int slot)
    {
        StartOfRound round = StartOfRound.Instance;
        // A missing round or an out-of-range slot gives null, so callers need no bounds checks of
        // their own.
        if (round == null || round.allPlayerScripts == null || slot < 0 || slot >= round.allPlayerScripts.Length)
        {
            return null;
        }

        return round.allPlayerScripts[slot];
    }

    private static BloodFXGibRagdollIndices ResolveIndices()
    {
        StartOfRound round = StartOfRound.Instance;
        if (round == null || round.playerRagdolls == null)
        {
            return BloodFXGibRagdollIndices.Unresolved;
        }

        List<GameObject> ragdolls = round.playerRagdolls;
        // The cache is keyed on the round instance and the ragdoll count only; a list that changes
        // content without changing length keeps the old indices.
        if (round == _indicesRound && ragdolls.Count == _indicesCount)
        {
            return _indices;
        }

        RagdollNames.Clear();
        for (int i = 0; i < ragdolls.Count; i++)
        {
            // Null ragdolls keep their place as null names, so positions in RagdollNames match
            // positions in playerRagdolls.
            RagdollNames.Add(ragdolls[i] != null ? ragdolls[i].name : null);
        }

        _indices = BloodFXGibRagdollIndices.Resolve(RagdollNames);
        _indicesRound = round;
        _indicesCount = ragdolls.Count;
        // The names list is scratch and is emptied after resolving, so it holds no names between
        // calls.
        RagdollNames.Clear();
        LogMissing(_indices.Missing);
        return _indices;
    }

    // Each missing variant is logged once.
    private static StartOfRound _indicesRound;
    private static void LogMissing(BloodFXGibRagdollMissing missing)
    {
        // Only bits not logged before count: with Plain already logged and Plain|Sliced missing,
        // fresh is Sliced, so only the Sliced line is written. Nothing shown ever clears
        // _missingLogged.
        BloodFXGibRagdollMissing fresh = missing & ~_missingLogged;
        if (fresh == 0)
        {
            return;
        }

        _missingLogged |= fresh;
        if ((fresh & BloodFXGibRagdollMissing.Plain) != 0)
        {
            LogMissingVariant("'PlayerRagdoll'", "a Partial that takes the head never swaps ragdolls; the " +
                "head is torn off the victim's own");
        }

        if ((fresh & BloodFXGibRagdollMissing.Sliced) != 0)
        {
            LogMissingVariant("PlayerRagdollSlicedInHalf*", "a Split death keeps the victim's own ragdoll; its waist blood and chunks still show");
        }

        if ((fresh & BloodFXGibRagdollMissing.HeadGone) != 0)
        {
            LogMissingVariant("PlayerRagdollHeadGone*", "a Partial that takes the head never uses the head-gone ragdoll");
        }

        if ((fresh & BloodFXGibRagdollMissing.HeadBurst) != 0)
        {
            LogMissingVariant("PlayerRagdollHeadBurst*", "a Partial that takes the head never uses the head-burst ragdoll");
        }
    }

    private static void LogMissingVariant(string name, string effect)
    {
        // With no Log set, nothing is written.
        BloodFXBootstrap.Log?.LogInfo(LogPrefix + $"No {name} among StartOfRound.playerRagdolls; {effect}.");
    }

    /// <summary>
    /// Set by the first drop and never reset here, not even by Clear, so the warning appears once
    /// per run.
    /// </summary>
    private static bool _dropWarned;
    private static void WarnDropOnce(string message)
    {
        if (_dropWarned)
        {
            // Repeats stay behind the Debug Logging switch, like every other drop trace.
            BloodFXBootstrap.Trace(TracePrefix + message);
            return;
        }

        _dropWarned = true;
        BloodFXBootstrap.Log?.LogWarning(LogPrefix + message +
            " Further drops are logged only with Debug Logging.");
    }

    private sealed class HostSink : IBloodFXGibPartialSink
    {
        /// <summary>
        /// The slot argument is unused; the message carries its own slot.
        /// </summary>
        public void Publish(int slot, in BloodFXGibPartialMessage message) => BloodFXGibPartialNetwork.Publish(message);

        public void Skip(int slot, BloodFXGibKind kind, string reason)
        {
            BloodFXBootstrap.Trace(TracePrefix + $"Slot {slot}'s {BloodFXGibKinds.ConfigName(kind)} death shows nothing: {reason}.");
        }
    }
}
