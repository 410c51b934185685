/*
 * Carries the host-side settings that BloodFXPolicyDecision.Decide reads to build a policy. Impact
 * rules and allowances are optional and take their type's default when omitted.
 */
namespace TelviVia.Experience.BloodFX;

internal readonly struct BloodFXPolicyInputs
{
    internal readonly bool GibDeathsEnabled;
    internal readonly bool HostHasGibAssets;
    internal readonly bool FootprintsEnabled;
    internal readonly uint CauseMask;
    /// <summary>
    /// Not checked here, but the wire reader later refuses a NaN, infinite or negative lifetime, so
    /// such a value would fail on the receiving side.
    /// </summary>
    internal readonly float GibPieceLifetimeSeconds;
    internal readonly BloodFXGibRules Rules;
    internal readonly BloodFXGibImpactRules Impact;
    internal readonly BloodFXGibSourceAllowances Allowances;

    internal BloodFXPolicyInputs(
        bool gibDeathsEnabled,
        bool hostHasGibAssets,
        bool footprintsEnabled,
        uint causeMask,
        float gibPieceLifetimeSeconds,
        in BloodFXGibRules rules,
        in BloodFXGibImpactRules impact = default,
        in BloodFXGibSourceAllowances allowances = default)
    {
        GibDeathsEnabled = gibDeathsEnabled;
        HostHasGibAssets = hostHasGibAssets;
        FootprintsEnabled = footprintsEnabled;
        CauseMask = causeMask;
        GibPieceLifetimeSeconds = gibPieceLifetimeSeconds;
        Rules = rules;
        Impact = impact;
        Allowances = allowances;
    }
}
