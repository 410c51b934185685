using System;
using System.Collections.Generic;
using UnityEngine;

namespace TelviVia.Experience.BloodFX
{
    // A spawned corpse carrying contact sentinels. The id is kept because destroyed
    // UnityEngine.Objects compare equal to null; Disarm destroys the sentinels, so no
    // sentinels means no impact tears.
    internal sealed class BloodFXGibImpactCorpse
    {
        internal readonly DeadBodyInfo Body;
        internal readonly Transform Root;
        internal readonly int Slot;
        internal readonly int BodyId;
        internal readonly double SpawnedAt;
        internal bool Armed;
        internal readonly List<BloodFXGibImpactSentinel> Sentinels = new List<BloodFXGibImpactSentinel>(10);

        internal BloodFXGibImpactCorpse(DeadBodyInfo body, int slot, double spawnedAt)
        {
            Body = body;
            Root = body.transform;
            Slot = slot;
            // The instance id still matches ledger entries after the body object is destroyed.
            BodyId = body.GetInstanceID();
            SpawnedAt = spawnedAt;
        }

        internal void Disarm()
        {
            Armed = false;
            for (int i = 0; i < Sentinels.Count; i++)
            {
                BloodFXGibImpactSentinel sentinel = Sentinels[i];
                // Unity's == also treats an already destroyed sentinel as null.
                if (sentinel != null)
                {
                    // The back-reference is cleared first because Destroy only takes effect at the
                    // end of the frame.
                    sentinel.Corpse = null;
                    UnityEngine.Object.Destroy(sentinel);
                }
            }

            // Clearing the list makes a second Disarm do nothing.
            Sentinels.Clear();
        }
    }

    // Everything one candidate contact presents to the decision: the role its collider names,
    // how long its spawn has stood, what it has already lost, and the geometry of the hit.
    internal readonly struct BloodFXGibImpactContact
    {
        internal readonly BloodFXGibPartialLimb Limb;
        internal readonly float SecondsSinceSpawn;
        internal readonly BloodFXGibPartialLimb TornLimbs;
        internal readonly int ImpactTears;
        internal readonly bool BodyHeld;
        internal readonly bool ChainHoldsPin;
        internal readonly bool Kinematic;
        internal readonly bool OtherIgnored;
        internal readonly BloodFXGibVec3 RelativeVelocity;
        internal readonly BloodFXGibVec3 Normal;

        internal BloodFXGibImpactContact(
            BloodFXGibPartialLimb limb,
            float secondsSinceSpawn,
            BloodFXGibPartialLimb tornLimbs,
            int impactTears,
            bool bodyHeld,
            bool chainHoldsPin,
            bool kinematic,
            bool otherIgnored,
            BloodFXGibVec3 relativeVelocity,
            BloodFXGibVec3 normal)
        {
            Limb = limb;
            SecondsSinceSpawn = secondsSinceSpawn;
            TornLimbs = tornLimbs;
            ImpactTears = impactTears;
            BodyHeld = bodyHeld;
            ChainHoldsPin = chainHoldsPin;
            Kinematic = kinematic;
            OtherIgnored = otherIgnored;
            RelativeVelocity = relativeVelocity;
            Normal = normal;
        }
    }

    // The impact decision: the enabled rule, then the contact's facts, checked in a fixed
    // order; the first that fails names the verdict.
    internal static class BloodFXGibImpactDecision
    {
        private const float MinNormalLength = 0.0001f;

