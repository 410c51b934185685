using System;

namespace TelviVia.Experience.BloodFX
{
    // Host-owned gibs for a dead player's corpse. The decision is engine-free:
    // the caller gathers the context (gib kit ready, corpse state, peer
    // capability, tearable limbs, yaw, seed) and this class never touches an
    // engine object.

    // Why a post-death hit did or did not gib the corpse, in the order the plan checks; Explain
    // words each for the host's log.
    internal enum BloodFXGibCorpseVerdict
    {
        Accepted,
        NotHost,
        Unavailable,
        NoPolicy,
        BadSlot,
        BadSourceKey,
        BadGeometry,
        NoCorpse,
        CorpseHeld,
        AlreadyGibbed,
        SourceOff,
        KindNotAllowed,
        NoCapablePeers,
        ChanceMissed
    }

    // What the host decided when a post-death hit detonates the corpse. An
    // accepted decision carries the kind, the canonical source key and the
    // tear limb.
    internal readonly struct BloodFXGibCorpseDecision
    {
        internal readonly BloodFXGibCorpseVerdict Verdict;
        internal readonly BloodFXGibKind Kind;
        // The source key that decided, for the log and the wire; empty when
        // the refusal came before the key was resolved.
        internal readonly string CanonicalKey;
        internal readonly BloodFXGibPartialLimb TearLimb;

        internal BloodFXGibCorpseDecision(BloodFXGibCorpseVerdict verdict, BloodFXGibKind kind,
            string canonicalKey, BloodFXGibPartialLimb tearLimb)
        {
            Verdict = verdict;
            Kind = kind;
            // A null key is stored as empty, so readers never see null.
            CanonicalKey = canonicalKey ?? string.Empty;
            TearLimb = tearLimb;
        }

        internal bool Accepted => Verdict == BloodFXGibCorpseVerdict.Accepted;
    }

    // Everything the decision reads that would otherwise be Unity: the host
    // flag, whether the gib kit is ready, the player slot, the corpse state
    // (present, not held, not already gibbed), whether peers can show a full
    // detonation or a partial tear, the tearable limbs, the corpse yaw, and
    // the roll seed.
    internal readonly struct BloodFXGibCorpseContext
    {
        internal readonly bool IsHost;
        internal readonly bool GibKitReady;
        internal readonly int Slot;
        internal readonly bool HasIntactCorpse;
        internal readonly bool CorpseHeld;
        internal readonly bool AlreadyGibbed;
        internal readonly bool CanDetonateFull;
        internal readonly bool CanTearPartial;
        internal readonly BloodFXGibPartialLimb TearableLimbs;
        internal readonly float CorpseYaw;
        internal readonly uint RollSeed;

        internal BloodFXGibCorpseContext(bool isHost, bool gibKitReady, int slot, bool hasIntactCorpse,
            bool corpseHeld, bool alreadyGibbed, bool canDetonateFull, bool canTearPartial,
            BloodFXGibPartialLimb tearableLimbs, float corpseYaw, uint rollSeed)
        {
            IsHost = isHost;
            GibKitReady = gibKitReady;
            Slot = slot;
            HasIntactCorpse = hasIntactCorpse;
            CorpseHeld = corpseHeld;
            AlreadyGibbed = alreadyGibbed;
            CanDetonateFull = canDetonateFull;
            CanTearPartial = canTearPartial;
            TearableLimbs = tearableLimbs;
            CorpseYaw = corpseYaw;
            RollSeed = rollSeed;
        }
    }

    internal static class BloodFXGibCorpsePlan
    {
        // Below this squared length a normal is not a usable direction.
        internal const float MinNormalSqrMagnitude = 0.0001f;
        // A hard-surface detonation centres this far along the normal away
        // from the struck point, so the cluster never starts inside the
        // wall.
        internal const float SurfaceStandOffMetres = 0.35f;
        // The corpse pieces stay about where the body silhouette was — a
        // half-metre circle on the surface plane plus a thin outward depth.
        internal const float ClusterPlaneRadius = 0.26f;
        internal const float ClusterOutwardDepth = 0.22f;

