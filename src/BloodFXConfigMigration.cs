using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ZENRIRIXCore.Configuration;

namespace TelviVia.Experience.BloodFX
{
    /// <summary>
    /// Moves settings saved by earlier BloodVFX versions — which kept every setting under one
    /// umbrella section — into the sections the user interface shows now.
    ///
    /// A config entry created from code groups under the section its definition names, so a newer
    /// build's settings would otherwise all start at their defaults even though the user's values
    /// are still sitting in the file.
    ///
    /// Everything goes through file-level helpers rather than typed config entries because a value
    /// whose saved text no longer fits the current type would throw out of the binder and mask the
    /// problem. The migration is stamped with a schema version and runs only once per file.
    /// </summary>
    internal static class BloodFXConfigMigration
    {
        /// <summary>
        /// Migrate skips any file stamped at this version or higher, so raising it makes every file
        /// run the whole migration once more.
        /// </summary>
        internal const int CurrentSchemaVersion = 1;
        private const string MigrationSection = "00 - Migration";
        private const string MigrationVersionKey = "ConfigSchemaVersion";
        private const string ConfigHeader =
            "## BloodVFX configuration. Settings from older versions were moved to their new " +
            "sections automatically.";

        /// <summary>The former umbrella section. Only a file left behind by an earlier build still
        /// has any of its keys here, for the sections below to move.</summary>
        private const string LegacySection = "08 - Blood FX";
        /// <summary>
        /// Read from BepInEx's shared config folder, and only when this plugin's own file has no
        /// legacy keys.
        /// </summary>
        private const string CompanyConfigFileName = "com.zenririx.company.cfg";
        private const string GoreDeathsKey = "Gore Deaths";
        private const string GibDeathsEnabledKey = "Gib Deaths Enabled";

