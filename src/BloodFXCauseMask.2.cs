/*
 * Turns a comma-separated list of cause names into a 32-bit mask, with one bit for each cause
 * value from 0 to 31, matching names against the supported table while ignoring case. Names that
 * are unknown or that map outside that range are added to the caller's ignored list, once each,
 * ignoring case. Contains then tests a cause value against the mask.
 */
using System;
using System.Collections.Generic;

namespace TelviVia.Experience.BloodFX;

/// <summary>
/// Parses a comma-separated list of cause-of-death names into a bit mask.
/// </summary>
internal static class BloodFXCauseMask
{
    /// <summary>
    /// This bound keeps the shift inside a uint, because C# masks a uint shift count to five bits,
    /// so 32 would wrap to bit 0.
    /// </summary>
    internal const int MaxCauseValue = 31;

    internal static uint Parse(
        string list,
        IReadOnlyDictionary<string, int> supported,
        List<string> ignored)
    {
        if (string.IsNullOrWhiteSpace(list))
            return 0u;

        uint mask = 0u;
        string[] tokens = list.Split(',');
        for (int i = 0; i < tokens.Length; i++)
        {
            string name = tokens[i].Trim();
            if (name.Length == 0)
                continue;

            if (TryFind(supported, name, out int value)
                && value >= 0
                && value <= MaxCauseValue)
            {
                // For example, values 0 and 3 give 0b1001, which is 9, and a repeated name sets
                // the same bit again.
                mask |= 1u << value;
            }
            else if (ignored != null && !ContainsIgnoreCase(ignored, name))
            {
                ignored.Add(name);
            }
        }
        return mask;
    }

    internal static bool Contains(uint mask, int causeOfDeath)
    {
        return causeOfDeath >= 0
            && causeOfDeath <= MaxCauseValue
            && (mask & (1u << causeOfDeath)) != 0u;
    }

    private static bool TryFind(
        IReadOnlyDictionary<string, int> supported,
        string name,
        out int value)
    {
        value = 0;
        if (supported == null)
            return false;
        // The scan ignores case whatever comparer the dictionary uses, and the first matching
        // entry wins.
        foreach (KeyValuePair<string, int> entry in supported)
        {
            if (string.Equals(entry.Key, name, StringComparison.OrdinalIgnoreCase))
            {
                value = entry.Value;
                return true;
            }
        }
        return false;
    }

    private static bool ContainsIgnoreCase(List<string> names, string name)
    {
        for (int i = 0; i < names.Count; i++)
        {
            if (string.Equals(names[i], name, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }
}