        // The reaction to where the corpse actually landed: the incoming
        // velocity is reflected along the surface normal with this
        // restitution, kept at least this fast against the surface, and the
        // tangential part is kept at this share. (On the floor this is a
        // straight-up pop.)
        internal const float ReboundRestitution = 0.45f;
        internal const float MinReboundNormalSpeed = 4.5f;
        internal const float TangentialRetention = 0.6f;
        // Every piece leaves the surface at least this fast along the normal.
        internal const float MinPieceNormalSpeed = 1.5f;
        // A surface whose normal's Y magnitude is below this reads as a wall.
        internal const float WallNormalUpLimit = 0.7f;
        // The tangential drift pieces carry on top of their burst (35% of
        // the rebound's slide, capped at 4.5 m/s).
        private const float TangentialCarryFraction = 0.35f;
        private const float MaxTangentialCarry = 4.5f;
        // The extra upward lift pieces carry when the corpse lands on a wall.
        private const float WallUpLiftMin = 2.5f;
        private const float WallUpLiftMax = 5.5f;
        // The per-category burst bands along the surface plane and the
        // normal, scaled by the rebound's strength.
        private const float ChunkPlaneMin = 5.5f;
        private const float ChunkPlaneMax = 11.0f;
        private const float ChunkNormalMin = 3.5f;
        private const float ChunkNormalMax = 7.5f;
        private const float LimbPlaneMin = 4.0f;
        private const float LimbPlaneMax = 8.0f;
        private const float LimbNormalMin = 2.5f;
        private const float LimbNormalMax = 5.5f;
        private const float TrunkPlaneMin = 2.0f;
        private const float TrunkPlaneMax = 4.5f;
        private const float TrunkNormalMin = 1.5f;
        private const float TrunkNormalMax = 3.5f;

        // The random bit's salts, each distinct so the rolls of one seed do
        // not collide.
        private const uint BothSplitSalt = 0xD370A7E1u;
        private const uint CorpseLaunchSalt = 0xC0495E1Du;
        private const uint LimbPickSalt = 0x7E48C0DEu;
        private const float TwoPi = (float)(Math.PI * 2.0);
        // Aim scores within this of the best still count as the same aim, so
        // float noise cannot flip the deterministic toss.
        private const double AimTieTolerance = 0.01;

        // Body-frame unit directions for the five limbs, in bit order: Head,
        // ArmLeft, ArmRight, LegLeft, LegRight. Torso has no entry because a
        // torso is never tearable and never chosen.
        private static readonly BloodFXGibVec3[] LimbDirections = new BloodFXGibVec3[]
        {
            new BloodFXGibVec3(0f, 1f, 0f),
            new BloodFXGibVec3(-0.64f, 0.77f, 0f),
            new BloodFXGibVec3(0.64f, 0.77f, 0f),
            new BloodFXGibVec3(-0.26f, -0.97f, 0f),
            new BloodFXGibVec3(0.26f, -0.97f, 0f),
        };

        // True when the impact point, normal and velocity are all finite and
        // the normal is a usable direction.
        internal static bool IsValidGeometry(in BloodFXGibVec3 impactPoint,
            in BloodFXGibVec3 impactNormal, in BloodFXGibVec3 impactVelocity)
        {
            if (!impactPoint.IsFinite || !impactNormal.IsFinite || !impactVelocity.IsFinite)
            {
                return false;
            }

            // The squares are summed in double, so large float components cannot overflow before
            // the range test.
            double sq = (double)impactNormal.X * impactNormal.X
                      + (double)impactNormal.Y * impactNormal.Y
                      + (double)impactNormal.Z * impactNormal.Z;
            // A normal whose squared length overflows float is rejected, as is one too short to
            // give a direction.
            return sq > MinNormalSqrMagnitude && sq <= float.MaxValue;
        }

        // The unit normal; a non-finite or degenerate normal falls back to
        // straight up.
        internal static BloodFXGibVec3 NormalizeNormal(in BloodFXGibVec3 normal)
        {
            if (!normal.IsFinite)
            {
                return new BloodFXGibVec3(0f, 1f, 0f);
            }

            double sq = (double)normal.X * normal.X + (double)normal.Y * normal.Y
                      + (double)normal.Z * normal.Z;
            // The negated comparison also routes a NaN length to the straight-up fallback.
            if (!(sq > MinNormalSqrMagnitude) || sq > float.MaxValue)
            {
                return new BloodFXGibVec3(0f, 1f, 0f);
            }

            double invLen = 1.0 / Math.Sqrt(sq);
            return new BloodFXGibVec3((float)(normal.X * invLen),
                                      (float)(normal.Y * invLen),
                                      (float)(normal.Z * invLen));
        }

