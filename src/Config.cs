using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;

namespace TelviVia.Experience.BloodFX;

/// <summary>
/// Which preset of the <c>Gore Deaths</c> setting decides the rules for bursting a body.
/// </summary>
internal enum BloodFXGoreDeathsMode { Standard, ExplosionsOnly, Off, Custom }

internal static class BloodFXGoreDeaths
{
    public const string Standard = "Standard";
    public const string ExplosionsOnly = "Explosions Only";
    public const string Off = "Off";
    public const string Custom = "Custom";

    /// <summary>The config key of the comma-separated list of causes that burst the body.</summary>
    public const string BurstCausesKey = "Deaths That Burst The Body";
    public const string DefaultBurstCauses = "Blast";

    public const string CustomOnly = " Host decides; used only when Gore Deaths is Custom.";

    /// <summary>The <c>Gore Deaths</c> choices, in settings-menu order. <see cref="Parse"/> turns any other
    /// value into Standard.</summary>
    public static readonly string[] Choices = { Standard, ExplosionsOnly, Off, Custom };

    /// <summary>
    /// Matching is exact and case-sensitive, so null, a different case or any unknown text all
    /// resolve to Standard.
    /// </summary>
    public static BloodFXGoreDeathsMode Parse(string value) => value switch
    {
        ExplosionsOnly => BloodFXGoreDeathsMode.ExplosionsOnly,
        Off => BloodFXGoreDeathsMode.Off,
        Custom => BloodFXGoreDeathsMode.Custom,
        _ => BloodFXGoreDeathsMode.Standard,
    };

    /// <summary>
    /// Seven entries left at their default values, used as the source rules of the ExplosionsOnly
    /// preset.
    /// </summary>
    static readonly BloodFXGibSourceRule[] NoSourceRules = new BloodFXGibSourceRule[7];

    /// <summary>Resolves a preset to the rule set the host uses. <see cref="Custom"/> is the caller's own set
    /// unchanged; <paramref name="hostShowsImpactTears"/> turns the impact rules off when false.</summary>
    public static BloodFXGoreInputs ForHost(BloodFXGoreDeathsMode mode, bool bloodEffectsEnabled, in BloodFXGoreInputs custom, uint roundSalt, byte hostKindMask, bool hostShowsImpactTears, IReadOnlyDictionary<string, int> supportedCauses)
    {
        // Custom ignores every other argument, including bloodEffectsEnabled and
        // hostShowsImpactTears.
        if (mode == BloodFXGoreDeathsMode.Custom) return custom;

        // Every preset except Custom bursts only the causes listed in DefaultBurstCauses that
        // supportedCauses knows.
        uint burstCauses = BloodFXCauseMask.Parse(DefaultBurstCauses, supportedCauses, null);
        if (mode == BloodFXGoreDeathsMode.ExplosionsOnly)
        {
            // ExplosionsOnly never uses hostShowsImpactTears: its impact rules are always Off, and
            // gib deaths follow bloodEffectsEnabled alone.
            var rules = new BloodFXGibRules(roundSalt, 100, 0u, 0, BloodFXGibLimbs.All,
                hostKindMask, 0f, 0f, NoSourceRules);
            return new BloodFXGoreInputs(bloodEffectsEnabled, burstCauses, in rules, BloodFXGibImpactRules.Off,
                BloodFXGibSourceAllowances.Defaults);
        }

        // Off keeps the default rules and causes but always reports gib deaths as disabled.
        // Standard enables them only when blood effects are on.
        return new BloodFXGoreInputs(
            bloodEffectsEnabled && mode != BloodFXGoreDeathsMode.Off, burstCauses, BloodFXGibRules.Defaults(roundSalt, hostKindMask),
            hostShowsImpactTears ? BloodFXGibImpactRules.Defaults : BloodFXGibImpactRules.Off, BloodFXGibSourceAllowances.Defaults);
    }
}

/// <summary>The gore settings the host resolves: whether gib deaths are on, which causes burst a body, and
/// the rules they follow.</summary>
internal readonly struct BloodFXGoreInputs
{
    public readonly bool GibDeathsEnabled;

    public readonly uint CauseMask;

    public readonly BloodFXGibRules Rules;

    public readonly BloodFXGibImpactRules Impact;

    public readonly BloodFXGibSourceAllowances Allowances;

    public BloodFXGoreInputs(bool gibDeathsEnabled, uint causeMask, in BloodFXGibRules rules, in BloodFXGibImpactRules impact, in BloodFXGibSourceAllowances allowances)
    {
        GibDeathsEnabled = gibDeathsEnabled;
        CauseMask = causeMask;
        Rules = rules;
        Impact = impact;
        Allowances = allowances;
    }
}
