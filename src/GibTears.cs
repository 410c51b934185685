using System;
using System.Collections.Generic;

namespace TelviVia.Experience.BloodFX
{
    // A tear's wire plan: single limbs only. This is the whole wire - DeathId, slot, one limb bit,
    // placement sequence, seed, contact point, velocity, SuitID and lifetime. No armature transform is
    // shared.
    internal readonly struct BloodFXGibTear
    {
        /// <summary>
        /// 4 bytes for DeathId, 2 for the slot, 1 for the limb, 1 for the sequence, 4 for the seed,
        /// 12 for each of the two vectors, 4 for SuitID and 4 for the lifetime make 44. The field
        /// sizes written below add up to 44, so the extra byte is outside this struct's own fields.
        /// </summary>
        internal const int PayloadBytes = 45;

        internal readonly uint DeathId;
        internal readonly int Slot;
        internal readonly BloodFXGibPartialLimb Limb;
        internal readonly byte Sequence;
        internal readonly uint Seed;
        internal readonly BloodFXGibVec3 ContactPoint;
        internal readonly BloodFXGibVec3 Velocity;
        internal readonly int SuitId;
        internal readonly float LifetimeSeconds;

        internal BloodFXGibTear(uint deathId, int slot, BloodFXGibPartialLimb limb, byte sequence,
            uint seed, BloodFXGibVec3 contactPoint, BloodFXGibVec3 velocity, int suitId, float lifetimeSeconds)
        {
            DeathId = deathId;
            Slot = slot;
            Limb = limb;
            Sequence = sequence;
            Seed = seed;
            ContactPoint = contactPoint;
            Velocity = velocity;
            SuitId = suitId;
            LifetimeSeconds = lifetimeSeconds;
        }

        internal void Write(BloodFXWireWriter writer)
        {
            writer.Begin(BloodFXWire.GibTear.Schema);
            writer.WriteUInt32(DeathId);
            // The slot is narrowed to 16 bits on the wire; TryRead widens it back without a range
            // check.
            writer.WriteUInt16((ushort)Slot);
            writer.WriteByte((byte)Limb);
            writer.WriteByte(Sequence);
            writer.WriteUInt32(Seed);
            ContactPoint.Write(writer);
            Velocity.Write(writer);
            writer.WriteInt32(SuitId);
            writer.WriteSingle(LifetimeSeconds);
        }

        internal static bool TryRead(ref BloodFXWireReader reader, out BloodFXGibTear tear)
        {
            tear = default;
            if (!reader.TryReadUInt32(out uint deathId) ||
                !reader.TryReadUInt16(out ushort slot) ||
                !reader.TryReadByte(out byte limb) ||
                !reader.TryReadByte(out byte sequence) ||
                !reader.TryReadUInt32(out uint seed) ||
                !BloodFXGibVec3.TryRead(ref reader, out BloodFXGibVec3 contact) ||
                !BloodFXGibVec3.TryRead(ref reader, out BloodFXGibVec3 velocity) ||
                !reader.TryReadInt32(out int suitId) ||
                !reader.TryReadSingle(out float lifetime) ||
                !reader.IsAtEnd)
            {
                return false;
            }

            // One single limb bit, placement sequence 1..5, a real death id and a finite, non-negative
            // lifetime.
            if (deathId == 0 ||
                !BloodFXGibPartialLimbs.IsSingle((BloodFXGibPartialLimb)limb) ||
                sequence == 0 || sequence > 5 ||
                !BloodFXGibVec3.IsFiniteValue(lifetime) || lifetime < 0)
            {
                return false;
            }

            tear = new BloodFXGibTear(deathId, slot, (BloodFXGibPartialLimb)limb, sequence, seed,
                contact, velocity, suitId, lifetime);
            return true;
        }

        internal BloodFXGibPartialMessage AsPartialPlan()
        {
            return new BloodFXGibPartialMessage(DeathId, Slot, BloodFXGibKind.Tear, Limb, false,
                Seed, Velocity, SuitId, LifetimeSeconds);
        }
    }

    // The receiver's view of one slot: whether it is dead, the id of its body link (0 when none) and
    // whether that body is ready to take a tear. Dead may precede the body link by a frame; that is
    // the Wait case.
    internal readonly struct BloodFXGibTearSlotView
    {
        internal readonly bool Dead;
        internal readonly int BodyId;
        internal readonly bool Ready;

        internal BloodFXGibTearSlotView(bool dead, int bodyId, bool ready)
        {
            Dead = dead;
            BodyId = bodyId;
            Ready = ready;
        }
    }

