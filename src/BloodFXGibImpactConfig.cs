/*
 * Binds the three settings that govern limb tears on hard hits and turns them into a rules value.
 * Bind creates the entries once. Afterwards, Read builds BloodFXGibImpactRules from their current
 * values through Clamped. SubscribeSettingChanged attaches one handler to all three entries, and
 * Describe renders them for a log line.
 */
using System;
using System.Globalization;
using BepInEx.Configuration;

namespace TelviVia.Experience.BloodFX
{
    // The impact rule's three host preferences and their bounds. Used only in the Custom
    // Gore Deaths preset.
    internal sealed class BloodFXGibImpactConfig
    {
        internal const string VelocityKey = "Hard Hit Limb Tear Speed";
        internal const string WindowSecondsKey = "Limb Tear Window";
        internal const string MaxLimbsKey = "Max Limbs Torn";

        internal readonly ConfigEntry<float> Velocity;
        internal readonly ConfigEntry<float> WindowSeconds;
        internal readonly ConfigEntry<int> MaxLimbs;

        private BloodFXGibImpactConfig(
            ConfigEntry<float> velocity,
            ConfigEntry<float> windowSeconds,
            ConfigEntry<int> maxLimbs)
        {
            Velocity = velocity;
            WindowSeconds = windowSeconds;
            MaxLimbs = maxLimbs;
        }

        internal static BloodFXGibImpactConfig Bind(ConfigFile config)
        {
            // Speed and limb cap go in the Gore Deaths section and the window in Advanced.
            // AcceptableValueRange makes BepInEx keep each value inside its range.
            const string category = "2 - Gore Deaths";
            const string advancedCategory = "9 - Advanced";

            ConfigEntry<float> velocity = config.Bind(
                category,
                VelocityKey,
                14f,
                new ConfigDescription(
                    "A dead body loses a limb when it hits a wall or floor at least this fast, "
                    + "in metres per second; 0 turns it off. A body dropping to the floor hits "
                    + "at about 5. Host decides; used only when Gore Deaths is Custom.",
                    new AcceptableValueRange<float>(0f, 100f)));

            ConfigEntry<float> windowSeconds = config.Bind(
                advancedCategory,
                WindowSecondsKey,
                2f,
                new ConfigDescription(
                    "Seconds after a death during which a hard hit can tear off a limb; 0 "
                    + "turns it off. Host decides; used only when Gore Deaths is Custom.",
                    new AcceptableValueRange<float>(0f, 10f)));

            ConfigEntry<int> maxLimbs = config.Bind(
                category,
                MaxLimbsKey,
                2,
                new ConfigDescription(
                    "Most limbs one body loses to hard hits; 0 turns it off. Host decides; used "
                    + "only when Gore Deaths is Custom.",
                    new AcceptableValueRange<int>(0, 5)));

            return new BloodFXGibImpactConfig(velocity, windowSeconds, maxLimbs);
        }

        /// <summary>
        /// Each entry raises its own event, so changing one setting calls the handler once.
        /// </summary>
        internal void SubscribeSettingChanged(EventHandler handler)
        {
            Velocity.SettingChanged += handler;
            WindowSeconds.SettingChanged += handler;
            MaxLimbs.SettingChanged += handler;
        }

        internal BloodFXGibImpactRules Read()
        {
            // Values are read at call time, so rules built earlier do not follow later edits.
            return BloodFXGibImpactRules.Clamped(Velocity.Value, WindowSeconds.Value, MaxLimbs.Value);
        }

        internal string Describe()
        {
            // Invariant culture keeps the decimal mark a dot; with defaults this gives
            // "gibImpactVelocity=14, gibImpactWindowSeconds=2, gibImpactMaxLimbs=2".
            return "gibImpactVelocity="
                + Velocity.Value.ToString(CultureInfo.InvariantCulture)
                + ", gibImpactWindowSeconds="
                + WindowSeconds.Value.ToString(CultureInfo.InvariantCulture)
                + ", gibImpactMaxLimbs="
                + MaxLimbs.Value.ToString(CultureInfo.InvariantCulture);
        }
    }
}
