using System;
using System.Collections.Generic;

namespace TelviVia.Experience.BloodFX;

/// <summary>
/// Turns a list of cause-of-death names into the bit mask the gore watch compares against.
/// </summary>
internal static class BloodFXCauseMask
{
    /// <summary>The highest cause value the 32-bit mask can hold.</summary>
    internal const int MaxCauseValue = 31;

    /// <summary>
    /// Parses comma-separated cause names into a mask. Names are matched case-insensitively, so the
    /// supported lists stay the single place a name is defined. Blanks are skipped, and
    /// anything unrecognised is reported once through <paramref name="ignored"/> rather than
    /// enabling something the player did not ask for.
    /// </summary>
    internal static uint Parse(string list, IReadOnlyDictionary<string, int> supported, List<string> ignored)
    {
        // A null or blank list selects nothing, mask 0.
        if (string.IsNullOrWhiteSpace(list)) return 0;

        uint mask = 0;
        foreach (string raw in list.Split(','))
        {
            string name = raw.Trim();
            if (name.Length == 0) continue;

            // A known name whose value is outside 0 to 31 is reported as ignored, just like an
            // unknown name. For example, a cause value of 3 sets bit 8 (binary 1000).
            if (TryFind(supported, name, out int causeOfDeath) && causeOfDeath is >= 0 and <= MaxCauseValue)
                mask |= (uint)1 << causeOfDeath;
            else if (ignored != null && !ContainsIgnoreCase(ignored, name))
                ignored.Add(name);
        }

        return mask;
    }

    /// <summary>True when the raw cause of death is selected by the mask.</summary>
    internal static bool Contains(uint mask, int causeOfDeath)
        => causeOfDeath >= 0 && causeOfDeath <= MaxCauseValue
            && ((int)mask & (1 << causeOfDeath)) != 0;

    /// <summary>
    /// This is a linear scan in dictionary enumeration order. If two keys differ only by case, the
    /// first one met wins.
    /// </summary>
    private static bool TryFind(IReadOnlyDictionary<string, int> supported, string name, out int value)
    {
        value = 0;
        if (supported == null) return false;

        foreach (KeyValuePair<string, int> entry in supported)
        {
            if (!string.Equals(entry.Key, name, StringComparison.OrdinalIgnoreCase)) continue;
            value = entry.Value;
            return true;
        }
        return false;
    }

    private static bool ContainsIgnoreCase(List<string> names, string name)
    {
        for (int i = 0; i < names.Count; i++)
        {
            if (string.Equals(names[i], name, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }
}
