using GameNetcodeStuff;
using HarmonyLib;

namespace TelviVia.Experience.BloodFX;

/// <summary>
/// Runs the gib-head lifecycle against the game.
/// </summary>
[HarmonyPatch]
internal static class BloodFXHeadBodyPatches
{
    /// <summary>
    /// Keeps heads out of the belt bag.
    /// </summary>
    [HarmonyPatch(typeof(BeltBagItem), "TryAddObjectToBag")]
    [HarmonyPrefix]
    private static bool TryAddObjectToBagPrefix(GrabbableObject gObject)
    {
        // A Harmony prefix returning false skips the original method, so a head is never added to
        // the bag; other objects run the original.
        return !(gObject is BloodFXHeadBody);
    }

    [HarmonyPatch(typeof(StartOfRound), "GetBodiesInShip")]
    [HarmonyPostfix]
    private static void GetBodiesInShipPostfix(StartOfRound __instance, ref int __result)
    {
        // Only the server adds heads to the count; clients keep the game's own result.
        if (__instance == null || !__instance.IsServer) { return; }
        __result += BloodFXHeadBodyHost.CountInsuredHeads(__instance);
    }

    [HarmonyPatch(typeof(RoundManager), "DespawnPropsAtEndOfRound")]
    [HarmonyPostfix]
    private static void DespawnPropsAtEndOfRoundPostfix(RoundManager __instance)
    {
        if (__instance == null || !__instance.IsServer) { return; }
        BloodFXHeadBodyHost.OnRoundEnded();
    }

    [HarmonyPatch(typeof(StartOfRound), "ReviveDeadPlayers")]
    [HarmonyPostfix]
    private static void ReviveDeadPlayersPostfix()
    {
        BloodFXHeadBodyHost.OnAllRevived();
    }

    /// <summary>
    /// Session end short of a full round (e.g. disconnecting).
    /// </summary>
    [HarmonyPatch(typeof(GameNetworkManager), "Disconnect")]
    [HarmonyPrefix]
    private static void DisconnectPrefix()
    {
        // A prefix, so the session pass runs before the game's disconnect code.
        BloodFXHeadBodyHost.OnSessionEnded();
    }
}

/// <summary>
/// Registers the prefab handler off the game's own <c>GameNetworkManager</c> start.
/// </summary>
[HarmonyPatch]
internal static class BloodFXHeadBodyRegistrationPatches
{
    [HarmonyPatch(typeof(GameNetworkManager), "Start")]
    [HarmonyPostfix]
    private static void GameNetworkManagerStartPostfix(GameNetworkManager __instance)
    {
        // Falls back to NetworkManager.Singleton when the game's object has no NGO component; a
        // null manager is refused by the latch.
        Unity.Netcode.NetworkManager ngo = (__instance != null)
            ? __instance.GetComponent<Unity.Netcode.NetworkManager>() : null;
        BloodFXHeadBodyPrefab.EnsureRegistered(ngo != null ? ngo : Unity.Netcode.NetworkManager.Singleton);
    }
}
