using System;
using System.Collections.Generic;

namespace TelviVia.Experience.BloodFX
{
    /// <summary>
    /// One replicated gib detonation request: WHICH corpse to turn into gibs, and the impact that
    /// sends them flying.
    ///
    /// A reader rejects a message that is not consumed whole, so a message of the wrong length
    /// fails loudly on both ends.
    ///
    /// `WithReplay` is the only way a replay is built; it carries no impact, no seed and no
    /// lifetime.
    ///
    /// LifetimeSeconds is the authority's corpse lifetime. Meaningful only on an original
    /// request; a replay carries 0.
    /// </summary>
    internal readonly struct BloodFXGibCorpseDetonation
    {
        /// <summary>Size of the payload in bytes.</summary>
        internal const int PayloadBytes = 62;

        /// <summary>
        /// Ceiling the receiver enforces on a finite authored LifetimeSeconds, so a
        /// hand-built oversized message cannot stretch the window past it.
        /// </summary>
        internal const float MaxLifetimeSeconds = 300f;

        internal readonly uint DeathId;
        internal readonly int Slot;
        internal readonly System.UInt32 Seed;
        internal readonly bool InShip;
        internal readonly bool Replay;
        internal readonly BloodFXGibVec3 ImpactPoint;
        internal readonly BloodFXGibVec3 ImpactNormal;
        internal readonly BloodFXGibVec3 LaunchVelocity;
        internal readonly float Yaw;
        internal readonly int SuitId;
        internal readonly float LifetimeSeconds;
        internal readonly int SurvivorMax;
        internal readonly int ChunkMax;

        internal BloodFXGibCorpseDetonation(
            uint deathId, int slot, System.UInt32 seed, bool inShip, bool replay,
            BloodFXGibVec3 impactPoint, BloodFXGibVec3 impactNormal, BloodFXGibVec3 launchVelocity,
            float yaw, int suitId, float lifetimeSeconds, int survivorMax, int chunkMax)
        {
            DeathId = deathId;
            Slot = slot;
            Seed = seed;
            InShip = inShip;
            Replay = replay;
            ImpactPoint = impactPoint;
            ImpactNormal = impactNormal;
            LaunchVelocity = launchVelocity;
            Yaw = yaw;
            SuitId = suitId;
            LifetimeSeconds = lifetimeSeconds;
            // Caps are clamped on every construction, including the one TryRead performs, so a
            // received byte always passes through the clamp.
            SurvivorMax = BloodFXGibCounts.ClampSurvivors(survivorMax);
            ChunkMax = BloodFXGibCounts.ClampChunks(chunkMax);
        }

        /// <summary>
        /// The same corpse with the impact re-authored and the in-ship flag set anew.
        /// </summary>
        internal BloodFXGibCorpseDetonation WithPose(
            BloodFXGibVec3 impactPoint, BloodFXGibVec3 impactNormal, BloodFXGibVec3 launchVelocity,
            float yaw, bool inShip)
        {
            // The replay flag, seed, lifetime and caps carry over unchanged; only the impact, the
            // yaw and InShip are replaced.
            return new BloodFXGibCorpseDetonation(
                DeathId, Slot, Seed, inShip, Replay, impactPoint, impactNormal, launchVelocity,
                yaw, SuitId, LifetimeSeconds, SurvivorMax, ChunkMax);
        }

        /// <summary>
        /// Shows the pile again to somebody who could not already see it, such as a client that
        /// joined afterwards. Every impact field, the seed, the lifetime and the caps are zeroed;
        /// only the death, the slot and the suit are kept.
        /// </summary>
        internal BloodFXGibCorpseDetonation WithReplay()
        {
            // Seed, caps and lifetime become 0 and InShip becomes false, which is exactly what
            // TryRead's replay branch accepts.
            return new BloodFXGibCorpseDetonation(DeathId, Slot, 0u, false, true,
                default(BloodFXGibVec3), default(BloodFXGibVec3), default(BloodFXGibVec3),
                0f, SuitId, 0f, 0, 0);
        }

        internal void Write(BloodFXWireWriter writer)
        {
            byte flags = 0;
            // Bit 0 is InShip and bit 1 is Replay; Write and TryRead share these constants.
            if (InShip) flags |= InShipFlag;
            if (Replay) flags |= ReplayFlag;

            writer.Begin(BloodFXWire.GibCorpse.Schema);
            writer.WriteUInt32(DeathId);
            // Slot travels as 16 bits, so only 0..65535 comes back as the same number.
            writer.WriteUInt16((ushort)Slot);

            writer.WriteUInt32(Seed);
            writer.WriteByte(flags);
            ImpactPoint.Write(writer);
            ImpactNormal.Write(writer);
            LaunchVelocity.Write(writer);
            writer.WriteSingle(Yaw);
            writer.WriteInt32(SuitId);
            writer.WriteSingle(LifetimeSeconds);

            // The authority's caps, one byte each.
            writer.WriteByte((byte)SurvivorMax);
            writer.WriteByte((byte)ChunkMax);
        }

        internal static bool TryRead(ref BloodFXWireReader reader, out BloodFXGibCorpseDetonation detonation)
        {
            // On every false return, the out value is the default struct.
            detonation = default(BloodFXGibCorpseDetonation);
            uint deathId;
            ushort slot;
            System.UInt32 seed;
            byte flagsByte;
            BloodFXGibVec3 impactPoint, impactNormal, launchVelocity;
            float yaw, lifetimeSeconds;
            int suitId;
            byte survivorMax, chunkMax;

            // Fields are read in exactly the order Write emits them. IsAtEnd rejects any trailing
            // byte, so a message that is too long or too short fails here instead of being
            // misread.
            if (!reader.TryReadUInt32(out deathId) || !reader.TryReadUInt16(out slot) ||
                !reader.TryReadUInt32(out seed) || !reader.TryReadByte(out flagsByte) ||
                !BloodFXGibVec3.TryRead(ref reader, out impactPoint) ||
                !BloodFXGibVec3.TryRead(ref reader, out impactNormal) ||
                !BloodFXGibVec3.TryRead(ref reader, out launchVelocity) ||
                !reader.TryReadSingle(out yaw) ||
                !reader.TryReadInt32(out suitId) ||
                !reader.TryReadSingle(out lifetimeSeconds) ||
                !reader.TryReadByte(out survivorMax) || !reader.TryReadByte(out chunkMax) ||
                !reader.IsAtEnd)
            {
                return false;
            }

            // DeathId 0 is reserved, and the queue ignores it too. Any bit beyond InShip and
            // Replay rejects the message. NaN and infinity fail the finite checks before the 300 s
            // ceiling is compared.
            if (deathId == 0u || (flagsByte & ~KnownFlags) != 0 ||
                !BloodFXGibVec3.IsFiniteValue(yaw) ||
                !BloodFXGibVec3.IsFiniteValue(lifetimeSeconds) || lifetimeSeconds > MaxLifetimeSeconds)
            {
                return false;
            }

            bool inShip = (flagsByte & InShipFlag) != 0;
            bool replay = (flagsByte & ReplayFlag) != 0;

            // Non-finite impact data would put NaN into a velocity or an oriented plane, so a
            // record that carries one is rejected whole.
            //
            // A REPLAY carries no impact at all (WithReplay zeroes all three vectors), so the
            // geometry check applies only to an original request; a replay must not be in the
            // ship and must not carry a negative lifetime.
            if (replay)
            {
                // A replay is accepted with lifetime 0, which is how WithReplay writes it. An
                // original needs a lifetime above 0 and at most 300 s, plus valid geometry.
                if (inShip || lifetimeSeconds < 0f)
                {
                    return false;
                }
            }
            else if (lifetimeSeconds <= 0f || !IsValidGeometry(in impactPoint, in impactNormal, in launchVelocity))
            {
                return false;
            }

            detonation = new BloodFXGibCorpseDetonation(
                deathId, slot, seed, inShip, replay,
                impactPoint, impactNormal, launchVelocity, yaw, suitId, lifetimeSeconds,
                survivorMax, chunkMax);
            return true;
        }

        internal static bool IsValidGeometry(
            in BloodFXGibVec3 impactPoint, in BloodFXGibVec3 impactNormal, in BloodFXGibVec3 impactVelocity)
        {
            if (!impactPoint.IsFinite || !impactNormal.IsFinite || !impactVelocity.IsFinite)
            {
                return false;
            }

            // Reject degenerate normals at the authority boundary. The squared magnitude must
            // also fit a float.
            double normalSquared = (double)impactNormal.X * impactNormal.X
                + (double)impactNormal.Y * impactNormal.Y
                + (double)impactNormal.Z * impactNormal.Z;
            // The sum is taken in double so a huge component cannot overflow. A normal of (1e20,
            // 0, 0) gives 1e40, which is finite in double but above float.MaxValue, so it is
            // rejected. The 1e-4 floor means the normal must be longer than 0.01.
            return normalSquared > MinNormalSqrMagnitude && normalSquared <= float.MaxValue;
        }

        internal const float MinNormalSqrMagnitude = 1e-4f;
        internal const byte InShipFlag = 0x01;
        internal const byte ReplayFlag = 0x02;
        const byte KnownFlags = InShipFlag | ReplayFlag;
    }

