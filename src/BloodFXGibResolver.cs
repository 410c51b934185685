using System.Runtime.CompilerServices;
using Unity.Netcode;

namespace TelviVia.Experience.BloodFX;

/// <summary>
/// A pure decision with no state, so equal inputs give the same kind on every machine. The order
/// is: source rule, velocity, full by cause, partial by cause.
/// </summary>
internal static class BloodFXGibResolver
{
    internal static BloodFXGibResolution Resolve(
        in BloodFXPolicy policy,
        string sourceKey,
        int cause,
        in BloodFXGibMotion motion,
        uint rollSeed,
        uint supportedCauseMask,
        byte localKindMask)
    {
        // A null or empty key means no source rule. The index is then -1 and the canonical key
        // empty.
        bool hasSourceKey = !string.IsNullOrEmpty(sourceKey);
        int sourceIndex = hasSourceKey ? BloodFXGibSourceTable.RuleIndexFor(sourceKey) : -1;
        string canonicalKey = hasSourceKey ? BloodFXGibSourceTable.Canonical(sourceKey) : string.Empty;

        if (!policy.GibAllowed || !policy.HasRules)
        {
            return Vanilla(BloodFXGibKind.None, sourceIndex, canonicalKey,
                BloodFXGibResolveReason.NoPolicy);
        }

        BloodFXGibRules rules = policy.Rules;
        // A kind is usable only when both the host rules and this machine's handlers allow it.
        int available = rules.HostKindMask & localKindMask;
        BloodFXGibKind missing = BloodFXGibKind.None;

        if (hasSourceKey)
        {
            BloodFXGibSourceRule sourceRule = rules.Source(sourceIndex);
            if (sourceRule.Kind == BloodFXGibKind.None
                || !BloodFXGibSourceTable.Allows(sourceIndex, sourceRule.Kind))
            {
                return Vanilla(sourceRule.Kind, sourceIndex, canonicalKey,
                    BloodFXGibResolveReason.SourceOff);
            }

            // Once the source kind is usable, its roll is final. A miss returns vanilla and never
            // falls through to velocity or cause rules.
            if ((available & BloodFXGibKinds.Bit(sourceRule.Kind)) != 0)
            {
                return BloodFXGibRoll.Passes(rollSeed, BloodFXGibRollChannel.Source,
                        sourceRule.Chance)
                    ? new BloodFXGibResolution(sourceRule.Kind, sourceRule.Kind, sourceIndex,
                        canonicalKey, BloodFXGibResolveReason.Selected, BloodFXGibKind.None)
                    : Vanilla(sourceRule.Kind, sourceIndex, canonicalKey,
                        BloodFXGibResolveReason.ChanceMissed);
            }

            // The configured source wanted a handler this host lacks.
            // Exact velocity and the other source rules may still choose a
            // supported body, but the miss will be reported if nothing
            // else remains.
            missing = sourceRule.Kind;
        }

        // Velocity runs before any cause check, so a fast enough impact can pick a kind for a
        // cause that the cause rules would turn down.
        BloodFXGibKind velocityKind =
            VelocityKind(rules, motion, cause, supportedCauseMask, available);
        if (velocityKind != BloodFXGibKind.None)
        {
            return new BloodFXGibResolution(velocityKind, velocityKind, -1,
                canonicalKey, BloodFXGibResolveReason.Selected, missing);
        }

        if (!BloodFXCauseMask.Contains(supportedCauseMask, cause))
        {
            return Vanilla(BloodFXGibKind.None, -1, canonicalKey,
                BloodFXGibResolveReason.CauseNotSelected, missing);
        }

        // If the full roll misses or no full handler exists, a partial cause still gets its own
        // roll on a separate channel.
        bool full = BloodFXCauseMask.Contains(policy.CauseMask, cause);
        if (full
            && (available & BloodFXGibKinds.Bit(BloodFXGibKind.Full)) != 0
            && BloodFXGibRoll.Passes(rollSeed, BloodFXGibRollChannel.Death,
                rules.DeathChance))
        {
            return new BloodFXGibResolution(BloodFXGibKind.Full, BloodFXGibKind.Full,
                -1, canonicalKey, BloodFXGibResolveReason.Selected, missing);
        }

        if (BloodFXCauseMask.Contains(rules.PartialCauseMask, cause))
        {
            if ((available & BloodFXGibKinds.Bit(BloodFXGibKind.Partial)) == 0)
            {
                return Vanilla(BloodFXGibKind.Partial, -1, canonicalKey,
                    BloodFXGibResolveReason.NoHandler, missing);
            }

            return BloodFXGibRoll.Passes(rollSeed, BloodFXGibRollChannel.Partial,
                    rules.PartialChance)
                ? new BloodFXGibResolution(BloodFXGibKind.Partial, BloodFXGibKind.Partial, -1,
                    canonicalKey, BloodFXGibResolveReason.Selected, missing)
                : Vanilla(BloodFXGibKind.Partial, -1, canonicalKey,
                    BloodFXGibResolveReason.ChanceMissed, missing);
        }

        // A missed full roll reports Full as the rule kind, unlike a cause that was never
        // selected.
        return full
            ? Vanilla(BloodFXGibKind.Full, -1, canonicalKey,
                BloodFXGibResolveReason.ChanceMissed, missing)
            : Vanilla(BloodFXGibKind.None, -1, canonicalKey,
                BloodFXGibResolveReason.CauseNotSelected, missing);
    }

