namespace TelviVia.Experience.BloodFX;

using System;
using System.Collections.Generic;

/// <summary>One blood pool, positioned in the frame of the parent it rides.</summary>
internal readonly struct BloodFXPool
{
    internal readonly uint Id;
    internal readonly BloodFXPoolParent Parent;
    internal readonly float X;
    internal readonly float Y;
    internal readonly float Z;
    internal readonly float Radius;

    /// <summary>When the pool was laid; this is what ages out.</summary>
    internal readonly double CreatedAt;

    internal BloodFXPool(
        uint id,
        BloodFXPoolParent parent,
        float x,
        float y,
        float z,
        float radius,
        double createdAt)
    {
        Id = id;
        Parent = parent;
        X = x;
        Y = y;
        Z = z;
        Radius = radius;
        CreatedAt = createdAt;
    }
}

/// <summary>Geometry rules, kept apart from Unity so the eviction and survival logic is testable.</summary>
internal static class BloodFXPoolRegistry
{
    /// <summary>Most pools tracked at once; the oldest is evicted first.</summary>
    internal const int Capacity = 16;

    /// <summary>How long a pool stays wet after it is laid.</summary>
    internal const double WetSeconds = 120.0;

    /// <summary>Pool radius per unit of decal width.</summary>
    internal const float RadiusPerWidth = 0.4f;

    /// <summary>Vertical tolerance when testing whether a point stands in a pool.</summary>
    internal const float VerticalReach = 0.5f;

    /// <summary>
    /// Example: width 2.5 gives radius 1.0; WidthFromRadius inverts it.
    /// </summary>
    internal static float RadiusFromWidth(float width) => width * RadiusPerWidth;

    internal static float WidthFromRadius(float radius) => radius / RadiusPerWidth;

    /// <summary>
    /// A pool counts as wet only for the first 120 seconds; at exactly 120 seconds it is dry.
    /// </summary>
    internal static bool IsWet(in BloodFXPool pool, double now)
        => now - pool.CreatedAt < WetSeconds;

    /// <summary>
    /// Only the horizontal distance is tested in a circle; height only needs to be within 0.5
    /// units.
    /// </summary>
    internal static bool Contains(in BloodFXPool pool, float x, float y, float z)
    {
        float dx = x - pool.X;
        float dz = z - pool.Z;
        return Math.Abs(y - pool.Y) <= VerticalReach
            && dx * dx + dz * dz <= pool.Radius * pool.Radius;
    }
}

/// <summary>
/// FIFO of pools and their visuals. Entries stay oldest-first, so a full
/// registry evicts the visual at index 0.
/// </summary>
internal sealed class BloodFXPoolRegistry<T> where T : class
{
    /// <summary>
    /// Both arrays are kept index-parallel; every shift must move them together.
    /// </summary>
    private readonly T[] _visuals =
        new T[BloodFXPoolRegistry.Capacity];

    private readonly BloodFXPool[] _pools =
        new BloodFXPool[BloodFXPoolRegistry.Capacity];

    private int _count;
    private uint _nextId = 1;

    internal int Count => _count;

    internal BloodFXPool PoolAt(int index) => _pools[index];

    internal T VisualAt(int index) => _visuals[index];

    /// <summary>Tracks a freshly drawn pool; the visual dropped by eviction, if any, is added to <paramref name="evicted"/>.</summary>
    internal uint Add(
        T visual,
        BloodFXPoolParent parent,
        float x,
        float y,
        float z,
        float radius,
        double createdAt,
        List<T> evicted)
    {
        // When full, the oldest entry at index 0 is dropped before the append, so the count never
        // exceeds Capacity.
        if (_count == BloodFXPoolRegistry.Capacity)
        {
            evicted.Add(_visuals[0]);
            RemoveAt(0);
        }

        // Ids rise from 1 and are never reused within one registry, even across evictions.
        uint id = _nextId++;
        _visuals[_count] = visual;
        _pools[_count] = new BloodFXPool(id, parent, x, y, z, radius, createdAt);
        _count++;
        return id;
    }

