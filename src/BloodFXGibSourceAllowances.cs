/*
 * Holds the server's per-source gib allowances: up to eight rows, each a source key, a mask of
 * allowed gib kinds and a chance. From and TryRead run every row through IsValidEntry, so any set
 * they produce has allowance-shaped keys, mask bits only in 1..5, chances up to 100 and no two
 * keys equal ignoring case. WithinLimbs derives a copy with the head-crush row disabled when
 * partialLimbs lacks Head. Write leaves out the head-crush and throw-impact rows unless the caller
 * opts in, and TryFind looks rows up by key ignoring case.
 */
using System;
using System.Globalization;
using System.Text;

namespace TelviVia.Experience.BloodFX
{
    /// <summary>One wire row of the gib source allowances snapshot.</summary>
    internal readonly struct BloodFXGibSourceAllowance
    {
        internal readonly string SourceKey;
        internal readonly byte KindMask;
        internal readonly byte Chance;

        internal BloodFXGibSourceAllowance(string sourceKey, byte kindMask, byte chance)
        {
            // A null key becomes empty, so comparisons and Describe never see null.
            SourceKey = sourceKey ?? string.Empty;
            KindMask = kindMask;
            Chance = chance;
        }

        internal bool Allows(BloodFXGibKind kind)
        {
            // A kind outside the defined set is refused even if its bit is set; with KindMask 0
            // nothing is allowed.
            return BloodFXGibKinds.IsDefined((byte)kind)
                && (KindMask & BloodFXGibKinds.Bit(kind)) != 0;
        }
    }

