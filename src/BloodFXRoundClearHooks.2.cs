using System;

namespace TelviVia.Experience.BloodFX;

/// <summary>
/// One game-side trigger for clearing every Blood FX corpse between rounds:
/// the type and method that fire it, and whether it also releases the pooled
/// corpse materials.
/// </summary>
internal readonly struct BloodFXRoundClearHook
{
    internal readonly string TypeName;
    internal readonly string MethodName;
    internal readonly bool ReleasesCorpseMaterials;

    internal BloodFXRoundClearHook(string typeName, string methodName, bool releasesCorpseMaterials)
    {
        TypeName = typeName;
        MethodName = methodName;
        ReleasesCorpseMaterials = releasesCorpseMaterials;
    }
}

internal static class BloodFXRoundClearHooks
{
    /// <summary>Index of the hook registered under the given type/method name, or -1 when absent.</summary>
    internal static int IndexOf(string typeName, string methodName)
    {
        // Linear ordinal scan over a three-entry table; the first matching type and method pair
        // wins, so a duplicate row later in the table is never found.
        for (int index = 0; index < All.Length; index++)
        {
            if (string.Equals(All[index].TypeName, typeName, StringComparison.Ordinal)
                && string.Equals(All[index].MethodName, methodName, StringComparison.Ordinal))
            {
                return index;
            }
        }
        return -1;
    }

    /// <summary>
    /// Order is the hook index that IndexOf reports, so reordering rows changes the indices callers
    /// hold.
    /// </summary>
    internal static readonly BloodFXRoundClearHook[] All = new[]
    {
        // Fires when the lander departs.
        new BloodFXRoundClearHook("StartOfRound", "ShipHasLeft", false),

        // Revive/reset path: a revived player's body is gone, so the pooled
        // corpse materials are released as well.
        new BloodFXRoundClearHook("StartOfRound", "ReviveDeadPlayers", true),

        // Session teardown — after Disconnect the scene (corpses included)
        // is going away, so every tracked impact must not outlive it.
        new BloodFXRoundClearHook("GameNetworkManager", "Disconnect", false),
    };
}
