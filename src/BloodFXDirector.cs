/*
 * Turns player hits, deaths, gib events, creature hits, surface impacts and finisher pulses into
 * cosmetic blood: pooled particle bursts, world decals placed by raycasts, body decals and floor
 * pools. Each entry point checks the enable setting and asset availability, gates repeats per id
 * on the realtime clock, checks viewer distance, then hands off to PlayBurst and SprayEnvironment,
 * which read the shared tier tables. Gib deaths spend one per-death decal share, opened by
 * OpenGibDecalShare and drawn on by the ring, the wall pass and the impact spots. A crushed-head
 * death can park its floor pool in a ledger until PlayHeadBurst, a gib-message release or
 * TickDeferredPools places it or drops it. The static _hit, Diagnostics and TallyLine buffers are
 * reused by every call, so each result must be read before the next raycast or log line overwrites
 * it.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace TelviVia.Experience.BloodFX
{
    /// <summary>
    /// Entry API for all blood effects. Called from the host-side injury hook and the owner-side
    /// health events. Everything that spawns runs on every client (these are cosmetic spatial
    /// effects), so the player RPC's hit direction is honoured without extra networking.
    /// </summary>
    public static class BloodFXDirector
    {
        // ---- Tuned ranges ----------------------------------------------------------------
        private enum Tier { Small, Medium, Heavy }

        /// <summary>
        /// Wound mixes floor-biased rays with rays leaning toward the hit direction; GibRing gives
        /// each ray its own azimuth sector and alternates floor-reaching and near-horizontal
        /// pitches.
        /// </summary>
        private enum SprayPattern { Wound, GibRing }

        /// <summary>Collapses duplicate wound directions on one clock; bursts keep their own gate.</summary>
        public const float DuplicateSuppressionSeconds = 0.12f;
        /// First ray must hit inside this distance or the spray comes back empty.
        private const float SplatterMaxDistance = 2.5f;
        /// <summary>
        /// Every intensity read also uses this 0.01 as its lower bound, so a configured multiplier
        /// of zero or below still emits at 1% rather than nothing.
        /// </summary>
        private const float SurfaceOffset = 0.01f; // ~10 mm: avoids z-fighting with the hit surface.
        /// <summary>Front margin of the projection box for body decals.</summary>
        private const float BodyDecalFrontMargin = 0.04f;
        /// <summary>Same idea for world decals.</summary>
        private const float WorldDecalFrontMargin = 0.03f;
        /// <summary>How many body decals a finisher may keep on one victim.</summary>
        private const int FinisherBodyDecalCap = 6;

        /// <summary>Death-burst gate window per player id.</summary>
        private const float DuplicateDeathSeconds = 0.5f;
        /// <summary>How long a stashed hit direction stays usable.</summary>
        private const float DirectionStashSeconds = 1.5f;
        /// <summary>Probe start lift above a gib contact so the floor under it is not started inside.</summary>
        private const float GibSpotProbeLift = 0.25f;
        /// <summary>Floor reach for one gib spot probe.</summary>
        private const float GibSpotProbeDistance = 0.6f;
        /// <summary>Gib spot size range (metres across).</summary>
        private const float GibSpotMinSize = 0.35f;
        /// <summary>
        /// The 0.7 upper spot size is also the lower bound for wall-decal width in
        /// SpawnSurfaceDecal, which draws wall widths from 0.7 to 1.8 m.
        /// </summary>
        private const float GibSpotMaxSize = 0.7f;
        /// <summary>A wall smear is a gib spot scaled down by this factor.</summary>
        private const float GibSmearScale = 0.6f;
        /// <summary>Ray reach of the gib ring.</summary>
        private const float GibSplatterMaxDistance = 3f;
        /// <summary>Gib ring composition: floor reaches alternate with near-horizontal wall reaches.</summary>
        private const float GibRingFloorPitchMin = 35f;
        /// <summary>
        /// Pitch is applied as the Euler X angle on Vector3.forward, so positive values tilt the
        /// ray downward: 35 to 65 degrees reaches the floor around the body.
        /// </summary>
        private const float GibRingFloorPitchMax = 65f;
        /// <summary>
        /// The wall band runs from 8 degrees above horizontal to 12 degrees below, so these rays
        /// run roughly level into surrounding walls.
        /// </summary>
        private const float GibRingWallPitchMin = -8f;
        private const float GibRingWallPitchMax = 12f;
        /// <summary>
        /// The jitter is a fraction of one sector's width: with 10 rays a sector is 36 degrees, so
        /// each ray moves up to about 10.8 degrees either way. The same 0.3 is also the chance that
        /// a fan decal in SpawnImpactSurfaceDecal uses the spots prefab.
        /// </summary>
        private const float GibRingAzimuthJitter = 0.3f;
        /// <summary>How far a blocked ray start is pulled back from the wall that blocked it.</summary>
        private const float WallStartPullback = 0.05f;
        /// <summary>Death pool floor probe: start lift above the feet and downward reach.</summary>
        private const float DeathPoolProbeLift = 0.6f;
        /// <summary>
        /// With a 0.6 m lift and a 4 m reach, the probe finds floors down to 3.4 m below the
        /// player's transform.
        /// </summary>
        private const float DeathPoolProbeReach = 4f;
        /// <summary>Creature contacts at or above this count bleed at the heavy tier.</summary>
        private const int HeavyContactCount = 3;

        /// <summary>Every blood log line carries this so mod logs are scannable.</summary>
        private const string LogPrefix = "[TelviVia.BloodFX] ";

        /// <summary>
        /// The gib lifecycle is traced as one unit: burst, ring, wall pass, floor spot. The
        /// prefix keeps those lines together in a log even when other blood lines interleave.
        /// </summary>
        private const string GibLogPrefix = "[TelviVia.BloodFX.Gib] ";

        /// <summary>
        /// Scratch hit written by most raycasts in this class; each reader uses it right after its
        /// own raycast, before another raycast into it can overwrite it.
        /// </summary>
        private static RaycastHit _hit;
        /// <summary>
        /// Set once the first world decal's projector has been logged in verbose mode;
        /// ResetTransientState clears it so the next session logs one again.
        /// </summary>
        private static bool _loggedWorldProjector;

        /// <summary>Wall time of the most recent gib burst's particle share, in raw stopwatch ticks.</summary>
        internal static long LastGibPlumeTicks;
        /// <summary>Wall time of the most recent gib burst's ring and bank orchestration, in raw stopwatch ticks.</summary>
        internal static long LastGibRingTicks;

        /// <summary>
        /// One gate per player id holds the wound dedupe, the cosmetic rate gate, stashed host hit
        /// directions and heal marks, all read on Time.realtimeSinceStartup.
        /// </summary>
        private static readonly BloodFXWoundGate HitGate = new BloodFXWoundGate(DuplicateSuppressionSeconds, DirectionStashSeconds);
        /// <summary>
        /// Player instance id to the realtime of its last accepted death burst; entries stay until
        /// ResetTransientState.
        /// </summary>
        private static readonly Dictionary<int, float> LastDeathTime = new Dictionary<int, float>(8);
        /// <summary>
        /// Burst and spray timestamps per creature key live in separate maps, so OnCreatureBled can
        /// let one through while the other is still gated.
        /// </summary>
        private static readonly Dictionary<int, float> LastCreatureBurst = new Dictionary<int, float>(8);
        private static readonly Dictionary<int, float> LastCreatureSpray = new Dictionary<int, float>(8);
        private static readonly BloodFXImpactSplatterGate ImpactSplatterGate = new BloodFXImpactSplatterGate();
        /// <summary>
        /// Output array for PlanFanRays; its length of 8 is the most fan rays one impact can cast.
        /// </summary>
        private static readonly BloodFXGibVec3[] ImpactFanRays = new BloodFXGibVec3[8];
        /// <summary>
        /// Verbose diagnostic buffer, cleared at the start of SprayEnvironment and OnImpactSplatter
        /// when verbose logging is on and appended to by decal-surface repairs.
        /// </summary>
        private static readonly System.Text.StringBuilder Diagnostics = new System.Text.StringBuilder(512);
        /// <summary>
        /// Plans each gib burst's extra small bursts and mist from the clock, viewer range, mist
        /// availability and a random value.
        /// </summary>
        private static readonly BloodFXGibCloudPlan GibCloud = new BloodFXGibCloudPlan();
        private static readonly BloodFXGibDecalShare GibShares = new BloodFXGibDecalShare();
        /// <summary>
        /// Filled by BloodFXGibWallPass.Plan; its 16 entries bound the wall pass, and WallPassStart
        /// also reads ray origins from it.
        /// </summary>
        private static readonly BloodFXGibWallRay[] WallRays = new BloodFXGibWallRay[16];
        private static readonly SurfaceTally RingTally = new SurfaceTally();
        private static readonly SurfaceTally WallTally = new SurfaceTally();
        /// <summary>
        /// Holds crushed-head death pools that wait for the head burst or a gib message, keyed by
        /// slot, death number and corpse instance id.
        /// </summary>
        private static readonly BloodFXHeadBurstPoolLedger DeferredPools = new BloodFXHeadBurstPoolLedger();
        /// <summary>
        /// Filled by DeferredPools.Expire during a tick and cleared at the end of the same tick.
        /// </summary>
        private static readonly List<BloodFXWaitingPool> ExpiredPools = new List<BloodFXWaitingPool>(4);
        /// <summary>
        /// Indexed as (outward ? 3 : 0) + clamped, where clamped counts how many of the two
        /// wall-pass starts were pulled back, 0 to 2; an outward plan with one start clamped reads
        /// entry 4.
        /// </summary>
        private static readonly string[] WallPassLeads =
        {
            "weighting=even startClamped=0",
            "weighting=even startClamped=1",
            "weighting=even startClamped=2",
            "weighting=outward startClamped=0",
            "weighting=outward startClamped=1",
            "weighting=outward startClamped=2"
        };

        /// <summary>
        /// Clears every per-id gate and cache and stops all persistent finisher, creature-stream
        /// and creature-wound sources. Held death pools stay; ClearDeferredPools drops those
        /// separately.
        /// </summary>
        internal static void ResetTransientState()
        {
            HitGate.Clear();
            LastDeathTime.Clear();
            LastCreatureBurst.Clear();
            LastCreatureSpray.Clear();
            ImpactSplatterGate.Reset();
            _loggedWorldProjector = false;
            BloodFXFinisherGore.StopAll("transient state reset");
            BloodFXCreatureStream.StopAll("transient state reset");
            BloodFXCreatureWound.StopAll("transient state reset");
            BloodFXDecalSurfaces.ResetPlayerState();
            BloodFXBodyWounds.ResetTransientState();
            BloodFXDecalSurfaces.ResetSurfaceCache();
            GibShares.Clear();
        }

        /// <summary>
        /// Resolves one player hit in a fixed order: enable and asset check, dead-player skip,
        /// wound dedupe, direction resolution, the cosmetic rate gate, then the wound. The wound is
        /// added even when the burst is rate limited, so visuals can be thinned without losing
        /// marks. Example: a hit reports a zero direction and the host stashed (0,0,-2) half a
        /// second earlier; the stash is used, normalised to (0,0,-1), and the log shows
        /// dirKnown=stash.
        /// </summary>
        internal static void OnPlayerDamaged(PlayerControllerB player, int damage, Vector3 hitDirection, string clientPath)
        {
            // Zero or negative damage produces no blood.
            if (player == null || damage <= 0) return;

            // A missing config entry reads as disabled.
            bool enabled = BloodFXBootstrap.Enabled?.Value ?? false;
            if (!enabled || !BloodFXAssets.IsAvailable)
            {
                // Tier 3: no bundle, no supported render pipeline, or the user turned it off. Silent.
                return;
            }

            // Dead players are skipped before the wound gate, so a hit on a corpse does not take
            // up the dedupe window.
            if (player.isPlayerDead)
            {
                // A dead player's marks come from the death stamp.
                BloodFXBootstrap.Trace("hit SKIPPED (player dead; death stamp covers it) player='"
                    + BloodFXDecalSurfaces.SafeName(player) + "' "
                    + $"dmg={damage} path={clientPath}.");
                return;
            }

            // Instance ids key every per-player gate to this session's player object;
            // ResetTransientState empties those tables.
            int playerId = player.GetInstanceID();
            // The same unscaled realtime clock is used for every gate call, so pause or time-scale
            // changes do not stretch the windows.
            float now = Time.realtimeSinceStartup;

            // A strike wounds whether or not its direction will render, so dedupe first.
            if (!HitGate.TryAcceptWound(playerId, now))
            {
                // The duplicate is dropped whole: no burst, no spray and no wound.
                BloodFXBootstrap.Trace(
                    $"hit SUPPRESSED (duplicate inside {DuplicateSuppressionSeconds:0.00}s) "
                    + $"player='{BloodFXDecalSurfaces.SafeName(player)}' dmg={damage} path={clientPath}.");
                return;
            }

            // A zero hit direction means "unknown"; fall back to the direction stashed by the host.
            bool directionKnown = HitGate.TryTakeDirection(
                playerId, now, out float sx, out float sy, out float sz);
            Vector3 resolved = hitDirection;
            // A squared length of 0.0001 means a length under 0.01; anything shorter counts as no
            // direction.
            if (resolved.sqrMagnitude <= 0.0001f && directionKnown)
            {
                resolved = new Vector3(sx, sy, sz);
            }
            // With no direction, dir stays zero: PlayBurst then skips its directional spray and
            // SprayEnvironment's non-floor rays fall back to a uniform sphere.
            bool haveBlastDirection = resolved.sqrMagnitude > 0.0001f;
            Vector3 dir = haveBlastDirection ? resolved.normalized : Vector3.zero;

            // Presentation has its own rate gate; the wound below does not depend on it.
            Tier tier = GetTier(damage);
            bool presentHit = HitGate.TryAcceptCosmetic(playerId, now, ResolveMinimumHitInterval());
            BloodFXBootstrap.Trace(
                $"hit player='{BloodFXDecalSurfaces.SafeName(player)}' dmg={damage} tier={tier} "
                + "dirKnown=" + (haveBlastDirection ? (directionKnown && hitDirection.sqrMagnitude <= 0.0001f ? "stash" : "y") : "n")
                + $" path={clientPath} burst={(presentHit ? "y" : "rate limited")}.");

            if (presentHit)
            {
                PresentHit(player, tier, dir);
            }

            // The heavy flag is set only for damage above 40, matching the Heavy tier.
            BloodFXBodyWounds.AddHitWound(player, dir, tier == Tier.Heavy, clientPath);
            // Footprint bleeding is driven only on the client that owns the wounded player.
            if (player.IsOwner) BloodFXFootprints.OnOwnerWound(player);
        }

        /// <summary>
        /// The burst alone, without a wound: for hits whose wound path was not taken.
        /// </summary>
        internal static void OnPlayerHitCosmetic(PlayerControllerB player, int damage, Vector3 hitDirection, string clientPath)
        {
            // Unlike OnPlayerDamaged, this path has no wound dedupe and no stash lookup; only the
            // cosmetic gate applies.
            if (player == null || damage <= 0 || player.isPlayerDead) return;

            bool enabled = BloodFXBootstrap.Enabled?.Value ?? false;
            if (!enabled || !BloodFXAssets.IsAvailable) return;

            int playerId = player.GetInstanceID();
            float now = Time.realtimeSinceStartup;

            // One burst per window either way: this gate keeps one strike from being shown twice.
            if (!HitGate.TryAcceptCosmetic(playerId, now, ResolveMinimumHitInterval()))
            {
                BloodFXBootstrap.Trace(
                    $"hit burst SKIPPED (rate limited) player='{BloodFXDecalSurfaces.SafeName(player)}' "
                    + $"dmg={damage} path={clientPath}.");
                return;
            }

            // A zero direction stays zero here, so the burst plays without its directional spray.
            Vector3 dir = hitDirection.sqrMagnitude > 0.0001f ? hitDirection.normalized : Vector3.zero;
            PresentHit(player, GetTier(damage), dir);
        }

        /// <summary>
        /// Host side only. Stashes the hit direction for the health event that follows.
        /// </summary>
        internal static void StashHitDirection(PlayerControllerB player, Vector3 hitDirection)
        {
            if (player == null) return;
            // The raw, unnormalised direction is stored; OnPlayerDamaged normalises it only if the
            // reported direction is near zero.
            HitGate.StashDirection(player.GetInstanceID(), hitDirection.x, hitDirection.y, hitDirection.z, Time.realtimeSinceStartup);
        }

        /// <summary>Host side only, from the heal interception.</summary>
        internal static void MarkHealed(PlayerControllerB player)
        {
            if (player == null) return;
            // Recorded on the same realtime clock that IsHealReassert compares against.
            HitGate.MarkHeal(player.GetInstanceID(), Time.realtimeSinceStartup);
        }

        /// <summary>
        /// Whether a reported health delta is the re-assertion that follows a heal.
        /// </summary>
        internal static bool IsHealReassert(PlayerControllerB player)
        {
            return player != null
                && HitGate.IsHealReassert(player.GetInstanceID(), Time.realtimeSinceStartup);
        }

        /// <summary>Called when a corpse spawns; moves the player's wounds onto it.</summary>
        internal static void OnCorpseSpawned(PlayerControllerB player, DeadBodyInfo body)
        {
            // Only the enable setting is checked, not asset availability, so wounds still move to
            // the corpse when the bundle is missing.
            bool enabled = BloodFXBootstrap.Enabled?.Value ?? false;
            if (!enabled) return;

            BloodFXBodyWounds.MoveToCorpse(player, body);
        }

        /// <summary>
        /// Burst + environment spray for one wound, skipped when the body is out of viewer range.
        /// </summary>
        private static void PresentHit(PlayerControllerB player, Tier tier, Vector3 direction)
        {
            // ResolveTorsoAnchor falls back to the player transform, so the null return only
            // guards a null player.
            Transform anchor = ResolveTorsoAnchor(player);
            if (anchor == null) return;

            Vector3 origin = anchor.position;

            // A far hit skips both burst and spray; OnPlayerDamaged still records the wound after
            // this returns.
            if (!IsWithinViewerRange(origin, out float viewerDistance))
            {
                BloodFXBootstrap.Trace(
                    $"hit burst SKIPPED (far {FormatDistance(viewerDistance)}) "
                    + $"player='{BloodFXDecalSurfaces.SafeName(player)}'.");
                return;
            }

            // Intensity is floored at 0.01 and defaults to 1 when the setting is missing.
            float intensity = Mathf.Max(SurfaceOffset, BloodFXBootstrap.IntensityMultiplier?.Value ?? 1f);

            // Direction-aware burst: the emission cone leads with the hit direction.
            PlayBurst(origin, direction, tier, intensity, Color.clear, 1f);

            // Environment spray around the victim.
            SprayEnvironment(player.transform, origin, direction, tier, intensity, Color.clear, SprayPattern.Wound);
        }

        /// <summary>
        /// Called on a player's death: burst, spray, the corpse's death stamp and the death pool.
        /// </summary>
        internal static void OnPlayerKilled(PlayerControllerB player, Vector3 bodyVelocity, bool spawnBody)
        {
            // Handles a death in a fixed order: enable check, corpse identity, a possible
            // deferral, the death dedupe, burst and spray when near, the corpse stamp, then the
            // death pool, which is placed now or held for a head burst. A bodiless death also gets
            // a summary line.
            if (player == null) return;

            bool enabled = BloodFXBootstrap.Enabled?.Value ?? false;
            if (!enabled || !BloodFXAssets.IsAvailable)
            {
                // Tier 3. A bodiless death is still reported.
                if (!spawnBody) LogBodilessDeath(player, enabled ? "no blood (assets missing)." : "no blood (disabled).");
                return;
            }

            int playerId = player.GetInstanceID();
            float now = Time.realtimeSinceStartup;
            // Only a death that spawns a body has a corpse to stamp.
            DeadBodyInfo corpse = spawnBody ? player.deadBody : null;
            // The corpse counts as identified only when its playerObjectId matches the player's
            // client id; the unchecked cast wraps the ulong instead of throwing in a checked
            // context.
            bool hasIdentity = corpse != null && corpse.playerObjectId == unchecked((int)player.playerClientId);
            // When a body is expected but not yet identified and the RPC stage cannot be read, the
            // call returns before LastDeathTime is written, so a later call for the same death is
            // not suppressed.
            if (spawnBody && !hasIdentity && !BloodFXRpcStage.IsBound)
            {
                BloodFXBootstrap.Trace($"death DEFERRED (corpse not spawned yet; RPC stage unreadable) player='{BloodFXDecalSurfaces.SafeName(player)}'.");
                return;
            }

            // The death burst fires once per death window.
            if (LastDeathTime.TryGetValue(playerId, out float lastTime) && now - lastTime < DuplicateDeathSeconds)
            {
                BloodFXBootstrap.Trace($"death SUPPRESSED (duplicate {now - lastTime:0.000}s) player='{BloodFXDecalSurfaces.SafeName(player)}'.");
                return;
            }

            // Written only after every early return, so deferred or disabled calls never start a
            // suppression window.
            LastDeathTime[playerId] = now;
            // The death burst counts against the cosmetic gate too.
            HitGate.MarkCosmetic(playerId, now);

            Transform anchor = ResolveTorsoAnchor(player);
            bool haveAnchor = anchor != null;
            Vector3 origin = haveAnchor ? anchor.position : player.transform.position + Vector3.up;

            float intensity = Mathf.Max(SurfaceOffset, BloodFXBootstrap.IntensityMultiplier?.Value ?? 1f);
            // Only the direction of the body velocity is used; its speed does not change the
            // burst.
            Vector3 vel = bodyVelocity.sqrMagnitude > 0.0001f ? bodyVelocity.normalized : Vector3.zero;

            bool nearby = IsWithinViewerRange(origin, out float viewerDistance);
            // Stays 0 when the death is far, and the log line reports that zero.
            int splatterDecals = 0;
            if (nearby)
            {
                PlayBurst(origin, vel, Tier.Heavy, intensity, Color.clear, 1f);
                splatterDecals = SprayEnvironment(player.transform, origin, vel, Tier.Heavy, intensity, Color.clear, SprayPattern.Wound);
            }

            // The death STAMP: a permanent mark on the identified corpse; otherwise the mirrors go.
            if (hasIdentity)
            {
                BloodFXBodyWounds.AddDeathWound(player, corpse, vel);
            }
            else
            {
                // Without an identified corpse there is nothing to stamp, so the player's mirrored
                // marks are dropped instead.
                BloodFXBodyWounds.DropMirrors(player);
            }

            // A crushed head whose ragdoll lost it holds its pool for the head burst.
            bool crushed = player.causeOfDeath == CauseOfDeath.Crushing;
            // Short-circuiting means Classify reads the corpse name only when the corpse is
            // identified and the cause is Crushing, so corpse is non-null there.
            bool holdsPool = hasIdentity && crushed && BloodFXHeadBurstPlan.HoldsPool(crushed,
                BloodFXGibPartialVariants.Classify(corpse.gameObject.name) == BloodFXGibRagdollVariant.HeadGone,
                BloodFXGibPartialNetwork.ReceivesHeadCrushes);

            // Death pool: on the floor under the player, or at the feet when no floor is found.
            GameObject puddle = DeathPoolPrefab(out string poolSkipped);
            Vector3 poolOrigin = player.transform.position;
            bool floorHit = false;
            bool poolPlaced = false;
            if (puddle != null)
            {
                // pool.Point is the floor hit when the probe found one, otherwise the player's
                // feet.
                floorHit = FindDeathPoolFloor(player, out BloodFXDeathPool pool);
                poolOrigin = pool.Point;
                if (holdsPool)
                {
                    int pendingSlot = corpse.playerObjectId;
                    // The held point is stored through the elevator frame only when the pool is
                    // aboard; PlaceWaitedPool converts it back with ToWorld through the same
                    // frame, so a ship that moves while the pool waits still gets it under the
                    // body.
                    BloodFXDeathPool anchored = pool.At(BloodFXRigidFrame.ToLocal(ShipFrame(pool.Aboard), pool.Point), pool.Normal);
                    // The ledger entry records the slot, its current death number, the corpse
                    // instance id, the time and whether a live gib message is already queued; Take
                    // and Release later match against these.
                    DeferredPools.Defer(pendingSlot, BloodFXGibPartialNetwork.CurrentDeath(pendingSlot),
                        corpse.GetInstanceID(), Time.realtimeSinceStartupAsDouble,
                        BloodFXGibPartialNetwork.HasQueuedLiveMessage(pendingSlot), anchored);
                }
                else
                {
                    // The pool is placed at once only when no head burst will claim it.
                    poolPlaced = PlaceDeathPool(puddle, pool);
                }
            }

            BloodFXBootstrap.Trace(
                $"death player='{BloodFXDecalSurfaces.SafeName(player)}' spawnBody={spawnBody} "
                + $"corpse={(corpse != null ? corpse.name : "none")} "
                + $"burst={(nearby ? "heavy" : "skipped(far)")} "
                + $"origin={Format(origin)} originSource={(haveAnchor ? "spine:" + anchor.name : "transform+up")} "
                + $"viewerDist={FormatDistance(viewerDistance)} nearby={(nearby ? "y" : "n")} "
                + $"splatterDecals={splatterDecals} puddle={(poolPlaced ? "spawned" : puddle != null && holdsPool ? "awaits head burst" : "none")} "
                + $"puddlePos={Format(poolOrigin)} puddleRaycastHitFloor={floorHit}.");

            if (!spawnBody)
            {
                // "projection failed" means the pool was placed, but at the feet because the floor
                // probe hit nothing.
                string puddleOutcome = !poolPlaced ? $"skipped ({poolSkipped})"
                    : floorHit ? $"placed on floor at {Format(poolOrigin)}"
                    : $"projection failed: no floor hit, placed at feet {Format(poolOrigin)}";
                string burstOutcome = nearby
                    ? "played " + DescribeViewer(viewerDistance) + " decals=" + splatterDecals
                    : "skipped (" + DescribeFar(viewerDistance) + ")";
                LogBodilessDeath(player, "burst " + burstOutcome + "; puddle " + puddleOutcome + ".");
            }
        }

        /// <summary>
        /// Reports a death without a body: always when the cause supports a gib, otherwise only
        /// in verbose mode.
        /// </summary>
        private static void LogBodilessDeath(PlayerControllerB player, string detail)
        {
            // The cause is passed as an int to both the network gib policy and the supported-cause
            // table.
            int cause = (int)player.causeOfDeath;
            bool gibAllowed = BloodFXNet.Policy.AllowsGibFor(cause) && BloodFXGibCauses.IsSupported(cause);
            // A death whose cause cannot gib is logged only in verbose mode, through Trace.
            if (!gibAllowed && !BloodFXBootstrap.Verbose) return;

            string line = $"Death without a body: player='{BloodFXDecalSurfaces.SafeName(player)}' cause={player.causeOfDeath} {detail}";
            if (gibAllowed) BloodFXBootstrap.Log?.LogInfo(LogPrefix + line);
            else BloodFXBootstrap.Trace(line);
        }

        /// <summary>
        /// Opens the once-per-death world decal budget; every later gib decal draws on it.
        /// </summary>
        internal static void OpenGibDecalShare(uint deathId)
        {
            // The death's share equals the world decal cap, 48 when unset and 0 when negative; the
            // ring, the wall pass and the impact spots all draw on it.
            GibShares.Open(deathId, Mathf.Max(0, BloodFXBootstrap.WorldDecalCap?.Value ?? 48));
        }

        /// <summary>
        /// Plays a gib death's plume, heavy burst, gib ring and cloud extras, and times the work.
        /// Both timing fields are zeroed first, so a skipped burst reports 0. LastGibPlumeTicks
        /// covers only the particle plume; LastGibRingTicks covers everything after it through the
        /// cloud extras. Both are Stopwatch ticks, so divide by Stopwatch.Frequency for seconds.
        /// </summary>
        internal static void PlayGibBurst(uint deathId, Vector3 origin, Vector3 direction)
        {
            LastGibPlumeTicks = 0;
            LastGibRingTicks = 0;

            bool enabled = BloodFXBootstrap.Enabled?.Value ?? false;
            if (!enabled || !BloodFXAssets.IsAvailable)
            {
                BloodFXBootstrap.Log?.LogInfo(GibLogPrefix
                    + $"Gib death #{deathId} burst skipped ({(enabled ? "assets missing" : "disabled")}).");
                return;
            }

            // Far gibs skip the burst.
            bool inViewerRange = IsWithinViewerRange(origin, out float viewerDistance);
            // The cloud plan is stepped before the range check, so far gibs still advance it, with
            // inViewerRange false.
            BloodFXGibCloud cloud = GibCloud.Next(Time.realtimeSinceStartup, inViewerRange,
                BloodFXAssets.HasMist, UnityEngine.Random.value);
            if (!inViewerRange)
            {
                BloodFXBootstrap.Log?.LogInfo(GibLogPrefix
                    + $"Gib death #{deathId} burst skipped ({DescribeFar(viewerDistance)}) origin={Format(origin)}.");
                return;
            }

            long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
            BloodFXGibParticles.Play(origin, direction);
            long t1 = System.Diagnostics.Stopwatch.GetTimestamp();
            LastGibPlumeTicks = t1 - t0;

            float intensity = Mathf.Max(SurfaceOffset, BloodFXBootstrap.IntensityMultiplier?.Value ?? 1f);
            Vector3 heading = direction.sqrMagnitude > 0.0001f ? direction.normalized : Vector3.zero;

            PlayBurst(origin, heading, Tier.Heavy, intensity, Color.clear, 1f, isGib: true);

            // The ring spends this death's share; its tally is logged at the end.
            int decalsPlaced = SprayGibRing(deathId, origin, heading, intensity);

            // The cloud plan may add extra small bursts and a mist around the origin.
            float emission = TierEmission(Tier.Heavy) * intensity;
            for (int i = 0; i < cloud.ExtraBursts; i++)
            {
                // Each extra burst lands within 0.6 m of the origin, with its scale drawn through
                // ScaleFor.
                Vector3 jitter = UnityEngine.Random.insideUnitSphere * 0.6f;
                BloodFXAssets.PooledParticle cloudBurst = BloodFXAssets.TakeBurst();
                cloudBurst?.Play(origin + jitter, Quaternion.identity, emission, Color.clear,
                    BloodFXGibCloudPlan.ScaleFor(UnityEngine.Random.value));
            }
            if (cloud.Mist)
            {
                BloodFXAssets.PooledParticle cloudMist = BloodFXAssets.TakeMist();
                cloudMist?.Play(origin, Quaternion.identity, intensity, Color.clear, 1f);
            }
            LastGibRingTicks = System.Diagnostics.Stopwatch.GetTimestamp() - t1;

            BloodFXBootstrap.Log?.LogInfo(GibLogPrefix
                + $"Gib death #{deathId} burst played {DescribeViewer(viewerDistance)} decals={decalsPlaced} "
                + $"origin={Format(origin)} cloudBursts={cloud.ExtraBursts} mist={(cloud.Mist ? "y" : "n")}.");
            // RingTally was reset and filled by SprayGibRing earlier in this call.
            LogSurfaceTally(deathId, "ring", RingTally, null);
        }

        /// <summary>A limb spurt: a gib-flagged burst and a lighter spray from the limb.</summary>
        internal static void PlayLimbSpurt(Transform sourceRoot, Vector3 origin, Vector3 direction, bool heavy)
        {
            bool enabled = BloodFXBootstrap.Enabled?.Value ?? false;
            if (!enabled || !BloodFXAssets.IsAvailable) return;

            if (!IsWithinViewerRange(origin, out float viewerDistance))
            {
                BloodFXBootstrap.Trace($"limb spurt SKIPPED (far {FormatDistance(viewerDistance)}) origin={Format(origin)}.");
                return;
            }

            float intensity = Mathf.Max(SurfaceOffset, BloodFXBootstrap.IntensityMultiplier?.Value ?? 1f);
            Vector3 heading = direction.sqrMagnitude > 0.0001f ? direction.normalized : Vector3.zero;
            PlayBurst(origin, heading, heavy ? Tier.Heavy : Tier.Medium, intensity, Color.clear, 1f, isGib: true);
            // Rays that hit the limb's own hierarchy under sourceRoot are rejected as hit_source.
            SprayEnvironment(sourceRoot, origin, heading, heavy ? Tier.Medium : Tier.Small, intensity, Color.clear, SprayPattern.Wound);
        }

        /// <summary>
        /// A crushed head's burst from the neck, which also places any pool held for it.
        /// </summary>
        internal static void PlayHeadBurst(DeadBodyInfo corpse, Vector3 neck, Vector3 neckOutward, Vector3 deathVelocity)
        {
            bool enabled = BloodFXBootstrap.Enabled?.Value ?? false;
            if (!enabled || !BloodFXAssets.IsAvailable) return;

            // The plan picks the death velocity or the neck's outward axis for the heading; the
            // log reports which through HeadsAlongVelocity.
            Vector3 heading = BloodFXHeadBurstPlan.Heading(deathVelocity, neckOutward);
            string pool = PlaceBlastPool(corpse, neck, heading);

            bool inViewerRange = IsWithinViewerRange(neck, out float viewerDistance);
            int decals = 0;
            if (inViewerRange)
            {
                float intensity = Mathf.Max(SurfaceOffset, BloodFXBootstrap.IntensityMultiplier?.Value ?? 1f);
                // Double the heavy emission, 3.6 at intensity 1.
                float emission = TierEmission(Tier.Heavy) * intensity * 2f;
                BloodFXAssets.PooledParticle burst = BloodFXAssets.TakeBurst();
                if (burst != null)
                {
                    // As in PlayBurst, the gore signal is raised only when a burst particle was
                    // available.
                    BloodFXGoreSignal.Raise(neck, heading, TierWeight(Tier.Heavy), true, Color.clear);
                    burst.PlayCone(neck, heading, emission, Color.clear, 2f, 2f, 30f, 0.06f);
                }
                // Spray and mist are taken on their own and skipped when their take returns null.
                BloodFXAssets.TakeSpray()?.PlayCone(neck, heading, emission, Color.clear, 2f, 2f, 30f, 0.06f);
                // The mist starts 0.35 m ahead of the neck along the heading.
                BloodFXAssets.TakeMist()?.Play(neck + heading * 0.35f, Quaternion.identity, intensity, Color.clear, 1f);
                // Using the corpse as the source root keeps rays from staining the corpse's own
                // colliders.
                decals = SprayEnvironment(corpse.transform, neck, heading, Tier.Heavy, intensity, Color.clear, SprayPattern.Wound);
            }

            BloodFXBootstrap.Log?.LogInfo(GibLogPrefix
                + $"Head burst of slot {corpse.playerObjectId} "
                + (inViewerRange ? $"played {DescribeViewer(viewerDistance)} decals={decals}" : "skipped (" + DescribeFar(viewerDistance) + ")")
                + $" neck={Format(neck)} heading={Format(heading)} "
                + $"from={(BloodFXHeadBurstPlan.HeadsAlongVelocity(deathVelocity) ? "death velocity" : "neck")} "
                + $"speed={deathVelocity.magnitude:0.##} pool={pool}.");
        }

        /// <summary>Places the pool held for this corpse where the head burst lands.</summary>
        private static string PlaceBlastPool(DeadBodyInfo corpse, Vector3 neck, Vector3 heading)
        {
            // Takes the held pool only for this slot and this exact corpse instance; without one
            // the log reads "none waited".
            int slot = corpse.playerObjectId;
            int corpseId = corpse.GetInstanceID();
            if (!DeferredPools.Take(slot, corpseId, out BloodFXDeathPool held)) return "none waited";

            // Without a StartOfRound the mask falls back to ~0, every layer.
            int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : ~0;
            // The landing probe is pulled short of any geometry between the neck and it, so the
            // downward ray does not start inside a wall.
            Vector3 landing = BloodFXHeadBurstPlan.LandingProbe(neck, heading);
            PullShortOfWall(neck, ref landing, mask);
            // The downward reach is 4 m; when nothing is hit the pool keeps its held kill-spot
            // position.
            bool landed = Physics.Raycast(landing, Vector3.down, out _hit, 4f, mask, QueryTriggerInteraction.Ignore);
            if (landed)
            {
                // The landing point is stored in the same ship frame the held pool uses, so
                // PlaceWaitedPool converts it back the same way.
                held = held.At(BloodFXRigidFrame.ToLocal(ShipFrame(held.Aboard), _hit.point), _hit.normal);
            }

            // On failure the outcome text alone is returned, either "dropped" or "skipped",
            // without the landing prefix.
            if (!PlaceWaitedPool(slot, corpseId, in held, out string outcome)) return outcome;
            return (landed ? "landed at " : "no floor ahead, at the kill spot ") + outcome;
        }

        /// <summary>Places a held pool when a gib message was shown on its corpse without a head burst.</summary>
        internal static void ReleaseDeferredPool(DeadBodyInfo corpse)
        {
            // The count check skips the ledger lookup when nothing is held; a null corpse is
            // ignored.
            if (DeferredPools.Count == 0 || corpse == null) return;

            int slot = corpse.playerObjectId;
            int corpseId = corpse.GetInstanceID();
            if (!DeferredPools.Take(slot, corpseId, out BloodFXDeathPool held)) return;

            bool placed = PlaceWaitedPool(slot, corpseId, in held, out string outcome);
            BloodFXBootstrap.Trace($"death pool of slot {slot} {(placed ? "placed at " : "")}{outcome}: a gib message was shown on its corpse without a head burst.");
        }

        internal static void NoteQueuedGibMessage(int slot, int death)
        {
            // Noting only matters while some pool is held; the flag later shows in the expiry log
            // through MessageQueued.
            if (DeferredPools.Count > 0)
            {
                DeferredPools.NoteQueued(slot, death, Time.realtimeSinceStartupAsDouble);
            }
        }

        /// <summary>Places a held pool whose gib message found no ready ragdoll.</summary>
        internal static void ReleaseUnshownPool(int slot, int death)
        {
            // Matches on slot and death number rather than corpse, since there is no ragdoll to
            // identify.
            if (DeferredPools.Count == 0 || !DeferredPools.Release(slot, death, out BloodFXWaitingPool waiting)) return;

            bool placed = PlaceWaitedPool(waiting.Slot, waiting.Corpse, in waiting.Pool, out string outcome);
            BloodFXBootstrap.Trace($"death pool of slot {slot} {(placed ? "placed at " : "")}{outcome}: its gib message found no ready ragdoll.");
        }

        /// <summary>Places every held pool whose wait has expired.</summary>
        internal static void TickDeferredPools()
        {
            if (DeferredPools.Count == 0) return;

            DeferredPools.Expire(Time.realtimeSinceStartupAsDouble, ExpiredPools);
            for (int i = 0; i < ExpiredPools.Count; i++)
            {
                BloodFXWaitingPool waiting = ExpiredPools[i];
                bool placed = PlaceWaitedPool(waiting.Slot, waiting.Corpse, in waiting.Pool, out string outcome);
                BloodFXBootstrap.Trace($"death pool of slot {waiting.Slot} {(placed ? "placed at " : "")}{outcome}: "
                    + (waiting.MessageQueued
                        ? "its gib message showed nothing within 10s."
                        : "no head crush message within 1s."));
            }
            ExpiredPools.Clear();
        }

        /// <summary>Places a held pool only while its player is still dead with the same corpse.</summary>
        private static bool PlaceWaitedPool(int slot, int corpse, in BloodFXDeathPool held, out string outcome)
        {
            PlayerControllerB player = BloodFXGibPartialNetwork.PlayerAt(slot);
            DeadBodyInfo body = player != null ? player.deadBody : null;
            if (player == null || !BloodFXHeadBurstPlan.IsCurrentDeath(player.isPlayerDead,
                    body != null ? body.GetInstanceID() : 0, corpse))
            {
                outcome = "dropped (the player is alive again or died again)";
                return false;
            }

            // Converts the stored point back to world space through the ship frame when the pool
            // was aboard.
            BloodFXDeathPool world = held.At(BloodFXRigidFrame.ToWorld(ShipFrame(held.Aboard), held.Point), held.Normal);
            if (!PlaceDeathPool(DeathPoolPrefab(out string skipped), in world))
            {
                outcome = "skipped (" + skipped + ")";
                return false;
            }

            // On success the outcome is the world point, which callers prefix with "placed at".
            outcome = Format(world.Point);
            return true;
        }

        /// <summary>
        /// Drops every held pool without placing any.
        /// </summary>
        internal static void ClearDeferredPools()
        {
            DeferredPools.Clear();
        }

        /// <summary>The gib ring, spending the death's shared decal budget.</summary>
        private static int SprayGibRing(uint deathId, Vector3 origin, Vector3 heading, float intensity)
        {
            RingTally.Reset();
            int placed = SprayEnvironment(null, origin, heading, Tier.Heavy, intensity, Color.clear, SprayPattern.GibRing,
                GibShares.Available(deathId, BloodFXGibDecalKind.Burst), RingTally);
            for (int i = 0; i < placed; i++)
            {
                GibShares.TryTake(deathId, BloodFXGibDecalKind.Burst);
            }
            return placed;
        }

        /// <summary>
        /// The gib wall pass: planned rays from two heights above the feet, placing wall decals
        /// on the death's shared budget.
        /// </summary>
        internal static void PlayGibWallPass(uint deathId, uint seed, Vector3 burstOrigin,
            Vector3 feet, Vector3 blastOrigin, Vector3 heading)
        {
            bool enabled = BloodFXBootstrap.Enabled?.Value ?? false;
            if (!enabled || !BloodFXAssets.IsAvailable) return;

            // The range check uses the burst origin, not the feet.
            if (!IsWithinViewerRange(burstOrigin, out _)) return;

            // Plan fills WallRays and returns whether it chose outward weighting, which selects
            // the log lead.
            bool outward = BloodFXGibWallPass.Plan(seed, ToGib(feet), ToGib(blastOrigin), ToGib(heading),
                WallRays);

            // Rays start ABOVE the feet: the casualty often lies on a floor and a
            // feet-height ray would run along it.
            int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : ~0;
            // Counts how many of the two starts WallPassStart had to pull back.
            int clamped = 0;
            Vector3 low = WallPassStart(feet, 0.6f, mask, ref clamped);
            Vector3 high = WallPassStart(feet, 1.4f, mask, ref clamped);

            WallTally.Reset();
            // The tally's budget is the wall pass's own cap, not the share remaining.
            WallTally.Budget = Mathf.Min(8, GibShares.Available(deathId, BloodFXGibDecalKind.Burst));
            int sprayed = 0;
            for (int r = 0; r < WallRays.Length && sprayed < WallTally.Budget; r++)
            {
                // Rays whose planned height is exactly 0.6 use the low start; all others use the
                // high start.
                Vector3 from = WallRays[r].Height == 0.6f ? low : high;
                Vector3 direction = ToVector(WallRays[r].Direction);
                WallTally.Rays++;
                // Each wall ray reaches 4 m; a miss is re-cast on a wider mask to see what the
                // gameplay mask let through.
                if (!Physics.Raycast(from, direction, out _hit, 4f, mask, QueryTriggerInteraction.Ignore))
                {
                    CountMiss(WallTally, from, direction, 4f);
                    continue;
                }

                // Any hit whose normal the wall pass does not class as a wall counts as floor and
                // is skipped, since the ring covers floors.
                bool floor = !BloodFXGibWallPass.IsWallNormal(_hit.normal.y);
                WallTally.CountHit(floor);
                if (floor) continue;
                Collider wall = _hit.collider;
                if (IsRejectedSurface(wall, null, out string reason))
                {
                    WallTally.CountRejected(floor, wall, reason);
                    continue;
                }

                // SpawnSurfaceDecal fails only when both prefabs are missing, and then no share is
                // spent.
                if (!SpawnSurfaceDecal(_hit.point, _hit.normal, Tier.Heavy, Color.clear)) continue;
                sprayed++;
                // The share is spent after the decal exists, so a failed spawn costs nothing.
                GibShares.TryTake(deathId, BloodFXGibDecalKind.Burst);
                BloodFXDecalSurfaces.SurfaceRepair repair =
                    BloodFXDecalSurfaces.EnsureSurfaceReceivesDecals(wall, _hit.point, _hit.triangleIndex, null);
                WallTally.CountPlaced(floor, wall, in repair);
            }
            LogSurfaceTally(deathId, "walls", WallTally, WallPassLeads[(outward ? 3 : 0) + clamped]);
        }

        /// <summary>
        /// Uses the origin of the first planned ray at this height, or feet plus height when none
        /// matches, then pulls it back toward the raw point if geometry lies between them. Each
        /// pull-back adds one to clamped.
        /// </summary>
        private static Vector3 WallPassStart(Vector3 feet, float height, int mask, ref int clamped)
        {
            Vector3 raw = new Vector3(feet.x, feet.y + height, feet.z);
            Vector3 start = raw;
            for (int i = 0; i < WallRays.Length; i++)
            {
                if (WallRays[i].Height != height) continue;
                start = ToVector(WallRays[i].Origin);
                break;
            }
            if (PullShortOfWall(raw, ref start, mask)) clamped++;
            return start;
        }

        /// <summary>
        /// Pulls a ray start back out of geometry between it and a safe point, so the ray does not
        /// begin inside a wall. Reports whether the start had to move.
        /// </summary>
        private static bool PullShortOfWall(Vector3 from, ref Vector3 to, int mask)
        {
            // Casts from the safe point toward the start; on a hit the start moves to 0.05 m
            // before the blocker. Example: from (0,1,0) to (2,1,0) with a wall at x=1 moves the
            // start to (0.95,1,0). A blocker within 0.05 m of the safe point moves the start back
            // onto the safe point itself.
            if (!Physics.Linecast(from, to, out RaycastHit blocker, mask, QueryTriggerInteraction.Ignore)) return false;

            Vector3 back = from - blocker.point;
            float distance = back.magnitude;
            to = distance > WallStartPullback ? blocker.point + back * (WallStartPullback / distance) : from;
            return true;
        }

        /// <summary>
        /// One spot where a gib touched a surface. A surface that draws nothing does not spend the
        /// allowance, so an absent prefab or a probe that finds no floor returns false.
        /// </summary>
        internal static bool PlaceGibImpactSpot(uint deathId, Vector3 contactPoint, Vector3 contactNormal)
        {
            bool enabled = BloodFXBootstrap.Enabled?.Value ?? false;
            if (!enabled || !BloodFXAssets.IsAvailable) return false;

            int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : ~0;

            if (BloodFXGibWallPass.ClassifyContact(contactNormal.y) == BloodFXGibContactSurface.Wall)
            {
                return PlaceGibWallSmear(deathId, contactPoint, contactNormal, mask);
            }

            if (!Physics.Raycast(contactPoint + Vector3.up * GibSpotProbeLift,
                    Vector3.down, out _hit, GibSpotProbeDistance, mask, QueryTriggerInteraction.Ignore)) return false;

            // The probed surface must itself be floor; a contact whose probe lands on a wall or
            // slope draws nothing.
            if (BloodFXGibWallPass.ClassifyContact(_hit.normal.y) != BloodFXGibContactSurface.Floor
                || IsRejectedSurface(_hit.collider, null, out _)) return false;

            GameObject spot = BloodFXAssets.SpotsPrefab;
            if (spot == null || !GibShares.TryTake(deathId, BloodFXGibDecalKind.FloorSpot)) return false;

            // The projector looks into the floor along the negated normal, spun to a random angle
            // about that axis so repeated spots do not line up.
            Quaternion rotation = ProjectAlong(-_hit.normal)
                * Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 360f), Vector3.forward);
            Vector3 position = _hit.point + _hit.normal * SurfaceOffset;
            GameObject instance = BloodFXDecalBank.Rent(spot, position, rotation, WorldDecalParent(_hit.point));
            float width = UnityEngine.Random.Range(GibSpotMinSize, GibSpotMaxSize);
            // The box depth is half the width: a 0.5 m spot projects 0.25 m deep.
            ApplyProjectorScale(instance, width, width * 0.5f, WorldDecalFrontMargin);
            BloodFXDecalRegistry.RegisterWorldDecal(instance);
            // Lets the hit collider's renderer receive the decal, passing the hit triangle.
            BloodFXDecalSurfaces.EnsureSurfaceReceivesDecals(_hit.collider, _hit.point, _hit.triangleIndex, null);
            return true;
        }

        /// <summary>
        /// A wall contact gets a scaled-down spots smear on the wall, on the death's shared budget.
        /// The first one per death is logged.
        /// </summary>
        private static bool PlaceGibWallSmear(uint deathId, Vector3 contactPoint, Vector3 contactNormal, int mask)
        {
            // The probe starts 0.25 m out from the wall along the contact normal and casts back
            // toward it for 0.6 m.
            Vector3 back = contactNormal.normalized;
            if (!Physics.Raycast(contactPoint + back * GibSpotProbeLift,
                    -back, out _hit, GibSpotProbeDistance, mask, QueryTriggerInteraction.Ignore)) return false;

            Collider wall = _hit.collider;
            if (BloodFXGibWallPass.ClassifyContact(_hit.normal.y) != BloodFXGibContactSurface.Wall
                || IsRejectedSurface(wall, null, out _)) return false;

            GameObject prefab = BloodFXAssets.SpotsPrefab;
            if (prefab == null || !GibShares.TryTake(deathId, BloodFXGibDecalKind.WallSmear)) return false;

            Vector3 point = _hit.point;
            Quaternion rotation = ProjectAlong(-_hit.normal)
                * Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 360f), Vector3.forward);
            GameObject instance = BloodFXDecalBank.Rent(prefab, point + _hit.normal * SurfaceOffset, rotation, WorldDecalParent(point));
            // Smear widths run from 0.21 to 0.42 m, the spot range times 0.6.
            float width = UnityEngine.Random.Range(GibSpotMinSize, GibSpotMaxSize) * GibSmearScale;
            ApplyProjectorScale(instance, width, width * 0.5f, WorldDecalFrontMargin);
            BloodFXDecalRegistry.RegisterWorldDecal(instance);
            BloodFXDecalSurfaces.SurfaceRepair repair =
                BloodFXDecalSurfaces.EnsureSurfaceReceivesDecals(wall, point, _hit.triangleIndex, null);

            // A count of 1 means this call placed the death's first smear, so only that one is
            // logged.
            if (GibShares.Count(deathId, BloodFXGibDecalKind.WallSmear) == 1)
            {
                System.Text.StringBuilder line = TallyLine;
                line.Length = 0;
                line.Append(GibLogPrefix).Append("Gib death #").Append(deathId).Append(" first wall smear: ");
                AppendWallHit(line, new WallHit(wall, null, in repair));
                line.Append(" at ").Append(Format(point)).Append(" size=").Append(width.ToString("0.##")).Append("m share=")
                    .Append(GibShares.Used(deathId)).Append('/').Append(GibShares.Share(deathId)).Append('.');
                BloodFXBootstrap.Log?.LogInfo(line.ToString());
            }
            return true;
        }

        /// <summary>
        /// A miss is re-cast against every layer except layer 12; a hit there counts as
        /// mask-blocked, and the first such collider is kept for the log.
        /// </summary>
        private static void CountMiss(SurfaceTally tally, Vector3 origin, Vector3 direction, float reach)
        {
            tally.Misses++;
            if (!Physics.Raycast(origin, direction, out RaycastHit wide, reach, ~(1 << 12), QueryTriggerInteraction.Ignore)) return;

            tally.MaskBlocked++;
            if (tally.FirstBlocked == null) tally.FirstBlocked = wide.collider;
        }

        /// <summary>
        /// No-GC tally line, reused across passes and deaths.
        /// </summary>
        private static readonly System.Text.StringBuilder TallyLine = new System.Text.StringBuilder(512);

        /// <summary>
        /// Builds one gib pass summary in the reused TallyLine: counters, the share used over the
        /// share total, the first mask-blocked collider, and up to three wall entries.
        /// </summary>
        private static void LogSurfaceTally(uint deathId, string pass, SurfaceTally tally, string lead)
        {
            System.Text.StringBuilder line = TallyLine;
            line.Length = 0;
            line.Append(GibLogPrefix).Append("Gib death #").Append(deathId).Append(' ').Append(pass).Append(": ");
            if (lead != null) line.Append(lead).Append(' ');
            line.Append("rays=").Append(tally.Rays).Append(" floorHits=").Append(tally.FloorHits)
                .Append(" wallHits=").Append(tally.WallHits).Append(" miss=").Append(tally.Misses)
                .Append(" maskBlocked=").Append(tally.MaskBlocked).Append(" rejected=").Append(tally.Rejected)
                .Append(" noReceive=").Append(tally.NoReceive).Append(" placedFloor=").Append(tally.PlacedFloor)
                .Append(" placedWall=").Append(tally.PlacedWall).Append(" budget=").Append(tally.Budget)
                .Append(" share=").Append(GibShares.Used(deathId)).Append('/').Append(GibShares.Share(deathId));
            if (tally.FirstBlocked != null)
            {
                line.Append(" firstBlocked='").Append(tally.FirstBlocked.name).Append("' ");
                AppendLayer(line, tally.FirstBlocked.gameObject.layer);
            }
            line.Append(" walls=[");
            for (int i = 0; i < tally.DetailCount; i++)
            {
                if (i > 0) line.Append("; ");
                AppendWallHit(line, tally.Details[i]);
            }
            line.Append("].");
            BloodFXBootstrap.Log?.LogInfo(line.ToString());
        }

        /// <summary>
        /// A rejected wall prints only its reason; a placed wall prints its renderer source, its
        /// material marked as the hit one or the best match, and its repair state.
        /// </summary>
        private static void AppendWallHit(System.Text.StringBuilder line, in WallHit hit)
        {
            Collider wall = hit.Collider;
            line.Append('\'').Append(wall != null ? wall.name : "<gone>").Append("' ");
            AppendLayer(line, wall != null ? wall.gameObject.layer : -1);
            if (hit.Rejected != null)
            {
                line.Append(" rejected=").Append(hit.Rejected);
                return;
            }
            BloodFXDecalSurfaces.SurfaceRepair repair = hit.Repair;
            line.Append(" renderer=").Append(BloodFXDecalSurfaces.Describe(repair.Source));
            if (repair.Material != null)
            {
                line.Append(" mat='").Append(repair.Material.name).Append(repair.HitMaterial ? "'(hit)" : "'(best)");
            }
            line.Append(" state=").Append(BloodFXDecalSurfaces.Describe(repair.State));
        }

        /// <summary>
        /// Layer -1 marks a collider that is gone and prints without a layer name.
        /// </summary>
        private static void AppendLayer(System.Text.StringBuilder line, int layer)
        {
            line.Append("layer=").Append(layer);
            if (layer >= 0) line.Append('(').Append(LayerMask.LayerToName(layer)).Append(')');
        }

        /// <summary>
        /// Converts to the plain vector type that the planning classes take.
        /// </summary>
        private static BloodFXGibVec3 ToGib(Vector3 value)
        {
            return new BloodFXGibVec3(value.x, value.y, value.z);
        }

        private static Vector3 ToVector(in BloodFXGibVec3 value)
        {
            return new Vector3(value.X, value.Y, value.Z);
        }

        /// <summary>One non-player combat hit: burst and spray, each with its own gate.</summary>
        internal static bool OnCreatureBled(int creatureKey, Vector3 origin, Vector3 direction,
            Color tint, int contacts, float scale)
        {
            bool enabled = BloodFXBootstrap.Enabled?.Value ?? false;
            if (!enabled || !BloodFXAssets.IsAvailable)
            {
                return false;
            }

            if (!IsWithinViewerRange(origin, out float viewerDistance))
            {
                BloodFXBootstrap.Trace($"creature bleed SKIPPED (far {FormatDistance(viewerDistance)}) key={creatureKey}.");
                return false;
            }

            float now = Time.realtimeSinceStartup;

            // Burst and spray keep SEPARATE gates so a burst does not starve the spray of the same exchange.
            bool burstAllowed = !LastCreatureBurst.TryGetValue(creatureKey, out float lastBurst)
                                || now - lastBurst >= DuplicateSuppressionSeconds;
            float minimumInterval = ResolveMinimumHitInterval();
            bool sprayAllowed = !LastCreatureSpray.TryGetValue(creatureKey, out float lastSpray)
                                || now - lastSpray >= minimumInterval;
            if (!burstAllowed && !sprayAllowed)
            {
                BloodFXBootstrap.Trace($"creature bleed SUPPRESSED (both gates) key={creatureKey}.");
                return false;
            }

            float intensity = Mathf.Max(SurfaceOffset, BloodFXBootstrap.IntensityMultiplier?.Value ?? 1f);
            // Three or more contacts bleed Heavy; fewer bleed Medium, never Small.
            Tier tier = contacts >= HeavyContactCount ? Tier.Heavy : Tier.Medium;
            Vector3 heading = direction.sqrMagnitude > 0.0001f ? direction.normalized : Vector3.zero;

            if (burstAllowed)
            {
                // Each timestamp is written only when its effect runs, so a gated effect keeps its
                // older time.
                LastCreatureBurst[creatureKey] = now;
                PlayBurst(origin, heading, tier, intensity, tint, scale);
            }

            int decals = 0;
            if (sprayAllowed)
            {
                LastCreatureSpray[creatureKey] = now;
                // No source root is passed; the creature's own colliders are still rejected when
                // they sit under an EnemyAI.
                decals = SprayEnvironment(null, origin, heading, tier, intensity, tint, SprayPattern.Wound);
            }

            BloodFXBootstrap.Trace(
                $"creature bleed key={creatureKey} tier={tier} contacts={contacts} scale={scale:0.##} "
                + $"tint=({tint.r:0.##},{tint.g:0.##},{tint.b:0.##},{tint.a:0.##}) "
                + $"burst={(burstAllowed ? "y" : "gated")} spray={(sprayAllowed ? "y" : "gated")} decals={decals} "
                + $"origin={Format(origin)} viewerDist={FormatDistance(viewerDistance)}.");
            // A spray that ran but placed nothing does not count as a bleed.
            return burstAllowed || decals > 0;
        }

        /// <summary>
        /// One surface impact splatter: a burst off the surface, a primary decal under the contact
        /// and a fan of decals around it, rate limited per key.
        /// </summary>
        internal static bool OnImpactSplatter(int key, Vector3 point, Vector3 surfaceNormal, Vector3 impactVelocity, float scale)
        {
            bool enabled = BloodFXBootstrap.Enabled?.Value ?? false;
            if (!enabled || !BloodFXAssets.IsAvailable) return false;

            BloodFXImpactSplatterInputs inputs;
            // TryPrepare turns the point, normal, velocity and scale into the normal, spray
            // direction, tangent flag and scale used below.
            if (!BloodFXImpactSplatterPlan.TryPrepare(ToGib(point), ToGib(surfaceNormal), ToGib(impactVelocity), scale,
                    out inputs))
            {
                BloodFXBootstrap.Trace($"impact splatter REFUSED (invalid inputs) key={key} point={Format(point)} normal={Format(surfaceNormal)} vel={Format(impactVelocity)}.");
                return false;
            }

            if (!IsWithinViewerRange(point, out float viewerDistance))
            {
                BloodFXBootstrap.Trace($"impact splatter SKIPPED (far {FormatDistance(viewerDistance)}) key={key} point={Format(point)}.");
                return false;
            }

            // Double-precision realtime is used for this gate.
            if (!ImpactSplatterGate.TryAccept(key, Time.realtimeSinceStartupAsDouble, ResolveMinimumHitInterval()))
            {
                BloodFXBootstrap.Trace($"impact splatter SUPPRESSED (rate limited) key={key}.");
                return false;
            }

            float intensity = Mathf.Max(SurfaceOffset, BloodFXBootstrap.IntensityMultiplier?.Value ?? 1f);
            Vector3 normal = ToVector(inputs.Normal);
            Vector3 spray = ToVector(inputs.SprayDirection);
            // The burst starts 8 cm out from the surface so it is not spawned inside it.
            PlayBurst(point + normal * 0.08f,
                spray, Tier.Heavy, intensity, Color.clear, inputs.Scale);

            // The decal budget bounds how many decals one contact may place.
            int decalCap = Mathf.Max(0, BloodFXBootstrap.WorldDecalCap?.Value ?? 48);
            // The budget comes from intensity and the world cap; a budget of 0 skips every decal
            // while the burst still plays.
            int budget = BloodFXImpactSplatterPlan.DecalBudget(intensity, decalCap);
            int decalsPlaced = 0;
            bool verbose = BloodFXBootstrap.Verbose;
            if (verbose) Diagnostics.Length = 0;

            if (budget > 0)
            {
                int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : ~0;
                // The primary probe starts 0.25 m out along the normal, is pulled short of
                // geometry between a point 1 cm off the surface and that start, and casts 0.9 m
                // back. It accepts only surfaces whose normal has a dot of at least 0.25 with the
                // impact normal, within about 75.5 degrees of it.
                Vector3 contactStart = point + normal * GibSpotProbeLift;
                PullShortOfWall(point + normal * SurfaceOffset, ref contactStart, mask);
                if (Physics.Raycast(contactStart, -normal, out _hit, 0.9f, mask, QueryTriggerInteraction.Ignore)
                    && Vector3.Dot(_hit.normal, normal) >= GibSpotProbeLift
                    && !IsRejectedSurface(_hit.collider, null, out _)
                    && SpawnImpactSurfaceDecal(_hit.point, _hit.normal, inputs.Scale, true))
                {
                    decalsPlaced++;
                    BloodFXDecalSurfaces.EnsureSurfaceReceivesDecals(_hit.collider, _hit.point, _hit.triangleIndex, verbose ? Diagnostics : null);
                }

                if (decalsPlaced < budget)
                {
                    // Fan rays start 0.35 m out along the normal and are pulled back the same way.
                    Vector3 fanStart = point + normal * GibSpotMinSize;
                    PullShortOfWall(point + normal * SurfaceOffset, ref fanStart, mask);
                    // The seed mixes the key, the frame count and a random integer; unchecked
                    // arithmetic lets the products wrap instead of throwing.
                    uint seed = unchecked((uint)(key * unchecked((int)0x9E3779B9))
                        ^ unchecked((uint)Time.frameCount * 0x85EBCA6Bu)
                        ^ unchecked((uint)UnityEngine.Random.Range(1, int.MaxValue)));
                    BloodFXImpactSplatterPlan.PlanFanRays(inputs, seed, ImpactFanRays);
                    for (int i = 0; i < ImpactFanRays.Length && decalsPlaced < budget; i++)
                    {
                        Vector3 direction = ToVector(ImpactFanRays[i]);
                        // Each fan ray reaches 2.4 m; a miss, a rejected surface or a failed spawn
                        // skips that ray without spending budget.
                        if (!Physics.Raycast(fanStart, direction, out _hit, 2.4f, mask, QueryTriggerInteraction.Ignore)
                            || IsRejectedSurface(_hit.collider, null, out _)
                            || !SpawnImpactSurfaceDecal(_hit.point, _hit.normal, inputs.Scale, false)) continue;
                        decalsPlaced++;
                        BloodFXDecalSurfaces.EnsureSurfaceReceivesDecals(_hit.collider, _hit.point, _hit.triangleIndex,
                            verbose ? Diagnostics : null);
                    }
                }
            }

            BloodFXBootstrap.Trace(
                $"impact splatter key={key} point={Format(point)} normal={Format(normal)} "
                + $"speed={impactVelocity.magnitude:0.##} glancing={(inputs.HasTangent ? "y" : "n")} "
                + $"scale={inputs.Scale:0.##} decals={decalsPlaced}/{budget} "
                + $"viewerDist={FormatDistance(viewerDistance)}"
                + (verbose && Diagnostics.Length > 0 ? " ->" + Diagnostics : string.Empty) + ".");
            return true;
        }

        /// <summary>
        /// The primary decal uses the wall prefab; fan decals use spots 30% of the time. Widths are
        /// 0.95 to 1.45 times scale for the primary, 0.45 to 1.15 for fan spots and 0.65 to 1.35
        /// for fan walls, each passed through ClampDecalSize. No tint is applied on this path.
        /// </summary>
        private static bool SpawnImpactSurfaceDecal(Vector3 point, Vector3 normal, float scale, bool primary)
        {
            // The primary decal is a wall decal; fan decals are spots 30% of the time.
            bool jitter = !primary && UnityEngine.Random.value < GibRingAzimuthJitter;
            GameObject prefab = jitter ? BloodFXAssets.SpotsPrefab : BloodFXAssets.WallPrefab;
            // A missing prefab falls back to the other one; with both missing nothing is placed.
            prefab = prefab != null ? prefab : (jitter ? BloodFXAssets.WallPrefab : BloodFXAssets.SpotsPrefab);
            if (prefab == null) return false;

            Quaternion rotation = ProjectAlong(-normal)
                * Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 360f), Vector3.forward);
            GameObject instance = BloodFXDecalBank.Rent(prefab,
                point + normal * SurfaceOffset, rotation, WorldDecalParent(point));
            float width = BloodFXImpactSplatterPlan.ClampDecalSize(primary
                ? UnityEngine.Random.Range(0.95f, 1.45f) * scale
                : (jitter ? UnityEngine.Random.Range(0.45f, 1.15f) : UnityEngine.Random.Range(0.65f, 1.35f)) * scale);
            ApplyProjectorScale(instance, width, width * 0.5f, WorldDecalFrontMargin);
            BloodFXDecalRegistry.RegisterWorldDecal(instance);
            return true;
        }

        /// <summary>True when the gore-owned burst particles and shared decals can be requested.</summary>
        public static bool FinisherGoreReady =>
            (BloodFXBootstrap.Enabled?.Value ?? false) && BloodFXAssets.IsAvailable;

        /// <summary>
        /// Starts the persistent source for one finisher. False means gore cannot render.
        /// </summary>
        public static bool BeginFinisherGore(int key, Transform sourceRoot, BloodFXWoundPose pose,
            in BloodFXFinisherTargets targets, float scale, string label)
        {
            if (!FinisherGoreReady)
            {
                BloodFXBootstrap.Trace($"finisher gore UNAVAILABLE key={key} label='{label}'.");
                return false;
            }

            return BloodFXFinisherGore.Begin(key, sourceRoot, pose, in targets, scale, label);
        }

        /// <summary>Ends the finisher's persistent source.</summary>
        public static void EndFinisherGore(int key, string reason)
        {
            BloodFXFinisherGore.End(key, reason);
        }

        /// <summary>
        /// One finisher pulse. Particles and decals are cosmetic; each flag is independent.
        /// </summary>
        internal static void EmitFinisherPulse(Transform sourceRoot, Vector3 origin, Vector3 direction, float scale,
            bool placeDecals, bool emitFallbackParticles, in BloodFXFinisherTargets targets)
        {
            if (!FinisherGoreReady) return;

            bool inViewer = IsWithinViewerRange(origin, out float viewerDistance);
            float intensity = Mathf.Max(SurfaceOffset, BloodFXBootstrap.IntensityMultiplier?.Value ?? 1f);
            int moving = 0;
            if (inViewer)
            {
                if (emitFallbackParticles)
                {
                    // The fallback plays the full burst path, which raises the gore signal itself.
                    PlayBurst(origin, direction, Tier.Heavy, intensity, Color.clear, scale);
                }
                else
                {
                    // The dedicated source renders the particles; only the gore signal is raised here.
                    BloodFXGoreSignal.Raise(origin, direction, TierWeight(Tier.Heavy), false, Color.clear);
                }
                if (placeDecals)
                {
                    // Finisher environment decals use the Medium tier with the victim as source
                    // root.
                    moving = SprayEnvironment(sourceRoot, origin, direction, Tier.Medium, intensity, Color.clear, SprayPattern.Wound);
                }
            }

            int body = placeDecals ? PlaceFinisherBodyDecal(in targets, origin, direction) : 0;
            BloodFXBootstrap.Trace(
                $"finisher gore pulse origin={Format(origin)} dir={Format(direction)} scale={scale:0.##} "
                + $"particles={(inViewer ? (emitFallbackParticles ? "burst-spray-fallback" : "dedicated-chute") : "far")} "
                + $"environmentDecals={(placeDecals ? moving.ToString() : "budgeted-out")} "
                + $"bodyDecals={(placeDecals ? body.ToString() : "budgeted-out")} "
                + $"viewerDist={FormatDistance(viewerDistance)}.");
        }

        // ---- Persistent creature stream rendering ----------------------------------------

        internal static float CreatureStreamViewerDistance(Vector3 origin, out bool inRange)
        {
            Transform viewer = ResolveViewer();
            if (viewer == null) { inRange = true; return 0f; }
            float distance = Vector3.Distance(viewer.position, origin);
            float limit = BloodFXBootstrap.MaxViewerDistance?.Value ?? 0f;
            inRange = limit <= 0f || distance <= limit;
            return distance;
        }

        /// <summary>
        /// Has no enable, asset or range check of its own. Scale is intensity times the multiplier,
        /// floored at 0.01: 0.5 times 2 gives 1.0, so the Medium budget is round(4 x 1) = 4,
        /// further capped by maxDecals. No tally is kept.
        /// </summary>
        internal static int EmitCreatureStreamDecal(int key, Transform sourceRoot, Vector3 origin,
            Vector3 direction, float intensity, int maxDecals, Color tint)
        {
            float scale = Mathf.Max(SurfaceOffset, intensity * (BloodFXBootstrap.IntensityMultiplier?.Value ?? 1f));
            int moving = SprayEnvironment(sourceRoot, origin, direction, Tier.Medium, scale, tint,
                SprayPattern.Wound, maxDecals, null);
            BloodFXBootstrap.Trace(
                $"creature stream decal key={key} origin={Format(origin)} dir={Format(direction)} "
                + $"intensity={intensity:0.##} placed={moving}.");
            return moving;
        }

        /// <summary>
        /// Places one finisher decal on the victim's body in its own finisher channel.
        /// </summary>
        private static int PlaceFinisherBodyDecal(in BloodFXFinisherTargets targets, Vector3 origin, Vector3 outwardDirection)
        {
            PlayerControllerB body = targets.Victim;
            Transform anchor = targets.BodyAnchor;
            if (body == null || anchor == null || !BloodFXAssets.HasBodyPrefabs) return 0;
            if (BloodFXExternalAvatarBridge.HasActiveExternalBody(body)) return 0;

            BloodFXDecalSurfaces.AuditPlayerMaterials(body);
            BloodFXDecalSurfaces.EnsurePlayerReceivesDecals(body);
            long channel = BloodFXDecalRegistry.ChannelFor(body.GetInstanceID(), BodyChannel.Finisher);
            bool pressure = BloodFXDecalRegistry.BodyCount(channel) >= 5;
            var profile = new BloodFXBodyDecals.Profile(0.26f, 0.28f, 0.42f, 0.24f, BodyDecalFrontMargin, 1.15f);
            // The projection runs against the outward direction, back into the body.
            GameObject instance = BloodFXBodyDecals.PlaceAt(
                channel, anchor, origin, -outwardDirection, profile, pressure, FinisherBodyDecalCap,
                string.Format(
                    "player='{0}' source=finisher bodyIndex={1}",
                    BloodFXDecalSurfaces.SafeName(body), targets.BodyIndex),
                BloodFXAssets.WoundPrefab);
            BloodFXBodyWounds.GateNewLiveRigDecal(body, instance);
            // Reports 1 when an instance came back and 0 otherwise, for the pulse's log line.
            return instance != null ? 1 : 0;
        }

        /// <summary>Dedicated rate setting rather than borrowing WorldDecalCap as a hit-rate dial.</summary>
        private static float ResolveMinimumHitInterval()
        {
            // The cosmetic interval comes from the events-per-second setting, 0 when unset, and
            // the 0.12 s duplicate window.
            return (float)BloodFXWoundGate.CosmeticInterval(
                BloodFXBootstrap.MaxEventsPerSecond?.Value ?? 0f, DuplicateSuppressionSeconds);
        }

        /// <summary>
        /// Whether the origin is within the configured viewer distance; always true when no limit
        /// is set or no viewer is found.
        /// </summary>
        internal static bool IsWithinViewerRange(Vector3 origin, out float distance)
        {
            // Distance stays -1 when no limit is set or no viewer is found; FormatDistance prints
            // that as "n/a".
            distance = -1f;

            float limit = BloodFXBootstrap.MaxViewerDistance?.Value ?? 0f;
            if (limit <= 0f) return true;

            Transform viewer = ResolveViewer();
            if (viewer == null) return true;

            distance = Vector3.Distance(viewer.position, origin);
            return distance <= limit;
        }

        /// <summary>
        /// Tries the round's active camera first, then the local player's gameplay camera or body,
        /// then Camera.main; returns null when none exists.
        /// </summary>
        private static Transform ResolveViewer()
        {
            StartOfRound round = StartOfRound.Instance;
            if (round != null)
            {
                // The active camera first, then the local player's gameplay camera or body.
                if (round.activeCamera != null) return round.activeCamera.transform;

                PlayerControllerB local = round.localPlayerController;
                if (local != null) return local.gameplayCamera != null ? local.gameplayCamera.transform : local.transform;
            }
            return Camera.main != null ? Camera.main.transform : null;
        }

        private static string DescribeViewer(float distance)
        {
            Transform viewer = ResolveViewer();
            return $"viewer={(viewer != null ? viewer.name : "none")} dist={FormatDistance(distance)}";
        }

        /// <summary>
        /// Used in skip messages so the log shows the viewer, its distance and the configured limit
        /// together.
        /// </summary>
        private static string DescribeFar(float distance)
        {
            float limit = BloodFXBootstrap.MaxViewerDistance?.Value ?? 0f;
            return $"far: {DescribeViewer(distance)} limit={limit:0.#}m";
        }

        // ---- Internals -------------------------------------------------------------------

        /// <summary>
        /// World decals inside the ship ride the elevator so they move with it; all others go
        /// under the decal root.
        /// </summary>
        private static Transform WorldDecalParent(Vector3 point)
        {
            var round = StartOfRound.Instance;
            if (round != null && IsInShip(round.shipBounds, round.elevatorTransform, point))
            {
                return round.elevatorTransform;
            }

            return BloodFXAssets.DecalRoot;
        }

        /// <summary>
        /// Whether the point lies inside the ship's bounds.
        /// </summary>
        internal static bool IsInShip(Collider shipBounds, Transform elevator, Vector3 point)
        {
            // Uses the collider's world-space bounding box, not its exact shape, and needs both
            // the elevator and the bounds to be present.
            return elevator != null && shipBounds != null && shipBounds.bounds.Contains(point);
        }

        /// <summary>
        /// Emission is the tier value times intensity: Medium at intensity 1.5 gives 1.5. The gore
        /// signal is raised only when a burst particle was available. The directional spray plays
        /// only for a non-zero direction, since LookRotation needs one.
        /// </summary>
        private static void PlayBurst(Vector3 origin, Vector3 direction, Tier tier, float intensity, Color tint, float scale, bool isGib = false)
        {
            float emission = TierEmission(tier) * intensity;
            BloodFXAssets.PooledParticle burst = BloodFXAssets.TakeBurst();
            if (burst != null)
            {
                BloodFXGoreSignal.Raise(origin, direction, TierWeight(tier), isGib, tint);
                burst.Play(origin, Quaternion.identity, emission, tint, scale);
            }

            if (direction.sqrMagnitude <= 0.0001f) return;

            BloodFXAssets.PooledParticle spray = BloodFXAssets.TakeSpray();
            spray?.Play(origin, Quaternion.LookRotation(direction, Vector3.up), emission, tint, scale);
        }

        /// <summary>
        /// Unlimited maxDecals and no tally: most callers place up to the tier budget alone.
        /// </summary>
        private static int SprayEnvironment(
            Transform sourceRoot,
            Vector3 origin,
            Vector3 direction,
            Tier tier,
            float intensity,
            Color tint,
            SprayPattern pattern = SprayPattern.Wound)
        {
            return SprayEnvironment(
                sourceRoot, origin, direction, tier, intensity, tint, pattern, int.MaxValue, null);
        }

        /// <summary>
        /// Casts the tier's rays from the origin and places decals until the budget is spent or the
        /// rays run out. The budget is min(maxDecals, max(1, round(tier budget x intensity))):
        /// Heavy at intensity 1 casts up to 10 rays for 7 decals, while intensity 0.01 still allows
        /// one. A maxDecals of 0 casts nothing.
        /// </summary>
        private static int SprayEnvironment(
            Transform sourceRoot,
            Vector3 origin,
            Vector3 direction,
            Tier tier,
            float intensity,
            Color tint,
            SprayPattern pattern,
            int maxDecals,
            SurfaceTally tally)
        {
            // A world decal cap of 0 turns off every world decal from this method, before any
            // raycast.
            if (Mathf.Max(0, BloodFXBootstrap.WorldDecalCap?.Value ?? 48) == 0) return 0;

            int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : ~0;
            int rayCount = TierRayCount(tier);
            int budget = Mathf.Min(maxDecals, Mathf.Max(1, Mathf.RoundToInt(TierDecalBudget(tier) * intensity)));
            int placed = 0;
            int rayHits = 0;
            int rejected = 0;
            // The tally records the effective budget after intensity and maxDecals are applied.
            if (tally != null) tally.Budget = budget;

            bool gibRing = pattern == SprayPattern.GibRing;
            float reach = gibRing ? GibSplatterMaxDistance : SplatterMaxDistance;
            // A random phase turns the whole ring so successive gibs do not repeat one pattern.
            float phase = gibRing ? UnityEngine.Random.Range(0f, 360f) : 0f;

            bool verbose = BloodFXBootstrap.Verbose;
            if (verbose) Diagnostics.Length = 0;

            for (int i = 0; i < rayCount && placed < budget; i++)
            {
                Vector3 indirection;
                // In Wound mode the first 2 rays, or 3 for Heavy, lean 25% from straight down
                // toward a random direction; the rest lean toward the hit direction.
                if (gibRing) indirection = GibRingRay(i, rayCount, phase);
                else if (i < TierFloorRays(tier)) indirection = Vector3.Slerp(Vector3.down, UnityEngine.Random.onUnitSphere, 0.25f);
                else indirection = BiasedHemisphere(direction);
                if (tally != null) tally.Rays++;

                // Misses are passed to CountMiss only when a tally is kept, since that costs a
                // second raycast.
                if (!Physics.Raycast(origin, indirection, out _hit, reach, mask, QueryTriggerInteraction.Ignore))
                {
                    if (tally != null) CountMiss(tally, origin, indirection, reach);
                    continue;
                }

                rayHits++;
                // The floor or wall label comes from the normal's y through the wall-pass
                // classifier and is used only for counting and logs here.
                bool floor = !BloodFXGibWallPass.IsWallNormal(_hit.normal.y);
                tally?.CountHit(floor);
                if (IsRejectedSurface(_hit.collider, sourceRoot, out string rejectReason))
                {
                    rejected++;
                    tally?.CountRejected(floor, _hit.collider, rejectReason);
                    if (verbose)
                    {
                        Diagnostics.Append(" {rejected '").Append(_hit.collider != null ? _hit.collider.name : "<null>")
                            .Append("' reason=").Append(rejectReason).Append('}');
                    }
                    continue;
                }

                // A failed spawn, from both prefabs missing, is skipped without counting.
                if (!SpawnSurfaceDecal(_hit.point, _hit.normal, tier, tint)) continue;
                placed++;
                Collider container = _hit.collider;
                if (verbose)
                {
                    int layer = container != null ? container.gameObject.layer : -1;
                    Diagnostics.Append(" {'").Append(container != null ? container.name : "<null>")
                        .Append("' layer=").Append(layer).Append('(').Append(layer >= 0 ? LayerMask.LayerToName(layer) : "n/a").Append(')')
                        .Append(" surface=").Append(floor ? "floor" : "wall").Append(" n=").Append(Format(_hit.normal));
                }
                // Lets the hit surface receive the new decal and returns what was found or
                // changed, for the tally.
                BloodFXDecalSurfaces.SurfaceRepair repair = BloodFXDecalSurfaces.EnsureSurfaceReceivesDecals(
                    container, _hit.point, _hit.triangleIndex, verbose ? Diagnostics : null);
                tally?.CountPlaced(floor, container, in repair);
                if (verbose) Diagnostics.Append('}');
            }

            if (verbose)
            {
                BloodFXBootstrap.Trace(
                    $"splatter tier={tier} pattern={pattern} rays={rayCount} rayHits={rayHits} rejected={rejected} decals={placed}"
                    + (Diagnostics.Length > 0 ? " ->" + Diagnostics : " -> none"));
            }
            return placed;
        }

        /// <summary>
        /// The checks run in order and the first match names the reason, so the victim's own
        /// collider reports hit_source rather than other_player. Held items, any player and any
        /// enemy are always rejected.
        /// </summary>
        private static bool IsRejectedSurface(Collider collider, Transform sourceRoot, out string reason)
        {
            if (collider == null)
            {
                reason = "null_collider";
                return true;
            }

            Transform hitTransform = collider.transform;
            if (sourceRoot != null && hitTransform.IsChildOf(sourceRoot))
            {
                reason = "hit_source";
                return true;
            }

            if (collider.GetComponentInParent<GrabbableObject>() != null)
            {
                reason = "grabbable_item";
                return true;
            }

            if (collider.GetComponentInParent<PlayerControllerB>() != null)
            {
                reason = "other_player";
                return true;
            }

            if (collider.GetComponentInParent<EnemyAI>() != null)
            {
                reason = "enemy";
                return true;
            }

            reason = null;
            return false;
        }

        /// <summary>
        /// For a unit direction, a random ray pointing away from it is reflected into its
        /// half-space, then turned 35% further toward it. A zero direction returns the random ray
        /// unchanged.
        /// </summary>
        private static Vector3 BiasedHemisphere(Vector3 direction)
        {
            Vector3 ray = UnityEngine.Random.onUnitSphere;
            if (direction.sqrMagnitude <= 0.0001f) return ray;
            if (Vector3.Dot(ray, direction) < 0f) ray = Vector3.Reflect(ray, direction);
            return Vector3.Slerp(ray, direction, 0.35f).normalized;
        }

        /// <summary>
        /// With 10 rays each sector is 36 degrees: ray 3 at phase 100 aims near 208 degrees, within
        /// 10.8 either way, and being odd it takes a near-horizontal pitch.
        /// </summary>
        private static Vector3 GibRingRay(int index, int count, float phase)
        {
            // One ray per azimuth sector, jittered inside its sector; even rays reach down toward
            // the floor, odd rays stay near horizontal.
            float sectorPitch = 360f / count;
            float azimuth = phase + index * sectorPitch
                + UnityEngine.Random.Range(-GibRingAzimuthJitter, GibRingAzimuthJitter) * sectorPitch;
            float pitch = index % 2 == 0
                ? UnityEngine.Random.Range(GibRingFloorPitchMin, GibRingFloorPitchMax)
                : UnityEngine.Random.Range(GibRingWallPitchMin, GibRingWallPitchMax);
            return Quaternion.Euler(pitch, azimuth, 0f) * Vector3.forward;
        }

        /// <summary>
        /// The gib spray's decal count and wall weight.
        /// </summary>
        internal static void GibSplatterMix(out int sprayDecals, out float wallWeight)
        {
            float intensity = Mathf.Max(SurfaceOffset, BloodFXBootstrap.IntensityMultiplier?.Value ?? 1f);
            sprayDecals = Mathf.Max(1, Mathf.RoundToInt(TierDecalBudget(Tier.Heavy) * intensity)) + 8;
            wallWeight = 1f - TierSpotsWeight(Tier.Heavy);
        }

        /// <summary>
        /// Picks spots or wall by the tier's spot weight, sized 0.4 to 1.4 m for spots and 0.7 to
        /// 1.8 m for walls, with depth half the width. The decal is tinted and registered as a
        /// world decal.
        /// </summary>
        private static bool SpawnSurfaceDecal(Vector3 point, Vector3 normal, Tier tier, Color tint)
        {
            bool spots = UnityEngine.Random.value < TierSpotsWeight(tier);
            GameObject prefab = spots ? BloodFXAssets.SpotsPrefab : BloodFXAssets.WallPrefab;
            // A missing prefab falls back to the other one.
            prefab = prefab != null ? prefab : (spots ? BloodFXAssets.WallPrefab : BloodFXAssets.SpotsPrefab);
            if (prefab == null) return false;

            // Projects into the surface, spun randomly about the projection axis.
            Quaternion rotation = ProjectAlong(-normal);
            rotation *= Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 360f), Vector3.forward);
            GameObject instance = BloodFXDecalBank.Rent(prefab,
                point + normal * SurfaceOffset, rotation, WorldDecalParent(point));

            float width = spots ? UnityEngine.Random.Range(0.4f, 1.4f) : UnityEngine.Random.Range(GibSpotMaxSize, 1.8f);
            ApplyProjectorScale(instance, width, width * 0.5f, WorldDecalFrontMargin);
            BloodFXTint.ApplyDecalTint(instance, tint);
            // Only the first world decal after a reset is described, and only in verbose mode.
            if (!_loggedWorldProjector && BloodFXBootstrap.Verbose)
            {
                _loggedWorldProjector = true;
                BloodFXBootstrap.Trace($"first world decal {DescribeProjector(instance)}.");
            }
            BloodFXDecalRegistry.RegisterWorldDecal(instance);
            return true;
        }

        /// <summary>Whether the death pool prefab is usable this session, and if not why.</summary>
        private static GameObject DeathPoolPrefab(out string skipped)
        {
            bool enabled = BloodFXBootstrap.Enabled?.Value ?? false;
            if (!enabled)
            {
                skipped = "blood effects are off";
                return null;
            }

            GameObject prefab = BloodFXAssets.PuddlePrefab;
            skipped = prefab == null ? "no puddle prefab"
                : Mathf.Max(0, BloodFXBootstrap.WorldDecalCap?.Value ?? 48) == 0 ? "'Max Wall And Floor Blood' is 0"
                : null;
            return skipped == null ? prefab : null;
        }

        /// <summary>
        /// The floor under the player, or the feet when none is reachable, with a random pool width.
        /// </summary>
        private static bool FindDeathPoolFloor(PlayerControllerB player, out BloodFXDeathPool pool)
        {
            int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : ~0;
            Vector3 origin = player.transform.position;
            Vector3 normal = Vector3.up;
            bool floorHit = Physics.Raycast(origin + Vector3.up * DeathPoolProbeLift,
                Vector3.down, out _hit, DeathPoolProbeReach, mask, QueryTriggerInteraction.Ignore);
            if (floorHit)
            {
                origin = _hit.point;
                normal = _hit.normal;
            }
            float width = UnityEngine.Random.Range(1.4f, 2.2f);
            pool = new BloodFXDeathPool(origin, normal, player.isInElevator, width);
            return floorHit;
        }

        /// <summary>Places a found floor blot; false only when the prefab itself is missing.</summary>
        private static bool PlaceDeathPool(GameObject prefab, in BloodFXDeathPool pool)
        {
            if (prefab == null) return false;
            Transform frame = ShipFrame(pool.Aboard);
            BloodFXDecalRegistry.RegisterPool(PlacePoolDecal(prefab, frame, pool.Point, pool.Normal, pool.Width),
                frame != null ? BloodFXPoolParent.Ship : BloodFXPoolParent.World,
                BloodFXRigidFrame.ToLocal(frame, pool.Point),
                BloodFXPoolRegistry.RadiusFromWidth(pool.Width), BloodFXFootprints.Now);
            return true;
        }

        /// <summary>
        /// The frame a pool aboard the ship lives in, or none for a point off it.
        /// </summary>
        private static Transform ShipFrame(bool aboard)
        {
            StartOfRound round = StartOfRound.Instance;
            return aboard && round != null ? round.elevatorTransform : null;
        }

        /// <summary>
        /// Projected down the floor's own normal and spun about it.
        /// </summary>
        internal static GameObject PlacePoolDecal(GameObject prefab, Transform parent, Vector3 point, Vector3 normal, float width)
        {
            Quaternion rotation = ProjectAlong(-normal)
                * Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 360f), Vector3.forward);
            GameObject instance = BloodFXDecalBank.Rent(prefab,
                point + normal * SurfaceOffset, rotation, parent != null ? parent : BloodFXAssets.DecalRoot);
            ApplyProjectorScale(instance, width, 0.6f, WorldDecalFrontMargin);
            return instance;
        }

        /// <summary>
        /// Places a single probe decal on a bone in a creature channel and logs its projector.
        /// Returns null when nothing could be placed.
        /// </summary>
        public static UnityEngine.GameObject PlaceGateProbeDecal(int ownerKey, UnityEngine.Transform anchor,
            UnityEngine.Vector3 outward, float size, float standoff, float depth, string label)
        {
            if (anchor == null || !BloodFXAssets.HasBodyPrefabs) return null;
            GameObject prefab = BloodFXAssets.BodyPrefab;
            if (prefab == null) return null;

            int cap = Mathf.Max(0, BloodFXBootstrap.CreatureBodyDecalCap?.Value ?? 10);
            if (cap == 0)
            {
                BloodFXBootstrap.Log?.LogWarning(LogPrefix + $"gate probe decal '{label}' refused: 'Max Blood On Each Creature' is 0, so any decal placed would be destroyed on registration.");
                return null;
            }
            long channel = BloodFXDecalRegistry.ChannelFor(ownerKey, BodyChannel.Creature);
            Vector3 facing = outward;
            facing.y = 0f;
            if (facing.sqrMagnitude <= 0.0001f) facing = Vector3.forward;
            facing.Normalize();
            Vector3 position = anchor.position + facing * standoff;
            // The decal is parented to the bone so it follows the creature's animation.
            GameObject instance = BloodFXDecalBank.Rent(prefab, position, ProjectAlong(-facing), anchor);
            ApplyProjectorScale(instance, size, depth, BodyDecalFrontMargin);
            BloodFXDecalRegistry.RegisterBodyDecal(channel, instance, cap);

            BloodFXBootstrap.Log?.LogInfo(LogPrefix
                + $"gate probe decal '{label}' bone='{anchor.name}' pos={Format(position)} facing={Format(facing)} "
                + $"prefab='{prefab.name}' size={size:0.###} standoff={standoff:0.###} depth={depth:0.###} "
                + $"count={BloodFXDecalRegistry.BodyCount(channel)} {DescribeProjector(instance)}.");
            return instance;
        }

        /// <summary>
        /// A zero axis projects straight down. When the axis is within about 18 degrees of
        /// vertical, world forward is used as the up hint, since LookRotation cannot use an up
        /// vector parallel to the view.
        /// </summary>
        internal static Quaternion ProjectAlong(Vector3 projectionAxis)
        {
            Vector3 forward = projectionAxis.sqrMagnitude > 0.0001f ? projectionAxis.normalized : Vector3.down;
            Vector3 up = Mathf.Abs(Vector3.Dot(forward, Vector3.up)) > 0.95f ? Vector3.forward : Vector3.up;
            return Quaternion.LookRotation(forward, up);
        }

        /// <summary>
        /// Sets the projector's box size and pivot in code; the pivot keeps the front margin
        /// inside the box.
        /// </summary>
        internal static void ApplyProjectorScale(GameObject instance, float width, float depth, float frontMargin)
        {
            if (instance == null) return;

            DecalProjector projector = instance.GetComponent<DecalProjector>();
            // Falls back to a projector on an inactive child; without one the instance is left
            // unscaled.
            if (projector == null) projector = instance.GetComponentInChildren<DecalProjector>(true);
            if (projector == null) return;

            float boxDepth = Mathf.Max(0.05f, depth);
            projector.size = new Vector3(width, width, boxDepth);
            projector.pivot = new Vector3(0f, 0f, boxDepth * 0.5f - Mathf.Min(frontMargin, boxDepth * 0.5f));
            projector.scaleMode = DecalScaleMode.ScaleInvariant;
            projector.decalLayerMask = DecalLayerEnum.Everything;
            projector.startAngleFade = 180f;
            projector.endAngleFade = 180f;
            projector.fadeFactor = 1f;
        }

        /// <summary>
        /// Torso anchor: upper spine, then lower spine, then the body animator, then the player.
        /// </summary>
        private static Transform ResolveTorsoAnchor(PlayerControllerB player)
        {
            if (player == null) return null;
            if (player.upperSpine != null) return player.upperSpine;
            if (player.lowerSpine != null) return player.lowerSpine;
            if (player.playerBodyAnimator != null) return player.playerBodyAnimator.transform;
            return player.transform;
        }

        // ---- Formatting for logs ---------------------------------------------------------

        public static string Format(Vector3 value)
        {
            // Two decimals per axis, for log lines only.
            return $"({value.x:0.##},{value.y:0.##},{value.z:0.##})";
        }

        private static string FormatDistance(float distance) =>
            distance < 0f ? "n/a" : $"{distance:0.#}m";

        /// <summary>
        /// Summarises the projector's validity, material, shader, size, pivot, draw distance, fade,
        /// scale mode, layers and effective enabled state for the decal logs.
        /// </summary>
        internal static string DescribeProjector(GameObject instance)
        {
            if (instance == null) return "projector=<no instance>";
            DecalProjector projector = instance.GetComponent<DecalProjector>();
            if (projector == null) projector = instance.GetComponentInChildren<DecalProjector>(true);
            if (projector == null) return "projector=<none on prefab>";

            Material mat = projector.material;
            return $"projector[valid={projector.IsValid()} "
                 + $"mat='{(mat != null ? mat.name : "<null>")}' shader='{(mat != null && mat.shader != null ? mat.shader.name : "<null>")}' "
                 + $"size={Format(projector.size)} pivot={Format(projector.pivot)} "
                 + $"drawDist={projector.drawDistance:0.#} fade={projector.fadeFactor:0.##} "
                 + $"scaleMode={projector.scaleMode} decalLayers={projector.decalLayerMask} "
                 + $"enabled={projector.enabled && projector.gameObject.activeInHierarchy}]";
        }

        // ---- Tier tables -----------------------------------------------------------------

        private static Tier GetTier(int damage)
        {
            if (damage < 15) return Tier.Small;
            if (damage > 40) return Tier.Heavy;
            return Tier.Medium;
        }

        /// <summary>
        /// The emission multiplier per tier, scaled by intensity in PlayBurst and the gib cloud.
        /// </summary>
        private static float TierEmission(Tier tier)
        {
            return tier switch
            {
                Tier.Small => 0.6f,
                Tier.Medium => 1.0f,
                _ => 1.8f
            };
        }

        /// <summary>
        /// The weight handed to the gore signal per tier.
        /// </summary>
        private static float TierWeight(Tier tier)
        {
            // Small uses GibSpotMinSize's value, 0.35.
            return tier switch
            {
                Tier.Small => GibSpotMinSize,
                Tier.Medium => 0.6f,
                Tier.Heavy => 1.0f,
                _ => 0.6f,
            };
        }

        /// <summary>
        /// Rays cast per spray; this also sets the gib ring's sector count, 10 for Heavy.
        /// </summary>
        private static int TierRayCount(Tier tier)
        {
            return tier switch
            {
                Tier.Small => 6,
                Tier.Medium => 8,
                _ => 10
            };
        }

        /// <summary>
        /// In Wound mode this many leading rays lean toward the floor.
        /// </summary>
        private static int TierFloorRays(Tier tier)
        {
            return tier == Tier.Heavy ? 3 : 2;
        }

        /// <summary>
        /// Decals per spray before intensity scaling, also the base of GibSplatterMix.
        /// </summary>
        private static int TierDecalBudget(Tier tier)
        {
            return tier switch
            {
                Tier.Small => 2,
                Tier.Medium => 4,
                _ => 7
            };
        }

        /// <summary>Probability a surface decal is spots (vs wall) — floor weighted.</summary>
        private static float TierSpotsWeight(Tier tier)
        {
            return tier switch
            {
                Tier.Small => 0.85f,
                Tier.Medium => 0.5f,
                _ => 0.2f
            };
        }

        /// <summary>Per-pass ray and placement counts for the gib log lines.</summary>
        private sealed class SurfaceTally
        {
            internal const int MaxDetails = 3;

            internal int Rays;
            internal int FloorHits;
            internal int WallHits;
            internal int Misses;
            internal int MaskBlocked;
            internal int Rejected;
            internal int NoReceive;
            internal int PlacedFloor;
            internal int PlacedWall;
            internal int Budget;
            internal int DetailCount;
            internal Collider FirstBlocked;
            internal readonly WallHit[] Details = new WallHit[MaxDetails];

            internal void Reset()
            {
                Rays = 0;
                FloorHits = 0;
                WallHits = 0;
                Misses = 0;
                MaskBlocked = 0;
                Rejected = 0;
                NoReceive = 0;
                PlacedFloor = 0;
                PlacedWall = 0;
                Budget = 0;
                DetailCount = 0;
                FirstBlocked = null;
                for (int i = 0; i < MaxDetails; i++)
                {
                    Details[i] = default;
                }
            }

            internal void CountHit(bool floor)
            {
                if (floor) FloorHits++;
                else WallHits++;
            }

            /// <summary>
            /// Every rejection is counted, but only wall rejections are kept as details.
            /// </summary>
            internal void CountRejected(bool floor, Collider collider, string reason)
            {
                Rejected++;
                if (floor) return;
                BloodFXDecalSurfaces.SurfaceRepair none = default;
                AddWall(new WallHit(collider, reason, in none));
            }

            /// <summary>
            /// A placement counts as not receiving when the repair reports the surface will not
            /// take decals, except on terrain, which is left out of that count.
            /// </summary>
            internal void CountPlaced(bool floor, Collider collider, in BloodFXDecalSurfaces.SurfaceRepair repair)
            {
                if (floor) PlacedFloor++;
                else PlacedWall++;

                if (!repair.Receives && repair.Source != BloodFXDecalSurfaces.SurfaceSource.Terrain)
                {
                    NoReceive++;
                }

                if (!floor) AddWall(new WallHit(collider, null, in repair));
            }

            /// <summary>
            /// Keeps only the first three wall entries; later ones still count but are not
            /// detailed.
            /// </summary>
            private void AddWall(in WallHit hit)
            {
                if (DetailCount < MaxDetails) Details[DetailCount++] = hit;
            }
        }

        /// <summary>One wall answer kept for the tally line.</summary>
        private readonly struct WallHit
        {
            internal readonly Collider Collider;
            internal readonly string Rejected;
            internal readonly BloodFXDecalSurfaces.SurfaceRepair Repair;

            internal WallHit(Collider collider, string rejected, in BloodFXDecalSurfaces.SurfaceRepair repair)
            {
                Collider = collider;
                Rejected = rejected;
                Repair = repair;
            }
        }
    }
}
