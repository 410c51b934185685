/*
 * Binds the gore-death settings to a BepInEx config file and turns their current values into the
 * rule objects the gore logic reads. Bind creates every entry in a fixed order and passes them to
 * the private constructor, which also gathers them into one ordered policy list.
 * SubscribeSettingChanged attaches a single handler to every entry. Read builds a BloodFXGibRules
 * from the current values, clamping chances and speeds, and refills one source array held by the
 * instance on each call. ReadAllowances builds kind masks for three named kill sources, and
 * Describe renders the raw values as one log line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx.Configuration;

namespace TelviVia.Experience.BloodFX;

// Declares and reads the gore-death settings. The host decides; they are used only when Gore Deaths is Custom.
internal sealed class BloodFXGibRuleConfig
{
    /// <summary>
    /// Keys and sections together identify each entry in the config file, so renaming one makes
    /// BepInEx treat it as a new entry with its default value.
    /// </summary>
    internal const string DeathChanceKey = "Burst Chance";
    internal const string PartialCausesKey = "Limb Loss Deaths";
    internal const string PartialChanceKey = "Limb Loss Chance";
    internal const string PartialLimbsKey = "Limbs That Can Come Off";
    internal const string FullVelocityKey = "Burst Speed";
    internal const string PartialVelocityKey = "Limb Loss Speed";
    /// <summary>
    /// With these defaults a matching death always bursts and limb loss stays off, because the
    /// cause list is empty and its chance is 0.
    /// </summary>
    internal const int DefaultDeathChance = 100;
    internal const string DefaultPartialCauses = "";
    internal const int DefaultPartialChance = 0;
    internal const string DefaultPartialLimbs = "head,arm,leg";
    internal const int DefaultSourceChance = 100;
    internal const string StrangerChainsawKindKey = "Stranger Chainsaw Effect";
    internal const string StrangerChainsawChanceKey = "Stranger Chainsaw Chance";
    internal const string VariantChoice = "Variant";
    internal const string HeadCrushKindKey = "Creature Head Crush Effect";
    internal const string HeadCrushChanceKey = "Creature Head Crush Chance";
    internal const string ThrowImpactKindKey = "Creature Throw Impact Effect";
    internal const string ThrowImpactChanceKey = "Creature Throw Impact Chance";
    internal const string ThrowImpactBothChoice = "Both";
    /// <summary>
    /// Section names are part of each entry's identity in the file, just like the keys.
    /// </summary>
    private const string DeathsSection = "2 - Gore Deaths";
    private const string KillerSection = "3 - Gore By Killer";
    private const string AdvancedSection = "9 - Advanced";
    /// <summary>
    /// Both text arrays below hold exactly this many entries and are indexed by the same source
    /// index that is passed to BloodFXGibSourceTable.
    /// </summary>
    private const int SourceCount = 7;
    /// <summary>
    /// Kind bit masks for the three extra sources; the KindMask helpers return one of these when
    /// the configured value does not narrow it to a single kind.
    /// </summary>
    private const byte ThrowImpactAllowedMask = 6;
    private const byte HeadCrushAllowedMask = 4;
    private const byte StrangerChainsawAllowedMask = 14;
    /// <summary>
    /// These arrays become the AcceptableValueList for their entries, so every saved value outside
    /// them is outside the allowed list.
    /// </summary>
    internal static readonly string[] StrangerChainsawChoices = { VariantChoice, "Full", "Partial", "Split", "Off" };
    internal static readonly string[] HeadCrushChoices = { "Crush", "Off" };
    internal static readonly string[] ThrowImpactChoices = { ThrowImpactBothChoice, "Full", "Partial", "Off" };
    private static readonly string[] SourceEffectDescriptions =
    {
        "What a Jester kill does to the body: Full bursts it, Off keeps the normal death.",
        "What a Ghost Girl kill does to the body: Full bursts it, Off keeps the normal death.",
        "What an Eyeless Dog kill does to the body: Tear lets the dog rip off one or two limbs while it shakes the body, Off keeps the normal death.",
        "What a Forest Giant kill does: Spill throws flesh and blood from its mouth, Off keeps the normal death; the body count stays normal either way.",
        "What a Cadaver Bloom kill does: Spill throws flesh and blood from the bursting bloom, Off keeps the normal death; the body count stays normal either way.",
        "What a kill by another mod's creature that asks BloodVFX for gore does: Full bursts the body, Off keeps the normal death.",
        "What an Earth Leviathan kill does: Spill throws flesh and blood from its mouth, Off keeps the normal death; the body count stays normal either way.",
    };
    private static readonly string[] SourceKills =
    {
        "a Jester kill", "a Ghost Girl kill", "an Eyeless Dog kill", "a Forest Giant kill", "a Cadaver Bloom kill", "a kill by another mod's creature", "an Earth Leviathan kill",
    };
    internal readonly ConfigEntry<int> DeathChance;
    internal readonly ConfigEntry<string> PartialCauses;
    internal readonly ConfigEntry<int> PartialChance;
    internal readonly ConfigEntry<string> PartialLimbs;
    internal readonly ConfigEntry<float> FullVelocity;
    internal readonly ConfigEntry<float> PartialVelocity;
    /// <summary>
    /// SourceKinds and SourceChances are parallel arrays with one kind entry and one chance entry
    /// per source index.
    /// </summary>
    internal readonly ConfigEntry<string>[] SourceKinds;
    internal readonly ConfigEntry<int>[] SourceChances;
    internal readonly ConfigEntry<string> StrangerChainsawKind;
    internal readonly ConfigEntry<int> StrangerChainsawChance;
    internal readonly ConfigEntry<string> HeadCrushKind;
    internal readonly ConfigEntry<int> HeadCrushChance;
    internal readonly ConfigEntry<string> ThrowImpactKind;
    internal readonly ConfigEntry<int> ThrowImpactChance;
    /// <summary>
    /// Holds every entry in the order the constructor adds them, and PolicyEntries exposes it.
    /// </summary>
    private readonly ConfigEntryBase[] _policyEntries;
    /// <summary>
    /// Overwritten by every Read call and handed to the BloodFXGibRules it builds, so no new source
    /// array is allocated per read.
    /// </summary>
    private readonly BloodFXGibSourceRule[] _readSources = new BloodFXGibSourceRule[SourceCount];
    internal IEnumerable<ConfigEntryBase> PolicyEntries => _policyEntries;

    /// <summary>
    /// Only Bind calls this. The loop reads both source arrays by sourceKinds.Length, so
    /// sourceChances must be at least as long.
    /// </summary>
    private BloodFXGibRuleConfig(
        ConfigEntry<int> deathChance,
        ConfigEntry<string> partialCauses,
        ConfigEntry<int> partialChance,
        ConfigEntry<string> partialLimbs,
        ConfigEntry<float> fullVelocity,
        ConfigEntry<float> partialVelocity,
        ConfigEntry<string>[] sourceKinds,
        ConfigEntry<int>[] sourceChances,
        ConfigEntry<string> strangerChainsawKind,
        ConfigEntry<int> strangerChainsawChance,
        ConfigEntry<string> headCrushKind,
        ConfigEntry<int> headCrushChance,
        ConfigEntry<string> throwImpactKind,
        ConfigEntry<int> throwImpactChance)
    {
        DeathChance = deathChance;
        PartialCauses = partialCauses;
        PartialChance = partialChance;
        PartialLimbs = partialLimbs;
        FullVelocity = fullVelocity;
        PartialVelocity = partialVelocity;
        SourceKinds = sourceKinds;
        SourceChances = sourceChances;
        StrangerChainsawKind = strangerChainsawKind;
        StrangerChainsawChance = strangerChainsawChance;
        HeadCrushKind = headCrushKind;
        HeadCrushChance = headCrushChance;
        ThrowImpactKind = throwImpactKind;
        ThrowImpactChance = throwImpactChance;
        // Order of the policy list: the six general entries, then a kind-and-chance pair for each
        // source, then the chainsaw, head-crush and throw-impact pairs.
        var entries = new List<ConfigEntryBase> { deathChance, partialCauses, partialChance, partialLimbs, fullVelocity, partialVelocity };
        for (var index = 0; index < sourceKinds.Length; index++)
        {
            entries.Add(sourceKinds[index]);
            entries.Add(sourceChances[index]);
        }

        entries.Add(strangerChainsawKind);
        entries.Add(strangerChainsawChance);
        entries.Add(headCrushKind);
        entries.Add(headCrushChance);
        entries.Add(throwImpactKind);
        entries.Add(throwImpactChance);
        _policyEntries = entries.ToArray();
    }

    /// <summary>
    /// For a source whose ConfigName is "X", this gives "X Death Effect". The matching chance key
    /// is "X Death Chance".
    /// </summary>
    internal static string SourceKindKey(int index) => $"{BloodFXGibSourceTable.ConfigName(index)} Death Effect";

    internal static string SourceChanceKey(int index) => $"{BloodFXGibSourceTable.ConfigName(index)} Death Chance";

    /// <summary>
    /// Lists the kind names a source's effect entry accepts, with the source's default always
    /// first. Each other kind from 0 to 5 follows in numeric order when
    /// BloodFXGibSourceTable.Allows accepts it for that source. For example, if the default is kind
    /// 2 and the source also allows kinds 0 and 4, the result is the names of 2, 0 and 4.
    /// </summary>
    internal static string[] AllowedKindNames(int index)
    {
        var preset = BloodFXGibSourceTable.DefaultKind(index);
        var names = new List<string>(6) { BloodFXGibKinds.ConfigName(preset) };
        for (var kind = (byte)0; kind <= 5; kind++)
        {
            if (kind != (byte)preset && BloodFXGibSourceTable.Allows(index, (BloodFXGibKind)kind))
            {
                names.Add(BloodFXGibKinds.ConfigName((BloodFXGibKind)kind));
            }
        }

        return names.ToArray();
    }

    /// <summary>
    /// Must run once per config file. Binding the same section and key again returns the existing
    /// entry, and the result becomes the instance that Read and Describe use.
    /// </summary>
    internal static BloodFXGibRuleConfig Bind(ConfigFile config)
    {
        var deathChance = config.Bind(
            DeathsSection,
            DeathChanceKey,
            DefaultDeathChance,
            new ConfigDescription("Percent chance that a death from one of those causes bursts the body. Host decides; used only when Gore Deaths is Custom.", new AcceptableValueRange<int>(0, 100)));
        var partialCauses = config.Bind(
            DeathsSection,
            PartialCausesKey,
            DefaultPartialCauses,
            "Causes of death that tear off one limb and leave the body, comma-separated from the same list; empty for none. Host decides; used only when Gore Deaths is Custom.");
        var partialChance = config.Bind(
            DeathsSection,
            PartialChanceKey,
            DefaultPartialChance,
            new ConfigDescription("Percent chance that a death from one of the causes in Limb Loss Deaths tears off a limb. Host decides; used only when Gore Deaths is Custom.", new AcceptableValueRange<int>(0, 100)));
        var partialLimbs = config.Bind(
            DeathsSection,
            PartialLimbsKey,
            DefaultPartialLimbs,
            "Which limbs limb loss can take: head, arm, leg, comma-separated. Host decides; used only when Gore Deaths is Custom.");
        // AcceptableValueRange bounds what config managers offer, and Read clamps the value again
        // with ClampVelocity.
        var fullVelocity = config.Bind(
            AdvancedSection,
            FullVelocityKey,
            30f,
            new ConfigDescription("A death from most causes that throws the body at least this fast, in metres per second, bursts it (a turret throws at 40, a shotgun at 30); 0 turns it off. A killer in Gore By Killer follows its own setting. Host decides; used only when Gore Deaths is Custom.", new AcceptableValueRange<float>(0f, 100f)));
        var partialVelocity = config.Bind(
            AdvancedSection,
            PartialVelocityKey,
            12f,
            new ConfigDescription("A death that throws the body at least this fast, in metres per second, tears off a limb, or cuts the body in half for the Barber; 0 turns it off. Host decides; used only when Gore Deaths is Custom.", new AcceptableValueRange<float>(0f, 100f)));
        var sourceKinds = new ConfigEntry<string>[SourceCount];
        var sourceChances = new ConfigEntry<int>[SourceCount];
        // Each source gets its own effect entry, defaulting to that source's default kind name,
        // and a chance entry defaulting to 100.
        for (var index = 0; index < SourceCount; index++)
        {
            sourceKinds[index] = config.Bind(
                KillerSection,
                SourceKindKey(index),
                BloodFXGibKinds.ConfigName(BloodFXGibSourceTable.DefaultKind(index)),
                new ConfigDescription($"{SourceEffectDescriptions[index]} Host decides; used only when Gore Deaths is Custom.", new AcceptableValueList<string>(AllowedKindNames(index))));
            sourceChances[index] = config.Bind(
                KillerSection,
                SourceChanceKey(index),
                DefaultSourceChance,
                new ConfigDescription($"Percent chance that {SourceKills[index]} gets its death effect; otherwise the death stays normal. Host decides; used only when Gore Deaths is Custom.", new AcceptableValueRange<int>(0, 100)));
        }

        // The default here is Variant, the first of StrangerChainsawChoices, while head crush
        // defaults to Crush and throw impact to Both.
        var strangerChainsawKind = config.Bind(
            KillerSection,
            StrangerChainsawKindKey,
            VariantChoice,
            new ConfigDescription("What the Stranger's chainsaw finisher does to the body. Variant lets each finisher pick (burst, cut in half or one limb), Full, Split or Partial (one limb) allows only that, and Off keeps the normal death. Host decides; used only when Gore Deaths is Custom.", new AcceptableValueList<string>(StrangerChainsawChoices)));
        var strangerChainsawChance = config.Bind(
            KillerSection,
            StrangerChainsawChanceKey,
            DefaultSourceChance,
            new ConfigDescription("Percent chance that a chainsaw finisher gets its effect; otherwise the death stays normal. Standard and Explosions Only use 100. Host decides; used only when Gore Deaths is Custom.", new AcceptableValueRange<int>(0, 100)));
        var headCrushKind = config.Bind(
            KillerSection,
            HeadCrushKindKey,
            HeadCrushChoices[0],
            new ConfigDescription("What a creature's head-crush kill does to the body. Crush destroys the head and leaves the rest of the body whole, with a burst of blood at the neck; Off keeps the normal death. It is off when head is not in Limbs That Can Come Off. Host decides; used only when Gore Deaths is Custom.", new AcceptableValueList<string>(HeadCrushChoices)));
        var headCrushChance = config.Bind(
            KillerSection,
            HeadCrushChanceKey,
            DefaultSourceChance,
            new ConfigDescription("Percent chance that a creature's head-crush kill crushes the head; otherwise the death stays normal. Standard and Explosions Only use 100. Host decides; used only when Gore Deaths is Custom.", new AcceptableValueRange<int>(0, 100)));
        var throwImpactKind = config.Bind(
            KillerSection,
            ThrowImpactKindKey,
            ThrowImpactBothChoice,
            new ConfigDescription("What a creature's throw-into-surface kill does to the body. Both lets the kill pick Full (burst) or Partial (one limb), Full or Partial allows only that, and Off keeps the normal death. Host decides; used only when Gore Deaths is Custom.", new AcceptableValueList<string>(ThrowImpactChoices)));
        var throwImpactChance = config.Bind(
            KillerSection,
            ThrowImpactChanceKey,
            DefaultSourceChance,
            new ConfigDescription("Percent chance that a creature's throw-into-surface kill gets its effect; otherwise the death stays normal. Standard and Explosions Only use 100. Host decides; used only when Gore Deaths is Custom.", new AcceptableValueRange<int>(0, 100)));
        return new BloodFXGibRuleConfig(deathChance, partialCauses, partialChance, partialLimbs, fullVelocity, partialVelocity, sourceKinds, sourceChances, strangerChainsawKind, strangerChainsawChance, headCrushKind, headCrushChance, throwImpactKind, throwImpactChance);
    }

    /// <summary>
    /// The same handler is added to every entry, so a change to any setting fires it once. Calling
    /// this twice adds the handler twice.
    /// </summary>
    internal void SubscribeSettingChanged(EventHandler handler)
    {
        DeathChance.SettingChanged += handler;
        PartialCauses.SettingChanged += handler;
        PartialChance.SettingChanged += handler;
        PartialLimbs.SettingChanged += handler;
        FullVelocity.SettingChanged += handler;
        PartialVelocity.SettingChanged += handler;
        for (var index = 0; index < SourceKinds.Length; index++)
        {
            SourceKinds[index].SettingChanged += handler;
            SourceChances[index].SettingChanged += handler;
        }

        StrangerChainsawKind.SettingChanged += handler;
        StrangerChainsawChance.SettingChanged += handler;
        HeadCrushKind.SettingChanged += handler;
        HeadCrushChance.SettingChanged += handler;
        ThrowImpactKind.SettingChanged += handler;
        ThrowImpactChance.SettingChanged += handler;
    }

    // A config value that is not the name of an allowed kind — an old config file that still says "Variant" for a
    // kind that has no variant, or a mistyped value — falls back to the source's own default rather than to none.
    internal BloodFXGibRules Read(
        uint roundSalt,
        byte hostKindMask,
        IReadOnlyDictionary<string, int> supportedCauses,
        List<string>? ignoredCauses,
        List<string>? ignoredLimbs)
    {
        // Reads each source's effect and chance fresh from its entries, replacing whatever an
        // earlier call left in _readSources.
        for (var index = 0; index < _readSources.Length; index++)
        {
            // A kind is kept only if the text parses and the source allows it. Otherwise the
            // source's default kind is used, as described above.
            var kind = BloodFXGibKinds.TryParseConfigName(SourceKinds[index].Value, out var chosen) && BloodFXGibSourceTable.Allows(index, chosen)
                ? chosen
                : BloodFXGibSourceTable.DefaultKind(index);
            _readSources[index] = new BloodFXGibSourceRule(kind, ClampChance(SourceChances[index].Value));
        }

        // ignoredCauses and ignoredLimbs may be null and are passed straight to the two parsers.
        // The limb and cause lists are parsed from the raw strings on every call.
        return new BloodFXGibRules(
            roundSalt,
            ClampChance(DeathChance.Value),
            BloodFXCauseMask.Parse(PartialCauses.Value, supportedCauses, ignoredCauses),
            ClampChance(PartialChance.Value),
            BloodFXGibLimbList.Parse(PartialLimbs.Value, ignoredLimbs),
            hostKindMask,
            ClampVelocity(FullVelocity.Value),
            ClampVelocity(PartialVelocity.Value),
            _readSources);
    }

    /// <summary>
    /// Builds one allowance for each of the three sources, each with a kind mask from the matching
    /// helper and a chance clamped to 0 to 100.
    /// </summary>
    internal BloodFXGibSourceAllowances ReadAllowances() => BloodFXGibSourceAllowances.From(
    [
        new BloodFXGibSourceAllowance("Bundy.Chainsaw", StrangerChainsawKindMask(StrangerChainsawKind.Value), ClampChance(StrangerChainsawChance.Value)),
        new BloodFXGibSourceAllowance("Creature.HeadCrush", HeadCrushKindMask(HeadCrushKind.Value), ClampChance(HeadCrushChance.Value)),
        new BloodFXGibSourceAllowance("Creature.ThrowImpact", ThrowImpactKindMask(ThrowImpactKind.Value), ClampChance(ThrowImpactChance.Value)),
    ]);

    /// <summary>
    /// Text that TryParseConfigName rejects gives the whole allowed mask, 6. A parsed None gives 0,
    /// which turns the effect off. A parsed kind whose bit overlaps the mask gives that bit alone,
    /// so only that kind is allowed. A parsed kind outside the mask falls back to 6 rather than to
    /// 0.
    /// </summary>
    internal static byte ThrowImpactKindMask(string value) => !BloodFXGibKinds.TryParseConfigName(value, out var chosen)
        ? ThrowImpactAllowedMask
        : chosen == BloodFXGibKind.None
            ? (byte)0
        : BloodFXGibKinds.Bit(chosen) is var kindMask && (ThrowImpactAllowedMask & kindMask) != 0
            ? kindMask
            : ThrowImpactAllowedMask;

    /// <summary>
    /// Only a value that parses as None turns head crush off. Every other value, including text
    /// that does not parse, gives the full mask 4.
    /// </summary>
    internal static byte HeadCrushKindMask(string value) => BloodFXGibKinds.TryParseConfigName(value, out var chosen) && chosen == BloodFXGibKind.None
        ? (byte)0
        : HeadCrushAllowedMask;

    /// <summary>
    /// Follows the same steps as ThrowImpactKindMask, but against mask 14. Unparsed text gives 14,
    /// None gives 0, an allowed kind gives its own bit, and any other kind gives 14.
    /// </summary>
    internal static byte StrangerChainsawKindMask(string value) => !BloodFXGibKinds.TryParseConfigName(value, out var chosen)
        ? StrangerChainsawAllowedMask
        : chosen == BloodFXGibKind.None
            ? (byte)0
        : BloodFXGibKinds.Bit(chosen) is var kindMask && (StrangerChainsawAllowedMask & kindMask) != 0
            ? kindMask
            : StrangerChainsawAllowedMask;

    /// <summary>
    /// Logs the values exactly as stored, before any clamping or parsing, so they can differ from
    /// what Read and ReadAllowances use. Numbers are formatted with the invariant culture so the
    /// line looks the same in every locale.
    /// </summary>
    internal string Describe()
    {
        var builder = new StringBuilder(256);
        builder.Append("gibDeathChance=").Append(DeathChance.Value.ToString(CultureInfo.InvariantCulture));
        builder.Append(", gibPartialCauses='").Append(PartialCauses.Value).Append('\'');
        builder.Append(", gibPartialChance=").Append(PartialChance.Value.ToString(CultureInfo.InvariantCulture));
        builder.Append(", gibPartialLimbs='").Append(PartialLimbs.Value).Append('\'');
        builder.Append(", gibFullVelocity=").Append(FullVelocity.Value.ToString(CultureInfo.InvariantCulture));
        builder.Append(", gibPartialVelocity=").Append(PartialVelocity.Value.ToString(CultureInfo.InvariantCulture));
        builder.Append(", gibSources=[");
        for (var index = 0; index < SourceKinds.Length; index++)
        {
            if (index > 0)
            {
                builder.Append(", ");
            }

            // Each source renders as its config name, its effect text and its chance, for example
            // "X: Full 100%".
            builder.Append(BloodFXGibSourceTable.ConfigName(index)).Append(": ").Append(SourceKinds[index].Value).Append(' ').Append(SourceChances[index].Value.ToString(CultureInfo.InvariantCulture)).Append('%');
        }

        builder.Append("], strangerChainsaw=").Append(StrangerChainsawKind.Value).Append(' ').Append(StrangerChainsawChance.Value.ToString(CultureInfo.InvariantCulture)).Append('%');
        builder.Append(", headCrush=").Append(HeadCrushKind.Value).Append(' ').Append(HeadCrushChance.Value.ToString(CultureInfo.InvariantCulture)).Append('%');
        builder.Append(", throwImpact=").Append(ThrowImpactKind.Value).Append(' ').Append(ThrowImpactChance.Value.ToString(CultureInfo.InvariantCulture)).Append('%');
        return builder.ToString();
    }

    /// <summary>
    /// 150 becomes 100 and -5 becomes 0, so the result always fits in a byte before the cast.
    /// </summary>
    private static byte ClampChance(int chance) => (byte)Math.Clamp(chance, 0, 100);

    /// <summary>
    /// NaN and negative speeds become 0, which turns the threshold off. Anything above 100,
    /// including positive infinity, becomes 100 through Math.Min.
    /// </summary>
    private static float ClampVelocity(float velocity) => float.IsNaN(velocity) || velocity < 0f ? 0f : Math.Min(velocity, 100f);
}

/// <summary>
/// Pairs a source's kind with its chance. The constructor does not check the chance, so Read clamps
/// it to 0 to 100 before building one.
/// </summary>
internal readonly struct BloodFXGibSourceRule
{
    internal readonly BloodFXGibKind Kind;
    internal readonly byte Chance;

    internal BloodFXGibSourceRule(BloodFXGibKind kind, byte chance)
    {
        Kind = kind;
        Chance = chance;
    }
}
