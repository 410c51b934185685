/*
 * Tests how settings are handled at start: a legacy section is moved, a company-wide file is
 * imported, values that no longer parse are handled, the Gore Deaths mode shapes the host inputs,
 * and the tweaks warning line is built. Each file test points BepInEx's Paths at a fresh temporary
 * folder and writes a config file there. It then runs the migration with a log source whose events
 * are collected as lines. Afterwards it binds the new keys, or reads the file raw, to see what the
 * migration left.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using TelviVia.Experience.BloodFX;
using Xunit;

namespace BloodFX.Tests
{
    /// <summary>Settings at start: the migration of older files, Gore Deaths, the tweaks warning.</summary>
    public class ConfigTests
    {
        /// <summary>
        /// A new GUID folder per call keeps tests from seeing each other's files. Paths.SetRoot is
        /// global, so it is the last call that decides where the migration looks, including for the
        /// company file.
        /// </summary>
        private static (string root, string cfg) NewLoaderFolder()
        {
            string root = Path.Combine(Path.GetTempPath(), "bloodfx-cfg-" + Guid.NewGuid().ToString("N"), "BepInEx");
            Directory.CreateDirectory(Path.Combine(root, "config"));
            Paths.SetRoot(root);
            return (root, Path.Combine(root, "config", "com.zenririx.bloodfx.cfg"));
        }

        private static List<string> Migrate(ConfigFile config)
        {
            var lines = new List<string>();
            var log = new ManualLogSource("test");
            // Each line starts with the level name; the type-error test relies on this by
            // rejecting lines that start with Error.
            log.LogEvent += (_, e) => lines.Add(e.Level + " " + e.Data);
            BloodFXConfigMigration.MigrateSafely(config, log);
            return lines;
        }

        [Fact]
        public void LegacySectionMovesOnceAndStampsTheFile()
        {
            var (_, cfg) = NewLoaderFolder();
            // moved=3 and removed=1 match the three known keys plus Obsolete Key, and Gore Deaths
            // ends as Custom rather than its Standard default.
            File.WriteAllText(cfg,
                "[08 - Blood FX]\n\nEnabled = false\n\nWorld Decal Cap = 12\n\nGib Death Chance = 50\n\nObsolete Key = 1\n");
            var config = new ConfigFile(cfg, false);

            List<string> log = Migrate(config);

            // Binding after the migration reads what it wrote: the old values now sit under the
            // new sections and names.
            ConfigEntry<bool> enabled = config.Bind("1 - General", "Blood Effects Enabled", true, "");
            ConfigEntry<int> cap = config.Bind("4 - Blood On Walls And Floors", "Max Wall And Floor Blood", 48, "");
            ConfigEntry<string> gore = config.Bind("2 - Gore Deaths", "Gore Deaths", "Standard", "");
            Assert.False(enabled.Value);
            Assert.Equal(12, cap.Value);
            Assert.Equal("Custom", gore.Value);
            Assert.Contains(log, l => l.Contains("moved=3, removed=1, goreDeaths=Custom"));
            string text = File.ReadAllText(cfg);
            // The old section is gone, the schema stamp is written and exactly one .bak copy is
            // left beside the file.
            Assert.DoesNotContain("[08 - Blood FX]", text);
            Assert.Contains("ConfigSchemaVersion = 1", text);
            Assert.Single(Directory.GetFiles(Path.GetDirectoryName(cfg), "*.bak"));

            // A second start finds the stamp and leaves the file alone.
            string before = File.ReadAllText(cfg);
            // An empty log means a stamped file is skipped without even a message.
            Assert.Empty(Migrate(new ConfigFile(cfg, false)));
            Assert.Equal(before, File.ReadAllText(cfg));
        }

        [Fact]
        public void CompanyFileIsImportedOnlyWhenTheOwnFileHasNoLegacyKeys()
        {
            var (root, cfg) = NewLoaderFolder();
            // The own file is never written, so it has no legacy keys and the company file's Blood
            // FX section is taken; the [Other Mod] section in the same file must stay out.
            File.WriteAllText(Path.Combine(root, "config", "com.zenririx.company.cfg"),
                "[08 - Blood FX]\nGib Deaths Enabled = false\nDecal Fade Seconds = 3\n[Other Mod]\nX = 1\n");

            List<string> log = Migrate(new ConfigFile(cfg, false));

            // Reading the file raw shows the migrated text: Gib Deaths Enabled = false becomes
            // Gore Deaths Off, and Decal Fade Seconds keeps its value 3 under its new name.
            Dictionary<ConfigDefinition, string> values = ZENRIRIXCore.Configuration.ConfigValuesFile.Read(cfg);
            Assert.Equal("Off", values[new ConfigDefinition("2 - Gore Deaths", "Gore Deaths")]);
            Assert.Equal("3", values[new ConfigDefinition("4 - Blood On Walls And Floors", "Old Blood Fade Time")]);
            Assert.False(values.ContainsKey(new ConfigDefinition("Other Mod", "X")));
            Assert.Contains(log, l => l.Contains("importedFromCompanyConfig=True"));
        }

        [Fact]
        public void ValueThatNoLongerFitsItsTypeKeepsTheDefault()
        {
            var (_, cfg) = NewLoaderFolder();
            // The value plenty cannot be read as an int, and 9 lies above the 0.1 to 3 range bound
            // below.
            File.WriteAllText(cfg, "[08 - Blood FX]\nWorld Decal Cap = plenty\nIntensity Multiplier = 9\n");
            var config = new ConfigFile(cfg, false);

            List<string> log = Migrate(config);
            ConfigEntry<int> cap = config.Bind("4 - Blood On Walls And Floors", "Max Wall And Floor Blood", 48, "");
            ConfigEntry<float> amount = config.Bind("1 - General", "Blood Amount", 1f,
                new ConfigDescription("", new AcceptableValueRange<float>(0.1f, 3f)));

            // The unreadable cap is dropped with no error line, so the cap keeps its default of
            // 48. The value 9 is carried over, and the range clamps it to 3 when bound.
            Assert.DoesNotContain(log, l => l.StartsWith("Error"));
            Assert.Equal(48, cap.Value);
            Assert.Equal(3f, amount.Value);
        }

        [Fact]
        public void GoreDeathsChoiceDecidesTheHostInputs()
        {
            // In the Standard case, the cause mask expected below is 1u << 3, which is Blast's bit
            // alone; Crushing's bit, 8, is left out.
            var causes = new Dictionary<string, int> { { "Blast", 3 }, { "Crushing", 8 } };
            var custom = new BloodFXGoreInputs(true, 1u << 8, BloodFXGibRules.Defaults(1, 0xFF),
                BloodFXGibImpactRules.Defaults, BloodFXGibSourceAllowances.Defaults);

            Assert.Equal(BloodFXGoreDeathsMode.ExplosionsOnly, BloodFXGoreDeaths.Parse("Explosions Only"));
            // Lower-case off does not give Off here; it falls back to Standard.
            Assert.Equal(BloodFXGoreDeathsMode.Standard, BloodFXGoreDeaths.Parse("off"));

            // Standard ignores the custom inputs: gib deaths and impact are on, and only Blast is
            // in the mask.
            BloodFXGoreInputs standard = BloodFXGoreDeaths.ForHost(BloodFXGoreDeathsMode.Standard, true, custom, 1, 0xFF, true, causes);
            Assert.True(standard.GibDeathsEnabled);
            Assert.Equal(1u << 3, standard.CauseMask);
            Assert.True(standard.Impact.IsOn);

            // A false second argument turns gib deaths off even in Standard mode.
            Assert.False(BloodFXGoreDeaths.ForHost(BloodFXGoreDeathsMode.Standard, false, custom, 1, 0xFF, true, causes).GibDeathsEnabled);
            Assert.False(BloodFXGoreDeaths.ForHost(BloodFXGoreDeathsMode.Off, true, custom, 1, 0xFF, true, causes).GibDeathsEnabled);
            Assert.False(BloodFXGoreDeaths.ForHost(BloodFXGoreDeathsMode.ExplosionsOnly, true, custom, 1, 0xFF, true, causes).Impact.IsOn);
            // Custom returns custom's own mask even when the second and sixth arguments are false.
            Assert.Equal(1u << 8, BloodFXGoreDeaths.ForHost(BloodFXGoreDeathsMode.Custom, false, custom, 1, 0xFF, false, causes).CauseMask);
        }

        [Fact]
        public void TweaksWarningNamesTheConfigFileOnlyWhenTweaksIsLoaded()
        {
            // A line is built only when the predicate answers yes for the tweaks GUID, and that
            // line ends with the config file's path.
            string line = BloodFXTweaksWarning.LineFor(guid => guid == "com.mavka.bloodvfxtweaks", "com.zenririx.bloodfx.cfg");
            Assert.EndsWith("BepInEx/config/com.zenririx.bloodfx.cfg.", line);
            Assert.Null(BloodFXTweaksWarning.LineFor(_ => false, "com.zenririx.bloodfx.cfg"));
        }
    }
}
