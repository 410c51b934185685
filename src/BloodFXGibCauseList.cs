using System;
using System.Collections.Generic;
using System.Text;

namespace TelviVia.Experience.BloodFX
{
    /// <summary>
    /// The vanilla causes the exploding path may show as a body rupture, by name,
    /// and the vanilla causes it leaves out, each with its reason.
    /// </summary>
    internal static class BloodFXGibCauseList
    {
        /// <summary>The cause names a body may rupture for.</summary>
        internal static readonly string[] SupportedNames = new string[]
        {
            "Blast",
            "Bludgeoning",
            "Gravity",
            "Gunshots",
            "Crushing",
            "Drowning",
            "Electrocution",
            "Kicking",
            "Burning",
            "Inertia",
            "Snipping",
            "Scratching"
        };

        /// <summary>Vanilla causes that are left out; the reason for each sits at the same index.</summary>
        private static readonly string[] RejectedNames = new string[]
        {
            "Unknown",
            "Strangulation",
            "Suffocation",
            "Mauling",
            "Stabbing",
            "Abandoned",
            "Fan"
        };

        /// <summary>
        /// The reason at each index must stay aligned with the name at the same index in
        /// RejectedNames; adding or removing a name without its reason shifts every later reason or
        /// runs past the end.
        /// </summary>
        private static readonly string[] RejectionReasons = new string[]
        {
            "its killers (baboon hawk, blob, Company desk) wait for the body and take it",
            "the bracken waits for the body to carry it away",
            "a haunted mask builds its mimic from the body",
            "its killers wait for, carry or eat the body",
            "the butler reads the body without a null check",
            "vanilla never leaves a body for it",
            "no vanilla death uses it"
        };

        /// <summary>True when the name (trimmed, any case) is one of <see cref="SupportedNames"/>.</summary>
        internal static bool IsSupported(string name)
        {
            // Matching trims and ignores case, so " gunshots" and "GUNSHOTS" both count as
            // supported.
            return IndexOf(SupportedNames, name) >= 0;
        }

        /// <summary>Why a vanilla cause is left out, or null when there is no recorded reason.</summary>
        internal static string RejectionReason(string name)
        {
            int index = IndexOf(RejectedNames, name);
            if (index < 0)
                return null;

            // Safe only while RejectionReasons is at least as long as RejectedNames.
            return RejectionReasons[index];
        }

        /// <summary>The supported subset of the given causes, keyed case-insensitively.</summary>
        internal static Dictionary<string, int> SelectSupported(IEnumerable<KeyValuePair<string, int>> causes)
        {
            // The result keeps the case-insensitive comparer, so later lookups by any spelling of
            // a name still hit.
            Dictionary<string, int> supported = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (causes == null)
                return supported;

            foreach (KeyValuePair<string, int> cause in causes)
            {
                // A later key that differs only by case overwrites the earlier one's value.
                if (IsSupported(cause.Key))
                    supported[cause.Key] = cause.Value;
            }

            return supported;
        }

        /// <summary>
        /// What an ignored-cause warning should print for the given names, with the
        /// reason for each.
        /// </summary>
        internal static string ExplainIgnored(IReadOnlyList<string> ignored, IReadOnlyDictionary<string, int> causes)
        {
            // Null and empty both print nothing, so callers can pass an empty list without a
            // guard.
            if (ignored == null || ignored.Count == 0)
                return string.Empty;

            StringBuilder text = new StringBuilder();
            for (int index = 0; index < ignored.Count; index++)
            {
                string name = ignored[index];
                if (index > 0)
                    text.Append(", ");

                text.Append(name).Append(" (");
                // A recorded reason wins; only unrecorded names fall back to telling a real enum
                // name apart from a typo.
                string reason = RejectionReason(name);
                if (reason != null)
                    text.Append(reason);
                else if (IsCauseName(causes, name))
                    text.Append("not vetted for gib deaths");
                else
                    text.Append("not a cause of death");

                text.Append(')');
            }

            return text.ToString();
        }