    // Kitchen Sink can select a later object if the preferred one is
    // invalid. Do not do that for an unspawned server specimen: doing
    // so would also consume RNG for later specimens in the same victim.
    // Most gib components treat null as random, so the trigger's
    // specifically requested strategy must reject it first.
    internal static BloodFXGibResolution ResolveOwner(
        in BloodFXPolicy policy,
        string sourceKey,
        BloodFXGibKind requestedKind,
        int cause,
        bool originalSpawnBody,
        in BloodFXGibMotion motion,
        uint rollSeed,
        uint supportedCauseMask)
    {
        // A selected catalog allowance replaces the ordered source
        // table. Throw-impact retains the generic specimen selector;
        // fixed limbs keep their exact restore allowance.
        BloodFXGibResolution resolution =
            policy.TryGetAllowance(sourceKey, out BloodFXGibSourceAllowance allowance)
                ? ResolveAllowance(in policy, in allowance, requestedKind, rollSeed,
                    BloodFXGibKindRegistry.RegisteredMask)
                : Resolve(in policy, sourceKey, cause, in motion, rollSeed,
                    supportedCauseMask, BloodFXGibKindRegistry.RegisteredMask);
        // Only a selected kind with no original body is checked. Kinds whose handler needs a body
        // fall back to vanilla with NeedsBody.
        if (resolution.Reason != BloodFXGibResolveReason.Selected
            || originalSpawnBody)
        {
            return resolution;
        }

        if (BloodFXGibKindRegistry.TryGet(resolution.Kind, out var handler)
            && handler.RequiresBody)
        {
            return Vanilla(resolution.Kind, resolution.SourceIndex,
                resolution.SourceKey, BloodFXGibResolveReason.NeedsBody,
                resolution.MissingKind);
        }

        return resolution;
    }

