using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine.Rendering.HighDefinition;

namespace BloodFX.Tests
{
    /// <summary>Reads the example's status print and its settings lines for the blood tests.</summary>
    internal static class BloodStatus
    {
        /// <summary>
        /// Turns the text the example prints into numbers, and builds setting commands, for the
        /// blood tests. Each count reader returns the last match, so text holding several status
        /// prints gives the latest one. When the text holds no match at all, the reader fails the
        /// calling test with that text in the message.
        /// </summary>
        internal const string DebugOn = "set \"9 - Advanced\" \"Debug Logging\" true";
        internal const string DebugOff = "set \"9 - Advanced\" \"Debug Logging\" false";

        /// <summary>
        /// Invariant culture writes 0.5 as 0.5 on any machine locale, so the set command always
        /// reads the same number.
        /// </summary>
        internal static string Set(string section, string key, object value) =>
            $"set \"{section}\" \"{key}\" {System.Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)}";

        internal static int World(string output) => Last(output, @"worldDecals=(\d+)");

        internal static int Pools(string output) => Last(output, @"pools=(\d+)");

        /// <summary>
        /// The brackets are escaped so that bodyDecals[1]=3 matches literally; the slot number is
        /// inserted as digits.
        /// </summary>
        internal static int Body(string output, int slot) => Last(output, @"bodyDecals\[" + slot + @"\]=(\d+)");

        /// <summary>
        /// Regex.Escape makes dots or brackets in the text count as themselves, and matches never
        /// overlap.
        /// </summary>
        internal static int Count(string output, string text) => Regex.Matches(output, Regex.Escape(text)).Count;

        /// <summary>Active decal projectors whose object name starts with the prefix.</summary>
        internal static int ActiveProjectors(string prefix) =>
            UnityEngine.Object.FindObjectsOfType<DecalProjector>().Count(p => p.isActiveAndEnabled && p.gameObject.name.StartsWith(prefix));

        private static int Last(string output, string pattern)
        {
            MatchCollection matches = Regex.Matches(output, pattern);
            Xunit.Assert.True(matches.Count > 0, "no status in: " + output);
            // Group 1 is the digits; int.Parse still throws for a number beyond the int range.
            return int.Parse(matches[matches.Count - 1].Groups[1].Value);
        }
    }
}
