/*
 * Installs one shared postfix on each round-clear method listed in BloodFXRoundClearHooks, so that
 * gore state is wiped whenever one of them runs. Install finds each hook's type by name in the
 * assembly that holds StartOfRound. A hook that is missing or fails to patch is logged as a
 * warning and skipped, and the rest are still installed. When a hook runs, the postfix finds its
 * entry through Harmony's __originalMethod and releases corpse materials only for entries flagged
 * to do so. It then clears decals and pools, resets the director's transient state, raises the
 * network round-cleared event, and logs what was removed.
 */
namespace TelviVia.Experience.BloodFX;

using System;
using System.Reflection;
using HarmonyLib;

// Round cleanup hooks, resolved by reflection.
internal static class BloodFXRoundLifecyclePatches
{
    private const string LogPrefix = "[TelviVia.BloodFX] ";

    internal static void Install(Harmony harmony)
    {
        // Each hook is optional: a missing or failing one is logged and skipped.
        var postfix = new HarmonyMethod(AccessTools.Method(
            typeof(BloodFXRoundLifecyclePatches), nameof(ClearRoundPostfix)));
        foreach (var hook in BloodFXRoundClearHooks.All)
        {
            string hookName = hook.TypeName + "." + hook.MethodName;
            try
            {
                // Passing false to GetType makes a missing type return null instead of throwing,
                // which sends it down the not-found warning path.
                Type owner = typeof(StartOfRound).Assembly
                    .GetType(hook.TypeName, false);
                MethodInfo method = owner == null
                    ? null
                    : AccessTools.Method(owner, hook.MethodName);
                if (method == null)
                {
                    BloodFXBootstrap.Log?.LogWarning(LogPrefix
                        + "Round clear hook " + hookName + " was not found; "
                        + "gore is not cleared there.");
                    continue;
                }
                harmony.Patch(method, postfix: postfix);
            }
            catch (Exception exception)
            {
                BloodFXBootstrap.Log?.LogWarning(LogPrefix
                    + "Round clear hook " + hookName + " could not be patched ("
                    + exception.GetType().Name + ": " + exception.Message
                    + "); gore is not cleared there.");
            }
        }
    }

    private static void ClearRoundPostfix(MethodBase __originalMethod)
    {
        string declaringType = __originalMethod?.DeclaringType?.Name;
        string methodName = __originalMethod?.Name;
        // The lookup uses the declaring type's short Name. An unmatched hook gives -1, which skips
        // the material release, but the round clear below still runs.
        int hookIndex = BloodFXRoundClearHooks.IndexOf(declaringType, methodName);
        if (hookIndex >= 0
            && BloodFXRoundClearHooks.All[hookIndex].ReleasesCorpseMaterials)
        {
            BloodFXDecalSurfaces.ReleaseCorpseMaterials();
        }
        ClearRound(declaringType + "." + methodName);
    }

    private static void ClearRound(string hook)
    {
        // The counts are read before ClearAll, so the log shows how much existed before the clear.
        int gibsPending = BloodFXGibPieces.LiveCount;
        int worldDecals = BloodFXDecalRegistry.WorldCount;
        int pools = BloodFXDecalRegistry.PoolCount;
        BloodFXDecalRegistry.ClearAll();
        BloodFXDirector.ResetTransientState();
        BloodFXNet.RaiseRoundCleared();
        BloodFXBootstrap.Log?.LogInfo(LogPrefix
            + $"Round clear ({hook}): returned {gibsPending} live gib piece(s), "
            + $"cleared {worldDecals} world decal(s) and {pools} pool(s).");
    }
}