    internal int RemoveWhere(Predicate<T> match, List<T> removed)
    {
        int count = 0;
        // Iterates backward so that RemoveAt's shift does not skip the next candidate.
        for (int i = _count - 1; i >= 0; i--)
        {
            if (match(_visuals[i]))
            {
                removed.Add(_visuals[i]);
                RemoveAt(i);
                count++;
            }
        }
        return count;
    }

    /// <summary>Every remembered pool goes, the visuals handed out so the caller destroys them exactly once.</summary>
    internal void Drain(List<T> all)
    {
        for (int i = 0; i < _count; i++)
        {
            all.Add(_visuals[i]);
        }
        Array.Clear(_visuals, 0, _count);
        Array.Clear(_pools, 0, _count);
        _count = 0;
    }

    /// <summary>True when at least one wet pool is still tracked.</summary>
    internal bool AnyWet(double now)
    {
        for (int i = 0; i < _count; i++)
        {
            if (BloodFXPoolRegistry.IsWet(in _pools[i], now))
            {
                return true;
            }
        }

        return false;
    }

    internal bool IsInsideWetPool(
        BloodFXPoolParent parent,
        float x,
        float y,
        float z,
        double now)
    {
        for (int i = 0; i < _count; i++)
        {
            BloodFXPool pool = _pools[i];
            // A pool matches only a point in the same parent frame, because coordinates are local
            // to that parent.
            if (pool.Parent == parent
                && BloodFXPoolRegistry.IsWet(in pool, now)
                && BloodFXPoolRegistry.Contains(in pool, x, y, z))
            {
                return true;
            }
        }

        return false;
    }

    internal void CollectRecords(double now, List<BloodFXPoolRecord> into)
    {
        for (int i = 0; i < _count; i++)
        {
            BloodFXPool pool = _pools[i];
            // A negative age from clock skew is clamped to 0, and the age is capped at one day so
            // the float conversion stays bounded.
            double age = Math.Max(0.0, now - pool.CreatedAt);
            into.Add(new BloodFXPoolRecord(
                pool.Parent, pool.X, pool.Y, pool.Z, pool.Radius,
                (float)Math.Min(age, 24.0 * 3600.0)));
        }
    }

    private void RemoveAt(int index)
    {
        int tail = _count - index - 1;
        if (tail > 0)
        {
            Array.Copy(_visuals, index + 1, _visuals, index, tail);
            Array.Copy(_pools, index + 1, _pools, index, tail);
        }
        _count--;
        // The vacated tail slot is cleared so the array holds no reference to a removed visual.
        _visuals[_count] = null;
        _pools[_count] = default;
    }
}

/// <summary>
/// Conversions between world space and a parent's frame; a null parent means
/// world space.
/// </summary>
internal static class BloodFXRigidFrame
{
    /// <summary>Expresses a world position in the parent's own frame.</summary>
    internal static UnityEngine.Vector3 ToLocal(
        UnityEngine.Transform parent,
        UnityEngine.Vector3 world)
        => parent == null ? world
            : UnityEngine.Quaternion.Inverse(parent.rotation) * (world - parent.position);

    /// <summary>
    /// A null parent means world space; the conversion is rotation and translation only, and scale
    /// is ignored.
    /// </summary>
    internal static UnityEngine.Vector3 ToWorld(
        UnityEngine.Transform parent,
        UnityEngine.Vector3 local)
        => parent == null ? local : parent.position + parent.rotation * local;

    internal static UnityEngine.Quaternion ToLocal(
        UnityEngine.Transform parent,
        UnityEngine.Quaternion world)
        => parent == null ? world : UnityEngine.Quaternion.Inverse(parent.rotation) * world;

    internal static UnityEngine.Quaternion ToWorld(
        UnityEngine.Transform parent,
        UnityEngine.Quaternion local)
        => parent == null ? local : parent.rotation * local;
}