        // The whole ruling for a post-death hit. Every verdict here is a
        // deterministic function of the context, the policy snapshot and the
        // inputs.
        internal static BloodFXGibCorpseDecision Decide(in BloodFXGibCorpseContext context,
            in BloodFXPolicy policy, string sourceKey, in BloodFXGibVec3 impactPoint,
            in BloodFXGibVec3 impactNormal, in BloodFXGibVec3 impactVelocity)
        {
            if (!context.IsHost)
            {
                return Refused(BloodFXGibCorpseVerdict.NotHost);
            }

            if (!context.GibKitReady)
            {
                return Refused(BloodFXGibCorpseVerdict.Unavailable);
            }

            if (!policy.GibAllowed || !policy.HasRules)
            {
                return Refused(BloodFXGibCorpseVerdict.NoPolicy);
            }

            // Valid slots are 0 through 255.
            if (context.Slot < 0 || context.Slot >= 256)
            {
                return Refused(BloodFXGibCorpseVerdict.BadSlot);
            }

            if (!BloodFXGibSourceTable.IsValidKey(sourceKey))
            {
                return Refused(BloodFXGibCorpseVerdict.BadSourceKey);
            }

            if (!IsValidGeometry(in impactPoint, in impactNormal, in impactVelocity))
            {
                return Refused(BloodFXGibCorpseVerdict.BadGeometry);
            }

            // The corpse-state checks come after key and geometry validation. For a hit that fails
            // both kinds of check, the verdict therefore names the input problem.
            if (!context.HasIntactCorpse)
            {
                return Refused(BloodFXGibCorpseVerdict.NoCorpse);
            }

            if (context.CorpseHeld)
            {
                return Refused(BloodFXGibCorpseVerdict.CorpseHeld);
            }

            if (context.AlreadyGibbed)
            {
                return Refused(BloodFXGibCorpseVerdict.AlreadyGibbed);
            }

            // The host's rule for the source decides whether a gib happens
            // at all; the peer capability below decides which kind ships. A
            // host override wins for its own sources; every other key uses
            // the default table.
            byte kindMask;
            byte chance;
            string canonicalKey;
            if (policy.TryGetAllowance(sourceKey, out BloodFXGibSourceAllowance allowance))
            {
                canonicalKey = allowance.SourceKey;
                if (allowance.KindMask == 0)
                {
                    return Refused(BloodFXGibCorpseVerdict.SourceOff, canonicalKey);
                }

                // Only the Full and Partial bits (6) can gib a corpse; a
                // mask without either means this source gibs no corpse.
                kindMask = (byte)(allowance.KindMask & 6);
                if (kindMask == 0)
                {
                    return Refused(BloodFXGibCorpseVerdict.KindNotAllowed, canonicalKey);
                }

                chance = allowance.Chance;
            }
            else
            {
                int ruleIndex = BloodFXGibSourceTable.RuleIndexFor(sourceKey);
                canonicalKey = BloodFXGibSourceTable.Canonical(sourceKey);
                BloodFXGibSourceRule rule = policy.Rules.Source(ruleIndex);
                // A rule the default table does not permit for this source is treated the same as
                // an Off rule.
                if (rule.Kind == BloodFXGibKind.None
                    || !BloodFXGibSourceTable.Allows(ruleIndex, rule.Kind))
                {
                    return Refused(BloodFXGibCorpseVerdict.SourceOff, canonicalKey);
                }

                // A default rule carries one kind, so only a host override mask that sets both
                // bits can reach the split roll below.
                byte ruleMask = BloodFXGibKinds.Bit(rule.Kind);
                if ((ruleMask & 6) == 0)
                {
                    return Refused(BloodFXGibCorpseVerdict.KindNotAllowed, canonicalKey);
                }

                kindMask = ruleMask;
                chance = rule.Chance;
            }

            bool wantFull = (kindMask & BloodFXGibKinds.Bit(BloodFXGibKind.Full)) != 0;
            bool wantPartial = (kindMask & BloodFXGibKinds.Bit(BloodFXGibKind.Partial)) != 0;
            bool fullReady = wantFull && context.CanDetonateFull;
            // A partial tear also needs at least one tearable limb flag.
            bool partialReady = wantPartial && context.CanTearPartial && context.TearableLimbs != 0;
            if (!fullReady && !partialReady)
            {
                return Refused(BloodFXGibCorpseVerdict.NoCapablePeers, canonicalKey);
            }

            // The host's chance gates the gib as a whole; only after it
            // passes does the kind resolve (both ready: by the split bit).
            if (!BloodFXGibRoll.Passes(context.RollSeed, BloodFXGibRollChannel.Source, chance))
            {
                return Refused(BloodFXGibCorpseVerdict.ChanceMissed, canonicalKey);
            }

            BloodFXGibKind kind;
            if (fullReady && partialReady)
            {
                // The split bit has its own salt, separate from the limb pick's, so the two draws
                // of one seed stay apart.
                kind = (BloodFXGibRoll.Mix(context.RollSeed ^ BothSplitSalt) & 1u) == 0
                    ? BloodFXGibKind.Full
                    : BloodFXGibKind.Partial;
            }
            else
            {
                kind = fullReady ? BloodFXGibKind.Full : BloodFXGibKind.Partial;
            }

            BloodFXGibPartialLimb tearLimb = BloodFXGibPartialLimb.None;
            if (kind == BloodFXGibKind.Partial)
            {
                // Pick the tear by where the hit aimed: the impact velocity
                // expressed in the corpse's own body frame, scored against
                // each limb's direction.
                BloodFXGibVec3 aimFrame = BloodFXGibBlast.ToBodyFrame(in impactVelocity, context.CorpseYaw);
                tearLimb = PickTearLimb(context.RollSeed, context.TearableLimbs, in aimFrame);
                // A set of only non-limb bits (a Torso bit, say) passes the TearableLimbs != 0
                // check above but gives no tear here. The hit then becomes Full when a full
                // detonation is ready, and is refused otherwise.
                if (tearLimb == BloodFXGibPartialLimb.None)
                {
                    if (!fullReady)
                    {
                        return Refused(BloodFXGibCorpseVerdict.NoCapablePeers, canonicalKey);
                    }

                    kind = BloodFXGibKind.Full;
                }
            }

            return new BloodFXGibCorpseDecision(BloodFXGibCorpseVerdict.Accepted, kind,
                canonicalKey, tearLimb);
        }