        internal static BloodFXGibImpactVerdict Decide(
            in BloodFXGibImpactRules rules,
            in BloodFXGibImpactContact contact)
        {
            // The order of these checks fixes which verdict a contact that fails several of them
            // reports.
            if (!rules.IsOn)
            {
                return BloodFXGibImpactVerdict.Off;
            }

            // Written as negated comparisons so a NaN time fails here. The window is inclusive:
            // 2.0 s passes when WindowSeconds is 2, and negative times are rejected.
            if (!(contact.SecondsSinceSpawn >= 0f) || !(contact.SecondsSinceSpawn <= rules.WindowSeconds))
            {
                return BloodFXGibImpactVerdict.OutsideWindow;
            }

            // The contact must name exactly one limb.
            if (!BloodFXGibPartialLimbs.IsSingle(contact.Limb))
            {
                return BloodFXGibImpactVerdict.NotALimb;
            }

            if ((contact.TornLimbs & contact.Limb) != 0)
            {
                return BloodFXGibImpactVerdict.LimbTorn;
            }

            // Compared with >=, so a body at the cap gets no further tears.
            if (contact.ImpactTears >= rules.MaxLimbs)
            {
                return BloodFXGibImpactVerdict.CapReached;
            }

            if (contact.BodyHeld)
            {
                return BloodFXGibImpactVerdict.BodyHeld;
            }

            if (contact.ChainHoldsPin)
            {
                return BloodFXGibImpactVerdict.PinChain;
            }

            if (contact.Kinematic)
            {
                return BloodFXGibImpactVerdict.Kinematic;
            }

            if (contact.OtherIgnored)
            {
                return BloodFXGibImpactVerdict.IgnoredCollider;
            }

            // The speed test is inclusive: at Velocity 14, a hit of exactly 14 tears. A NaN result
            // counts as too slow.
            if (!(NormalSpeed(in contact.RelativeVelocity, in contact.Normal) >= rules.Velocity))
            {
                return BloodFXGibImpactVerdict.TooSlow;
            }

            return BloodFXGibImpactVerdict.Tear;
        }

        // |v . n|: the speed along the hit's normal, whichever way the two objects are
        // relatively moving. The normal is unsigned here.
        internal static float NormalSpeed(in BloodFXGibVec3 relativeVelocity, in BloodFXGibVec3 normal)
        {
            // Non-finite input yields 0, which reads as too slow rather than propagating NaN.
            if (!relativeVelocity.IsFinite || !normal.IsFinite)
            {
                return 0f;
            }

            float length = normal.Magnitude;
            if (length < MinNormalLength)
            {
                return 0f;
            }

            // Dividing by the length means the normal need not be unit length. For example, v =
            // (0,-10,0) and n = (0,2,0) give |-20| / 2 = 10.
            float speed = (float)(Math.Abs(
                relativeVelocity.X * (double)normal.X
                + relativeVelocity.Y * (double)normal.Y
                + relativeVelocity.Z * (double)normal.Z) / length);
            // A double too large for float becomes infinity on the cast and is turned into 0.
            return BloodFXGibVec3.IsFiniteValue(speed) ? speed : 0f;
        }

        // The limb a bone hierarchy names, from its transform names bottom-up.
        internal static BloodFXGibPartialLimb LimbOf(IReadOnlyList<string> namesUpward)
        {
            if (namesUpward == null)
            {
                return BloodFXGibPartialLimb.None;
            }

            // The nearest named bone wins. Each name is tried against the five root bones, roles
            // 0..4 being bits 1, 2, 4, 8 and 16, compared case-sensitively.
            for (int i = 0; i < namesUpward.Count; i++)
            {
                string name = namesUpward[i];
                if (name == null)
                {
                    continue;
                }

                for (int role = 0; role < 5; role++)
                {
                    BloodFXGibPartialLimb piece = (BloodFXGibPartialLimb)(byte)(1 << role);
                    if (string.Equals(name, BloodFXGibPartialLimbs.RootBoneName(piece), StringComparison.Ordinal))
                    {
                        return piece;
                    }
                }
            }

            return BloodFXGibPartialLimb.None;
        }
    }

    // The host's own record of which limbs each slot's body has lost to impacts, one entry
    // per slot. RemoveSlot drops a slot's entry.
    internal sealed class BloodFXGibImpactLedger
    {
        private readonly List<Entry> _entries = new List<Entry>(4);

        internal int Count => _entries.Count;

        internal uint DeathIdOf(int slot, int bodyId)
        {
            int index = IndexOfSlot(slot);
            // 0 means no record, since TryTear never stores death id 0.
            return index >= 0 && _entries[index].BodyId == bodyId ? _entries[index].DeathId : 0u;
        }

        internal BloodFXGibPartialLimb TornLimbs(int slot, int bodyId)
        {
            int index = IndexOfSlot(slot);
            return index >= 0 && _entries[index].BodyId == bodyId ? _entries[index].Torn : BloodFXGibPartialLimb.None;
        }

        // Zero when the slot's ledger belongs to another body.
        internal int TearCount(int slot, int bodyId)
        {
            int index = IndexOfSlot(slot);
            return index >= 0 && _entries[index].BodyId == bodyId ? _entries[index].Count : 0;
        }

