using System.Collections.Generic;

namespace TelviVia.Experience.BloodFX;

/// <summary>
/// Duplicate control for the player wound stream. Pure, so the gate
/// runs without a host or a net object.
/// </summary>
/// <remarks>
/// <list type="number">
/// <item>TryAcceptWound is the per-player wound duplicate gate:
/// one wound per player per duplicate window.</item>
/// <item>TryAcceptCosmetic is the cosmetic sub-path: one
/// effect per player per interval, independent of the wound
/// duplicate gate above.</item>
/// </list>
/// <para>
/// The times are arguments, not read here, so the gate is
/// deterministic.
/// </para>
/// </remarks>
internal sealed class BloodFXWoundGate
{
    /// <summary>
    /// Seconds after a heal clear during which IsHealReassert holds.
    /// </summary>
    internal const double HealReassertSeconds = 0.5;

    private readonly double _duplicateSeconds;
    private readonly double _directionSeconds;

    /// <summary>PlayerKey to the wound time last accepted for it.</summary>
    private readonly Dictionary<int, double> _lastWound = new Dictionary<int, double>(8);

    /// <summary>
    /// PlayerKey to the time of its last admitted cosmetic wound.
    /// </summary>
    private readonly Dictionary<int, double> _lastCosmetic = new Dictionary<int, double>(8);

    /// <summary>
    /// The most recent wound hit direction per victim.
    /// </summary>
    private readonly Dictionary<int, StashedDirection> _directions = new Dictionary<int, StashedDirection>(8);

    /// <summary>
    /// PlayerKey to the time of its latest heal clear. Drives
    /// IsHealReassert.
    /// </summary>
    private readonly Dictionary<int, double> _lastHeal = new Dictionary<int, double>(8);

    /// <summary>
    /// Whether a player's body decals should project: always for anyone but the local living
    /// owner; for the owner only while the body model is shown, enabled and not shadows-only.
    /// </summary>
    internal static bool BodyProjectorsLive(bool localLivingOwner, bool modelVisible, bool modelInBodyShadows)
    {
        return !localLivingOwner || (modelVisible && !modelInBodyShadows);
    }

    internal BloodFXWoundGate(double duplicateSeconds, double directionSeconds)
    {
        // Negative windows become zero, and a zero window admits every call.
        _duplicateSeconds = System.Math.Max(0, duplicateSeconds);
        _directionSeconds = System.Math.Max(0, directionSeconds);
    }

    /// <summary>
    /// The cosmetic coalesce window.
    /// </summary>
    internal static double CosmeticInterval(double eventsPerSecond, double duplicateSeconds)
    {
        // A non-positive rate falls back to the duplicate window. Example: 4 per second with a 0.1
        // s window gives max(0.1, 0.25) = 0.25 s.
        if (eventsPerSecond <= 0)
            return duplicateSeconds;

        return System.Math.Max(duplicateSeconds, 1 / eventsPerSecond);
    }

    /// <summary>
    /// Admits a wound only when the player's previous one is at least the
    /// duplicate gap old, then records now as that player's last.
    /// </summary>
    internal bool TryAcceptWound(int playerKey, double now)
    {
        // A player's first wound is always admitted. The compare is strict, so a wound exactly one
        // window later passes. A rejected wound leaves the stored time alone, so the window counts
        // from the last accepted wound.
        if (_lastWound.TryGetValue(playerKey, out var previous) &&
            now - previous < _duplicateSeconds)
            return false;

        _lastWound[playerKey] = now;
        return true;
    }

    /// <summary>
    /// One cosmetic reaction per player per coalesce window.
    /// </summary>
    internal bool TryAcceptCosmetic(
        int playerKey,
        double now,
        double minimumInterval)
    {
        // minimumInterval is used as given and is not clamped. A zero interval admits every call
        // unless time goes backwards.
        if (_lastCosmetic.TryGetValue(playerKey, out var previous) &&
            now - previous < minimumInterval)
            return false;

        _lastCosmetic[playerKey] = now;
        return true;
    }

    /// <summary>
    /// Records a cosmetic time for a victim without a check, so a
    /// subsequent cosmetic inside the coalesce window is suppressed at
    /// the gate.
    /// </summary>
    internal void MarkCosmetic(int playerKey, double now)
    {
        // Overwrites unconditionally, even with an older time.
        _lastCosmetic[playerKey] = now;
    }

    /// <summary>
    /// Stashes a wound's hit direction for its victim. A near-zero vector
    /// is not stored.
    /// </summary>
    internal void StashDirection(int playerKey, float x, float y, float z, double now)
    {
        // Squared length: 0.0001 here is a length of 0.01. A rejected vector leaves any earlier
        // stash in place.
        var length = (x * x) + (y * y) + (z * z);
        if (length <= 0.0001f)
            return;

        _directions[playerKey] = new StashedDirection(x, y, z, now);
    }

    /// <summary>
    /// Removes a victim's stashed direction and returns it when it is fresh.
    /// </summary>
    internal bool TryTakeDirection(
        int playerKey,
        double now,
        out float x,
        out float y,
        out float z)
    {
        // The outs are zero on every false return.
        x = 0;
        y = 0;
        z = 0;
        if (!_directions.TryGetValue(playerKey, out var stashed))
            return false;

        // Removed before the age check, so a stale stash is discarded and each stash is taken at
        // most once. A direction exactly _directionSeconds old still counts as fresh.
        _directions.Remove(playerKey);
        if (now - stashed.Time > _directionSeconds)
            return false;

        x = stashed.X;
        y = stashed.Y;
        z = stashed.Z;
        return true;
    }

    /// <summary>
    /// Records when a player's blood was last cleared.
    /// </summary>
    internal void MarkHeal(int playerKey, double now)
    {
        _lastHeal[playerKey] = now;
    }

    /// <summary>
    /// True while a player's blood was cleared less than
    /// HealReassertSeconds ago.
    /// </summary>
    internal bool IsHealReassert(int playerKey, double now)
    {
        // Strict: exactly HealReassertSeconds after the heal, this is already false.
        return _lastHeal.TryGetValue(playerKey, out var when) &&
               now - when < HealReassertSeconds;
    }

    /// <summary>
    /// Drops all per-player history. The two window lengths from the constructor stay.
    /// </summary>
    internal void Clear()
    {
        _lastWound.Clear();
        _lastCosmetic.Clear();
        _directions.Clear();
        _lastHeal.Clear();
    }

    private readonly struct StashedDirection
    {
        internal readonly float X;
        internal readonly float Y;
        internal readonly float Z;
        internal readonly double Time;

        internal StashedDirection(
            float x,
            float y,
            float z,
            double time)
        {
            X = x;
            Y = y;
            Z = z;
            Time = time;
        }
    }
}
