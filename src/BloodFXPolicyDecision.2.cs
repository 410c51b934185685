namespace TelviVia.Experience.BloodFX;


/// <summary>Mod-wide inputs to the policy decision.</summary>
internal readonly struct BloodFXPolicyInputs
{
    internal readonly bool GibDeathsEnabled;
    internal readonly bool HostHasGibAssets;
    internal readonly bool FootprintsEnabled;
    internal readonly uint CauseMask;
    internal readonly float GibPieceLifetimeSeconds;
    internal readonly BloodFXGibRules Rules;
    internal readonly BloodFXGibImpactRules Impact;

    internal BloodFXPolicyInputs(
        bool gibDeathsEnabled,
        bool hostHasGibAssets,
        bool footprintsEnabled,
        uint causeMask,
        float gibPieceLifetimeSeconds,
        in BloodFXGibRules rules,
        in BloodFXGibImpactRules impact = default)
    {
        GibDeathsEnabled = gibDeathsEnabled;
        HostHasGibAssets = hostHasGibAssets;
        FootprintsEnabled = footprintsEnabled;
        CauseMask = causeMask;
        GibPieceLifetimeSeconds = gibPieceLifetimeSeconds;
        Rules = rules;
        Impact = impact;
    }
}

/// <summary>
/// Host-side, side-effect-free decider: host intent, host asset truth, and the
/// observed peer roster go in, the policy value comes out. Applying the result
/// (epoch stamp, install, broadcast) is the authority's own business.
/// </summary>
internal static class BloodFXPolicyDecision
{
    /// <summary>
    /// The epoch stays 0 here; BloodFXPolicyAuthority.Apply assigns the real one.
    /// </summary>
    internal static BloodFXPolicy Decide(
        in BloodFXPolicyInputs inputs,
        BloodFXCapabilityRegistry peers,
        out BloodFXGibVerdict verdict)
    {
        verdict = DecideGib(in inputs, peers);
        var policy = new BloodFXPolicy(
            epoch: 0,
            gibAllowed: verdict == BloodFXGibVerdict.Allowed,
            hostRelaysFootprints: inputs.FootprintsEnabled,
            causeMask: inputs.CauseMask,
            gibPieceLifetimeSeconds: inputs.GibPieceLifetimeSeconds,
            inputs.Rules);
        var impact = DecideImpact(in inputs, verdict, peers);
        return policy.WithImpact(in impact);
    }

    // Impact tears need an allowed gib verdict, the host's own setting, and
    // every peer to support the feature.
    internal static BloodFXGibImpactRules DecideImpact(
        in BloodFXPolicyInputs inputs,
        BloodFXGibVerdict verdict,
        BloodFXCapabilityRegistry peers)
        => verdict == BloodFXGibVerdict.Allowed
           && inputs.Impact.IsOn
           && !peers.FindFeatureGap(
               BloodFXFeatures.GibImpactTear,
               out _)
            ? inputs.Impact : BloodFXGibImpactRules.Off;

    /// <summary>
    /// Checks run in order, and the first failing one names the verdict: host config, host assets,
    /// peer gib support, then peer gib rules.
    /// </summary>
    private static BloodFXGibVerdict DecideGib(
        in BloodFXPolicyInputs inputs,
        BloodFXCapabilityRegistry peers)
    {
        if (!inputs.GibDeathsEnabled)
        {
            return BloodFXGibVerdict.HostConfigOff;
        }
        if (!inputs.HostHasGibAssets)
        {
            return BloodFXGibVerdict.HostMissingAssets;
        }

        switch (peers.FindGap(BloodFXCapabilities.Gib, out _))
        {
            case BloodFXPeerGap.Silent: return BloodFXGibVerdict.PeerSilent;
            case BloodFXPeerGap.ProtocolMismatch:
                return BloodFXGibVerdict.PeerProtocolMismatch;
            case BloodFXPeerGap.MissingCapability:
                return BloodFXGibVerdict.PeerMissingGibAssets;
        }

        // Every peer must also carry the gib-rule capability.
        return peers.FindGap(BloodFXCapabilities.GibRules, out _) != BloodFXPeerGap.None
            ? BloodFXGibVerdict.PeerMissingGibRules
            : BloodFXGibVerdict.Allowed;
    }
}
