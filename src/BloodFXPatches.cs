/*
 * Harmony patches on player, dead-body and suit methods that feed damage, critical-injury, heal,
 * hit, kill and corpse events into BloodFXDirector, and dress corpses in the dead player's suit.
 * Most hooks come in prefix/postfix pairs: the prefix captures pre-call health or a gate flag into
 * __state, and the postfix on the same method reads it. Owner damage is measured as the real
 * health change, while non-owners are reported through the DamageOnOtherClients and
 * critical-injury RPC hooks. When enabled, the patches also suppress vanilla DropBlood and clear a
 * player's body decals when the game resets body blood.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace TelviVia.Experience.BloodFX
{
    [HarmonyPatch]
    internal static class BloodFXPatches
    {
        // Damage reported to the director when an observer sees a player
        // become critically injured.
        private const int CriticalHitObserverDamage = 20;

        /// <summary>
        /// Scratch lists shared by DressCorpseSuit and DressRendererSlotZero so that no new lists
        /// are allocated; every use clears its list afterwards, so the next caller always starts
        /// empty.
        /// </summary>
        private static readonly List<SkinnedMeshRenderer> CorpseSmrScratch = new List<SkinnedMeshRenderer>(4);
        private static readonly List<MeshRenderer> CorpseMeshScratch = new List<MeshRenderer>(4);
        private static readonly List<Material> CorpseMatScratch = new List<Material>(4);

        [HarmonyPatch(typeof(PlayerControllerB), "DamagePlayer")]
        [HarmonyPrefix]
        private static void DamagePlayerPrefix(PlayerControllerB __instance, out int __state)
        {
            // Health before the call; a null instance stores 0, but the postfix returns on null
            // before reading it.
            __state = __instance != null ? __instance.health : 0;
        }

        [HarmonyPatch(typeof(PlayerControllerB), "DamagePlayer")]
        [HarmonyPostfix]
        private static void DamagePlayerPostfix(PlayerControllerB __instance, Vector3 force, int __state)
        {
            if (__instance == null) return;
            // Reports the health actually lost, not the requested damage. For example, health 100
            // before and 80 after gives a loss of 20; a loss of zero or less (nothing applied, or
            // health rose) reports nothing.
            int actualLoss = __state - __instance.health;
            if (actualLoss <= 0) return;
            BloodFXDirector.OnPlayerDamaged(__instance, actualLoss, force, "owner");
        }

        [HarmonyPatch(typeof(PlayerControllerB), "DamageOnOtherClients")]
        [HarmonyPostfix]
        private static void DamageOnOtherClientsPostfix(PlayerControllerB __instance, int damageNumber)
        {
            // Owned instances are skipped here, leaving them to the health-delta path tagged
            // "owner"; damageNumber is passed on as given, with no force.
            if (__instance == null || __instance.IsOwner) return;
            BloodFXDirector.OnPlayerDamaged(__instance, damageNumber, Vector3.zero, "observer");
        }

        // Observer-side critical-state hook. Capture "was not already critical"
        // pre-call, fire once post-call. The owner is skipped.
        [HarmonyPatch(typeof(PlayerControllerB), "MakeCriticallyInjuredClientRpc")]
        [HarmonyPrefix]
        private static void MakeCriticallyInjuredClientRpcPrefix(PlayerControllerB __instance, out bool __state)
        {
            // The flag is true only for a non-owner that is not yet critical and passes
            // BloodFXRpcStage.IsExecuting, so a repeat RPC on a player who is already critical
            // never fires the postfix.
            __state = __instance != null && !__instance.IsOwner && !__instance.criticallyInjured
                      && BloodFXRpcStage.IsExecuting(__instance);
        }

        [HarmonyPatch(typeof(PlayerControllerB), "MakeCriticallyInjuredClientRpc")]
        [HarmonyPostfix]
        private static void MakeCriticallyInjuredClientRpcPostfix(PlayerControllerB __instance, bool __state)
        {
            // The RPC must also have actually left the player critical.
            if (!__state || __instance == null || !__instance.criticallyInjured) return;

            // Skip a critical state that is re-asserted after a heal.
            if (BloodFXDirector.IsHealReassert(__instance))
            {
                BloodFXBootstrap.Trace(
                    "observer-critical SKIPPED (re-assert after heal) player='" + BloodFXDecalSurfaces.SafeName(__instance) + "'.");
                return;
            }

            // No damage amount is read from this RPC, so the fixed CriticalHitObserverDamage of 20
            // is reported.
            BloodFXDirector.OnPlayerDamaged(__instance, CriticalHitObserverDamage, Vector3.zero, "observer-critical");
        }

        // Heal-edge latch for the observer.
        [HarmonyPatch(typeof(PlayerControllerB), "HealClientRpc")]
        [HarmonyPrefix]
        private static void HealClientRpcPrefix(PlayerControllerB __instance, out bool __state)
        {
            // Gated the same way as the critical hook, minus the critical check; the postfix
            // latches the heal so that IsHealReassert can later reject the matching critical
            // re-assert.
            __state = __instance != null && !__instance.IsOwner
                      && BloodFXRpcStage.IsExecuting(__instance);
        }

        [HarmonyPatch(typeof(PlayerControllerB), "HealClientRpc")]
        [HarmonyPostfix]
        private static void HealClientRpcPostfix(PlayerControllerB __instance, bool __state)
        {
            if (!__state) return;
            BloodFXDirector.MarkHealed(__instance);
        }

        [HarmonyPatch(typeof(PlayerControllerB), "DamagePlayerFromOtherClientClientRpc")]
        [HarmonyPrefix]
        private static void DamageFromOtherClientPrefix(PlayerControllerB __instance, Vector3 hitDirection, out bool __state)
        {
            // Only an executing DamagePlayerFromOtherClient RPC takes the
            // cosmetic path.
            __state = __instance != null && BloodFXRpcStage.IsExecuting(__instance);
            // The hit direction is stashed before the original method body runs, and only for
            // gated calls.
            if (__state) BloodFXDirector.StashHitDirection(__instance, hitDirection);
        }

        [HarmonyPatch(typeof(PlayerControllerB), "DamagePlayerFromOtherClientClientRpc")]
        [HarmonyPostfix]
        private static void DamageFromOtherClientPostfix(PlayerControllerB __instance, int damageAmount, Vector3 hitDirection, bool __state)
        {
            // If AllowPlayerDeath returns false, no cosmetic hit is produced even for a gated RPC.
            if (!__state || __instance == null || !__instance.AllowPlayerDeath()) return;
            BloodFXDirector.OnPlayerHitCosmetic(__instance, damageAmount, hitDirection, "fromOtherClient");
        }

        [HarmonyPatch(typeof(PlayerControllerB), "KillPlayerClientRpc")]
        [HarmonyPrefix]
        private static void KillPlayerClientRpcPrefix(PlayerControllerB __instance, out bool __state)
        {
            // Same execution gate as the other RPC hooks; the postfix needs no instance because it
            // looks the victim up by playerId.
            __state = __instance != null && BloodFXRpcStage.IsExecuting(__instance);
        }

        [HarmonyPatch(typeof(PlayerControllerB), "KillPlayerClientRpc")]
        [HarmonyPostfix]
        private static void KillPlayerClientRpcPostfix(int playerId, bool spawnBody, Vector3 bodyVelocity, bool __state)
        {
            if (!__state) return;

            StartOfRound start = StartOfRound.Instance;
            if (start == null || start.allPlayerScripts == null) return;
            // An out-of-range playerId drops the event entirely, before the suit is recorded or
            // the director is called.
            if (playerId < 0 || playerId >= start.allPlayerScripts.Length) return;
            PlayerControllerB victim = start.allPlayerScripts[playerId];
            // Record the suit the player died in.
            if (victim != null)
                BloodFXExternalAvatarBridge.RecordRecentDeath(playerId, victim.currentSuitID);

            // Begin/End brackets time the director call and attribute it to the DeathBurst stage.
            long t = BloodFXGibFrameCost.Begin();
            BloodFXDirector.OnPlayerKilled(victim, bodyVelocity, spawnBody);
            BloodFXGibFrameCost.End(BloodFXGibFrameCost.Stage.DeathBurst, t);
        }

        [HarmonyPatch(typeof(PlayerControllerB), "SpawnDeadBody")]
        [HarmonyPostfix]
        private static void SpawnDeadBodyPostfix(PlayerControllerB __instance, int playerId)
        {
            // Acts only when this player's id matches playerId and its deadBody carries the same
            // id; the suit is recorded here as well as in the kill postfix.
            if (__instance == null || (int)__instance.playerClientId != playerId) return;
            DeadBodyInfo body = __instance.deadBody;
            if (body == null || body.playerObjectId != playerId) return;
            BloodFXExternalAvatarBridge.RecordRecentDeath(playerId, __instance.currentSuitID);

            long t = BloodFXGibFrameCost.Begin();
            BloodFXDirector.OnCorpseSpawned(__instance, body);
            BloodFXGibFrameCost.End(BloodFXGibFrameCost.Stage.Corpse, t);
        }

        [HarmonyPatch(typeof(DeadBodyInfo), "Start")]
        [HarmonyPostfix]
        private static void DeadBodyInfoStartPostfix(DeadBodyInfo __instance)
        {
            // A missing Enabled setting counts as disabled.
            if (__instance == null || !(BloodFXBootstrap.Enabled?.Value ?? false)) return;
            long t = BloodFXGibFrameCost.Begin();
            // Prefers the body's own playerScript and falls back to resolving the player by
            // playerObjectId, which may yield null.
            PlayerControllerB dead = __instance.playerScript != null
                ? __instance.playerScript
                : BloodFXExternalAvatarBridge.ResolvePlayerById(__instance.playerObjectId);
            if (BloodFXExternalAvatarBridge.HasActiveExternalBody(dead))
            {
                // A replacement avatar is active: the corpse is handed to the
                // partial-body logic instead of being dressed here.
                BloodFXGibPartialBody.OnCorpseStarted(__instance);
                // End is called on every exit after Begin, so each timing sample is closed.
                BloodFXGibFrameCost.End(BloodFXGibFrameCost.Stage.Corpse, t);
                return;
            }
            // Dressing needs the body flagged to take the suit material and a resolved player; if
            // ResolveSuit returns null, the corpse is left unchanged.
            if (__instance.setMaterialToPlayerSuit && dead != null)
            {
                Material mat = BloodFXGibPieces.ResolveSuit(dead.currentSuitID);
                if (mat != null) DressCorpseSuit(__instance, mat);
            }
            // Corpses are set up to receive decals only when BodyWoundCap is positive.
            if (BloodFXDecalRegistry.BodyWoundCap > 0)
                BloodFXDecalSurfaces.EnsureCorpseReceivesDecals(__instance);
            BloodFXGibFrameCost.End(BloodFXGibFrameCost.Stage.Corpse, t);
        }

        [HarmonyPatch(typeof(UnlockableSuit), "SwitchSuitForPlayer")]
        [HarmonyPostfix]
        private static void SwitchSuitForPlayerPostfix(PlayerControllerB player)
        {
            if (player == null || !(BloodFXBootstrap.Enabled?.Value ?? false)) return;
            if (BloodFXExternalAvatarBridge.HasActiveExternalBody(player))
            {
                // With an external body active, this player's body projectors are switched off,
                // keyed by instance ID, instead of preparing the player to receive decals.
                BloodFXDecalRegistry.SetBodyProjectors(player.GetInstanceID(), false, player.transform);
                return;
            }
            if (BloodFXDecalRegistry.BodyWoundCap > 0)
                BloodFXDecalSurfaces.EnsurePlayerReceivesDecals(player);
        }

        /// <summary>
        /// Replaces material slot 0 on every skinned renderer under the body, inactive ones
        /// included, then handles the detached head separately.
        /// </summary>
        private static void DressCorpseSuit(DeadBodyInfo body, Material suitMat)
        {
            // The suit goes into material slot 0; renderers of a detached head
            // also get the head rendering-layer mask.
            body.GetComponentsInChildren(true, CorpseSmrScratch);
            for (int i = 0; i < CorpseSmrScratch.Count; i++)
                DressRendererSlotZero(CorpseSmrScratch[i], suitMat);
            CorpseSmrScratch.Clear();

            if (!body.detachedHead || body.detachedHeadObject == null) return;
            // Base mask 513, plus bit (playerObjectId + 12), since + binds tighter than <<. Ids
            // 0–19 are covered: id 3 gives 513 | 32768 = 33281, and any other id gives 513 alone.
            uint headMask = (uint)(body.playerObjectId >= 0 && body.playerObjectId < 20
                ? 513 | (1 << body.playerObjectId + 12)
                : 513);
            body.detachedHeadObject.GetComponentsInChildren(true, CorpseSmrScratch);
            for (int i = 0; i < CorpseSmrScratch.Count; i++)
            {
                SkinnedMeshRenderer smr = CorpseSmrScratch[i];
                if (smr == null) continue;
                DressRendererSlotZero(smr, suitMat);
                smr.renderingLayerMask = headMask;
            }
            CorpseSmrScratch.Clear();

            body.detachedHeadObject.GetComponentsInChildren(true, CorpseMeshScratch);
            for (int i = 0; i < CorpseMeshScratch.Count; i++)
            {
                MeshRenderer mr = CorpseMeshScratch[i];
                // Renderers carrying ScanNodeProperties are skipped, as are those with no
                // materials or a null slot 0.
                if (mr == null || mr.GetComponent<ScanNodeProperties>() != null) continue;
                mr.GetSharedMaterials(CorpseMatScratch);
                if (CorpseMatScratch.Count <= 0 || CorpseMatScratch[0] == null)
                {
                    CorpseMatScratch.Clear();
                    continue;
                }

                Material matZero = CorpseMatScratch[0];
                string matName = matZero.name ?? string.Empty;
                // Materials whose name starts with "Blood", in any case, are left untouched.
                if (matName.StartsWith("Blood", System.StringComparison.OrdinalIgnoreCase))
                {
                    CorpseMatScratch.Clear();
                    continue;
                }

                // A renderer counts as a player part if it sits on the head root itself, already
                // uses the suit, or its slot-0 name starts with "Material.001" or
                // "DefaultPlayerSuit", matched case-sensitively.
                bool isPlayer = mr.transform == body.detachedHeadObject
                    || matZero == suitMat
                    || matName.StartsWith("Material.001", System.StringComparison.Ordinal)
                    || matName.StartsWith("DefaultPlayerSuit", System.StringComparison.Ordinal);
                if (isPlayer)
                {
                    // The material array is rewritten only when slot 0 differs, but player parts
                    // always get the head mask.
                    if (matZero != suitMat)
                    {
                        Material[] patched = CorpseMatScratch.ToArray();
                        patched[0] = suitMat;
                        mr.sharedMaterials = patched;
                    }
                    mr.renderingLayerMask = headMask;
                }
                CorpseMatScratch.Clear();
            }
            CorpseMeshScratch.Clear();
        }

        private static void DressRendererSlotZero(Renderer renderer, Material suitMat)
        {
            if (renderer == null) return;
            renderer.GetSharedMaterials(CorpseMatScratch);
            // A copy is made and assigned only when slot 0 needs changing; renderers with no
            // materials are left as they are.
            if (CorpseMatScratch.Count > 0 && CorpseMatScratch[0] != suitMat)
            {
                Material[] replaced = CorpseMatScratch.ToArray();
                replaced[0] = suitMat;
                renderer.sharedMaterials = replaced;
            }
            CorpseMatScratch.Clear();
        }

        [HarmonyPatch(typeof(PlayerControllerB), "DropBlood")]
        [HarmonyPrefix]
        private static void DropBloodPrefix(ref bool leaveBlood)
        {
            if (!(BloodFXBootstrap.Enabled?.Value ?? false)) return;
            // Enabled defaults to off and SuppressVanillaBlood to on when the settings are
            // missing; only when both end up true is leaveBlood forced to false.
            if (!(BloodFXBootstrap.SuppressVanillaBlood?.Value ?? true)) return;
            leaveBlood = false;
        }

        // Clear this player's body decals when the game resets body blood.
        [HarmonyPatch(typeof(PlayerControllerB), "ResetPlayerBloodObjects")]
        [HarmonyPostfix]
        private static void ResetPlayerBloodObjectsPostfix(PlayerControllerB __instance, bool resetBodyBlood)
        {
            if (__instance == null || !resetBodyBlood) return;
            // Both clears are keyed by the player's instance ID, the same key SetBodyProjectors
            // uses.
            BloodFXDecalRegistry.ClearBody(__instance.GetInstanceID());
            BloodFXDecalRegistry.ClearSupplementalBodyChannels(__instance.GetInstanceID());
        }
    }
}
