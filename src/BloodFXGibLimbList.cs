using System;
using System.Collections.Generic;

namespace TelviVia.Experience.BloodFX
{
    /// <summary>
    /// The <c>GibLimbList</c> grammar: a comma-separated set of <c>head|arm|leg</c>. Empty, blank
    /// and <c>none</c> are all the empty set, so clearing the config turns sprung limbs off.
    /// </summary>
    internal static class BloodFXGibLimbList
    {
        // head, arm and leg. There is no left/right split in the grammar.
        private static readonly string[] Names = new string[] { "head", "arm", "leg" };
        private static readonly BloodFXGibLimbs[] Limbs = new BloodFXGibLimbs[]
        {
            BloodFXGibLimbs.Head, BloodFXGibLimbs.Arm, BloodFXGibLimbs.Leg,
        };

        /// <summary>
        /// Unknown names are dropped and added to <paramref name="ignored"/>, each once, so the
        /// caller can log the ones this accumulates over the session.
        /// </summary>
        internal static BloodFXGibLimbs Parse(string list, List<string> ignored)
        {
            // Null, empty, whitespace and any list of only commas give None.
            if (string.IsNullOrWhiteSpace(list))
            {
                return BloodFXGibLimbs.None;
            }

            BloodFXGibLimbs result = BloodFXGibLimbs.None;
            foreach (string part in list.Split(','))
            {
                string token = part.Trim();
                if (token.Length == 0)
                {
                    continue;
                }

                int index = IndexOf(token);
                if (index >= 0)
                {
                    result |= Limbs[index];
                }
                else if (ignored != null && !ContainsIgnoreCase(ignored, token))
                {
                    // Tokens are stored trimmed, with their case as written. The first spelling
                    // seen is kept.
                    ignored.Add(token);
                }
            }

            return result;
        }

        /// <summary>The canonical form, comma-joined and in head, arm, leg order, or "none".</summary>
        internal static string Describe(BloodFXGibLimbs limbs)
        {
            List<string> present = new List<string>(Names.Length);
            for (int index = 0; index < Limbs.Length; index++)
            {
                if ((limbs & Limbs[index]) != 0)
                {
                    present.Add(Names[index]);
                }
            }

            // "none" here round-trips through Parse, because that token is not a known name and so
            // gives None. It does add "none" to the ignored list.
            return present.Count > 0 ? string.Join(",", present) : "none";
        }

        private static int IndexOf(string name)
        {
            for (int index = 0; index < Names.Length; index++)
            {
                // Matching ignores case, so "HEAD, Arm" parses the same as "head,arm".
                if (string.Equals(Names[index], name, StringComparison.OrdinalIgnoreCase))
                {
                    return index;
                }
            }

            return -1;
        }

        private static bool ContainsIgnoreCase(List<string> names, string name)
        {
            for (int index = 0; index < names.Count; index++)
            {
                if (string.Equals(names[index], name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