        // Records one limb torn from `slot`'s body by the death `deathId`, when that limb is
        // not among those already recorded and the death's count is below `maxLimbs`.
        // Returns whether the limb is newly recorded; sequence is then its 1-based place
        // among the death's tears.
        internal bool TryTear(
            int slot,
            int bodyId,
            uint deathId,
            BloodFXGibPartialLimb limb,
            int maxLimbs,
            out byte sequence)
        {
            sequence = 0;
            // A multi-limb or empty limb, death id 0, or a cap of 0 are refused without touching
            // the ledger.
            if (!BloodFXGibPartialLimbs.IsSingle(limb) || deathId == 0u || maxLimbs <= 0)
            {
                return false;
            }

            int index = IndexOfSlot(slot);
            Entry current;
            // A different body in the slot replaces the old entry, losing its torn limbs. The
            // first tear is always sequence 1.
            if (index < 0 || _entries[index].BodyId != bodyId)
            {
                Entry opened = new Entry(slot, bodyId, deathId, limb, 1);
                if (index < 0)
                {
                    _entries.Add(opened);
                }
                else
                {
                    _entries[index] = opened;
                }

                sequence = 1;
                return true;
            }

            current = _entries[index];
            // A second death id for the same body, an already torn limb, or a full count is
            // refused.
            if (current.DeathId != deathId || (current.Torn & limb) != 0 || current.Count >= maxLimbs)
            {
                return false;
            }

            // For example, with Count 1, the next tear gets sequence 2. Count never exceeds
            // maxLimbs.
            sequence = (byte)(current.Count + 1);
            _entries[index] = new Entry(slot, bodyId, deathId, current.Torn | limb, sequence);
            return true;
        }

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

        // Folds the torn limbs into the replays sent to a joining player. A Partial or other
        // non-Split replay for the slot gets the torn limbs merged into its own; a Split
        // replay is followed by a Tear when the peer reads merged replays; a slot with no
        // replay gets a Partial when the peer knows that kind.
        internal void MergeForJoin(
            List<BloodFXGibPartialMessage> replays,
            byte peerKindMask,
            bool peerReadsMergedReplays)
        {
            if (replays == null)
            {
                throw new ArgumentNullException(nameof(replays));
            }

            for (int i = 0; i < _entries.Count; i++)
            {
                Entry entry = _entries[i];
                int at = -1;
                // Only the first replay for the slot is considered.
                for (int r = 0; r < replays.Count; r++)
                {
                    if (replays[r].Slot == entry.Slot)
                    {
                        at = r;
                        break;
                    }
                }

                if (at >= 0)
                {
                    BloodFXGibPartialMessage replay = replays[at];
                    if (replay.Kind == BloodFXGibKind.Split)
                    {
                        if (peerReadsMergedReplays)
                        {
                            // The Tear goes directly after its Split. Peers that do not read
                            // merged replays get the Split unchanged.
                            replays.Insert(at + 1, TornReplay(in entry, BloodFXGibKind.Tear));
                        }

                        continue;
                    }

                    BloodFXGibPartialLimb merged = replay.Limbs | entry.Torn;
                    // When the merged limbs would not form a valid shape for an older peer, the
                    // replay is left as it was.
                    if (peerReadsMergedReplays
                        || BloodFXGibPartialMessage.IsValidShape(replay.Kind, merged))
                    {
                        replays[at] = replay.WithLimbs(merged).WithReplay();
                    }
                }
                else if ((BloodFXGibKinds.Bit(BloodFXGibKind.Partial) & peerKindMask) != 0)
                {
                    if (peerReadsMergedReplays
                        || BloodFXGibPartialMessage.IsValidShape(BloodFXGibKind.Partial, entry.Torn))
                    {
                        replays.Add(TornReplay(in entry, BloodFXGibKind.Partial));
                    }
                }
            }
        }

        private static BloodFXGibPartialMessage TornReplay(
            in Entry entry,
            BloodFXGibKind kind)
        {
            return new BloodFXGibPartialMessage(
                entry.DeathId,
                entry.Slot,
                kind,
                entry.Torn,
                true,
                0u,
                default(BloodFXGibVec3),
                0,
                0f,
                false);
        }

        private int IndexOfSlot(int slot)
        {
            for (int i = 0; i < _entries.Count; i++)
            {
                if (_entries[i].Slot == slot)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// An entry is immutable, so every update replaces it whole.
        /// </summary>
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
    }
}
