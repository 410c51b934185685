/*
 * Pools Unity gib objects (body-part and chunk prefabs), launches them as rigidbodies when a death
 * is gibbed, and lets them settle, shrink and go back to the pool. Spawn, SpawnLoose, SpawnSpill
 * and SpawnAtRest all draw pieces through Take, which reuses a banked instance of the same prefab
 * or builds one with Create, and records it in the dense Live array. Tick must run once per frame:
 * it flies, settles and shrinks live pieces, returns expired ones through Return and Bank, and
 * flushes the delayed diagnostics. CapturePoses and SpawnAtRest save and rebuild resting pieces
 * through a snapshot. LendWarmDraw and ReturnWarmDraw briefly lend banked pieces to an outside
 * rig.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace TelviVia.Experience.BloodFX
{
    internal static class BloodFXGibPieces
    {
        /// <summary>
        /// Every object in a created gib hierarchy is moved onto this layer by PrepareHierarchy.
        /// </summary>
        internal const int GibLayer = 12;
        /// <summary>
        /// Hard cap on simultaneously live pieces; when Live is full, Take recycles the piece with
        /// the lowest serial before adding another.
        /// </summary>
        internal const int MaxLivePieces = 176;

        /// <summary>
        /// Number of gib categories; sizes Prefabs, VariantCounts, Names and each report's
        /// per-category counters, all indexed by the category's integer value.
        /// </summary>
        private const int CategoryCount = 8;
        /// <summary>
        /// Layer masks and priority written onto every created collider; the values are used as
        /// they stand.
        /// </summary>
        private const int IncludeLayers = 855638016;
        private const int ExcludeLayers = 1074790912;
        private const int LayerOverridePriority = 1;
        /// <summary>
        /// A flying piece counts as slow below this speed in metres per second; the squared form
        /// lets Simulate compare against sqrMagnitude without a square root.
        /// </summary>
        private const float SettleSpeed = 0.05f;
        private const float SettleSpeedSqr = SettleSpeed * SettleSpeed;
        /// <summary>
        /// A piece must stay slow this many seconds in a row before it settles, and it is forced to
        /// settle once it has been alive MaxFlightSeconds.
        /// </summary>
        private const float SettleAfterSeconds = 1f;
        private const float MaxFlightSeconds = 6f;
        /// <summary>
        /// Over the final ShrinkSeconds of its lifetime a piece scales linearly down to zero before
        /// it is returned.
        /// </summary>
        private const float ShrinkSeconds = 1.5f;
        private const float MaxAngularSpeed = 20f;
        private const float MaxDepenetrationSpeed = 1f;
        /// <summary>
        /// Height above the body's feet at which the burst effects and burst audio are played.
        /// </summary>
        private const float BurstHeight = 1.6f;
        private const string RootName = "TelviVia_BloodFXGibs";
        private const string UntaggedTag = "Untagged";
        private const string LogPrefix = "[TelviVia.BloodFX.Gib] ";

        /// <summary>
        /// Dense array of live pieces: only indices below _liveCount are filled, and RemoveLive
        /// keeps it packed by swapping in the last entry.
        /// </summary>
        private static readonly Piece[] Live = new Piece[MaxLivePieces];
        /// <summary>
        /// Banked, inactive pieces keyed by their source prefab, so a piece is only ever reused for
        /// the same prefab it was built from.
        /// </summary>
        private static readonly Dictionary<GameObject, Stack<Piece>> Free = new Dictionary<GameObject, Stack<Piece>>();
        /// <summary>
        /// Per-category prefab arrays and their lengths, refreshed from BloodFXAssets by
        /// RefreshPrefabs on each spawn or prewarm call.
        /// </summary>
        private static readonly GameObject[][] Prefabs = new GameObject[CategoryCount][];
        private static readonly int[] VariantCounts = new int[CategoryCount];
        /// <summary>
        /// Scratch buffer that BloodFXGibLayout.Select fills; only the first 'requested' entries
        /// are read after each call.
        /// </summary>
        private static readonly BloodFXGibPieceSpec[] Specs = new BloodFXGibPieceSpec[22];
        private static readonly string[] Names =
        {
            "BloodFX_Gib_Head", "BloodFX_Gib_ArmL", "BloodFX_Gib_ArmR", "BloodFX_Gib_LegL",
            "BloodFX_Gib_LegR", "BloodFX_Gib_Chunk", "BloodFX_Gib_Torso", "BloodFX_Gib_Pelvis"
        };

        /// <summary>
        /// Fixed pool of eight pending launch reports; _pendingReports counts the in-use entries at
        /// the front, oldest first.
        /// </summary>
        private static readonly PieceReport[] Reports = CreateReports(8);
        /// <summary>
        /// Fixed pool of four frame-time samplers, in use from the front in the same way as
        /// Reports, counted by _pendingSamplers.
        /// </summary>
        private static readonly FrameSampler[] Samplers = CreateSamplers(4);
        private static readonly StringBuilder SampleLine = new StringBuilder(256);
        /// <summary>
        /// Pieces currently lent out by LendWarmDraw; they are in neither Live nor Free until
        /// ReturnWarmDraw banks them.
        /// </summary>
        private static readonly List<Piece> WarmLent = new List<Piece>();

        private static int _pendingReports;
        private static int _pendingSamplers;
        private static Transform _root;
        private static int _liveCount;
        /// <summary>
        /// Incremented for each piece Take hands out; the lowest value among live pieces marks the
        /// oldest, and reports use it to tell whether their first piece has since been recycled.
        /// </summary>
        private static uint _serial;
        /// <summary>
        /// Makes sure the missing collider/renderer warning is logged only once for the whole
        /// process.
        /// </summary>
        private static bool _badPrefabWarned;

        internal static int LiveCount { get { return _liveCount; } }

        /// <summary>
        /// Times each stage with Stopwatch ticks so the delayed report can show per-stage
        /// milliseconds.
        /// </summary>
        internal static void Spawn(in BloodFXGibOutcome outcome)
        {
            long startedAt = Stopwatch.GetTimestamp();
            // Without a complete gib asset kit nothing is spawned, and no report or sampler is
            // opened.
            if (!RefreshPrefabs())
            {
                BloodFXBootstrap.Log?.LogInfo(LogPrefix + string.Format("Gib death #{0}: no pieces (this machine has no complete gib kit).", outcome.DeathId));
                return;
            }

            Vector3 position = ToVector(outcome.Position);
            Quaternion rotation = Quaternion.Euler(0f, outcome.Yaw, 0f);
            Material suit = ResolveSuit(outcome.SuitId);
            float now = Time.time;

            bool blast = BloodFXGibBlast.IsBlast(outcome.Velocity);
            // Fills Specs and returns how many are valid; the blast flag is passed in so the
            // layout can pick pieces for a blast case.
            int requested = BloodFXGibLayout.Select(outcome.Seed, VariantCounts, outcome.SurvivorMax, outcome.ChunkMax, Specs, blast);
            // If the blast applies it sets the spec velocities itself and yields a layout-space
            // handoff point; otherwise the body's inherited velocity is added to every piece
            // instead.
            bool blastApplied = BloodFXGibBlast.Apply(outcome.Seed, outcome.Yaw, outcome.Velocity, Specs, requested, out BloodFXGibVec3 handoff);
            Vector3 inherited = blastApplied
                ? Vector3.zero
                : ToVector(BloodFXGibLayout.InheritedVelocity(outcome.Velocity));

            // The report slot is opened before the loop so it can record the first launched piece;
            // it only becomes pending further down, once at least one piece has launched.
            PieceReport report = OpenReport();
            long piecesStarted = Stopwatch.GetTimestamp();
            int launched = 0;
            for (int i = 0; i < requested; i++)
            {
                BloodFXGibPieceSpec spec = Specs[i];
                // Take returns null when the variant has no usable prefab; that piece is skipped
                // and left out of the counts.
                Piece piece = Take(spec.Category, spec.Variant);
                if (piece == null) continue;

                // Spec offsets, velocities and spins are in body space; rotating by the yaw-only
                // rotation and adding the feet position puts them into world space.
                Vector3 offset = position + rotation * ToVector(spec.Offset);
                Vector3 velocity = rotation * ToVector(spec.Velocity) + inherited;
                Vector3 spin = rotation * ToVector(spec.Spin);
                Launch(piece, outcome.DeathId, offset, rotation, velocity, spin, outcome.LifetimeSeconds, suit, now);

                report.Categories[(int)spec.Category]++;
                // The post-increment test is true only for the first piece that actually launches,
                // so skipped specs never become the report's first piece.
                if (launched++ == 0)
                {
                    report.First = piece;
                    report.FirstSerial = piece.Serial;
                    report.FirstPosition = offset;
                    report.FirstSpeed = velocity.magnitude;
                }
            }
            long piecesTicks = Stopwatch.GetTimestamp() - piecesStarted;

            Vector3 burstPoint = position + Vector3.up * BurstHeight;
            // A blast aims the burst along the raw body velocity; otherwise the inherited velocity
            // is used when its squared length exceeds 1e-4, and straight up when it does not.
            Vector3 heading = blastApplied ? ToVector(outcome.Velocity) : (inherited.sqrMagnitude > MinSpillHeadingSqr ? inherited : Vector3.up);
            BloodFXDirector.OpenGibDecalShare(outcome.DeathId);
            BloodFXDirector.PlayGibBurst(outcome.DeathId, burstPoint, heading);
            // The director stores its own ring and plume timings during PlayGibBurst, so they are
            // read back straight after that call.
            long decalTicks = BloodFXDirector.LastGibRingTicks;
            long plumeTicks = BloodFXDirector.LastGibPlumeTicks;
            long wallStarted = Stopwatch.GetTimestamp();
            if (blastApplied)
                BloodFXDirector.PlayGibWallPass(outcome.DeathId, outcome.Seed, burstPoint, position, position + rotation * ToVector(handoff), heading);
            long wallTicks = Stopwatch.GetTimestamp() - wallStarted;
            BloodFXGibAudio.PlayBurst(burstPoint);
            // Measured from the end of the wall stage, so this covers the audio call only.
            long audioTicks = Stopwatch.GetTimestamp() - (wallStarted + wallTicks);

            BloodFXBootstrap.Trace(string.Format("Gib: death #{0} burst {1} piece(s) at {2}.", outcome.DeathId, launched, BloodFXDirector.Format(position)));
            long totalTicks = Stopwatch.GetTimestamp() - startedAt;
            // A frame sampler is opened even when nothing launched, so frame costs are still
            // logged for a death that drew no pieces.
            OpenSampler(outcome.DeathId);
            if (launched == 0)
            {
                BloodFXBootstrap.Log?.LogInfo(LogPrefix + string.Format("Gib death #{0}: no pieces launched at {1} (", outcome.DeathId, BloodFXDirector.Format(position))
                    + (requested == 0
                        ? string.Format("the layout drew none at maxima {0}/{1}", outcome.SurvivorMax, outcome.ChunkMax)
                        : string.Format("none of {0} piece(s) had a usable prefab", requested))
                    + ")." + FormatStageMs(piecesTicks, decalTicks, wallTicks, plumeTicks, audioTicks, totalTicks));
                // Returning here leaves _pendingReports unchanged, so the report slot opened above
                // is reused by the next spawn.
                return;
            }

            report.DeathId = outcome.DeathId;
            report.Frame = Time.frameCount;
            report.Blast = blastApplied;
            // The handoff point is transformed the same way as the piece offsets; when no blast
            // applied the out value is written to the log only as Origin, and only in blast mode.
            report.Origin = position + rotation * ToVector(handoff);
            report.BodySpeed = outcome.Velocity.Magnitude;
            report.Feet = position;
            report.Launched = launched;
            report.Requested = requested;
            report.PiecesTicks = piecesTicks;
            report.DecalTicks = decalTicks;
            report.WallTicks = wallTicks;
            report.PlumeTicks = plumeTicks;
            report.AudioTicks = audioTicks;
            report.TotalTicks = totalTicks;
            // Committing the report here makes Tick log it on a later frame, once the pieces have
            // had a frame to render.
            _pendingReports++;
        }

        /// <summary>
        /// Rebuilds resting pieces from a snapshot entry and returns how many were placed; pieces
        /// come back kinematic with colliders off, just as Create or Bank left them.
        /// </summary>
        internal static int SpawnAtRest(BloodFXGibSnapshot.Entry entry)
        {
            if (entry == null || !RefreshPrefabs()) return 0;

            Transform elevator = ResolveElevator();
            Material suit = ResolveSuit(entry.SuitId);
            float now = Time.time;
            int count = 0;
            for (int i = 0; i < entry.PieceCount; i++)
            {
                BloodFXGibSnapshot.Piece stored = entry.PieceAt(i);
                int category = (int)stored.Category;
                // A variant index beyond the current prefab count, for example after the asset kit
                // changed, is skipped.
                if (stored.Variant >= VariantCounts[category]) continue;
                bool shipLocal = stored.ShipLocal;
                // Ship-local poses are stored relative to the elevator and cannot be placed
                // without it.
                if (shipLocal && elevator == null) continue;

                Piece piece = Take(stored.Category, stored.Variant);
                if (piece == null) continue;

                // Stored components are renormalised so a slightly off quaternion still gives a
                // valid rotation.
                Quaternion rotation = Quaternion.Normalize(new Quaternion(stored.RotationX, stored.RotationY, stored.RotationZ, stored.RotationW));
                Transform t = piece.Transform;
                if (shipLocal)
                {
                    // The stored position is in elevator space; it is converted to world space,
                    // then the piece is parented while keeping that world pose.
                    t.SetPositionAndRotation(elevator.TransformPoint(ToVector(stored.Position)), elevator.rotation * rotation);
                    t.localScale = piece.BaseScale;
                    t.SetParent(elevator, true);
                }
                else
                {
                    t.SetPositionAndRotation(ToVector(stored.Position), rotation);
                    t.localScale = piece.BaseScale;
                }
                // Captured after parenting, because keeping the world pose can change localScale,
                // and Tick shrinks from this value.
                piece.ShrinkFrom = t.localScale;
                Dress(piece, suit);
                piece.DeathId = entry.DeathId;
                piece.SpawnedAt = now;
                // SpawnedAt is reset to now, so the piece lives for exactly the remaining seconds
                // from the moment it is restored.
                piece.Lifetime = entry.RemainingSeconds;
                piece.SlowFor = 0f;
                piece.Flying = false;
                piece.InShip = shipLocal;
                piece.Instance.SetActive(true);
                count++;
            }
            return count;
        }

        /// <summary>
        /// Launches one piece of the given category, picking the variant as seed modulo the variant
        /// count (capped at 256); for example seed 1003 with 4 variants picks variant 3.
        /// </summary>
        internal static bool SpawnLoose(BloodFXGibCategory category, uint deathId, uint seed, Vector3 position, Quaternion rotation, Vector3 velocity, Vector3 spin, float lifetime, int suitId)
        {
            if ((int)category >= CategoryCount || !RefreshPrefabs()) return false;
            int count = Math.Min(VariantCounts[(int)category], 256);
            if (count <= 0) return false;

            Piece piece = Take(category, (int)(seed % (uint)count));
            if (piece == null) return false;

            Launch(piece, deathId, position, rotation, velocity, spin, lifetime, ResolveSuit(suitId), Time.time);
            return true;
        }

        /// <summary>
        /// For each snapshot entry, appends the pose of every live piece carrying that entry's
        /// death id, in the form SpawnAtRest reads back.
        /// </summary>
        internal static void CapturePoses(BloodFXGibSnapshot snapshot)
        {
            if (snapshot == null || _liveCount == 0) return;

            Transform elevator = ResolveElevator();
            for (int e = 0; e < snapshot.Count; e++)
            {
                BloodFXGibSnapshot.Entry entry = snapshot[e];
                for (int i = 0; i < _liveCount; i++)
                {
                    Piece piece = Live[i];
                    // Variants above 255 are skipped because the stored variant is a byte.
                    if (piece.DeathId != entry.DeathId || piece.Instance == null || piece.Variant > 255) continue;

                    Transform t = piece.Transform;
                    // A pose is saved ship-local only while the piece is still parented to the
                    // elevator; any other piece is saved in world space.
                    bool shipLocal = piece.InShip && elevator != null && t.parent == elevator;
                    Vector3 position = shipLocal ? t.localPosition : t.position;
                    Quaternion rotation = shipLocal ? t.localRotation : t.rotation;
                    BloodFXGibSnapshot.Piece stored = new BloodFXGibSnapshot.Piece(
                        piece.Category, (byte)piece.Variant, shipLocal,
                        new BloodFXGibVec3(position.x, position.y, position.z),
                        rotation.x, rotation.y, rotation.z, rotation.w);
                    // Once an entry refuses a piece it is taken as full, and the scan moves on to
                    // the next entry.
                    if (!entry.TryAddPiece(stored)) break;
                }
            }
        }

        /// <summary>
        /// Per-frame driver: report and sampler flushing runs even when no pieces are live.
        /// </summary>
        internal static void Tick()
        {
            if (_pendingReports > 0) WriteDueReports(Time.frameCount);
            if (_pendingSamplers > 0) SampleFrames(Time.frameCount);
            if (_liveCount == 0) return;
            // If the root object no longer exists, the pooled instances are treated as gone and
            // every reference is dropped.
            if (_root == null) { ForgetPool(); return; }

            float now = Time.time;
            float dt = Time.deltaTime;
            StartOfRound sr = StartOfRound.Instance;
            Collider shipBounds = (sr != null) ? sr.shipBounds : null;
            Transform elevator = (sr != null) ? sr.elevatorTransform : null;
            // Walks backwards because Return and RemoveLive move the last entry into slot i; that
            // entry has already been visited, so none are skipped or handled twice.
            for (int i = _liveCount - 1; i >= 0; i--)
            {
                Piece piece = Live[i];
                if (piece.Instance == null) { RemoveLive(i); continue; }

                float age = now - piece.SpawnedAt;
                float remaining = piece.Lifetime - age;
                if (remaining <= 0f) { Return(i); continue; }

                if (piece.Flying) Simulate(piece, age, dt, shipBounds, elevator);
                // Linear fade over the last 1.5 s: with 0.75 s remaining, scale is ShrinkFrom
                // times 0.5.
                if (remaining < ShrinkSeconds) piece.Transform.localScale = piece.ShrinkFrom * (remaining / ShrinkSeconds);
            }
        }

        /// <summary>
        /// Banks every live piece, walking from the end so each removal swaps in an entry that has
        /// already been handled.
        /// </summary>
        internal static void ReturnAll()
        {
            if (_root == null) { ForgetPool(); return; }
            for (int i = _liveCount - 1; i >= 0; i--) Return(i);
        }

        /// <summary>
        /// Places a piece that Take has just handed out, resets its per-life state and starts it
        /// flying as a non-kinematic body.
        /// </summary>
        private static void Launch(Piece piece, uint deathId, Vector3 position, Quaternion rotation, Vector3 velocity, Vector3 spin, float lifetime, Material suit, float now)
        {
            Transform t = piece.Transform;
            t.SetPositionAndRotation(position, rotation);
            t.localScale = piece.BaseScale;
            // ShrinkFrom starts at the base scale; it is only recaptured if the piece later
            // settles into the ship.
            piece.ShrinkFrom = piece.BaseScale;
            Dress(piece, suit);

            piece.DeathId = deathId;
            piece.SpawnedAt = now;
            piece.Lifetime = lifetime;
            piece.SlowFor = 0f;
            piece.Flying = true;
            piece.InShip = false;
            piece.Instance.SetActive(true);

            Rigidbody rb = piece.Body;
            rb.isKinematic = false;
            rb.interpolation = RigidbodyInterpolation.Interpolate;
            // Continuous dynamic detection and interpolation are only used in flight; Settle and
            // Bank reset them to discrete and none.
            rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            rb.position = position;
            rb.rotation = rotation;
            rb.velocity = velocity;
            rb.angularVelocity = spin;
            piece.Collider.enabled = true;
            rb.WakeUp();
            // The impact probe is armed with this death id and disarmed whenever the piece settles
            // or is banked.
            if (piece.Probe != null) piece.Probe.Arm(deathId);
        }

        /// <summary>
        /// Decides whether a flying piece has come to rest: physics sleep, reaching the flight-time
        /// limit, or staying under SettleSpeed for SettleAfterSeconds in a row.
        /// </summary>
        private static void Simulate(Piece piece, float age, float deltaTime, Collider shipBounds, Transform elevator)
        {
            Rigidbody rb = piece.Body;
            bool resting = age >= MaxFlightSeconds || rb.IsSleeping();
            if (!resting)
            {
                if (rb.velocity.sqrMagnitude < SettleSpeedSqr)
                {
                    // Slow time adds up across frames; at 60 fps about 60 slow frames in a row
                    // reach the one-second threshold.
                    piece.SlowFor += deltaTime;
                    resting = piece.SlowFor >= SettleAfterSeconds;
                }
                else
                {
                    // One fast frame resets the count, so a piece that bounces has to start its
                    // slow second again.
                    piece.SlowFor = 0f;
                }
            }
            if (resting) Settle(piece, shipBounds, elevator);
        }

        /// <summary>
        /// Freezes the piece where it lies: velocities are cleared before it turns kinematic, and
        /// the collider is turned off so it no longer collides.
        /// </summary>
        private static void Settle(Piece piece, Collider shipBounds, Transform elevator)
        {
            Rigidbody rb = piece.Body;
            rb.velocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
            rb.collisionDetectionMode = CollisionDetectionMode.Discrete;
            rb.isKinematic = true;
            rb.interpolation = RigidbodyInterpolation.None;
            piece.Collider.enabled = false;
            piece.Flying = false;
            if (piece.Probe != null) piece.Probe.Disarm();

            if (BloodFXDirector.IsInShip(shipBounds, elevator, piece.Transform.position))
            {
                // A piece resting inside the ship bounds is parented to the elevator, keeping its
                // world pose, so it moves with the ship.
                piece.Transform.SetParent(elevator, true);
                // Recaptured because reparenting with the world pose kept may change localScale,
                // and the end-of-life shrink scales from this value.
                piece.ShrinkFrom = piece.Transform.localScale;
                piece.InShip = true;
            }
        }

        /// <summary>
        /// Hands out a live piece for a category and variant, or null when that variant has no
        /// prefab or the instance cannot be built.
        /// </summary>
        private static Piece Take(BloodFXGibCategory category, int variant)
        {
            GameObject[] variants = Prefabs[(int)category];
            if (variants == null || variant < 0 || variant >= variants.Length || variants[variant] == null) return null;

            // EnsureRoot may call ForgetPool and empty Live, so it runs before the capacity check.
            EnsureRoot();
            // When Live is full the lowest-serial piece is banked first, so the newest gib always
            // gets a slot.
            if (_liveCount == MaxLivePieces) Return(OldestLive());

            GameObject prefab = variants[variant];
            Piece piece = null;
            if (Free.TryGetValue(prefab, out Stack<Piece> banked))
            {
                // Banked entries whose GameObject has been destroyed are popped and dropped until
                // a usable one turns up.
                while (banked.Count > 0 && piece == null)
                {
                    Piece candidate = banked.Pop();
                    if (candidate.Instance != null) piece = candidate;
                }
            }
            if (piece == null) piece = Create(prefab, category, variant);
            if (piece == null) return null;

            piece.Serial = ++_serial;
            Live[_liveCount++] = piece;
            return piece;
        }

        /// <summary>
        /// Instantiates an inactive copy under the root and gives it a kinematic rigidbody, a
        /// disabled collider and an impact probe; returns null if the root has no Collider or no
        /// MeshRenderer is found anywhere in the hierarchy.
        /// </summary>
        private static Piece Create(GameObject prefab, BloodFXGibCategory category, int variant)
        {
            GameObject instance = UnityEngine.Object.Instantiate(prefab, _root, false);
            instance.SetActive(false);
            Collider collider = instance.GetComponent<Collider>();
            MeshRenderer renderer = instance.GetComponentInChildren<MeshRenderer>(true);
            if (collider == null || renderer == null)
            {
                // A gib without a collider or a mesh is not artwork - it cannot fall or be seen. Skip it.
                UnityEngine.Object.Destroy(instance);
                if (!_badPrefabWarned)
                {
                    _badPrefabWarned = true;
                    BloodFXBootstrap.Log?.LogWarning(LogPrefix + "Gib prefab '" + prefab.name + "' has no root collider or no MeshRenderer; its pieces are skipped.");
                }
                return null;
            }

            instance.name = Names[(int)category];
            PrepareHierarchy(instance.transform);

            // The collider starts disabled; Launch turns it on, and Settle and Bank turn it off.
            collider.isTrigger = false;
            collider.includeLayers = IncludeLayers;
            collider.excludeLayers = ExcludeLayers;
            collider.layerOverridePriority = LayerOverridePriority;
            collider.enabled = false;

            Rigidbody body = instance.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.useGravity = true;
            body.collisionDetectionMode = CollisionDetectionMode.Discrete;
            body.interpolation = RigidbodyInterpolation.None;
            body.maxAngularVelocity = MaxAngularSpeed;
            body.maxDepenetrationVelocity = MaxDepenetrationSpeed;

            bool chunk = category == BloodFXGibCategory.Chunk;
            // The prefab's own materials are kept so Bank and Dress can restore them after a suit
            // has been applied.
            Material[] authored = renderer.sharedMaterials;
            BloodFXGibImpactProbe probe = instance.AddComponent<BloodFXGibImpactProbe>();
            probe.IsChunk = chunk;

            return new Piece
            {
                Prefab = prefab,
                Instance = instance,
                Transform = instance.transform,
                Body = body,
                Collider = collider,
                Renderer = renderer,
                Authored = authored,
                Dressed = chunk ? null : new Material[authored.Length],
                Probe = probe,
                BaseScale = instance.transform.localScale,
                Category = category,
                Variant = variant,
            };
        }

        /// <summary>
        /// Removes a live piece by index and banks it if its GameObject still exists; a destroyed
        /// one is simply dropped.
        /// </summary>
        private static void Return(int liveIndex)
        {
            Piece piece = Live[liveIndex];
            RemoveLive(liveIndex);
            if (piece.Instance != null) Bank(piece);
        }

        /// <summary>
        /// Resets a piece to its pooled state (kinematic, collider off, under the root, base scale,
        /// prefab materials, inactive, no death id) and pushes it onto its prefab's stack.
        /// </summary>
        private static void Bank(Piece piece)
        {
            Rigidbody rb = piece.Body;
            // Velocities can only be cleared on a non-kinematic body; a settled piece is already
            // frozen.
            if (!rb.isKinematic)
            {
                rb.velocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
                rb.collisionDetectionMode = CollisionDetectionMode.Discrete;
                rb.isKinematic = true;
                rb.interpolation = RigidbodyInterpolation.None;
            }
            piece.Collider.enabled = false;
            if (piece.Probe != null) piece.Probe.Disarm();
            // Parenting with worldPositionStays false also undoes any elevator parenting from
            // Settle or SpawnAtRest.
            piece.Transform.SetParent(_root, false);
            piece.Transform.localScale = piece.BaseScale;
            if (piece.Dressed != null) piece.Renderer.sharedMaterials = piece.Authored;
            piece.Instance.SetActive(false);
            piece.DeathId = 0u;
            piece.Flying = false;
            piece.InShip = false;

            if (!Free.TryGetValue(piece.Prefab, out Stack<Piece> banked))
            {
                banked = new Stack<Piece>();
                Free[piece.Prefab] = banked;
            }
            banked.Push(piece);
        }

        /// <summary>
        /// Swap-remove without keeping order: with five live pieces, removing index 1 moves index 4
        /// into slot 1 and clears slot 4.
        /// </summary>
        private static void RemoveLive(int liveIndex)
        {
            int last = --_liveCount;
            Live[liveIndex] = Live[last];
            Live[last] = null;
        }

        /// <summary>
        /// Linear scan for the lowest serial; Take only calls it when Live is full, so there is
        /// always an entry to compare.
        /// </summary>
        private static int OldestLive()
        {
            int oldest = 0;
            for (int i = 1; i < _liveCount; i++) if (Live[i].Serial < Live[oldest].Serial) oldest = i;
            return oldest;
        }

        /// <summary>
        /// Destroys the remaining live instances and clears every pool reference; EnsureRoot then
        /// builds a fresh root on the next Take.
        /// </summary>
        private static void ForgetPool()
        {
            for (int i = 0; i < _liveCount; i++) if (Live[i].Instance != null) UnityEngine.Object.Destroy(Live[i].Instance);
            Array.Clear(Live, 0, Live.Length);
            _liveCount = 0;
            Free.Clear();
            _root = null;
        }

        private static void EnsureRoot()
        {
            if (_root != null) return;
            ForgetPool();
            GameObject root = new GameObject(RootName);
            // The root survives scene loads, so pooled instances outlive a scene change.
            UnityEngine.Object.DontDestroyOnLoad(root);
            _root = root.transform;
        }

        /// <summary>
        /// Tops up each prefab's banked stock to the count BloodFXGibPrewarmPlan asks for, and
        /// returns how many instances were created.
        /// </summary>
        internal static int Prewarm(in BloodFXGibPrewarmTargets targets)
        {
            if (!targets.Enabled || !RefreshPrefabs()) return 0;

            EnsureRoot();
            int created = 0;
            for (int category = 0; category < CategoryCount; category++)
            {
                GameObject[] variants = Prefabs[category];
                for (int variant = 0; variant < VariantCounts[category]; variant++)
                {
                    GameObject prefab = variants[variant];
                    if (prefab == null) continue;

                    int target = BloodFXGibPrewarmPlan.PieceTarget(targets, VariantCounts, (BloodFXGibCategory)category, variant);
                    // Only banked instances that still exist count toward the target, so destroyed
                    // ones are replaced.
                    int deficit = BloodFXGibPrewarmPlan.TopUp(target, CountBanked(prefab));
                    for (int i = 0; i < deficit; i++)
                    {
                        Piece piece = Create(prefab, (BloodFXGibCategory)category, variant);
                        if (piece == null) break; // no collider/renderer: another instance fails the same way
                        Bank(piece);
                        created++;
                    }
                }
            }
            return created;
        }

        /// <summary>
        /// Counts the pieces banked for a prefab whose GameObject still exists.
        /// </summary>
        private static int CountBanked(GameObject prefab)
        {
            if (!Free.TryGetValue(prefab, out Stack<Piece> banked)) return 0;
            int count = 0;
            foreach (Piece piece in banked) if (piece.Instance != null) count++;
            return count;
        }

        /// <summary>
        /// Lends at most one banked piece per prefab to the given rig, laid out in a grid, and adds
        /// each instance to 'lent'; returns how many were lent.
        /// </summary>
        internal static int LendWarmDraw(Transform rig, Material suit, List<GameObject> lent)
        {
            if (_root == null || rig == null) return 0;

            int lentCount = 0;
            for (int category = 0; category < CategoryCount; category++)
            {
                GameObject[] variants = Prefabs[category];
                for (int variant = 0; variant < VariantCounts[category]; variant++)
                {
                    GameObject prefab = variants[variant];
                    if (prefab == null || !Free.TryGetValue(prefab, out Stack<Piece> banked)) continue;

                    Piece piece = null;
                    while (banked.Count > 0 && piece == null)
                    {
                        Piece candidate = banked.Pop();
                        if (candidate.Instance != null) piece = candidate;
                    }
                    // A prefab with nothing banked is skipped; this method never builds new
                    // instances.
                    if (piece == null) continue;

                    Transform t = piece.Transform;
                    t.SetParent(rig, false);
                    // Six columns spaced 0.5 apart, centred on the rig: the eighth piece
                    // (lentCount 7) sits at x = (1 - 2.5) * 0.5 = -0.75 and y = (1 - 1.5) * 0.5 =
                    // -0.25.
                    t.localPosition = new Vector3((lentCount % 6 - 2.5f) * 0.5f, (lentCount / 6 - 1.5f) * 0.5f, 0f);
                    t.localRotation = Quaternion.identity;
                    t.localScale = piece.BaseScale;
                    Dress(piece, suit);
                    piece.Instance.SetActive(true);
                    // Lent pieces have been popped from Free and are not in Live, so Take cannot
                    // hand them out and Tick does not touch them until ReturnWarmDraw runs.
                    WarmLent.Add(piece);
                    lent.Add(piece.Instance);
                    lentCount++;
                }
            }
            return lentCount;
        }

        /// <summary>
        /// Gives back every lent piece: banked if the root still exists, otherwise destroyed, since
        /// there is no pool left to hold it.
        /// </summary>
        internal static void ReturnWarmDraw()
        {
            for (int i = 0; i < WarmLent.Count; i++)
            {
                Piece piece = WarmLent[i];
                if (piece.Instance == null) continue;
                if (_root == null) UnityEngine.Object.Destroy(piece.Instance);
                else Bank(piece);
            }
            WarmLent.Clear();
        }

        private static PieceReport[] CreateReports(int count)
        {
            PieceReport[] reports = new PieceReport[count];
            for (int i = 0; i < count; i++) reports[i] = new PieceReport();
            return reports;
        }

        /// <summary>
        /// When all eight slots are pending, the oldest report is written early to free a slot; the
        /// next free slot is then cleared and handed out.
        /// </summary>
        private static PieceReport OpenReport()
        {
            if (_pendingReports == Reports.Length) WriteReport(0, Time.frameCount);
            PieceReport report = Reports[_pendingReports];
            report.Clear();
            return report;
        }

        /// <summary>
        /// Writes each pending report once the current frame is past its launch frame; WriteReport
        /// shifts the later entries down, so the index only advances past reports that are not yet
        /// due.
        /// </summary>
        private static void WriteDueReports(int frame)
        {
            int index = 0;
            while (index < _pendingReports)
            {
                if (frame <= Reports[index].Frame) { index++; continue; }
                WriteReport(index, frame);
            }
        }

        /// <summary>
        /// Logs one launch report, then moves its object to the end of the pending block so the
        /// other pending reports keep their order.
        /// </summary>
        private static void WriteReport(int index, int frame)
        {
            PieceReport report = Reports[index];
            Piece first = report.First;
            GameObject firstObject = first != null ? first.Instance : null;
            // The first piece's live state is read only while that object is still the same piece
            // (same serial and death id) and active; a recycled piece would report another gib's
            // state.
            bool sampled = firstObject != null && first.Serial == report.FirstSerial && first.DeathId == report.DeathId && firstObject.activeSelf;
            int[] counts = report.Categories;
            string mode = report.Blast
                ? string.Format("blast origin={0} bodySpeed={1:0.#}m/s", BloodFXDirector.Format(report.Origin), report.BodySpeed)
                : string.Format("layout bodySpeed={0:0.#}m/s", report.BodySpeed);
            string firstState = "live=n";
            if (sampled)
            {
                Renderer renderer = first.Renderer;
                bool rendererPresent = renderer != null;
                Material material = rendererPresent ? renderer.sharedMaterial : null;
                Shader shader = material != null ? material.shader : null;
                firstState = string.Format("layer={0} rendererEnabled={1} ", firstObject.layer, YesNo(rendererPresent && renderer.enabled))
                    + "visibleNow=" + YesNo(rendererPresent && renderer.isVisible)
                    + " live=y shader='" + (shader != null ? shader.name : "<none>") + "'";
            }

            BloodFXBootstrap.Log?.LogInfo(LogPrefix + string.Format("Gib death #{0} pieces, {1} frame(s) after launch: mode={2} ", report.DeathId, frame - report.Frame, mode)
                + string.Format("feet={0} launched={1}/{2} ", BloodFXDirector.Format(report.Feet), report.Launched, report.Requested)
                + string.Format("armL={0} armR={1} ", counts[1], counts[2])
                + string.Format("legL={0} legR={1} ", counts[3], counts[4])
                + string.Format("torso={0} pelvis={1} ", counts[6], counts[7])
                + string.Format("chunk={0} stillLive={1}; ", counts[5], CountLive(report.DeathId))
                + "first=" + (first != null ? first.Category.ToString() : "none")
                + " launchedAt=" + BloodFXDirector.Format(report.FirstPosition) + " "
                + string.Format("launchSpeed={0:0.#}m/s {1}.", report.FirstSpeed, firstState)
                + FormatStageMs(report.PiecesTicks, report.DecalTicks, report.WallTicks, report.PlumeTicks, report.AudioTicks, report.TotalTicks));

            report.Clear();
            for (int shift = index; shift < _pendingReports - 1; shift++) Reports[shift] = Reports[shift + 1];
            Reports[_pendingReports - 1] = report;
            _pendingReports--;
        }

        private static int CountLive(uint deathId)
        {
            int count = 0;
            for (int i = 0; i < _liveCount; i++) if (Live[i].DeathId == deathId && Live[i].Instance != null) count++;
            return count;
        }

        private static string YesNo(bool value) { return value ? "y" : "n"; }

        private static string FormatStageMs(long pieces, long decals, long walls, long plume, long audio, long total)
        {
            return " ms: pieces=" + TicksToMs(pieces) + " decals=" + TicksToMs(decals) + " walls=" + TicksToMs(walls)
                + " plume=" + TicksToMs(plume) + " audio=" + TicksToMs(audio) + " total=" + TicksToMs(total);
        }

        /// <summary>
        /// Converts Stopwatch ticks to milliseconds with two decimals: at a frequency of
        /// 10,000,000, 25,000 ticks gives "2.50".
        /// </summary>
        private static string TicksToMs(long ticks)
        {
            return (ticks * 1000.0 / Stopwatch.Frequency).ToString("0.00", CultureInfo.InvariantCulture);
        }

        private static FrameSampler[] CreateSamplers(int count)
        {
            FrameSampler[] samplers = new FrameSampler[count];
            for (int i = 0; i < count; i++) samplers[i] = new FrameSampler();
            return samplers;
        }

        /// <summary>
        /// Starts recording frame costs for a death; when all four samplers are busy, the oldest is
        /// written early to free one.
        /// </summary>
        private static void OpenSampler(uint deathId)
        {
            if (_pendingSamplers == Samplers.Length) WriteSampler(0);
            FrameSampler watch = Samplers[_pendingSamplers];
            watch.Clear();
            watch.DeathId = deathId;
            watch.LaunchFrame = Time.frameCount;
            _pendingSamplers++;
        }

        /// <summary>
        /// Stores this frame's unscaled duration and fixed-step count in each open sampler, at slot
        /// frame - LaunchFrame - 1.
        /// </summary>
        private static void SampleFrames(int frame)
        {
            float ms = Time.unscaledDeltaTime * 1000f;
            int steps = BloodFXRuntimeDriver.LastFrameFixedSteps;
            int index = 0;
            while (index < _pendingSamplers)
            {
                FrameSampler watch = Samplers[index];
                int delta = frame - watch.LaunchFrame;
                // Past six frames the sampler is written and removed; the shift moves the next one
                // into this index, so index is not advanced.
                if (delta > FrameSampler.FrameCount) { WriteSampler(index); continue; }
                // Delta 0 is the launch frame itself and is not recorded; deltas 1 to 6 fill slots
                // 0 to 5.
                if (delta >= 1) { watch.Ms[delta - 1] = ms; watch.FixedSteps[delta - 1] = steps; }
                index++;
            }
        }

        private static void WriteSampler(int index)
        {
            FrameSampler watch = Samplers[index];
            StringBuilder line = SampleLine;
            line.Length = 0;
            line.Append(LogPrefix).Append("Gib death #").Append(watch.DeathId).Append(" frames:");
            for (int i = 0; i < FrameSampler.FrameCount; i++)
            {
                line.Append(" f").Append(i + 1).Append('=');
                // A fixed-step count of -1, set by Clear, marks a frame never sampled and is
                // printed as '-'.
                if (watch.FixedSteps[i] < 0) line.Append('-');
                else line.Append(watch.Ms[i].ToString("0.00", CultureInfo.InvariantCulture)).Append("ms(fixed=").Append(watch.FixedSteps[i]).Append(')');
            }
            BloodFXBootstrap.Log?.LogInfo(line.ToString());

            // Shifts the later samplers down and parks this one at the end of the in-use block,
            // keeping the rest in launch order.
            for (int i = index; i < _pendingSamplers - 1; i++) Samplers[i] = Samplers[i + 1];
            Samplers[_pendingSamplers - 1] = watch;
            _pendingSamplers--;
        }

        /// <summary>
        /// Pooled state for one gib instance: the cached components, the prefab it came from, and
        /// the per-life fields that Launch, SpawnAtRest and Bank reset.
        /// </summary>
        private sealed class Piece
        {
            internal GameObject Prefab;
            internal GameObject Instance;
            internal Transform Transform;
            internal Rigidbody Body;
            internal Collider Collider;
            internal Renderer Renderer;
            internal Material[] Authored;
            internal Material[] Dressed;
            internal BloodFXGibImpactProbe Probe;
            internal Vector3 BaseScale;
            /// <summary>
            /// The scale the end-of-life shrink starts from; it differs from BaseScale once
            /// reparenting into the ship has changed localScale.
            /// </summary>
            internal Vector3 ShrinkFrom;
            internal BloodFXGibCategory Category;
            internal int Variant;
            internal uint DeathId;
            internal uint Serial;
            internal float SpawnedAt;
            internal float Lifetime;
            internal float SlowFor;
            internal bool Flying;
            internal bool InShip;
        }

        /// <summary>
        /// Records per-frame milliseconds and fixed-step counts for the first six frames after a
        /// gib launch.
        /// </summary>
        private sealed class FrameSampler
        {
            internal const int FrameCount = 6;
            internal uint DeathId;
            internal int LaunchFrame;
            internal readonly float[] Ms = new float[FrameCount];
            internal readonly int[] FixedSteps = new int[FrameCount];

            internal void Clear()
            {
                DeathId = 0u; LaunchFrame = 0;
                for (int i = 0; i < FrameCount; i++) { Ms[i] = 0f; FixedSteps[i] = -1; }
            }
        }

        /// <summary>
        /// Snapshot of one gib launch, filled by Spawn and written by WriteReport a frame or more
        /// later.
        /// </summary>
        private sealed class PieceReport
        {
            internal readonly int[] Categories = new int[CategoryCount];
            internal uint DeathId;
            internal int Frame;
            internal bool Blast;
            internal Vector3 Origin;
            internal float BodySpeed;
            internal Vector3 Feet;
            internal int Launched;
            internal int Requested;
            internal Piece First;
            internal uint FirstSerial;
            internal Vector3 FirstPosition;
            internal float FirstSpeed;
            internal long PiecesTicks;
            internal long DecalTicks;
            internal long WallTicks;
            internal long PlumeTicks;
            internal long AudioTicks;
            internal long TotalTicks;

            internal void Clear()
            {
                Array.Clear(Categories, 0, Categories.Length);
                DeathId = 0u; Frame = 0; Blast = false; Origin = Vector3.zero;
                BodySpeed = 0f; Feet = Vector3.zero; Launched = 0; Requested = 0; First = null;
                FirstSerial = 0u; FirstPosition = Vector3.zero; FirstSpeed = 0f;
                PiecesTicks = DecalTicks = WallTicks = PlumeTicks = AudioTicks = TotalTicks = 0L;
            }
        }

        /// <summary>
        /// Re-reads the category prefab arrays from BloodFXAssets on every call; returns false,
        /// leaving the cached arrays as they were, when no gib assets are present.
        /// </summary>
        private static bool RefreshPrefabs()
        {
            if (!BloodFXAssets.HasGibAssets) return false;
            SetCategory(BloodFXGibCategory.Head, BloodFXAssets.GibHeadPrefabs);
            SetCategory(BloodFXGibCategory.ArmLeft, BloodFXAssets.GibArmLeftPrefabs);
            SetCategory(BloodFXGibCategory.ArmRight, BloodFXAssets.GibArmRightPrefabs);
            SetCategory(BloodFXGibCategory.LegLeft, BloodFXAssets.GibLegLeftPrefabs);
            SetCategory(BloodFXGibCategory.LegRight, BloodFXAssets.GibLegRightPrefabs);
            SetCategory(BloodFXGibCategory.Chunk, BloodFXAssets.GibChunkPrefabs);
            SetCategory(BloodFXGibCategory.Torso, BloodFXAssets.GibTorsoPrefabs);
            SetCategory(BloodFXGibCategory.Pelvis, BloodFXAssets.GibPelvisPrefabs);
            return true;
        }

        private static void SetCategory(BloodFXGibCategory category, GameObject[] prefabs)
        {
            Prefabs[(int)category] = prefabs;
            VariantCounts[(int)category] = prefabs != null ? prefabs.Length : 0;
        }

        /// <summary>
        /// Recursively sets the gib layer and the untagged tag on the node and on every descendant.
        /// </summary>
        private static void PrepareHierarchy(Transform node)
        {
            node.gameObject.layer = GibLayer;
            node.gameObject.tag = UntaggedTag;
            for (int i = 0; i < node.childCount; i++) PrepareHierarchy(node.GetChild(i));
        }

        /// <summary>
        /// Non-chunk pieces show the suit material in slot 0 with the rest of their own materials;
        /// with no suit, or no materials, the prefab's own materials are restored.
        /// </summary>
        private static void Dress(Piece piece, Material suit)
        {
            if (piece.Dressed == null) return;
            if (suit == null || piece.Authored.Length == 0)
            {
                piece.Renderer.sharedMaterials = piece.Authored;
                return;
            }
            // The Dressed array is reused on each call, so dressing never allocates.
            Array.Copy(piece.Authored, piece.Dressed, piece.Authored.Length);
            piece.Dressed[0] = suit;
            piece.Renderer.sharedMaterials = piece.Dressed;
        }

        /// <summary>
        /// Looks up the suit material at an index in the round's unlockables; any missing link, or
        /// an index out of range, gives null, and Dress then keeps the prefab materials.
        /// </summary>
        internal static Material ResolveSuit(int suitId)
        {
            StartOfRound sr = StartOfRound.Instance;
            if (sr == null || sr.unlockablesList == null || sr.unlockablesList.unlockables == null) return null;
            List<UnlockableItem> unlockables = sr.unlockablesList.unlockables;
            if (suitId < 0 || suitId >= unlockables.Count || unlockables[suitId] == null) return null;
            return unlockables[suitId].suitMaterial;
        }

        private static Transform ResolveElevator()
        {
            StartOfRound sr = StartOfRound.Instance;
            return sr != null ? sr.elevatorTransform : null;
        }

        /// <summary>
        /// Copies the plain vector struct into a Unity Vector3.
        /// </summary>
        private static Vector3 ToVector(in BloodFXGibVec3 value) { return new Vector3(value.X, value.Y, value.Z); }

        /// <summary>
        /// Launches chunk pieces for a spill when the enabled setting is on, then plays the burst
        /// and audio at the origin; returns how many pieces launched.
        /// </summary>
        internal static int SpawnSpill(in BloodFXGibSpill worldSpill, Vector3 origin)
        {
            if (!(BloodFXBootstrap.Enabled?.Value ?? false) || !RefreshPrefabs()) return 0;

            uint deathId = worldSpill.DeathId;
            // The layout fills the shared eight-entry SpillChunks buffer, sized by the number of
            // chunk variants, and returns how many entries are valid.
            int count = BloodFXGibSpillLayout.Select(worldSpill, VariantCounts[(int)BloodFXGibCategory.Chunk], SpillChunks);
            float now = Time.time;
            BloodFXDirector.OpenGibDecalShare(deathId);
            int pieces = 0;
            for (int i = 0; i < count; i++)
            {
                BloodFXGibSpillChunk chunk = SpillChunks[i];
                Piece piece = Take(BloodFXGibCategory.Chunk, chunk.Variant);
                if (piece == null) continue;

                // No suit pass: a puddle shard is a blood clot, so the character's uniform would be wrong.
                Launch(piece, deathId, origin + ToVector(chunk.Offset), Quaternion.Euler(ToVector(chunk.Euler)),
                    ToVector(chunk.Velocity), ToVector(chunk.Spin), worldSpill.LifetimeSeconds, null, now);
                pieces++;
            }
            BloodFXDirector.PlayGibBurst(deathId, origin, SpillHeading(worldSpill));
            BloodFXGibAudio.PlayBurst(origin);
            return pieces;
        }

        // A gouged puddle recoils straight up; a mouth's foam or blob settles down onto the floor.
        private static Vector3 SpillHeading(in BloodFXGibSpill spill)
        {
            // Non-mouth styles aim straight up; a mouth spill aims down plus its velocity, so a
            // velocity of exactly (0, 1, 0) cancels out and falls back to straight down.
            if (spill.Style != BloodFXGibSpillStyle.Mouth) return Vector3.up;
            Vector3 heading = Vector3.down + ToVector(spill.Velocity);
            return heading.sqrMagnitude <= MinSpillHeadingSqr ? Vector3.down : heading.normalized;
        }
        /// <summary>
        /// Squared length 1e-4, which is a length of 0.01; it is also the threshold Spawn uses to
        /// decide between the inherited heading and straight up.
        /// </summary>
        private const float MinSpillHeadingSqr = 1e-4f;

        /// <summary>
        /// Scratch buffer that BloodFXGibSpillLayout.Select fills on each spill.
        /// </summary>
        private static readonly BloodFXGibSpillChunk[] SpillChunks = new BloodFXGibSpillChunk[8];
    }
}