    /// <summary>
    /// What this client holds in a corpse slot: whether the corpse is dead, and its body id.
    /// </summary>
    internal readonly struct BloodFXGibCorpseSlotView
    {
        internal readonly bool Dead;
        internal readonly int BodyId;

        internal BloodFXGibCorpseSlotView(bool dead, int bodyId)
        {
            Dead = dead;
            BodyId = bodyId;
        }
    }

    /// <summary>
    /// Corpse gib detonations: the replicated record of which corpses have been turned into
    /// gibs, one record per slot. A client that joins later receives each of them as a replay.
    /// </summary>
    internal sealed class BloodFXGibCorpseRecords
    {
        readonly List<BloodFXGibCorpseDetonation> _records = new List<BloodFXGibCorpseDetonation>(4);

        internal int Count { get { return _records.Count; } }

        internal void Put(in BloodFXGibCorpseDetonation detonation)
        {
            // There is at most one record per slot. A newer detonation for a slot replaces the
            // stored one in place and keeps its position.
            int index = IndexOfSlot(detonation.Slot);
            if (index >= 0)
            {
                _records[index] = detonation;
                return;
            }
            _records.Add(detonation);
        }

        internal bool TryGet(int slot, out BloodFXGibCorpseDetonation detonation)
        {
            int index = IndexOfSlot(slot);
            detonation = index < 0 ? default(BloodFXGibCorpseDetonation) : _records[index];
            return index >= 0;
        }

        internal bool RemoveSlot(int slot)
        {
            int index = IndexOfSlot(slot);
            if (index < 0) return false;
            // RemoveAt shifts later records down, so an index used with SlotAt changes after a
            // removal.
            _records.RemoveAt(index);
            return true;
        }

        internal int SlotAt(int index)
        {
            // The index must be in 0..Count-1, or the list throws.
            return _records[index].Slot;
        }

        internal void CollectForJoin(List<BloodFXGibCorpseDetonation> into)
        {
            if (into == null) throw new ArgumentNullException(nameof(into));
            for (int i = 0; i < _records.Count; i++)
            {
                // Records are appended without clearing `into`. Each becomes a replay, so a
                // joining client receives no impact, seed or lifetime.
                into.Add(_records[i].WithReplay());
            }
        }

        internal void Clear()
        {
            _records.Clear();
        }

        int IndexOfSlot(int slot)
        {
            // This is a linear scan over a list that holds one entry per slot.
            for (int i = 0; i < _records.Count; i++)
            {
                if (_records[i].Slot == slot) return i;
            }
            return -1;
        }
    }
}
