/*
 * Harmony hooks: after each StartOfRound.Start, BloodFXRuntimeDriver.Ensure runs before
 * BloodFXNet.EnsureRegistered, and BloodFXNet.OnLocalDisconnect runs before
 * GameNetworkManager.Disconnect does its own work.
 */
using HarmonyLib;
using UnityEngine;

namespace TelviVia.Experience.BloodFX;

[HarmonyPatch]
internal static class BloodFXNetPatches
{
    [HarmonyPatch(typeof(StartOfRound), "Start")]
    [HarmonyPostfix]
    private static void StartOfRoundStartPostfix()
    {
        BloodFXRuntimeDriver.Ensure();
        BloodFXNet.EnsureRegistered();
    }

    [HarmonyPatch(typeof(GameNetworkManager), "Disconnect")]
    [HarmonyPrefix]
    private static void DisconnectPrefix()
    {
        BloodFXNet.OnLocalDisconnect();
    }
}
