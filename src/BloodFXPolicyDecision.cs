/*
 * Turns host inputs and peer capabilities into a policy with epoch 0 and reports why gibs were or
 * weren't allowed. DecideGib returns the first blocking reason, checking host settings before
 * peers, and only Allowed sets GibAllowed. Impact rules are then always attached, Off when
 * blocked, and authored allowance rows are added only when there are any.
 */
namespace TelviVia.Experience.BloodFX;

internal static class BloodFXPolicyDecision
{
    internal static BloodFXPolicy Decide(in BloodFXPolicyInputs inputs, BloodFXCapabilityRegistry peers,
        out BloodFXGibVerdict verdict)
    {
        verdict = DecideGib(inputs, peers);
        BloodFXPolicy baseline = new(
            0,
            verdict == BloodFXGibVerdict.Allowed,
            inputs.FootprintsEnabled,
            inputs.CauseMask,
            inputs.GibPieceLifetimeSeconds,
            inputs.Rules);
        BloodFXPolicy withImpact = baseline.WithImpact(DecideImpact(inputs, verdict, peers));
        // With no authored rows the list stays absent, so Version stays at most 4 and
        // TryGetAllowance finds nothing for non-fixed-limb keys.
        if (inputs.Allowances.Count <= 0)
        {
            return withImpact;
        }

        // Authored rows stay inside the permitted limb set.
        BloodFXGibSourceAllowances limbLegal = inputs.Allowances.WithinLimbs(inputs.Rules.PartialLimbs);
        return withImpact.WithAllowances(limbLegal);
    }

    // Impact tears need gibs to be allowed, the host's impact rules to be on and no peer to lack
    // the required feature.
    internal static BloodFXGibImpactRules DecideImpact(in BloodFXPolicyInputs inputs, BloodFXGibVerdict verdict,
        BloodFXCapabilityRegistry peers)
    {
        if (verdict != BloodFXGibVerdict.Allowed || !inputs.Impact.IsOn)
        {
            return BloodFXGibImpactRules.Off;
        }

        // Any peer lacking the GibImpactTear feature turns impact tears off for everyone.
        if (peers.FindFeatureGap(BloodFXFeatures.GibImpactTear, out _))
        {
            return BloodFXGibImpactRules.Off;
        }

        return inputs.Impact;
    }

    private static BloodFXGibVerdict DecideGib(in BloodFXPolicyInputs inputs, BloodFXCapabilityRegistry peers)
    {
        if (!inputs.GibDeathsEnabled)
        {
            return BloodFXGibVerdict.HostConfigOff;
        }

        if (!inputs.HostHasGibAssets)
        {
            return BloodFXGibVerdict.HostMissingAssets;
        }

        // Gap values not listed in the switch, None among them, fall through to the rules
        // capability check.
        BloodFXPeerGap gibGap = peers.FindGap(BloodFXCapabilities.Gib, out _);
        switch (gibGap)
        {
            case BloodFXPeerGap.Silent:
                return BloodFXGibVerdict.PeerSilent;
            case BloodFXPeerGap.ProtocolMismatch:
                return BloodFXGibVerdict.PeerProtocolMismatch;
            case BloodFXPeerGap.MissingCapability:
                return BloodFXGibVerdict.PeerMissingGibAssets;
        }

        // Any gap kind on GibRules blocks, whether the peer is silent, mismatched or missing the
        // capability.
        if (peers.FindGap(BloodFXCapabilities.GibRules, out _) != BloodFXPeerGap.None)
        {
            return BloodFXGibVerdict.PeerMissingGibRules;
        }

        return BloodFXGibVerdict.Allowed;
    }
}
