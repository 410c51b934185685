/*
 * Defines the blood-effects policy and its wire forms, versions 1 through 8. Every version writes
 * the same leading fields (epoch, flag byte, cause mask, gib piece lifetime) and then appends, in
 * order, gib rules, impact rules and a source allowance list. The Has* flags record which parts a
 * policy carries, and Version works the version back out from them. Readers refuse unknown flag
 * bits, bad lifetimes and trailing bytes, and from v6 on they refuse disallowed kind bits in the
 * head-crush and throw-impact rows. Because the struct is readonly, the With* methods return
 * changed copies.
 */
using System;

namespace TelviVia.Experience.BloodFX;

internal readonly partial struct BloodFXPolicy
{
    /// <summary>
    /// Payload sizes per schema. v5 and v7 give maximums because the allowance list varies in
    /// length: 345 − 56 and 347 − 58 both leave 289 bytes for it. v7's fixed part is 2 bytes longer
    /// than v4's.
    /// </summary>
    internal const int PayloadBytes = 14;
    internal const int PayloadBytesV2 = 43;
    internal const int PayloadBytesV3 = 47;
    internal const int PayloadBytesV4 = 56;
    // v5: v4's fields followed by the source allowance list.
    internal const int MaxPayloadBytesV5 = 345;
    // v7: v5's fields with the V7 rules.
    internal const int PayloadBytesV7 = 58;
    internal const int MaxPayloadBytesV7 = 347;
    /// <summary>
    /// Bits of the flag byte. KnownFlags (value 3) is the set TryReadV1Fields accepts, and any
    /// other bit fails the read.
    /// </summary>
    private const byte FlagGibAllowed = 1;
    private const byte FlagHostRelaysFootprints = 2;
    private const byte KnownFlags = FlagGibAllowed | FlagHostRelaysFootprints;

    /// <summary>
    /// Set by WithEpoch when a policy is issued. Clients compare it before Version when ordering
    /// policies.
    /// </summary>
    internal readonly uint Epoch;
    internal readonly bool GibAllowed;
    internal readonly bool HostRelaysFootprints;
    /// <summary>
    /// Tested against the cause of death by BloodFXCauseMask.Contains in AllowsGibFor, and only
    /// when GibAllowed is true.
    /// </summary>
    internal readonly uint CauseMask;
    internal readonly float GibPieceLifetimeSeconds;
    internal readonly bool HasRules;
    internal readonly BloodFXGibRules Rules;
    internal readonly bool HasImpactRules;
    internal readonly BloodFXGibImpactRules Impact;
    internal readonly bool HasAllowances;
    internal readonly BloodFXGibSourceAllowances Allowances;
    // True once the wire has carried the decision for the head-crush and throw-impact sources.
    internal readonly bool HasHeadCrush;
    internal readonly bool HasThrowImpact;

    /// <summary>
    /// Every other constructor and each With* method routes through here, so a new field has to be
    /// threaded through all of those calls.
    /// </summary>
    private BloodFXPolicy(
        uint epoch,
        bool gibAllowed,
        bool hostRelaysFootprints,
        uint causeMask,
        float gibPieceLifetimeSeconds,
        bool hasRules,
        in BloodFXGibRules rules,
        bool hasImpactRules,
        in BloodFXGibImpactRules impact,
        bool hasAllowances,
        in BloodFXGibSourceAllowances allowances,
        bool hasHeadCrush,
        bool hasThrowImpact)
    {
        Epoch = epoch;
        GibAllowed = gibAllowed;
        HostRelaysFootprints = hostRelaysFootprints;
        CauseMask = causeMask;
        GibPieceLifetimeSeconds = gibPieceLifetimeSeconds;
        HasRules = hasRules;
        Rules = rules;
        HasImpactRules = hasImpactRules;
        Impact = impact;
        HasAllowances = hasAllowances;
        Allowances = allowances;
        HasHeadCrush = hasHeadCrush;
        HasThrowImpact = hasThrowImpact;
    }

    // The short forms the v1..v3 readers and the decision call: the parts they leave out are absent.
    private BloodFXPolicy(uint epoch, bool gibAllowed, bool hostRelaysFootprints, uint causeMask, float gibPieceLifetimeSeconds)
        : this(epoch, gibAllowed, hostRelaysFootprints, causeMask, gibPieceLifetimeSeconds, false, default, false, default, false, default, false, false)
    {
    }

    /// <summary>
    /// HasRules is set, so Version is 2 or 3 depending on Rules.HasVelocityRules; impact rules,
    /// allowances and both rows are absent.
    /// </summary>
    internal BloodFXPolicy(uint epoch, bool gibAllowed, bool hostRelaysFootprints, uint causeMask, float gibPieceLifetimeSeconds, in BloodFXGibRules rules)
        : this(epoch, gibAllowed, hostRelaysFootprints, causeMask, gibPieceLifetimeSeconds, true, rules, false, default, false, default, false, false)
    {
    }

    /// <summary>
    /// default leaves epoch 0 and every flag false, so AllowsGibFor is false for every cause,
    /// AllowsImpactTears is false and Version is 1.
    /// </summary>
    internal static BloodFXPolicy NotAllowed => default;

    internal bool AllowsGibFor(int causeOfDeath)
    {
        return GibAllowed && BloodFXCauseMask.Contains(CauseMask, causeOfDeath);
    }

    internal bool AllowsImpactTears => GibAllowed && HasImpactRules && Impact.IsOn;

    /// <summary>
    /// Checks parts from oldest to newest and stops at the first missing one, so a later part
    /// counts only if all earlier ones are present. For example, a policy with velocity rules,
    /// impact rules and allowances but no head-crush row gives 5.
    /// </summary>
    internal int Version
    {
        get
        {
            if (!HasRules)
            {
                return 1;
            }

            if (!Rules.HasVelocityRules)
            {
                return 2;
            }

            if (!HasImpactRules)
            {
                return 3;
            }

            if (!HasAllowances)
            {
                return 4;
            }

            if (!HasHeadCrush)
            {
                return 5;
            }

            if (!Rules.HasEarthLeviathanRule)
            {
                return 6;
            }

            // Returns 8 only when the throw-impact row is decided on top of the earth-leviathan
            // rule; otherwise it returns 7.
            return HasThrowImpact ? 8 : 7;
        }
    }

    // Fixed-limb sources always resolve, falling back to an empty head-crush row. The throw-impact
    // source only resolves when the sender decided it.
    internal bool TryGetAllowance(string sourceKey, out BloodFXGibSourceAllowance allowance)
    {
        if (BloodFXGibSourceAllowances.FixedLimb(sourceKey) != BloodFXGibLimbs.None)
        {
            // If the head-crush row was not decided, or the list has no row for this key, a row
            // keyed "Creature.HeadCrush" with zero values is returned instead, whatever sourceKey
            // was, so this branch always succeeds.
            if (!HasHeadCrush || !Allowances.TryFind(sourceKey, out allowance))
            {
                allowance = new BloodFXGibSourceAllowance("Creature.HeadCrush", 0, 0);
            }

            return true;
        }

        // An undecided throw-impact source fails here, before the list is searched, even when the
        // list holds such a row.
        if (BloodFXGibSourceAllowances.IsThrowImpactKey(sourceKey) && !HasThrowImpact)
        {
            allowance = default;
            return false;
        }

        // Any other key is looked up only when an allowance list was carried; otherwise nothing is
        // found.
        if (HasAllowances)
        {
            return Allowances.TryFind(sourceKey, out allowance);
        }

        allowance = default;
        return false;
    }

    /// <summary>
    /// A copy with only the epoch replaced; BloodFXPolicyAuthority.Apply uses it to stamp each
    /// issued policy.
    /// </summary>
    internal BloodFXPolicy WithEpoch(uint epoch) => new(
        epoch,
        GibAllowed,
        HostRelaysFootprints,
        CauseMask,
        GibPieceLifetimeSeconds,
        HasRules,
        Rules,
        HasImpactRules,
        Impact,
        HasAllowances,
        Allowances,
        HasHeadCrush,
        HasThrowImpact);

    internal BloodFXPolicy WithImpact(in BloodFXGibImpactRules impact) => new(
        Epoch,
        GibAllowed,
        HostRelaysFootprints,
        CauseMask,
        GibPieceLifetimeSeconds,
        HasRules,
        Rules,
        true,
        impact,
        HasAllowances,
        Allowances,
        HasHeadCrush,
        HasThrowImpact);

    /// <summary>
    /// Sets HasAllowances and takes both row flags from whether the list holds those keys. A list
    /// without a head-crush row therefore gives Version 5, as long as the earlier parts are
    /// present.
    /// </summary>
    internal BloodFXPolicy WithAllowances(in BloodFXGibSourceAllowances allowances) => new(
        Epoch,
        GibAllowed,
        HostRelaysFootprints,
        CauseMask,
        GibPieceLifetimeSeconds,
        HasRules,
        Rules,
        HasImpactRules,
        Impact,
        true,
        allowances,
        allowances.TryFind("Creature.HeadCrush", out _),
        allowances.TryFind("Creature.ThrowImpact", out _));

    /// <summary>
    /// Epoch is left out, so the authority can tell a re-decision that changed nothing from a real
    /// change. Sub-parts are compared only when both sides carry them, so leftover data in an
    /// absent part is ignored.
    /// </summary>
    internal bool SameContentAs(in BloodFXPolicy other)
    {
        return GibAllowed == other.GibAllowed
            && HostRelaysFootprints == other.HostRelaysFootprints
            && CauseMask == other.CauseMask
            && GibPieceLifetimeSeconds.Equals(other.GibPieceLifetimeSeconds)
            && HasRules == other.HasRules
            && (!HasRules || Rules.SameContentAs(other.Rules))
            && HasImpactRules == other.HasImpactRules
            && (!HasImpactRules || Impact.SameContentAs(other.Impact))
            && HasAllowances == other.HasAllowances
            && (!HasAllowances || Allowances.SameContentAs(other.Allowances))
            && HasHeadCrush == other.HasHeadCrush
            && HasThrowImpact == other.HasThrowImpact;
    }

    internal void Write(BloodFXWireWriter writer)
    {
        writer.Begin(BloodFXWire.Policy.Schema);
        // Each WriteVn writes its schema byte first, then these shared fields in the order
        // TryReadV1Fields expects.
        WriteV1Fields(writer);
    }

    internal void WriteV2(BloodFXWireWriter writer)
    {
        writer.Begin(BloodFXWire.PolicyV2.Schema);
        WriteV1Fields(writer);
        // Rules goes out even when HasRules is false; in that case it is the default value.
        Rules.WriteV2(writer);
    }

    internal void WriteV3(BloodFXWireWriter writer)
    {
        writer.Begin(BloodFXWire.PolicyV3.Schema);
        WriteV1Fields(writer);
        Rules.WriteV3(writer);
    }

    internal void WriteV4(BloodFXWireWriter writer)
    {
        writer.Begin(BloodFXWire.PolicyV4.Schema);
        WriteV1Fields(writer);
        Rules.WriteV3(writer);
        (HasImpactRules ? Impact : BloodFXGibImpactRules.Off).Write(writer);
    }

    // v5..v8 share one envelope: v4's fields plus the source allowance list; v6 adds the head-crush
    // row, v7 switches to the V7 rules, v8 adds the throw-impact row.
    private void WriteAllowancePayload(BloodFXWireWriter writer, byte schema, bool headCrush, bool rulesV7, bool throwImpact)
    {
        writer.Begin(schema);
        WriteV1Fields(writer);
        if (rulesV7)
        {
            Rules.WriteV7(writer);
        }
        else
        {
            Rules.WriteV3(writer);
        }
        (HasImpactRules ? Impact : BloodFXGibImpactRules.Off).Write(writer);
        // headCrush and throwImpact come from the schema being written, not from this policy's
        // HasHeadCrush and HasThrowImpact.
        Allowances.Write(writer, headCrush, throwImpact);
    }

    internal void WriteV5(BloodFXWireWriter writer) => WriteAllowancePayload(writer, BloodFXWire.PolicyV5.Schema, false, false, false);

    internal void WriteV6(BloodFXWireWriter writer) => WriteAllowancePayload(writer, BloodFXWire.PolicyV6.Schema, true, false, false);

    internal void WriteV7(BloodFXWireWriter writer) => WriteAllowancePayload(writer, BloodFXWire.PolicyV7.Schema, true, true, false);

    internal void WriteV8(BloodFXWireWriter writer) => WriteAllowancePayload(writer, BloodFXWire.PolicyV8.Schema, true, true, true);

    internal static bool TryRead(ref BloodFXWireReader reader, out BloodFXPolicy policy)
    {
        // On any failure policy stays the not-allowed default. The IsAtEnd check rejects trailing
        // bytes, so a longer payload cannot parse as v1.
        policy = default;
        if (!TryReadV1Fields(ref reader, out uint epoch, out byte flags, out uint causeMask, out float lifetime)
            || !reader.IsAtEnd)
        {
            return false;
        }

        policy = new BloodFXPolicy(epoch, (flags & FlagGibAllowed) != 0, (flags & FlagHostRelaysFootprints) != 0, causeMask, lifetime);

        return true;
    }

    internal static bool TryReadV2(ref BloodFXWireReader reader, out BloodFXPolicy policy)
    {
        policy = default;
        if (!TryReadV1Fields(ref reader, out uint epoch, out byte flags, out uint causeMask, out float lifetime)
            || !BloodFXGibRules.TryReadV2(ref reader, out BloodFXGibRules rules)
            || !reader.IsAtEnd)
        {
            return false;
        }

        policy = new BloodFXPolicy(epoch, (flags & FlagGibAllowed) != 0, (flags & FlagHostRelaysFootprints) != 0, causeMask, lifetime, rules);

        return true;
    }

    internal static bool TryReadV3(ref BloodFXWireReader reader, out BloodFXPolicy policy)
    {
        policy = default;
        if (!TryReadV1Fields(ref reader, out uint epoch, out byte flags, out uint causeMask, out float lifetime)
            || !BloodFXGibRules.TryReadV3(ref reader, out BloodFXGibRules rules)
            || !reader.IsAtEnd)
        {
            return false;
        }

        policy = new BloodFXPolicy(epoch, (flags & FlagGibAllowed) != 0, (flags & FlagHostRelaysFootprints) != 0, causeMask, lifetime, rules);

        return true;
    }

    internal static bool TryReadV4(ref BloodFXWireReader reader, out BloodFXPolicy policy)
    {
        policy = default;
        if (!TryReadV1Fields(ref reader, out uint epoch, out byte flags, out uint causeMask, out float lifetime)
            || !BloodFXGibRules.TryReadV3(ref reader, out BloodFXGibRules rules)
            || !BloodFXGibImpactRules.TryRead(ref reader, out BloodFXGibImpactRules impact)
            || !reader.IsAtEnd)
        {
            return false;
        }

        // v4 marks impact rules as present even when the sender wrote Off.
        policy = new BloodFXPolicy(epoch, (flags & FlagGibAllowed) != 0, (flags & FlagHostRelaysFootprints) != 0, causeMask, lifetime,
            true, rules, true, impact, false, default, false, false);

        return true;
    }

    internal static bool TryReadV5(ref BloodFXWireReader reader, out BloodFXPolicy policy)
        => TryReadAllowancePayload(ref reader, false, false, false, out policy);

    internal static bool TryReadV6(ref BloodFXWireReader reader, out BloodFXPolicy policy)
        => TryReadAllowancePayload(ref reader, true, false, false, out policy);

    internal static bool TryReadV7(ref BloodFXWireReader reader, out BloodFXPolicy policy)
        => TryReadAllowancePayload(ref reader, true, true, false, out policy);

    internal static bool TryReadV8(ref BloodFXWireReader reader, out BloodFXPolicy policy)
        => TryReadAllowancePayload(ref reader, true, true, true, out policy);

    // v5..v8 parser. A malformed allowance table fails the whole policy.
    private static bool TryReadAllowancePayload(ref BloodFXWireReader reader, bool headCrush, bool rulesV7, bool throwImpact, out BloodFXPolicy policy)
    {
        policy = default;
        // Besides the fields, the head-crush row may carry only kind bit 0x4 and the throw-impact
        // row only 0x2 and 0x4. For example, a throw row with KindMask 0x3 fails because 0x3 &
        // ~0x6 = 0x1. A missing row passes.
        if (!TryReadV1Fields(ref reader, out uint epoch, out byte flags, out uint causeMask, out float lifetime)
            || !(rulesV7
                ? BloodFXGibRules.TryReadV7(ref reader, out BloodFXGibRules rules)
                : BloodFXGibRules.TryReadV3(ref reader, out rules))
            || !BloodFXGibImpactRules.TryRead(ref reader, out BloodFXGibImpactRules impact)
            || !BloodFXGibSourceAllowances.TryRead(ref reader, out BloodFXGibSourceAllowances allowances)
            || !reader.IsAtEnd
            || headCrush && allowances.TryFind("Creature.HeadCrush", out BloodFXGibSourceAllowance row)
                && (row.KindMask & ~0x4) != 0
            || throwImpact && allowances.TryFind("Creature.ThrowImpact", out BloodFXGibSourceAllowance throwRow)
                && (throwRow.KindMask & ~0x6) != 0)
        {
            return false;
        }

        // Unlike WithAllowances, the head-crush and throw-impact flags come from the schema
        // version, not from whether the rows are in the list.
        policy = new BloodFXPolicy(epoch, (flags & FlagGibAllowed) != 0,
            (flags & FlagHostRelaysFootprints) != 0, causeMask, lifetime, true, rules, true, impact, true,
            allowances, headCrush, throwImpact);

        return true;
    }

    private void WriteV1Fields(BloodFXWireWriter writer)
    {
        // The flag byte packs the two booleans using the bit constants, so only known bits are
        // ever written.
        byte flags = 0;
        if (GibAllowed)
        {
            flags |= FlagGibAllowed;
        }

        if (HostRelaysFootprints)
        {
            flags |= FlagHostRelaysFootprints;
        }

        writer.WriteUInt32(Epoch);
        writer.WriteByte(flags);
        writer.WriteUInt32(CauseMask);
        writer.WriteSingle(GibPieceLifetimeSeconds);
    }

    private static bool TryReadV1Fields(
        ref BloodFXWireReader reader,
        out uint epoch,
        out byte flags,
        out uint causeMask,
        out float lifetime)
    {
        epoch = 0;
        flags = 0;
        causeMask = 0;
        lifetime = 0f;
        if (!reader.TryReadUInt32(out epoch)
            || !reader.TryReadByte(out flags)
            || !reader.TryReadUInt32(out causeMask)
            || !reader.TryReadSingle(out lifetime))
        {
            return false;
        }

        // The fields parse, but the result is refused if unknown flag bits are set or the lifetime
        // is NaN, infinite or negative. A lifetime of zero is accepted.
        return (flags & ~KnownFlags) == 0 && !float.IsNaN(lifetime) && !float.IsInfinity(lifetime) && lifetime >= 0f;
    }

    public override string ToString()
    {
        // Invariant formatting keeps the lifetime's decimal separator the same under any culture.
        return FormattableString.Invariant(
            $"epoch={Epoch}, gibAllowed={GibAllowed}, hostRelaysFootprints={HostRelaysFootprints}, causeMask=0x{CauseMask:X}, gibPieceLifetime={GibPieceLifetimeSeconds}s, hasRules={HasRules}, impact={(HasImpactRules ? Impact.Describe() : "none")}, allowances={(HasAllowances ? Allowances.Describe() : "none")}, headCrush={HasHeadCrush}, throwImpact={HasThrowImpact}");
    }
}
