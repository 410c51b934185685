using System;

namespace TelviVia.Experience.BloodFX;

/// <summary>
/// Config snapshot for creature streams, clamped to the supported ranges.
/// </summary>
internal readonly struct BloodFXCreatureStreamSettings
{
    internal const int MinPerCreature = 1;
    internal const int MaxPerCreature = 8;
    internal const int MinMax = 1;
    internal const int MaxMax = 32;
    internal const int MinDecalStreams = 0;
    internal const int MaxDecalStreams = 32;
    internal const float MinEmissionMultiplier = 1f;
    internal const float MaxEmissionMultiplier = 10f;
    /// <summary>The shipped default, and the value a non-finite multiplier returns to.</summary>
    internal const float DefaultEmissionMultiplier = 4f;

    internal readonly bool Enabled;
    internal readonly int PerCreature;
    internal readonly int Max;
    internal readonly int DecalStreams;
    internal readonly float EmissionMultiplier;

    internal BloodFXCreatureStreamSettings(
        bool enabled,
        int perCreature,
        int max,
        int decalStreams,
        float emissionMultiplier)
    {
        Enabled = enabled;
        // Example: perCreature 0 becomes 1 and 20 becomes 8. Max is clamped to 1..32 and
        // DecalStreams to 0..32.
        PerCreature = Math.Max(MinPerCreature, Math.Min(MaxPerCreature, perCreature));
        Max = Math.Max(MinMax, Math.Min(MaxMax, max));
        DecalStreams = Math.Max(MinDecalStreams, Math.Min(MaxDecalStreams, decalStreams));
        // A non-finite value resolves to the default; anything else is clamped to the range.
        EmissionMultiplier = float.IsNaN(emissionMultiplier) || float.IsInfinity(emissionMultiplier)
            ? DefaultEmissionMultiplier
            : Math.Max(MinEmissionMultiplier, Math.Min(MaxEmissionMultiplier, emissionMultiplier));
    }
}

/// <summary>One pulsed gush, resolved against the open-wound ledger.</summary>
internal readonly struct BloodFXCreatureStreamBeat
{
    internal readonly int Particles;
    internal readonly bool PlaceDecal;
    internal readonly float Level;
    internal readonly float Intensity;

    internal BloodFXCreatureStreamBeat(int particles, bool placeDecal, float level, float intensity)
    {
        Particles = particles;
        PlaceDecal = placeDecal;
        Level = level;
        Intensity = intensity;
    }
}

/// <summary>A stream that left the ledger, and why. Lets the driver that owns it fade.</summary>
internal readonly struct BloodFXCreatureStreamEnded
{
    internal readonly int Key;
    internal readonly string Reason;

    internal BloodFXCreatureStreamEnded(int key, string reason)
    {
        Key = key;
        Reason = reason;
    }
}

/// <summary>
/// Constants and pure shaping math for open creature wounds: the intensity clamp, beat size,
/// emission scaling, decal chance, the decaying level and the begin precheck.
/// </summary>
internal static class BloodFXCreatureStreamLedger
{
    /// <summary>Idle drip: the level a stream never falls below.</summary>
    internal const float IdleDripLevel = 0.08f;
    /// <summary>How long one pulse holds its gush decaying back to the drip.</summary>
    internal const float BeatDecaySeconds = 0.35f;
    /// <summary>Particle count for one full-intensity beat at x1 emission.</summary>
    internal const int MaxBeatParticles = 24;
    /// <summary>Chance a pulse lays gore at full intensity; lighter beats land less often.</summary>
    internal const float DecalChanceAtFullIntensity = 0.75f;
    /// <summary>Minimum time between placed sprays.</summary>
    internal const float DecalMinIntervalSeconds = 0.25f;
    internal const int DecalSpraysPerStream = 4;
    internal const int DecalsPerSpray = 1;
    internal const float IdleTimeoutSeconds = 30f;
    internal const float EndFadeSeconds = 2.5f;
    internal const string ReasonRestarted = "restarted";
    internal const string ReasonEvictedFar = "evicted (far)";
    internal const string ReasonSourceDestroyed = "source destroyed";
    internal const string ReasonPoseLost = "pose lost";
    internal const string ReasonIdleTimeout = "idle timeout";

    /// <summary>
    /// NaN and values of 0 or less give 0 through the negated comparison; values of 1 or more give
    /// 1.
    /// </summary>
    internal static float ClampIntensity(float intensity)
    {
        if (!(intensity > 0f))
            return 0f;
        return intensity >= 1f ? 1f : intensity;
    }

    /// <summary>Pulse particle count for an intensity and the settings emission multiplier.</summary>
    internal static int BeatParticles(float intensity, float emissionMultiplier)
    {
        // Example: intensity 0.5 at multiplier 4 gives 24*0.5*4 = 48. Halves round away from zero.
        return (int)Math.Round(
            MaxBeatParticles * ClampIntensity(intensity) * emissionMultiplier,
            MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// The multiplier that scales authored constant rates: the level times the settings
    /// multiplier.
    /// </summary>
    internal static float RateScale(float level, float emissionMultiplier) =>
        level * emissionMultiplier;

    /// <summary>
    /// Authored burst probability scaled by the level and the emission multiplier, clamped
    /// to [0, 1].
    /// </summary>
    internal static float BurstProbability(float authoredProbability, float level, float emissionMultiplier)
    {
        // Example: 0.2 authored at level 0.5 and multiplier 4 gives 0.4; a product of 1 or more
        // gives 1, and NaN gives 0.
        float p = authoredProbability * level * emissionMultiplier;
        if (!(p > 0f))
            return 0f;
        return p >= 1f ? 1f : p;
    }

    /// <summary>Decal chance for a pulse intensity.</summary>
    internal static float DecalChance(float intensity) => DecalChanceAtFullIntensity * ClampIntensity(intensity);

    /// <summary>
    /// Emission level at a time after the last pulse: a <see cref="BeatDecaySeconds"/> gush
    /// decaying linearly down to <see cref="IdleDripLevel"/>, which the stream never falls
    /// below, and never above 1.
    /// </summary>
    internal static float Level(float beatIntensity, double secondsSinceBeat)
    {
        // Negative elapsed time counts as zero, so a clock going backwards cannot push the level
        // above the beat.
        double since = Math.Max(0d, secondsSinceBeat);
        // Example: intensity 1 after 0.175 s gives 0.5. Past about 0.32 s it falls to the 0.08
        // floor.
        double decayed = ClampIntensity(beatIntensity) * (1d - since / BeatDecaySeconds);
        if (!(decayed > IdleDripLevel))
            return IdleDripLevel;
        return decayed >= 1d ? 1f : (float)decayed;
    }

    /// <summary>
    /// Begin policy with no ledger mutation: settings first, then assets, then the source.
    /// </summary>
    internal static BloodFXCreatureStreamRefusal Precheck(
        in BloodFXCreatureStreamSettings settings,
        bool chuteAvailable,
        bool sourceAlive)
    {
        // The checks run in order, so the first failing one is the reason given.
        if (!settings.Enabled)
            return BloodFXCreatureStreamRefusal.Disabled;
        if (!chuteAvailable)
            return BloodFXCreatureStreamRefusal.Unavailable;
        if (!sourceAlive)
            return BloodFXCreatureStreamRefusal.InvalidSource;
        return BloodFXCreatureStreamRefusal.None;
    }
}
