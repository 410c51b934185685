/*
 * Harmony postfixes that keep blood decals off held items. At round start it probes decal surfaces
 * and then sweeps item prefabs. Each client grab or equip shields the item's whole object
 * hierarchy again, but only grabs log how many materials were marked.
 */
using HarmonyLib;
using UnityEngine;

namespace TelviVia.Experience.BloodFX;

[HarmonyPatch]
internal static class BloodFXDecalShieldPatches
{
    [HarmonyPatch(typeof(StartOfRound), "Start")]
    [HarmonyPostfix]
    private static void StartOfRoundStartPostfix()
    {
        BloodFXDecalSurfaces.Probe();
        BloodFXDecalSurfaces.SweepItemPrefabs();
    }

    [HarmonyPatch(typeof(GrabbableObject), "GrabItemOnClient")]
    [HarmonyPostfix]
    private static void GrabItemOnClientPostfix(GrabbableObject __instance)
    {
        if (__instance == null)
        {
            return;
        }

        var marked = BloodFXDecalSurfaces.ShieldHierarchy(__instance.gameObject);
        // A zero count skips the log, so the trace appears only when materials were marked.
        if (marked > 0)
        {
            BloodFXBootstrap.Trace($"item shield: '{__instance.name}' -> {marked} materials marked no-decals.");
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

        // Same shielding as on grab, but the returned count is dropped and nothing is logged.
        BloodFXDecalSurfaces.ShieldHierarchy(__instance.gameObject);
    }

}
