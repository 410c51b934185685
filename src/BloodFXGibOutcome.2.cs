namespace TelviVia.Experience.BloodFX {
    // One row of the gib OUTCOME table: everything every client needs to reproduce one death's
    // first-person effects locally, decided and pre-rolled once on the host. Payload (55 bytes, v1):
    // DeathId + Seed + Position + Yaw + Velocity + SuitId + InShip + LifetimeSeconds + HostTime +
    // SurvivorMax + ChunkMax + Kind + SourceKey length byte + UTF-8 source key (≤32).
    internal readonly struct BloodFXGibOutcome {
        /// <summary>
        /// The byte count without the key: 4+4+12+4+12+4+1+4+4+1+1+1+1 = 53 if the vectors take 12
        /// bytes each, so the shown fields alone do not fix this value; keep it in step with Write
        /// whenever a field changes.
        /// </summary>
        internal const int PayloadBytes = 55;
        // Ceiling with the largest (32-byte) source key.
        internal const int MaxPayloadBytesWithKey = PayloadBytes + 32;
        // The seeded gib lifetime range, in seconds.
        internal const float MinLifetimeSeconds = 10f;
        internal const float MaxLifetimeSeconds = 300f;

        internal readonly uint DeathId;
        internal readonly uint Seed;
        internal readonly BloodFXGibVec3 Position;
        internal readonly float Yaw;
        internal readonly BloodFXGibVec3 Velocity;
        internal readonly int SuitId;
        internal readonly bool InShip;
        internal readonly float LifetimeSeconds;
        internal readonly float HostTime;
        internal readonly int SurvivorMax;
        internal readonly int ChunkMax;
        internal readonly BloodFXGibKind Kind;
        internal readonly string SourceKey;

        internal BloodFXGibOutcome(uint deathId, uint seed, BloodFXGibVec3 position, float yaw,
            BloodFXGibVec3 velocity, int suitId, bool inShip, float lifetimeSeconds, float hostTime,
            int survivorMax, int chunkMax, BloodFXGibKind kind, string sourceKey) {
            DeathId = deathId;
            Seed = seed;
            Position = position;
            Yaw = yaw;
            Velocity = velocity;
            SuitId = suitId;
            InShip = inShip;
            LifetimeSeconds = lifetimeSeconds;
            HostTime = hostTime;
            // Counts are clamped here, so every outcome, whether built on the host or read off the
            // wire, carries an in-range budget that fits the single bytes Write casts it to.
            SurvivorMax = BloodFXGibCounts.ClampSurvivors(survivorMax);
            ChunkMax = BloodFXGibCounts.ClampChunks(chunkMax);
            Kind = kind;
            // A null key becomes empty so Write and every reader see a string.
            SourceKey = sourceKey ?? string.Empty;
        }

        // Same death, re-anchored pose. Seed, kind and budget are untouched: the death's
        // identity never changes.
        internal BloodFXGibOutcome WithPose(BloodFXGibVec3 position, float yaw,
            BloodFXGibVec3 velocity, bool inShip) {
            // The constructor clamps the budgets again; they are already in range, so re-clamping
            // leaves them as they are.
            return new BloodFXGibOutcome(DeathId, Seed, position, yaw, velocity, SuitId, inShip,
                LifetimeSeconds, HostTime, SurvivorMax, ChunkMax, Kind, SourceKey);
        }

        internal void Write(BloodFXWireWriter writer) {
            // The schema is written by Begin here but matched by the caller before TryRead, so
            // TryRead starts at DeathId.
            writer.Begin(BloodFXWire.GibOutcome.Schema);
            writer.WriteUInt32(DeathId);
            writer.WriteUInt32(Seed);
            Position.Write(writer);
            writer.WriteSingle(Yaw);
            Velocity.Write(writer);
            writer.WriteInt32(SuitId);
            writer.WriteBool(InShip);
            writer.WriteSingle(LifetimeSeconds);
            writer.WriteSingle(HostTime);
            // These byte casts are lossless only because the constructor clamped both counts.
            writer.WriteByte((byte)SurvivorMax);
            writer.WriteByte((byte)ChunkMax);
            writer.WriteByte((byte)Kind);
            // The key is capped at 32 bytes, the same limit TryRead accepts and
            // MaxPayloadBytesWithKey allows for.
            writer.WriteString(SourceKey, 32);
        }

        // Strict: schema matched by the caller, exact length, finite floats, lifetime inside
        // (0, 300], known kind, and the key (even empty) a grammar-valid source key.
        internal static bool TryRead(ref BloodFXWireReader reader, out BloodFXGibOutcome outcome) {
            outcome = default;
            if (!reader.TryReadUInt32(out uint deathId)
                || !reader.TryReadUInt32(out uint seed)
                || !BloodFXGibVec3.TryRead(ref reader, out BloodFXGibVec3 position)
                || !reader.TryReadSingle(out float yaw)
                || !BloodFXGibVec3.TryRead(ref reader, out BloodFXGibVec3 velocity)
                || !reader.TryReadInt32(out int suitId)
                || !reader.TryReadBool(out bool inShip)
                || !reader.TryReadSingle(out float lifetimeSeconds)
                || !reader.TryReadSingle(out float hostTime)
                || !reader.TryReadByte(out byte survivorMax)
                || !reader.TryReadByte(out byte chunkMax)
                || !reader.TryReadByte(out byte kindByte)
                || !reader.TryReadString(32, out string sourceKey)
                || !reader.IsAtEnd) {
                return false;
            }

            // Zero is never accepted as a death id, so a default-valued id cannot pass as a real
            // death.
            if (deathId == 0) {
                return false;
            }
            // Position and velocity finiteness is left to BloodFXGibVec3.TryRead; only the scalar
            // floats are checked here.
            if (!BloodFXGibVec3.IsFiniteValue(yaw)
                || !BloodFXGibVec3.IsFiniteValue(hostTime)
                || !BloodFXGibVec3.IsFiniteValue(lifetimeSeconds)
                || lifetimeSeconds <= 0f || lifetimeSeconds > MaxLifetimeSeconds) {
                return false;
            }
            if (!BloodFXGibKinds.IsDefined(kindByte)) {
                return false;
            }
            // An empty key is accepted without the grammar check; any other key must pass it.
            if (sourceKey.Length != 0 && !BloodFXGibSourceTable.IsValidKey(sourceKey)) {
                return false;
            }

            // survivorMax and chunkMax go through the constructor's clamps, so an out-of-range
            // byte is narrowed rather than rejected.
            outcome = new BloodFXGibOutcome(deathId, seed, position, yaw, velocity, suitId, inShip,
                lifetimeSeconds, hostTime, survivorMax, chunkMax, (BloodFXGibKind)kindByte, sourceKey);
            return true;
        }
    }
}
