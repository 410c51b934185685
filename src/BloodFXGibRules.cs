/*
 * Holds one round's gore rules as an immutable value and converts them to and from three wire
 * layouts. The public constructor and Defaults build rules with all seven source rows and both
 * velocity thresholds. TryReadV2, TryReadV3 and TryReadV7 rebuild rules from a reader, and
 * HasVelocityRules and HasEarthLeviathanRule record which parts that layout carried. Every layout
 * starts with the same twelve-byte header, written by WriteHeader and checked by TryReadHeader,
 * then a row-count byte, then kind/chance byte pairs; the v3 and v7 layouts add two float
 * thresholds at the end. Readers return false at the first short or out-of-range field and leave
 * the rules at default.
 */
using System;
using System.Text;

namespace TelviVia.Experience.BloodFX
{
    /// <summary>Snapshot of every authority-owned gore rule resolved for one Start of Round.</summary>
    internal readonly struct BloodFXGibRules
    {
        /// <summary>Policy-v2 rules payload: header, eight legacy rows, no thresholds.</summary>
        internal const int PayloadBytesV2 = 4 + 1 + 4 + 1 + 1 + 1 + 1 + 8 * 2;

        /// <summary>Policy-v3 rules payload: six rows and both physical thresholds.</summary>
        internal const int PayloadBytesV3 = 4 + 1 + 4 + 1 + 1 + 1 + 1 + 6 * 2 + 4 * 2;

        /// <summary>Current payload: seven rows, with Earth Leviathan appended after the v3 prefix.</summary>
        internal const int PayloadBytesV7 = PayloadBytesV3 + 2;

        /// <summary>
        /// Chances are whole percentages; any header or row chance above 100 makes a read fail.
        /// </summary>
        internal const byte MaxChance = 100;
        /// <summary>
        /// Upper bound used by IsValidVelocity; a threshold read outside 0..100 fails the whole
        /// read.
        /// </summary>
        internal const float MaxVelocity = 100f;
        /// <summary>
        /// Thresholds used by Defaults, which DescribeVelocity prints as "Full from 30 m/s, Partial
        /// from 12 m/s".
        /// </summary>
        internal const float DefaultFullVelocity = 30f;
        internal const float DefaultPartialVelocity = 12f;

        /// <summary>Bits 1..5; bit 0 and the two unused high bits stay clear.</summary>
        private const byte DefinedKindMask = (1 << 1) | (1 << 2) | (1 << 3) | (1 << 4) | (1 << 5);

        /// <summary>
        /// Seven is the in-memory row count. The v2 layout has eight legacy slots, mapped onto
        /// these seven through BloodFXGibSourceTable.V2SlotIndex. The v3 layout carries only the
        /// first six.
        /// </summary>
        private const int SourceCount = 7;
        private const int V2RowCount = 8;
        private const int V3RowCount = 6;

        /// <summary>
        /// SameContentAs compares the salt like any other rule, so two values that differ only in
        /// salt are not the same content.
        /// </summary>
        internal readonly uint RoundSalt;
        internal readonly byte DeathChance;
        internal readonly uint PartialCauseMask;
        internal readonly byte PartialChance;
        internal readonly BloodFXGibLimbs PartialLimbs;
        internal readonly byte HostKindMask;
        /// <summary>
        /// False for rules read from the v2 layout and for default(BloodFXGibRules); both
        /// velocities are then 0.
        /// </summary>
        internal readonly bool HasVelocityRules;
        /// <summary>
        /// True for rules from the constructors, from Defaults or from a v7 read. A v3 read leaves
        /// row six at its default rule and sets this false.
        /// </summary>
        internal readonly bool HasEarthLeviathanRule;
        internal readonly float FullVelocity;
        internal readonly float PartialVelocity;
        /// <summary>
        /// Null in default(BloodFXGibRules). Source guards against that, so reading an
        /// uninitialised value yields default rows instead of an exception.
        /// </summary>
        private readonly BloodFXGibSourceRule[] _sources;

        /// <summary>
        /// Copies sources through CopySources, which throws ArgumentException unless exactly seven
        /// rules are given. The result is marked as carrying velocities and the seventh row.
        /// </summary>
        internal BloodFXGibRules(
            uint roundSalt,
            byte deathChance,
            uint partialCauseMask,
            byte partialChance,
            BloodFXGibLimbs partialLimbs,
            byte hostKindMask,
            float fullVelocity,
            float partialVelocity,
            BloodFXGibSourceRule[] sources)
            : this(
                roundSalt,
                deathChance,
                partialCauseMask,
                partialChance,
                partialLimbs,
                hostKindMask,
                hasVelocityRules: true,
                hasEarthLeviathanRule: true,
                fullVelocity,
                partialVelocity,
                CopySources(sources))
        {
        }

        /// <summary>
        /// Takes ownership of ownedSources without copying. Every caller passes an array it has
        /// just created, cloned, or that this struct already owns.
        /// </summary>
        private BloodFXGibRules(
            uint roundSalt,
            byte deathChance,
            uint partialCauseMask,
            byte partialChance,
            BloodFXGibLimbs partialLimbs,
            byte hostKindMask,
            bool hasVelocityRules,
            bool hasEarthLeviathanRule,
            float fullVelocity,
            float partialVelocity,
            BloodFXGibSourceRule[] ownedSources)
        {
            RoundSalt = roundSalt;
            DeathChance = deathChance;
            PartialCauseMask = partialCauseMask;
            PartialChance = partialChance;
            PartialLimbs = partialLimbs;
            HostKindMask = hostKindMask;
            HasVelocityRules = hasVelocityRules;
            HasEarthLeviathanRule = hasEarthLeviathanRule;
            FullVelocity = fullVelocity;
            PartialVelocity = partialVelocity;
            _sources = ownedSources;
        }

        /// <summary>The rule for a slot, or the default rule when the slot is out of range.</summary>
        internal BloodFXGibSourceRule Source(int index)
        {
            // Covers both a default struct, whose array is null, and indexes outside the array;
            // e.g. Source(7) or Source(-1) returns the default rule rather than throwing.
            if (_sources == null || index < 0 || index >= _sources.Length)
            {
                return default(BloodFXGibSourceRule);
            }

            return _sources[index];
        }

        /// <summary>The shipped defaults every host resolves before a config file says otherwise.</summary>
        internal static BloodFXGibRules Defaults(uint roundSalt, byte hostKindMask)
        {
            // Every slot gets the table's default kind at the full 100% chance.
            var sources = new BloodFXGibSourceRule[SourceCount];
            for (int i = 0; i < sources.Length; i++)
            {
                sources[i] = new BloodFXGibSourceRule(
                    BloodFXGibSourceTable.DefaultKind(i),
                    MaxChance);
            }

            // Deaths always gib (100). Partial gibbing has no causes and a 0% chance. The limb
            // mask sets every bit that TryReadHeader accepts (0x07).
            return new BloodFXGibRules(
                roundSalt,
                deathChance: 100,
                partialCauseMask: 0,
                partialChance: 0,
                partialLimbs: (BloodFXGibLimbs)0x07,
                hostKindMask,
                hasVelocityRules: true,
                hasEarthLeviathanRule: true,
                DefaultFullVelocity,
                DefaultPartialVelocity,
                sources);
        }

        /// <summary>
        /// Returns the same rules under a new salt and reuses the sources array rather than copying
        /// it. Nothing in this struct writes to that array after construction, so the two values
        /// cannot drift apart.
        /// </summary>
        internal BloodFXGibRules WithSalt(uint roundSalt)
        {
            return new BloodFXGibRules(
                roundSalt,
                DeathChance,
                PartialCauseMask,
                PartialChance,
                PartialLimbs,
                HostKindMask,
                HasVelocityRules,
                HasEarthLeviathanRule,
                FullVelocity,
                PartialVelocity,
                _sources);
        }

        /// <summary>Field-by-field comparison of every rule, the salt included.</summary>
        internal bool SameContentAs(in BloodFXGibRules other)
        {
            // Velocities are compared with float.Equals, so two NaN values count as equal where ==
            // would not.
            if (RoundSalt != other.RoundSalt
                || DeathChance != other.DeathChance
                || PartialCauseMask != other.PartialCauseMask
                || PartialChance != other.PartialChance
                || PartialLimbs != other.PartialLimbs
                || HostKindMask != other.HostKindMask
                || HasVelocityRules != other.HasVelocityRules
                || HasEarthLeviathanRule != other.HasEarthLeviathanRule
                || !FullVelocity.Equals(other.FullVelocity)
                || !PartialVelocity.Equals(other.PartialVelocity))
            {
                return false;
            }

            // Goes through Source, so a default struct with a null array matches rules whose seven
            // rows are all the default rule.
            for (int i = 0; i < SourceCount; i++)
            {
                BloodFXGibSourceRule rule = Source(i);
                BloodFXGibSourceRule otherRule = other.Source(i);
                if (rule.Kind != otherRule.Kind || rule.Chance != otherRule.Chance)
                {
                    return false;
                }
            }

            return true;
        }

        internal void WriteV2(BloodFXWireWriter writer)
        {
            // Legacy layout: 12 header bytes, the count byte and eight pairs, 29 bytes in all with
            // no thresholds. A slot that V2SlotIndex maps to no source (negative index) is written
            // from the default rule, which keeps the size fixed.
            WriteHeader(writer);
            writer.WriteByte(V2RowCount);
            for (int slot = 0; slot < V2RowCount; slot++)
            {
                int sourceIndex = BloodFXGibSourceTable.V2SlotIndex(slot);
                BloodFXGibSourceRule rule = sourceIndex < 0 ? default(BloodFXGibSourceRule) : Source(sourceIndex);
                writer.WriteByte((byte)rule.Kind);
                writer.WriteByte(rule.Chance);
            }
        }

        internal void WriteV3(BloodFXWireWriter writer)
        {
            // Writes rows 0..5 and both thresholds: 12 + 1 + 6·2 + 8 = 33 bytes, matching
            // PayloadBytesV3. Row six is left out.
            WriteRows(writer, V3RowCount);
        }

        internal void WriteV7(BloodFXWireWriter writer)
        {
            // All seven rows plus the thresholds, 35 bytes, matching PayloadBytesV7.
            WriteRows(writer, SourceCount);
        }

        internal static bool TryReadV2(ref BloodFXWireReader reader, out BloodFXGibRules rules)
        {
            rules = default(BloodFXGibRules);

            // TryReadHeader checks the header limits before any row is read.
            if (!TryReadHeader(
                    ref reader,
                    out uint roundSalt,
                    out byte deathChance,
                    out uint partialCauseMask,
                    out byte partialChance,
                    out byte partialLimbs,
                    out byte hostKindMask))
            {
                return false;
            }

            // The count byte must be exactly eight. A v2 payload with any other count is rejected
            // rather than padded or cut short.
            if (!reader.TryReadByte(out byte rowCount) || rowCount != V2RowCount)
            {
                return false;
            }

            // Sources that no v2 slot fills stay at their default rule.
            var sources = new BloodFXGibSourceRule[SourceCount];
            for (int slot = 0; slot < V2RowCount; slot++)
            {
                if (!reader.TryReadByte(out byte kind) || !reader.TryReadByte(out byte chance))
                {
                    return false;
                }

                // Kinds above 5 are rejected before the cast, and the table may also refuse a kind
                // for a particular legacy slot. One bad row fails the whole payload.
                if (chance > MaxChance || kind > 5 || !BloodFXGibSourceTable.V2SlotAllows(slot, (BloodFXGibKind)kind))
                {
                    return false;
                }

                // Unmapped slots are still read and validated, but their values are dropped.
                int sourceIndex = BloodFXGibSourceTable.V2SlotIndex(slot);
                if (sourceIndex >= 0)
                {
                    sources[sourceIndex] = new BloodFXGibSourceRule((BloodFXGibKind)kind, chance);
                }
            }

            // The v2 layout has no thresholds, so both flags are false and both velocities are 0;
            // DescribeVelocity then reports "none (Policy.v2)".
            rules = new BloodFXGibRules(
                roundSalt,
                deathChance,
                partialCauseMask,
                partialChance,
                (BloodFXGibLimbs)partialLimbs,
                hostKindMask,
                hasVelocityRules: false,
                hasEarthLeviathanRule: false,
                fullVelocity: 0f,
                partialVelocity: 0f,
                sources);
            return true;
        }

        /// <summary>
        /// Both versioned readers pass TryReadRows the row count their layout fixes: six for v3,
        /// seven for v7.
        /// </summary>
        internal static bool TryReadV3(ref BloodFXWireReader reader, out BloodFXGibRules rules)
        {
            return TryReadRows(ref reader, V3RowCount, out rules);
        }

        internal static bool TryReadV7(ref BloodFXWireReader reader, out BloodFXGibRules rules)
        {
            return TryReadRows(ref reader, SourceCount, out rules);
        }

        internal static bool IsValidVelocity(float velocity)
        {
            // NaN is rejected explicitly, and infinities fail the 0..100 bounds, so only finite
            // values in that closed range pass.
            return !float.IsNaN(velocity) && velocity >= 0f && velocity <= MaxVelocity;
        }

        internal string DescribeSources()
        {
            // Each of the seven rows becomes its table config name, its kind config name and,
            // unless the kind is None, the chance followed by '%'. The entries are joined by ", "
            // and the chance uses invariant culture so the text does not vary by locale.
            var builder = new StringBuilder(160);
            for (int i = 0; i < SourceCount; i++)
            {
                if (i > 0)
                {
                    builder.Append(", ");
                }

                BloodFXGibSourceRule rule = Source(i);
                builder.Append(BloodFXGibSourceTable.ConfigName(i)).Append(' ')
                    .Append(BloodFXGibKinds.ConfigName(rule.Kind));
                if (rule.Kind != BloodFXGibKind.None)
                {
                    builder.Append(' ')
                        .Append(rule.Chance.ToString(System.Globalization.CultureInfo.InvariantCulture))
                        .Append('%');
                }
            }

            return builder.ToString();
        }

        internal string DescribeVelocity()
        {
            // Rules without velocity data report that fact instead of printing their stored zeros
            // as "off".
            if (!HasVelocityRules)
            {
                return "none (Policy.v2)";
            }

            return "Full " + DescribeThreshold(FullVelocity) + ", Partial " + DescribeThreshold(PartialVelocity);
        }

        private static string DescribeThreshold(float velocity)
        {
            // Written as !(velocity > 0) so that 0 and NaN both print "off". With the "0.#"
            // format, 30 prints "from 30 m/s" and 12.5 prints "from 12.5 m/s".
            if (!(velocity > 0f))
            {
                return "off";
            }

            return "from " + velocity.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " m/s";
        }

        private void WriteRows(BloodFXWireWriter writer, int rowCount)
        {
            WriteHeader(writer);
            // The count byte lets the reader confirm which layout it received before it trusts any
            // rows.
            writer.WriteByte((byte)rowCount);
            for (int i = 0; i < rowCount; i++)
            {
                BloodFXGibSourceRule rule = Source(i);
                writer.WriteByte((byte)rule.Kind);
                writer.WriteByte(rule.Chance);
            }

            // Rules read from v2 have no thresholds, so both go out as 0. IsValidVelocity accepts
            // 0, so reading them back gives HasVelocityRules true with both thresholds off.
            writer.WriteSingle(HasVelocityRules ? FullVelocity : 0f);
            writer.WriteSingle(HasVelocityRules ? PartialVelocity : 0f);
        }

        private static bool TryReadRows(ref BloodFXWireReader reader, int rowCount, out BloodFXGibRules rules)
        {
            rules = default(BloodFXGibRules);

            if (!TryReadHeader(
                    ref reader,
                    out uint roundSalt,
                    out byte deathChance,
                    out uint partialCauseMask,
                    out byte partialChance,
                    out byte partialLimbs,
                    out byte hostKindMask))
            {
                return false;
            }

            // The count must match the layout the caller asked for, so a seven-row payload given
            // to TryReadV3 fails here.
            if (!reader.TryReadByte(out byte writtenRowCount) || writtenRowCount != rowCount)
            {
                return false;
            }

            // Always seven slots; when rowCount is six, slot six keeps its default rule.
            var sources = new BloodFXGibSourceRule[SourceCount];
            for (int i = 0; i < rowCount; i++)
            {
                if (!reader.TryReadByte(out byte kind) || !reader.TryReadByte(out byte chance))
                {
                    return false;
                }

                // Same per-row limits as v2, except that Allows checks the kind against the source
                // slot itself.
                if (chance > MaxChance || kind > 5 || !BloodFXGibSourceTable.Allows(i, (BloodFXGibKind)kind))
                {
                    return false;
                }

                sources[i] = new BloodFXGibSourceRule((BloodFXGibKind)kind, chance);
            }

            // Both thresholds are read before either is checked. NaN or any value outside 0..100
            // rejects the payload.
            if (!reader.TryReadSingle(out float fullVelocity)
                || !reader.TryReadSingle(out float partialVelocity)
                || !IsValidVelocity(fullVelocity)
                || !IsValidVelocity(partialVelocity))
            {
                return false;
            }

            // Only a seven-row read claims the Earth Leviathan rule.
            rules = new BloodFXGibRules(
                roundSalt,
                deathChance,
                partialCauseMask,
                partialChance,
                (BloodFXGibLimbs)partialLimbs,
                hostKindMask,
                hasVelocityRules: true,
                hasEarthLeviathanRule: rowCount == SourceCount,
                fullVelocity,
                partialVelocity,
                sources);
            return true;
        }

        private void WriteHeader(BloodFXWireWriter writer)
        {
            // The field order here is the wire order and must match TryReadHeader read for read.
            writer.WriteUInt32(RoundSalt);
            writer.WriteByte(DeathChance);
            writer.WriteUInt32(PartialCauseMask);
            writer.WriteByte(PartialChance);
            writer.WriteByte((byte)PartialLimbs);
            writer.WriteByte(HostKindMask);
        }

        private static bool TryReadHeader(
            ref BloodFXWireReader reader,
            out uint roundSalt,
            out byte deathChance,
            out uint partialCauseMask,
            out byte partialChance,
            out byte partialLimbs,
            out byte hostKindMask)
        {
            // The out parameters are cleared first because the || chain can stop before reaching
            // them, and C# requires every out to be assigned on each return. roundSalt needs no
            // default because the first call always runs.
            partialCauseMask = 0;
            partialChance = 0;
            partialLimbs = 0;
            hostKindMask = 0;
            deathChance = 0;

            if (!reader.TryReadUInt32(out roundSalt)
                || !reader.TryReadByte(out deathChance)
                || !reader.TryReadUInt32(out partialCauseMask)
                || !reader.TryReadByte(out partialChance)
                || !reader.TryReadByte(out partialLimbs)
                || !reader.TryReadByte(out hostKindMask))
            {
                return false;
            }

            // Chances must be 0..100, limb bits must lie within 0x07, and the host kind mask may
            // only use bits 1..5. For example, a mask of 0x01 or 0x40 fails while 0x3E passes.
            return deathChance <= MaxChance
                && partialChance <= MaxChance
                && (partialLimbs & ~0x07) == 0
                && (hostKindMask & ~DefinedKindMask) == 0;
        }

        private static BloodFXGibSourceRule[] CopySources(BloodFXGibSourceRule[] sources)
        {
            // Rejects null and any length other than seven, then clones the array so later writes
            // to the caller's slots do not reach the stored rules.
            if (sources == null || sources.Length != SourceCount)
            {
                throw new System.ArgumentException(
                    "Gib rules need exactly " + SourceCount + " source rules.",
                    nameof(sources));
            }

            return (BloodFXGibSourceRule[])sources.Clone();
        }
    }
}
