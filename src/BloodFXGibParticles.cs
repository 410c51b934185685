/*
 * Runs a two-instance pool of blood plume effects and hooks the player kill flow. Play reuses
 * instances round-robin, and a per-frame tick hides each one after PlaySeconds. LendWarmDraw lends
 * one idle instance at a time for a short forced simulation. The Harmony patches on KillPlayer let
 * the owning client rewrite the kill arguments in a prefix and send its claim in the postfix only
 * if the player died. The RPC and connection patches keep per-slot death and disconnect state in
 * step, and BloodFXGibPending carries a kill source to that prefix for at most one frame.
 */
using System;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.VFX;

namespace TelviVia.Experience.BloodFX
{
    /// <summary>A small ownerless VFX pool for blood plumes.</summary>
    internal static class BloodFXGibParticles
    {
        internal const int PoolSize = 2;
        internal const float PlaySeconds = 2f;
        private const string PoolRootName = "TelviVia_BloodFXPlumePool";

        /// <summary>
        /// _returnAt[i] is 0 for an idle instance, and otherwise the Time.time at which Tick hides
        /// it. _cursor is the next slot Play takes.
        /// </summary>
        private static GameObject[] _instances;
        private static float[] _returnAt;
        private static int _cursor;

        /// <summary>
        /// Returns the instance count only on the call that builds the pool. It returns 0 when the
        /// plume option is off or the pool array already exists, even if that array holds
        /// instances.
        /// </summary>
        internal static int Prewarm()
        {
            if (!(BloodFXBootstrap.GibBloodPlume?.Value ?? false) || _instances != null)
            {
                return 0;
            }

            return EnsurePool() ? _instances.Length : 0;
        }

        /// <summary>
        /// Lends at most one instance at a time: a second call before ReturnWarmDraw gets null. It
        /// takes only instances whose _returnAt is 0, and the lent instance keeps 0, so Tick and
        /// ReturnAll leave it alone until ReturnWarmDraw.
        /// </summary>
        internal static GameObject LendWarmDraw(Vector3 position)
        {
            if (_instances == null || _warmSlot >= 0)
            {
                return null;
            }

            for (var i = 0; i < _instances.Length; i++)
            {
                var instance = _instances[i];
                if (instance == null || _returnAt[i] > 0f)
                {
                    continue;
                }

                // Switching the instance off and on again restarts the effect at the new position.
                instance.SetActive(false);
                instance.transform.SetPositionAndRotation(position, Quaternion.identity);
                instance.SetActive(true);
                var effect = instance.GetComponent<VisualEffect>();
                if (effect != null)
                {
                    // Advances the effect at once by four steps of 1/60 s.
                    effect.Simulate(1f / 60f, 4u);
                }
                _warmSlot = i;
                return instance;
            }

            return null;
        }

        internal static void ReturnWarmDraw()
        {
            if (_warmSlot < 0)
            {
                return;
            }

            var slot = _warmSlot;
            // Cleared before the bounds check, so the lend ends even when the slot cannot be
            // hidden.
            _warmSlot = -1;
            if (_instances == null || slot >= _instances.Length)
            {
                return;
            }

            Return(slot);
        }

        internal static void Play(Vector3 origin, Vector3 direction)
        {
            if (!(BloodFXBootstrap.GibBloodPlume?.Value ?? false) || !EnsurePool())
            {
                return;
            }

            // Round-robin: with two instances, the third call reuses slot 0 and restarts it even
            // if its PlaySeconds have not passed.
            var slot = _cursor;
            _cursor = (_cursor + 1) % _instances.Length;
            var instance = _instances[slot];
            if (instance == null)
            {
                return;
            }

            // Only the horizontal heading is kept. A direction whose horizontal part is shorter
            // than 0.01 (0.0001 squared), such as straight up, falls back to the identity
            // rotation.
            var flat = new Vector3(direction.x, 0f, direction.z);
            var rotation =
                flat.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(flat) : Quaternion.identity;
            instance.SetActive(false);
            instance.transform.SetPositionAndRotation(origin, rotation);
            instance.SetActive(true);
            // Tick hides the instance on the first frame at or after this time, 2 s from now.
            _returnAt[slot] = Time.time + PlaySeconds;
            BloodFXBootstrap.Trace(
                $"Gib: plume {instance.name} played at {origin}.");
        }

