/*
 * Sets up the blood effects system of a BepInEx plugin. Initialize stores the logger, copies this
 * section's settings out of a legacy shared config file when needed, and binds every setting. Only
 * when the master switch is on does it install the Harmony patches and start the network, gib,
 * head-body host, prewarm and footprint parts, then log every value once. The settings are exposed
 * as static ConfigEntry properties that the rest of the system reads. They stay null until
 * BindConfig runs, so the public accessors read them null-safely with fallbacks. The legacy import
 * has to run before binding so that the reloaded file already holds the imported values when Bind
 * reads them.
 */
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace TelviVia.Experience.BloodFX;

public static class BloodFXBootstrap
{
    /// <summary>
    /// Serves both as the section every setting binds into and as the "[...]" header the legacy
    /// import searches for. Renaming it would stop existing values from being found under the new
    /// name and would make the import look for a different section.
    /// </summary>
    private const string ConfigSection = "08 - Blood FX";

    /// <summary>
    /// Null until Initialize assigns it, which is why every log call here goes through the
    /// null-conditional operator.
    /// </summary>
    internal static ManualLogSource Log { get; private set; }

    /// <summary>
    /// Patching is decided once, in Initialize, from this value at that moment. BloodFXEnabled
    /// reads the live value.
    /// </summary>
    internal static ConfigEntry<bool> Enabled { get; private set; }
    internal static ConfigEntry<int> WorldDecalCap { get; private set; }
    internal static ConfigEntry<int> BodyDecalCap { get; private set; }
    internal static ConfigEntry<int> CreatureBodyDecalCap { get; private set; }
    internal static ConfigEntry<int> FinisherBodyDecalCap { get; private set; }
    internal static ConfigEntry<bool> EnableBundyDamageBlood { get; private set; }
    internal static ConfigEntry<float> IntensityMultiplier { get; private set; }
    internal static ConfigEntry<float> DecalFadeSeconds { get; private set; }
    internal static ConfigEntry<float> MaxEventsPerSecond { get; private set; }
    internal static ConfigEntry<float> MaxViewerDistance { get; private set; }
    internal static ConfigEntry<bool> SuppressVanillaBlood { get; private set; }
    internal static ConfigEntry<bool> DebugLogging { get; private set; }
    internal static ConfigEntry<bool> EnableDecalsOnRoomMaterials { get; private set; }
    internal static ConfigEntry<bool> IsolateBodyDecalsOnDecalLayer { get; private set; }
    internal static ConfigEntry<bool> GibDeathsEnabled { get; private set; }
    internal static ConfigEntry<string> GibDeathCauses { get; private set; }
    internal static ConfigEntry<float> GibPieceLifetimeSeconds { get; private set; }

    /// <summary>
    /// Bound through its own Bind method into the same section, so its entries sit alongside the
    /// ones below.
    /// </summary>
    internal static BloodFXGibRuleConfig GibRuleConfig { get; private set; }

    internal static BloodFXGibImpactConfig GibImpactConfig { get; private set; }

    internal static ConfigEntry<int> GibSurvivorPieces { get; private set; }
    internal static ConfigEntry<int> GibChunkPieces { get; private set; }
    internal static ConfigEntry<float> GibAudioVolume { get; private set; }
    internal static ConfigEntry<bool> GibBloodPlume { get; private set; }

    internal static ConfigEntry<bool> BloodyFootprintsEnabled { get; private set; }
    internal static ConfigEntry<float> FootprintLifetimeSeconds { get; private set; }
    internal static ConfigEntry<int> FootprintBudget { get; private set; }
    internal static ConfigEntry<int> FootprintStepsFromWound { get; private set; }
    internal static ConfigEntry<int> FootprintStepsFromPool { get; private set; }

