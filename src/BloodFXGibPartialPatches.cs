using System;
using HarmonyLib;
using Object = UnityEngine.Object;

namespace TelviVia.Experience.BloodFX;

// The vanilla hooks behind the partial gib deaths, installed as their own step: a failed install
// is logged, and a failed dog install turns the Tear outcome off.
internal static class BloodFXGibPartialPatches
{
    private const string LogPrefix = "[TelviVia.BloodFX.Gib] ";

    private static bool _installed;

    internal static void Install(Harmony harmony)
    {
        if (_installed)
        {
            return;
        }

        _installed = true;
        try
        {
            // Each patch group is installed in its own try, so a corpse patch failure leaves the
            // dog patches in place.
            harmony.PatchAll(typeof(CorpsePatches));
        }
        catch (Exception exception)
        {
            BloodFXBootstrap.Log?.LogWarning(LogPrefix +
                $"Partial gib corpse patches failed ({exception.GetType().Name}: " +
                $"{exception.Message}); a torn limb may wake again when the game moves the body.");
        }

        try
        {
            harmony.PatchAll(typeof(DogPatches));
        }
        catch (Exception exception)
        {
            // Without the dog hooks no tear can be timed, so the Tear kind is removed from the
            // registry.
            BloodFXGibKindRegistry.Unregister(BloodFXGibKind.Tear);
            BloodFXBootstrap.Log?.LogWarning(LogPrefix +
                $"Eyeless Dog tear patches failed ({exception.GetType().Name}: " +
                $"{exception.Message}); the Tear outcome is off and dog deaths follow the cause rules.");
        }
    }

    [HarmonyPatch]
    private static class CorpsePatches
    {
        // The game's helpers that reset a body's parts would undo the partial gib's shaping, so it
        // is re-applied after each of them.
        [HarmonyPatch(typeof(DeadBodyInfo), "SetBodyPartsKinematic", new System.Type[] { typeof(bool) })]
        [HarmonyPostfix]
        private static void SetBodyPartsKinematicPostfix(DeadBodyInfo __instance) => BloodFXGibPartialBody.Reapply(__instance);

        [HarmonyPatch(typeof(DeadBodyInfo), "EnableCollisionOnBodyParts", new Type[] { })]
        [HarmonyPostfix]
        private static void EnableCollisionOnBodyPartsPostfix(DeadBodyInfo __instance) => BloodFXGibPartialBody.Reapply(__instance);
    }

    [HarmonyPatch]
    private static class DogPatches
    {
        // After the dog takes a body in its mouth, the dog side of the tear pins it.
        [HarmonyPatch(typeof(MouthDogAI), "TakeBodyInMouth", new Type[] { typeof(DeadBodyInfo) })]
        [HarmonyPostfix]
        private static void TakeBodyInMouthPostfix(MouthDogAI __instance, DeadBodyInfo body) => BloodFXGibPartialDog.OnPinned(__instance, body);

        // Before the game stops the kill animation, the dog side lets go of the body.
        [HarmonyPatch(typeof(MouthDogAI), "StopKillAnimation", new Type[] { })]
        [HarmonyPrefix]
        private static void StopKillAnimationPrefix(MouthDogAI __instance) => BloodFXGibPartialDog.OnStopped(__instance);
    }
}
