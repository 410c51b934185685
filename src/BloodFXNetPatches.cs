/*
 * Through Harmony, after StartOfRound.Start it makes sure the runtime driver exists and the
 * network side is registered, and just before GameNetworkManager.Disconnect it tells BloodFXNet
 * about the local disconnect.
 */
using HarmonyLib;
using UnityEngine;

namespace TelviVia.Experience.BloodFX
{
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
}