    internal static ConfigEntry<bool> CreatureStreamsEnabled { get; private set; }
    internal static ConfigEntry<int> CreatureStreamsPerCreature { get; private set; }
    internal static ConfigEntry<int> CreatureStreamsMax { get; private set; }
    internal static ConfigEntry<int> CreatureStreamDecalStreams { get; private set; }
    internal static ConfigEntry<float> CreatureStreamEmissionMultiplier { get; private set; }

    /// <summary>
    /// False both when the entry is still unbound (null) and when it is switched off.
    /// </summary>
    public static bool BloodFXEnabled => Enabled?.Value == true;
    /// <summary>
    /// Compares with != false, so an unbound entry counts as enabled. This is the opposite fallback
    /// to BloodFXEnabled.
    /// </summary>
    public static bool BundyDamageBloodEnabled => EnableBundyDamageBlood?.Value != false;
    /// <summary>
    /// Falls back to 10 before binding, which is the same as the bound default.
    /// </summary>
    public static int CreatureBodyDecalCapValue => CreatureBodyDecalCap?.Value ?? 10;
    public static bool Verbose => DebugLogging?.Value == true;

    /// <summary>
    /// Prints diagnostics only while Debug Logging is on, using the same prefix as the other log
    /// lines.
    /// </summary>
    public static void Trace(string message)
    {
        if (!Verbose)
        {
            return;
        }
        Log?.LogInfo("[TelviVia.BloodFX] " + message);
    }

    /// <summary>
    /// The order matters: the logger first, so the import can log; then the import, so Bind sees
    /// migrated values; then binding, so Enabled exists before it is read.
    /// </summary>
    internal static void Initialize(ConfigFile config, ManualLogSource logger, Harmony harmony)
    {
        Log = logger;
        TryImportLegacyConfig(config);
        BindConfig(config);
        // Returning here leaves the game unpatched, so none of the installs below run for the
        // session.
        if (!Enabled.Value)
        {
            Log?.LogInfo("[TelviVia.BloodFX] Disabled via config.");
            return;
        }
        // Only the network step is wrapped in its own try. An exception from any other install
        // here propagates to the caller and skips the steps after it, including the summary log.
        harmony.PatchAll(typeof(BloodFXPatches));
        BloodFXRoundLifecyclePatches.Install(harmony);
        harmony.PatchAll(typeof(BloodFXDecalShieldPatches));
        // A failure here is only logged, and the remaining installs still run.
        TryPatchNetwork(harmony);
        BloodFXGibNetwork.Install(harmony);
        BloodFXHeadBodyHost.Install(harmony);
        BloodFXGibPrewarm.Install(harmony);
        BloodFXFootprints.Initialize(harmony);
        // Logs the effective values after range clamping. The two gib config objects add their own
        // Describe text to the line.
        Log?.LogInfo("[TelviVia.BloodFX] Ready: "
                     + $"worldDecalCap={WorldDecalCap.Value}, bodyDecalCap={BodyDecalCap.Value}, "
                     + $"creatureBodyDecalCap={CreatureBodyDecalCap.Value}, "
                     + $"finisherBodyDecalCap={FinisherBodyDecalCap.Value}, "
                     + $"bundyDamageBlood={EnableBundyDamageBlood.Value}, "
                     + $"intensity={IntensityMultiplier.Value}, decalFadeSeconds={DecalFadeSeconds.Value}, "
                     + $"maxEventsPerSecond={MaxEventsPerSecond.Value}, "
                     + $"maxViewerDistance={MaxViewerDistance.Value}, "
                     + $"suppressVanillaBlood={SuppressVanillaBlood.Value}, "
                     + $"debugLogging={DebugLogging.Value}, "
                     + $"gibDeaths={GibDeathsEnabled.Value}, gibDeathCauses='{GibDeathCauses.Value}', "
                     + GibRuleConfig.Describe() + ", "
                     + GibImpactConfig.Describe() + ", "
                     + $"gibPieceLifetimeSeconds={GibPieceLifetimeSeconds.Value}, "
                     + $"gibSurvivorPieces={GibSurvivorPieces.Value}, gibChunkPieces={GibChunkPieces.Value}, "
                     + $"bloodyFootprints={BloodyFootprintsEnabled.Value}, "
                     + $"footprintLifetimeSeconds={FootprintLifetimeSeconds.Value}, "
                     + $"footprintBudget={FootprintBudget.Value}, "
                     + $"footprintStepsFromWound={FootprintStepsFromWound.Value}, "
                     + $"footprintStepsFromPool={FootprintStepsFromPool.Value}, "
                     + $"creatureStreams={CreatureStreamsEnabled.Value}, "
                     + $"creatureStreamsPerCreature={CreatureStreamsPerCreature.Value}, "
                     + $"creatureStreamsMax={CreatureStreamsMax.Value}, "
                     + $"creatureStreamDecalStreams={CreatureStreamDecalStreams.Value}, "
                     + $"creatureStreamEmissionMultiplier={CreatureStreamEmissionMultiplier.Value}.");
    }

