using System.Collections.Generic;

namespace TelviVia.Experience.BloodFX;

// The host's saved outcome per victim, replayed to joiners who show up later. One victim keeps the
// record of its round's last death: a slot dies once per round and every round's reset clears the
// set, so the latest message is always the right one to replay. Not thread-safe; the host reads
// it on the main thread only.
internal sealed class BloodFXGibPartialRecords
{
    private readonly List<BloodFXGibPartialMessage> _records = new List<BloodFXGibPartialMessage>(8);

    internal int Count => _records.Count;

    internal void Put(in BloodFXGibPartialMessage message)
    {
        int index = IndexOfSlot(message.Slot);
        if (index >= 0)
        {
            // One record per slot; a newer death in the same slot replaces the saved one.
            _records[index] = message;
            return;
        }

        _records.Add(message);
    }

    internal bool TryGet(int slot, out BloodFXGibPartialMessage message)
    {
        int index = IndexOfSlot(slot);
        message = index >= 0 ? _records[index] : default;
        return index >= 0;
    }

    internal bool RemoveSlot(int slot)
    {
        int index = IndexOfSlot(slot);
        if (index < 0)
        {
            return false;
        }

        _records.RemoveAt(index);
        return true;
    }

    // Keeps only the limbs that actually tore; a record left with none is dropped.
    // Reports whether the replay changes and must be re-sent.
    internal bool ShrinkLimbs(int slot, uint deathId, BloodFXGibPartialLimb keep)
    {
        int index = IndexOfSlot(slot);
        // A record for a later death in the same slot is left alone.
        if (index < 0 || _records[index].DeathId != deathId)
        {
            return false;
        }

        BloodFXGibPartialMessage record = _records[index];
        BloodFXGibPartialLimb shown = record.Limbs & keep;
        // When every shown limb tore nothing changes and nothing needs re-sending.
        if (shown == record.Limbs)
        {
            return false;
        }

        if ((byte)shown == 0)
        {
            // Nothing of the tear at all: the body stays whole for everyone, record included.
            _records.RemoveAt(index);
        }
        else
        {
            _records[index] = record.WithLimbs(shown);
        }

        return true;
    }

    // Copies the records whose kinds the peer can show, marked as replays, in save order.
    internal void CollectForJoin(byte peerKindMask, List<BloodFXGibPartialMessage> into)
    {
        if (into == null)
        {
            throw new System.ArgumentNullException(nameof(into));
        }

        for (int i = 0; i < _records.Count; i++)
        {
            BloodFXGibPartialMessage candidate = _records[i];
            if ((BloodFXGibKinds.Bit(candidate.Kind) & peerKindMask) != 0)
            {
                // Copies are marked as replays so receivers skip the live dog path.
                into.Add(candidate.WithReplay());
            }
        }
    }

    internal void Clear()
    {
        _records.Clear();
    }

    private int IndexOfSlot(int slot)
    {
        for (int i = 0; i < _records.Count; i++)
        {
            if (_records[i].Slot == slot)
            {
                return i;
            }
        }

        return -1;
    }
}
