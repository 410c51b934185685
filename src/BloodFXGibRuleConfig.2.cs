/*
 * Binds the host-forced gib settings to a BepInEx config file and turns their current values into
 * an immutable BloodFXGibRules value. Bind creates six scalar settings plus a kind and a chance
 * for each of six sources, then hands them to the private constructor, which also gathers them
 * into one ordered list exposed as PolicyEntries. SubscribeSettingChanged attaches a single
 * handler to all of them, so any edit can prompt a new Read. Read clamps chances and velocities
 * and swaps kind names the source table rejects for that source's default. Describe logs the raw,
 * unresolved values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx.Configuration;

namespace TelviVia.Experience.BloodFX;

/// <summary>
/// The host-forced gib rules: what a death from each source does to the body, which
/// causes may burst the body or take a limb, and the body speeds from which it does.
/// </summary>
internal sealed class BloodFXGibRuleConfig
{
    // Keys are player-facing: they appear verbatim in the configuration manager,
    // so they read as the feature does.
    internal const string DeathChanceKey = "Gib Death Chance";
    internal const string PartialCausesKey = "Gib Partial Causes";
    internal const string PartialChanceKey = "Gib Partial Chance";
    internal const string PartialLimbsKey = "Gib Partial Limbs";
    internal const string FullVelocityKey = "Gib Full Velocity";
    internal const string PartialVelocityKey = "Gib Partial Velocity";

    internal const int DefaultDeathChance = 100;
    /// <summary>
    /// An empty cause list together with the 0 partial chance means no death cause takes a partial
    /// gib until the host sets both.
    /// </summary>
    internal const string DefaultPartialCauses = "";
    internal const int DefaultPartialChance = 0;
    internal const string DefaultPartialLimbs = "head,arm,leg";
    /// <summary>
    /// Equal to MaxChance (100), so by default each source's outcome applies on every death it
    /// causes.
    /// </summary>
    internal const int DefaultSourceChance = BloodFXGibRules.MaxChance;

    /// <summary>
    /// Appended to every description below, because these values only take effect on the host's
    /// game.
    /// </summary>
    private const string HostDecides = " The host's setting decides; your own value applies only when you host.";

    /// <summary>
    /// Indexed 0–5 next to BloodFXGibSourceTable's name for the same index. Reordering one list
    /// without the other would attach the wrong creature to a setting's description.
    /// </summary>
    private static readonly string[] SourceSubjects =
    {
        "the Jester",
        "the Ghost Girl",
        "an Eyeless Dog",
        "a Forest Giant",
        "a Cadaver Bloom",
        "a creature from another mod that asks BloodVFX for a gib (any source key not listed above)",
    };

    internal readonly ConfigEntry<int> DeathChance;
    internal readonly ConfigEntry<string> PartialCauses;
    internal readonly ConfigEntry<int> PartialChance;
    internal readonly ConfigEntry<string> PartialLimbs;
    internal readonly ConfigEntry<float> FullVelocity;
    internal readonly ConfigEntry<float> PartialVelocity;
    /// <summary>
    /// SourceKinds and SourceChances are parallel arrays: the same index describes the same source.
    /// </summary>
    internal readonly ConfigEntry<string>[] SourceKinds;
    internal readonly ConfigEntry<int>[] SourceChances;

    /// <summary>
    /// Order: the six scalar entries first, then a kind and chance pair for each source in index
    /// order.
    /// </summary>
    private readonly ConfigEntryBase[] _policyEntries;
    /// <summary>
    /// Refilled on every Read. The BloodFXGibRules constructor clones it, so rules already returned
    /// do not change when it is refilled.
    /// </summary>
    private readonly BloodFXGibSourceRule[] _readSources = new BloodFXGibSourceRule[6];

    private BloodFXGibRuleConfig(
        ConfigEntry<int> deathChance,
        ConfigEntry<string> partialCauses,
        ConfigEntry<int> partialChance,
        ConfigEntry<string> partialLimbs,
        ConfigEntry<float> fullVelocity,
        ConfigEntry<float> partialVelocity,
        ConfigEntry<string>[] sourceKinds,
        ConfigEntry<int>[] sourceChances)
    {
        DeathChance = deathChance;
        PartialCauses = partialCauses;
        PartialChance = partialChance;
        PartialLimbs = partialLimbs;
        FullVelocity = fullVelocity;
        PartialVelocity = partialVelocity;
        SourceKinds = sourceKinds;
        SourceChances = sourceChances;

        List<ConfigEntryBase> entries = new()
        {
            deathChance,
            partialCauses,
            partialChance,
            partialLimbs,
            fullVelocity,
            partialVelocity,
        };
        // Interleaves the pairs so each source's kind is directly followed by its chance.
        for (var index = 0; index < sourceKinds.Length; index++)
        {
            entries.Add(sourceKinds[index]);
            entries.Add(sourceChances[index]);
        }

        _policyEntries = entries.ToArray();
    }

    /// <summary>
    /// Exposes the backing array as a sequence rather than handing out a copy.
    /// </summary>
    internal IEnumerable<ConfigEntryBase> PolicyEntries => _policyEntries;

    internal static string SourceKindKey(int index) => "Gib Source " + BloodFXGibSourceTable.ConfigName(index);
    /// <summary>
    /// The kind key with " Chance" appended, so both settings of a source share one prefix.
    /// </summary>
    internal static string SourceChanceKey(int index) => SourceKindKey(index) + " Chance";

    /// <summary>
    /// Lists the kind names a source may use with its default kind first. Bind uses this array as
    /// the AcceptableValueList, and SourceKindDescription calls allowed[0] the default, so the
    /// order matters.
    /// </summary>
    internal static string[] AllowedKindNames(int index)
    {
        BloodFXGibKind defaultKind = BloodFXGibSourceTable.DefaultKind(index);
        List<string> names = new(6) { BloodFXGibKinds.ConfigName(defaultKind) };
        // Walks every kind from None to Spill in enum order. The default is skipped here because
        // it is already first, so no name appears twice.
        for (var kind = BloodFXGibKind.None; kind <= BloodFXGibKind.Spill; kind++)
        {
            if (kind != defaultKind && BloodFXGibSourceTable.Allows(index, kind))
            {
                names.Add(BloodFXGibKinds.ConfigName(kind));
            }
        }

        return names.ToArray();
    }

    /// <summary>
    /// Binds every setting with its description and allowed range or list. BepInEx limits values to
    /// those ranges, and Read clamps them again anyway.
    /// </summary>
    internal static BloodFXGibRuleConfig Bind(ConfigFile config, string section)
    {
        var deathChance = config.Bind(
            section,
            DeathChanceKey,
            DefaultDeathChance,
            new ConfigDescription(
                "Percent chance (0-100) that a death from a cause in 'Gib Death Causes' bursts the body. Applies only to deaths without a known killer that the velocity rules ('Gib Full Velocity', 'Gib Partial Velocity') did not take; a known killer follows its own 'Gib Source' rule. 100 bursts every such death, 0 none."
                + HostDecides,
                new AcceptableValueRange<int>(0, 100)));

        var partialCauses = config.Bind(
            section,
            PartialCausesKey,
            DefaultPartialCauses,
            new ConfigDescription(
                "Comma-separated CauseOfDeath names whose deaths may take a partial gib (losing a limb) when 'Gib Death Causes' did not burst the body. Same supported list as 'Gib Death Causes'; other names are ignored with one warning. Empty for none. A death from one of these causes, when 'Gib Partial Chance' passes, takes one limb from 'Gib Partial Limbs'; the body stays recoverable."
                + HostDecides));

        var partialChance = config.Bind(
            section,
            PartialChanceKey,
            DefaultPartialChance,
            new ConfigDescription(
                "Percent chance (0-100) that a death from a cause in 'Gib Partial Causes' takes a partial gib." + HostDecides,
                new AcceptableValueRange<int>(0, 100)));

        var partialLimbs = config.Bind(
            section,
            PartialLimbsKey,
            DefaultPartialLimbs,
            new ConfigDescription(
                "Comma-separated limbs a partial gib may take: head, arm, leg. Other names are ignored with one warning."
                + HostDecides));

        var fullVelocity = config.Bind(
            section,
            FullVelocityKey,
            BloodFXGibRules.DefaultFullVelocity,
            new ConfigDescription(
                "Body speed in m/s (0-100) from which a death that would leave a body bursts it instead, whatever killed the player, when its cause is one 'Gib Death Causes' supports. "
                + "The game throws the body at this speed: a landmine 80 divided by the distance, a turret 40, a shotgun 30, a Nutcracker kick 25. "
                + "A known killer's 'Gib Source' rule comes first; 'Gib Death Causes' decides below this speed. 0 turns it off."
                + HostDecides,
                new AcceptableValueRange<float>(0f, BloodFXGibRules.MaxVelocity)));

        var partialVelocity = config.Bind(
            section,
            PartialVelocityKey,
            BloodFXGibRules.DefaultPartialVelocity,
            new ConfigDescription(
                "Body speed in m/s (0-100) from which a death that leaves a body loses one limb, whatever killed the player: "
                + "of 'Gib Partial Limbs', the one on the side the body was thrown toward. "
                + "A death that draws the sliced body (the Barber's) is cut in half at the waist instead. "
                + "For example the spike trap throws the body at 17, the Barber at 14. "
                + "Applies below 'Gib Full Velocity'; a known killer's 'Gib Source' rule comes first. 0 turns it off."
                + HostDecides,
                new AcceptableValueRange<float>(0f, BloodFXGibRules.MaxVelocity)));

        // Exactly six sources, matching _readSources and the six source rules BloodFXGibRules
        // requires.
        var sourceKinds = new ConfigEntry<string>[6];
        var sourceChances = new ConfigEntry<int>[6];
        for (var index = 0; index < 6; index++)
        {
            string[] allowed = AllowedKindNames(index);
            // The default value is the source's default kind name, which AllowedKindNames also
            // places first in the allowed list.
            sourceKinds[index] = config.Bind(
                section,
                SourceKindKey(index),
                BloodFXGibKinds.ConfigName(BloodFXGibSourceTable.DefaultKind(index)),
                new ConfigDescription(SourceKindDescription(index, allowed), new AcceptableValueList<string>(allowed)));
            sourceChances[index] = config.Bind(
                section,
                SourceChanceKey(index),
                DefaultSourceChance,
                new ConfigDescription(
                    "Percent chance (0-100) that a death caused by " + SourceSubjects[index]
                    + " takes the outcome set in '" + SourceKindKey(index) + "'; otherwise it stays vanilla. If the host or the player who died runs a BloodVFX without that outcome, the velocity and cause rules decide and this chance is not used."
                    + HostDecides,
                    new AcceptableValueRange<int>(0, 100)));
        }

        return new BloodFXGibRuleConfig(deathChance, partialCauses, partialChance, partialLimbs, fullVelocity, partialVelocity, sourceKinds, sourceChances);
    }

    /// <summary>
    /// Adds the same handler to all entries. Calling this twice adds it twice, and each change then
    /// raises it twice.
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
    }

    /// <summary>
    /// Resolves the settings into immutable rules. A kind name the current table does
    /// not allow for its source reads as that source's default kind.
    /// </summary>
    internal BloodFXGibRules Read(
        uint roundSalt,
        byte hostKindMask,
        IReadOnlyDictionary<string, int> supportedCauses,
        List<string> ignoredCauses,
        List<string> ignoredLimbs)
    {
        // A stored kind is kept only if it parses and the table allows it for this source.
        // Otherwise it reads as the source default. For example, a name that parses but is not
        // allowed for index 2 becomes DefaultKind(2).
        for (var index = 0; index < _readSources.Length; index++)
        {
            BloodFXGibKind kind = BloodFXGibKinds.TryParseConfigName(SourceKinds[index].Value, out BloodFXGibKind parsed)
                && BloodFXGibSourceTable.Allows(index, parsed)
                ? parsed
                : BloodFXGibSourceTable.DefaultKind(index);
            // Chances are clamped into 0–100 here because the rules store them as bytes.
            _readSources[index] = new BloodFXGibSourceRule(kind, ClampChance(SourceChances[index].Value));
        }

        // The salt and host kind mask pass through untouched. The two ignored lists go to the
        // cause and limb parsers together with the raw strings.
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
    /// Prints stored values, not the clamped or resolved ones Read produces. Numbers use the
    /// invariant culture, for example "gibFullVelocity=30, gibPartialVelocity=12".
    /// </summary>
    internal string Describe()
    {
        StringBuilder builder = new(256);
        builder.Append("gibDeathChance=")
            .Append(DeathChance.Value.ToString(CultureInfo.InvariantCulture))
            .Append(", gibPartialCauses='").Append(PartialCauses.Value).Append('\'')
            .Append(", gibPartialChance=")
            .Append(PartialChance.Value.ToString(CultureInfo.InvariantCulture))
            .Append(", gibPartialLimbs='").Append(PartialLimbs.Value).Append('\'')
            .Append(", gibFullVelocity=")
            .Append(FullVelocity.Value.ToString(CultureInfo.InvariantCulture))
            .Append(", gibPartialVelocity=")
            .Append(PartialVelocity.Value.ToString(CultureInfo.InvariantCulture))
            .Append(", gibSources=[");
        for (var index = 0; index < SourceKinds.Length; index++)
        {
            if (index > 0)
            {
                builder.Append(", ");
            }

            // Each source renders as "<config name>: <kind> <chance>%", separated by commas inside
            // the brackets.
            builder.Append(BloodFXGibSourceTable.ConfigName(index))
                .Append(": ").Append(SourceKinds[index].Value)
                .Append(' ').Append(SourceChances[index].Value.ToString(CultureInfo.InvariantCulture)).Append('%');
        }

        return builder.Append(']').ToString();
    }

    /// <summary>
    /// Builds a source's kind description: the choices, which one is the default, then one sentence
    /// per non-vanilla choice in allowed order. A kind that matches none of the branches below adds
    /// no sentence.
    /// </summary>
    private static string SourceKindDescription(int index, string[] allowed)
    {
        string vanilla = BloodFXGibKinds.ConfigName(BloodFXGibKind.None);
        StringBuilder line = new(640);
        line.Append("What a death caused by ").Append(SourceSubjects[index])
            .Append(" does to the body. Choices: ").Append(string.Join(", ", allowed))
            .Append(". Values are case-sensitive; anything else reads as ").Append(allowed[0])
            .Append(", the default. ").Append(vanilla).Append(" keeps the vanilla death.");
        for (var choice = 0; choice < allowed.Length; choice++)
        {
            // The vanilla choice is already explained in the opening sentence.
            if (string.Equals(allowed[choice], vanilla, StringComparison.Ordinal))
            {
                continue;
            }

            if (string.Equals(allowed[choice], BloodFXGibKinds.ConfigName(BloodFXGibKind.Full), StringComparison.Ordinal))
            {
                line.Append(" Full bursts the body into pieces and leaves no recoverable body.");
            }
            else if (string.Equals(allowed[choice], BloodFXGibKinds.ConfigName(BloodFXGibKind.Split), StringComparison.Ordinal))
            {
                line.Append(" Split cuts the body in half at the waist; the body stays recoverable.");
            }
            else if (string.Equals(allowed[choice], BloodFXGibKinds.ConfigName(BloodFXGibKind.Tear), StringComparison.Ordinal))
            {
                line.Append(" Tear lets the dog rip one or two limbs off the body while it shakes it; the body stays recoverable.");
            }
            else if (string.Equals(allowed[choice], BloodFXGibKinds.ConfigName(BloodFXGibKind.Spill), StringComparison.Ordinal))
            {
                line.Append(" Spill throws flesh chunks and blood from the giant's mouth or the bursting bloom; the death, items and body count stay vanilla.");
            }
        }

        return line.Append(" This rule replaces the velocity rules and 'Gib Death Causes' for these deaths.").Append(HostDecides).ToString();
    }

    /// <summary>
    /// Clamps before the byte cast so the result fits: -5 gives 0, 150 gives 100, 42 stays 42.
    /// </summary>
    private static byte ClampChance(int chance) => (byte)(chance < 0 ? 0 : chance > BloodFXGibRules.MaxChance ? BloodFXGibRules.MaxChance : chance);

    /// <summary>
    /// NaN and negatives become 0, which turns the threshold off. Values above MaxVelocity become
    /// 100, so 250 reads as 100.
    /// </summary>
    private static float ClampVelocity(float velocity)
        => float.IsNaN(velocity) || velocity < 0f ? 0f : velocity > BloodFXGibRules.MaxVelocity ? BloodFXGibRules.MaxVelocity : velocity;
}