        // The tear limb: among this corpse's tearable limbs, the one best
        // aligned with the aim (the impact velocity in the corpse's body
        // frame), ties broken by the seed. A single candidate takes no draw.
        internal static BloodFXGibPartialLimb PickTearLimb(uint rollSeed,
            BloodFXGibPartialLimb tearableLimbs, in BloodFXGibVec3 bodyFrameAim)
        {
            // Any bit outside the five limbs, including Torso, is dropped before counting.
            BloodFXGibPartialLimb pool = tearableLimbs & (BloodFXGibPartialLimb.Head
                | BloodFXGibPartialLimb.ArmLeft | BloodFXGibPartialLimb.ArmRight
                | BloodFXGibPartialLimb.LegLeft | BloodFXGibPartialLimb.LegRight);
            int count = BloodFXGibPartialLimbs.Count(pool);
            if (count == 0)
            {
                return BloodFXGibPartialLimb.None;
            }

            // One candidate wins whatever the aim, and no seed draw is spent.
            if (count == 1)
            {
                return pool;
            }

            double speed = bodyFrameAim.Magnitude;
            // A non-finite or zero aim gives no direction to score, so the seed picks uniformly
            // from the whole pool. The negated comparison also sends a NaN speed here.
            if (!bodyFrameAim.IsFinite || !(speed > 0.0))
            {
                return NthBit(pool, (int)(BloodFXGibRoll.Mix(rollSeed ^ LimbPickSalt) % (uint)count));
            }

            // Two passes: the first finds the best score, the second gathers every limb within
            // AimTieTolerance of it. Example: an aim of (0,-1,0) scores LegLeft and LegRight at
            // 0.97 each, so both tie and the seed picks one.
            double best = double.NegativeInfinity;
            for (int bit = 0; bit < 5; bit++)
            {
                // The bit index must match the LimbDirections order and the flag values, because
                // the same index selects both.
                if ((pool & (BloodFXGibPartialLimb)(byte)(1 << bit)) == 0)
                {
                    continue;
                }

                best = Math.Max(best, Alignment(bit, in bodyFrameAim, speed));
            }

            BloodFXGibPartialLimb aligned = BloodFXGibPartialLimb.None;
            for (int bit = 0; bit < 5; bit++)
            {
                BloodFXGibPartialLimb flag = (BloodFXGibPartialLimb)(byte)(1 << bit);
                if ((pool & flag) == 0)
                {
                    continue;
                }

                if (Alignment(bit, in bodyFrameAim, speed) >= best - AimTieTolerance)
                {
                    aligned |= flag;
                }
            }

            int alignedCount = BloodFXGibPartialLimbs.Count(aligned);
            // The draw is taken modulo the tie count, so the index given to NthBit is always in
            // range.
            return alignedCount == 1
                ? aligned
                : NthBit(aligned, (int)(BloodFXGibRoll.Mix(rollSeed ^ LimbPickSalt) % (uint)alignedCount));
        }

        // The detonation centre for a hard-surface gib: the impact point
        // stood off along the normal, so the cluster lives off the wall
        // rather than through it.
        internal static BloodFXGibVec3 DetonationCenter(in BloodFXGibVec3 impactPoint,
            in BloodFXGibVec3 unitNormal)
        {
            return new BloodFXGibVec3(
                impactPoint.X + unitNormal.X * SurfaceStandOffMetres,
                impactPoint.Y + unitNormal.Y * SurfaceStandOffMetres,
                impactPoint.Z + unitNormal.Z * SurfaceStandOffMetres);
        }