    // The matured tear gate. Order within the queue is lowest DeathId, then lowest Sequence. Wait is
    // bounded: a pending tear expires after MaxWaitSeconds. A newer DeathId on the same slot retires
    // every older pending tear there, and a tear older than the newest death already shown on its slot
    // is refused at enqueue, so a retired death never gets a later tear.
    internal sealed class BloodFXGibTearQueue
    {
        internal const double MaxWaitSeconds = 5.0;
        private const int SeenCapacity = 64;
        private const int SlotCapacity = 16;

        private readonly List<Pending> _pending = new List<Pending>(4);
        private readonly ulong[] _seen = new ulong[SeenCapacity];
        private readonly SlotDeath[] _slots = new SlotDeath[SlotCapacity];
        private int _seenCount;
        private int _seenNext;
        private int _slotCount;
        private int _slotNext;

        internal int Count { get { return _pending.Count; } }

        // Returns true when the tear was queued. A tear is refused when its limb was already shown for
        // this DeathId (a replay), when its slot already showed a newer DeathId or has a pending newer
        // one, or when the same death and limb is already pending. Older pending tears on the same slot
        // are dropped, unshown, when a newer DeathId is queued.
        internal bool Enqueue(in BloodFXGibTear tear, double now, in BloodFXGibTearSlotView view)
        {
            // WasSeen catches a replay of the same death and limb; the high-water DeathId per slot
            // catches an older death arriving late.
            if (WasSeen(Key(tear.DeathId, tear.Limb)) || tear.DeathId < NewestShown(tear.Slot))
            {
                return false;
            }

            for (int i = _pending.Count - 1; i >= 0; i--)
            {
                BloodFXGibTear existing = _pending[i].Tear;
                if (existing.Slot != tear.Slot)
                {
                    continue;
                }

                // A newer death is already pending on this slot, so the older tear would be
                // retired as soon as it was queued.
                if (existing.DeathId > tear.DeathId)
                {
                    return false;
                }

                if (existing.DeathId == tear.DeathId && existing.Limb == tear.Limb)
                {
                    return false;
                }

                // Removing at index i is safe because the loop runs backwards.
                if (existing.DeathId < tear.DeathId)
                {
                    _pending.RemoveAt(i);
                }
            }

            int position = _pending.Count;
            // Insertion sort from the tail; arrivals are usually in order, so this usually stops
            // at once.
            while (position > 0 && Before(in tear, _pending[position - 1].Tear))
            {
                position--;
            }

            _pending.Insert(position, Pending.Arrived(in tear, now, in view));
            return true;
        }

        // Matures the queue: each pending tear becomes ready, void or expired, or keeps waiting; waiting
        // is bounded by MaxWaitSeconds. Every tear that leaves the queue here is marked shown so a stale
        // arrival is refused.
        internal void Drain(double now, System.Func<int, BloodFXGibTearSlotView> viewOf,
            List<BloodFXGibTear> ready, List<BloodFXGibTear> expired, List<BloodFXGibTear> voided)
        {
            ready.Clear();
            expired.Clear();
            voided.Clear();

            int kept = 0;
            for (int i = 0; i < _pending.Count; i++)
            {
                Pending entry = _pending[i];
                BloodFXGibTearSlotView view = viewOf(entry.Tear.Slot);
                Pending observed;
                // Observe can adopt a body and mark the slot as seen dead, so the updated entry is
                // what gets kept and what the wait is measured against.
                Fate fate = entry.Observe(in view, out observed);
                if (fate == Fate.Ready)
                {
                    ready.Add(entry.Tear);
                    MarkShown(in entry.Tear);
                    continue;
                }

                if (fate == Fate.Void)
                {
                    voided.Add(entry.Tear);
                    MarkShown(in entry.Tear);
                    continue;
                }

                // The wait counts from arrival, not from when the slot was first seen dead.
                if (now - observed.Since >= MaxWaitSeconds)
                {
                    expired.Add(observed.Tear);
                    MarkShown(in observed.Tear);
                    continue;
                }

                // Compacts in place; kept is never greater than i, so no entry is read after it
                // has been overwritten.
                _pending[kept++] = observed;
            }

            _pending.RemoveRange(kept, _pending.Count - kept);
        }

        // Drops every pending tear for one slot. Each is marked shown so a re-delivery cannot bring it
        // back. Returns the count dropped.
        internal int DropSlot(int slot)
        {
            int dropped = 0;
            for (int i = _pending.Count - 1; i >= 0; i--)
            {
                if (_pending[i].Tear.Slot != slot)
                {
                    continue;
                }

                Pending gone = _pending[i];
                MarkShown(in gone.Tear);
                _pending.RemoveAt(i);
                dropped++;
            }

            return dropped;
        }

        internal void Clear()
        {
            _pending.Clear();
            // Only the counts are reset; old ring contents beyond the count are never read.
            _seenCount = 0;
            _seenNext = 0;
            _slotCount = 0;
            _slotNext = 0;
        }

