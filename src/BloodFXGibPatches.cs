/*
 * Harmony patches hook the player kill path and the round's connect and disconnect handling to
 * drive the gib system. On the owning client, the KillPlayer prefix consumes a pending gib tag and
 * asks BloodFXGibNetwork to begin an owner gib. It then lets the returned handler rewrite
 * spawnBody, deathAnimation and setOverrideDropItems, and passes the claim to the postfix through
 * Harmony's __state. The postfix sends the claim only if the player ended up dead. The ClientRpc
 * pair reports host-observed deaths, and the disconnect and connect postfixes clear per-slot
 * records and report reassigned slots.
 */
using System;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TelviVia.Experience.BloodFX
{
    /// <summary>
    /// With no target on the class, each method names its own patch target.
    /// </summary>
    [HarmonyPatch]
    internal static class BloodFXGibPatches
    {
        /// <summary>
        /// Low priority runs this prefix after normal-priority prefixes, so it sees their edits to
        /// the ref arguments.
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
            // Null tells the postfix there is nothing to send.
            __state = null;
            if (__instance == null) { return; }
            // A pending tag is consumed by the owner before the death gates run.
            if (!__instance.IsOwner) { return; }
            // The tag is consumed before the dead and AllowPlayerDeath checks, so it is removed
            // even when this call returns early. A tag armed on frame 100 counts on frame 101, but
            // it is dropped without counting on frame 102.
            var hasPending =
                BloodFXGibPending.TryConsume((int)__instance.playerClientId, Time.frameCount, out var pending);
            if (!__instance.IsOwner || __instance.isPlayerDead ||
                !__instance.AllowPlayerDeath()) { return; }
            // A death that would spawn no body and has no tag is left to the game unchanged.
            if (!spawnBody && !hasPending) { return; }
            // When no tag was consumed, pending holds its default value.
            if (!BloodFXGibNetwork.TryBeginOwnerGib(
                    __instance, bodyVelocity, causeOfDeath, spawnBody, deathAnimation,
                    in pending, out var localClaim, out var handler, out var rollSeed,
                    out var partialLimbs, out var limbAim))
            { return; }
            var killArgs = new BloodFXGibKillArgs
            {
                SpawnBody = spawnBody,
                DeathAnimation = deathAnimation,
                SetOverrideDropItems = setOverrideDropItems,
                RollSeed = rollSeed,
                PartialLimbs = partialLimbs,
                LimbAim = limbAim,
            };
            handler.ApplyOwner(ref killArgs);
            // Copying the values back into the ref parameters makes the original KillPlayer use
            // the handler's choices.
            spawnBody = killArgs.SpawnBody;
            deathAnimation = killArgs.DeathAnimation;
            setOverrideDropItems = killArgs.SetOverrideDropItems;
            // The claim is set only after the gib began, so the postfix has something to send only
            // in that case.
            __state = localClaim;
        }

        [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.KillPlayer))]
        [HarmonyPostfix]
        private static void KillPlayerPostfix(PlayerControllerB __instance, ref BloodFXGibClaim? __state)
        {
            // If KillPlayer did not leave the player dead, the claim is dropped without being
            // sent.
            if (__state == null || __instance == null || !__instance.isPlayerDead) { return; }
            BloodFXGibNetwork.SendOwnerClaim((BloodFXGibClaim)__state);
        }

        [HarmonyPatch(typeof(PlayerControllerB), "KillPlayerClientRpc")]
        [HarmonyPrefix]
        private static void KillPlayerClientRpcPrefix(PlayerControllerB __instance, out bool __state)
        {
            // The condition is evaluated before the RPC body runs and is carried to the postfix as
            // its only input.
            __state = __instance != null && BloodFXNet.IsHost && BloodFXRpcStage.IsExecuting(__instance);
        }

        [HarmonyPatch(typeof(PlayerControllerB), "KillPlayerClientRpc")]
        [HarmonyPostfix]
        private static void KillPlayerClientRpcPostfix(
            int playerId, bool spawnBody, int causeOfDeath, bool __state)
        {
            if (!__state) { return; }
            BloodFXGibNetwork.OnHostObservedDeath(playerId, causeOfDeath, spawnBody);
        }

        // Slot teardown: clear body-keyed decal and gib records on departure so a reused
        // slot cannot inherit them.
        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.OnPlayerDC))]
        [HarmonyPostfix]
        private static void OnPlayerDCPostfix(StartOfRound __instance, int playerObjectNumber)
        {
            if (__instance == null || __instance.allPlayerScripts == null) { return; }
            // An out-of-range slot is ignored completely, including the gib network and head-body
            // notifications.
            if (playerObjectNumber < 0 || playerObjectNumber >= __instance.allPlayerScripts.Length) { return; }
            var script = __instance.allPlayerScripts[playerObjectNumber];
            if (script != null)
            {
                // The player script's Unity instance ID serves as the body key for both decal
                // registries.
                var bodyKey = ((Object)script).GetInstanceID();
                BloodFXDecalRegistry.ClearBody(bodyKey);
                BloodFXDecalRegistry.ClearSupplementalBodyChannels(bodyKey);
            }
            // The slot is reported even when its script is null.
            BloodFXGibNetwork.OnSlotDisconnected(playerObjectNumber);
            BloodFXHeadBodyHost.OnSlotDisconnected(playerObjectNumber);
        }

        // On the server, a client joining a slot notifies the gib network of the reassignment.
        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.OnClientConnect))]
        [HarmonyPostfix]
        private static void OnClientConnectPostfix(StartOfRound __instance, ulong clientId)
        {
            // Only the server reports reassignment, and client ids not found in ClientPlayerList
            // are ignored.
            if (__instance == null || !__instance.IsServer || __instance.ClientPlayerList == null) { return; }
            if (__instance.ClientPlayerList.TryGetValue(clientId, out var slot))
            { BloodFXGibNetwork.OnSlotReassigned(slot); }
        }
    }
}
