using System.Collections.Generic;

namespace TelviVia.Experience.BloodFX;

/// <summary>
/// The client's ordered buffer of held player wounds and their mirrors.
/// </summary>
/// <remarks>
/// <para>
/// Pure. No host, no <c>GameObject</c>, so the bound and the removal paths
/// run without a scene. One wound and its optional mirror are one entry,
/// so both are released together.
/// </para>
/// <para>
/// Capacity is enforced on every add.
/// </para>
/// </remarks>
/// <typeparam name="T">
/// The wound handle.
/// </typeparam>
internal sealed class BloodFXWoundQueue<T> where T : class
{
    private readonly List<Entry> _entries;

    internal BloodFXWoundQueue(int capacity)
    {
        // Only the initial list capacity; the bound is the cap passed to Add or Trim, not this
        // value.
        _entries = new List<Entry>(System.Math.Max(1, capacity));
    }

    internal int Count
    {
        get { return _entries.Count; }
    }

    /// <summary>The wound half of the entry at index.</summary>
    internal T WoundAt(int index)
    {
        return _entries[index].Wound;
    }

    /// <summary>The mirror half, or null for an entry with none.</summary>
    internal T MirrorAt(int index)
    {
        return _entries[index].Mirror;
    }

    /// <summary>
    /// Queue a wound and its mirror, then apply the cap.
    /// </summary>
    /// <param name="wound">The wound handle. Not null.</param>
    /// <param name="mirror">The mirror, or null.</param>
    /// <param name="cap">The cap to enforce, in entries.</param>
    /// <param name="evicted">
    /// Receives both halves of every entry cast out to apply the cap, so the
    /// caller releases them.
    /// </param>
    internal void Add(
        T wound,
        T mirror,
        int cap,
        List<T> evicted)
    {
        // A null wound is refused so the list never holds one. A null mirror is the "no mirror"
        // marker that Emit skips.
        if (wound == null)
            throw new System.ArgumentNullException("wound");

        _entries.Add(new Entry(wound, mirror));
        Trim(cap, evicted);
    }

    /// <summary>Enforce the cap, oldest first out.</summary>
    internal void Trim(int cap, List<T> evicted)
    {
        // A negative cap counts as zero, which empties the queue.
        if (cap < 0)
            cap = 0;

        var excess = _entries.Count - cap;
        if (excess <= 0)
            return;

        // Emitted before RemoveRange while indices 0..excess-1 are still the oldest. Example: 5
        // entries with cap 3 evicts entries 0 and 1.
        for (var i = 0; i < excess; i++)
            Emit(_entries[i], evicted);

        _entries.RemoveRange(0, excess);
    }

    /// <summary>
    /// Remove entries one predicate matches, in one pass.
    /// </summary>
    /// <param name="match">
    /// Called on the wound half of each entry. True releases the whole entry,
    /// mirror included.
    /// </param>
    /// <param name="removed">Receives both halves of each removed entry.</param>
    /// <returns>How many entries were removed.</returns>
    internal int RemoveWhere(
        System.Predicate<T> match,
        List<T> removed)
    {
        // In-place compaction keeps survivors in their order. match runs once per entry, on the
        // wound only, and must not touch this queue.
        var write = 0;
        var count = _entries.Count;

        for (var read = 0; read < count; read++)
        {
            var entry = _entries[read];
            if (match(entry.Wound))
            {
                Emit(entry, removed);
                continue;
            }

            if (write != read)
                _entries[write] = entry;

            write++;
        }

        var removedCount = count - write;
        if (removedCount > 0)
            _entries.RemoveRange(write, removedCount);

        return removedCount;
    }

    /// <summary>
    /// Remove one wound by reference, with its mirror. Linear, the bound
    /// caps it at the wound cap.
    /// </summary>
    /// <returns>True when found and removed.</returns>
    internal bool Remove(T wound, List<T> removed)
    {
        // Reference identity, not Equals. Only the first matching entry is removed.
        for (var i = 0; i < _entries.Count; i++)
        {
            if (ReferenceEquals(_entries[i].Wound, wound))
            {
                Emit(_entries[i], removed);
                _entries.RemoveAt(i);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Hand every queued mirror back to the caller and leave the entry
    /// without one. The wound halves stay queued.
    /// </summary>
    internal void TakeMirrors(List<T> mirrors)
    {
        for (var i = 0; i < _entries.Count; i++)
        {
            var entry = _entries[i];
            if (entry.Mirror == null)
                continue;

            mirrors.Add(entry.Mirror);
            // Entry is readonly, so the slot is rebuilt with the same wound and no mirror.
            _entries[i] = new Entry(entry.Wound, null);
        }
    }

    /// <summary>
    /// Copy the wound of every queued entry, in order, without removing
    /// anything.
    /// </summary>
    /// <remarks>
    /// Mirrors are skipped.
    /// </remarks>
    internal void CopyWounds(List<T> wounds)
    {
        // Appends to the caller's list without clearing it, as every output list here does.
        for (var i = 0; i < _entries.Count; i++)
            wounds.Add(_entries[i].Wound);
    }

    /// <summary>Empty the queue, handing back every held handle.</summary>
    internal void Drain(List<T> all)
    {
        for (var i = 0; i < _entries.Count; i++)
            Emit(_entries[i], all);

        _entries.Clear();
    }

    /// <summary>
    /// Adds the wound, then the mirror if there is one.
    /// </summary>
    private static void Emit(Entry entry, List<T> into)
    {
        into.Add(entry.Wound);
        if (entry.Mirror != null)
            into.Add(entry.Mirror);
    }

    /// <summary>
    /// One held presentation. The wound, and the mirror that
    /// shares its lifetime, or null.
    /// </summary>
    private readonly struct Entry
    {
        internal readonly T Wound;
        internal readonly T Mirror;

        internal Entry(T wound, T mirror)
        {
            Wound = wound;
            Mirror = mirror;
        }
    }
}