    internal static BloodFXGibKind ExpectedKind(
        in BloodFXPolicy policyAtEpoch,
        in BloodFXGibClaim claim,
        uint supportedCauseMask,
        byte victimKindMask,
        BloodFXFeatures victimFeatures,
        out uint rollSeed)
    {
        // The seed is set before any early return, so the out value is always valid.
        rollSeed = BloodFXGibRoll.Seed(policyAtEpoch.Epoch, claim.Slot,
            claim.DeathCounter, policyAtEpoch.Rules.RoundSalt);

        bool headCrushLimb = BloodFXGibSourceAllowances.FixedLimb(claim.SourceKey)
            != BloodFXGibLimbs.None;
        if (headCrushLimb && (victimFeatures & BloodFXFeatures.GibHeadCrush) == 0)
        {
            // A retained old specimen is vanilla vapor; do not resolve
            // it against the new catalog as though it were this bug.
            return BloodFXGibKind.None;
        }

        bool sourceRolls = headCrushLimb
            || (BloodFXGibSourceAllowances.IsThrowImpactKey(claim.SourceKey)
                ? (victimFeatures & BloodFXFeatures.GibThrowImpact) != 0
                : (victimFeatures & BloodFXFeatures.GibSourceAllowances) != 0);
        if (sourceRolls
            && policyAtEpoch.TryGetAllowance(claim.SourceKey, out BloodFXGibSourceAllowance allowance))
        {
            return ResolveAllowance(in policyAtEpoch, in allowance, claim.Kind,
                rollSeed, victimKindMask).Kind;
        }

        // History produced by an older victim module does not provide
        // a new trigger kind. Reproduce that module's exact resolution
        // without downgrading its statically supported Earth split.
        string legacySourceKey = (victimFeatures & BloodFXFeatures.GibEarthLeviathan) == 0
            && BloodFXGibSourceTable.TryFind(claim.SourceKey, out int sourceIndex)
            && sourceIndex == 6
                ? BloodFXGibSourceTable.Key(5)
                : claim.SourceKey;
        return Resolve(in policyAtEpoch, legacySourceKey, claim.Cause,
            claim.Motion, rollSeed, supportedCauseMask, victimKindMask).Kind;
    }

    internal static BloodFXGibLimbs PartialLimbs(
        BloodFXGibKind kind,
        string sourceKey,
        in BloodFXPolicy policy,
        out bool crush)
    {
        // Fixed limbs apply only to Partial. When one exists, crush is true and it replaces the
        // policy's limb set.
        BloodFXGibLimbs fixedLimbs = kind == BloodFXGibKind.Partial
            ? BloodFXGibSourceAllowances.FixedLimb(sourceKey)
            : BloodFXGibLimbs.None;
        crush = fixedLimbs != BloodFXGibLimbs.None;
        return crush ? fixedLimbs : policy.Rules.PartialLimbs;
    }

    internal static BloodFXGibVec3 PartialLimbAim(
        in BloodFXGibRules rules,
        in BloodFXGibMotion motion)
    {
        // The share uses the same exact, directional evidence as a
        // partial body; it is deliberately independent of right/up
        // angle suppression.
        return MeetsThreshold(rules, motion, rules.PartialVelocity)
            ? motion.BodyFrameVelocity
            : default;
    }

    private static BloodFXGibKind VelocityKind(
        in BloodFXGibRules rules,
        in BloodFXGibMotion motion,
        int cause,
        uint supportedCauseMask,
        int available)
    {
        // A non-dismember cause may reach the full strategy only
        // through this source-proven threshold. Test it before the
        // detached-part case below so a lesser split cannot shadow it.
        if (MeetsThreshold(rules, motion, rules.FullVelocity)
            && BloodFXCauseMask.Contains(supportedCauseMask, cause)
            && (available & BloodFXGibKinds.Bit(BloodFXGibKind.Full)) != 0)
        {
            return BloodFXGibKind.Full;
        }

        if (MeetsThreshold(rules, motion, rules.PartialVelocity))
        {
            // A sliced body asks only for Split. If Split is unavailable the result is None, not
            // Partial.
            BloodFXGibKind kind = motion.Sliced
                ? BloodFXGibKind.Split
                : BloodFXGibKind.Partial;
            if ((available & BloodFXGibKinds.Bit(kind)) != 0)
            {
                return kind;
            }
        }

        return BloodFXGibKind.None;
    }

    private static bool MeetsThreshold(
        in BloodFXGibRules rules,
        in BloodFXGibMotion motion,
        float threshold)
    {
        // A threshold of zero or below turns the check off. Equal speed meets it: threshold 12 and
        // speed 12 pass.
        return motion.Applies
            && rules.HasVelocityRules
            && threshold > 0
            && motion.Speed >= threshold;
    }