        /// <summary>
        /// Legacy key, the section it moves to, and its name there.
        /// </summary>
        internal static readonly (string oldKey, string newSection, string newKey)[] Moves =
        {
            ("Enabled", "1 - General", "Blood Effects Enabled"),
            ("Intensity Multiplier", "1 - General", "Blood Amount"),
            ("Suppress Vanilla Blood Pools", "1 - General", "Replace Vanilla Blood"),

            ("Gib Death Causes", "2 - Gore Deaths", "Deaths That Burst The Body"),
            ("Gib Death Chance", "2 - Gore Deaths", "Burst Chance"),
            ("Gib Partial Causes", "2 - Gore Deaths", "Limb Loss Deaths"),
            ("Gib Partial Chance", "2 - Gore Deaths", "Limb Loss Chance"),
            ("Gib Partial Limbs", "2 - Gore Deaths", "Limbs That Can Come Off"),
            ("Gib Impact Velocity", "2 - Gore Deaths", "Hard Hit Limb Tear Speed"),
            ("Gib Impact Max Limbs", "2 - Gore Deaths", "Max Limbs Torn"),
            ("Gib Piece Lifetime Seconds", "2 - Gore Deaths", "Body Piece Lifetime"),
            ("Gib Survivor Pieces", "2 - Gore Deaths", "Big Pieces Left"),
            ("Gib Chunk Pieces", "2 - Gore Deaths", "Small Chunks Left"),
            ("Gib Audio Volume", "2 - Gore Deaths", "Burst Sound Volume"),
            ("Gib Blood Plume", "2 - Gore Deaths", "Burst Blood Cloud"),

            ("Gib Source Jester", "3 - Gore By Killer", "Jester Death Effect"),
            ("Gib Source Jester Chance", "3 - Gore By Killer", "Jester Death Chance"),
            ("Gib Source Ghost Girl", "3 - Gore By Killer", "Ghost Girl Death Effect"),
            ("Gib Source Ghost Girl Chance", "3 - Gore By Killer", "Ghost Girl Death Chance"),
            ("Gib Source Eyeless Dog", "3 - Gore By Killer", "Eyeless Dog Death Effect"),
            ("Gib Source Eyeless Dog Chance", "3 - Gore By Killer", "Eyeless Dog Death Chance"),
            ("Gib Source Forest Giant", "3 - Gore By Killer", "Forest Giant Death Effect"),
            ("Gib Source Forest Giant Chance", "3 - Gore By Killer", "Forest Giant Death Chance"),
            ("Gib Source Cadaver Bloom", "3 - Gore By Killer", "Cadaver Bloom Death Effect"),
            ("Gib Source Cadaver Bloom Chance", "3 - Gore By Killer", "Cadaver Bloom Death Chance"),
            ("Gib Source Creature Mod", "3 - Gore By Killer", "Modded Creature Death Effect"),
            ("Gib Source Creature Mod Chance", "3 - Gore By Killer", "Modded Creature Death Chance"),
            ("Gib Source Stranger Chainsaw", "3 - Gore By Killer", "Stranger Chainsaw Effect"),
            ("Gib Source Stranger Chainsaw Chance",
             "3 - Gore By Killer", "Stranger Chainsaw Chance"),

            ("World Decal Cap", "4 - Blood On Walls And Floors", "Max Wall And Floor Blood"),
            ("Decal Fade Seconds", "4 - Blood On Walls And Floors", "Old Blood Fade Time"),

            ("Body Decal Cap Per Player", "5 - Blood On Bodies", "Max Blood On Each Player"),
            ("Creature Body Decal Cap", "5 - Blood On Bodies", "Max Blood On Each Creature"),
            ("Enable Bundy Damage Blood", "5 - Blood On Bodies", "Blood On Bundy"),

            ("Bloody Footprints Enabled", "6 - Footprints", "Bloody Footprints Enabled"),
            ("Footprint Lifetime Seconds", "6 - Footprints", "Footprint Fade Time"),
            ("Footprint Budget", "6 - Footprints", "Max Footprints"),
            ("Footprint Steps From Wound", "6 - Footprints", "Steps After A Wound"),
            ("Footprint Steps From Pool", "6 - Footprints", "Steps After A Blood Pool"),

            ("Creature Streams Enabled", "7 - Creature Blood", "Creature Streams Enabled"),
            ("Creature Streams Per Creature", "7 - Creature Blood", "Max Streams Per Creature"),
            ("Creature Streams Max", "7 - Creature Blood", "Max Streams Total"),
            ("Creature Stream Decal Streams",
             "7 - Creature Blood", "Streams That Splash Walls"),
            ("Creature Stream Emission Multiplier", "7 - Creature Blood", "Stream Thickness"),

            ("Max Blood Events Per Second", "8 - Performance", "Max Blood Bursts Per Second"),
            ("Max Viewer Distance", "8 - Performance", "Hide Blood Farther Than"),

            ("Gib Full Velocity", "9 - Advanced", "Burst Speed"),
            ("Gib Partial Velocity", "9 - Advanced", "Limb Loss Speed"),
            ("Gib Impact Window Seconds", "9 - Advanced", "Limb Tear Window"),
            ("Enable Decals On Room Materials",
             "9 - Advanced", "Show Blood On Facility Walls"),
            ("Debug Logging", "9 - Advanced", "Debug Logging"),
        };

        /// <summary>
        /// Any exception from Migrate is caught here, so a broken or unreadable config file does
        /// not stop the plugin from loading.
        /// </summary>
        internal static void MigrateSafely(ConfigFile config, ManualLogSource log)
        {
            try
            {
                Migrate(config, log);
            }
            catch (Exception exception)
            {
                // The source file is untouched on this failure path, so the move runs again next
                // launch; this session stops saving and reloads what the file holds.
                if (config != null)
                {
                    // With saving off, setting a value this session cannot rewrite the file, so
                    // its legacy keys stay where the next launch's migration reads them.
                    config.SaveOnConfigSet = false;
                }
                log?.LogError(
                    "[TelviVia.BloodFX] Config migration failed; settings " +
                    "are not saved this session, so the move runs " +
                    $"again next launch, and default settings are in force for this session: " +
                    $"{exception}");
                try
                {
                    // The reload is guarded on its own, so a second failure only logs a warning.
                    if (config != null && File.Exists(config.ConfigFilePath))
                    {
                        config.Reload();
                    }
                }
                catch (Exception reloadException)
                {
                    log?.LogWarning(
                        "[TelviVia.BloodFX] Config reload after the failed " +
                        "migration also failed: " + reloadException.Message);
                }
            }
        }

