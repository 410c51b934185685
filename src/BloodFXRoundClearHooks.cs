using System;

namespace TelviVia.Experience.BloodFX
{
    /// <summary>
    /// One vanilla method after which round-scoped state is cleared. ReleasesCorpseMaterials marks the
    /// hooks that also release the materials held by corpses.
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
        /// <summary>
        /// The reviewed list of round clear hooks; Disconnect covers leaving a game.
        /// </summary>
        internal static readonly BloodFXRoundClearHook[] All =
        {
            new BloodFXRoundClearHook("StartOfRound", "ShipHasLeft", false),
            new BloodFXRoundClearHook("StartOfRound", "ReviveDeadPlayers", true),
            new BloodFXRoundClearHook("GameNetworkManager", "Disconnect", false),
        };

        /// <summary>
        /// Both names are matched ordinally, so case must agree exactly. Returns the first matching
        /// position in All, or -1 when none matches. An index held elsewhere stays meaningful only
        /// while the order of All is kept.
        /// </summary>
        internal static int IndexOf(string typeName, string methodName)
        {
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
    }
}
