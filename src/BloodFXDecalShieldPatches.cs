namespace TelviVia.Experience.BloodFX;

using HarmonyLib;
using UnityEngine;

// Keeps blood decals off pickup items. Item prefabs are swept when the round starts. The
// GrabItemOnClient and EquipItem postfixes shield the item's hierarchy again once it is in hand.
[HarmonyPatch]
internal static class BloodFXDecalShieldPatches
{
    [HarmonyPatch(typeof(StartOfRound), "Start")]
    [HarmonyPostfix]
    private static void StartOfRoundStartPostfix()
    {
        BloodFXDecalSurfaces.SweepItemPrefabs();
    }

    [HarmonyPatch(typeof(GrabbableObject), "GrabItemOnClient")]
    [HarmonyPostfix]
    private static void GrabItemOnClientPostfix(GrabbableObject __instance)
    {
        // Returns before reading gameObject, so a missing instance skips shielding instead of
        // throwing.
        if (__instance == null)
        {
            return;
        }

        int shielded = BloodFXDecalSurfaces.ShieldHierarchy(__instance.gameObject);
        // A count of zero means nothing was marked, and that grab is not traced.
        if (shielded > 0)
        {
            BloodFXBootstrap.Trace($"item shield: '{__instance.name}' -> {shielded} materials marked no-decals.");
        }
    }

    [HarmonyPatch(typeof(GrabbableObject), "EquipItem")]
    [HarmonyPostfix]
    private static void EquipItemPostfix(GrabbableObject __instance)
    {
        if (__instance == null)
        {
            return;
        }

        // The count is discarded, so equipping never logs; only the grab postfix traces.
        BloodFXDecalSurfaces.ShieldHierarchy(__instance.gameObject);
    }
}
