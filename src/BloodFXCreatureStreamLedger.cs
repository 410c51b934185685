using System;
using System.Collections.Generic;

namespace TelviVia.Experience.BloodFX;

/// <summary>
/// Validated creature-stream settings, each clamped to its bounds.
/// </summary>
internal readonly struct BloodFXCreatureStreamSettings
{
    internal const int MinPerCreature = 1;
    internal const int MaxPerCreature = 8;
    internal const int MinMax = 1;
    internal const int MaxMax = 32;
    internal const int MinDecalStreams = 0;
    /// <summary>
    /// MaxDecalStreams equals MaxMax, the fallback ReadSettings uses when the setting is missing.
    /// </summary>
    internal const int MaxDecalStreams = 32;
    internal const float MinEmissionMultiplier = 1f;
    internal const float MaxEmissionMultiplier = 10f;
    internal const float DefaultEmissionMultiplier = 4f;

    internal readonly bool Enabled;
    internal readonly int PerCreature;
    internal readonly int Max;
    internal readonly int DecalStreams;
    internal readonly float EmissionMultiplier;

    internal BloodFXCreatureStreamSettings(
        bool enabled, int perCreature, int max, int decalStreams, float emissionMultiplier)
    {
        Enabled = enabled;
        // Out-of-range counts clamp rather than fail: per-creature 0 becomes 1, and 20 becomes 8.
        PerCreature = Math.Max(MinPerCreature, Math.Min(MaxPerCreature, perCreature));
        Max = Math.Max(MinMax, Math.Min(MaxMax, max));
        // 0 is allowed here and turns decals off for every stream.
        DecalStreams = Math.Max(MinDecalStreams, Math.Min(MaxDecalStreams, decalStreams));
        // A non-finite multiplier falls back to 4. Other values clamp to [1,10], so 0.5 becomes 1.
        EmissionMultiplier = float.IsNaN(emissionMultiplier) || float.IsInfinity(emissionMultiplier)
            ? DefaultEmissionMultiplier
            : Math.Max(MinEmissionMultiplier, Math.Min(MaxEmissionMultiplier, emissionMultiplier));
    }
}

/// <summary>
/// One beat's acceptance, handed back so the caller stays the only writer of
/// emission and spawn.
/// </summary>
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

/// <summary>
/// A key the ledger dropped, and why, so the driver side can fade it.
/// </summary>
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
/// Pure beat, level and fade arithmetic for creature stream wounds.
/// </summary>
internal static class BloodFXCreatureStreamLedger
{
    // Dripping is never zero: a stream with no current beat still weeps.
    internal const float IdleDripLevel = 0.08f;
    /// <summary>
    /// A full beat falls linearly to the idle drip of 0.08 after 0.35 × 0.92 ≈ 0.32 s.
    /// </summary>
    internal const float BeatDecaySeconds = 0.35f;
    internal const int MaxBeatParticles = 24;
    internal const float DecalChanceAtFullIntensity = 0.75f;
    internal const float DecalMinIntervalSeconds = 0.25f;
    /// <summary>
    /// Decal sprays per entry. A restart makes a new entry with a fresh count.
    /// </summary>
    internal const int DecalSpraysPerStream = 4;
    internal const int DecalsPerSpray = 1;
    /// <summary>
    /// Measured from the start or the last pulse, whichever is later.
    /// </summary>
    internal const float IdleTimeoutSeconds = 30f;
    internal const float EndDrainSeconds = 0.5f;
    /// <summary>
    /// EndDrainSeconds is the target the play rate aims for. EndFadeSeconds caps the destroy delay
    /// just above it.
    /// </summary>
    internal const float EndFadeSeconds = 0.6f;

    internal const string ReasonRestarted = "restarted";
    internal const string ReasonEvictedFar = "evicted (far)";
    internal const string ReasonSourceDestroyed = "source destroyed";
    internal const string ReasonPoseLost = "pose lost";
    internal const string ReasonIdleTimeout = "idle timeout";

    /// <summary>
    /// Beat strength clamped into [0,1]; NaN becomes 0.
    /// </summary>
    internal static float ClampIntensity(float intensity)
    {
        return !(intensity > 0f) ? 0f : (intensity < 1f ? intensity : 1f);
    }