    private static BloodFXGibResolution ResolveAllowance(
        in BloodFXPolicy policy,
        in BloodFXGibSourceAllowance allowance,
        BloodFXGibKind requestedKind,
        uint rollSeed,
        byte localKindMask)
    {
        if (!policy.GibAllowed || !policy.HasRules)
        {
            // Like Resolve, a missing policy returns before any roll.
            return Vanilla(BloodFXGibKind.None, -1, allowance.SourceKey,
                BloodFXGibResolveReason.NoPolicy);
        }
        if (!allowance.Allows(requestedKind))
        {
            return Vanilla(requestedKind, -1, allowance.SourceKey,
                BloodFXGibResolveReason.SourceOff);
        }

        // The host policy remains authoritative. A clamped decimal
        // allowance does not give a restricted host a new body.
        if ((policy.Rules.HostKindMask & localKindMask
            & BloodFXGibKinds.Bit(requestedKind)) == 0)
        {
            return Vanilla(requestedKind, -1, allowance.SourceKey,
                BloodFXGibResolveReason.NoHandler);
        }

        return BloodFXGibRoll.Passes(rollSeed, BloodFXGibRollChannel.Source,
                allowance.Chance)
            ? new BloodFXGibResolution(requestedKind, requestedKind, -1,
                allowance.SourceKey, BloodFXGibResolveReason.Selected, BloodFXGibKind.None)
            : Vanilla(requestedKind, -1, allowance.SourceKey,
                BloodFXGibResolveReason.ChanceMissed);
    }

    private static BloodFXGibResolution Vanilla(
        BloodFXGibKind ruleKind,
        int sourceIndex,
        string sourceKey,
        BloodFXGibResolveReason reason,
        BloodFXGibKind missingKind = BloodFXGibKind.None)
    {
        // Kind is always None here. The rule kind and reason are kept only for reporting.
        return new BloodFXGibResolution(BloodFXGibKind.None, ruleKind, sourceIndex,
            sourceKey, reason, missingKind);
    }
}

internal static class BloodFXGibRoll
{
    internal static uint Mix(uint x)
    {
        // Both multipliers are odd and each xorshift step is reversible, so Mix maps distinct
        // inputs to distinct outputs. Multiplication wraps modulo 2^32 in the default unchecked
        // context.
        x ^= x >> 16;
        x *= 0x7feb352du;
        x ^= x >> 15;
        x *= 0x846ca68bu;
        x ^= x >> 16;
        return x;
    }

    // Server and every client evaluate the same host epoch, network
    // slot and canonical death counter. JSON derives the compiled salt.
    internal static uint Seed(
        uint epoch,
        int slot,
        uint deathCounter,
        uint roundSalt)
    {
        // Mixing is not commutative, so the order salt, epoch, slot, death counter is part of the
        // result. Changing the order, a constant in Mix or a seed input changes every roll and
        // splits host and clients apart.
        return Mix(Mix(Mix(Mix(roundSalt) ^ epoch)
            ^ (uint)slot) ^ deathCounter);
    }

    internal static int Percent(uint seed, BloodFXGibRollChannel channel)
    {
        // Adding 1 lets channel 0 still change the seed, so Source, Death and Partial each draw
        // their own percent from one seed. The result is always 0..99.
        return (int)(Mix(seed ^ ((uint)channel + 1u) * 0x9e3779b9u) % 100u);
    }

    internal static bool Passes(uint seed, BloodFXGibRollChannel channel, int chance)
    {
        // Chances at or above 100 always pass and at or below 0 never pass, without rolling, so
        // out-of-range values act as clamped.
        if (chance >= 100)
        {
            return true;
        }
        if (chance <= 0)
        {
            return false;
        }
        // A chance of 30 passes for percents 0..29, which is 30 of the 100 values.
        return Percent(seed, channel) < chance;
    }
}
