/*
 * Constants and small pure helpers behind the head's scan node: header text, choice of layer, when
 * to refresh, and which tags physics toggles skip.
 */
using System;
using System.Collections.Generic;

namespace TelviVia.Experience.BloodFX
{
    internal static class BloodFXHeadBodyScan
    {
        internal const string ChildName = "ScanNode";

        // Shown until the victim's name is known.
        internal const string UnnamedHeader = "Head";

        internal const string SubText = "Body";

        internal const string LayerName = "ScanNode";
        internal const int LayerFallback = 22;

        /// <summary>
        /// Only layer 22 is in the mask.
        /// </summary>
        internal const int HudScanMask = 1 << LayerFallback;

        internal const string ChildTag = "Untagged";

        internal const int NodeType = 1;
        internal const int MinRange = 2;
        internal const int MaxRange = 10;
        internal const bool RequiresLineOfSight = true;
        internal const int CreatureScanId = -1;

        internal const float NodeScale = 0.563f;

        internal static string Header(string username)
        {
            // Null or whitespace gives "Head"; " Ann " gives "Head of Ann".
            return string.IsNullOrWhiteSpace(username) ? UnnamedHeader : UnnamedHeader + " of " + username.Trim();
        }

        internal static string NameAt<TPlayer>(int slot, IReadOnlyList<TPlayer> players, Func<TPlayer, string> nameOf)
            where TPlayer : class
        {
            // A null list, an out-of-range slot or a null entry returns null, which Header turns
            // into the unnamed text.
            if (players != null && slot >= 0 && slot < players.Count)
            {
                TPlayer player = players[slot];
                if (player != null)
                {
                    return nameOf(player);
                }
            }
            return null;
        }

        internal static bool NeedsRefresh(string appliedName, string currentName)
        {
            // Two nulls or the same string need no refresh; null against a name, or any ordinal
            // difference, does.
            return !ReferenceEquals(appliedName, currentName)
                && !string.Equals(appliedName, currentName, StringComparison.Ordinal);
        }

        internal static int ResolveLayer(int namedLayer)
        {
            // Anything outside 0..31, including Unity's -1 for an unknown name, becomes 22.
            return namedLayer < 0 || namedLayer >= 32 ? LayerFallback : namedLayer;
        }

        internal static bool HudScanHits(int layer)
        {
            return layer >= 0 && layer < 32 && ((HudScanMask & (1 << layer)) != 0);
        }

        internal static bool EnablePhysicsToggles(string tag)
        {
            // True unless the tag is one of the three skipped tags; a null tag is not in the list
            // and returns true.
            return Array.IndexOf(EnablePhysicsSkippedTags, tag) < 0;
        }

        private static readonly string[] EnablePhysicsSkippedTags = { "InteractTrigger", "DoNotSet", "Enemy" };
    }
}