        // The corpse's own reaction to where it landed: the incoming velocity
        // reflected along the surface normal, kept at least
        // MinReboundNormalSpeed against the surface and clamped to a
        // magnitude of 100 m/s. On the floor this is a straight-up pop; into
        // a wall the corpse bounces back and off.
        internal static BloodFXGibVec3 ReboundVelocity(in BloodFXGibVec3 unitNormal,
            in BloodFXGibVec3 impactVelocity)
        {
            // Example on a floor, normal (0,1,0), incoming (10,-20,0): along-normal is -20 and the
            // tangent is (10,0,0). The rebound magnitude is max(4.5, 20 × 0.45 = 9) = 9, so the
            // result is (6,9,0).
            float incomingAlongNormal = Dot(in impactVelocity, in unitNormal);
            float tangentX = impactVelocity.X - unitNormal.X * incomingAlongNormal;
            float tangentY = impactVelocity.Y - unitNormal.Y * incomingAlongNormal;
            float tangentZ = impactVelocity.Z - unitNormal.Z * incomingAlongNormal;
            // A velocity already moving off the surface counts as zero incoming speed, so the
            // rebound falls back to MinReboundNormalSpeed.
            float incomingMagnitude = incomingAlongNormal < 0f ? -incomingAlongNormal : 0f;
            float reboundMagnitude = Math.Max(MinReboundNormalSpeed,
                incomingMagnitude * ReboundRestitution);
            BloodFXGibVec3 rebound = new BloodFXGibVec3(
                tangentX * TangentialRetention + unitNormal.X * reboundMagnitude,
                tangentY * TangentialRetention + unitNormal.Y * reboundMagnitude,
                tangentZ * TangentialRetention + unitNormal.Z * reboundMagnitude);
            return rebound.ClampMagnitude(100f);
        }

        // The heading pieces ride past the corpse: the rebound's direction
        // off a floor or slope, the incoming direction (the normal negated)
        // off a wall whose normal's Y is under the wall limit.
        internal static BloodFXGibVec3 WallPassHeading(in BloodFXGibVec3 unitNormal,
            in BloodFXGibVec3 reboundVelocity)
        {
            // The negated comparison treats a NaN Y as floor. Example: a wall normal (1,0,0) heads
            // pieces along (-1,0,0). A 45° slope, with Y about 0.707, is at or above the limit and
            // keeps the rebound.
            if (!(Math.Abs(unitNormal.Y) < WallNormalUpLimit))
            {
                return reboundVelocity;
            }

            return new BloodFXGibVec3(-unitNormal.X, -unitNormal.Y, -unitNormal.Z);
        }

        // The surface-aware cluster layout: the shared piece selection
        // followed by the surface geometry. Pieces start inside a half-metre
        // circle on the tangent plane with a sliver of outward depth, burst
        // along the plane and the normal scaled by the rebound, carry a share
        // of its tangential drift, and on a wall get an extra upward lift.
        internal static int LayoutPieces(uint seed, in BloodFXGibVec3 unitNormal,
            in BloodFXGibVec3 reboundVelocity, int[] variantCounts, int survivorMax,
            int chunkMax, BloodFXGibPieceSpec[] into)
        {
            // With no pieces selected, the geometry pass leaves into untouched.
            int count = BloodFXGibLayout.Select(seed, variantCounts, survivorMax, chunkMax,
                into, blast: true);
            if (count <= 0)
            {
                return 0;
            }

            BuildSurfaceBasis(in unitNormal, out BloodFXGibVec3 tangentU, out BloodFXGibVec3 tangentV);
            float strength = BloodFXGibBlast.Strength(in reboundVelocity);
            // The rebound's slide along the surface; the pieces keep a
            // bounded share of it.
            float incomingAlongNormal = Dot(in reboundVelocity, in unitNormal);
            BloodFXGibVec3 contactDrift = new BloodFXGibVec3(
                reboundVelocity.X - unitNormal.X * incomingAlongNormal,
                reboundVelocity.Y - unitNormal.Y * incomingAlongNormal,
                reboundVelocity.Z - unitNormal.Z * incomingAlongNormal);
            BloodFXGibVec3 carried = contactDrift.Scale(TangentialCarryFraction).ClampMagnitude(MaxTangentialCarry);
            bool upSurface = Math.Abs(unitNormal.Y) < WallNormalUpLimit;

            // The draws per piece come in a fixed order: u, v, depth, heading, plane burst, normal
            // burst, then the wall lift only on walls. Reordering them, or making another draw
            // conditional, changes every later piece for the same seed. The same holds for the
            // extra wall draw, so floor and wall layouts diverge after the first piece.
            BloodFXGibRandom random = new BloodFXGibRandom(seed ^ CorpseLaunchSalt);
            for (int i = 0; i < count; i++)
            {
                BloodFXGibPieceSpec spec = into[i];
                Band(spec.Category, out float planeMin, out float planeMax,
                     out float normalMin, out float normalMax);

                // Two-dimensional offset confined to a half-metre circle on
                // the tangent plane plus up to 0.22 m of outward depth.
                float u = random.Range(-ClusterPlaneRadius, ClusterPlaneRadius);
                float v = random.Range(-ClusterPlaneRadius, ClusterPlaneRadius);
                float depth = random.Range(0f, ClusterOutwardDepth);
                BloodFXGibVec3 position = new BloodFXGibVec3(
                    tangentU.X * u + tangentV.X * v + unitNormal.X * depth,
                    tangentU.Y * u + tangentV.Y * v + unitNormal.Y * depth,
                    tangentU.Z * u + tangentV.Z * v + unitNormal.Z * depth);

                // A random heading on the tangent basis, the bursts scaled by
                // the rebound's strength, the normal's share, the carried
                // drift, and the wall lift only on walls.
                float heading = random.Range(0f, TwoPi);
                float tangentBurst = random.Range(planeMin, planeMax) * strength;
                float normalBurst = random.Range(normalMin, normalMax) * strength;
                float wallLift = upSurface
                    ? random.Range(WallUpLiftMin, WallUpLiftMax) * strength
                    : 0f;

                float cosH = (float)Math.Cos(heading);
                float sinH = (float)Math.Sin(heading);
                float hx = (tangentU.X * cosH + tangentV.X * sinH) * tangentBurst
                         + unitNormal.X * normalBurst + carried.X;
                float hy = (tangentU.Y * cosH + tangentV.Y * sinH) * tangentBurst
                         + unitNormal.Y * normalBurst + carried.Y + wallLift;
                float hz = (tangentU.Z * cosH + tangentV.Z * sinH) * tangentBurst
                         + unitNormal.Z * normalBurst + carried.Z;

                // Every piece leaves the surface at least MinPieceNormalSpeed
                // along the normal.
                float alongNormal = hx * unitNormal.X + hy * unitNormal.Y + hz * unitNormal.Z;
                // Example: a piece whose velocity along the normal is 0.4 gets 1.1 added along the
                // normal, bringing it to exactly 1.5.
                if (alongNormal < MinPieceNormalSpeed)
                {
                    float pushUp = MinPieceNormalSpeed - alongNormal;
                    hx += unitNormal.X * pushUp;
                    hy += unitNormal.Y * pushUp;
                    hz += unitNormal.Z * pushUp;
                }

                into[i] = new BloodFXGibPieceSpec(spec.Category, spec.Variant, position,
                    new BloodFXGibVec3(hx, hy, hz), spec.Spin);
            }

            return count;
        }

