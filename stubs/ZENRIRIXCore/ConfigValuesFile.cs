// Stand-in for ZENRIRIXCore's shared config-file helper: reads and writes a BepInEx .cfg file as plain
// section/key/value text, without binding typed entries.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;

namespace ZENRIRIXCore.Configuration
{
    public static class ConfigValuesFile
    {
        /// <summary>Every "Key = value" of the file under its section; empty when the file is missing.</summary>
        public static Dictionary<ConfigDefinition, string> Read(string path)
        {
            // A config file with nothing bound keeps every key it reads as an orphan.
            return File.Exists(path)
                ? new Dictionary<ConfigDefinition, string>(new ConfigFile(path, false).OrphanedEntries)
                : new Dictionary<ConfigDefinition, string>();
        }

        /// <summary>The stamped schema version, or 0 when none is stamped or it does not parse.</summary>
        public static int ReadSchemaVersion(Dictionary<ConfigDefinition, string> values, string section, string key)
        {
            return values.TryGetValue(new ConfigDefinition(section, key), out string text) &&
                   int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int version)
                ? version
                : 0;
        }

        public static void StampSchemaVersion(Dictionary<ConfigDefinition, string> values, string section, string key, int version)
        {
            values[new ConfigDefinition(section, key)] = version.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Writes the values through a temporary file that replaces the original, keeping a copy of the
        /// original beside it. Returns the copy's path, or null when there was no file before.
        /// </summary>
        public static string WriteAtomic(string path, Dictionary<ConfigDefinition, string> values, string header, int schemaVersion)
        {
            var text = new StringBuilder();
            if (!string.IsNullOrEmpty(header))
            {
                text.AppendLine(header);
                text.AppendLine();
            }
            foreach (var section in values.GroupBy(x => x.Key.Section).OrderBy(x => x.Key, StringComparer.Ordinal))
            {
                text.AppendLine($"[{section.Key}]");
                text.AppendLine();
                foreach (var entry in section)
                {
                    text.AppendLine($"{entry.Key.Key} = {entry.Value}");
                    text.AppendLine();
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            string temporary = path + ".tmp";
            File.WriteAllText(temporary, text.ToString());
            string backup = null;
            if (File.Exists(path))
            {
                backup = path + ".pre-v" + schemaVersion.ToString(CultureInfo.InvariantCulture) + ".bak";
                File.Replace(temporary, path, backup);
            }
            else
            {
                File.Move(temporary, path);
            }
            return backup;
        }
    }
}
