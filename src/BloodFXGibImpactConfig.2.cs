/*
 * Binds the three impact-tear settings to one section of a BepInEx config file and turns their
 * current values into clamped rules. Bind is the only way to create an instance. After that, Read
 * and Describe read each entry's Value at call time, so a setting changed after binding takes
 * effect without binding again. SubscribeSettingChanged lets a caller react to such changes.
 */
using System.Globalization;
using BepInEx.Configuration;

namespace TelviVia.Experience.BloodFX
{
    /// <summary>
    /// The impact-tear rules' three settings, bound once and read fresh by every caller.
    /// </summary>
    internal sealed class BloodFXGibImpactConfig
    {
        internal const string VelocityKey = "Gib Impact Velocity";
        internal const string WindowSecondsKey = "Gib Impact Window Seconds";
        internal const string MaxLimbsKey = "Gib Impact Max Limbs";

        /// <summary>
        /// Appended to all three descriptions, so each setting's text says that only the host's
        /// value counts.
        /// </summary>
        private const string HostDecides =
            " The host's setting decides; your own value applies only when you host.";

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

        internal static BloodFXGibImpactConfig Bind(ConfigFile config, string section)
        {
            // Default 14 m/s. BepInEx holds the stored value to 0-100 through the
            // AcceptableValueRange, and Read clamps it again.
            ConfigEntry<float> velocity = config.Bind(
                section,
                VelocityKey,
                14f,
                new ConfigDescription(
                    "Speed in m/s (0-100) at which a limb of a dead player's body tears off when it hits something (a wall, the floor, a prop), measured along the hit, whatever killed the player. A body that simply drops to the floor hits it at about 5. Only the first seconds after the death count ('Gib Impact Window Seconds'), and only while gib deaths are on for everyone in the lobby. 0 turns it off." + HostDecides,
                    new AcceptableValueRange<float>(0f, 100f)));

            ConfigEntry<float> windowSeconds = config.Bind(
                section,
                WindowSecondsKey,
                2f,
                new ConfigDescription(
                    "Seconds (0-10) after a body appears during which a hard hit can tear its limbs off ('Gib Impact Velocity'). 0 turns impact tears off." + HostDecides,
                    new AcceptableValueRange<float>(0f, 10f)));

            // Default 2 of the five limbs (head, two arms, two legs); 0 turns impact tears off.
            ConfigEntry<int> maxLimbs = config.Bind(
                section,
                MaxLimbsKey,
                2,
                new ConfigDescription(
                    "Most limbs (0-5) one body loses to hard hits: head, arms and legs each count once. 0 turns impact tears off." + HostDecides,
                    new AcceptableValueRange<int>(0, 5)));

            return new BloodFXGibImpactConfig(velocity, windowSeconds, maxLimbs);
        }

        /// <summary>Subscribes one handler to every entry.</summary>
        internal void SubscribeSettingChanged(System.EventHandler handler)
        {
            // The same handler goes on all three entries, so a change to any one of them raises
            // it, once for each entry that changed.
            Velocity.SettingChanged += handler;
            WindowSeconds.SettingChanged += handler;
            MaxLimbs.SettingChanged += handler;
        }

        /// <summary>The rules themselves, every value clamped.</summary>
        internal BloodFXGibImpactRules Read()
        {
            // Builds new rules from the live values on every call, so a caller that keeps the
            // result will not see later setting changes.
            return BloodFXGibImpactRules.Clamped(Velocity.Value, WindowSeconds.Value, MaxLimbs.Value);
        }

        internal string Describe()
        {
            // InvariantCulture keeps the decimal point fixed: 14.5 prints as "14.5", never "14,5"
            // under a comma-decimal locale.
            return "gibImpactVelocity=" + Velocity.Value.ToString(CultureInfo.InvariantCulture)
                + ", gibImpactWindowSeconds=" + WindowSeconds.Value.ToString(CultureInfo.InvariantCulture)
                + ", gibImpactMaxLimbs=" + MaxLimbs.Value.ToString(CultureInfo.InvariantCulture);
        }
    }
}
