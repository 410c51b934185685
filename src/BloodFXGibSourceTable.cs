using System;

namespace TelviVia.Experience.BloodFX;

// Index order is fixed; the seven source slots also have a separate eight-slot v2 mapping.
internal static class BloodFXGibSourceTable
{
    internal const int Count = 7;

    internal const int JesterIndex = 0;
    internal const int GhostGirlIndex = 1;
    internal const int EyelessDogIndex = 2;
    internal const int ForestGiantIndex = 3;
    internal const int CadaverBloomIndex = 4;
    internal const int CreatureModIndex = 5;
    internal const int EarthLeviathanIndex = 6;

    // Source keys, matched case-insensitively by TryFind.
    private static readonly string[] Keys = new[]
    {
        "Jester",
        "GhostGirl",
        "EyelessDog",
        "ForestGiant",
        "CadaverBloom",
        "CreatureMod",
        "EarthLeviathan",
    };

    // Readable source names, as used in the patch warnings.
    private static readonly string[] ConfigNames = new[]
    {
        "Jester",
        "Ghost Girl",
        "Eyeless Dog",
        "Forest Giant",
        "Cadaver Bloom",
        "Creature Mod",
        "Earth Leviathan",
    };

    // Default gib kind per source.
    private static readonly BloodFXGibKind[] DefaultKinds = new[]
    {
        BloodFXGibKind.Full,
        BloodFXGibKind.Full,
        BloodFXGibKind.Tear,
        BloodFXGibKind.Spill,
        BloodFXGibKind.Spill,
        BloodFXGibKind.Full,
        BloodFXGibKind.Spill,
    };

    /// <summary>
    /// The same order as Keys; BuildAllowedMasks adds None to each slot's entry.
    /// </summary>
    private static readonly BloodFXGibKind[][] AllowedKinds = new[]
    {
        new[] { BloodFXGibKind.Full },
        new[] { BloodFXGibKind.Full },
        new[] { BloodFXGibKind.Tear },
        new[] { BloodFXGibKind.Spill },
        new[] { BloodFXGibKind.Spill },
        new[] { BloodFXGibKind.Full },
        new[] { BloodFXGibKind.Spill },
    };

    // The eight-slot v2 mapping; -1 marks the two slots that have no v1 source.
    private static readonly int[] V2SlotIndices = new[]
    {
        -1,
        0,
        1,
        -1,
        2,
        3,
        4,
        5,
    };

    /// <summary>
    /// Used only for slots whose V2SlotIndices entry is -1; a slot that maps to a v1 source uses
    /// that source's AllowedMask.
    /// </summary>
    private static readonly byte[] V2RetiredAllowedMasks = new[]
    {
        (byte)(BloodFXGibKinds.Bit(BloodFXGibKind.None) | BloodFXGibKinds.Bit(BloodFXGibKind.Full)),
        (byte)0,
        (byte)0,
        (byte)(BloodFXGibKinds.Bit(BloodFXGibKind.None)
            | BloodFXGibKinds.Bit(BloodFXGibKind.Full)
            | BloodFXGibKinds.Bit(BloodFXGibKind.Split)),
        (byte)0,
        (byte)0,
        (byte)0,
        (byte)0,
    };

    // Per-slot union of the allowed kinds; None is always allowed.
    private static readonly byte[] AllowedMasks = BuildAllowedMasks();

    /// <summary>
    /// The limit counts chars, so it equals a byte count only because IsValidKey allows ASCII
    /// alone.
    /// </summary>
    internal const int MaxKeyBytes = 32;
    internal const int V2SlotCount = 8;

    /// <summary>
    /// Throws IndexOutOfRangeException for an index outside 0..6, as do the other table getters.
    /// </summary>
    internal static string Key(int index)
    {
        return Keys[index];
    }

    internal static string ConfigName(int index)
    {
        return ConfigNames[index];
    }

    internal static byte AllowedMask(int index)
    {
        return AllowedMasks[index];
    }

    internal static BloodFXGibKind DefaultKind(int index)
    {
        return DefaultKinds[index];
    }

    internal static bool Allows(int index, BloodFXGibKind kind)
    {
        return (AllowedMask(index) & BloodFXGibKinds.Bit(kind)) != 0;
    }

    // Maps a v2 slot to its v1 source index, or -1 for a slot without one.
    internal static int V2SlotIndex(int slot)
    {
        return V2SlotIndices[slot];
    }

    /// <summary>
    /// slot must be 0..7; it is not range-checked here.
    /// </summary>
    internal static bool V2SlotAllows(int slot, BloodFXGibKind kind)
    {
        int owner = V2SlotIndices[slot];
        if (owner < 0)
        {
            return (V2RetiredAllowedMasks[slot] & BloodFXGibKinds.Bit(kind)) != 0;
        }
        return Allows(owner, kind);
    }

    // Unknown keys fall back to the CreatureMod rule.
    internal static int RuleIndexFor(string sourceKey)
    {
        if (!TryFind(sourceKey, out int index))
        {
            return CreatureModIndex;
        }
        return index;
    }

    // Case-insensitive lookup of a source key.
    internal static bool TryFind(string key, out int index)
    {
        if (key != null)
        {
            for (int slot = 0; slot < Count; slot++)
            {
                if (string.Equals(Keys[slot], key, StringComparison.OrdinalIgnoreCase))
                {
                    index = slot;
                    return true;
                }
            }
        }
        index = -1;
        return false;
    }

    // A valid key is 1-32 characters from [A-Za-z0-9._-].
    internal static bool IsValidKey(string key)
    {
        if (key == null || key.Length == 0 || key.Length > MaxKeyBytes)
        {
            return false;
        }
        for (int i = 0; i < key.Length; i++)
        {
            char c = key[i];
            bool valid = (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')
                || c == '.' || c == '_' || c == '-';
            if (!valid)
            {
                return false;
            }
        }
        return true;
    }

    // Known keys take their table spelling; "SpikeTrap" and "Barber" fold onto CreatureMod.
    internal static string Canonical(string key)
    {
        if (TryFind(key, out int index))
        {
            return Keys[index];
        }
        if (string.Equals(key, "SpikeTrap", StringComparison.OrdinalIgnoreCase)
                || string.Equals(key, "Barber", StringComparison.OrdinalIgnoreCase))
        {
            return Keys[CreatureModIndex];
        }
        return key;
    }

    private static byte[] BuildAllowedMasks()
    {
        byte[] masks = new byte[Count];
        for (int slot = 0; slot < Count; slot++)
        {
            byte mask = BloodFXGibKinds.Bit(BloodFXGibKind.None);
            BloodFXGibKind[] kinds = AllowedKinds[slot];
            for (int i = 0; i < kinds.Length; i++)
            {
                mask |= BloodFXGibKinds.Bit(kinds[i]);
            }
            masks[slot] = mask;
        }
        return masks;
    }
}
