using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace TelviVia.Experience.BloodFX;

/// <summary>
/// Engine patches for grabbable heads: the belt bag refusal, the body tally,
/// and the round-end, revival and disconnect sweeps.
/// </summary>
[HarmonyPatch]
internal static class BloodFXHeadBodyPatches
{
    /// <summary>The belt bag never takes a grabbable head.</summary>
    [HarmonyPatch(typeof(BeltBagItem), nameof(BeltBagItem.TryAddObjectToBag))]
    [HarmonyPrefix]
    private static bool TryAddObjectToBagPrefix(GrabbableObject gObject)
    {
        // Returning false skips the original method, so the bag never takes a head.
        return gObject is not BloodFXHeadBody;
    }

    /// <summary>
    /// On the server, adds the heads that count as recovered bodies to the
    /// engine's body tally; clients keep the engine's count.
    /// </summary>
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.GetBodiesInShip))]
    [HarmonyPostfix]
    private static void GetBodiesInShipPostfix(StartOfRound __instance, ref int __result)
    {
        // Only the server holds the ledger, so clients keep the engine's own count.
        if (__instance == null || !__instance.IsServer)
        {
            return;
        }

        __result += BloodFXHeadBodyHost.CountInsuredHeads(__instance);
    }

    /// <summary>The server's round-end prop despawn runs the round-end
    /// sweep.</summary>
    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.DespawnPropsAtEndOfRound))]
    [HarmonyPostfix]
    private static void DespawnPropsAtEndOfRoundPostfix(RoundManager __instance)
    {
        if (__instance == null || !__instance.IsServer)
        {
            return;
        }

        BloodFXHeadBodyHost.OnRoundEnded();
    }

    /// <summary>The revival sweep runs once every player came back.</summary>
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ReviveDeadPlayers))]
    [HarmonyPostfix]
    private static void ReviveDeadPlayersPostfix()
    {
        // Not gated on server; OnAllRevived returns early when this machine is not host.
        BloodFXHeadBodyHost.OnAllRevived();
    }

    /// <summary>Session teardown clears the ledger.</summary>
    [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.Disconnect))]
    [HarmonyPrefix]
    private static void DisconnectPrefix()
    {
        // Prefix, so the ledger is cleared before the network manager shuts down.
        BloodFXHeadBodyHost.OnSessionEnded();
    }
}

/// <summary>
/// Registers the head prefab once the game's network manager starts.
/// </summary>
[HarmonyPatch]
internal static class BloodFXHeadBodyRegistrationPatches
{
    [HarmonyPatch(typeof(GameNetworkManager), "Start")]
    [HarmonyPostfix]
    private static void GameNetworkManagerStartPostfix(GameNetworkManager __instance)
    {
        NetworkManager manager = __instance != null
            ? __instance.GetComponent<NetworkManager>()
            : null;
        // Falls back to the singleton when the component is not on this object.
        BloodFXHeadBodyPrefab.EnsureRegistered(manager != null ? manager : NetworkManager.Singleton);
    }
}
