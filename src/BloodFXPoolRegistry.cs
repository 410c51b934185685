/*
 * Tracks up to 16 blood pools, each pairing a caller-typed visual with its parent, position,
 * radius and creation time. The two parallel arrays are kept packed in insertion order. Adding to
 * a full registry evicts the oldest pool, and eviction, RemoveWhere and Drain all hand the visuals
 * back through a list, so the caller deals with them. A pool is wet for 120 seconds, and
 * IsInsideWetPool combines wetness, matching parent and a disc-plus-height test.
 */
using System;
using System.Collections.Generic;

namespace TelviVia.Experience.BloodFX;

internal readonly struct BloodFXPool
{
    internal readonly uint Id;
    internal readonly BloodFXPoolParent Parent;
    internal readonly float X;
    internal readonly float Y;
    internal readonly float Z;
    internal readonly float Radius;
    internal readonly double CreatedAt;

    internal BloodFXPool(uint id, BloodFXPoolParent parent, float x, float y, float z, float radius, double createdAt)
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

internal static class BloodFXPoolRegistry
{
    internal const int Capacity = 16;
    internal const double WetSeconds = 120.0;
    /// <summary>
    /// Radius is 0.4 × width; for example, width 2.5 gives radius 1.0, and WidthFromRadius divides
    /// by 0.4 to undo it.
    /// </summary>
    internal const float RadiusPerWidth = 0.4f;
    internal const float VerticalReach = 0.5f;

    internal static float RadiusFromWidth(float width)
    {
        return width * RadiusPerWidth;
    }

    internal static float WidthFromRadius(float radius)
    {
        return radius / RadiusPerWidth;
    }

    internal static bool IsWet(in BloodFXPool pool, double now)
    {
        // Strictly less than 120 s: a pool created at 10.0 is wet at 129.9 but not at 130.0.
        return now - pool.CreatedAt < WetSeconds;
    }

    /// <summary>
    /// A horizontal disc on x and z, compared squared to avoid a square root, plus a vertical band
    /// of ±0.5 around the pool's y.
    /// </summary>
    internal static bool Contains(in BloodFXPool pool, float x, float y, float z)
    {
        float dx = x - pool.X;
        float dz = z - pool.Z;
        return System.Math.Abs(y - pool.Y) <= VerticalReach
            && dx * dx + dz * dz <= pool.Radius * pool.Radius;
    }
}

internal sealed class BloodFXPoolRegistry<T> where T : class
{
    private readonly T[] _visuals = new T[BloodFXPoolRegistry.Capacity];
    private readonly BloodFXPool[] _pools = new BloodFXPool[BloodFXPoolRegistry.Capacity];
    private int _count;
    /// <summary>
    /// Ids start at 1 and keep rising across eviction and Drain, so an id is not reused until the
    /// counter wraps.
    /// </summary>
    private uint _nextId = 1;

    internal int Count => _count;

    internal BloodFXPool PoolAt(int index)
    {
        return _pools[index];
    }

    internal T VisualAt(int index)
    {
        return _visuals[index];
    }

    internal uint Add(T visual, BloodFXPoolParent parent, float x, float y, float z, float radius,
        double createdAt, List<T> evicted)
    {
        // Index 0 is always the oldest, because RemoveAt shifts later entries down and new ones go
        // at the end.
        if (_count == BloodFXPoolRegistry.Capacity)
        {
            evicted.Add(_visuals[0]);
            RemoveAt(0);
        }

        uint id = _nextId++;
        _visuals[_count] = visual;
        _pools[_count] = new BloodFXPool(id, parent, x, y, z, radius, createdAt);
        _count++;
        return id;
    }

    // The removed visuals are collected back to the caller instead of being silently dropped.
    internal int RemoveWhere(Predicate<T> match, List<T> removed)
    {
        int removedCount = 0;
        // Walks backward so the shift in RemoveAt does not skip the entry after one that was just
        // removed.
        for (int i = _count - 1; i >= 0; i--)
        {
            if (match(_visuals[i]))
            {
                removed.Add(_visuals[i]);
                RemoveAt(i);
                removedCount++;
            }
        }

        return removedCount;
    }

    internal void Drain(List<T> all)
    {
        for (int i = 0; i < _count; i++)
        {
            all.Add(_visuals[i]);
        }

        // Clearing the used slots drops the references the arrays still held.
        Array.Clear(_visuals, 0, _count);
        Array.Clear(_pools, 0, _count);
        _count = 0;
    }

    internal bool AnyWet(double now)
    {
        for (int i = 0; i < _count; i++)
        {
            if (BloodFXPoolRegistry.IsWet(_pools[i], now))
            {
                return true;
            }
        }

        return false;
    }

    internal bool IsInsideWetPool(BloodFXPoolParent parent, float x, float y, float z, double now)
    {
        for (int i = 0; i < _count; i++)
        {
            BloodFXPool pool = _pools[i];
            if (pool.Parent != parent || !BloodFXPoolRegistry.IsWet(pool, now))
            {
                continue;
            }

            if (BloodFXPoolRegistry.Contains(pool, x, y, z))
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
            // Age is clamped to the range 0 to 86400 seconds before it is narrowed to float; a
            // pool created after now reports 0.
            double age = System.Math.Max(0.0, now - pool.CreatedAt);
            into.Add(new BloodFXPoolRecord(pool.Parent, pool.X, pool.Y, pool.Z, pool.Radius, (float)System.Math.Min(age, 86400.0)));
        }
    }

    private void RemoveAt(int index)
    {
        // tail is the number of entries after index; for example, with count 5 and index 1, 3
        // entries shift down one slot.
        int tail = _count - index - 1;
        if (tail > 0)
        {
            Array.Copy(_visuals, index + 1, _visuals, index, tail);
            Array.Copy(_pools, index + 1, _pools, index, tail);
        }

        _count--;
        _visuals[_count] = null!;
        _pools[_count] = default;
    }
}