        private static void Migrate(ConfigFile config, ManualLogSource log)
        {
            string path = config.ConfigFilePath;
            Dictionary<ConfigDefinition, string> values = ConfigValuesFile.Read(path);
            // The whole file is read up front. A file already at or past the current schema is
            // returned untouched, which is what limits the migration to one run per file.
            if (ConfigValuesFile.ReadSchemaVersion(values, MigrationSection, MigrationVersionKey) >=
                CurrentSchemaVersion)
            {
                return;
            }
            // Order matters: the company file is read only when this file has no legacy keys.
            // Anything it supplies makes the check below true, so imported keys move exactly like
            // local ones.
            bool importedFromCompanyConfig = !HasLegacyEntry(values) && ImportCompanySection(values);

            ConfigDefinition goreDeaths = new ConfigDefinition("2 - Gore Deaths", GoreDeathsKey);
            int moved = 0;
            if (HasLegacyEntry(values))
            {
                foreach (var move in Moves)
                {
                    string oldKey = move.oldKey;
                    string newSection = move.newSection;
                    string newKey = move.newKey;
                    ConfigDefinition newDefinition = new ConfigDefinition(newSection, newKey);
                    // A value already under its new name wins and the legacy copy is simply
                    // dropped; moved counts only entries actually added.
                    if (values.TryGetValue(new ConfigDefinition(LegacySection, oldKey),
                            out string saved) &&
                        !values.ContainsKey(newDefinition))
                    {
                        values.Add(newDefinition, saved);
                        moved++;
                    }
                }

                // A file from a newer build already carries the new setting and always wins; only an
                // older file's switch is derived, and it becomes Custom only when its saved gib
                // balance deviates from the standard defaults.
                if (!values.ContainsKey(goreDeaths))
                {
                    values.Add(goreDeaths, GoreDeathsFromLegacy(values));
                }
            }

            // Everything is read and derived above, so dissolving the old section after those reads
            // is harmless.
            int removed = RemoveLegacySection(values) - moved;

            // Stamp before the save, so the version is recorded in the same atomic write.
            ConfigValuesFile.StampSchemaVersion(
                values, MigrationSection, MigrationVersionKey, CurrentSchemaVersion);
            // Written even when nothing moved, so a new or already-current file still gets stamped
            // and later launches return at the version check. The returned backup path is only
            // logged.
            string backup = ConfigValuesFile.WriteAtomic(
                path, values, ConfigHeader, CurrentSchemaVersion);
            // Reload so entries already bound pick up the values just written.
            config.Reload();

            values.TryGetValue(goreDeaths, out string goreDeathsValue);
            // removed is the legacy keys that produced no new entry: 12 legacy keys with 9 moved
            // logs removed=3. goreDeaths logs "default" when the file holds no value for it.
            log?.LogInfo(
                "[TelviVia.BloodFX] " +
                $"Config schema v{CurrentSchemaVersion} migration: moved={moved}, removed={removed}, " +
                $"goreDeaths={goreDeathsValue ?? "default"}, " +
                $"importedFromCompanyConfig={importedFromCompanyConfig}, " +
                $"backup={backup ?? "none"}.");
        }