        /// <summary>
        /// Builds the pool once. An empty prefab list caches an empty array, so later calls return
        /// false without trying again. The root stays inactive while the instances are created, and
        /// finally reactivates it even if Instantiate throws. Each instance is also switched off,
        /// so activating the root shows none of them. When there are fewer prefabs than PoolSize,
        /// they are used in turn. Tick and the round-clear handler are registered only after a
        /// successful build, so both find the arrays in place.
        /// </summary>
        private static bool EnsurePool()
        {
            if (_instances != null)
            {
                return _instances.Length > 0;
            }

            var prefabs = BloodFXAssets.PlumePrefabs;
            if (prefabs.Length == 0)
            {
                _instances = Array.Empty<GameObject>();
                return false;
            }

            var root = new GameObject(PoolRootName);
            root.SetActive(false);
            // The pool root survives scene loads.
            UnityEngine.Object.DontDestroyOnLoad(root);
            _instances = new GameObject[PoolSize];
            _returnAt = new float[PoolSize];
            try
            {
                for (var i = 0; i < PoolSize; i++)
                {
                    var source = prefabs[i % prefabs.Length];
                    var instance = UnityEngine.Object.Instantiate(source, root.transform);
                    instance.name = source.name + "_Pooled" + i;
                    instance.SetActive(false);
                    _instances[i] = instance;
                }
            }
            finally
            {
                root.SetActive(true);
            }

            BloodFXRuntimeDriver.AddTick(Tick);
            BloodFXNet.RoundCleared += ReturnAll;
            return true;
        }

        private static void Tick()
        {
            var now = Time.time;
            for (var i = 0; i < _instances.Length; i++)
            {
                // Skips idle slots (0) and slots whose time has not yet come.
                if (_returnAt[i] <= 0f || now < _returnAt[i])
                {
                    continue;
                }

                Return(i);
            }
        }

        private static void ReturnAll()
        {
            for (var i = 0; i < _instances.Length; i++)
            {
                if (_returnAt[i] > 0f)
                {
                    Return(i);
                }
            }
        }

        private static void Return(int slot)
        {
            _returnAt[slot] = 0f;
            if (_instances[slot] != null)
            {
                _instances[slot].SetActive(false);
            }
        }

        private static int _warmSlot = -1;
    }

