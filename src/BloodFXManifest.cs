/*
 * Defines the manifest's deserialized shape and audits its optional categories. Describe walks the
 * private Optional table in order, uses NamesOf to find each category's array and CountOf to count
 * its non-blank names. It then either sets that category's flag in Listed or adds one INFO line. A
 * null categories object is replaced by a default one, so every optional category is then reported
 * absent. A plan can only be built through Describe and has no setters afterwards.
 */
using System;
using System.Collections.Generic;

namespace TelviVia.Experience.BloodFX
{
    // The manifest's on-disk shape. Field names are the JSON keys; arrays default to empty.
    [Serializable]
    internal sealed class BloodFXManifest
    {
        public int version;
        /// <summary>
        /// Not initialised here, so it can be null when the key is missing; Describe swaps a null
        /// for an empty default set.
        /// </summary>
        public BloodFXManifestCategories categories;
    }

    /// <summary>
    /// Per-category asset-name arrays. Defaults are non-null empty arrays.
    /// </summary>
    [Serializable]
    internal sealed class BloodFXManifestCategories
    {
        /// <summary>
        /// These defaults only cover keys the input omits; a deserializer can still assign null,
        /// which CountOf treats as zero names.
        /// </summary>
        public string[] burst = new string[0];
        public string[] chute = new string[0];
        public string[] spray = new string[0];
        public string[] wound = new string[0];
        public string[] wall = new string[0];
        public string[] spots = new string[0];
        public string[] body = new string[0];
        public string[] puddle = new string[0];
        public string[] vfx_spike = new string[0];
        public string[] gib_head = new string[0];
        public string[] gib_arm_l = new string[0];
        public string[] gib_arm_r = new string[0];
        public string[] gib_leg_l = new string[0];
        public string[] gib_leg_r = new string[0];
        public string[] gib_chunk = new string[0];
        public string[] footprint_l = new string[0];
        public string[] footprint_r = new string[0];

        // Optional categories: absence is reported, never a reason to disable.
        public string[] gib_torso = new string[0];
        /// <summary>
        /// gib_torso, gib_pelvis and mist, plus the sfx and plume/gush groups below, are the ten
        /// arrays NamesOf maps from the Optional table.
        /// </summary>
        public string[] gib_pelvis = new string[0];
        public string[] mist = new string[0];

        public string[] sfx_gib_burst = new string[0];
        public string[] sfx_gib_land = new string[0];

        public string[] plume = new string[0];
        public string[] gush = new string[0];
        public string[] gush_slash = new string[0];
        public string[] gush_drip = new string[0];
        public string[] gush_splash = new string[0];
    }

    /// <summary>
    /// The optional-category presence audit. Missing or empty categories are recorded
    /// as INFO lines, never a reason to disable.
    /// </summary>
    internal sealed class BloodFXManifestPlan
    {
        /// <summary>The optional categories, in reporting order.</summary>
        private static readonly OptionalCategory[] Optional = new OptionalCategory[]
        {
            new OptionalCategory(BloodFXOptionalCategories.GibTorso, "gib_torso",
                "no torso pieces"),
            new OptionalCategory(BloodFXOptionalCategories.GibPelvis, "gib_pelvis",
                "no pelvis pieces"),
            new OptionalCategory(BloodFXOptionalCategories.Mist, "mist",
                "gib bursts play without the blood mist"),
            new OptionalCategory(BloodFXOptionalCategories.SfxGibBurst, "sfx_gib_burst",
                "gib bursts are silent"),
            new OptionalCategory(BloodFXOptionalCategories.SfxGibLand, "sfx_gib_land",
                "gib pieces land silently"),
            new OptionalCategory(BloodFXOptionalCategories.Plume, "plume",
                "gib bursts play without the blood plume"),
            new OptionalCategory(BloodFXOptionalCategories.Gush, "gush",
                "creature wounds do not gush"),
            new OptionalCategory(BloodFXOptionalCategories.GushSlash, "gush_slash",
                "creature wounds open without a slash spurt"),
            new OptionalCategory(BloodFXOptionalCategories.GushDrip, "gush_drip",
                "creature wounds do not drip"),
            new OptionalCategory(BloodFXOptionalCategories.GushSplash, "gush_splash",
                "creature wound blood lands without a splash")
        };