    /// <summary>Server-owned listed-death gib allowances for selected enemies and hazards.</summary>
    internal readonly struct BloodFXGibSourceAllowances
    {
        internal const int MaxCount = 8;
        internal const int MaxPayloadBytes = 289;

        internal const string StrangerChainsawKey = "Bundy.Chainsaw";
        internal const string HeadCrushKey = "Creature.HeadCrush";
        internal const string ThrowImpactKey = "Creature.ThrowImpact";
        /// <summary>
        /// Default masks for the three built-in rows, using the same one-bit-per-kind layout as
        /// DefinedKindMask.
        /// </summary>
        internal const byte VariantKindMask = (1 << 1) | (1 << 2) | (1 << 3);
        internal const byte HeadCrushKindMask = 1 << 2;
        internal const byte ThrowImpactKindMask = (1 << 1) | (1 << 2);
        /// <summary>Bits 1..5; bit 0 and the two unused high bits stay clear.</summary>
        private const byte DefinedKindMask = (1 << 1) | (1 << 2) | (1 << 3) | (1 << 4) | (1 << 5);

        /// <summary>
        /// The same limit is passed to WriteString and TryReadString, so any key that can be
        /// written can also be read back.
        /// </summary>
        private const int MaxKeyBytes = 32;

        /// <summary>
        /// Built through From, so an invalid default row would throw during type initialization and
        /// surface as a TypeInitializationException.
        /// </summary>
        internal static readonly BloodFXGibSourceAllowances Defaults = From(
            new BloodFXGibSourceAllowance(StrangerChainsawKey, VariantKindMask, 100),
            new BloodFXGibSourceAllowance(HeadCrushKey, HeadCrushKindMask, 100),
            new BloodFXGibSourceAllowance(ThrowImpactKey, ThrowImpactKindMask, 100));

        /// <summary>
        /// Null only in default(BloodFXGibSourceAllowances); Count then reports 0 and TryFind
        /// returns false.
        /// </summary>
        private readonly BloodFXGibSourceAllowance[] _entries;

        private BloodFXGibSourceAllowances(BloodFXGibSourceAllowance[] ownedEntries)
        {
            _entries = ownedEntries;
        }

        internal int Count => _entries?.Length ?? 0;

        internal static BloodFXGibSourceAllowances From(params BloodFXGibSourceAllowance[] entries)
        {
            // A null array or more than eight rows throws. Validation then runs on a clone, so the
            // caller's array cannot change the stored rows afterwards.
            if (entries == null || entries.Length > MaxCount)
            {
                throw new ArgumentException("Source allowances hold at most " + MaxCount + " entries.", nameof(entries));
            }

            var copy = (BloodFXGibSourceAllowance[])entries.Clone();
            for (int i = 0; i < copy.Length; i++)
            {
                // Checks the key, the mask bits, the chance and that no earlier row has the same
                // key ignoring case. The first bad row throws with its index.
                if (!IsValidEntry(copy, i))
                {
                    throw new ArgumentException(
                        "Source allowance " + i + " ('" + copy[i].SourceKey + "') is not valid.",
                        nameof(entries));
                }
            }

            return new BloodFXGibSourceAllowances(copy);
        }

        /// <summary>The one wire limb allowed to the fixed head row, or <c>None</c>.</summary>
        internal static BloodFXGibLimbs FixedLimb(string sourceKey)
        {
            // Only the head-crush key, in any letter case, maps to a limb.
            return string.Equals(sourceKey, HeadCrushKey, StringComparison.OrdinalIgnoreCase)
                ? BloodFXGibLimbs.Head
                : BloodFXGibLimbs.None;
        }

        internal static bool IsThrowImpactKey(string sourceKey)
        {
            return string.Equals(sourceKey, ThrowImpactKey, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>A copy with every fixed head row zeroed when its limb is not enabled.</summary>
        internal BloodFXGibSourceAllowances WithinLimbs(BloodFXGibLimbs partialLimbs)
        {
            // Copy-on-write: the array is cloned only at the first row that needs changing, and
            // this same value is returned when no row does.
            BloodFXGibSourceAllowance[] copy = null;
            for (int i = 0; i < Count; i++)
            {
                BloodFXGibLimbs limb = FixedLimb(_entries[i].SourceKey);
                // Rows without a fixed limb, and fixed rows whose limb is enabled, are kept as
                // they are. For example, when partialLimbs lacks Head, the head-crush row keeps
                // its chance but its mask becomes 0. Allows then refuses every kind for it and
                // Describe shows None.
                if (limb == BloodFXGibLimbs.None || (partialLimbs & limb) != 0)
                {
                    continue;
                }

                copy = copy ?? (BloodFXGibSourceAllowance[])_entries.Clone();
                copy[i] = new BloodFXGibSourceAllowance(_entries[i].SourceKey, 0, _entries[i].Chance);
            }

            return copy == null ? this : new BloodFXGibSourceAllowances(copy);
        }

        internal bool TryFind(string sourceKey, out BloodFXGibSourceAllowance allowance)
        {
            // Matching ignores case. A null or empty key, or a default instance, finds nothing.
            if (_entries != null && !string.IsNullOrEmpty(sourceKey))
            {
                for (int i = 0; i < _entries.Length; i++)
                {
                    if (string.Equals(_entries[i].SourceKey, sourceKey, StringComparison.OrdinalIgnoreCase))
                    {
                        allowance = _entries[i];
                        return true;
                    }
                }
            }

            allowance = default(BloodFXGibSourceAllowance);
            return false;
        }

        internal bool SameContentAs(in BloodFXGibSourceAllowances other)
        {
            // Unlike TryFind, this compares keys case-sensitively and in order, so the same rows
            // in a different order do not match. When both counts are zero the loop never touches
            // the null array of a default instance.
            if (Count != other.Count)
            {
                return false;
            }

            for (int i = 0; i < Count; i++)
            {
                BloodFXGibSourceAllowance entry = _entries[i];
                BloodFXGibSourceAllowance otherEntry = other._entries[i];
                if (!string.Equals(entry.SourceKey, otherEntry.SourceKey, StringComparison.Ordinal)
                    || entry.KindMask != otherEntry.KindMask
                    || entry.Chance != otherEntry.Chance)
                {
                    return false;
                }
            }

            return true;
        }

        internal void Write(BloodFXWireWriter writer, bool fixedLimbRows, bool throwImpactRows = false)
        {
            // Matching rows are counted first because the count byte comes before the rows, so
            // both passes must use the same IncludesRow test. With Defaults and both flags false,
            // only the chainsaw row is written and the count is 1.
            int rowCount = 0;
            for (int i = 0; i < Count; i++)
            {
                if (IncludesRow(_entries[i].SourceKey, fixedLimbRows, throwImpactRows))
                {
                    rowCount++;
                }
            }

            writer.WriteByte((byte)rowCount);
            for (int i = 0; i < Count; i++)
            {
                if (!IncludesRow(_entries[i].SourceKey, fixedLimbRows, throwImpactRows))
                {
                    continue;
                }

                writer.WriteString(_entries[i].SourceKey, MaxKeyBytes);
                writer.WriteByte(_entries[i].KindMask);
                writer.WriteByte(_entries[i].Chance);
            }
        }

        private static bool IncludesRow(string sourceKey, bool fixedLimbRows, bool throwImpactRows)
        {
            // Head-crush rows need fixedLimbRows and throw-impact rows need throwImpactRows; every
            // other row is always included.
            if (!fixedLimbRows && FixedLimb(sourceKey) != BloodFXGibLimbs.None)
            {
                return false;
            }

            return throwImpactRows || !IsThrowImpactKey(sourceKey);
        }

        internal static bool TryRead(ref BloodFXWireReader reader, out BloodFXGibSourceAllowances allowances)
        {
            allowances = default(BloodFXGibSourceAllowances);

            // Any row that fails to read or validate rejects the whole set and leaves allowances
            // at default.
            if (!reader.TryReadByte(out byte count) || count > MaxCount)
            {
                return false;
            }

            var entries = new BloodFXGibSourceAllowance[count];
            for (int i = 0; i < entries.Length; i++)
            {
                if (!reader.TryReadString(MaxKeyBytes, out string key)
                    || !reader.TryReadByte(out byte kindMask)
                    || !reader.TryReadByte(out byte chance))
                {
                    return false;
                }

                entries[i] = new BloodFXGibSourceAllowance(key, kindMask, chance);
                // Each row is validated as soon as it is stored, so the duplicate check sees every
                // earlier row.
                if (!IsValidEntry(entries, i))
                {
                    return false;
                }
            }

            allowances = new BloodFXGibSourceAllowances(entries);
            return true;
        }

        internal static bool IsAllowanceKey(string key)
        {
            // A key qualifies only when the table accepts its shape, it is not one of the table's
            // own sources, and it already matches the table's canonical spelling exactly. Any
            // spelling that Canonical would change is refused.
            return BloodFXGibSourceTable.IsValidKey(key)
                && !BloodFXGibSourceTable.TryFind(key, out int _)
                && string.Equals(BloodFXGibSourceTable.Canonical(key), key, StringComparison.Ordinal);
        }

        internal string Describe()
        {
            // Each row prints as its key, the allowed kind names joined by '/', and the chance
            // with '%'. A mask with bits 1 and 2 set at 100 gives two names and "100%"; a zero
            // mask prints the None name with no chance.
            if (Count == 0)
            {
                return "none";
            }

            var builder = new StringBuilder(Count * 48);
            for (int i = 0; i < Count; i++)
            {
                if (i > 0)
                {
                    builder.Append(", ");
                }

                BloodFXGibSourceAllowance entry = _entries[i];
                builder.Append(entry.SourceKey).Append(' ');
                if (entry.KindMask == 0)
                {
                    builder.Append(BloodFXGibKinds.ConfigName(BloodFXGibKind.None));
                    continue;
                }

                bool first = true;
                // Walks kinds 1..5 in order, matching the defined bits.
                for (int value = 1; value <= 5; value++)
                {
                    if (!entry.Allows((BloodFXGibKind)value))
                    {
                        continue;
                    }

                    if (!first)
                    {
                        builder.Append('/');
                    }

                    builder.Append(BloodFXGibKinds.ConfigName((BloodFXGibKind)value));
                    first = false;
                }

                builder.Append(' ')
                    .Append(entry.Chance.ToString(CultureInfo.InvariantCulture))
                    .Append('%');
            }

            return builder.ToString();
        }

        private static bool IsValidEntry(BloodFXGibSourceAllowance[] entries, int index)
        {
            // The duplicate check scans only earlier rows, so the first of two equal keys passes
            // and the second fails.
            BloodFXGibSourceAllowance entry = entries[index];
            if (!IsAllowanceKey(entry.SourceKey)
                || (entry.KindMask & ~DefinedKindMask) != 0
                || entry.Chance > BloodFXGibRules.MaxChance)
            {
                return false;
            }

            for (int i = 0; i < index; i++)
            {
                if (string.Equals(entries[i].SourceKey, entry.SourceKey, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