        private static bool IsCauseName(IReadOnlyDictionary<string, int> causes, string name)
        {
            if (causes == null || name == null)
                return false;

            // Trimmed to match the way IndexOf compares, so a padded config name is judged the
            // same by both paths.
            string trimmed = name.Trim();
            foreach (KeyValuePair<string, int> cause in causes)
            {
                if (string.Equals(cause.Key, trimmed, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        private static int IndexOf(string[] names, string name)
        {
            if (name == null)
                return -1;

            string trimmed = name.Trim();
            for (int index = 0; index < names.Length; index++)
            {
                if (string.Equals(names[index], trimmed, StringComparison.OrdinalIgnoreCase))
                    return index;
            }

            return -1;
        }
    }

    /// <summary>
    /// The causes of death, as this build's CauseOfDeath values, that the
    /// exploding path may show as a body rupture.
    /// </summary>
    internal static class BloodFXGibCauses
    {
        /// <summary>
        /// Each cache is built on first read and kept for the process lifetime, since the enum
        /// cannot change at run time.
        /// </summary>
        private static IReadOnlyDictionary<string, int> _allByName;
        private static IReadOnlyDictionary<string, int> _byName;
        private static HashSet<CauseOfDeath> _supported;
        private static uint _supportedMask;
        /// <summary>
        /// A separate flag is needed because a mask of 0 (nothing supported) is a valid built
        /// result.
        /// </summary>
        private static bool _supportedMaskBuilt;

        /// <summary>The CauseOfDeath values this build will turn into gibs.</summary>
        internal static HashSet<CauseOfDeath> Supported
        {
            get
            {
                if (_supported == null)
                {
                    HashSet<CauseOfDeath> supported = new HashSet<CauseOfDeath>();
                    foreach (KeyValuePair<string, int> supportedByName in SupportedByName)
                        supported.Add((CauseOfDeath)supportedByName.Value);

                    _supported = supported;
                }

                return _supported;
            }
        }

        /// <summary>
        /// Every name in the enum this build was compiled against, and what it
        /// holds.
        /// </summary>
        internal static IReadOnlyDictionary<string, int> AllByName
        {
            get
            {
                if (_allByName == null)
                {
                    Dictionary<string, int> all = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    // Names and values come from the enum this build was compiled against, so a
                    // cause renamed or renumbered in the game shows up here without edits.
                    foreach (CauseOfDeath cause in Enum.GetValues(typeof(CauseOfDeath)))
                        all[cause.ToString()] = (int)cause;

                    _allByName = all;
                }

                return _allByName;
            }
        }

        /// <summary>
        /// Cause names to the numbers of the supported subset, built from
        /// <see cref="AllByName"/>.
        /// </summary>
        internal static IReadOnlyDictionary<string, int> SupportedByName
        {
            get
            {
                if (_byName == null)
                    _byName = BloodFXGibCauseList.SelectSupported(AllByName);

                return _byName;
            }
        }

        /// <summary>True when the death's cause is one the exploding path may rupture for.</summary>
        internal static bool IsSupported(int causeOfDeath)
        {
            return Supported.Contains((CauseOfDeath)causeOfDeath);
        }

        /// <summary>
        /// The supported causes as one bit per value, in CauseOfDeath's own
        /// numbering. Values outside 0-31 are never members.
        /// </summary>
        internal static uint SupportedCauseMask
        {
            get
            {
                if (!_supportedMaskBuilt)
                {
                    uint mask = 0;
                    foreach (KeyValuePair<string, int> entry in SupportedByName)
                    {
                        int value = entry.Value;
                        // A cause numbered 32 or higher cannot fit in the uint and is left out of
                        // the mask, though IsSupported still accepts it.
                        if (value >= 0 && value <= 31)
                            mask |= (uint)1 << value;
                    }

                    _supportedMask = mask;
                    _supportedMaskBuilt = true;
                }

                return _supportedMask;
            }
        }

        /// <summary>The supported causes as a comma-separated list of names.</summary>
        internal static string SupportedNames
        {
            get
            {
                List<string> names = new List<string>(Supported.Count);
                foreach (CauseOfDeath cause in Supported)
                    names.Add(cause.ToString());

                // Sorted by name so the log line is stable regardless of HashSet order.
                names.Sort(StringComparer.Ordinal);
                return string.Join(", ", names);
            }
        }

        /// <summary>
        /// What an ignored-cause warning should print for the given names, with the
        /// reason for each.
        /// </summary>
        internal static string ExplainIgnored(IReadOnlyList<string> ignored)
        {
            return BloodFXGibCauseList.ExplainIgnored(ignored, AllByName);
        }

        /// <summary>The causes named by a cause mask.</summary>
        /// <param name="mask">Gib-cause bits; 0 is "none".</param>
        internal static string Describe(uint mask)
        {
            if (mask == 0)
                return "none";

            List<string> names = new List<string>();
            for (int bit = 0; bit <= 31; bit++)
            {
                if (!BloodFXCauseMask.Contains(mask, bit))
                    continue;

                // A bit with no CauseOfDeath behind it is named by its number
                // rather than dropped.
                names.Add(
                    Enum.IsDefined(typeof(CauseOfDeath), bit)
                        ? ((CauseOfDeath)bit).ToString()
                        : bit.ToString());
            }

            return string.Join(", ", names);
        }
    }
}