    /// <summary>
    /// 24 particles at full intensity, scaled by the emission multiplier.
    /// </summary>
    internal static int BeatParticles(float intensity, float emissionMultiplier)
    {
        // Intensity 0.5 at multiplier 4 gives 48, and the most possible is 24 × 10 = 240. Halves
        // round up, so 12.5 becomes 13.
        return (int)Math.Round(MaxBeatParticles * ClampIntensity(intensity) * emissionMultiplier, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Scales the rate over time; burst probabilities get the same factor
    /// through BurstProbability.
    /// </summary>
    internal static float RateScale(float level, float emissionMultiplier)
    {
        // Level 0.08 at multiplier 4 runs at 0.32 of the authored rate; a full beat runs at 4
        // times it.
        return level * emissionMultiplier;
    }

    /// <summary>
    /// Capped at 1.
    /// </summary>
    internal static float BurstProbability(float authoredProbability, float level, float emissionMultiplier)
    {
        // Authored 0.5 at the idle level of 0.08 and multiplier 4 gives 0.16. At level 1 it gives
        // 2, which is capped to 1.
        var value = authoredProbability * level * emissionMultiplier;
        // `!(x > 0f)` rather than `x <= 0f`: a NaN product (a burst probability
        // reading NaN) must spread to 0, not emit every burst.
        return !(value > 0f) ? 0f : (value < 1f ? value : 1f);
    }

    /// <summary>
    /// Ending stops emission; the survivors are sped up by this factor so they
    /// run out within the end drain.
    /// </summary>
    internal static float EndPlayRate(float drainSeconds)
    {
        // Drains of 0.5 s or less, and NaN, run at normal speed.
        if (!(drainSeconds > EndDrainSeconds))
        {
            return 1f;
        }

        var rate = drainSeconds / EndDrainSeconds;
        return float.IsNaN(rate) || float.IsInfinity(rate) ? 1f : rate;
    }

    internal static float DecalChance(float intensity)
    {
        // At most 0.75 per beat; half intensity gives 0.375.
        return DecalChanceAtFullIntensity * ClampIntensity(intensity);
    }

    /// <summary>
    /// Full at the beat, then a linear decay to the idle level.
    /// </summary>
    internal static float Level(float beatIntensity, double secondsSinceBeat)
    {
        // A negative gap counts as the moment of the beat.
        var elapsed = Math.Max(0d, secondsSinceBeat);
        // Intensity 1 after 0.1 s gives 1 × (1 − 0.1/0.35) ≈ 0.71.
        var stayed = ClampIntensity(beatIntensity) * (1d - elapsed / BeatDecaySeconds);
        // Never under the idle drip or over 1. NaN lands on the idle drip.
        return !(stayed > IdleDripLevel) ? IdleDripLevel : (float)Math.Min(1d, stayed);
    }

    /// <summary>
    /// The refusal a start attempt would give, without ending anything.
    /// </summary>
    internal static BloodFXCreatureStreamRefusal Precheck(
        in BloodFXCreatureStreamSettings settings, bool chuteAvailable, bool sourceAlive)
    {
        // Refusals are checked in this order, so a disabled add-on reports Disabled even when no
        // chutes are available.
        return !settings.Enabled ? BloodFXCreatureStreamRefusal.Disabled
            : !chuteAvailable ? BloodFXCreatureStreamRefusal.Unavailable
            : !sourceAlive ? BloodFXCreatureStreamRefusal.InvalidSource
            : BloodFXCreatureStreamRefusal.None;
    }
}

/// <summary>
/// Pure ledger/decision layer for creature stream wounds: start, caps,
/// eviction and idle timeout. Neither class knows a particle system.
/// </summary>
internal sealed class BloodFXCreatureStreamLedger<TSource> where TSource : class
{
    /// <summary>
    /// Linear scans are fine here: Count never exceeds Max, which is at most 32.
    /// </summary>
    private readonly List<Entry> _entries = new(32);

    private sealed class Entry
    {
        internal int Key;
        internal int CreatureId;
        internal TSource? Source;
        internal float Distance;
        /// <summary>
        /// Set at the start and on each pulse; the idle timeout counts from here.
        /// </summary>
        internal double LastActivityAt;
        /// <summary>
        /// Negative infinity until the first pulse, which EmissionLevel reads as the idle drip.
        /// </summary>
        internal double LastBeatAt;
        internal float LastBeatIntensity;
        internal double NextDecalAt;
        internal int DecalSpraysUsed;
    }

    internal int Count => _entries.Count;

    internal bool IsOpen(int key) => IndexOf(key) >= 0;

    internal int CountFor(int creatureId)
    {
        var count = 0;
        for (var i = 0; i < _entries.Count; i++)
        {
            if (_entries[i].CreatureId == creatureId)
            {
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Start decision. A refused start changes nothing, including for a wound
    /// that already has one running: refusing is not ending.
    /// </summary>
    internal bool TryBegin(
        int key,
        int creatureId,
        TSource? source,
        bool sourceAlive,
        bool poseValid,
        float viewerDistance,
        double now,
        in BloodFXCreatureStreamSettings settings,
        bool chuteAvailable,
        List<BloodFXCreatureStreamEnded> ended,
        out BloodFXCreatureStreamRefusal refusal)
    {
        // A null source is refused like a dead one, so every entry holds a source for Tick to
        // test.
        refusal = BloodFXCreatureStreamLedger.Precheck(settings, chuteAvailable, sourceAlive && source != null);
        if (refusal != BloodFXCreatureStreamRefusal.None)
        {
            return false;
        }
        if (!poseValid)
        {
            refusal = BloodFXCreatureStreamRefusal.InvalidPose;
            return false;
        }

        var samePendingIndex = IndexOf(key);
        // The wound's own entry is being replaced, so it leaves the count only when it belongs to
        // this same creature.
        var creatureCount = CountFor(creatureId);
        if (samePendingIndex >= 0 && _entries[samePendingIndex].CreatureId == creatureId)
        {
            creatureCount--;
        }
        // With PerCreature 2 and two other wounds already open on this creature, the start is
        // refused.
        if (creatureCount >= settings.PerCreature)
        {
            refusal = BloodFXCreatureStreamRefusal.CreatureCap;
            return false;
        }

        // The wound's own earlier entry is replaced, so it does not count
        // against the cap and is never an eviction candidate.
        var distance = SanitizeDistance(viewerDistance);
        var remaining = _entries.Count - (samePendingIndex >= 0 ? 1 : 0);
        // Makes room for one more: 4 others with Max 4 need 1 eviction, and 5 others after Max was
        // lowered to 4 need 2.
        var needed = remaining >= settings.Max ? remaining - settings.Max + 1 : 0;
        // Only entries strictly farther than the new one can be evicted. Otherwise the start is
        // refused and nothing changes.
        if (needed > 0 && CountFartherThan(distance, samePendingIndex) < needed)
        {
            refusal = BloodFXCreatureStreamRefusal.GlobalCap;
            return false;
        }

        // Every check has passed before the first removal, so a refusal never ends anything. The
        // wound's own entry goes first, so FarthestIndex below cannot pick it.
        if (samePendingIndex >= 0)
        {
            RemoveAt(samePendingIndex, BloodFXCreatureStreamLedger.ReasonRestarted, ended);
        }
        for (var i = 0; i < needed; i++)
        {
            // Farthest first, ties by the higher key.
            RemoveAt(FarthestIndex(), BloodFXCreatureStreamLedger.ReasonEvictedFar, ended);
        }

        // Negative infinity means idle drip until the first pulse, and a decal is allowed on that
        // first pulse.
        _entries.Add(new Entry
        {
            Key = key,
            CreatureId = creatureId,
            Source = source,
            Distance = distance,
            LastActivityAt = now,
            LastBeatAt = double.NegativeInfinity,
            LastBeatIntensity = 0f,
            NextDecalAt = double.NegativeInfinity,
        });
        return true;
    }

    /// <summary>
    /// One beat. A pulse for a key with no entry - refused at start or capped
    /// out - is not a failure and does NOT resurrect anything: the start
    /// decision already happened.
    /// </summary>
    internal bool TryPulse(
        int key,
        float intensity,
        double now,
        double decalRoll,
        bool viewerInRange,
        in BloodFXCreatureStreamSettings settings,
        out BloodFXCreatureStreamBeat beat)
    {
        var index = IndexOf(key);
        if (index < 0)
        {
            beat = default;
            return false;
        }

        var entry = _entries[index];
        var clamped = BloodFXCreatureStreamLedger.ClampIntensity(intensity);
        // Any pulse keeps the entry alive against the idle timeout.
        entry.LastActivityAt = now;
        entry.LastBeatAt = now;
        entry.LastBeatIntensity = clamped;

        // All five conditions must hold, so DecalStreams 0 never places a decal.
        var placeDecal = viewerInRange
            && entry.DecalSpraysUsed < BloodFXCreatureStreamLedger.DecalSpraysPerStream
            && now >= entry.NextDecalAt
            && DistanceRank(index) < settings.DecalStreams
            && decalRoll < BloodFXCreatureStreamLedger.DecalChance(clamped);
        if (placeDecal)
        {
            entry.DecalSpraysUsed += 1;
            // At most one decal per 0.25 s per entry, and four in all.
            entry.NextDecalAt = now + BloodFXCreatureStreamLedger.DecalMinIntervalSeconds;
        }

        beat = new BloodFXCreatureStreamBeat(
            BloodFXCreatureStreamLedger.BeatParticles(clamped, settings.EmissionMultiplier),
            placeDecal,
            BloodFXCreatureStreamLedger.Level(clamped, 0d),
            clamped);
        return true;
    }

    /// <summary>
    /// The emission level a driver should be showing at <paramref name="now"/>.
    /// Zero for a key the ledger no longer knows: end and cap eviction both
    /// remove the entry before the driver's next frame, so that driver shows
    /// nothing rather than a stale idle drip it no longer owns.
    /// </summary>
    internal float EmissionLevel(int key, double now)
    {
        var index = IndexOf(key);
        if (index < 0)
        {
            return 0f;
        }
        var entry = _entries[index];
        // No pulse yet means the idle drip.
        return entry.LastBeatAt == double.NegativeInfinity
            ? BloodFXCreatureStreamLedger.IdleDripLevel
            : BloodFXCreatureStreamLedger.Level(entry.LastBeatIntensity, now - entry.LastBeatAt);
    }

    /// <summary>
    /// Refreshes the eviction rank from the live source.
    /// </summary>
    internal void UpdateDistance(int key, float viewerDistance)
    {
        var index = IndexOf(key);
        if (index >= 0)
        {
            _entries[index].Distance = SanitizeDistance(viewerDistance);
        }
    }

    /// <summary>
    /// Only the entry is removed and nothing is reported; the caller handles its driver.
    /// </summary>
    internal bool End(int key)
    {
        var index = IndexOf(key);
        if (index < 0)
        {
            return false;
        }
        _entries.RemoveAt(index);
        return true;
    }

    /// <summary>
    /// Reports every entry as ended, highest index first, and empties the
    /// ledger.
    /// </summary>
    internal void ClearAll(string reason, List<BloodFXCreatureStreamEnded>? ended)
    {
        for (var i = _entries.Count - 1; i >= 0; i--)
        {
            ended?.Add(new BloodFXCreatureStreamEnded(_entries[i].Key, reason));
        }
        _entries.Clear();
    }

    /// <summary>
    /// Ends entries whose source died or that went idle too long.
    /// <paramref name="sourceAlive"/> is a delegate rather than a Unity check
    /// so the ledger stays free of Unity objects.
    /// </summary>
    internal void Tick(double now, Func<TSource, bool>? sourceAlive, List<BloodFXCreatureStreamEnded> ended)
    {
        // Walks backwards so RemoveAt never skips the next entry.
        for (var i = _entries.Count - 1; i >= 0; i--)
        {
            var entry = _entries[i];
            // Source death is checked first, so an entry that is both dead and idle reports source
            // destroyed.
            if (sourceAlive != null && !sourceAlive(entry.Source!))
            {
                RemoveAt(i, BloodFXCreatureStreamLedger.ReasonSourceDestroyed, ended);
            }
            else if (now - entry.LastActivityAt >= BloodFXCreatureStreamLedger.IdleTimeoutSeconds)
            {
                // An entry with no pulse for 30 s or more since its start or last beat times out.
                RemoveAt(i, BloodFXCreatureStreamLedger.ReasonIdleTimeout, ended);
            }
        }
    }

    private int IndexOf(int key)
    {
        for (var i = 0; i < _entries.Count; i++)
        {
            if (_entries[i].Key == key)
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Counts the nearer entries, with ties going to the lower key, so rank 0 is the nearest.
    /// FarthestIndex uses the same order, treating the higher key as farther.
    /// </summary>
    private int DistanceRank(int index)
    {
        var self = _entries[index];
        var nearer = 0;
        for (var i = 0; i < _entries.Count; i++)
        {
            if (i == index)
            {
                continue;
            }
            var other = _entries[i];
            if (other.Distance < self.Distance || (other.Distance == self.Distance && other.Key < self.Key))
            {
                nearer++;
            }
        }
        return nearer;
    }

    private int CountFartherThan(float distance, int skipIndex)
    {
        var farther = 0;
        for (var i = 0; i < _entries.Count; i++)
        {
            // Strictly farther: an entry at the same distance is never counted.
            if (i != skipIndex && _entries[i].Distance > distance)
            {
                farther++;
            }
        }
        return farther;
    }

    private int FarthestIndex()
    {
        // This stays -1 only on an empty list. TryBegin calls this only when farther entries
        // exist.
        var farthest = -1;
        for (var i = 0; i < _entries.Count; i++)
        {
            if (farthest < 0)
            {
                farthest = i;
                continue;
            }
            var candidate = _entries[i];
            var current = _entries[farthest];
            if (candidate.Distance > current.Distance || (candidate.Distance == current.Distance && candidate.Key > current.Key))
            {
                farthest = i;
            }
        }
        return farthest;
    }

    private void RemoveAt(int index, string reason, List<BloodFXCreatureStreamEnded>? ended)
    {
        ended?.Add(new BloodFXCreatureStreamEnded(_entries[index].Key, reason));
        _entries.RemoveAt(index);
    }

    /// <summary>
    /// NaN, negative and infinite distances all count as 0.
    /// </summary>
    private static float SanitizeDistance(float distance)
    {
        // Sanitized distances sort as nearest, so such entries are evicted after any entry with a
        // positive distance.
        return !(distance > 0f) || float.IsInfinity(distance) ? 0f : distance;
    }
}