        /// <summary>True when any key still lives under the former umbrella section.</summary>
        private static bool HasLegacyEntry(Dictionary<ConfigDefinition, string> values)
        {
            foreach (ConfigDefinition definition in values.Keys)
            {
                if (definition.Section == LegacySection)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Copies the former umbrella section's keys from the shared company config file, so their
        /// settings can be moved like those of this plugin's own file.
        /// </summary>
        private static bool ImportCompanySection(Dictionary<ConfigDefinition, string> values)
        {
            // Only the legacy section is copied in; the shared file's other sections stay out, and
            // nothing here writes the shared file.
            bool imported = false;
            Dictionary<ConfigDefinition, string> inline = ConfigValuesFile.Read(
                Path.Combine(Paths.ConfigPath, CompanyConfigFileName));
            foreach (KeyValuePair<ConfigDefinition, string> entry in inline)
            {
                if (entry.Key.Section != LegacySection)
                {
                    continue;
                }
                values[entry.Key] = entry.Value;
                imported = true;
            }
            return imported;
        }

        private static string GoreDeathsFromLegacy(Dictionary<ConfigDefinition, string> values)
        {
            // Off is checked first, so a disabled switch wins over any deviating balance. A
            // missing or unparseable switch does not count as off and falls through to the balance
            // checks.
            if (values.TryGetValue(new ConfigDefinition(LegacySection, GibDeathsEnabledKey),
                out string enabled))
            {
                // False kept its old meaning exactly.
                if (bool.TryParse(enabled, out bool value) && !value)
                {
                    return "Off";
                }
            }

            // Case and whitespace are ignored, so a saved "Head, Arm, Leg" matches the default
            // "head,arm,leg". A legacy key that is absent never makes the result Custom.
            foreach ((string key, string defaultValue) in CustomOnlyTextDefaults)
            {
                if (values.TryGetValue(new ConfigDefinition(LegacySection, key), out string saved) &&
                    !string.Equals(WithoutWhitespace(saved), WithoutWhitespace(defaultValue),
                        StringComparison.OrdinalIgnoreCase))
                {
                    return "Custom";
                }
            }
            foreach ((string key, double defaultValue) in CustomOnlyNumberDefaults)
            {
                // Numbers parse with the invariant culture and compare exactly: "30.0" matches 30,
                // while "30,5" or any unparseable text counts as Custom.
                if (values.TryGetValue(new ConfigDefinition(LegacySection, key), out string saved) &&
                    (!double.TryParse(saved, NumberStyles.Float,
                         CultureInfo.InvariantCulture, out double value) ||
                     value != defaultValue))
                {
                    return "Custom";
                }
            }
            return "Standard";
        }

        /// <summary>Gib blood-cause lists are comma-separated and are not promised to keep their exact
        /// spacing, so the deviation check ignores every whitespace character.</summary>
        private static string WithoutWhitespace(string value)
        {
            // The buffer is sized to the input, the most the output can hold; "a b" becomes "ab".
            char[] buffer = new char[value.Length];
            int count = 0;
            foreach (char character in value)
            {
                if (!char.IsWhiteSpace(character))
                {
                    buffer[count++] = character;
                }
            }
            return new string(buffer, 0, count);
        }

        /// <returns>the number of keys removed.</returns>
        private static int RemoveLegacySection(Dictionary<ConfigDefinition, string> values)
        {
            // Keys are gathered first because removing from a Dictionary while enumerating its
            // Keys throws.
            List<ConfigDefinition> legacy = new List<ConfigDefinition>();
            foreach (ConfigDefinition definition in values.Keys)
            {
                if (definition.Section == LegacySection)
                    legacy.Add(definition);
            }
            foreach (ConfigDefinition definition in legacy)
            {
                values.Remove(definition);
            }
            return legacy.Count;
        }

        /// <summary>
        /// The standard gib-balance defaults: a saved legacy value that differs from its entry here
        /// makes the derived setting "Custom".
        /// </summary>
        private static readonly (string key, string defaultValue)[] CustomOnlyTextDefaults =
        {
            ("Gib Death Causes", "Blast"),
            ("Gib Partial Causes", ""),
            ("Gib Partial Limbs", "head,arm,leg"),
            ("Gib Source Jester", "Full"),
            ("Gib Source Ghost Girl", "Full"),
            ("Gib Source Eyeless Dog", "Tear"),
            ("Gib Source Forest Giant", "Spill"),
            ("Gib Source Cadaver Bloom", "Spill"),
            ("Gib Source Creature Mod", "Full"),
            ("Gib Source Stranger Chainsaw", "Variant"),
        };

        /// <summary>
        /// Compared with exact double equality after invariant parsing, so each value here must
        /// equal the standard default exactly.
        /// </summary>
        private static readonly (string key, double defaultValue)[] CustomOnlyNumberDefaults =
        {
            ("Gib Death Chance", 100d),
            ("Gib Partial Chance", 0d),
            ("Gib Full Velocity", 30d),
            ("Gib Partial Velocity", 12d),
            ("Gib Impact Velocity", 14d),
            ("Gib Impact Window Seconds", 2d),
            ("Gib Impact Max Limbs", 2d),
            ("Gib Source Jester Chance", 100d),
            ("Gib Source Ghost Girl Chance", 100d),
            ("Gib Source Eyeless Dog Chance", 100d),
            ("Gib Source Forest Giant Chance", 100d),
            ("Gib Source Cadaver Bloom Chance", 100d),
            ("Gib Source Creature Mod Chance", 100d),
            ("Gib Source Stranger Chainsaw Chance", 100d),
        };
    }
}
