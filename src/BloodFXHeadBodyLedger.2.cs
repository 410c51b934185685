/*
 * Keeps at most one live head per slot, in insertion order, plus every death id admitted since the
 * last Clear. Admit is the gate: it rejects invalid input and repeated ids, and for a slot that
 * already holds a head it removes that entry and hands the head back to the caller. Add then
 * records the new head. The collect methods remove entries and append their heads to a caller's
 * list, while Forget and Clear remove entries without returning heads. Every lookup is a linear
 * scan.
 */
using System.Collections.Generic;

namespace TelviVia.Experience.BloodFX;

/// <summary>
/// Host memory for grabbable heads: which head belongs to each slot, and
/// which gib deaths already had theirs, so duplicate messages cannot spawn
/// heads twice.
/// </summary>
internal sealed class BloodFXHeadBodyLedger<THead> where THead : class
{
    private readonly List<Entry> _live = new List<Entry>(8);
    /// <summary>
    /// Grows with each admitted id and is emptied only by Clear. Forget and the collect methods
    /// keep ids, so a death id is admitted at most once per session.
    /// </summary>
    private readonly HashSet<uint> _admitted = new HashSet<uint>();

    internal int Count => _live.Count;

    internal THead HeadAt(int index) => _live[index].Head;

    internal int SlotAt(int index) => _live[index].Slot;

    internal uint DeathIdAt(int index) => _live[index].DeathId;

    /// <summary>
    /// Example: slot 2 holds the head of death 7. Admit(2, 9) records 9, removes the slot-2 entry
    /// and returns Replace with the old head; calling Admit(2, 9) again returns DuplicateDeath. A
    /// negative slot or a zero id is Invalid and is not recorded.
    /// </summary>
    internal BloodFXHeadBodyAdmission Admit(int slot, uint deathId, out THead replaced)
    {
        replaced = null;
        if (slot < 0 || deathId == 0)
        {
            return BloodFXHeadBodyAdmission.Invalid;
        }

        if (!_admitted.Add(deathId))
        {
            return BloodFXHeadBodyAdmission.DuplicateDeath;
        }

        int index = IndexOfSlot(slot);
        if (index < 0)
        {
            return BloodFXHeadBodyAdmission.Spawn;
        }

        replaced = _live[index].Head;
        _live.RemoveAt(index);
        return BloodFXHeadBodyAdmission.Replace;
    }

    internal void Add(int slot, uint deathId, THead head)
    {
        if (head == null || slot < 0 || deathId == 0)
        {
            return;
        }

        // Replaces any entry for the slot, so the one-per-slot rule holds even without a preceding
        // Admit.
        int index = IndexOfSlot(slot);
        if (index >= 0)
        {
            _live.RemoveAt(index);
        }

        _live.Add(new Entry(slot, deathId, head));
    }

    /// <summary>Removes that exact head; false when the ledger no longer
    /// holds it.</summary>
    internal bool Forget(THead head)
    {
        for (int i = 0; i < _live.Count; i++)
        {
            // Matched by reference, so only this exact instance is removed.
            if (ReferenceEquals(_live[i].Head, head))
            {
                _live.RemoveAt(i);
                return true;
            }
        }

        return false;
    }

    internal void CollectSlot(int slot, List<THead> into)
    {
        int index = IndexOfSlot(slot);
        if (index < 0)
        {
            return;
        }

        into.Add(_live[index].Head);
        _live.RemoveAt(index);
    }

    internal void CollectRevived(System.Predicate<int> slotIsDead, List<THead> into)
    {
        // Iterates backwards so that RemoveAt does not skip the entry after a removed one.
        for (int i = _live.Count - 1; i >= 0; i--)
        {
            if (!slotIsDead(_live[i].Slot))
            {
                into.Add(_live[i].Head);
                _live.RemoveAt(i);
            }
        }
    }

    internal void Apply(BloodFXHeadBodyEvent lifecycle, List<THead> into)
    {
        // Any other event leaves the ledger unchanged and collects nothing.
        switch (lifecycle)
        {
            case BloodFXHeadBodyEvent.RoundCleared:
            case BloodFXHeadBodyEvent.AllRevived:
                for (int i = 0; i < _live.Count; i++)
                {
                    into.Add(_live[i].Head);
                }

                _live.Clear();
                break;
        }
    }

    internal void Clear()
    {
        _live.Clear();
        _admitted.Clear();
    }

    private int IndexOfSlot(int slot)
    {
        for (int i = 0; i < _live.Count; i++)
        {
            if (_live[i].Slot == slot)
            {
                return i;
            }
        }

        return -1;
    }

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
}
