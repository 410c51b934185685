/*
 * Pools physical gib pieces and carries each one from launch to rest and back into its pool. Every
 * spawn path (body death, corpse detonation, saved-pose restore, loose piece, spill) first
 * re-reads the prefab tables from the loaded kit, then gets pieces through Take, which reuses a
 * banked copy or builds one with Create, and hands them to Launch or poses them in place. Tick
 * runs once per frame: it writes deferred report lines, retires pieces whose lifetime has run out,
 * settles slow or long-flying ones through Simulate and Settle, and shrinks pieces in their last
 * seconds. All state is static and shared: Live with _liveCount holds the active pieces, Free
 * banks inactive ones per prefab, and _root parents them, and losing _root makes ForgetPool drop
 * both. Return and Bank restore the authored mesh, collider and materials before a piece goes back
 * on its stack, so a custom suit visual never carries into the next use.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using UnityEngine;

namespace TelviVia.Experience.BloodFX
{
    /// <summary>
    /// Pooled gib pieces that fly, hit, and settle: launched for a death, a corpse detonation, a loose limb,
    /// or a spill, and parked in the ship when they come to rest inside it. Pooled pieces are parented to a
    /// root that survives scene loads, and every reset path returns pieces home.
    /// </summary>
    /// <remarks>
    /// Every pooled piece is built once by instantiating the authored prefab and then normalizing the copy:
    ///  - its whole hierarchy moves to the gib layer with its tags cleared;
    ///  - its root collider is forced non-trigger and scoped with include and exclude layers;
    ///  - it gains a kinematic Rigidbody with gravity left on, and an impact probe.
    /// A settled piece goes kinematic with its collider off; one that rests inside the ship becomes a child
    /// of the elevator and travels with it.
    /// </remarks>
    internal static class BloodFXGibPieces
    {
        /// <summary>
        /// Pool ceiling. Take recycles the oldest living piece when it is full.
        /// </summary>
        internal const int MaxLivePieces = 176;

        /// <summary>
        /// The layer every pooled piece's hierarchy is forced onto.
        /// </summary>
        internal const int GibLayer = 12;

        /// <summary>
        /// Bit masks written to every piece collider's includeLayers and excludeLayers in Create;
        /// each term sets one layer bit.
        /// </summary>
        private const int IncludeLayers = (1 << 24) | (1 << 25) | (1 << 28) | (1 << 29);
        private const int ExcludeLayers = (1 << 9) | (1 << 20) | (1 << 30);
        /// <summary>
        /// Written to each collider's layerOverridePriority so the include and exclude masks above
        /// take effect for the piece.
        /// </summary>
        private const int LayerOverridePriority = 1;
        /// <summary>
        /// Name of the DontDestroyOnLoad holder that EnsureRoot builds and that every banked piece
        /// is parented under.
        /// </summary>
        private const string RootName = "TelviVia_BloodFXGibs";
        /// <summary>
        /// Tag that PrepareHierarchy writes onto the root and every descendant of a new piece.
        /// </summary>
        private const string UntaggedTag = "Untagged";
        private const string LogPrefix = "[TelviVia.BloodFX.Gib] ";

        /// <summary>
        /// A settled gib is parked: its rigidbody goes kinematic and its collider turns off.
        /// </summary>
        private const float SettleSpeed = 0.05f;
        /// <summary>
        /// Seconds a flying piece must stay below SettleSpeed without a break before Simulate parks
        /// it; any faster frame resets SlowFor to zero.
        /// </summary>
        private const float SettleAfterSeconds = 1f;
        /// <summary>
        /// Age cap on flight: a piece this old is settled even if it is still moving and its body
        /// is awake.
        /// </summary>
        private const float MaxFlightSeconds = 6f;
        /// <summary>
        /// Final stretch of a piece's lifetime during which Tick scales it linearly to zero. For
        /// example, with 0.75 s left the scale is half of ShrinkFrom. LendWarmDraw also uses this
        /// value to centre its grid rows vertically.
        /// </summary>
        private const float ShrinkSeconds = 1.5f;
        /// <summary>
        /// Cap on each piece's Rigidbody.maxAngularVelocity, set once in Create.
        /// </summary>
        private const float MaxAngularSpeed = 20f;
        /// <summary>
        /// Cap on each piece's Rigidbody.maxDepenetrationVelocity, set once in Create.
        /// </summary>
        private const float MaxDepenetrationSpeed = 1f;

        /// <summary>
        /// How far above the feet the burst effects play.
        /// </summary>
        private const float BurstHeight = 1.6f;

        /// <summary>
        /// A heading whose squared length is not above this counts as no heading.
        /// </summary>
        private const float MinSpillHeadingSqr = 0.0001f;

        /// <summary>
        /// Count of filled slots at the front of Reports still waiting to be written. OpenReport
        /// keeps it at most Reports.Length, which is 8.
        /// </summary>
        private static int _pendingReports;
        /// <summary>
        /// Latch so the bad-prefab warning in Create is logged only once, however many prefabs
        /// fail.
        /// </summary>
        private static bool _badPrefabWarned;
        /// <summary>
        /// Number of valid entries at the front of FleshChunkVariants; zero means
        /// ResolveChunkVariant passes variants through unchanged.
        /// </summary>
        private static int _fleshChunkVariantCount;
        /// <summary>
        /// Holder for all pooled pieces. Unity's null comparison is also true once the holder has
        /// been destroyed, which Tick and ReturnAll treat as "rebuild the pool".
        /// </summary>
        private static Transform _root;
        /// <summary>
        /// Live[0.._liveCount) holds the active pieces with no gaps; RemoveLive keeps it packed by
        /// swapping, so the order carries no meaning.
        /// </summary>
        private static int _liveCount;
        /// <summary>
        /// Incremented in Take and stamped on each piece as it goes live; OldestLive compares these
        /// stamps, and WriteReport uses one to tell whether its first piece was reused.
        /// </summary>
        private static uint _serial;

        /// <summary>
        /// Fixed-size live set; its length is the pool ceiling that Take enforces.
        /// </summary>
        private static readonly Piece[] Live = new Piece[MaxLivePieces];
        /// <summary>
        /// Banked pieces keyed by the prefab they were copied from. A stack may still hold pieces
        /// whose instance was destroyed; Take and LendWarmDraw skip those as they pop.
        /// </summary>
        private static readonly Dictionary<GameObject, Stack<Piece>> Free = new Dictionary<GameObject, Stack<Piece>>();
        /// <summary>
        /// Per-category prefab arrays from the kit, indexed by the category value; a null entry
        /// means the category has no prefabs.
        /// </summary>
        private static readonly GameObject[][] Prefabs = new GameObject[8][];
        /// <summary>
        /// Variant count per category, kept in step with Prefabs by SetCategory and passed to the
        /// layout, spill and prewarm planners.
        /// </summary>
        private static readonly int[] VariantCounts = new int[8];
        /// <summary>
        /// Indices of chunk variants that have no suit material slot; its 32 slots cap how many
        /// chunk variants are examined.
        /// </summary>
        private static readonly int[] FleshChunkVariants = new int[32];
        /// <summary>
        /// Scratch spec buffer that the layout planners fill; the count they return says how many
        /// entries are valid.
        /// </summary>
        private static readonly BloodFXGibPieceSpec[] Specs = new BloodFXGibPieceSpec[22];
        /// <summary>
        /// Instance names indexed by category value; the order matches the indices that WriteReport
        /// labels (1 armL through 7 pelvis, 5 chunk).
        /// </summary>
        private static readonly string[] Names =
        {
            "BloodFX_Gib_Head",
            "BloodFX_Gib_ArmL",
            "BloodFX_Gib_ArmR",
            "BloodFX_Gib_LegL",
            "BloodFX_Gib_LegR",
            "BloodFX_Gib_Chunk",
            "BloodFX_Gib_Torso",
            "BloodFX_Gib_Pelvis",
        };
        /// <summary>
        /// Eight reusable report objects, kept as a queue whose pending entries sit at the front.
        /// </summary>
        private static readonly PieceReport[] Reports = CreateReports(8);
        /// <summary>
        /// Pieces lent to a warm-draw rig. While lent they are in neither Live nor Free, so Tick
        /// never touches them until ReturnWarmDraw banks them.
        /// </summary>
        private static readonly List<Piece> WarmLent = new List<Piece>();
        /// <summary>
        /// Scratch buffer that BloodFXGibSpillLayout.Select fills for SpawnSpill.
        /// </summary>
        private static readonly BloodFXGibSpillChunk[] SpillChunks = new BloodFXGibSpillChunk[8];

        /// <summary>
        /// Number of pieces in the live set; banked and warm-lent pieces are not counted.
        /// </summary>
        internal static int LiveCount { get { return _liveCount; } }

        /// <summary>
        /// Whether any live piece currently draws the given mesh.
        /// </summary>
        internal static bool IsUsingMesh(Mesh mesh)
        {
            // A null mesh matches nothing, so the scan is skipped.
            if (mesh == null)
            {
                return false;
            }
            // Only live pieces are scanned, so banked and warm-lent copies never make a mesh count
            // as in use.
            for (int i = 0; i < _liveCount; i++)
            {
                Piece piece = Live[i];
                // The comparison is by reference on sharedMesh, so a mesh placed by
                // ApplyCustomPiece counts while its piece is live.
                if (piece != null && piece.Instance != null && piece.Filter != null
                    && ReferenceEquals(piece.Filter.sharedMesh, mesh))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Launch the gib set for one body death: a blast when the killing force qualifies, the seed's
        /// layout otherwise.
        /// </summary>
        /// <remarks>
        /// Pieces spawn around the feet with their impact probe armed; when the gib kit prefabs are missing
        /// nothing launches and one line is logged. The burst, the wall pass of a blast and the burst audio
        /// play with the pieces, and a report line is written a frame later.
        /// </remarks>
        internal static void Spawn(in BloodFXGibOutcome outcome, int playerSlot = -1)
        {
            {
                // Start of the stage timing; every exit path hands stageStart to
                // BloodFXGibFrameCost.End.
                long stageStart = Stopwatch.GetTimestamp();
                // The prefab tables are re-read on every spawn, so a kit that loads later is
                // picked up without any other call.
                if (!RefreshPrefabs())
                {
                    BloodFXBootstrap.Log?.LogInfo(
                        LogPrefix + "Gib death #" + outcome.DeathId + ": no pieces (this machine has no complete gib kit).");
                    BloodFXGibFrameCost.End(BloodFXGibFrameCost.Stage.Pieces, stageStart);
                    return;
                }

                // Every spec offset, velocity and spin is given relative to the body, and the yaw
                // rotation about the vertical axis below maps it into the world.
                Vector3 feet = ToVector(outcome.Position);
                Quaternion yaw = Quaternion.Euler(0f, outcome.Yaw, 0f);
                UnityEngine.Material suit;
                BloodFXProceduralSuitKit.ProceduralAvatarGibKit customKit;
                // A custom kit takes priority. Its suit stays null, non-chunk pieces get the kit's
                // visuals, and chunks are limited to flesh variants further down.
                bool customSuit = BloodFXProceduralSuitKit.TryGetKit(playerSlot, outcome.SuitId, out customKit);
                suit = customSuit ? null : ResolveSuit(outcome.SuitId);
                float now = Time.time;

                // The layout is chosen by whether the body's velocity qualifies as a blast. Select
                // fills Specs and returns how many entries are valid.
                bool blast = BloodFXGibBlast.IsBlast(outcome.Velocity);
                int requested = BloodFXGibLayout.Select(
                    outcome.Seed, VariantCounts, outcome.SurvivorMax, outcome.ChunkMax, Specs, blast);
                BloodFXGibVec3 source;
                // Apply may rewrite the specs for a blast and reports whether it did, along with
                // the blast source offset; only its result, blasted, steers the rest of the burst.
                bool blasted = BloodFXGibBlast.Apply(outcome.Seed, outcome.Yaw, outcome.Velocity, Specs, requested, out source);
                Vector3 inherited;
                // Only the layout path gives every piece the body's inherited velocity; blasted
                // pieces get none.
                if (!blasted)
                {
                    inherited = ToVector(BloodFXGibLayout.InheritedVelocity(outcome.Velocity));
                }
                else
                {
                    inherited = Vector3.zero;
                }
                // The report slot is reserved before any piece is taken, but it is only committed
                // at the end, when _pendingReports is incremented after at least one launch.
                PieceReport report = OpenReport();
                long pieceStart = Stopwatch.GetTimestamp();
                int launched = 0;
                for (int i = 0; i < requested; i++)
                {
                    BloodFXGibPieceSpec spec = Specs[i];
                    BloodFXProceduralSuitKit.PieceVisual customPiece = default(BloodFXProceduralSuitKit.PieceVisual);
                    // Under a custom kit, a body-part category the kit lacks is skipped outright
                    // instead of falling back to the authored mesh; chunks always go ahead.
                    if (customSuit && spec.Category != BloodFXGibCategory.Chunk && !customKit.TryGetPiece(spec.Category, out customPiece))
                    {
                        continue;
                    }
                    // With no suit material to dress them (a custom kit or an unresolved suit),
                    // chunks are remapped onto flesh-only variants, so none shows a suit slot left
                    // at its authored material.
                    int variant = spec.Category == BloodFXGibCategory.Chunk
                        ? ResolveChunkVariant(spec.Variant, customSuit || suit == null)
                        : spec.Variant;
                    // Take returns null for a missing prefab or a failed Create. That spec still
                    // counts in requested but not in launched.
                    Piece piece = Take(spec.Category, variant);
                    if (piece == null)
                    {
                        continue;
                    }
                    // The custom visual goes on before Launch, so Launch sees CustomApplied and
                    // leaves these materials alone.
                    if (customSuit && spec.Category != BloodFXGibCategory.Chunk)
                    {
                        ApplyCustomPiece(piece, in customPiece);
                    }
                    // For example, feet (10,0,5), yaw 90 and offset (0,1,1): the rotation turns
                    // the offset into (1,1,0), so the piece starts at (11,1,5).
                    Vector3 worldPosition = feet + yaw * ToVector(spec.Offset);
                    // The spec velocity is rotated into the world first; the inherited body
                    // velocity is already in world space and is added afterwards.
                    Vector3 worldVelocity = yaw * ToVector(spec.Velocity) + inherited;
                    Launch(piece, outcome.DeathId, worldPosition, yaw, worldVelocity, yaw * ToVector(spec.Spin), outcome.LifetimeSeconds, suit, now);
                    report.Categories[(int)spec.Category]++;
                    // The post-increment makes this true only for the first piece launched, whose
                    // pose and speed the deferred report line reads back.
                    if (launched++ == 0)
                    {
                        report.First = piece;
                        report.FirstSerial = piece.Serial;
                        report.FirstPosition = worldPosition;
                        report.FirstSpeed = worldVelocity.magnitude;
                    }
                }
                long piecesTicks = Stopwatch.GetTimestamp() - pieceStart;
                Vector3 burstAt = feet + Vector3.up * BurstHeight;
                // The burst heading is the body velocity for a blast. Otherwise it is the
                // inherited velocity if its squared length is above the threshold, or straight up
                // if not. For example, an inherited (0.005,0,0) has squared length 0.000025 and
                // yields up.
                Vector3 spillHeading = blasted ? ToVector(outcome.Velocity) : inherited.sqrMagnitude > MinSpillHeadingSqr ? inherited : Vector3.up;
                // The decal share for this death is opened before the burst and the wall pass, the
                // same order SpawnCorpseDetonation and SpawnSpill use.
                BloodFXDirector.OpenGibDecalShare(outcome.DeathId);
                BloodFXDirector.PlayGibBurst(outcome.DeathId, burstAt, spillHeading);
                // These tick counts are read right after PlayGibBurst, which is the call that
                // records them.
                long decalTicks = BloodFXDirector.LastGibRingTicks;
                long plumeTicks = BloodFXDirector.LastGibPlumeTicks;
                long wallStart = Stopwatch.GetTimestamp();
                // Only a blast gets a wall pass, running from the burst point toward the rotated
                // blast source.
                if (blasted)
                {
                    BloodFXDirector.PlayGibWallPass(
                        outcome.DeathId, outcome.Seed, burstAt, feet, feet + yaw * ToVector(source), spillHeading);
                }
                long wallEnd = Stopwatch.GetTimestamp();
                long wallTicks = wallEnd - wallStart;
                BloodFXGibAudio.PlayBurst(burstAt);
                long audioTicks = Stopwatch.GetTimestamp() - wallEnd;
                BloodFXBootstrap.Trace(
                    "Gib: death #" + outcome.DeathId + " burst " + launched + " piece(s) at "
                    + BloodFXDirector.Format(feet) + ".");
                long totalTicks = Stopwatch.GetTimestamp() - stageStart;
                BloodFXGibFrameCost.End(BloodFXGibFrameCost.Stage.Pieces, stageStart);
                // A per-death sampler is opened here; Tick calls SampleFrames on later frames
                // while any sampler is pending.
                BloodFXGibFrameCost.OpenSampler(outcome.DeathId);
                // A burst that launched nothing writes no deferred report, so this line is the whole record
                // of why no gib spawned, naming the two causes.
                if (launched == 0)
                {
                    BloodFXBootstrap.Log?.LogInfo(
                        LogPrefix + "Gib death #" + outcome.DeathId + ": no pieces launched at "
                        + BloodFXDirector.Format(feet) + " ("
                        + (requested == 0
                            ? "the layout drew none at maxima " + outcome.SurvivorMax + "/" + outcome.ChunkMax
                            : "none of " + requested + " piece(s) had a usable prefab")
                        + ")." + FormatStageMs(piecesTicks, decalTicks, wallTicks, plumeTicks, audioTicks, totalTicks));
                    return;
                }
                // The report is filled only after the zero-launch exit, so an empty burst leaves
                // its slot free for the next OpenReport.
                report.DeathId = outcome.DeathId;
                // WriteDueReports writes a report only once the frame count is greater than this,
                // which keeps the line off the launch frame.
                report.Frame = Time.frameCount;
                report.Blast = blasted;
                // The rotated blast source; WriteReport prints it only in blast mode.
                report.Origin = feet + yaw * ToVector(source);
                report.BodySpeed = outcome.Velocity.Magnitude;
                report.Feet = feet;
                report.Launched = launched;
                report.Requested = requested;
                report.PiecesTicks = piecesTicks;
                report.DecalTicks = decalTicks;
                report.WallTicks = wallTicks;
                report.PlumeTicks = plumeTicks;
                report.AudioTicks = audioTicks;
                report.TotalTicks = totalTicks;
                // Committing the slot; until this point OpenReport would hand the same object out
                // again.
                _pendingReports++;
            }
        }

        /// <summary>
        /// Launch the gib set for a corpse detonation at its impact point.
        /// Same stage timing, diagnostics, and report as Spawn.
        /// </summary>
        internal static void SpawnCorpseDetonation(in BloodFXGibCorpseDetonation detonation)
        {
            {
                long stageStart = Stopwatch.GetTimestamp();
                if (!RefreshPrefabs())
                {
                    BloodFXBootstrap.Log?.LogInfo(
                        LogPrefix + "Corpse detonation #" + detonation.DeathId + ": no pieces (this machine has no complete gib kit).");
                    BloodFXGibFrameCost.End(BloodFXGibFrameCost.Stage.Pieces, stageStart);
                    return;
                }

                // The impact normal is normalized first, and the detonation centre is derived from
                // the impact point along it.
                BloodFXGibVec3 normal = BloodFXGibCorpsePlan.NormalizeNormal(detonation.ImpactNormal);
                BloodFXGibVec3 center = BloodFXGibCorpsePlan.DetonationCenter(detonation.ImpactPoint, normal);
                // Here feet is the detonation centre, not the body's feet; the burst, wall pass
                // and audio all play from it.
                Vector3 feet = ToVector(center);
                Quaternion yaw = Quaternion.Euler(0f, detonation.Yaw, 0f);
                UnityEngine.Material suit;
                BloodFXProceduralSuitKit.ProceduralAvatarGibKit customKit;
                bool customSuit = BloodFXProceduralSuitKit.TryGetKit(detonation.Slot, detonation.SuitId, out customKit);
                suit = customSuit ? null : ResolveSuit(detonation.SuitId);
                float now = Time.time;

                // LayoutPieces fills Specs from the normal and the launch velocity, and its
                // offsets and velocities are used unrotated below, unlike in Spawn.
                int requested = BloodFXGibCorpsePlan.LayoutPieces(
                    detonation.Seed,
                    normal,
                    detonation.LaunchVelocity,
                    VariantCounts,
                    detonation.SurvivorMax,
                    detonation.ChunkMax,
                    Specs);
                PieceReport report = OpenReport();
                long pieceStart = Stopwatch.GetTimestamp();
                int launched = 0;
                for (int i = 0; i < requested; i++)
                {
                    BloodFXGibPieceSpec spec = Specs[i];
                    BloodFXProceduralSuitKit.PieceVisual customPiece = default(BloodFXProceduralSuitKit.PieceVisual);
                    if (customSuit && spec.Category != BloodFXGibCategory.Chunk && !customKit.TryGetPiece(spec.Category, out customPiece))
                    {
                        continue;
                    }
                    int variant = spec.Category == BloodFXGibCategory.Chunk
                        ? ResolveChunkVariant(spec.Variant, customSuit || suit == null)
                        : spec.Variant;
                    Piece piece = Take(spec.Category, variant);
                    if (piece == null)
                    {
                        continue;
                    }
                    if (customSuit && spec.Category != BloodFXGibCategory.Chunk)
                    {
                        ApplyCustomPiece(piece, in customPiece);
                    }
                    // Neither the offset nor the velocity is rotated by yaw, and no inherited
                    // velocity is added; only the spin is rotated.
                    Vector3 worldPosition = feet + ToVector(spec.Offset);

                    Vector3 worldVelocity = ToVector(spec.Velocity);
                    Launch(piece, detonation.DeathId, worldPosition, yaw, worldVelocity, yaw * ToVector(spec.Spin), detonation.LifetimeSeconds, suit, now);
                    report.Categories[(int)spec.Category]++;
                    if (launched++ == 0)
                    {
                        report.First = piece;
                        report.FirstSerial = piece.Serial;
                        report.FirstPosition = worldPosition;
                        report.FirstSpeed = worldVelocity.magnitude;
                    }
                }
                long piecesTicks = Stopwatch.GetTimestamp() - pieceStart;

                Vector3 launchVelocity = ToVector(detonation.LaunchVelocity);
                // The spill heading is the launch velocity when it has length, otherwise the
                // surface normal.
                Vector3 spillHeading = launchVelocity.sqrMagnitude > MinSpillHeadingSqr
                    ? launchVelocity
                    : ToVector(normal);
                // A point one unit below the centre; it is passed as the wall pass's second point
                // and recorded as the report's Feet.
                Vector3 feetLine = feet - Vector3.up;
                BloodFXGibVec3 wallHeading = BloodFXGibCorpsePlan.WallPassHeading(normal, detonation.LaunchVelocity);
                Vector3 wallSourceLine = ToVector(wallHeading);
                BloodFXDirector.OpenGibDecalShare(detonation.DeathId);
                // The burst plays at the centre itself, without the BurstHeight lift used for body
                // deaths.
                BloodFXDirector.PlayGibBurst(detonation.DeathId, feet, spillHeading);
                long decalTicks = BloodFXDirector.LastGibRingTicks;
                long plumeTicks = BloodFXDirector.LastGibPlumeTicks;
                long wallStart = Stopwatch.GetTimestamp();
                // A detonation always runs the wall pass, toward the heading from WallPassHeading.
                BloodFXDirector.PlayGibWallPass(
                    detonation.DeathId, detonation.Seed, feet, feetLine, feet, wallSourceLine);
                long wallEnd = Stopwatch.GetTimestamp();
                long wallTicks = wallEnd - wallStart;

                BloodFXGibAudio.PlayBurst(feet);
                long audioTicks = Stopwatch.GetTimestamp() - wallEnd;
                BloodFXBootstrap.Trace(
                    "Gib: corpse detonation #" + detonation.DeathId + " burst " + launched + " piece(s) at "
                    + BloodFXDirector.Format(feet) + ".");
                long totalTicks = Stopwatch.GetTimestamp() - stageStart;
                BloodFXGibFrameCost.End(BloodFXGibFrameCost.Stage.Pieces, stageStart);
                BloodFXGibFrameCost.OpenSampler(detonation.DeathId);

                if (launched == 0)
                {
                    BloodFXBootstrap.Log?.LogInfo(
                        LogPrefix + "Corpse detonation #" + detonation.DeathId + ": no pieces launched at "
                        + BloodFXDirector.Format(feet) + " ("
                        + (requested == 0
                            ? "the layout drew none at maxima " + detonation.SurvivorMax + "/" + detonation.ChunkMax
                            : "none of " + requested + " piece(s) had a usable prefab")
                        + ")." + FormatStageMs(piecesTicks, decalTicks, wallTicks, plumeTicks, audioTicks, totalTicks));
                    return;
                }

                report.DeathId = detonation.DeathId;
                report.Frame = Time.frameCount;
                // A detonation is always reported in blast mode, with the centre as its origin.
                report.Blast = true;
                report.Origin = feet;
                // BodySpeed here is the magnitude of the launch velocity.
                report.BodySpeed = detonation.LaunchVelocity.Magnitude;
                report.Feet = feetLine;
                report.Launched = launched;
                report.Requested = requested;
                report.PiecesTicks = piecesTicks;
                report.DecalTicks = decalTicks;
                report.WallTicks = wallTicks;
                report.PlumeTicks = plumeTicks;
                report.AudioTicks = audioTicks;
                report.TotalTicks = totalTicks;
                _pendingReports++;
            }
        }

        /// <summary>
        /// Bring a saved death's pieces back as settled, parked gibs at their saved poses, without
        /// launching them again.
        /// </summary>
        /// <remarks>
        /// Ship-local pieces are skipped when the elevator has no live transform. Returns the count respawned.
        /// </remarks>
        internal static int SpawnAtRest(BloodFXGibSnapshot.Entry entry)
        {
            {
                // A null entry or a missing kit restores nothing and returns 0.
                if (entry == null || !RefreshPrefabs())
                {
                    return 0;
                }

                // The elevator is resolved once and shared by every ship-local record in the
                // entry.
                Transform ship = ResolveElevator();
                UnityEngine.Material suit;
                BloodFXProceduralSuitKit.ProceduralAvatarGibKit customKit;
                // Slot -1 asks the kit lookup by suit id alone.
                bool customSuit = BloodFXProceduralSuitKit.TryGetKit(-1, entry.SuitId, out customKit);
                suit = customSuit ? null : ResolveSuit(entry.SuitId);
                float now = Time.time;
                int respawned = 0;
                for (int i = 0; i < entry.PieceCount; i++)
                {
                    BloodFXGibSnapshot.Piece record = entry.PieceAt(i);
                    int category = (int)record.Category;
                    // A saved variant past the current kit's variant count is skipped, since Take
                    // would find no prefab for it.
                    if (record.Variant >= VariantCounts[category])
                    {
                        continue;
                    }
                    // Ship-local poses can't be placed without the ship's transform, so those
                    // records are dropped.
                    if (record.ShipLocal && ship == null)
                    {
                        continue;
                    }
                    BloodFXProceduralSuitKit.PieceVisual customPiece = default(BloodFXProceduralSuitKit.PieceVisual);
                    if (customSuit && record.Category != BloodFXGibCategory.Chunk && !customKit.TryGetPiece(record.Category, out customPiece))
                    {
                        continue;
                    }
                    int variant = record.Category == BloodFXGibCategory.Chunk
                        ? ResolveChunkVariant(record.Variant, customSuit || suit == null)
                        : record.Variant;
                    Piece piece = Take(record.Category, variant);
                    if (piece == null)
                    {
                        continue;
                    }
                    if (customSuit && record.Category != BloodFXGibCategory.Chunk)
                    {
                        ApplyCustomPiece(piece, in customPiece);
                    }
                    // The stored components are renormalized before use, since a quaternion
                    // rebuilt from four stored floats may not be exactly unit length.
                    Quaternion rotation = Quaternion.Normalize(
                        new Quaternion(record.RotationX, record.RotationY, record.RotationZ, record.RotationW));
                    Transform pieceTransform = piece.Transform;
                    if (record.ShipLocal)
                    {
                        // The ship-local pose is mapped to the world through the ship's current
                        // pose, then reparenting with worldPositionStays true leaves the local
                        // pose equal to the saved one.
                        pieceTransform.SetPositionAndRotation(
                            ship.TransformPoint(ToVector(record.Position)), ship.rotation * rotation);
                        pieceTransform.localScale = piece.ActiveScale;
                        pieceTransform.SetParent(ship, true);
                    }
                    else
                    {
                        pieceTransform.SetPositionAndRotation(ToVector(record.Position), rotation);
                        pieceTransform.localScale = piece.ActiveScale;
                    }
                    // ShrinkFrom is read after reparenting, so Tick's shrink works in the same
                    // local space as the scale it writes.
                    piece.ShrinkFrom = pieceTransform.localScale;
                    if (!piece.CustomApplied)
                    {
                        Dress(piece, suit);
                    }
                    piece.DeathId = entry.DeathId;
                    piece.SpawnedAt = now;
                    // The age restarts at now, so the piece retires after the entry's remaining
                    // seconds rather than its original lifetime.
                    piece.Lifetime = entry.RemainingSeconds;
                    piece.SlowFor = 0f;
                    // Not flying: Tick never simulates it, and its body stays kinematic with the
                    // collider off from Create or Bank; no probe is armed.
                    piece.Flying = false;
                    piece.InShip = record.ShipLocal;
                    piece.Instance.SetActive(true);
                    respawned++;
                }
                return respawned;
            }
        }

        /// <summary>
        /// Launch one loose gib at a given place and momentum, its variant picked from the seed.
        /// </summary>
        internal static bool SpawnLoose(BloodFXGibCategory category, uint variantSeed, Vector3 position,
            Quaternion rotation, Vector3 velocity, Vector3 angularVelocity, float lifetimeSeconds, uint deathId, int suitId, int playerSlot = -1)
        {
            // Reorders the arguments into SpawnLooseCore's order, with variantSeed as the seed.
            return SpawnLooseCore(category, deathId, variantSeed, position, rotation, velocity, angularVelocity, lifetimeSeconds, suitId, playerSlot);
        }

        /// <summary>
        /// Launch one loose gib for a death; no decal or audio plays for it.
        /// </summary>
        internal static bool SpawnLoose(
            BloodFXGibCategory category,
            uint deathId,
            uint seed,
            Vector3 position,
            Quaternion rotation,
            Vector3 velocity,
            Vector3 spin,
            float lifetime,
            int suitId,
            int playerSlot = -1)
        {
            // Same core as the other overload.
            return SpawnLooseCore(
                category, deathId, seed, position, rotation,
                velocity, spin, lifetime, suitId, playerSlot);
        }

        private static bool SpawnLooseCore(BloodFXGibCategory category, uint deathId, uint seed, Vector3 position,
            Quaternion rotation, Vector3 velocity, Vector3 spin, float lifetime, int suitId, int playerSlot)
        {
            // Casting to byte rejects any category value of 8 or more before it indexes the
            // eight-slot tables.
            if ((byte)category >= 8 || !RefreshPrefabs())
            {
                return false;
            }
            // The variant count is capped at 256 so the chosen variant fits the byte that
            // CapturePoses stores.
            int count = Math.Min(VariantCounts[(int)category], 256);
            if (count <= 0)
            {
                return false;
            }
            UnityEngine.Material suit;
            BloodFXProceduralSuitKit.ProceduralAvatarGibKit customKit;
            bool customSuit = BloodFXProceduralSuitKit.TryGetKit(playerSlot, suitId, out customKit);
            BloodFXProceduralSuitKit.PieceVisual customPiece = default(BloodFXProceduralSuitKit.PieceVisual);
            // A custom kit missing this body part fails the spawn before any suit lookup or pool
            // work is done.
            if (customSuit && category != BloodFXGibCategory.Chunk && !customKit.TryGetPiece(category, out customPiece))
            {
                return false;
            }
            suit = customSuit ? null : ResolveSuit(suitId);
            // For example, seed 1000 with 3 variants picks variant 1.
            int direct = (int)(seed % (uint)count);
            int variant = category == BloodFXGibCategory.Chunk
                ? ResolveChunkVariant(direct, customSuit || suit == null)
                : direct;
            Piece piece = Take(category, variant);
            if (piece == null)
            {
                return false;
            }
            if (customSuit && category != BloodFXGibCategory.Chunk)
            {
                ApplyCustomPiece(piece, in customPiece);
            }
            Launch(piece, deathId, position, rotation, velocity, spin, lifetime, suit, Time.time);
            return true;
        }

        /// <summary>
        /// Record the pose of every live piece into its death's snapshot entry, ship-local when it is a child
        /// of the elevator, so a reload finds it where it was.
        /// </summary>
        internal static void CapturePoses(BloodFXGibSnapshot snapshot)
        {
            // With no snapshot or no live pieces there is nothing to record.
            if (snapshot == null || _liveCount == 0)
            {
                return;
            }
            Transform ship = ResolveElevator();
            // Every entry is matched against the whole live set, so the cost is entries times live
            // pieces.
            for (int entryIndex = 0; entryIndex < snapshot.Count; entryIndex++)
            {
                BloodFXGibSnapshot.Entry entry = snapshot[entryIndex];
                for (int pieceIndex = 0; pieceIndex < _liveCount; pieceIndex++)
                {
                    Piece piece = Live[pieceIndex];
                    // Pieces of other deaths and destroyed instances are skipped, and so are
                    // variants above 255, which can't be stored in the record's byte.
                    if (piece.DeathId != entry.DeathId || piece.Instance == null || piece.Variant > 255)
                    {
                        continue;
                    }
                    Transform transform = piece.Transform;
                    // A pose is saved ship-local only when the piece is still actually parented to
                    // the elevator; otherwise its world pose is kept.
                    bool shipLocal = piece.InShip && ship != null && transform.parent == ship;
                    Vector3 position = shipLocal ? transform.localPosition : transform.position;
                    Quaternion rotation = shipLocal ? transform.localRotation : transform.rotation;
                    var record = new BloodFXGibSnapshot.Piece(
                        piece.Category,
                        (byte)piece.Variant,
                        shipLocal,
                        new BloodFXGibVec3(position.x, position.y, position.z),
                        rotation.x,
                        rotation.y,
                        rotation.z,
                        rotation.w);
                    // A full entry stops taking pieces, and the loop moves on to the next entry.
                    if (!entry.TryAddPiece(in record))
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Per-frame tick: write due reports, advance flights, retire pieces past their lifetime, shrink
        /// pieces near their end.
        /// </summary>
        internal static void Tick()
        {
            // Pending reports and samplers are serviced before the live-count check, so they are
            // still written when no piece is live.
            if (_pendingReports > 0)
            {
                WriteDueReports(Time.frameCount);
            }
            if (BloodFXGibFrameCost.HasPendingSamplers)
            {
                BloodFXGibFrameCost.SampleFrames(Time.frameCount);
            }
            if (_liveCount == 0)
            {
                return;
            }
            // A destroyed holder takes the pool with it, so live instances are destroyed and the
            // tables reset instead of ticking.
            if (_root == null)
            {
                ForgetPool();
                return;
            }
            float now = Time.time;
            float frameSeconds = Time.deltaTime;

            // One query per frame regardless of how many pieces are flying.
            StartOfRound startOfRound = StartOfRound.Instance;
            Collider shipBounds = startOfRound != null ? startOfRound.shipBounds : null;
            Transform elevator = startOfRound != null ? startOfRound.elevatorTransform : null;

            // Iterating backward matters because RemoveLive and Return move the last live piece
            // into slot i; that piece has already been visited, so none is skipped or processed
            // twice.
            for (int i = _liveCount - 1; i >= 0; i--)
            {
                Piece piece = Live[i];
                // An instance destroyed from outside is dropped from the live set without banking.
                if (piece.Instance == null)
                {
                    RemoveLive(i);
                    continue;
                }
                float age = now - piece.SpawnedAt;
                float remaining = piece.Lifetime - age;
                // Lifetime is measured from SpawnedAt, so a piece whose time is up goes back to
                // its pool before any simulation this frame.
                if (remaining <= 0f)
                {
                    Return(i);
                    continue;
                }
                if (piece.Flying)
                {
                    // Only flying pieces are simulated; Simulate may park the piece and reparent
                    // it to the elevator on this frame.
                    Simulate(piece, age, frameSeconds, shipBounds, elevator);
                }
                if (remaining < ShrinkSeconds)
                {
                    // For example, ShrinkFrom (1,1,1) with 0.3 s left gives a scale of 0.2.
                    piece.Transform.localScale = piece.ShrinkFrom * (remaining / ShrinkSeconds);
                }
            }
        }

        /// <summary>
        /// Return every live piece to its pool.
        /// </summary>
        internal static void ReturnAll()
        {
            // With the holder gone, pieces can't be rebanked under it, so the pool is forgotten
            // instead.
            if (_root == null)
            {
                ForgetPool();
                return;
            }
            // Backward for the same swap-remove reason as in Tick.
            for (int i = _liveCount - 1; i >= 0; i--)
            {
                Return(i);
            }
        }

        // One gib: world pose set, physics body seeded, activated, then its probe armed.
        private static void Launch(
            Piece piece,
            uint deathId,
            Vector3 position,
            Quaternion rotation,
            Vector3 velocity,
            Vector3 spin,
            float lifetime,
            UnityEngine.Material suit,
            float now)
        {
            Transform pieceTransform = piece.Transform;
            pieceTransform.SetPositionAndRotation(position, rotation);
            // ActiveScale is the authored scale, or one when a custom visual was applied;
            // ShrinkFrom starts from it for Tick's fade.
            pieceTransform.localScale = piece.ActiveScale;
            piece.ShrinkFrom = piece.ActiveScale;

            // A piece that took a custom suit's visual keeps its own materials.
            if (!piece.CustomApplied)
            {
                Dress(piece, suit);
            }
            piece.DeathId = deathId;
            piece.SpawnedAt = now;
            piece.Lifetime = lifetime;
            piece.SlowFor = 0f;
            // Flying makes Tick run Simulate on the piece until it settles.
            piece.Flying = true;
            piece.InShip = false;
            // The instance is activated before the body is set up, so the writes below apply to an
            // active Rigidbody.
            piece.Instance.SetActive(true);

            Rigidbody body = piece.Body;
            // The body leaves kinematic mode before its velocities are written, which lets the
            // launch velocity and spin drive it.
            body.isKinematic = false;
            body.interpolation = RigidbodyInterpolation.Interpolate;
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
            // The body pose is written as well as the transform, so the launch pose doesn't depend
            // on when the transform is synced to physics.
            body.position = position;
            body.rotation = rotation;
            body.velocity = velocity;
            body.angularVelocity = spin;
            // The collider, off while banked, is enabled for flight.
            piece.Collider.enabled = true;
            // Woken explicitly so the first frames of flight aren't spent asleep.
            body.WakeUp();
            if (piece.Probe != null)
            {
                // The probe is armed with the death id for this flight; Settle and Bank disarm it.
                piece.Probe.Arm(deathId);
            }
        }

        // Decide whether a flying piece has come to rest and, if so, park it.
        private static void Simulate(
            Piece piece,
            float age,
            float deltaTime,
            Collider shipBounds,
            Transform elevator)
        {
            Rigidbody body = piece.Body;
            // A piece settles outright once it is old enough or once physics has put its body to
            // sleep.
            bool settled = age >= MaxFlightSeconds || body.IsSleeping();
            if (!settled)
            {
                // The squared speed is compared with 0.0025, the square of SettleSpeed. For
                // example, 0.04 m/s gives 0.0016 and counts as slow.
                if (body.velocity.sqrMagnitude < SettleSpeed * SettleSpeed)
                {
                    // Slow time accumulates over frames; at 60 frames per second about 60 slow
                    // frames in a row reach one second.
                    piece.SlowFor += deltaTime;
                    settled = piece.SlowFor >= SettleAfterSeconds;
                }
                else
                {
                    // Any fast frame resets the slow timer, so only an unbroken slow stretch
                    // settles the piece.
                    piece.SlowFor = 0f;
                }
            }
            if (settled)
            {
                Settle(piece, shipBounds, elevator);
            }
        }

        private static void Settle(Piece piece, Collider shipBounds, Transform elevator)
        {
            Rigidbody body = piece.Body;
            // Velocities are cleared and detection set to discrete before the body goes kinematic,
            // in the same order Bank uses.
            body.velocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
            body.collisionDetectionMode = CollisionDetectionMode.Discrete;
            body.isKinematic = true;
            body.interpolation = RigidbodyInterpolation.None;
            // With its collider off, a parked piece no longer collides with anything.
            piece.Collider.enabled = false;
            piece.Flying = false;
            if (piece.Probe != null)
            {
                piece.Probe.Disarm();
            }

            // A piece at rest inside the ship becomes a child of the elevator so it travels with the ship.
            if (BloodFXDirector.IsInShip(shipBounds, elevator, piece.Transform.position))
            {
                // worldPositionStays true keeps the piece exactly where it came to rest.
                piece.Transform.SetParent(elevator, true);
                // Under the elevator, localScale is relative to the ship, so ShrinkFrom is re-read
                // to keep the shrink in the same space.
                piece.ShrinkFrom = piece.Transform.localScale;
                piece.InShip = true;
            }
        }

        // Take a banked piece of this prefab, or create one, and register it live; the oldest live piece is
        // recycled when the pool is full.
        private static Piece Take(BloodFXGibCategory category, int variant)
        {
            GameObject[] pool = Prefabs[(int)category];
            // A missing category, an out-of-range variant or a null prefab returns null before the
            // pool is touched.
            if (pool == null || variant < 0 || variant >= pool.Length || pool[variant] == null)
            {
                return null;
            }
            // EnsureRoot may rebuild the holder, and in doing so forget every live and banked
            // piece.
            EnsureRoot();
            // When the pool is full, the oldest piece is returned to make room; it may land on
            // this prefab's stack and be popped again at once.
            if (_liveCount == MaxLivePieces)
            {
                Return(OldestLive());
            }

            GameObject prefab = pool[variant];
            Piece piece = null;
            Stack<Piece> stack;
            if (Free.TryGetValue(prefab, out stack))
            {
                // Banked entries whose instance has been destroyed are popped and discarded until
                // a usable one turns up.
                while (stack.Count > 0 && piece == null)
                {
                    Piece candidate = stack.Pop();
                    if (candidate.Instance != null)
                    {
                        piece = candidate;
                    }
                }
            }
            if (piece == null)
            {
                // With no usable banked copy, a new piece is built; Create returns null for a
                // prefab without a root collider or a MeshRenderer.
                piece = Create(prefab, category, variant);
            }
            if (piece == null)
            {
                return null;
            }
            // A fresh serial marks this use, so WriteReport can tell a reused piece from the one
            // it recorded.
            piece.Serial = ++_serial;
            Live[_liveCount++] = piece;
            return piece;
        }

        // Build one pooled gib from its authored prefab: forced gib layer and scoped non-trigger collider,
        // kinematic rigidbody, and an impact probe. Disabled, parented under the root.
        private static Piece Create(GameObject prefab, BloodFXGibCategory category, int variant)
        {
            // Instantiated under the holder with worldPositionStays false and deactivated at once,
            // so no script on the copy runs active before it is normalized.
            GameObject instance = UnityEngine.Object.Instantiate(prefab, _root, false);
            instance.SetActive(false);

            // The collider must sit on the root, while the MeshRenderer may be on any descendant,
            // inactive ones included.
            Collider collider = instance.GetComponent<Collider>();
            MeshRenderer renderer = instance.GetComponentInChildren<MeshRenderer>(true);
            if (collider == null || renderer == null)
            {
                // A failed copy is destroyed; Take then gives up on it and Prewarm stops topping
                // up that prefab.
                UnityEngine.Object.Destroy(instance);
                if (!_badPrefabWarned)
                {
                    _badPrefabWarned = true;
                    BloodFXBootstrap.Log?.LogWarning(
                        LogPrefix + "Gib prefab '" + prefab.name + "' has no root collider or no MeshRenderer; its pieces are skipped.");
                }
                return null;
            }
            instance.name = Names[(int)category];

            // The layer and tag are forced across the whole hierarchy before the collider is
            // configured.
            PrepareHierarchy(instance.transform);

            collider.isTrigger = false;
            collider.includeLayers = IncludeLayers;
            collider.excludeLayers = ExcludeLayers;
            collider.layerOverridePriority = LayerOverridePriority;
            // The collider stays off until Launch enables it.
            collider.enabled = false;

            // Kinematic until launched; gravity is deliberately left on.
            Rigidbody body = instance.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.useGravity = true;
            body.collisionDetectionMode = CollisionDetectionMode.Discrete;
            body.interpolation = RigidbodyInterpolation.None;
            body.maxAngularVelocity = MaxAngularSpeed;
            body.maxDepenetrationVelocity = MaxDepenetrationSpeed;

            // The MeshFilter is taken from the renderer's own object, so a child renderer brings
            // its child filter.
            MeshFilter filter = renderer.GetComponent<MeshFilter>();
            // The authored material array is kept so Dress and RestoreAuthoredPieceState can
            // return to it.
            Material[] authored = renderer.sharedMaterials;
            int suitSlot = FindSuitMaterialSlot(authored);
            bool hasChildRenderer = renderer.transform != instance.transform;
            Vector3 authoredMeshLocalPos = Vector3.zero;
            Quaternion authoredMeshLocalRot = Quaternion.identity;
            Vector3 authoredMeshLocalScale = Vector3.one;
            // The child mesh's local pose is recorded because ApplyCustomPiece resets it to
            // identity and RestoreAuthoredPieceState must undo that.
            if (hasChildRenderer)
            {
                authoredMeshLocalPos = renderer.transform.localPosition;
                authoredMeshLocalRot = renderer.transform.localRotation;
                authoredMeshLocalScale = renderer.transform.localScale;
            }
            // These defaults are only stored; RestoreAuthoredPieceState writes them back only to a
            // collider of the matching shape, so other collider types are never changed.
            Vector3 authoredColliderCenter = Vector3.zero;
            Vector3 authoredBoxSize = Vector3.one;
            float authoredColliderRadius = 0.2f;
            float authoredCapsuleHeight = 0.5f;
            int authoredCapsuleDirection = 1;
            BoxCollider authoredBox = collider as BoxCollider;
            if (authoredBox != null)
            {
                authoredColliderCenter = authoredBox.center;
                authoredBoxSize = authoredBox.size;
            }
            else
            {
                SphereCollider authoredSphere = collider as SphereCollider;
                if (authoredSphere != null)
                {
                    authoredColliderCenter = authoredSphere.center;
                    authoredColliderRadius = authoredSphere.radius;
                }
                else
                {
                    CapsuleCollider authoredCapsule = collider as CapsuleCollider;
                    if (authoredCapsule != null)
                    {
                        authoredColliderCenter = authoredCapsule.center;
                        authoredColliderRadius = authoredCapsule.radius;
                        authoredCapsuleHeight = authoredCapsule.height;
                        authoredCapsuleDirection = authoredCapsule.direction;
                    }
                }
            }
            var data = instance.AddComponent<BloodFXGibImpactProbe>();
            data.IsChunk = category == BloodFXGibCategory.Chunk;
            // The instance's own local scale becomes both the base and the active scale, so
            // launches and restores start from the authored size.
            Vector3 baseScale = instance.transform.localScale;
            Piece piece = new Piece();
            piece.Prefab = prefab;
            piece.Instance = instance;
            piece.Transform = instance.transform;
            piece.Body = body;
            piece.Collider = collider;
            piece.Renderer = renderer;
            piece.Filter = filter;
            piece.AuthoredMesh = filter != null ? filter.sharedMesh : null;
            piece.HasChildRenderer = hasChildRenderer;
            piece.AuthoredMeshLocalPos = authoredMeshLocalPos;
            piece.AuthoredMeshLocalRot = authoredMeshLocalRot;
            piece.AuthoredMeshLocalScale = authoredMeshLocalScale;
            piece.AuthoredColliderCenter = authoredColliderCenter;
            piece.AuthoredBoxSize = authoredBoxSize;
            piece.AuthoredColliderRadius = authoredColliderRadius;
            piece.AuthoredCapsuleHeight = authoredCapsuleHeight;
            piece.AuthoredCapsuleDirection = authoredCapsuleDirection;
            piece.Authored = authored;
            piece.SuitSlot = suitSlot;
            // The dressing buffer is allocated once, only when a suit slot exists, and Dress
            // reuses it on every call.
            piece.Dressed = suitSlot >= 0 ? new UnityEngine.Material[authored.Length] : null;
            piece.Probe = data;
            piece.BaseScale = baseScale;
            piece.ActiveScale = baseScale;
            piece.ShrinkFrom = baseScale;
            piece.Category = category;
            piece.Variant = variant;
            return piece;
        }

        // Disarm a piece and return it to its pool. Safe on pieces that never left the root.
        private static void Return(int liveIndex)
        {
            // The piece is read before RemoveLive overwrites its slot with the last live entry.
            Piece piece = Live[liveIndex];
            RemoveLive(liveIndex);
            // A destroyed instance just leaves the live set and is never banked.
            if (piece.Instance != null)
            {
                Bank(piece);
            }
        }

        // Put a disarmed live piece back in its pool. Callers remove it from the live set first.
        private static void Bank(Piece piece)
        {
            Rigidbody body = piece.Body;
            // A settled piece is already kinematic, so only a piece still in flight needs its
            // velocities cleared first.
            if (!body.isKinematic)
            {
                body.velocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
                body.collisionDetectionMode = CollisionDetectionMode.Discrete;
                body.isKinematic = true;
                body.interpolation = RigidbodyInterpolation.None;
            }
            piece.Collider.enabled = false;
            if (piece.Probe != null)
            {
                piece.Probe.Disarm();
            }
            // Any custom mesh, materials or collider fit is undone, so the next use starts from
            // the authored prefab.
            RestoreAuthoredPieceState(piece);
            // Reparenting with worldPositionStays false undoes the elevator parenting from Settle
            // or SpawnAtRest and puts the piece back under the holder.
            piece.Transform.SetParent(_root, false);
            piece.Transform.localScale = piece.BaseScale;
            piece.ShrinkFrom = piece.BaseScale;
            piece.Instance.SetActive(false);
            // Clearing the death id keeps a banked piece from matching a death in later report or
            // capture checks.
            piece.DeathId = 0;
            piece.Flying = false;
            piece.InShip = false;
            Stack<Piece> stack;
            // The stack for a prefab is created on first banking.
            if (!Free.TryGetValue(piece.Prefab, out stack))
            {
                stack = new Stack<Piece>();
                Free[piece.Prefab] = stack;
            }
            stack.Push(piece);
        }

        // Swap-remove from the live set.
        private static void RemoveLive(int liveIndex)
        {
            // For example, with 5 live and index 1 removed: Live[1] takes Live[4], Live[4] becomes
            // null, and the count drops to 4. The order is not kept, which is why OldestLive scans
            // serials.
            _liveCount--;
            Live[liveIndex] = Live[_liveCount];
            Live[_liveCount] = null;
        }

        // The piece a new burst may reuse when the pool is exhausted: the one launched first.
        private static int OldestLive()
        {
            // Called only when the pool is full, so slot 0 always exists; the lowest serial wins.
            int oldest = 0;
            for (int i = 1; i < _liveCount; i++)
            {
                if (Live[i].Serial < Live[oldest].Serial)
                {
                    oldest = i;
                }
            }
            return oldest;
        }

        // The root is gone or being rebuilt: live pieces are destroyed, banked ones forgotten, and the pool
        // starts over.
        private static void ForgetPool()
        {
            // Unity's Destroy takes effect at the end of the frame; banked pieces are not
            // destroyed here, only dropped from Free below.
            for (int i = 0; i < _liveCount; i++)
            {
                if (Live[i].Instance != null)
                {
                    UnityEngine.Object.Destroy(Live[i].Instance);
                }
            }
            // Every live slot is nulled so no reference to a lost instance remains.
            Array.Clear(Live, 0, Live.Length);
            _liveCount = 0;
            Free.Clear();
            // With the holder cleared, the next EnsureRoot builds a fresh one.
            _root = null;
        }

        private static void EnsureRoot()
        {
            if (_root != null)
            {
                return;
            }
            // Whatever remains from an old holder is forgotten before the new one exists, so Live
            // and Free never mix pieces from two holders.
            ForgetPool();
            var holder = new GameObject(RootName);
            // The holder survives scene loads, and so do the banked pieces parented to it.
            UnityEngine.Object.DontDestroyOnLoad(holder);
            _root = holder.transform;
        }

        /// <summary>
        /// Top the pool up to its warm-up targets: create and bank pieces until every prefab meets its
        /// per-variant target.
        /// </summary>
        /// <remarks>
        /// Returns the count created.
        /// </remarks>
        internal static int Prewarm(in BloodFXGibPrewarmTargets targets)
        {
            // Disabled targets or a missing kit create nothing and return 0.
            if (!targets.Enabled || !RefreshPrefabs())
            {
                return 0;
            }
            {
                EnsureRoot();
                int created = 0;
                for (int c = 0; c < VariantCounts.Length; c++)
                {
                    GameObject[] pool = Prefabs[c];
                    // VariantCounts[c] is the length of Prefabs[c], so pool is non-null whenever
                    // this loop runs.
                    for (int v = 0; v < VariantCounts[c]; v++)
                    {
                        if (pool[v] == null)
                        {
                            continue;
                        }
                        // The planner gives the desired bank size for this variant, and TopUp
                        // turns it into how many more to build after counting the live banked
                        // copies.
                        int desired = BloodFXGibPrewarmPlan.PieceTarget(targets, VariantCounts, (BloodFXGibCategory)(byte)c, v);
                        int missing = BloodFXGibPrewarmPlan.TopUp(desired, CountBanked(pool[v]));
                        for (int n = 0; n < missing; n++)
                        {
                            // A failed Create stops this variant, since the same prefab would fail
                            // on every try.
                            Piece piece = Create(pool[v], (BloodFXGibCategory)(byte)c, v);
                            if (piece == null)
                            {
                                break;
                            }
                            // Prewarmed pieces go straight into the bank; they never enter Live
                            // and get no serial.
                            Bank(piece);
                            created++;
                        }
                    }
                }
                return created;
            }
        }

        private static int CountBanked(GameObject prefab)
        {
            Stack<Piece> bank;
            if (!Free.TryGetValue(prefab, out bank))
            {
                return 0;
            }
            int count = 0;
            // Destroyed instances left in the stack are not counted, so TopUp replaces them.
            foreach (Piece piece in bank)
            {
                if (piece.Instance != null)
                {
                    count++;
                }
            }
            return count;
        }

        // Lend one banked piece of every variant to the rig, laid out in a grid and dressed with the given
        // suit, so each is drawn once before a real gib needs it. Returns the count lent.
        internal static int LendWarmDraw(Transform rig, UnityEngine.Material suit, List<GameObject> lent)
        {
            {
                // Nothing is lent without both a holder and a rig.
                if (_root == null || rig == null)
                {
                    return 0;
                }
                int count = 0;
                for (int c = 0; c < VariantCounts.Length; c++)
                {
                    GameObject[] pool = Prefabs[c];
                    for (int v = 0; v < VariantCounts[c]; v++)
                    {
                        GameObject prefab = pool[v];
                        if (prefab == null)
                        {
                            continue;
                        }
                        Stack<Piece> bank;
                        // Only variants with a banked piece are lent, so Prewarm has to fill the
                        // bank before this can lend anything.
                        if (!Free.TryGetValue(prefab, out bank))
                        {
                            continue;
                        }
                        Piece piece = null;
                        // The same pop-and-skip-destroyed loop as in Take.
                        while (bank.Count > 0 && piece == null)
                        {
                            Piece candidate = bank.Pop();
                            if (candidate.Instance != null)
                            {
                                piece = candidate;
                            }
                        }
                        if (piece == null)
                        {
                            continue;
                        }
                        Transform pieceTransform = piece.Transform;
                        // Parented with worldPositionStays false, so the grid below is laid out in
                        // the rig's local space.
                        pieceTransform.SetParent(rig, false);
                        // A grid of six columns spaced 0.5 apart. For example, count 7 gives x (1
                        // - 2.5) × 0.5 = -0.75 and y (1 - 1.5) × 0.5 = -0.25.
                        pieceTransform.localPosition = new Vector3((count % 6 - 2.5f) * 0.5f,
                            (count / 6 - ShrinkSeconds) * 0.5f, 0f);
                        pieceTransform.localRotation = Quaternion.identity;
                        pieceTransform.localScale = piece.BaseScale;
                        // Banked pieces carry no custom visual, so Dress applies the given suit,
                        // or the authored materials when it is null.
                        Dress(piece, suit);
                        piece.Instance.SetActive(true);
                        // The piece is tracked here for ReturnWarmDraw, and its instance is added
                        // to the caller's list.
                        WarmLent.Add(piece);
                        lent.Add(piece.Instance);
                        count++;
                    }
                }
                return count;
            }
        }

        // Bank the lent warm-draw pieces; when the root is gone they are destroyed instead.
        internal static void ReturnWarmDraw()
        {
            {
                for (int i = 0; i < WarmLent.Count; i++)
                {
                    Piece piece = WarmLent[i];
                    if (piece.Instance == null)
                    {
                        continue;
                    }
                    // Without a holder there is nowhere to bank the piece, so its instance is
                    // destroyed instead.
                    if (_root == null)
                    {
                        UnityEngine.Object.Destroy(piece.Instance);
                    }
                    else
                    {
                        Bank(piece);
                    }
                }
                // Cleared after the loop, so every lent piece is handled exactly once.
                WarmLent.Clear();
            }
        }

        /// <summary>
        /// The report objects are made once and reused by OpenReport, so a burst allocates no
        /// report.
        /// </summary>
        private static PieceReport[] CreateReports(int count)
        {
            PieceReport[] reports = new PieceReport[count];
            for (int i = 0; i < count; i++)
            {
                reports[i] = new PieceReport();
            }
            return reports;
        }

        // The next free report slot; when all are pending, the oldest is written now to make room.
        private static PieceReport OpenReport()
        {
            // When all eight slots are pending, the oldest is written at once, even on its launch
            // frame, which frees the last slot.
            if (_pendingReports == Reports.Length)
            {
                WriteReport(0, Time.frameCount);
            }
            // WriteReport moves its cleared object to the end of the queue, so the slot at
            // _pendingReports always holds a free object.
            PieceReport report = Reports[_pendingReports];
            report.Clear();
            return report;
        }

        private static void WriteDueReports(int frame)
        {
            int i = 0;
            // After a write, i is not advanced, because WriteReport shifts the following reports
            // down into slot i.
            while (i < _pendingReports)
            {
                // A report becomes due on any frame after its launch frame.
                if (frame > Reports[i].Frame)
                {
                    WriteReport(i, frame);
                }
                else
                {
                    i++;
                }
            }
        }

        private static void WriteReport(int index, int frame)
        {
            PieceReport report = Reports[index];
            Piece first = report.First;
            GameObject instance = first != null ? first.Instance : null;
            // The first piece is read as live only if it is active and still carries the serial
            // and death id recorded at launch; a piece that was banked and reused fails this
            // check.
            bool live = instance != null && first.Serial == report.FirstSerial && first.DeathId == report.DeathId && instance.activeSelf;
            int[] categories = report.Categories;
            // Layout mode omits the origin, because only a blast records one.
            string mode = report.Blast
                ? "blast origin=" + BloodFXDirector.Format(report.Origin) + " bodySpeed=" + report.BodySpeed.ToString("0.#") + "m/s"
                : "layout bodySpeed=" + report.BodySpeed.ToString("0.#") + "m/s";
            string state = "live=n";
            if (live)
            {
                Renderer renderer = first.Renderer;
                bool hasRenderer = renderer != null;
                UnityEngine.Material material = hasRenderer ? renderer.sharedMaterial : null;
                Shader shader = material != null ? material.shader : null;
                state = "layer=" + instance.layer + " rendererEnabled=" + YesNo(hasRenderer && renderer.enabled) + " "
                    + "visibleNow=" + YesNo(hasRenderer && renderer.isVisible) + " live=y shader='"
                    + (shader != null ? shader.name : "<none>") + "'";
            }
            BloodFXBootstrap.Log?.LogInfo(
                LogPrefix + "Gib death #" + report.DeathId + " pieces, " + (frame - report.Frame) + " frame(s) after launch: mode=" + mode + " "
                + "feet=" + BloodFXDirector.Format(report.Feet) + " launched=" + report.Launched + "/" + report.Requested + " "
                + "armL=" + categories[1] + " armR=" + categories[2] + " "
                + "legL=" + categories[3] + " legR=" + categories[4] + " "
                + "torso=" + categories[6] + " pelvis=" + categories[7] + " "
                + "chunk=" + categories[5] + " stillLive=" + CountLive(report.DeathId) + "; "
                + "first=" + (first != null ? first.Category.ToString() : "none")
                + " launchedAt=" + BloodFXDirector.Format(report.FirstPosition) + " "
                + "launchSpeed=" + report.FirstSpeed.ToString("0.#") + "m/s " + state + "."
                + FormatStageMs(report.PiecesTicks, report.DecalTicks, report.WallTicks, report.PlumeTicks, report.AudioTicks, report.TotalTicks));
            // For example, with A, B and C pending and index 0 written, the queue becomes B, C, A
            // with a count of 2, and the cleared A waits at the end.
            report.Clear();
            for (int i = index; i < _pendingReports - 1; i++)
            {
                Reports[i] = Reports[i + 1];
            }
            Reports[_pendingReports - 1] = report;
            _pendingReports--;
        }

        private static int CountLive(uint deathId)
        {
            int count = 0;
            for (int i = 0; i < _liveCount; i++)
            {
                if (Live[i].DeathId == deathId && Live[i].Instance != null)
                {
                    count++;
                }
            }
            return count;
        }

        private static string YesNo(bool value)
        {
            return value ? "y" : "n";
        }

        /// <summary>
        /// Pick up the loaded gib kit's prefabs per category; false when no gib assets are loaded.
        /// </summary>
        private static bool RefreshPrefabs()
        {
            // Without gib assets the tables are left as they were and every caller gives up.
            if (!BloodFXAssets.HasGibAssets)
            {
                return false;
            }
            // Each category's array and count are overwritten on every call.
            SetCategory(BloodFXGibCategory.Head, BloodFXAssets.GibHeadPrefabs);
            SetCategory(BloodFXGibCategory.ArmLeft, BloodFXAssets.GibArmLeftPrefabs);
            SetCategory(BloodFXGibCategory.ArmRight, BloodFXAssets.GibArmRightPrefabs);
            SetCategory(BloodFXGibCategory.LegLeft, BloodFXAssets.GibLegLeftPrefabs);
            SetCategory(BloodFXGibCategory.LegRight, BloodFXAssets.GibLegRightPrefabs);
            SetCategory(BloodFXGibCategory.Chunk, BloodFXAssets.GibChunkPrefabs);
            SetCategory(BloodFXGibCategory.Torso, BloodFXAssets.GibTorsoPrefabs);
            SetCategory(BloodFXGibCategory.Pelvis, BloodFXAssets.GibPelvisPrefabs);
            // The flesh-chunk list is rebuilt from the freshly set chunk prefabs.
            RefreshFleshChunkVariants();
            return true;
        }

        /// <summary>
        /// Collect the chunk variants whose renderer carries no suit material slot.
        /// </summary>
        private static void RefreshFleshChunkVariants()
        {
            // The count is reset first, so a kit with no chunks leaves the list empty.
            _fleshChunkVariantCount = 0;
            GameObject[] chunks = Prefabs[(int)BloodFXGibCategory.Chunk];
            if (chunks == null)
            {
                return;
            }
            // Chunk variants past the list's 32 slots are never examined.
            int count = Math.Min(chunks.Length, FleshChunkVariants.Length);
            for (int i = 0; i < count; i++)
            {
                if (chunks[i] == null)
                {
                    continue;
                }
                MeshRenderer renderer = chunks[i].GetComponentInChildren<MeshRenderer>(true);
                // The renderer is found on the prefab with the same lookup Create uses, so the
                // slot test matches what a built piece would have. For example, chunks 0, 2 and 5
                // without a suit slot give a list of 0, 2, 5.
                if (renderer != null && FindSuitMaterialSlot(renderer.sharedMaterials) < 0)
                {
                    FleshChunkVariants[_fleshChunkVariantCount] = i;
                    _fleshChunkVariantCount++;
                }
            }
        }

        /// <summary>
        /// Remap a chunk variant onto the chunks without a suit slot when asked. No-op when there are none.
        /// </summary>
        internal static int ResolveChunkVariant(int variant, bool fleshOnly)
        {
            // The variant passes through unchanged when flesh-only isn't asked for or no flesh
            // chunk exists.
            if (!fleshOnly || _fleshChunkVariantCount <= 0)
            {
                return variant;
            }
            // For example, variant 7 with flesh list 0, 2, 5 gives 7 % 3 = 1 and returns variant
            // 2. A negative variant wraps through the uint cast: -1 becomes 4294967295, which is
            // divisible by 3 and yields list entry 0.
            return FleshChunkVariants[(int)((uint)variant % (uint)_fleshChunkVariantCount)];
        }

        private static void SetCategory(BloodFXGibCategory category, GameObject[] prefabs)
        {
            // Null prefabs give a count of zero, which every variant loop and range check relies
            // on.
            Prefabs[(int)category] = prefabs;
            VariantCounts[(int)category] = prefabs != null ? prefabs.Length : 0;
        }

        /// <summary>
        /// Force the gib layer and clear the tag on the root and every descendant.
        /// </summary>
        private static void PrepareHierarchy(Transform node)
        {
            // The recursion reaches every descendant, inactive ones included, since children are
            // walked by index.
            node.gameObject.layer = GibLayer;
            node.gameObject.tag = UntaggedTag;
            for (int i = 0; i < node.childCount; i++)
            {
                PrepareHierarchy(node.GetChild(i));
            }
        }

        // The index of the first material named like the vanilla suit material; -1 when there is none.
        internal static int FindSuitMaterialSlot(UnityEngine.Material[] authored)
        {
            if (authored == null)
            {
                return -1;
            }
            for (int i = 0; i < authored.Length; i++)
            {
                // An ordinal prefix match on the material name; the first matching slot wins.
                if (authored[i] != null && authored[i].name.StartsWith("Suit_VanillaUV", System.StringComparison.Ordinal))
                {
                    return i;
                }
            }
            return -1;
        }

        // Put the custom suit's mesh and materials on the piece and fit its collider to their bounds.
        private static void ApplyCustomPiece(Piece piece, in BloodFXProceduralSuitKit.PieceVisual customPiece)
        {
            // Without a filter or a valid visual, the piece keeps its authored look, and
            // CustomApplied stays false so Dress runs as usual.
            if (piece.Filter == null || !customPiece.IsValid)
            {
                return;
            }
            piece.Filter.sharedMesh = customPiece.Mesh;
            piece.Renderer.sharedMaterials = customPiece.Materials;
            // A child mesh is reset to identity so the custom mesh sits at the piece's origin, the
            // same place the refit collider is centred.
            if (piece.HasChildRenderer && piece.Renderer != null)
            {
                Transform localForm = piece.Renderer.transform;
                localForm.localPosition = Vector3.zero;
                localForm.localRotation = Quaternion.identity;
                localForm.localScale = Vector3.one;
            }
            // Each bounds axis is floored at 0.06 so a flat custom mesh still gets a collider with
            // thickness.
            float x = Mathf.Max(0.06f, customPiece.BoundsSize.x);
            float y = Mathf.Max(0.06f, customPiece.BoundsSize.y);
            float z = Mathf.Max(0.06f, customPiece.BoundsSize.z);
            BoxCollider authoredBox = piece.Collider as BoxCollider;
            if (authoredBox != null)
            {
                authoredBox.center = Vector3.zero;
                authoredBox.size = new Vector3(x, y, z);
            }
            else
            {
                SphereCollider authoredSphere = piece.Collider as SphereCollider;
                if (authoredSphere != null)
                {
                    authoredSphere.center = Vector3.zero;
                    // The sphere radius is half the largest axis, so the sphere encloses the
                    // longest extent.
                    authoredSphere.radius = 0.5f * Mathf.Max(x, Mathf.Max(y, z));
                }
                else
                {
                    CapsuleCollider authoredCapsule = piece.Collider as CapsuleCollider;
                    if (authoredCapsule != null)
                    {
                        authoredCapsule.center = Vector3.zero;
                        // The capsule runs along the longest axis, with a radius of a quarter of
                        // the other two summed. For example, bounds (0.1, 0.4, 0.2) give direction
                        // 1, height 0.4 and radius 0.075.
                        if (x >= y && x >= z)
                        {
                            authoredCapsule.direction = 0;
                            authoredCapsule.height = x;
                            authoredCapsule.radius = 0.25f * (y + z);
                        }
                        else if (y >= x && y >= z)
                        {
                            authoredCapsule.direction = 1;
                            authoredCapsule.height = y;
                            authoredCapsule.radius = 0.25f * (x + z);
                        }
                        else
                        {
                            authoredCapsule.direction = 2;
                            authoredCapsule.height = z;
                            authoredCapsule.radius = 0.25f * (x + y);
                        }
                    }
                }
            }
            // A scale of one means the bounds-based fit applies unscaled; Launch and SpawnAtRest
            // read ActiveScale.
            piece.ActiveScale = Vector3.one;
            piece.CustomApplied = true;
        }

        // Put a pooled piece back to the authored mesh and collider, with its authored materials, for
        // banking and reuse.
        private static void RestoreAuthoredPieceState(Piece piece)
        {
            // The authored mesh, materials, child pose and collider shape captured in Create are
            // written back.
            if (piece.Filter != null)
            {
                piece.Filter.sharedMesh = piece.AuthoredMesh;
            }
            if (piece.Renderer != null)
            {
                piece.Renderer.sharedMaterials = piece.Authored;
                if (piece.HasChildRenderer)
                {
                    Transform localForm = piece.Renderer.transform;
                    localForm.localPosition = piece.AuthoredMeshLocalPos;
                    localForm.localRotation = piece.AuthoredMeshLocalRot;
                    localForm.localScale = piece.AuthoredMeshLocalScale;
                }
            }
            BoxCollider authoredBox = piece.Collider as BoxCollider;
            if (authoredBox != null)
            {
                authoredBox.center = piece.AuthoredColliderCenter;
                authoredBox.size = piece.AuthoredBoxSize;
            }
            else
            {
                SphereCollider authoredSphere = piece.Collider as SphereCollider;
                if (authoredSphere != null)
                {
                    authoredSphere.center = piece.AuthoredColliderCenter;
                    authoredSphere.radius = piece.AuthoredColliderRadius;
                }
                else
                {
                    CapsuleCollider authoredCapsule = piece.Collider as CapsuleCollider;
                    if (authoredCapsule != null)
                    {
                        authoredCapsule.center = piece.AuthoredColliderCenter;
                        authoredCapsule.radius = piece.AuthoredColliderRadius;
                        authoredCapsule.height = piece.AuthoredCapsuleHeight;
                        authoredCapsule.direction = piece.AuthoredCapsuleDirection;
                    }
                }
            }
            // Clearing the flag lets Dress handle the piece on its next launch.
            piece.CustomApplied = false;
            piece.ActiveScale = piece.BaseScale;
        }

        // Put the suit material into the piece's suit slot, or restore the authored materials when there
        // is no suit.
        private static void Dress(Piece piece, UnityEngine.Material suit)
        {
            // A piece with no suit slot keeps whatever materials it has.
            if (piece.Dressed == null || piece.SuitSlot < 0)
            {
                return;
            }
            // With no suit, the authored materials are put back, so a piece dressed earlier
            // doesn't keep an old suit.
            if (suit == null || piece.Authored.Length == 0)
            {
                piece.Renderer.sharedMaterials = piece.Authored;
                return;
            }
            // The authored array is copied into the reused buffer and only the suit slot is
            // replaced.
            Array.Copy(piece.Authored, piece.Dressed, piece.Authored.Length);
            piece.Dressed[piece.SuitSlot] = suit;
            piece.Renderer.sharedMaterials = piece.Dressed;
        }

        // The suit material of the unlockable with this id; null to leave the prefab as authored.
        internal static UnityEngine.Material ResolveSuit(int suitId)
        {
            StartOfRound round = StartOfRound.Instance;
            // Any missing link in the round's unlockable list leaves the prefab as authored.
            if (round == null || round.unlockablesList == null || round.unlockablesList.unlockables == null)
            {
                return null;
            }
            List<UnlockableItem> unlockables = round.unlockablesList.unlockables;
            // Out-of-range or empty unlockable entries also return null.
            if (suitId < 0 || suitId >= unlockables.Count || unlockables[suitId] == null)
            {
                return null;
            }
            return unlockables[suitId].suitMaterial;
        }

        private static Transform ResolveElevator()
        {
            StartOfRound round = StartOfRound.Instance;
            // Null outside a round, which makes SpawnAtRest skip ship-local records and
            // CapturePoses save world poses.
            return round != null ? round.elevatorTransform : null;
        }

        private static Vector3 ToVector(in BloodFXGibVec3 value)
        {
            return new Vector3(value.X, value.Y, value.Z);
        }

        /// <summary>
        /// Launch a spill's flesh chunks from the origin with their burst and audio; returns the count
        /// launched. Nothing happens while the mod is disabled or without a gib kit.
        /// </summary>
        internal static int SpawnSpill(in BloodFXGibSpill worldSpill, Vector3 origin)
        {
            // A missing config entry counts as disabled.
            if (!(BloodFXBootstrap.Enabled?.Value ?? false) || !RefreshPrefabs())
            {
                return 0;
            }
            uint deathId = worldSpill.DeathId;
            // Select fills SpillChunks and returns how many are valid.
            int count = BloodFXGibSpillLayout.Select(worldSpill, VariantCounts[(int)BloodFXGibCategory.Chunk], SpillChunks);
            float now = Time.time;
            // The decal share is opened before the chunks launch and before the burst plays.
            BloodFXDirector.OpenGibDecalShare(deathId);
            int launched = 0;
            for (int i = 0; i < count; i++)
            {
                BloodFXGibSpillChunk chunk = SpillChunks[i];
                // Spill chunks are always flesh-only and launched undressed, with a null suit.
                int variant = ResolveChunkVariant(chunk.Variant, true);
                Piece piece = Take(BloodFXGibCategory.Chunk, variant);
                if (piece == null)
                {
                    continue;
                }
                // Offsets, velocities and spins are used as given in world space, with no yaw; the
                // rotation comes from each chunk's Euler angles.
                Launch(piece, deathId, origin + ToVector(chunk.Offset), Quaternion.Euler(ToVector(chunk.Euler)),
                    ToVector(chunk.Velocity), ToVector(chunk.Spin), worldSpill.LifetimeSeconds, null, now);
                launched++;
            }
            BloodFXDirector.PlayGibBurst(deathId, origin, SpillHeading(worldSpill));
            BloodFXGibAudio.PlayBurst(origin);
            return launched;
        }

        // A mouth spill pours downward along its velocity; every other spill heads up.
        private static Vector3 SpillHeading(in BloodFXGibSpill spill)
        {
            if (spill.Style != BloodFXGibSpillStyle.Mouth)
            {
                return Vector3.up;
            }
            // For example, a velocity of (0,0,2) gives (0,-1,2) before normalizing, while a
            // velocity of (0,1,0) cancels to zero and falls back to straight down.
            Vector3 heading = Vector3.down + ToVector(spill.Velocity);
            return heading.sqrMagnitude > MinSpillHeadingSqr ? heading.normalized : Vector3.down;
        }

        private static string FormatStageMs(
            long pieces,
            long decals,
            long walls,
            long plume,
            long audio,
            long total)
        {
            // One " ms:" suffix shared by the immediate and the deferred log lines.
            return " ms: pieces=" + TicksToMs(pieces) + " decals=" + TicksToMs(decals)
                + " walls=" + TicksToMs(walls) + " plume=" + TicksToMs(plume) + " audio=" + TicksToMs(audio)
                + " total=" + TicksToMs(total);
        }

        private static string TicksToMs(long ticks)
        {
            // For example, 25000 ticks at a frequency of 10,000,000 print as 2.50; the invariant
            // culture keeps the decimal point fixed.
            return (ticks * 1000.0 / Stopwatch.Frequency).ToString("0.00", CultureInfo.InvariantCulture);
        }

        // One burst's report line, written on a later frame so the first piece's live state can be read.
        private sealed class PieceReport
        {
            internal uint DeathId;
            /// <summary>
            /// Launch frame; WriteDueReports waits for a later one.
            /// </summary>
            internal int Frame;
            internal bool Blast;
            internal Vector3 Origin;
            internal float BodySpeed;
            internal Vector3 Feet;
            internal int Launched;
            internal int Requested;
            /// <summary>
            /// First piece launched, read back when the report is written to show its live state.
            /// </summary>
            internal Piece First;
            /// <summary>
            /// Serial of First at launch, compared in WriteReport to detect reuse.
            /// </summary>
            internal uint FirstSerial;
            internal Vector3 FirstPosition;
            internal float FirstSpeed;
            internal long PiecesTicks;
            internal long DecalTicks;
            internal long WallTicks;
            internal long PlumeTicks;
            internal long AudioTicks;
            internal long TotalTicks;
            /// <summary>
            /// Launched pieces tallied by category value.
            /// </summary>
            internal readonly int[] Categories = new int[8];

            /// <summary>
            /// Resets every field so a reused object carries nothing from its previous burst.
            /// </summary>
            internal void Clear()
            {
                Array.Clear(Categories, 0, Categories.Length);
                DeathId = 0;
                Frame = 0;
                Blast = false;
                Origin = Vector3.zero;
                BodySpeed = 0f;
                Feet = Vector3.zero;
                Launched = 0;
                Requested = 0;
                First = null;
                FirstSerial = 0;
                FirstPosition = Vector3.zero;
                FirstSpeed = 0f;
                PiecesTicks = 0;
                DecalTicks = 0;
                WallTicks = 0;
                PlumeTicks = 0;
                AudioTicks = 0;
                TotalTicks = 0;
            }
        }

        // One pooled gib instance, with the authored state it is restored to before banking.
        private sealed class Piece
        {
            /// <summary>
            /// The prefab this copy was made from, and the key of its stack in Free.
            /// </summary>
            internal GameObject Prefab;
            internal GameObject Instance;
            internal Transform Transform;
            internal Rigidbody Body;
            internal Collider Collider;
            internal Renderer Renderer;
            internal MeshFilter Filter;
            /// <summary>
            /// Mesh put back by RestoreAuthoredPieceState after a custom visual.
            /// </summary>
            internal Mesh AuthoredMesh;
            internal bool HasChildRenderer;
            internal Vector3 AuthoredMeshLocalPos;
            internal Quaternion AuthoredMeshLocalRot;
            internal Vector3 AuthoredMeshLocalScale;
            internal Vector3 AuthoredColliderCenter;
            internal Vector3 AuthoredBoxSize;
            internal float AuthoredColliderRadius;
            internal float AuthoredCapsuleHeight;
            internal int AuthoredCapsuleDirection;
            /// <summary>
            /// Authored material array, the source for Dress and for restores.
            /// </summary>
            internal UnityEngine.Material[] Authored;
            /// <summary>
            /// Index of the suit material in Authored, or -1 when the piece has none.
            /// </summary>
            internal int SuitSlot;
            /// <summary>
            /// Buffer Dress fills, allocated only when SuitSlot is valid.
            /// </summary>
            internal UnityEngine.Material[] Dressed;
            internal BloodFXGibImpactProbe Probe;
            /// <summary>
            /// Authored scale, restored on banking.
            /// </summary>
            internal Vector3 BaseScale;
            /// <summary>
            /// Scale used at launch: BaseScale, or one after a custom visual.
            /// </summary>
            internal Vector3 ActiveScale;
            /// <summary>
            /// Set by ApplyCustomPiece; stops Dress from replacing the custom materials.
            /// </summary>
            internal bool CustomApplied;
            /// <summary>
            /// Scale that Tick's shrink starts from, in whatever parent space the piece is in.
            /// </summary>
            internal Vector3 ShrinkFrom;
            internal BloodFXGibCategory Category;
            internal int Variant;
            internal uint DeathId;
            /// <summary>
            /// Take stamp; the lowest live serial is the oldest piece.
            /// </summary>
            internal uint Serial;
            internal float SpawnedAt;
            internal float Lifetime;
            /// <summary>
            /// Continuous time spent below SettleSpeed while flying.
            /// </summary>
            internal float SlowFor;
            internal bool Flying;
            /// <summary>
            /// True once the piece has been parented to the elevator, which makes CapturePoses
            /// check for a ship-local pose.
            /// </summary>
            internal bool InShip;
        }
    }
}
