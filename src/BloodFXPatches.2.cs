/*
 * Harmony hooks on the game's player damage, critical-injury, heal, hit, kill and corpse methods
 * that pass each event to BloodFXDirector with a source tag such as "owner" or "observer". Several
 * prefixes compute a __state value, such as health before damage or whether BloodFXRpcStage
 * reports the RPC body as executing for this instance, and Harmony hands it to the matching
 * postfix of the same call. Heals marked here are later checked by the critical-injury postfix, so
 * a re-assert after a heal is not counted as an injury. Other hooks let corpses and players who
 * switch suits take decals, hold back the game's floor blood, and clear body overlays when a
 * player resets.
 */
using HarmonyLib;
using UnityEngine;

namespace TelviVia.Experience.BloodFX;

[HarmonyPatch]
internal static class BloodFXPatches
{
    // Damage reported for an observer-side critical injury.
    private const int CriticalHitObserverDamage = 20;

    [HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "DamagePlayer")]
    [HarmonyPrefix]
    private static void DamagePlayerPrefix(GameNetcodeStuff.PlayerControllerB __instance, out int __state)
    {
        // Health is captured before the original runs. A null instance stores 0, but the postfix
        // returns early on null anyway.
        __state = __instance != null ? __instance.health : 0;
    }

    [HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "DamagePlayer")]
    [HarmonyPostfix]
    private static void DamagePlayerPostfix(
        GameNetcodeStuff.PlayerControllerB __instance,
        Vector3 force,
        int __state)
    {
        if (__instance == null)
        {
            return;
        }

        // The reported amount is the actual health drop, not the requested damage. For example,
        // health 100 before and 80 after gives 20. If health did not drop, the difference is zero
        // or negative and nothing is reported.
        int applied = __state - __instance.health;
        if (applied <= 0)
        {
            return;
        }

        BloodFXDirector.OnPlayerDamaged(__instance, applied, force, "owner");
    }

    [HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "DamageOnOtherClients")]
    [HarmonyPostfix]
    private static void DamageOnOtherClientsPostfix(
        GameNetcodeStuff.PlayerControllerB __instance,
        int damageNumber)
    {
        // Only players this client does not own are reported here, tagged "observer". No force is
        // known on this path, so Vector3.zero is passed.
        if (__instance == null || __instance.IsOwner)
        {
            return;
        }

        BloodFXDirector.OnPlayerDamaged(__instance, damageNumber, Vector3.zero, "observer");
    }

    [HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "MakeCriticallyInjuredClientRpc")]
    [HarmonyPrefix]
    private static void MakeCriticallyInjuredClientRpcPrefix(
        GameNetcodeStuff.PlayerControllerB __instance,
        out bool __state)
    {
        // True only on a non-owned copy that was not yet critically injured and whose RPC body is
        // executing for this instance. The postfix then rechecks criticallyInjured after the
        // original, so only an actual transition into critical injury is reported.
        __state = __instance != null
            && !__instance.IsOwner
            && !__instance.criticallyInjured
            && BloodFXRpcStage.IsExecuting(__instance);
    }

    [HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "MakeCriticallyInjuredClientRpc")]
    [HarmonyPostfix]
    private static void MakeCriticallyInjuredClientRpcPostfix(
        GameNetcodeStuff.PlayerControllerB __instance,
        bool __state)
    {
        if (!__state || __instance == null || !__instance.criticallyInjured)
        {
            return;
        }

        // A re-assert after a heal is not a new injury.
        if (BloodFXDirector.IsHealReassert(__instance))
        {
            BloodFXBootstrap.Trace(
                "observer-critical SKIPPED (re-assert after heal) player='"
                + BloodFXDecalSurfaces.SafeName(__instance) + "'.");
            return;
        }

        // The observer side gets no damage number from this RPC, so the fixed
        // CriticalHitObserverDamage of 20 stands in as the amount.
        BloodFXDirector.OnPlayerDamaged(
            __instance,
            CriticalHitObserverDamage,
            Vector3.zero,
            "observer-critical");
    }

    [HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "HealClientRpc")]
    [HarmonyPrefix]
    private static void HealClientRpcPrefix(
        GameNetcodeStuff.PlayerControllerB __instance,
        out bool __state)
    {
        // Owned players are excluded, so MarkHealed only records heals on other players' copies.
        // IsHealReassert consults those marks in the critical-injury postfix.
        __state = __instance != null
            && !__instance.IsOwner
            && BloodFXRpcStage.IsExecuting(__instance);
    }

    [HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "HealClientRpc")]
    [HarmonyPostfix]
    private static void HealClientRpcPostfix(
        GameNetcodeStuff.PlayerControllerB __instance,
        bool __state)
    {
        if (__state)
        {
            BloodFXDirector.MarkHealed(__instance);
        }
    }

    [HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "DamagePlayerFromOtherClientClientRpc")]
    [HarmonyPrefix]
    private static void DamageFromOtherClientPrefix(
        GameNetcodeStuff.PlayerControllerB __instance,
        Vector3 hitDirection,
        out bool __state)
    {
        // The hit direction is stashed in the prefix, before the original body runs, and only when
        // the RPC stage reports execution for this instance.
        __state = __instance != null && BloodFXRpcStage.IsExecuting(__instance);
        if (__state)
        {
            BloodFXDirector.StashHitDirection(__instance, hitDirection);
        }
    }

    [HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "DamagePlayerFromOtherClientClientRpc")]
    [HarmonyPostfix]
    private static void DamageFromOtherClientPostfix(
        GameNetcodeStuff.PlayerControllerB __instance,
        int damageAmount,
        Vector3 hitDirection,
        bool __state)
    {
        // Nothing is shown when the game's AllowPlayerDeath returns false for the target.
        if (!__state || __instance == null || !__instance.AllowPlayerDeath())
        {
            return;
        }

        // Cosmetic hit for observed targets.
        BloodFXDirector.OnPlayerHitCosmetic(__instance, damageAmount, hitDirection, "fromOtherClient");
    }

    [HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "KillPlayerClientRpc")]
    [HarmonyPrefix]
    private static void KillPlayerClientRpcPrefix(
        GameNetcodeStuff.PlayerControllerB __instance,
        out bool __state)
    {
        __state = __instance != null && BloodFXRpcStage.IsExecuting(__instance);
    }

    [HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "KillPlayerClientRpc")]
    [HarmonyPostfix]
    private static void KillPlayerClientRpcPostfix(
        int playerId,
        bool spawnBody,
        Vector3 bodyVelocity,
        bool __state)
    {
        if (!__state)
        {
            return;
        }

        // This postfix never reads __instance. The killed player comes from playerId instead, so
        // that id is bounds-checked against allPlayerScripts before it is used as an index.
        StartOfRound round = StartOfRound.Instance;
        if (round == null || round.allPlayerScripts == null)
        {
            return;
        }

        if (playerId < 0 || playerId >= round.allPlayerScripts.Length)
        {
            return;
        }

        BloodFXDirector.OnPlayerKilled(round.allPlayerScripts[playerId], bodyVelocity, spawnBody);
    }

    [HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "SpawnDeadBody")]
    [HarmonyPostfix]
    private static void SpawnDeadBodyPostfix(
        GameNetcodeStuff.PlayerControllerB __instance,
        int playerId)
    {
        // Both the instance's own client id and its deadBody's playerObjectId must equal playerId.
        // This keeps the director from pairing a corpse with the wrong player.
        if (__instance == null || (int)__instance.playerClientId != playerId)
        {
            return;
        }

        DeadBodyInfo dead = __instance.deadBody;
        if (dead == null || dead.playerObjectId != playerId)
        {
            return;
        }

        BloodFXDirector.OnCorpseSpawned(__instance, dead);
    }

    [HarmonyPatch(typeof(DeadBodyInfo), "Start")]
    [HarmonyPostfix]
    private static void DeadBodyInfoStartPostfix(DeadBodyInfo __instance)
    {
        // A missing config entry counts as disabled, because null != true. A body wound cap of
        // zero also means no decal surfaces are prepared.
        if (BloodFXBootstrap.Enabled?.Value != true
            || BloodFXDecalRegistry.BodyWoundCap == 0)
        {
            return;
        }
        BloodFXDecalSurfaces.EnsureCorpseReceivesDecals(__instance);
    }

    [HarmonyPatch(typeof(UnlockableSuit), "SwitchSuitForPlayer")]
    [HarmonyPostfix]
    private static void SwitchSuitForPlayerPostfix(GameNetcodeStuff.PlayerControllerB player)
    {
        if (BloodFXBootstrap.Enabled?.Value != true
            || BloodFXDecalRegistry.BodyWoundCap == 0)
        {
            return;
        }
        BloodFXDecalSurfaces.EnsurePlayerReceivesDecals(player);
    }

    [HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "DropBlood")]
    [HarmonyPrefix]
    private static void DropBloodPrefix(ref bool leaveBlood)
    {
        if (BloodFXBootstrap.Enabled?.Value != true)
        {
            return;
        }
        // With suppression turned off, the base game's floor blood stays.
        if (BloodFXBootstrap.SuppressVanillaBlood?.Value == false)
        {
            return;
        }
        // A null SuppressVanillaBlood entry does not equal false, so the check above lets
        // suppression go ahead. Writing the ref argument in a prefix makes the original DropBlood
        // run with leaveBlood false.
        leaveBlood = false;
    }

    [HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "ResetPlayerBloodObjects")]
    [HarmonyPostfix]
    private static void ResetPlayerBloodObjectsPostfix(
        GameNetcodeStuff.PlayerControllerB __instance,
        bool resetBodyBlood)
    {
        // Remove every body overlay that belongs to the resetting player.
        if (__instance == null || !resetBodyBlood)
        {
            return;
        }

        // Both the main body overlays and the supplemental channels are keyed by the player's
        // Unity instance id.
        int instanceId = __instance.GetInstanceID();
        BloodFXDecalRegistry.ClearBody(instanceId);
        BloodFXDecalRegistry.ClearSupplementalBodyChannels(instanceId);
    }
}