    /// <summary>
    /// Patches the network types and then initializes BloodFXNet. If PatchAll throws,
    /// BloodFXNet.Initialize is skipped and a warning describes the reduced behaviour.
    /// </summary>
    private static void TryPatchNetwork(Harmony harmony)
    {
        try
        {
            harmony.PatchAll(typeof(BloodFXNetPatches));
            BloodFXNet.Initialize();
        }
        catch (System.Exception ex)
        {
            Log?.LogWarning("[TelviVia.BloodFX] Network patches failed ("
                            + ex.GetType().Name + ": " + ex.Message + "); BloodVFX still registers "
                            + "its messages and announces itself to the host from its runtime driver, "
                            + "but as host it no longer follows BloodFX setting changes made in game.");
        }
    }

    // One-time migration: when this plugin's file has no 08 section yet, the entries of that section
    // in the legacy shared config file are appended to it and the file is reloaded.
    private static void TryImportLegacyConfig(ConfigFile config)
    {
        // Section headers are compared ordinally and exactly, so the case and spacing inside the
        // brackets must match ConfigSection.
        string header = "[" + ConfigSection + "]";
        try
        {
            // A null config gives a null path, and the method returns without touching anything.
            string configPath = config?.ConfigFilePath;
            if (string.IsNullOrEmpty(configPath))
            {
                return;
            }
            // Finding the header anywhere in the text, even inside a comment line, counts as
            // already migrated. This is what limits the import to one run.
            if (File.Exists(configPath) && File.ReadAllText(configPath).IndexOf(header, System.StringComparison.Ordinal) >= 0)
            {
                return;
            }
            // Looks for the legacy file in the BepInEx config folder. If it is absent, nothing is
            // imported and the bound defaults apply.
            string legacyPath = Path.Combine(Paths.ConfigPath, "com.zenririx.company.cfg");
            if (!File.Exists(legacyPath))
            {
                return;
            }
            System.Collections.Generic.List<string> lines = new System.Collections.Generic.List<string>();
            bool inSection = false;
            // Each line is trimmed before it is tested, so indented headers and keys are still
            // recognised.
            foreach (string raw in File.ReadAllLines(legacyPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[", System.StringComparison.Ordinal) && line.EndsWith("]", System.StringComparison.Ordinal))
                {
                    // Any later header ends the section. If the same header appears again, reading
                    // resumes, so a key under both copies is collected twice.
                    inSection = string.Equals(line, header, System.StringComparison.Ordinal);
                    continue;
                }
                // Skips lines outside the section, blank lines, and the # comment lines that hold
                // BepInEx's descriptions and defaults.
                if (!inSection || line.Length == 0 || line.StartsWith("#", System.StringComparison.Ordinal))
                {
                    continue;
                }
                int equals = line.IndexOf('=');
                // -1 means the line has no '=', and 0 means it starts with '=' and has no key.
                // Both lines are skipped.
                if (equals <= 0)
                {
                    continue;
                }
                // Splits at the first '=', so for "Decal Fade Seconds = 1.2" the key is "Decal
                // Fade Seconds" and the value is "1.2". A later '=' stays in the value.
                string key = line.Substring(0, equals).Trim();
                string value = line.Substring(equals + 1).Trim();
                if (key.Length != 0)
                {
                    lines.Add(key + " = " + value);
                }
            }
            // If no key was collected, the plugin's file is left untouched.
            if (lines.Count == 0)
            {
                return;
            }
            StringBuilder output = new StringBuilder();
            // Keeps the existing contents and adds a blank line before the appended section.
            if (File.Exists(configPath))
            {
                output.Append(File.ReadAllText(configPath));
                output.AppendLine();
            }
            else
            {
                // With no file yet, only the folder is created, so the written file holds just the
                // imported section.
                string folder = Path.GetDirectoryName(configPath);
                if (!string.IsNullOrEmpty(folder))
                {
                    Directory.CreateDirectory(folder);
                }
            }
            // Writes the section in normalised "key = value" form. Values are copied as text, and
            // any range check happens later when Bind parses them.
            output.AppendLine(header);
            output.AppendLine();
            for (int index = 0; index < lines.Count; index++)
            {
                output.AppendLine(lines[index]);
            }
            File.WriteAllText(configPath, output.ToString());
            // Reloading makes the ConfigFile read the rewritten file, so the Bind calls that
            // follow pick up the imported values instead of the defaults.
            config.Reload();
            // Lists every imported pair, so the log shows exactly what was migrated.
            Log?.LogInfo($"[TelviVia.BloodFX] Imported {lines.Count} setting(s) from "
                         + "'com.zenririx.company.cfg' into '" + Path.GetFileName(configPath) + "': "
                         + string.Join(", ", lines.ToArray()) + ".");
        }
        catch (System.Exception ex)
        {
            // Any failure, such as an IO or permission error, is logged and swallowed. Binding
            // then proceeds with whatever the plugin's file already holds.
            Log?.LogWarning("[TelviVia.BloodFX] Legacy config import skipped ("
                            + ex.GetType().Name + ": " + ex.Message + "); defaults are in force.");
        }
    }

    /// <summary>
    /// Each Bind returns the entry for its section and key, creating it with the default when it is
    /// absent. An AcceptableValueRange makes BepInEx clamp the stored value into that range.
    /// </summary>
    private static void BindConfig(ConfigFile config)
    {
        Enabled = config.Bind(ConfigSection, "Enabled", true,
            "Master switch for the blood burst, splatter, and body-blood system.");
        // The range is 0 to 256, so a stored 300 reads back as 256 and a negative value as 0.
        WorldDecalCap = config.Bind(
            ConfigSection, "World Decal Cap", 48,
            new ConfigDescription(
                "Most wall and floor blood decals alive at once. Decals last the whole round; past this many "
                + "the oldest is recycled. Set to 0 to place none.",
                new AcceptableValueRange<int>(0, 256)));
        // Capped at 16, so no stored value can give one player more than 16 body wounds.
        BodyDecalCap = config.Bind(
            ConfigSection, "Body Decal Cap Per Player", 8,
            new ConfigDescription(
                "Most blood wounds carried on one player's body, spread across torso, arms and legs. "
                + "Every distinct hit adds one; the oldest fades when the cap is reached. They survive "
                + "healing, move onto the corpse, and clear on respawn or round end. Set to 0 to disable "
                + "body blood.",
                new AcceptableValueRange<int>(0, 16)));
        // Its range allows up to 24, wider than the 16 allowed for the player channels.
        CreatureBodyDecalCap = config.Bind(
            ConfigSection, "Creature Body Decal Cap", 10,
            new ConfigDescription(
                "Most blood decals carried on one creature body. Creature blood has its own channel so it "
                + "cannot evict player hit or finisher blood. Set to 0 to disable it.",
                new AcceptableValueRange<int>(0, 24)));
        FinisherBodyDecalCap = config.Bind(
            ConfigSection, "Finisher Body Decal Cap", 6,
            new ConfigDescription(
                "Most blood decals carried in one player's finisher channel. This is separate from "
                + "ordinary hit blood and clears with the other body channels on respawn or round end. "
                + "Set to 0 to disable finisher body blood.",
                new AcceptableValueRange<int>(0, 16)));
        EnableBundyDamageBlood = config.Bind(
            ConfigSection, "Enable Bundy Damage Blood", true,
            "Allow damage dealt to Bundy to place replicated blood decals on his body. Set off to keep "
            + "the general Blood FX system while disabling Bundy damage blood.");
        // The lower bound of 0.1 means the multiplier can never reach zero. Turning blood off has
        // to go through the caps or the master switch.
        IntensityMultiplier = config.Bind(
            ConfigSection, "Intensity Multiplier", 1.0f,
            new ConfigDescription(
                "Scales particle emission and the number of decals placed per hit. Damage amount still "
                + "picks the small/medium/heavy tier.",
                new AcceptableValueRange<float>(0.1f, 3.0f)));
        DecalFadeSeconds = config.Bind(
            ConfigSection, "Decal Fade Seconds", 1.2f,
            new ConfigDescription(
                "How long a recycled blood decal takes to dissolve away. When a cap is reached the oldest "
                + "decal fades out over this many seconds instead of vanishing mid-view. A fading decal has "
                + "already left the cap queue, so this never costs you live blood. Set to 0 to remove "
                + "recycled decals instantly, as before.",
                new AcceptableValueRange<float>(0f, 10f)));
        // Stored as a float, so fractional rates such as 0.5 are allowed.
        MaxEventsPerSecond = config.Bind(
            ConfigSection, "Max Blood Events Per Second", 2f,
            new ConfigDescription(
                "Most blood bursts and splatter events one player can produce per second. Hits past the "
                + "limit skip the burst and splatter but still leave a body wound. Set to 0 for no limit "
                + "(duplicate-event suppression still applies).",
                new AcceptableValueRange<float>(0f, 20f)));
        // 0 is a valid value inside the range and carries a meaning of its own, as the description
        // says.
        MaxViewerDistance = config.Bind(
            ConfigSection, "Max Viewer Distance", 100f,
            new ConfigDescription(
                "Metres from your camera past which a hit places no burst, spray, or wall/floor "
                + "splatter. Damage runs on every client, so without this a hit across the map spends "
                + "world decal slots on blood nobody will ever see — evicting the blood in the room you "
                + "are standing in. Body blood and death puddles ignore this, because both persist and "
                + "can be walked up to later. Set to 0 to place blood at any distance.",
                new AcceptableValueRange<float>(0f, 500f)));
        SuppressVanillaBlood = config.Bind(
            ConfigSection, "Suppress Vanilla Blood Pools", true,
            "Stop the game's own pooled blood splats from spawning so only this system's blood shows. "
            + "Snow footprints are unaffected.");
        DebugLogging = config.Bind(
            ConfigSection, "Debug Logging", false,
            "Write one diagnostic line per blood event (hit, environment splatter, body decal, death) "
            + "plus a one-time material audit of each player's suit. Hits are rare, so the volume is "
            + "low; turn it off once the system is dialled in.");
        EnableDecalsOnRoomMaterials = config.Bind(
            ConfigSection, "Enable Decals On Room Materials", true,
            "Interior wall and tile materials ship with HDRP's 'Receive Decals' turned off, so blood "
            + "sprayed onto a wall was placed but never drawn (floors receive, walls did not). When on, "
            + "the first blood decal to land on a surface flips that material to decal-receiving. Visual-only, "
            + "applies to static room geometry, and each material is processed once.");
        IsolateBodyDecalsOnDecalLayer = config.Bind(
            ConfigSection, "Isolate Body Decals On Decal Layer", false,
            "ESCAPE HATCH, off by default. Puts body blood on HDRP DecalLayer7 and grants that layer only "
            + "to the wounded player's renderers, so the projector physically cannot paint anything else. "
            + "Verified broken in the shipped build: the HDRP asset reports supportDecalLayers=true but no "
            + "shader in the game data carries the DECAL_LAYERS variant, so layered decals draw nothing "
            + "at all. Held items are kept clean by the item material shield instead. Only turn this on if a "
            + "future game or mod update ships the missing shader variants.");
        GibDeathsEnabled = config.Bind(
            ConfigSection, "Gib Deaths Enabled", true,
            "Fatal deaths from the selected causes burst the body into pieces and leave NO recoverable body "
            + "(counts as an unrecovered casualty). The host's setting decides, and only when every player in "
            + "the lobby runs a compatible BloodVFX with the gib assets.");
        // A free-form string that is not checked at bind time. Filtering against the supported
        // names happens elsewhere.
        GibDeathCauses = config.Bind(
            ConfigSection, "Gib Death Causes", "Blast",
            "Comma-separated CauseOfDeath names whose fatal deaths burst the body. Only causes on the "
            + "supported list take effect (supported: " + BloodFXGibCauses.SupportedNames + "); others are "
            + "ignored with one warning. A death from a killer BloodVFX recognizes follows that killer's "
            + "'Gib Source' rule instead. The host's setting decides.");
        // The gib rule and impact settings bind here, between the gib causes and the piece
        // lifetime, into the same section.
        GibRuleConfig = BloodFXGibRuleConfig.Bind(config, ConfigSection);
        GibImpactConfig = BloodFXGibImpactConfig.Bind(config, ConfigSection);
        GibPieceLifetimeSeconds = config.Bind(
            ConfigSection, "Gib Piece Lifetime Seconds", 60f,
            new ConfigDescription(
                "How long the body pieces of a gib death stay before they are removed. The pieces are "
                + "cosmetic. The host's setting decides.",
                new AcceptableValueRange<float>(10f, 300f)));
        // The bound default of 6 is also the top of the range.
        GibSurvivorPieces = config.Bind(
            ConfigSection, "Gib Survivor Pieces", 6,
            new ConfigDescription(
                "Most recognizable body pieces (arms, legs, torso, pelvis) a gib death leaves. A blast death "
                + "(a landmine or other explosion) leaves every one of them this allows; any other death draws "
                + "between half of this, rounded up, and this many. Set to 0 for none. The host's setting decides.",
                new AcceptableValueRange<int>(0, 6)));
        GibChunkPieces = config.Bind(
            ConfigSection, "Gib Chunk Pieces", 14,
            new ConfigDescription(
                "Most small flesh chunks a gib death leaves. A blast death (a landmine or other explosion) draws "
                + "from the top half of the range, about three quarters of this up to this many; any other death "
                + "draws between half of this, rounded up, and this many. Set to 0 for none. "
                + "The host's setting decides.",
                new AcceptableValueRange<int>(0, 16)));
        // Checks only the survivor count and logs at most once per Initialize. The {6} and {14}
        // interpolations simply print the defaults of the two piece entries.
        if (GibSurvivorPieces.Value < 6)
        {
            Log?.LogInfo("[TelviVia.BloodFX] Gib piece counts come from your config: Gib Survivor Pieces="
                         + $"{GibSurvivorPieces.Value}, Gib Chunk Pieces={GibChunkPieces.Value}. The defaults are now "
                         + $"{6} and {14}; your " + "config values win. Set them to the defaults for more gib pieces.");
        }
        // The range is 0 to 1, so the volume can only be turned down, never boosted.
        GibAudioVolume = config.Bind(
            ConfigSection, "Gib Audio Volume", 1.0f,
            new ConfigDescription("Volume of the burst and landing sounds of gib deaths on this machine. "
                                  + "Set to 0 to mute them. Your own setting.",
                new AcceptableValueRange<float>(0f, 1f)));
        GibBloodPlume = config.Bind(
            ConfigSection, "Gib Blood Plume", true,
            "Play the blood plume (a VFX Graph burst of blood splats) where a gibbed body bursts, on this "
            + "machine. Turn it off if it looks wrong or costs frames. Your own setting.");
        BloodyFootprintsEnabled = config.Bind(
            ConfigSection, "Bloody Footprints Enabled", true,
            "Leave a short, fading trail of left and right bloody boot prints after a wound or after "
            + "stepping in a fresh death pool. Low health alone never leaves prints. Shows other players' "
            + "prints only when the host also runs BloodVFX.");
        FootprintLifetimeSeconds = config.Bind(
            ConfigSection, "Footprint Lifetime Seconds", 45f,
            new ConfigDescription(
                "How long a bloody footprint stays before it fades away.",
                new AcceptableValueRange<float>(5f, 300f)));
        FootprintBudget = config.Bind(
            ConfigSection, "Footprint Budget", 64,
            new ConfigDescription(
                "Most bloody footprints shown at once (live and fading prints, all players). "
                + "Set to 0 to show none.",
                new AcceptableValueRange<int>(0, 256)));
        FootprintStepsFromWound = config.Bind(
            ConfigSection, "Footprint Steps From Wound", 8,
            new ConfigDescription(
                "Bloody steps a player leaves after a bleeding wound. Set to 0 for no trail from wounds.",
                new AcceptableValueRange<int>(0, 32)));
        FootprintStepsFromPool = config.Bind(
            ConfigSection, "Footprint Steps From Pool", 14,
            new ConfigDescription(
                "Bloody steps a player leaves after walking through a blood pool. Set to 0 for no trail "
                + "from pools.",
                new AcceptableValueRange<int>(0, 32)));
        CreatureStreamsEnabled = config.Bind(
            ConfigSection, "Creature Streams Enabled", true,
            "Let creature mods open sustained, pulsing blood streams (for example a creature feeding "
            + "through pipes). Off turns every creature stream off on this machine. Your own setting.");
        // The minimum is 1, so a creature can always keep at least one stream open.
        CreatureStreamsPerCreature = config.Bind(
            ConfigSection, "Creature Streams Per Creature", 6,
            new ConfigDescription(
                "Most blood streams one creature can have open at once. Past this the creature's next "
                + "stream is not drawn. Your own setting.",
                new AcceptableValueRange<int>(1, 8)));
        // Its range is 1 to 32, the same as the decal stream range below except that this one
        // cannot be 0.
        CreatureStreamsMax = config.Bind(
            ConfigSection, "Creature Streams Max", 12,
            new ConfigDescription(
                "Most creature blood streams open at once, all creatures together. At the limit a stream "
                + "nearer your camera replaces the farthest one; a farther one is not drawn. Your own setting.",
                new AcceptableValueRange<int>(1, 32)));
        // Not clamped to Creature Streams Max, so a value above it lets every open stream splash
        // blood.
        CreatureStreamDecalStreams = config.Bind(
            ConfigSection, "Creature Stream Decal Streams", 6,
            new ConfigDescription(
                "How many of the creature streams nearest your camera may splash blood on walls and "
                + "floors. Farther streams still show their particles. Set to 0 for no stream splatter. "
                + "Your own setting.",
                new AcceptableValueRange<int>(0, 32)));
        // Bounded from 1 upward, which matches the description's thinnest stream.
        CreatureStreamEmissionMultiplier = config.Bind(
            ConfigSection, "Creature Stream Emission Multiplier", 4.0f,
            new ConfigDescription(
                "How thick creature blood streams flow: multiplies their steady drip and the extra "
                + "spurt on every pulse. 1 is the thinnest stream; higher is heavier. Wall and floor "
                + "splatter is unchanged. Your own setting.",
                new AcceptableValueRange<float>(1.0f, 10.0f)));
    }
}