        // Why a corpse did or did not gib, phrased for the host's log.
        internal static string Explain(BloodFXGibCorpseVerdict verdict)
        {
            switch (verdict)
            {
                case BloodFXGibCorpseVerdict.Accepted:
                    return "accepted";
                case BloodFXGibCorpseVerdict.NotHost:
                    return "only the host authorizes post-death corpse impact gibs";
                case BloodFXGibCorpseVerdict.Unavailable:
                    return "BloodFX is off here or the gib assets are not loaded";
                case BloodFXGibCorpseVerdict.NoPolicy:
                    return "the host grants no gib deaths now";
                case BloodFXGibCorpseVerdict.BadSlot:
                    return "the player slot is out of range";
                case BloodFXGibCorpseVerdict.BadSourceKey:
                    return "the source key must be 1-32 characters of A-Z a-z 0-9 . _ -";
                case BloodFXGibCorpseVerdict.BadGeometry:
                    return "the impact point, normal or velocity is invalid";
                case BloodFXGibCorpseVerdict.NoCorpse:
                    return "the slot has no active intact corpse";
                case BloodFXGibCorpseVerdict.CorpseHeld:
                    return "the corpse is currently held by a player or enemy";
                case BloodFXGibCorpseVerdict.AlreadyGibbed:
                    return "that death was already gibbed";
                case BloodFXGibCorpseVerdict.SourceOff:
                    return "the host's rule for that source is Off";
                case BloodFXGibCorpseVerdict.KindNotAllowed:
                    return "the host's rule for that source allows neither Full nor Partial";
                case BloodFXGibCorpseVerdict.NoCapablePeers:
                    return "the lobby or corpse cannot show any allowed kind";
                // ChanceMissed and any verdict not listed above share this text.
                default:
                    return "the source chance roll missed";
            }
        }

        // An orthonormal (tangentU, tangentV) basis on the surface plane.
        private static void BuildSurfaceBasis(in BloodFXGibVec3 unitNormal, out BloodFXGibVec3 tangentU,
            out BloodFXGibVec3 tangentV)
        {
            // The helper is world up unless the normal is within about 26° of vertical (|Y| ≥
            // 0.9). This keeps the cross product away from two near-parallel vectors.
            BloodFXGibVec3 helper = Math.Abs(unitNormal.Y) < 0.9f
                ? new BloodFXGibVec3(0f, 1f, 0f)
                : new BloodFXGibVec3(1f, 0f, 0f);
            BloodFXGibVec3 firstTangent = Cross(in helper, in unitNormal);
            float firstLength = firstTangent.Magnitude;
            // A near-zero cross product is left unscaled rather than divided by a tiny length.
            float invFirst = firstLength > MinNormalSqrMagnitude ? 1f / firstLength : 1f;
            tangentU = new BloodFXGibVec3(firstTangent.X * invFirst, firstTangent.Y * invFirst,
                firstTangent.Z * invFirst);
            // Given a unit normal and a unit tangentU perpendicular to it, this cross product is
            // already unit length and completes the basis.
            tangentV = Cross(in unitNormal, in tangentU);
        }

