/*
 * Patches every entry of BloodFXRoundClearHooks.All with one shared postfix, so that returning
 * from any hooked method wipes all gore and decals. Install looks up each hook's type in the
 * assembly that defines StartOfRound; a missing or unpatchable hook is logged and skipped while
 * the rest are still installed. At run time the postfix maps the patched method back to its table
 * entry to decide whether corpse materials are released, then clears local state and raises the
 * round-cleared event.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace TelviVia.Experience.BloodFX
{
    // Round reset of all gore and decals.
    internal static class BloodFXRoundLifecyclePatches
    {
        private const string LogPrefix = "[TelviVia.BloodFX] ";

        // Manual registration (rather than [HarmonyPatch] attributes): a hook
        // that doesn't exist or can't be patched simply logs a warning and is
        // skipped instead of throwing.
        internal static void Install(Harmony harmony)
        {
            HarmonyMethod clearPostfix = new HarmonyMethod(AccessTools.Method(
                typeof(BloodFXRoundLifecyclePatches), nameof(ClearRoundPostfix)));

            foreach (BloodFXRoundClearHook hook in BloodFXRoundClearHooks.All)
            {
                string hookName = hook.TypeName + "." + hook.MethodName;
                try
                {
                    // Passing false makes GetType return null instead of throwing, so an unknown
                    // TypeName ends up on the not-found warning.
                    Type type = typeof(StartOfRound).Assembly.GetType(hook.TypeName, false);
                    MethodInfo method = type != null ? AccessTools.Method(type, hook.MethodName) : null;
                    if (method == null)
                    {
                        BloodFXBootstrap.Log?.LogWarning(
                            LogPrefix + "Round clear hook " + hookName +
                            " was not found; gore is not cleared there.");
                        continue;
                    }
                    harmony.Patch(method, postfix: clearPostfix);
                }
                catch (Exception ex)
                {
                    BloodFXBootstrap.Log?.LogWarning(
                        LogPrefix + "Round clear hook " + hookName + " could not be patched (" +
                        ex.GetType().Name + ": " + ex.Message + "); gore is not cleared there.");
                }
            }
        }

        // Shared Harmony postfix for every successfully patched hook above.
        private static void ClearRoundPostfix(MethodBase __originalMethod)
        {
            // Matches on the declaring type's short Name and the method name; a result of -1 skips
            // the material release, but the round is still cleared.
            string typeName = __originalMethod?.DeclaringType?.Name;
            string methodName = __originalMethod?.Name;
            int hookIndex = BloodFXRoundClearHooks.IndexOf(typeName, methodName);
            if (hookIndex >= 0 && BloodFXRoundClearHooks.All[hookIndex].ReleasesCorpseMaterials)
                BloodFXDecalSurfaces.ReleaseCorpseMaterials();

            ClearRound(typeName + "." + methodName);
        }

        // Counts are taken first for the log, then everything visual is wiped.
        private static void ClearRound(string hook)
        {
            // Counts are read before ClearAll, so the log shows what was actually removed.
            int returnedPieces = BloodFXGibPieces.LiveCount;
            int returnedProjectors = BloodFXDecalRegistry.WorldCount;
            int returnedPoolKeys = BloodFXDecalRegistry.PoolCount;
            BloodFXDecalRegistry.ClearAll();
            BloodFXDirector.ResetTransientState();

            // The event is raised only after registry and director state are reset.
            BloodFXNet.RaiseRoundCleared();

            BloodFXBootstrap.Log?.LogInfo(LogPrefix + string.Format(
                "Round clear ({0}): returned {1} live gib piece(s), cleared {2} world decal(s) and {3} pool(s).",
                hook, returnedPieces, returnedProjectors, returnedPoolKeys));
        }

    }
}
