using System;
using System.Collections.Generic;

namespace TelviVia.Experience.BloodFX;

/// <summary>
/// Host-side membership record for the Head pickups the gib admission created.
/// </summary>
/// <remarks>
/// Generic over the head component type so the retention logic is testable without a
/// <c>NetworkObject</c>; <c>THead</c> must be a reference type.
/// </remarks>
internal sealed class BloodFXHeadBodyLedger<THead> where THead : class
{
    /// <summary>Entries currently recorded.</summary>
    internal int Count { get { return _live.Count; } }

    /// <summary>
    /// Kept in insertion order: Add appends and removals never reorder, so the *At accessors index
    /// entries from oldest to newest.
    /// </summary>
    private readonly List<Entry> _live = new List<Entry>(8);
    /// <summary>
    /// Every death id ever admitted. Forget, CollectSlot and Apply leave it alone and only Clear
    /// empties it, so a repeated death id stays refused for the life of the record.
    /// </summary>
    private readonly HashSet<uint> _admitted = new HashSet<uint>();

    private readonly struct Entry
    {
        internal readonly int Slot;
        internal readonly uint DeathId;
        internal readonly THead Head;

        internal Entry(int slot, uint deathId, THead head)
        {
            Slot = slot;
            DeathId = deathId;
            Head = head;
        }
    }

    /// <summary>Head at an index, in insertion order.</summary>
    internal THead HeadAt(int index) { return _live[index].Head; }

    /// <summary>Dead slot an entry belongs to, in insertion order.</summary>
    internal int SlotAt(int index) { return _live[index].Slot; }

    /// <summary>Death a retained entry belongs to, in insertion order.</summary>
    internal uint DeathIdAt(int index) { return _live[index].DeathId; }

    /// <summary>
    /// Replace-retention: a body has at most one recorded head, so the newest death on a
    /// slot wins. A death id seen before is ignored, even after its head was removed.
    /// </summary>
    internal BloodFXHeadBodyAdmission Admit(int slot, uint deathId, out THead replaced)
    {
        replaced = null;
        if (slot < 0 || deathId == 0) { return BloodFXHeadBodyAdmission.Invalid; }
        // The id is recorded here even when the result is Spawn, so a second Admit for the same
        // death is refused before the slot is looked up.
        if (!_admitted.Add(deathId)) { return BloodFXHeadBodyAdmission.DuplicateDeath; }

        int existing = IndexOfSlot(slot);
        if (existing < 0) { return BloodFXHeadBodyAdmission.Spawn; }

        // The old entry is removed but the new head is not recorded; the caller records it with
        // Add once it exists.
        replaced = _live[existing].Head;
        _live.RemoveAt(existing);
        return BloodFXHeadBodyAdmission.Replace;
    }

    internal void Add(int slot, uint deathId, THead head)
    {
        // A null head, negative slot or zero death id is dropped without a result, matching the
        // Invalid rule in Admit.
        if (head == null || slot < 0 || deathId == 0) { return; }
        int existing = IndexOfSlot(slot);
        // Add also supersedes by itself, so one slot keeps one entry even if Admit was skipped.
        if (existing >= 0) { _live.RemoveAt(existing); } // supersede, never a duplicate
        _live.Add(new Entry(slot, deathId, head));
    }

    internal bool Forget(THead head)
    {
        for (int a = 0; a < _live.Count; a++)
        {
            if (ReferenceEquals(_live[a].Head, head))
            {
                _live.RemoveAt(a);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Moves a dead slot's head out into <paramref name="into"/>.
    /// </summary>
    internal void CollectSlot(int slot, List<THead> into)
    {
        int existing = IndexOfSlot(slot);
        if (existing < 0) { return; }
        into.Add(_live[existing].Head);
        _live.RemoveAt(existing);
    }

    /// <summary>
    /// Moves the heads whose slot is alive again into <paramref name="into"/>.
    /// </summary>
    internal void CollectRevived(Predicate<int> slotIsDead, List<THead> into)
    {
        // Walks backwards so RemoveAt never shifts an entry not yet visited.
        for (int a = _live.Count - 1; a >= 0; a--)
        {
            if (slotIsDead(_live[a].Slot)) { continue; }
            into.Add(_live[a].Head);
            _live.RemoveAt(a);
        }
    }

    /// <summary>
    /// Applies an end-of-round/end-of-session pass: every head still recorded is
    /// surrendered to the caller to destroy, and the record is emptied. Other lifecycle
    /// events leave the record as it is.
    /// </summary>
    internal void Apply(BloodFXHeadBodyEvent lifecycle, List<THead> into)
    {
        switch (lifecycle)
        {
            case BloodFXHeadBodyEvent.RoundEnded:
            case BloodFXHeadBodyEvent.SessionEnded:
                for (int a = 0; a < _live.Count; a++) { into.Add(_live[a].Head); }
                // Only the live entries go; admitted death ids survive, so a death replayed after
                // round end is still refused.
                _live.Clear();
                return;
        }
    }

    internal void Clear()
    {
        _live.Clear();
        _admitted.Clear();
    }

    private int IndexOfSlot(int slot)
    {
        for (int a = 0; a < _live.Count; a++)
        {
            if (_live[a].Slot == slot) { return a; }
        }
        return -1;
    }
}