        private static float Dot(in BloodFXGibVec3 a, in BloodFXGibVec3 b)
        {
            return a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        }

        private static BloodFXGibVec3 Cross(in BloodFXGibVec3 a, in BloodFXGibVec3 b)
        {
            return new BloodFXGibVec3(
                a.Y * b.Z - a.Z * b.Y,
                a.Z * b.X - a.X * b.Z,
                a.X * b.Y - a.Y * b.X);
        }

        private static void Band(BloodFXGibCategory category,
            out float planeMin, out float planeMax, out float normalMin, out float normalMax)
        {
            switch (category)
            {
                case BloodFXGibCategory.ArmLeft:
                case BloodFXGibCategory.ArmRight:
                case BloodFXGibCategory.LegLeft:
                case BloodFXGibCategory.LegRight:
                    planeMin = LimbPlaneMin; planeMax = LimbPlaneMax;
                    normalMin = LimbNormalMin; normalMax = LimbNormalMax; return;
                case BloodFXGibCategory.Chunk:
                    planeMin = ChunkPlaneMin; planeMax = ChunkPlaneMax;
                    normalMin = ChunkNormalMin; normalMax = ChunkNormalMax; return;
                // Every category not named above, including any added later, takes the trunk band.
                default:
                    planeMin = TrunkPlaneMin; planeMax = TrunkPlaneMax;
                    normalMin = TrunkNormalMin; normalMax = TrunkNormalMax; return;
            }
        }

        // The index-th (0-based) set bit of limbs, ascending from the head.
        private static BloodFXGibPartialLimb NthBit(BloodFXGibPartialLimb limbs, int index)
        {
            for (int bit = 0; bit < 5; bit++)
            {
                BloodFXGibPartialLimb flag = (BloodFXGibPartialLimb)(byte)(1 << bit);
                if ((limbs & flag) == 0)
                {
                    continue;
                }

                if (index == 0)
                {
                    return flag;
                }

                index--;
            }

            // This is reached only when the index is at or past the number of set bits.
            return BloodFXGibPartialLimb.None;
        }

        // The cosine of the angle between a limb's direction and the aim
        // direction.
        private static double Alignment(int bit, in BloodFXGibVec3 aim, double speed)
        {
            BloodFXGibVec3 limb = LimbDirections[bit];
            double limbMagnitude = limb.Magnitude;
            double dot = (double)limb.X * aim.X + (double)limb.Y * aim.Y + (double)limb.Z * aim.Z;
            // Dividing by the limb's own length keeps this a cosine, because the table entries are
            // only near unit length (0.64² + 0.77² = 1.0025). The caller guarantees that speed is
            // above zero.
            return dot / (limbMagnitude * speed);
        }

        private static BloodFXGibCorpseDecision Refused(BloodFXGibCorpseVerdict verdict,
            string canonicalKey = "")
        {
            return new BloodFXGibCorpseDecision(verdict, BloodFXGibKind.None, canonicalKey,
                BloodFXGibPartialLimb.None);
        }
    }

    // Host-scaled player-corpse gib piece counts and their clamps.
    internal static class BloodFXGibCounts
    {
        internal const int MaxSurvivorsCap = 6;
        internal const int MaxChunksCap = 16;
        internal const int DefaultMaxSurvivors = 6;
        internal const int DefaultMaxChunks = 14;

        // An out-of-range host value does not fail the corpse: it is limited
        // to zero and the cap instead.
        internal static int ClampSurvivors(int max)
        {
            return Clamp(max, MaxSurvivorsCap);
        }

        internal static int ClampChunks(int max)
        {
            return Clamp(max, MaxChunksCap);
        }

        // The floor under a max-derived minimum: half the max, rounded up
        // (max 1 -> 1, 2 -> 1, 6 -> 3, 14 -> 7). Zero for a disabled
        // (zero-clamped) max.
        internal static int MinFor(int max)
        {
            return max <= 0 ? 0 : (max + 1) / 2;
        }

        // The close-blast floor: the upper half of the range between
        // MinFor(max) and max, rounded up. Zero for a disabled max.
        internal static int BlastMinChunks(int max)
        {
            return max <= 0 ? 0 : (MinFor(max) + max + 1) / 2;
        }

        private static int Clamp(int max, int cap)
        {
            // Example: -3 becomes 0, and a host value of 20 chunks becomes 16.
            if (max < 0)
            {
                return 0;
            }

            return max > cap ? cap : max;
        }
    }

    // Per-death cap on the decals a player-corpse detonation may take: each
    // death gets half the world decal cap, tracked in a small ring of recent
    // deaths. Floor spots leave WallReserve of the share for the other kinds.
    internal sealed class BloodFXGibDecalShare
    {
        internal const int WallReserve = 4;
        internal const int Capacity = 8;
        private const int KindCount = 3;

