/*
 * Binds the plugin's BepInEx settings, exposes them through static properties, and at startup
 * installs Harmony patches only when blood effects are enabled. Initialize is the entry point and
 * its order matters: it sets the logger, gives the gore signal a warning sink, migrates the config
 * file, binds every entry, then records the config file name for a later warning. A one-shot
 * scene-load handler is hooked before the enabled check, so it runs whether or not the rest is
 * installed. Network patching is guarded so its failure leaves every other install step running,
 * and the public accessors fall back to defaults while nothing is bound yet.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TelviVia.Experience.BloodFX;

public static class BloodFXBootstrap
{
    /// <summary>
    /// Null until Initialize runs; every use goes through a null-conditional call, so logging
    /// before then does nothing instead of throwing.
    /// </summary>
    internal static ManualLogSource Log { get; private set; }

    internal static ConfigEntry<bool> Enabled { get; private set; }
    internal static ConfigEntry<int> WorldDecalCap { get; private set; }
    internal static ConfigEntry<int> BodyDecalCap { get; private set; }
    internal static ConfigEntry<int> CreatureBodyDecalCap { get; private set; }
    internal static ConfigEntry<bool> EnableBundyDamageBlood { get; private set; }
    internal static ConfigEntry<float> IntensityMultiplier { get; private set; }
    internal static ConfigEntry<float> BloodShine { get; private set; }
    internal static ConfigEntry<float> DecalFadeSeconds { get; private set; }
    internal static ConfigEntry<float> MaxEventsPerSecond { get; private set; }
    internal static ConfigEntry<float> MaxViewerDistance { get; private set; }
    internal static ConfigEntry<bool> SuppressVanillaBlood { get; private set; }
    internal static ConfigEntry<bool> DebugLogging { get; private set; }
    internal static ConfigEntry<bool> EnableDecalsOnRoomMaterials { get; private set; }
    // Carried from the legacy layout and no longer bound: body decal-layer isolation reads as off.
    internal static ConfigEntry<bool> IsolateBodyDecalsOnDecalLayer { get; private set; }
    internal static ConfigEntry<string> GoreDeaths { get; private set; }
    internal static ConfigEntry<string> GibDeathCauses { get; private set; }
    internal static ConfigEntry<float> GibPieceLifetimeSeconds { get; private set; }
    internal static ConfigEntry<bool> HeadCanBePickedUp { get; private set; }
    /// <summary>
    /// Both objects bind their own entries in BindConfig and describe themselves in the ready log
    /// only when Gore Deaths is Custom.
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
    /// These accessors are safe to read before BindConfig: with no entry bound, blood reads as off,
    /// Bundy blood as on, and the creature cap as 10, the same value BindConfig uses as its
    /// default.
    /// </summary>
    public static bool BloodFXEnabled => Enabled?.Value ?? false;
    public static bool BundyDamageBloodEnabled => EnableBundyDamageBlood?.Value ?? true;
    public static int CreatureBodyDecalCapValue => CreatureBodyDecalCap?.Value ?? 10;

    /// <summary>
    /// Gates Trace, so with Debug Logging off no trace text is written.
    /// </summary>
    public static bool Verbose => DebugLogging?.Value ?? false;

    /// <summary>
    /// Only the file name part of the config path, kept for the tweaks warning raised on the first
    /// scene load.
    /// </summary>
    private static string _configFileName;

    /// <summary>
    /// Writes one tagged info line per call, and only when Debug Logging is on; the message string
    /// is still built by the caller either way.
    /// </summary>
    public static void Trace(string message)
    {
        if (!Verbose) return;
        Log?.LogInfo($"[TelviVia.BloodFX] {message}");
    }

    internal static void Initialize(ConfigFile config, ManualLogSource logger, Harmony harmony)
    {
        Log = logger;
        // The lambda reads Log at each warning, so it follows whatever logger is current rather
        // than the one captured here.
        BloodFXGoreSignal.WarningSink = message => Log?.LogWarning(message);
        // Migration comes before binding, so each Bind call reads whatever keys and values the
        // migration leaves in the file.
        BloodFXConfigMigration.MigrateSafely(config, logger);
        BindConfig(config);
        // GetFileName strips the directories, leaving just the file's own name for the warning
        // text.
        _configFileName = System.IO.Path.GetFileName(config.ConfigFilePath);

        // Hooked ahead of the enabled check, so the tweaks warning still appears for players who
        // turned blood effects off.
        SceneManager.sceneLoaded += WarnIfTweaksLoaded;

        // When disabled, the config stays bound but no patches are installed and no Blood Shine
        // change handler is attached.
        if (!Enabled.Value)
        {
            Log?.LogInfo("[TelviVia.BloodFX] Disabled via config.");
            return;
        }

        harmony.PatchAll(typeof(BloodFXPatches));
        BloodFXRoundLifecyclePatches.Install(harmony);
        harmony.PatchAll(typeof(BloodFXDecalShieldPatches));

        // Network patching is isolated in its own try, so a failure there still lets the gib,
        // head, prewarm and footprint installs below run.
        TryPatchNetwork(harmony);
        BloodFXGibNetwork.Install(harmony);
        BloodFXHeadBodyHost.Install(harmony);
        BloodFXGibPrewarm.Install(harmony);
        BloodFXCreaturePrewarm.Install(harmony);
        BloodFXFootprints.Initialize(harmony);

        // Reapplies the shine whenever the value changes while the game runs, without a restart.
        BloodShine.SettingChanged += (_, _) => BloodFXBloodShine.Apply();

        // The gib cause list and the rule and impact descriptions are only added in Custom mode;
        // the other modes log just the gore mode name.
        Log?.LogInfo(
            "[TelviVia.BloodFX] Ready: " +
            $"worldDecalCap={WorldDecalCap.Value}, bodyDecalCap={BodyDecalCap.Value}, " +
            $"creatureBodyDecalCap={CreatureBodyDecalCap.Value}, " +
            $"bundyDamageBlood={EnableBundyDamageBlood.Value}, " +
            $"intensity={IntensityMultiplier.Value}, bloodShine={BloodShine.Value}, decalFadeSeconds={DecalFadeSeconds.Value}, " +
            $"maxEventsPerSecond={MaxEventsPerSecond.Value}, " +
            $"maxViewerDistance={MaxViewerDistance.Value}, " +
            $"suppressVanillaBlood={SuppressVanillaBlood.Value}, " +
            $"debugLogging={DebugLogging.Value}, " +
            $"goreDeaths='{GoreDeaths.Value}', " +
            (BloodFXGoreDeaths.Parse(GoreDeaths.Value) == BloodFXGoreDeathsMode.Custom
                ? $"gibDeathCauses='{GibDeathCauses.Value}', {GibRuleConfig.Describe()}, {GibImpactConfig.Describe()}, "
                : string.Empty) +
            $"gibPieceLifetimeSeconds={GibPieceLifetimeSeconds.Value}, headCanBePickedUp={HeadCanBePickedUp.Value}, " +
            $"gibSurvivorPieces={GibSurvivorPieces.Value}, gibChunkPieces={GibChunkPieces.Value}, " +
            $"bloodyFootprints={BloodyFootprintsEnabled.Value}, " +
            $"footprintLifetimeSeconds={FootprintLifetimeSeconds.Value}, " +
            $"footprintBudget={FootprintBudget.Value}, " +
            $"footprintStepsFromWound={FootprintStepsFromWound.Value}, " +
            $"footprintStepsFromPool={FootprintStepsFromPool.Value}, " +
            $"creatureStreams={CreatureStreamsEnabled.Value}, " +
            $"creatureStreamsPerCreature={CreatureStreamsPerCreature.Value}, " +
            $"creatureStreamsMax={CreatureStreamsMax.Value}, " +
            $"creatureStreamDecalStreams={CreatureStreamDecalStreams.Value}, " +
            $"creatureStreamEmissionMultiplier={CreatureStreamEmissionMultiplier.Value}.");
    }

    /// <summary>
    /// Once, on the first scene load. The check reads the plugin registry then, because a tweaks
    /// plugin may be discovered after our own Awake.
    /// </summary>
    private static void WarnIfTweaksLoaded(Scene scene, LoadSceneMode mode)
    {
        // Unsubscribing first keeps the handler to a single run, even if the check below throws.
        SceneManager.sceneLoaded -= WarnIfTweaksLoaded;
        // The plugin registry's key lookup is handed over as the test for whether a plugin is
        // installed; a null line means there is nothing to warn about.
        string line = BloodFXTweaksWarning.LineFor(BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey, _configFileName);
        if (line != null) Log?.LogWarning(line);
    }

    private static void TryPatchNetwork(Harmony harmony)
    {
        // If the network patches fail, skip them with a warning rather than blowing up Awake.
        try
        {
            // Patching comes first, and BloodFXNet.Initialize only runs if every patch in
            // BloodFXNetPatches applied; an exception from either is caught below.
            harmony.PatchAll(typeof(BloodFXNetPatches));

            BloodFXNet.Initialize();
        }
        catch (Exception ex)
        {
            // Single-line warning so the next reader sees the exact type and message.
            Log?.LogWarning(
                "[TelviVia.BloodFX] Network patches failed " +
                $"({ex.GetType().Name}: {ex.Message}); " +
                "BloodVFX still registers its messages and announces itself to the host from " +
                "its runtime driver, but as host it no longer follows BloodFX setting changes " +
                "made in game.");
        }
    }

    /// <summary>
    /// The numeric prefixes keep the sections in a fixed order wherever they are sorted by name; no
    /// section here uses the number 3.
    /// </summary>
    private static void BindConfig(ConfigFile config)
    {
        // Section names act as keys in the config file, so renaming one moves its entries to a new
        // section and existing values there are no longer read.
        const string general = "1 - General";
        const string gore = "2 - Gore Deaths";
        const string decals = "4 - Blood On Walls And Floors";
        const string bodies = "5 - Blood On Bodies";
        const string footprints = "6 - Footprints";
        const string creature = "7 - Creature Blood";
        const string performance = "8 - Performance";
        const string advanced = "9 - Advanced";

        // Bind returns the value already stored in the file when the key exists, so each default
        // here only applies to a new or missing entry.
        Enabled = config.Bind(general, "Blood Effects Enabled", true,
            "Shows blood from hits, wounds and deaths. Only affects you, but if the host " +
            "turns it off nobody in the lobby gets gore deaths.");
        // With an AcceptableValueRange, BepInEx clamps an out-of-range value; for example, a 5
        // stored in the file reads as 3.
        IntensityMultiplier = config.Bind(general, "Blood Amount", 1f,
            new ConfigDescription(
                "How much blood each hit sprays and splashes; 1 is normal. Only affects you.",
                new AcceptableValueRange<float>(0.1f, 3f)));
        BloodShine = config.Bind(general, "Blood Shine", 0.1f,
            new ConfigDescription(
                "How glossy blood on floors, walls and bodies looks in light: 0 is matte and 1 is the shiny look " +
                "of earlier versions. Only affects you.",
                new AcceptableValueRange<float>(0f, 1f)));
        SuppressVanillaBlood = config.Bind(general, "Replace Vanilla Blood", true,
            "Hides the game's own blood pools so only BloodVFX blood shows. Only affects you.");

        // The accepted strings come from BloodFXGoreDeaths.Choices, and Initialize parses this
        // value again to decide what the ready log includes.
        GoreDeaths = config.Bind(gore, "Gore Deaths", "Standard",
            new ConfigDescription(
                "Which deaths burst a body (nothing is left to carry back) or tear off a limb. " +
                    "Standard is the normal gore, Explosions Only keeps only explosions and the " +
                    "Stranger's chainsaw finisher, Off turns it off, and Custom follows every " +
                    "setting that says it needs Custom. Host decides.",
                new AcceptableValueList<string>(BloodFXGoreDeaths.Choices)));
        // A free-text list with no value constraint; names are matched against BloodFXGibCauses
        // elsewhere, so a misspelled name is not rejected here.
        GibDeathCauses = config.Bind(gore, "Deaths That Burst The Body", "Blast",
            "Causes of death that burst the body, comma-separated; a killer listed in Gore By " +
                "Killer follows its own setting instead. Supported: " +
                $"{BloodFXGibCauses.SupportedNames}. Host decides; used only when Gore Deaths is Custom.");
        // The rule and impact settings bind their own entries on the same file, between the cause
        // list and the piece lifetime.
        GibRuleConfig = BloodFXGibRuleConfig.Bind(config);
        GibImpactConfig = BloodFXGibImpactConfig.Bind(config);
        GibPieceLifetimeSeconds = config.Bind(gore, "Body Piece Lifetime", 60f,
            new ConfigDescription(
                "Seconds the pieces of a burst body stay before they disappear. Host decides.",
                new AcceptableValueRange<float>(10f, 300f)));
        // The ceiling of 6 matches the largest-pieces default and the value the check below
        // compares against.
        GibSurvivorPieces = config.Bind(gore, "Big Pieces Left", 6,
            new ConfigDescription(
                "Most large pieces (arms, legs, torso, pelvis) a burst body leaves; explosions leave all of " +
                "them. Host decides.",
                new AcceptableValueRange<int>(0, 6)));
        GibChunkPieces = config.Bind(gore, "Small Chunks Left", 14,
            new ConfigDescription(
                "Most small flesh chunks a burst body leaves; explosions leave more. Host decides.",
                new AcceptableValueRange<int>(0, 16)));
        // Only the big-piece count triggers this message; for example, 4 and 14 in the file log
        // it, while 6 and 10 do not.
        if (GibSurvivorPieces.Value < 6)
        {
            // BepInEx keeps the values already in the file, so players with an older config still
            // see the old smaller counts. Say so once at start, since a lower count reads as a regression.
            Log?.LogInfo(
                "[TelviVia.BloodFX] Body piece counts come from your config: Big Pieces Left=" +
                $"{GibSurvivorPieces.Value}, Small Chunks Left={GibChunkPieces.Value}. The defaults are now " +
                $"{6} and {14}; your " +
                "config values win. Set them to the defaults for more body pieces.");
        }
        HeadCanBePickedUp = config.Bind(gore, "Severed Head Can Be Picked Up", true,
            "On: a severed head can be scanned, picked up and carried to the ship, where it counts as " +
            "a recovered body. Off: the head stays where it fell and the body counts as lost. Host decides.");
        GibAudioVolume = config.Bind(gore, "Burst Sound Volume", 1f,
            new ConfigDescription(
                "Volume of a body bursting and its pieces landing; 0 mutes it. Only affects you.",
                new AcceptableValueRange<float>(0f, 1f)));
        GibBloodPlume = config.Bind(gore, "Burst Blood Cloud", true,
            "Shows a cloud of blood where a body bursts; turn it off if it costs frames. " +
            "Only affects you.");

        // Zero is allowed and places no wall or floor splashes; above 256 the value clamps back to
        // 256.
        WorldDecalCap = config.Bind(decals, "Max Wall And Floor Blood", 48,
            new ConfigDescription(
                "Most blood splashes on walls and floors at once; past this the oldest fades, and 0 places none. " +
                "Only affects you.",
                new AcceptableValueRange<int>(0, 256)));
        // At 0 an old splash is removed at once instead of fading over this many seconds.
        DecalFadeSeconds = config.Bind(decals, "Old Blood Fade Time", 1.2f,
            new ConfigDescription(
                "Seconds an old splash takes to fade when a limit is reached; 0 removes it at once. " +
                "Only affects you.",
                new AcceptableValueRange<float>(0f, 10f)));

        // Body caps have a lower ceiling than the world cap, 16 per player and 24 per creature,
        // against 256 for walls and floors.
        BodyDecalCap = config.Bind(bodies, "Max Blood On Each Player", 8,
            new ConfigDescription(
                "Most blood wounds shown on one player's body; the oldest fades when a new one comes, and 0 " +
                "turns body blood off. Only affects you.",
                new AcceptableValueRange<int>(0, 16)));
        CreatureBodyDecalCap = config.Bind(bodies, "Max Blood On Each Creature", 10,
            new ConfigDescription(
                "Most blood marks shown on one creature's body; 0 turns them off. Only affects you.",
                new AcceptableValueRange<int>(0, 24)));
        EnableBundyDamageBlood = config.Bind(bodies, "Blood On Bundy", true,
            "Shows blood on Bundy when he takes damage. Only affects you.");

        // The description says other players' prints depend on the host's setting as well as this
        // one.
        BloodyFootprintsEnabled = config.Bind(footprints, "Bloody Footprints Enabled", true,
            "Leaves a short trail of bloody boot prints after a wound or after stepping in a fresh blood " +
            "pool. Only affects you, but other players' prints show only when the host has it on.");
        FootprintLifetimeSeconds = config.Bind(footprints, "Footprint Fade Time", 45f,
            new ConfigDescription(
                "Seconds a bloody footprint stays before it fades. Only affects you.",
                new AcceptableValueRange<float>(5f, 300f)));
        // One shared budget across all players, not a per-player limit; 0 shows no footprints.
        FootprintBudget = config.Bind(footprints, "Max Footprints", 64,
            new ConfigDescription(
                "Most bloody footprints shown at once, all players together; 0 shows none. Only affects you.",
                new AcceptableValueRange<int>(0, 256)));
        // Wound and pool trails are separate step counts, both clamped to 0 through 32.
        FootprintStepsFromWound = config.Bind(footprints, "Steps After A Wound", 8,
            new ConfigDescription(
                "Bloody steps your character leaves after a bleeding wound; 0 for none. " +
                "Only affects your own trail.",
                new AcceptableValueRange<int>(0, 32)));
        FootprintStepsFromPool = config.Bind(footprints, "Steps After A Blood Pool", 14,
            new ConfigDescription(
                "Bloody steps your character leaves after walking through a blood pool; 0 for none. " +
                "Only affects your own trail.",
                new AcceptableValueRange<int>(0, 32)));

        CreatureStreamsEnabled = config.Bind(creature, "Creature Streams Enabled", true,
            "Lets creature mods open steady, pulsing blood streams, for example a creature feeding " +
            "through pipes. Only affects you.");
        // The per-creature limit (1 to 8) and the total limit (1 to 32) are bound independently;
        // nothing here keeps the per-creature value at or below the total.
        CreatureStreamsPerCreature = config.Bind(creature, "Max Streams Per Creature", 6,
            new ConfigDescription(
                "Most blood streams one creature can have open at once. Only affects you.",
                new AcceptableValueRange<int>(1, 8)));
        CreatureStreamsMax = config.Bind(creature, "Max Streams Total", 12,
            new ConfigDescription(
                "Most creature blood streams open at once; at the limit a nearer stream replaces the " +
                "farthest. Only affects you.",
                new AcceptableValueRange<int>(1, 32)));
        // Its range reaches 32 while the total stream limit defaults to 12, so values above the
        // total limit are accepted here.
        CreatureStreamDecalStreams = config.Bind(creature, "Streams That Splash Walls", 6,
            new ConfigDescription(
                "How many of the streams nearest you splash blood on walls and floors; 0 for none. " +
                "Only affects you.",
                new AcceptableValueRange<int>(0, 32)));
        // The range starts at 1, so the thinnest stream is the floor and no value turns streams
        // off; that is the job of the enabled switch.
        CreatureStreamEmissionMultiplier = config.Bind(creature, "Stream Thickness", 4f,
            new ConfigDescription(
                "How thick creature blood streams flow; 1 is the thinnest. Only affects you.",
                new AcceptableValueRange<float>(1f, 10f)));

        // A float, so fractional rates such as 0.5 are accepted; 0 removes the limit rather than
        // blocking all bursts.
        MaxEventsPerSecond = config.Bind(performance, "Max Blood Bursts Per Second", 2f,
            new ConfigDescription(
                "Most blood bursts one player can make per second; extra hits still leave a body wound, and " +
                "0 means no limit. Only affects you.",
                new AcceptableValueRange<float>(0f, 20f)));
        // 0 disables the distance cut-off instead of hiding everything.
        MaxViewerDistance = config.Bind(performance, "Hide Blood Farther Than", 100f,
            new ConfigDescription(
                "Hits farther than this many metres from you make no spray or splash; body blood and death " +
                "pools still show, and 0 means any distance. Only affects you.",
                new AcceptableValueRange<float>(0f, 500f)));

        EnableDecalsOnRoomMaterials = config.Bind(advanced, "Show Blood On Facility Walls", true,
            "Lets blood show on facility walls and tiles that would otherwise hide it. Only affects you.");
        // Read through Verbose, which Trace checks before writing each line.
        DebugLogging = config.Bind(advanced, "Debug Logging", false,
            "Writes one log line per blood event, for bug reports. Only affects you.");
    }
}
