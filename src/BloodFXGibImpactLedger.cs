using System;
using System.Collections.Generic;

namespace TelviVia.Experience.BloodFX
{
    // One committed impact tear record per host slot: which limbs the host has already torn on impact, under
    // which death, and how many.
    //
    // Only the host commits tears here. The ledger is merged into the replays a joining peer receives, so
    // the peer rebuilds the torn limbs the host already showed. Empty is the common case: a host with the
    // rule off commits nothing.
    //
    // No UnityEngine here on purpose: the journal is plain data.
    internal sealed class BloodFXGibImpactLedger
    {
        private readonly struct Entry
        {
            internal readonly int Slot;
            internal readonly int BodyId;
            internal readonly uint DeathId;
            internal readonly BloodFXGibPartialLimb Torn;
            internal readonly byte Count;

            internal Entry(int slot, int bodyId, uint deathId, BloodFXGibPartialLimb torn, byte count)
            {
                Slot = slot;
                BodyId = bodyId;
                DeathId = deathId;
                Torn = torn;
                Count = count;
            }
        }

        /// <summary>
        /// Each slot holds at most one row; a new body in a slot overwrites the old row instead of
        /// adding a second.
        /// </summary>
        private readonly List<Entry> _entries = new List<Entry>(4);

        internal int Count => _entries.Count;

        // A DeathId of 0 is never committed, so 0 also means "not in the ledger".
        internal uint DeathIdOf(int slot, int bodyId)
        {
            // A row kept for another body of the same slot counts as absent, so the lookups below
            // fall back to 0 or None.
            int index = IndexOfSlot(slot);
            if (index < 0 || _entries[index].BodyId != bodyId)
            {
                return 0u;
            }
            return _entries[index].DeathId;
        }

        internal BloodFXGibPartialLimb TornLimbs(int slot, int bodyId)
        {
            int index = IndexOfSlot(slot);
            if (index < 0 || _entries[index].BodyId != bodyId)
            {
                return BloodFXGibPartialLimb.None;
            }
            return _entries[index].Torn;
        }

        internal int TearCount(int slot, int bodyId)
        {
            int index = IndexOfSlot(slot);
            if (index < 0 || _entries[index].BodyId != bodyId)
            {
                return 0;
            }
            return _entries[index].Count;
        }

        // The sequence counts committed tears: the N-th tear of a death carries N. A tear is refused when the
        // limb is not a single limb, is already torn, belongs to another death, or the cap is reached.
        internal bool TryTear(int slot, int bodyId, uint deathId, BloodFXGibPartialLimb limb, int maxLimbs, out byte sequence)
        {
            sequence = 0;
            if (!BloodFXGibPartialLimbs.IsSingle(limb) || deathId == 0u || maxLimbs <= 0)
            {
                return false;
            }

            int index = IndexOfSlot(slot);
            // A first tear, or a new body in the slot, starts a fresh row at count 1. This path
            // does not check the death id against an older row.
            if (index < 0 || _entries[index].BodyId != bodyId)
            {
                Entry fresh = new Entry(slot, bodyId, deathId, limb, 1);
                if (index < 0)
                {
                    _entries.Add(fresh);
                }
                else
                {
                    _entries[index] = fresh;
                }
                sequence = 1;
                return true;
            }

            Entry entry = _entries[index];
            // All three refusals leave the row as it was, so a refused contact never consumes a
            // sequence number.
            if (entry.DeathId != deathId || (entry.Torn & limb) != 0 || entry.Count >= maxLimbs)
            {
                return false;
            }

            // Count never exceeds maxLimbs (at most 5), so the byte cast cannot wrap. For example,
            // count 1 with cap 2 gives sequence 2.
            sequence = (byte)(entry.Count + 1);
            _entries[index] = new Entry(slot, bodyId, deathId, entry.Torn | limb, sequence);
            return true;
        }

        // True when a row is forgotten.
        internal bool RemoveSlot(int slot)
        {
            int index = IndexOfSlot(slot);
            if (index < 0)
            {
                return false;
            }
            _entries.RemoveAt(index);
            return true;
        }

        internal void Clear()
        {
            _entries.Clear();
        }

        internal int SlotAt(int index)
        {
            return _entries[index].Slot;
        }

        // Adds the impact tears to a joining peer's replays: a slot's existing row gets the torn limbs merged
        // in, a Split row gets a Tear row right after it, and a slot without a row gets its own Partial row
        // when the peer supports that kind. A peer that cannot read merged replays only gets shapes that are
        // valid on their own.
        internal void MergeForJoin(List<BloodFXGibPartialMessage> replays, byte peerKindMask, bool peerReadsMergedReplays)
        {
            if (replays == null)
            {
                throw new ArgumentNullException(nameof(replays));
            }

            for (int index = 0; index < _entries.Count; index++)
            {
                Entry entry = _entries[index];
                int row = -1;
                // Only the first replay row for the slot gets the merge; any later rows for the
                // same slot stay as they were.
                for (int seen = 0; seen < replays.Count; seen++)
                {
                    if (replays[seen].Slot == entry.Slot)
                    {
                        row = seen;
                        break;
                    }
                }

                if (row >= 0)
                {
                    BloodFXGibPartialMessage held = replays[row];
                    if (held.Kind == BloodFXGibKind.Split)
                    {
                        // A Split row keeps its shape; the torn limbs follow it as their own Tear row.
                        if (peerReadsMergedReplays)
                        {
                            // The Tear row is inserted right after the Split row, so the outer
                            // loop's later row searches still find the Split row first.
                            replays.Insert(row + 1, TornReplay(in entry, BloodFXGibKind.Tear));
                        }
                        continue;
                    }

                    BloodFXGibPartialLimb merged = held.Limbs | entry.Torn;
                    // An older peer gets the merge only when the merged shape is valid for the
                    // row's kind. Otherwise its row stays unchanged rather than being sent a shape
                    // it rejects.
                    if (peerReadsMergedReplays || BloodFXGibPartialMessage.IsValidShape(held.Kind, merged))
                    {
                        replays[row] = held.WithLimbs(merged).WithReplay();
                    }
                }
                else if ((BloodFXGibKinds.Bit(BloodFXGibKind.Partial) & peerKindMask) != 0)
                {
                    // No row to merge into: send the torn limbs as their own Partial replay.
                    if (peerReadsMergedReplays || BloodFXGibPartialMessage.IsValidShape(BloodFXGibKind.Partial, entry.Torn))
                    {
                        replays.Add(TornReplay(in entry, BloodFXGibKind.Partial));
                    }
                }
            }
        }

        // A replay row carrying only the entry's torn limbs under the given kind.
        private static BloodFXGibPartialMessage TornReplay(in Entry entry, BloodFXGibKind kind)
        {
            return new BloodFXGibPartialMessage(entry.DeathId, entry.Slot, kind, entry.Torn, true,
                0u, default, 0, 0f);
        }

        private int IndexOfSlot(int slot)
        {
            for (int index = 0; index < _entries.Count; index++)
            {
                if (_entries[index].Slot == slot)
                {
                    return index;
                }
            }
            return -1;
        }
    }
}
