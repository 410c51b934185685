using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace TelviVia.Experience.BloodFX
{
    /// <summary>
    /// The shared trail's budget and lifetime rule, with no Unity types. Age is time since
    /// the print landed.
    /// </summary>
    internal static class BloodFXFootprintLedger
    {
        // Four clients at cap 64 fill 256 decals exactly.
        internal const int MaxBudget = 256;

        // Solid for the first 60% of its life, then a linear fade to nothing.
        internal const double FullFraction = 0.6;

        internal static bool IsExpired(double ageSeconds, double lifetimeSeconds)
        {
            // A zero, negative or NaN lifetime counts as expired at any age.
            return !(lifetimeSeconds > 0d) || ageSeconds >= lifetimeSeconds;
        }

        /// <summary>Fade factor for a print of per-step <paramref name="intensity"/> at this age.</summary>
        internal static float FadeFactor(double ageSeconds, double lifetimeSeconds, float intensity)
        {
            if (IsExpired(ageSeconds, lifetimeSeconds))
            {
                return 0f;
            }
            double holdUntil = lifetimeSeconds * FullFraction;
            if (ageSeconds <= holdUntil)
            {
                return intensity;
            }
            // With a 45 s lifetime the print holds until 27 s, then fades; at 36 s remaining is
            // 0.5.
            double remaining = 1d - (ageSeconds - holdUntil) / (lifetimeSeconds - holdUntil);
            return (float)(intensity * Math.Max(0d, Math.Min(1d, remaining)));
        }
    }

    /// <summary>
    /// The decal ledger: every live print, the budget sweeps, the lifetime expiry, and the
    /// family-teardown removal. Generic over the print handle.
    /// </summary>
    internal sealed class BloodFXFootprintLedger<T> where T : class
    {
        internal int Count
        {
            get { return _entries.Count; }
        }

        internal T ItemAt(int index)
        {
            return _entries[index].Item;
        }

        internal double CreatedAt(int index)
        {
            return _entries[index].CreatedAt;
        }

        /// <summary>Recycle down to <paramref name="budget"/> - 1 so the caller's next print fits it.</summary>
        internal void MakeRoom(int budget, List<T> recycled)
        {
            // A budget of 0 or 1 trims to zero entries.
            Trim(Math.Max(0, budget - 1), recycled);
        }

        internal void Trim(int budget, List<T> recycled)
        {
            int keep = Math.Max(0, budget);
            while (_entries.Count > keep)
            {
                // A linear scan for the oldest entry each time; Add order need not match
                // CreatedAt, because Place back-dates aged prints.
                int oldest = 0;
                for (int i = 1; i < _entries.Count; i++)
                {
                    if (_entries[i].CreatedAt < _entries[oldest].CreatedAt)
                    {
                        oldest = i;
                    }
                }
                recycled.Add(_entries[oldest].Item);
                _entries.RemoveAt(oldest);
            }
        }

        internal void Add(T item, double createdAt, float intensity, float appliedFade)
        {
            _entries.Add(new Entry(item, createdAt, intensity, appliedFade));
        }

        /// <summary>Remove every print past the lifetime, recycling each one.</summary>
        internal void Expire(double now, double lifetimeSeconds, List<T> expired)
        {
            // Iterates backward so that RemoveAt does not skip the next entry.
            for (int i = _entries.Count - 1; i >= 0; i--)
            {
                if (BloodFXFootprintLedger.IsExpired(now - _entries[i].CreatedAt, lifetimeSeconds))
                {
                    expired.Add(_entries[i].Item);
                    _entries.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Recompute the entry's fade at <paramref name="now"/>; true exactly when the value
        /// to apply moved.
        /// </summary>
        internal bool TryRefreshFade(int index, double now, double lifetimeSeconds, out float factor)
        {
            Entry entry = _entries[index];
            factor = BloodFXFootprintLedger.FadeFactor(now - entry.CreatedAt, lifetimeSeconds, entry.Intensity);
            // Exact comparison is intended: it skips the projector write only when the value is
            // bit-identical.
            if (factor == entry.AppliedFade)
            {
                return false;
            }
            _entries[index] = new Entry(entry.Item, entry.CreatedAt, entry.Intensity, factor);
            return true;
        }

        /// <summary>Family teardown: remove and recycle every match. Returns how many left.</summary>
        internal int RemoveWhere(Predicate<T> match, List<T> removed)
        {
            int gone = 0;
            for (int i = _entries.Count - 1; i >= 0; i--)
            {
                if (match(_entries[i].Item))
                {
                    removed.Add(_entries[i].Item);
                    _entries.RemoveAt(i);
                    gone++;
                }
            }
            return gone;
        }

        /// <summary>Final teardown: every live print, in no particular order.</summary>
        internal void Drain(List<T> all)
        {
            for (int i = 0; i < _entries.Count; i++)
            {
                all.Add(_entries[i].Item);
            }
            _entries.Clear();
        }

        private readonly List<Entry> _entries = new List<Entry>(64);

        private readonly struct Entry
        {
            internal readonly T Item;
            internal readonly double CreatedAt;
            internal readonly float Intensity;
            internal readonly float AppliedFade;

            internal Entry(T item, double createdAt, float intensity, float appliedFade)
            {
                Item = item;
                CreatedAt = createdAt;
                Intensity = intensity;
                AppliedFade = appliedFade;
            }
        }
    }
}
