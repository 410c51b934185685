/*
 * A value type holding host-decided gore rules in up to three tiers: base fields, optional gib
 * rules, and optional impact rules. It has four wire forms, and each one begins with the same base
 * fields: epoch, a flag byte, the cause mask and the piece lifetime. Each TryReadVn reads exactly
 * its version's sections and fails unless the reader ends right there, so short payloads and
 * payloads with trailing bytes are both rejected and leave NotAllowed. WithEpoch and WithImpact
 * copy every field with one change. SameContentAs ignores the epoch, so a reissue with unchanged
 * rules can be detected.
 */
namespace TelviVia.Experience.BloodFX;

using System;

/// <summary>Host-decided gore rules.</summary>
internal readonly partial struct BloodFXPolicy
{
    // Payload sizes of each policy wire version.
    internal const int PayloadBytes = 14;
    internal const int PayloadBytesV2 = 43;
    internal const int PayloadBytesV3 = 47;
    internal const int PayloadBytesV4 = 56;

    /// <summary>
    /// Each flag is one bit of the single flags byte. KnownFlags, value 3, is the mask that reading
    /// uses to reject any other bit.
    /// </summary>
    private const byte FlagGibAllowed = 1 << 0;
    private const byte FlagHostRelaysFootprints = 1 << 1;
    private const byte KnownFlags = FlagGibAllowed | FlagHostRelaysFootprints;

    /// <summary>
    /// Default and NotAllowed carry epoch 0. BloodFXPolicyAuthority stamps issued policies through
    /// WithEpoch and skips 0 when its counter wraps.
    /// </summary>
    internal readonly uint Epoch;
    internal readonly bool GibAllowed;
    internal readonly bool HostRelaysFootprints;
    internal readonly uint CauseMask;
    /// <summary>
    /// A value read from the wire is finite and non-negative, because TryReadV1Fields rejects NaN,
    /// infinities and negatives.
    /// </summary>
    internal readonly float GibPieceLifetimeSeconds;

    // Tier 2: optional section appended after the lifetime field.
    internal readonly bool HasRules;
    internal readonly BloodFXGibRules Rules;

    // Tier 3: a later appended section. HasImpactRules separates "explicitly
    // off" from "not carried".
    internal readonly bool HasImpactRules;
    internal readonly BloodFXGibImpactRules Impact;

    private BloodFXPolicy(
        uint epoch,
        bool gibAllowed,
        bool hostRelaysFootprints,
        uint causeMask,
        float gibPieceLifetimeSeconds,
        bool hasRules,
        in BloodFXGibRules rules,
        bool hasImpactRules,
        in BloodFXGibImpactRules impact)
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
    }

    // No policy: gibs are not allowed.
    internal static BloodFXPolicy NotAllowed => default;

    // GibAllowed is an authority ceiling; the cause mask picks which deaths may gib.
    internal bool AllowsGibFor(int causeOfDeath)
        => GibAllowed && BloodFXCauseMask.Contains(CauseMask, causeOfDeath);

    /// <summary>
    /// All three conditions must hold. A policy that carries impact rules still allows no tears
    /// when gibs are not allowed.
    /// </summary>
    internal bool AllowsImpactTears
        => GibAllowed && HasImpactRules && Impact.IsOn;

    /// <summary>
    /// Traced cases: no rules gives 1; rules without velocity rules give 2; velocity rules without
    /// impact give 3; velocity rules with impact give 4. Impact rules count only when HasRules is
    /// set. BloodFXClientPolicy compares this number within one epoch to drop stale updates.
    /// </summary>
    internal int Version => !HasRules ? 1 : Rules.HasVelocityRules
        ? (HasImpactRules ? 4 : 3)
        : 2;

    internal BloodFXPolicy WithEpoch(uint epoch)
        => new(epoch, GibAllowed, HostRelaysFootprints, CauseMask,
            GibPieceLifetimeSeconds, HasRules, Rules, HasImpactRules, Impact);

    // Attaches a tier-3-only field without changing the lower-tier content.
    internal BloodFXPolicy WithImpact(in BloodFXGibImpactRules impact)
        => new(Epoch, GibAllowed, HostRelaysFootprints, CauseMask,
            GibPieceLifetimeSeconds, HasRules, Rules, true, impact);

    /// <summary>Content equality, epoch excluded: a refresh that decides the same rules issues nothing.</summary>
    internal bool SameContentAs(in BloodFXPolicy other)
        => GibAllowed == other.GibAllowed
            && HostRelaysFootprints == other.HostRelaysFootprints
            && CauseMask == other.CauseMask
            && GibPieceLifetimeSeconds.Equals(other.GibPieceLifetimeSeconds)
            && HasRules == other.HasRules
            && (!HasRules || Rules.SameContentAs(in other.Rules))
            && HasImpactRules == other.HasImpactRules
            && (!HasImpactRules || Impact.SameContentAs(in other.Impact));

    /// <summary>
    /// Each writer calls Begin with its schema first, then writes the shared base fields in the
    /// order TryReadV1Fields expects, then that version's appended sections.
    /// </summary>
    internal void Write(BloodFXWireWriter writer)
    {
        writer.Begin(BloodFXWire.Policy.Schema);
        WriteV1Fields(writer);
    }

    internal void WriteV2(BloodFXWireWriter writer)
    {
        writer.Begin(BloodFXWire.PolicyV2.Schema);
        WriteV1Fields(writer);
        Rules.WriteV2(writer);
    }

    // Carries no impact block.
    internal void WriteV3(BloodFXWireWriter writer)
    {
        writer.Begin(BloodFXWire.PolicyV3.Schema);
        WriteV1Fields(writer);
        Rules.WriteV3(writer);
    }

    internal void WriteV4(BloodFXWireWriter writer)
    {
        // A policy without impact rules still writes a full block, using
        // BloodFXGibImpactRules.Off, so the V4 layout is fixed. TryReadV4 therefore always sets
        // HasImpactRules, even when the block says off.
        writer.Begin(BloodFXWire.PolicyV4.Schema);
        WriteV1Fields(writer);
        Rules.WriteV3(writer);
        (HasImpactRules ? Impact : BloodFXGibImpactRules.Off).Write(writer);
    }

    internal static bool TryRead(
        ref BloodFXWireReader reader,
        out BloodFXPolicy policy)
    {
        // Setting policy first means every failure returns NotAllowed, not partly filled data.
        policy = default;
        // IsAtEnd must be true after the base fields, so a longer payload is not accepted as V1.
        if (!TryReadV1Fields(ref reader, out uint epoch, out byte flags,
                out uint causeMask, out float lifetime)
            || !reader.IsAtEnd)
        {
            return false;
        }

        policy = new BloodFXPolicy(epoch,
            (flags & FlagGibAllowed) != 0,
            (flags & FlagHostRelaysFootprints) != 0,
            causeMask, lifetime);
        return true;
    }

    internal static bool TryReadV2(
        ref BloodFXWireReader reader,
        out BloodFXPolicy policy)
    {
        policy = default;
        if (!TryReadV1Fields(ref reader, out uint epoch, out byte flags,
                out uint causeMask, out float lifetime)
            || !BloodFXGibRules.TryReadV2(ref reader, out var rules)
            || !reader.IsAtEnd)
        {
            return false;
        }

        policy = new BloodFXPolicy(epoch,
            (flags & FlagGibAllowed) != 0,
            (flags & FlagHostRelaysFootprints) != 0,
            causeMask, lifetime, rules);
        return true;
    }

    internal static bool TryReadV3(
        ref BloodFXWireReader reader,
        out BloodFXPolicy policy)
    {
        policy = default;
        if (!TryReadV1Fields(ref reader, out uint epoch, out byte flags,
                out uint causeMask, out float lifetime)
            || !BloodFXGibRules.TryReadV3(ref reader, out var rules)
            || !reader.IsAtEnd)
        {
            return false;
        }

        policy = new BloodFXPolicy(epoch,
            (flags & FlagGibAllowed) != 0,
            (flags & FlagHostRelaysFootprints) != 0,
            causeMask, lifetime, rules);
        return true;
    }

    internal static bool TryReadV4(
        ref BloodFXWireReader reader,
        out BloodFXPolicy policy)
    {
        policy = default;
        if (!TryReadV1Fields(ref reader, out uint epoch, out byte flags,
                out uint causeMask, out float lifetime)
            || !BloodFXGibRules.TryReadV3(ref reader, out var rules)
            || !BloodFXGibImpactRules.TryRead(ref reader, out var impact)
            || !reader.IsAtEnd)
        {
            return false;
        }

        // HasRules and HasImpactRules are always true here, which makes Version report 4 when the
        // rules carry velocity rules.
        policy = new BloodFXPolicy(epoch,
            (flags & FlagGibAllowed) != 0,
            (flags & FlagHostRelaysFootprints) != 0,
            causeMask, lifetime, true, rules, true, impact);
        return true;
    }

    public override string ToString()
        // Culture-invariant for logs.
        => FormattableString.Invariant(
            $"epoch={Epoch}, gibAllowed={GibAllowed}, hostRelaysFootprints={HostRelaysFootprints}, causeMask=0x{CauseMask:X}, gibPieceLifetime={GibPieceLifetimeSeconds}s, hasRules={HasRules}, impact={(HasImpactRules ? Impact.Describe() : "none")}");

    private void WriteV1Fields(BloodFXWireWriter writer)
    {
        byte flags = 0;
        if (GibAllowed)
        {
            flags |= FlagGibAllowed;
        }
        if (HostRelaysFootprints)
        {
            flags |= FlagHostRelaysFootprints;
        }

        // The write order of epoch, flags, cause mask and lifetime must match the read order in
        // TryReadV1Fields exactly.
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
        // The out values are set before any read, so a failed read leaves zeros in them.
        epoch = 0;
        flags = 0;
        causeMask = 0;
        lifetime = 0f;
        // The reads stop at the first field that cannot be read. Even when all four succeed, the
        // checks below can still fail the whole read; for example, flags 4 lies outside KnownFlags
        // 3, and a lifetime of -1 is negative.
        if (!reader.TryReadUInt32(out epoch)
            || !reader.TryReadByte(out flags)
            || !reader.TryReadUInt32(out causeMask)
            || !reader.TryReadSingle(out lifetime))
        {
            return false;
        }

        // Reject unknown flags and a negative or non-finite lifetime.
        return (flags & ~KnownFlags) == 0
            && !float.IsNaN(lifetime)
            && !float.IsInfinity(lifetime)
            && lifetime >= 0f;
    }
}
