using System;
using System.Collections.Generic;

namespace TelviVia.Experience.BloodFX;

/// <summary>
/// Host-side memory of the partial gib cuts, at most one per slot (the latest one put for it): replayed to a
/// client that joins while the corpse still exists. Engine-free.
/// </summary>
internal sealed class BloodFXGibPartialRecords
{
    private readonly List<BloodFXGibPartialMessage> _records = new(8);

    internal int Count => _records.Count;

    /// <summary>
    /// One record per slot: a new outcome for the slot replaces the old one.
    /// </summary>
    internal void Put(in BloodFXGibPartialMessage message)
    {
        var index = IndexOfSlot(message.Slot);
        if (index >= 0) _records[index] = message;
        else _records.Add(message);
    }

    internal bool TryGet(int slot, out BloodFXGibPartialMessage message)
    {
        var index = IndexOfSlot(slot);
        message = index < 0 ? default : _records[index];
        return index >= 0;
    }

    internal bool RemoveSlot(int slot)
    {
        var index = IndexOfSlot(slot);
        if (index < 0) return false;
        _records.RemoveAt(index);
        return true;
    }

    /// <summary>
    /// Narrows the slot's record to the limbs in <paramref name="keep"/>; a record left with no limb is dropped.
    /// Guarded by the record's death: a superseding message wins. Returns whether the record changed.
    /// </summary>
    internal bool ShrinkLimbs(int slot, uint deathId, BloodFXGibPartialLimb keep)
    {
        var index = IndexOfSlot(slot);
        // A record of another death is left alone, so a late cut never narrows a newer outcome.
        if (index < 0 || _records[index].DeathId != deathId) return false;
        var message = _records[index];
        var remaining = message.Limbs & keep;
        // keep covering every limb leaves the record as it is and reports no change.
        if (remaining == message.Limbs) return false;
        if (remaining == BloodFXGibPartialLimb.None) _records.RemoveAt(index);
        else _records[index] = message.WithLimbs(remaining);
        return true;
    }

    /// <summary>The stored copies a join picture needs, capability-filtered, in replay (Replay = true) form.</summary>
    internal void CollectForJoin(byte peerKindMask, List<BloodFXGibPartialMessage> into)
    {
        // Appends without clearing into; the caller owns emptying it.
        if (into == null) throw new ArgumentNullException(nameof(into));
        for (var i = 0; i < _records.Count; i++)
        {
            var message = _records[i];
            // Only kinds the joining peer can show are added.
            if ((BloodFXGibKinds.Bit(message.Kind) & peerKindMask) != 0) into.Add(message.WithReplay());
        }
    }

    internal void Clear() => _records.Clear();

    private int IndexOfSlot(int slot)
    {
        for (var i = 0; i < _records.Count; i++)
            if (_records[i].Slot == slot) return i;
        return -1;
    }
}