        private static bool Before(in BloodFXGibTear a, in BloodFXGibTear b)
        {
            return a.DeathId < b.DeathId ||
                (a.DeathId == b.DeathId && a.Sequence < b.Sequence);
        }

        // DeathId in the high bits, the limb byte in the low byte.
        private static ulong Key(uint deathId, BloodFXGibPartialLimb limb)
        {
            // Distinct for any DeathId, because the shift keeps all 32 bits and the limb takes
            // only the low byte.
            return ((ulong)deathId << 8) | (byte)limb;
        }

        private void MarkShown(in BloodFXGibTear tear)
        {
            _seen[_seenNext] = Key(tear.DeathId, tear.Limb);
            // Ring of 64: once it is full, the oldest key is overwritten and that death and limb
            // could be accepted again; the per-slot high-water still refuses older deaths.
            _seenNext = (_seenNext + 1) % SeenCapacity;
            if (_seenCount < SeenCapacity)
            {
                _seenCount++;
            }

            // Keep the newest shown DeathId per slot: this is the high-water a late older arrival
            // fails against.
            for (int i = 0; i < _slotCount; i++)
            {
                if (_slots[i].Slot == tear.Slot)
                {
                    if (tear.DeathId > _slots[i].DeathId)
                    {
                        _slots[i] = new SlotDeath(tear.Slot, tear.DeathId);
                    }

                    return;
                }
            }

            // With more than 16 distinct slots, the oldest slot entry is overwritten and its
            // high-water is lost.
            _slots[_slotNext] = new SlotDeath(tear.Slot, tear.DeathId);
            _slotNext = (_slotNext + 1) % SlotCapacity;
            if (_slotCount < SlotCapacity)
            {
                _slotCount++;
            }
        }

        private bool WasSeen(ulong key)
        {
            for (int i = 0; i < _seenCount; i++)
            {
                if (_seen[i] == key)
                {
                    return true;
                }
            }

            return false;
        }

        // The highest DeathId shown for this slot (0 when none). Anything older arriving now is stale.
        private uint NewestShown(int slot)
        {
            for (int i = 0; i < _slotCount; i++)
            {
                if (_slots[i].Slot == slot)
                {
                    return _slots[i].DeathId;
                }
            }

            return 0;
        }

        private readonly struct Pending
        {
            internal readonly BloodFXGibTear Tear;
            internal readonly double Since;
            // The body the tear maps onto. Fixed once non-zero so a relink lands as Void rather than
            // re-mapping onto whatever body answers next; while it is 0 the first new body seen on the
            // dead slot is adopted.
            internal readonly int BodyId;
            // The body link seen at arrival while the slot was still alive; that body is never adopted.
            // 0 when the slot was already dead at arrival.
            internal readonly int StaleBodyId;
            internal readonly bool SawDead;

            private Pending(in BloodFXGibTear tear, double since, int bodyId, int staleBodyId, bool sawDead)
            {
                Tear = tear;
                Since = since;
                BodyId = bodyId;
                StaleBodyId = staleBodyId;
                SawDead = sawDead;
            }

            internal static Pending Arrived(in BloodFXGibTear tear, double now, in BloodFXGibTearSlotView view)
            {
                // A tear that arrives on a dead slot keeps the current body as its target; one
                // that arrives while the slot is alive marks the current body as stale so it is
                // never adopted.
                return view.Dead
                    ? new Pending(in tear, now, view.BodyId, 0, true)
                    : new Pending(in tear, now, 0, view.BodyId, false);
            }

            internal Fate Observe(in BloodFXGibTearSlotView view, out Pending next)
            {
                next = this;

                // A slot that is alive again after this tear saw it dead voids the tear; one not yet seen
                // dead keeps waiting.
                if (!view.Dead)
                {
                    return SawDead ? Fate.Void : Fate.Wait;
                }

                int body = BodyId;
                // A new body seen while the slot is dead is adopted once, unless it is the body
                // that was there before the death.
                if (body == 0 && view.BodyId != 0 && view.BodyId != StaleBodyId)
                {
                    body = view.BodyId;
                }

                next = new Pending(in Tear, Since, body, StaleBodyId, true);
                if (body == 0)
                {
                    return Fate.Wait;
                }

                // The slot has been relinked to a different body since adoption, so the tear no
                // longer has a body to land on.
                if (view.BodyId != body)
                {
                    return Fate.Void;
                }

                return view.Ready ? Fate.Ready : Fate.Wait;
            }
        }

        private readonly struct SlotDeath
        {
            internal readonly int Slot;
            internal readonly uint DeathId;

            internal SlotDeath(int slot, uint deathId)
            {
                Slot = slot;
                DeathId = deathId;
            }
        }

        private enum Fate
        {
            Wait = 0,
            Ready = 1,
            Void = 2,
        }
    }
}
