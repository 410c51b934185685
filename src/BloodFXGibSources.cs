/*
 * Installs the gib kill-source hooks once and registers a BloodFXGibApiHost as BloodFXGibApi.Host.
 * It then applies Harmony patches to five enemy kill paths. Each prefix works out the victim and
 * calls TagVictim, which describes the victim and passes it to BloodFXGibApiGate.TagSource with
 * the source key, the current frame and the killer. The returned int is kept in Harmony's __state.
 * Each finalizer hands that value to BloodFXGibPending.ClearIf after the patched method ends or
 * throws. A source whose patch fails is only logged, and the rest are still patched.
 */
using System;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace TelviVia.Experience.BloodFX;

internal static class BloodFXGibSources
{
    private const string LogPrefix = "[TelviVia.BloodFX.Gib] ";
    private static bool _installed;

    internal static void Install(Harmony harmony)
    {
        // The flag is set before any patching, so a later call returns at once even if some
        // patches failed the first time.
        if (_installed)
        {
            return;
        }
        _installed = true;
        // The host is assigned whether or not any of the patches below succeed.
        BloodFXGibApi.Host = new BloodFXGibApiHost();
        TryPatch(harmony, typeof(JesterSource), BloodFXGibSourceTable.JesterIndex);
        TryPatch(harmony, typeof(GhostGirlSource), BloodFXGibSourceTable.GhostGirlIndex);
        TryPatch(harmony, typeof(EyelessDogSource), BloodFXGibSourceTable.EyelessDogIndex);
        // Forest Giant goes through its own path because its target method has to be found by
        // reflection before PatchAll can use it.
        TryPatchForestGiant(harmony);
        TryPatch(harmony, typeof(CadaverBloomSource), BloodFXGibSourceTable.CadaverBloomIndex);
    }

    // One victim validation shared by all five sources, so a new call site inherits the owner gate.
    internal static int TagVictim(int sourceIndex, PlayerControllerB victim, object killer)
    {
        if (victim == null)
        {
            // A null victim, for example from an out-of-range player id, yields 0, and the
            // finalizer passes that 0 to ClearIf.
            return 0;
        }
        // Non-local or unowned victims come back as the zero-valued description, and TagSource
        // receives that as is.
        BloodFXGibApiVictim view = BloodFXGibApiHost.DescribeVictim(victim);
        return BloodFXGibApiGate.TagSource(
            view, BloodFXGibSourceTable.Key(sourceIndex), Time.frameCount, killer);
    }

    private static void TryPatch(Harmony harmony, Type patch, int sourceIndex)
    {
        try
        {
            // PatchAll with a type applies the HarmonyPatch attributes declared on that nested
            // class.
            harmony.PatchAll(patch);
        }
        catch (Exception error)
        {
            WarnPatchFailed(sourceIndex, error);
        }
    }

    private static void TryPatchForestGiant(Harmony harmony)
    {
        int sourceIndex = BloodFXGibSourceTable.ForestGiantIndex;
        try
        {
            // TargetMethod returns the cached _moveNext, so resolution has to succeed before
            // PatchAll runs; on failure the source is skipped with a warning naming the missing
            // piece.
            if (!ForestGiantSource.TryResolve(out string missing))
            {
                // '[' plus LogPrefix.Substring(1) rebuilds the same text as LogPrefix.
                BloodFXBootstrap.Log?.LogWarning('[' + LogPrefix.Substring(1)
                    + "Gib source '" + BloodFXGibSourceTable.ConfigName(sourceIndex)
                    + "' is not patched: " + missing + " was not found in this game build. Its deaths follow "
                    + "'Gib Death Causes'.");
                return;
            }
            harmony.PatchAll(typeof(ForestGiantSource));
        }
        catch (Exception error)
        {
            WarnPatchFailed(sourceIndex, error);
        }
    }

    private static void WarnPatchFailed(int sourceIndex, Exception e)
    {
        BloodFXBootstrap.Log?.LogWarning('[' + LogPrefix.Substring(1) + "Gib source '"
            + BloodFXGibSourceTable.ConfigName(sourceIndex)
            + "' patch failed (" + e.GetType().Name + ": " + e.Message
            + "); its deaths follow 'Gib Death Causes'.");
    }

    private static PlayerControllerB PlayerAt(int playerId)
    {
        StartOfRound round = StartOfRound.Instance;
        // Returns null when there is no round, no script array, or an id outside it, for example
        // -1.
        if (round == null || round.allPlayerScripts == null
                || playerId < 0 || playerId >= round.allPlayerScripts.Length)
        {
            return null;
        }
        return round.allPlayerScripts[playerId];
    }

    // Jester kill: KillPlayerClientRpc names the victim by player id.
    [HarmonyPatch(typeof(JesterAI), nameof(JesterAI.KillPlayerClientRpc), new[] { typeof(int) })]
    private static class JesterSource
    {
        // The Jester prefix tags the player named by the RPC's id before the original kill code
        // runs.
        [HarmonyPrefix]
        private static void Prefix(JesterAI __instance, int playerId, out int __state)
        {
            __state = TagVictim(BloodFXGibSourceTable.JesterIndex, PlayerAt(playerId), __instance);
        }

        // A Harmony finalizer runs even when the original method throws, so the tag value is
        // always handed back to ClearIf.
        [HarmonyFinalizer]
        private static void Finalizer(int __state) => BloodFXGibPending.ClearIf(__state);
    }