    [HarmonyPatch]
    internal static class BloodFXGibPatches
    {
        /// <summary>
        /// Low priority runs this prefix after prefixes of default priority. Its ref parameters
        /// change what KillPlayer itself receives. __state carries the claim to the postfix and
        /// stays null when no gib was set up.
        /// </summary>
        [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.KillPlayer))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Low)]
        private static void KillPlayerPrefix(
            PlayerControllerB __instance,
            Vector3 bodyVelocity,
            ref bool spawnBody,
            CauseOfDeath causeOfDeath,
            ref int deathAnimation,
            ref bool setOverrideDropItems,
            out BloodFXGibClaim? __state)
        {
            __state = null;
            if (__instance == null)
            {
                return;
            }

            // On the owner, the pending tag is consumed before the dead and allowed checks, so the
            // tag is removed even when this kill is refused and cannot carry over to a later kill.
            var pending = default(BloodFXGibPendingSource);
            var hasPending = __instance.IsOwner
                && BloodFXGibPending.TryConsume(
                    (int)__instance.playerClientId,
                    Time.frameCount,
                    out pending);
            if (!__instance.IsOwner || __instance.isPlayerDead || !__instance.AllowPlayerDeath())
            {
                return;
            }

            var victimSlot = (int)__instance.playerClientId;
            BloodFXGibPartialNetwork.NoteDeath(victimSlot);
            BloodFXExternalAvatarBridge.RecordRecentDeath(
                victimSlot,
                __instance.currentSuitID);
            BloodFXProceduralSuitKit.EnsureCachedForPlayer(__instance);
            // With no body to spawn and no pending tag there is nothing to gib, but the death has
            // already been noted above.
            if (!spawnBody && !hasPending)
            {
                return;
            }

            var ownerStarted = BloodFXGibFrameCost.Begin();
            // On failure no argument is rewritten and __state stays null, so the postfix sends
            // nothing.
            if (!BloodFXGibNetwork.TryBeginOwnerGib(
                    __instance,
                    bodyVelocity,
                    causeOfDeath,
                    spawnBody,
                    deathAnimation,
                    in pending,
                    out var claim,
                    out var handler,
                    out var seed,
                    out var limbs,
                    out var aim,
                    out var crush))
            {
                BloodFXGibFrameCost.End(BloodFXGibFrameCost.Stage.Prefix, ownerStarted);
                return;
            }
            var args = new BloodFXGibKillArgs
            {
                SpawnBody = spawnBody,
                DeathAnimation = deathAnimation,
                SetOverrideDropItems = setOverrideDropItems,
                RollSeed = seed,
                PartialLimbs = limbs,
                LimbAim = aim,
                Crush = crush,
            };

            // The handler may change body spawning, death animation and item dropping. Its results
            // are copied back into KillPlayer's ref parameters.
            handler.ApplyOwner(ref args);
            spawnBody = args.SpawnBody;
            deathAnimation = args.DeathAnimation;
            setOverrideDropItems = args.SetOverrideDropItems;
            __state = claim;
            BloodFXGibFrameCost.End(BloodFXGibFrameCost.Stage.Prefix, ownerStarted);
        }

        [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.KillPlayer))]
        [HarmonyPostfix]
        private static void KillPlayerPostfix(
            PlayerControllerB __instance,
            ref BloodFXGibClaim? __state)
        {
            // Sends the claim only when the prefix made one and the original call left the player
            // dead.
            if (__state is null
                || __instance == null
                || !__instance.isPlayerDead)
            {
                return;
            }

            var started = BloodFXGibFrameCost.Begin();
            var claim = __state.Value;
            BloodFXGibNetwork.SendOwnerClaim(in claim);
            BloodFXGibFrameCost.End(BloodFXGibFrameCost.Stage.Claim, started);
        }

        [HarmonyPatch(typeof(PlayerControllerB), "KillPlayerClientRpc")]
        [HarmonyPrefix]
        private static void KillPlayerClientRpcPrefix(
            PlayerControllerB __instance,
            int playerId,
            out bool __state)
        {
            // __state records whether the RPC stage check passed, so the postfix acts only in that
            // same case. A non-owner notes the death here, because the owner already did so in
            // KillPlayerPrefix.
            var executing = __instance != null && BloodFXRpcStage.IsExecuting(__instance);
            if (executing && !__instance.IsOwner)
            {
                BloodFXGibPartialNetwork.NoteDeath(playerId);
                var prepared = ResolvePlayer(__instance, playerId);
                if (prepared != null)
                {
                    BloodFXProceduralSuitKit.EnsureCachedForPlayer(prepared);
                }
            }
            __state = executing;
        }

        [HarmonyPatch(typeof(PlayerControllerB), "KillPlayerClientRpc")]
        [HarmonyPostfix]
        private static void KillPlayerClientRpcPostfix(
            PlayerControllerB __instance,
            int playerId,
            bool spawnBody,
            int causeOfDeath,
            bool __state)
        {
            if (!__state)
            {
                return;
            }

            var victim = ResolvePlayer(__instance, playerId);
            if (victim != null)
            {
                BloodFXExternalAvatarBridge.RecordRecentDeath(
                    playerId,
                    victim.currentSuitID);
                BloodFXProceduralSuitKit.EnsureCachedForPlayer(victim);
            }

            // Only the host goes on to evaluate the observed death.
            if (!BloodFXNet.IsHost)
            {
                return;
            }

            var started = BloodFXGibFrameCost.Begin();
            BloodFXGibNetwork.OnHostObservedDeath(playerId, causeOfDeath, spawnBody);
            BloodFXGibFrameCost.End(BloodFXGibFrameCost.Stage.Claim, started);
        }

        /// <summary>
        /// Returns the player script at slot when the round exists and the slot is in range and
        /// filled. Otherwise it returns fallback, which may be null.
        /// </summary>
        private static PlayerControllerB ResolvePlayer(
            PlayerControllerB fallback,
            int slot)
        {
            var round = StartOfRound.Instance;
            if (round != null
                && round.allPlayerScripts != null
                && slot >= 0
                && slot < round.allPlayerScripts.Length)
            {
                var player = round.allPlayerScripts[slot];
                if (player != null)
                {
                    return player;
                }
            }

            return fallback;
        }

        [HarmonyPatch(typeof(StartOfRound), "OnPlayerDC")]
        [HarmonyPostfix]
        private static void OnPlayerDCPostfix(StartOfRound __instance, int playerObjectNumber)
        {
            if (__instance == null || __instance.allPlayerScripts == null
                || playerObjectNumber < 0
                || playerObjectNumber >= __instance.allPlayerScripts.Length)
            {
                return;
            }

            // Decal channels are keyed by the player object's instance id. Both of that player's
            // channels are cleared before the slot state is reset.
            var body = __instance.allPlayerScripts[playerObjectNumber];
            if (body != null)
            {
                var player = body.GetInstanceID();
                BloodFXDecalRegistry.ClearBody(player);
                BloodFXDecalRegistry.ClearSupplementalBodyChannels(player);
            }

            BloodFXGibNetwork.OnSlotDisconnected(playerObjectNumber);
            BloodFXHeadBodyHost.OnSlotDisconnected(playerObjectNumber);
        }

        [HarmonyPatch(typeof(StartOfRound), "OnClientConnect")]
        [HarmonyPostfix]
        private static void OnClientConnectPostfix(StartOfRound __instance, ulong clientId)
        {
            // Runs only on the server, where ClientPlayerList maps a client id to its player slot.
            if (__instance == null || !__instance.IsServer
                || __instance.ClientPlayerList == null)
            {
                return;
            }

            if (__instance.ClientPlayerList.TryGetValue(clientId, out var slot))
            {
                BloodFXGibNetwork.OnSlotReassigned(slot);
            }
        }
    }

    /// <summary>
    /// Kill source recorded for a victim slot. Frame is the frame it was set in, and Token
    /// identifies this one record for ClearIf. A null source key is stored as empty.
    /// </summary>
    internal readonly struct BloodFXGibPendingSource
    {
        internal readonly string SourceKey;
        internal readonly BloodFXGibKind RequestedKind;
        internal readonly int Frame;
        internal readonly object Killer;
        internal readonly int Token;

        internal BloodFXGibPendingSource(
            string sourceKey,
            BloodFXGibKind requestedKind,
            int frame,
            object killer,
            int token)
        {
            SourceKey = sourceKey ?? string.Empty;
            RequestedKind = requestedKind;
            Frame = frame;
            Killer = killer;
            Token = token;
        }
    }

    /// <summary>
    /// Short-lived kill source and requested kind, keyed by victim slot and
    /// valid for at most <see cref="MaxFrameAge"/> frames.
    /// Consumed on the victim's owner only.
    /// </summary>
    internal static class BloodFXGibPending
    {
        internal const int MaxFrameAge = 1;

        private static readonly System.Collections.Generic.Dictionary<int, BloodFXGibPendingSource>
            Tags = new System.Collections.Generic.Dictionary<int, BloodFXGibPendingSource>(4);
        private static int _lastToken;

        internal static bool HasPending => Tags.Count > 0;
        internal static bool HasPendingFor(int slot) => Tags.ContainsKey(slot);
        /// <summary>
        /// Overwrites any tag already held for the slot and returns the new token. Tokens count up
        /// and skip 0 whenever the counter reaches it, so 0 never names a tag.
        /// </summary>
        internal static int Set(
            int slot,
            string sourceKey,
            BloodFXGibKind requestedKind,
            int frame,
            object killer)
        {
            var token = _lastToken + 1;
            if (token == 0)
            {
                token = 1;
            }
            _lastToken = token;
            Tags[slot] = new BloodFXGibPendingSource(
                sourceKey, requestedKind, frame, killer, token);
            return token;
        }

        internal static bool TryConsume(
            int slot,
            int frame,
            out BloodFXGibPendingSource pending)
        {
            if (!Tags.TryGetValue(slot, out pending))
            {
                pending = default(BloodFXGibPendingSource);
                return false;
            }

            // The tag is removed whether or not it is fresh, so each tag is used at most once.
            // Ages 0 and 1 pass: a tag set in frame 100 is accepted in frames 100 and 101. It is
            // refused from frame 102 on, and for any earlier frame.
            Tags.Remove(slot);
            var age = frame - pending.Frame;
            if (age < 0 || age > MaxFrameAge)
            {
                pending = default(BloodFXGibPendingSource);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Removes only the tag that still carries this token, so a caller cannot remove a newer
        /// tag that Set put in the same slot. Token 0 does nothing.
        /// </summary>
        internal static void ClearIf(int token)
        {
            if (token == 0 || Tags.Count == 0)
            {
                return;
            }

            var found = false;
            var found_key = 0;
            foreach (var kv in Tags)
            {
                if (kv.Value.Token != token)
                {
                    continue;
                }

                found_key = kv.Key;
                found = true;
                // The removal waits until after the loop because changing a Dictionary during
                // foreach throws.
                break;
            }

            if (found)
            {
                Tags.Remove(found_key);
            }
        }

        internal static void Clear()
        {
            Tags.Clear();
        }
    }
}