        private readonly uint[] _deaths = new uint[Capacity];
        private readonly int[] _shares = new int[Capacity];
        private readonly int[] _used = new int[Capacity];
        private readonly int[] _byKind = new int[Capacity * KindCount];
        private int _next;

        // Half the per-map decal cap. Zero for a zero cap.
        internal static int ShareFor(int worldDecalCap)
        {
            return worldDecalCap <= 0 ? 0 : worldDecalCap / 2;
        }

        // Open a death's share; the oldest beyond the ring is forgotten.
        // Opening the same death twice is a no-op.
        internal void Open(uint deathId, int worldDecalCap)
        {
            // Zero is never opened, which lets IndexOf treat zero as "absent". A duplicate open
            // keeps the existing counters.
            if (deathId == 0 || IndexOf(deathId) >= 0)
            {
                return;
            }

            // The ring overwrites the slot at _next whether or not it is in use, so the ninth open
            // death evicts the first.
            int slot = _next;
            _next = (_next + 1) % Capacity;
            _deaths[slot] = deathId;
            _shares[slot] = ShareFor(worldDecalCap);
            _used[slot] = 0;
            for (int k = 0; k < KindCount; k++)
            {
                _byKind[slot * KindCount + k] = 0;
            }
        }

        internal int Available(uint deathId, BloodFXGibDecalKind kind)
        {
            int slot = IndexOf(deathId);
            if (slot < 0)
            {
                return 0;
            }

            // Used counts every kind together. Floor spots therefore stop once total use reaches
            // share minus 4, while other kinds can spend the rest. Example: with a share of 20 and
            // 17 used, floor spots get 0 and walls get 3. A share of 4 or less gives floor spots
            // nothing.
            int ceiling = kind == BloodFXGibDecalKind.FloorSpot
                ? _shares[slot] - WallReserve
                : _shares[slot];
            int available = ceiling - _used[slot];
            return available < 0 ? 0 : available;
        }

        // Draws one of the death's allowance. False once the allowance is
        // spent or for a death that was never opened.
        internal bool TryTake(uint deathId, BloodFXGibDecalKind kind)
        {
            if (Available(deathId, kind) <= 0)
            {
                return false;
            }

            int slot = IndexOf(deathId);
            _used[slot] = _used[slot] + 1;
            // The kind's numeric value selects its counter within the slot, so it must be between
            // 0 and 2.
            _byKind[slot * KindCount + (int)kind] = _byKind[slot * KindCount + (int)kind] + 1;
            return true;
        }

        // Diagnostics / tests.
        internal int Share(uint deathId)
        {
            int slot = IndexOf(deathId);
            return slot >= 0 ? _shares[slot] : 0;
        }
        internal int Used(uint deathId)
        {
            int slot = IndexOf(deathId);
            return slot >= 0 ? _used[slot] : 0;
        }
        internal int Count(uint deathId, BloodFXGibDecalKind kind)
        {
            int slot = IndexOf(deathId);
            return slot >= 0 ? _byKind[slot * KindCount + (int)kind] : 0;
        }

        internal void Clear()
        {
            // Zeroing the ids makes every lookup miss, because IndexOf rejects zero.
            Array.Clear(_deaths, 0, Capacity);
            Array.Clear(_shares, 0, Capacity);
            Array.Clear(_used, 0, Capacity);
            Array.Clear(_byKind, 0, _byKind.Length);
            _next = 0;
        }

        private int IndexOf(uint deathId)
        {
            if (deathId == 0)
            {
                return -1;
            }

            for (int i = 0; i < Capacity; i++)
            {
                if (_deaths[i] == deathId)
                {
                    return i;
                }
            }

            return -1;
        }
    }

    // Host-side dedupe of which player corpses already ran their one gib
    // attempt. A capped FIFO ring: the oldest death falls off when full.
    internal sealed class BloodFXGibDedupe
    {
        internal const int Capacity = 32;

        private readonly uint[] _ids = new uint[Capacity];
        private int _next;
        private int _count;

        internal int Count => _count;

        internal bool Contains(uint deathId)
        {
            // Only the first _count entries are scanned. This works because the ring fills from
            // index 0 before it wraps. TryAdd never stores zero, so Contains(0) is always false.
            for (int i = 0; i < _count; i++)
            {
                if (_ids[i] == deathId)
                {
                    return true;
                }
            }

            return false;
        }

        // Records the death; false if it was already present.
        internal bool TryAdd(uint deathId)
        {
            if (deathId == 0 || Contains(deathId))
            {
                return false;
            }

            // Once 32 deaths are held, the next add overwrites the oldest. The 33rd death replaces
            // the first one added, which can then gib again.
            _ids[_next] = deathId;
            _next = (_next + 1) % Capacity;
            if (_count < Capacity)
            {
                _count++;
            }

            return true;
        }

        internal void Clear()
        {
            // Stale ids stay in the array but are hidden because _count is zero.
            _next = 0;
            _count = 0;
        }
    }
}