    // Ghost Girl haunt hit: only a collision with the player being haunted, while haunting, is tagged.
    [HarmonyPatch(typeof(DressGirlAI), nameof(DressGirlAI.OnCollideWithPlayer), new[] { typeof(UnityEngine.Collider) })]
    private static class GhostGirlSource
    {
        [HarmonyPrefix]
        private static void Prefix(DressGirlAI __instance, Collider other, out int __state)
        {
            __state = 0;
            // Any behaviour state other than 1 leaves __state at 0, so nothing is tagged.
            if (__instance == null || __instance.currentBehaviourStateIndex != 1)
            {
                return;
            }
            PlayerControllerB target = __instance.hauntingPlayer;
            // The collider must belong to the live player being haunted; a hit on anyone else is
            // ignored.
            if (target == null || target.isPlayerDead || other == null
                    || other.GetComponent<PlayerControllerB>() != target)
            {
                return;
            }
            __state = TagVictim(BloodFXGibSourceTable.GhostGirlIndex, target, __instance);
        }

        [HarmonyFinalizer]
        private static void Finalizer(int __state) => BloodFXGibPending.ClearIf(__state);
    }

    // Eyeless Dog bite.
    [HarmonyPatch(typeof(MouthDogAI), nameof(MouthDogAI.KillPlayerClientRpc), new[] { typeof(int) })]
    private static class EyelessDogSource
    {
        [HarmonyPrefix]
        private static void Prefix(MouthDogAI __instance, int playerId, out int __state)
        {
            // The Eyeless Dog prefix works like the Jester one: the id is turned into a player
            // through PlayerAt.
            __state = TagVictim(BloodFXGibSourceTable.EyelessDogIndex, PlayerAt(playerId), __instance);
        }

        [HarmonyFinalizer]
        private static void Finalizer(int __state) => BloodFXGibPending.ClearIf(__state);
    }

    // Forest Giant eat: the tag is placed in MoveNext of the EatPlayerAnimation coroutine while the eaten player
    // is still in animation with that giant. No playerId crosses this path, so the giant is read from the coroutine.
    [HarmonyPatch]
    private static class ForestGiantSource
    {
        /// <summary>
        /// The three cached members are filled together by TryResolve; a non-null _moveNext marks a
        /// completed resolve.
        /// </summary>
        private static System.Reflection.MethodInfo _moveNext;
        private static AccessTools.FieldRef<object, PlayerControllerB> _playerBeingEaten;
        private static AccessTools.FieldRef<object, ForestGiantAI> _giant;

        internal static bool TryResolve(out string missing)
        {
            missing = null;
            // After one successful resolve, later calls return true without repeating the
            // reflection.
            if (_moveNext != null)
            {
                return true;
            }
            System.Reflection.MethodInfo enumeratorMethod = AccessTools.Method(typeof(ForestGiantAI), "EatPlayerAnimation");
            // Finds the MoveNext method of the iterator type behind EatPlayerAnimation, which is
            // the method that actually gets patched.
            System.Reflection.MethodInfo moveNext = enumeratorMethod != null ? AccessTools.EnumeratorMoveNext(enumeratorMethod) : null;
            if (moveNext == null || moveNext.DeclaringType == null)
            {
                missing = "ForestGiantAI.EatPlayerAnimation's coroutine";
                return false;
            }
            Type coroutine = moveNext.DeclaringType;
            if (AccessTools.Field(coroutine, "playerBeingEaten") == null)
            {
                missing = "the eat coroutine's playerBeingEaten field";
                return false;
            }
            // This field holds the ForestGiantAI instance that started the coroutine.
            if (AccessTools.Field(coroutine, "<>4__this") == null)
            {
                missing = "the eat coroutine's giant field";
                return false;
            }
            // FieldRefAccess delegates read the coroutine's fields from the untyped __instance
            // passed to the prefix.
            _playerBeingEaten = AccessTools.FieldRefAccess<PlayerControllerB>(coroutine, "playerBeingEaten");
            _giant = AccessTools.FieldRefAccess<ForestGiantAI>(coroutine, "<>4__this");
            // _moveNext is assigned last, so a resolve that fails partway is not cached as a
            // success.
            _moveNext = moveNext;
            return true;
        }

        [HarmonyTargetMethod]
        private static System.Reflection.MethodBase TargetMethod() => _moveNext;

        /// <summary>
        /// The prefix runs on every MoveNext step, and tags only while the victim is alive and
        /// still in animation with this giant; each step's finalizer clears that step's own value.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(object __instance, out int __state)
        {
            __state = 0;
            if (__instance == null)
            {
                return;
            }
            PlayerControllerB victim = _playerBeingEaten(__instance);
            if (victim == null || victim.isPlayerDead)
            {
                return;
            }
            ForestGiantAI giant = _giant(__instance);
            if (giant == null || victim.inAnimationWithEnemy != giant)
            {
                return;
            }
            __state = TagVictim(BloodFXGibSourceTable.ForestGiantIndex, victim, giant);
        }

        [HarmonyFinalizer]
        private static void Finalizer(int __state) => BloodFXGibPending.ClearIf(__state);
    }

    // Cadaver Bloom burst; only a burst that actually kills is recorded.
    [HarmonyPatch(typeof(CadaverBloomAI), "BurstForth", new[] { typeof(PlayerControllerB),
        typeof(bool), typeof(Vector3), typeof(Vector3) })]
    private static class CadaverBloomSource
    {
        [HarmonyPrefix]
        private static void Prefix(CadaverBloomAI __instance, PlayerControllerB player, bool kill, out int __state)
        {
            // A burst with kill false leaves __state at 0 and tags no one.
            __state = kill ? TagVictim(BloodFXGibSourceTable.CadaverBloomIndex, player, __instance) : 0;
        }

        [HarmonyFinalizer]
        private static void Finalizer(int __state) => BloodFXGibPending.ClearIf(__state);
    }
}