        /// <summary>
        /// Capacity is the table size because Describe adds at most one line per optional category.
        /// </summary>
        private readonly List<string> _infoLines = new List<string>(Optional.Length);

        /// <summary>
        /// Private so that Listed and the INFO lines are only ever filled by Describe.
        /// </summary>
        private BloodFXManifestPlan()
        {
        }

        /// <summary>Which optional categories are genuinely listed.</summary>
        internal BloodFXOptionalCategories Listed { get; private set; }

        /// <summary>The startup INFO lines (absences), in stable order.</summary>
        internal IReadOnlyList<string> InfoLines => _infoLines;

        /// <summary>Whether an optional category is genuinely listed.</summary>
        internal bool IsListed(BloodFXOptionalCategories category)
        {
            // Bitwise test: for a value combining several flags, this is true only when every one
            // of them is listed.
            return (Listed & category) == category;
        }

        /// <summary>
        /// Audits the optional categories of a parsed manifest: records which are
        /// genuinely listed and builds one INFO line per absent category. A category
        /// with no non-blank names counts as absent.
        /// </summary>
        internal static BloodFXManifestPlan Describe(BloodFXManifestCategories categories)
        {
            BloodFXManifestPlan plan = new BloodFXManifestPlan();

            // A missing categories object is audited as all-empty, giving one absence line per
            // optional category rather than an exception.
            if (categories == null)
            {
                categories = new BloodFXManifestCategories();
            }

            // Following the table order keeps the INFO lines in the same order on every run.
            for (int index = 0; index < Optional.Length; index++)
            {
                OptionalCategory entry = Optional[index];
                // Blank entries don't count: a category of ["", "  "] gives CountOf 0 and is
                // reported absent.
                if (CountOf(NamesOf(categories, entry.Flag)) > 0)
                {
                    // Flags accumulate by OR, so after the loop Listed holds one bit per listed
                    // category.
                    plan.Listed |= entry.Flag;
                }
                else
                {
                    // For an empty gib_torso this reads: Optional category 'gib_torso' absent: no
                    // torso pieces.
                    plan._infoLines.Add(
                        $"Optional category '{entry.Key}' absent: {entry.Without}.");
                }
            }

            return plan;
        }

        /// <summary>
        /// Maps a single optional flag to its array on the categories object; a flag outside the
        /// table yields null.
        /// </summary>
        private static string[] NamesOf(
            BloodFXManifestCategories categories, BloodFXOptionalCategories category)
        {
            switch (category)
            {
                case BloodFXOptionalCategories.GibTorso: return categories.gib_torso;
                case BloodFXOptionalCategories.GibPelvis: return categories.gib_pelvis;
                case BloodFXOptionalCategories.Mist: return categories.mist;
                case BloodFXOptionalCategories.SfxGibBurst: return categories.sfx_gib_burst;
                case BloodFXOptionalCategories.SfxGibLand: return categories.sfx_gib_land;
                case BloodFXOptionalCategories.Plume: return categories.plume;
                case BloodFXOptionalCategories.Gush: return categories.gush;
                case BloodFXOptionalCategories.GushSlash: return categories.gush_slash;
                case BloodFXOptionalCategories.GushDrip: return categories.gush_drip;
                case BloodFXOptionalCategories.GushSplash: return categories.gush_splash;
                default: return null; // unreachable: categories come from the private Optional array
            }
        }

        /// <summary>
        /// Counts entries that are neither null, empty nor whitespace; a null array counts as zero.
        /// </summary>
        private static int CountOf(string[] names)
        {
            if (names == null)
            {
                return 0;
            }

            int count = 0;
            for (int index = 0; index < names.Length; index++)
            {
                if (!string.IsNullOrWhiteSpace(names[index]))
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// One row of the audit table: the flag set when listed, the JSON key shown in the message,
        /// and the effect described when absent.
        /// </summary>
        private readonly struct OptionalCategory
        {
            internal readonly BloodFXOptionalCategories Flag;
            internal readonly string Key;
            internal readonly string Without;

            internal OptionalCategory(
                BloodFXOptionalCategories flag, string key, string without)
            {
                Flag = flag;
                Key = key;
                Without = without;
            }
        }
    }
}
