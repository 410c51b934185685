/*
 * Plays blood particles and projects blood decals for player hits, player deaths, gib deaths, limb
 * spurts, creature bleeding and finisher gore. Each public or internal entry point checks the
 * enable setting, asset availability, viewer distance and per-key time windows, then routes to
 * PlayBurst for particles and to SprayEnvironment or a dedicated placer for decals.
 * SprayEnvironment casts a tier-sized fan of rays from the origin and places a decal on each hit
 * that passes IsRejectedSurface, until its budget is used up. Static state is shared across all
 * calls: the hit gate, the timestamp dictionaries, the reused RaycastHit, the tallies and the
 * StringBuilders. ResetTransientState clears that state. Gib passes draw their decals from the
 * per-death share that OpenGibDecalShare opens.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace TelviVia.Experience.BloodFX
{
    /// <summary>
    /// Static entry points; every static field below is shared by all callers and lives until
    /// ResetTransientState or domain unload.
    /// </summary>
    public static class BloodFXDirector
    {
        /// <summary>
        /// Repeat creature bursts for one key inside this many seconds are dropped; the value is
        /// also handed to BloodFXWoundGate.CosmeticInterval with the configured event rate to
        /// derive the cosmetic interval.
        /// </summary>
        public const float DuplicateSuppressionSeconds = 0.12f;

        /// <summary>
        /// Ray reach in metres for ordinary wound sprays; the gib ring uses GibSplatterMaxDistance
        /// instead.
        /// </summary>
        private const float SplatterMaxDistance = 2.5f;
        // Keeps wounds off z-fighting with the surface.
        private const float SurfaceOffset = 0.01f;
        /// <summary>
        /// Every Physics.Raycast in this class writes into this one field, so point, normal,
        /// collider and triangleIndex are valid only until the next cast; each loop reads them
        /// before casting again.
        /// </summary>
        private static RaycastHit _hit;

        /// <summary>
        /// Passed to ApplyProjectorScale for body decals; it sets how far the projector box reaches
        /// in front of its position.
        /// </summary>
        private const float BodyDecalFrontMargin = 0.04f;
        /// <summary>
        /// Same front margin, used for every world, wall, spot and pool decal.
        /// </summary>
        private const float WorldDecalFrontMargin = 0.03f;
        /// <summary>
        /// A second death event for the same player inside this window is treated as a duplicate
        /// and dropped.
        /// </summary>
        private const float DuplicateDeathSeconds = 0.5f;
        /// <summary>
        /// Passed to the hit gate; it sets how long a stashed hit direction stays usable for a
        /// later damage event that arrives without one.
        /// </summary>
        private const float DirectionStashSeconds = 1.5f;
        /// <summary>
        /// Height above a gib contact where the downward floor probe starts. The same 0.25 is also
        /// the blend toward a random direction for the floor rays in SprayEnvironment.
        /// </summary>
        private const float GibSpotProbeLift = 0.25f;
        /// <summary>
        /// Probe reach; with the 0.25 m lift, a floor up to 0.35 m below the contact point is still
        /// found.
        /// </summary>
        private const float GibSpotProbeDistance = 0.6f;
        /// <summary>
        /// Smallest gib spot width. The same 0.35 is also the blend factor toward the push
        /// direction in BiasedHemisphere.
        /// </summary>
        private const float GibSpotMinSize = 0.35f;
        /// <summary>
        /// Largest gib spot width, and also the lower bound for ordinary wall decal widths in
        /// SpawnSurfaceDecal.
        /// </summary>
        private const float GibSpotMaxSize = 0.7f;
        /// <summary>
        /// Wall smears use spot widths scaled by this factor, giving 0.21 to 0.42 m.
        /// </summary>
        private const float GibSmearScale = 0.6f;
        /// <summary>
        /// Gib ring rays reach further than ordinary sprays, because they have to find walls around
        /// the body.
        /// </summary>
        private const float GibSplatterMaxDistance = 3f;
        /// <summary>
        /// Even-numbered ring rays take a pitch in this range; positive Euler pitch tilts forward
        /// downward, so these rays head for the floor.
        /// </summary>
        private const float GibRingFloorPitchMin = 35f;
        private const float GibRingFloorPitchMax = 65f;
        /// <summary>
        /// Odd-numbered ring rays stay near horizontal, from slightly up to slightly down, so they
        /// reach walls.
        /// </summary>
        private const float GibRingWallPitchMin = -8f;
        private const float GibRingWallPitchMax = 12f;
        /// <summary>
        /// Azimuth jitter as a fraction of the spacing between ring rays, so neighbouring rays can
        /// never swap order.
        /// </summary>
        private const float GibRingAzimuthJitter = 0.3f;
        /// <summary>
        /// Distance a clamped wall-pass start is pulled back off the blocking surface. It is also
        /// the minimum projector depth in ApplyProjectorScale.
        /// </summary>
        private const float WallStartPullback = 0.05f;

        /// <summary>
        /// Makes the first world decal's projector details be traced only once per reset.
        /// </summary>
        private static bool _loggedWorldProjector;
        /// <summary>
        /// Stopwatch ticks spent on the plume and on the ring of the most recent gib burst. Both
        /// are zeroed at the start of every PlayGibBurst, so skipped bursts read zero.
        /// </summary>
        internal static long LastGibPlumeTicks;
        internal static long LastGibRingTicks;

        /// <summary>
        /// Drops every per-player and per-creature gate, stops running gore and creature streams,
        /// and clears the surface caches and gib shares, so nothing carries over into the next
        /// session.
        /// </summary>
        internal static void ResetTransientState()
        {
            HitGate.Clear();
            LastDeathTime.Clear();
            LastCreatureBurst.Clear();
            LastCreatureSpray.Clear();
            _loggedWorldProjector = false;
            BloodFXFinisherGore.StopAll("transient state reset");
            BloodFXCreatureStream.StopAll("transient state reset");
            BloodFXDecalSurfaces.ResetPlayerState();
            BloodFXBodyWounds.ResetTransientState();
            BloodFXDecalSurfaces.ResetSurfaceCache();
            GibShares.Clear();
        }

        /// <summary>
        /// Full hit path for a living player. It stamps the wound gate, resolves a direction from
        /// the argument or the stash, plays the cosmetic burst if the separate cosmetic gate allows
        /// it, and always adds a body wound. The wound gate drops exact duplicates; the cosmetic
        /// gate only limits the particle rate.
        /// </summary>
        internal static void OnPlayerDamaged(PlayerControllerB player, int damage, Vector3 hitDirection,
            string clientPath)
        {
            // Zero or negative damage is never shown.
            if (player == null || damage <= 0) return;
            if (!(BloodFXBootstrap.Enabled?.Value ?? false) || !BloodFXAssets.IsAvailable) return;

            // A dead player's blood comes from OnPlayerKilled, so a late hit packet for the same
            // player adds nothing.
            if (player.isPlayerDead)
            {
                BloodFXBootstrap.Trace("hit SKIPPED (player dead; death stamp covers it) " +
                                       $"player='{BloodFXDecalSurfaces.SafeName(player)}' dmg={damage} path={clientPath}.");
                return;
            }

            // Instance ids key every per-player gate, so all entries for a player are tied to this
            // controller object.
            int key = player.GetInstanceID();
            float now = Time.realtimeSinceStartup;
            // A second wound for the same player inside the suppression window is rejected before
            // the direction stash is consumed.
            if (!HitGate.TryAcceptWound(key, now))
            {
                BloodFXBootstrap.Trace($"hit SUPPRESSED (duplicate inside {DuplicateSuppressionSeconds:0.00}s) " +
                                       $"player='{BloodFXDecalSurfaces.SafeName(player)}' dmg={damage} path={clientPath}.");
                return;
            }

            // The stash is taken on every accepted wound, even when the argument already has a
            // direction, so a stashed value cannot leak into a later hit.
            bool usedStash = HitGate.TryTakeDirection(key, now, out float sx, out float sy, out float sz);
            Vector3 direction = hitDirection;
            // Directions shorter than 0.01 (sqrMagnitude 0.0001) count as missing; only then does
            // the stashed direction replace the argument.
            if (direction.sqrMagnitude <= 0.0001f && usedStash) direction = new Vector3(sx, sy, sz);
            // When both are missing, the direction becomes zero, and PlayBurst then skips its
            // directional spray.
            bool directionKnown = direction.sqrMagnitude > 0.0001f;
            direction = directionKnown ? direction.normalized : Vector3.zero;
            // Tier comes from raw damage, for example 30 damage gives Medium and 50 gives Heavy.
            var tier = GetTier(damage);

            // The wound is already stamped; the per-player burst gate suppresses the cosmetic only.
            bool wound = HitGate.TryAcceptCosmetic(key, now, ResolveMinimumHitInterval());
            // dirKnown reads "stash" when the direction came from the stash, "y" when the argument
            // carried it, and "n" when neither did.
            BloodFXBootstrap.Trace($"hit player='{BloodFXDecalSurfaces.SafeName(player)}' dmg={damage} tier={tier} " +
                                   $"dirKnown={(directionKnown ? (usedStash && hitDirection.sqrMagnitude <= 0.0001f ? "stash" : "y") : "n")} " +
                                   $"path={clientPath} burst={(wound ? "y" : "rate limited")}.");
            // The burst and spray decals honour the cosmetic rate limit; the body wound after this
            // does not.
            if (wound) PresentHit(player, tier, direction);
            // Decals bypass the cosmetic burst gate; their own creation limiter and body budget stay active.
            BloodFXBodyWounds.AddHitWound(player, direction, tier == Tier.Heavy, clientPath);
            // Only the owning client's player feeds the footprint system.
            if (player.IsOwner) BloodFXFootprints.OnOwnerWound(player);
        }

        /// <summary>
        /// Cosmetic-only variant: it goes through the cosmetic rate gate but never stamps a wound,
        /// adds a body decal or reads the direction stash.
        /// </summary>
        internal static void OnPlayerHitCosmetic(PlayerControllerB player, int damage, Vector3 hitDirection, string clientPath)
        {
            // Dead players are skipped here as well, because the death path covers them.
            if (player == null || damage <= 0 || player.isPlayerDead) return;
            if (!(BloodFXBootstrap.Enabled?.Value ?? false) || !BloodFXAssets.IsAvailable) return;

            int key = player.GetInstanceID();
            float now = Time.realtimeSinceStartup;
            if (!HitGate.TryAcceptCosmetic(key, now, ResolveMinimumHitInterval()))
            {
                BloodFXBootstrap.Trace("hit burst SKIPPED (rate limited) " +
                                       $"player='{BloodFXDecalSurfaces.SafeName(player)}' dmg={damage} path={clientPath}.");
                return;
            }

            // A missing direction stays zero, so only the non-directional burst plays.
            var direction = hitDirection.sqrMagnitude > 0.0001f ? hitDirection.normalized : Vector3.zero;
            PresentHit(player, GetTier(damage), direction);
        }

        /// <summary>
        /// Records a direction for a damage event that may arrive later without one; the stamp uses
        /// realtime, which OnPlayerDamaged reads back within DirectionStashSeconds.
        /// </summary>
        internal static void StashHitDirection(PlayerControllerB player, Vector3 hitDirection)
        {
            if (player == null) return;
            HitGate.StashDirection(player.GetInstanceID(), hitDirection.x, hitDirection.y, hitDirection.z,
                Time.realtimeSinceStartup);
        }

        /// <summary>
        /// Stamps a heal time in the shared hit gate, keyed by the player's instance id.
        /// </summary>
        internal static void MarkHealed(PlayerControllerB player)
        {
            if (player == null) return;
            HitGate.MarkHeal(player.GetInstanceID(), Time.realtimeSinceStartup);
        }

        /// <summary>
        /// Asks the hit gate about the player's current time against that heal stamp; a null player
        /// gives false.
        /// </summary>
        internal static bool IsHealReassert(PlayerControllerB player)
        {
            return player != null &&
                HitGate.IsHealReassert(player.GetInstanceID(), Time.realtimeSinceStartup);
        }

        /// <summary>
        /// Moves the player's body wounds onto the spawned corpse. It checks only the enable
        /// setting, not the assets, so wounds already placed still transfer.
        /// </summary>
        internal static void OnCorpseSpawned(PlayerControllerB player, DeadBodyInfo body)
        {
            if (!(BloodFXBootstrap.Enabled?.Value ?? false)) return;
            BloodFXBodyWounds.MoveToCorpse(player, body);
        }

        /// <summary>
        /// Plays the burst and the environment spray at the torso for a hit, provided the viewer is
        /// close enough.
        /// </summary>
        private static void PresentHit(PlayerControllerB player, Tier tier, Vector3 direction)
        {
            var anchor = ResolveTorsoAnchor(player);
            // ResolveTorsoAnchor falls back to the player transform, so this returns only when
            // player is null.
            if (anchor == null) return;

            var origin = anchor.position;
            if (!IsWithinViewerRange(origin, out var distance))
            {
                BloodFXBootstrap.Trace("hit burst SKIPPED (far " + FormatDistance(distance) +
                                       $") player='{BloodFXDecalSurfaces.SafeName(player)}'.");
                return;
            }

            // Intensity never drops below 0.01 (SurfaceOffset's value); a configured 0 still emits
            // 1.8 × 0.01 for a Heavy burst and places at least one decal.
            float intensity = Mathf.Max(SurfaceOffset, BloodFXBootstrap.IntensityMultiplier?.Value ?? 1f);
            PlayBurst(origin, direction, tier, intensity, Color.clear, 1f);
            // The player's own transform is the source root, so rays that hit the bleeding
            // player's colliders are rejected as hit_source.
            SprayEnvironment(player.transform, origin, direction, tier, intensity, Color.clear);
        }

        /// <summary>
        /// Death path: it checks enablement, waits for the corpse when one is expected, drops
        /// duplicate deaths, mutes the same packet's hit cosmetic, then plays a Heavy burst and
        /// spray, moves or drops the body wounds, and lays a puddle.
        /// </summary>
        internal static void OnPlayerKilled(PlayerControllerB player, Vector3 bodyVelocity, bool spawnBody)
        {
            if (player == null) return;
            bool enabled = BloodFXBootstrap.Enabled?.Value ?? false;
            if (!enabled || !BloodFXAssets.IsAvailable)
            {
                // With effects off or assets missing, only bodiless deaths are logged, and those
                // through LogBodilessDeath's filter.
                if (!spawnBody) LogBodilessDeath(player, "no blood (" + (enabled ? "assets missing" : "disabled") + ").");
                return;
            }

            int key = player.GetInstanceID();
            float now = Time.realtimeSinceStartup;

            var corpse = spawnBody ? player.deadBody : null;
            // The corpse counts only if it carries this player's client id, so a deadBody left
            // over from another death is not decorated.
            var onCorpse = corpse != null &&
                           corpse.playerObjectId == (int)player.playerClientId;
            // This early return happens before LastDeathTime is stamped, so a later call for the
            // same death is not treated as a duplicate.
            if (spawnBody && !onCorpse && !BloodFXRpcStage.IsBound)
            {
                BloodFXBootstrap.Trace("death DEFERRED (corpse not spawned yet; RPC stage unreadable) " +
                                       $"player='{BloodFXDecalSurfaces.SafeName(player)}'.");
                return;
            }

            // Example: two calls 0.2 s apart are suppressed; calls 0.6 s apart both play.
            if (LastDeathTime.TryGetValue(key, out var lastDeath) && now - lastDeath < DuplicateDeathSeconds)
            {
                BloodFXBootstrap.Trace($"death SUPPRESSED (duplicate {now - lastDeath:0.000}s) player='{BloodFXDecalSurfaces.SafeName(player)}'.");
                return;
            }
            LastDeathTime[key] = now;

            // Mute the hit cosmetic that the same packet would play.
            HitGate.MarkCosmetic(key, now);

            var anchor = ResolveTorsoAnchor(player);
            bool usingAnchor = anchor != null;
            // Without a torso anchor, the effect starts 1 m above the player's pivot.
            var origin = usingAnchor ? anchor.position : player.transform.position + Vector3.up;
            float intensity = Mathf.Max(SurfaceOffset, BloodFXBootstrap.IntensityMultiplier?.Value ?? 1f);
            // The body's velocity direction aims the directional spray and the body-side death
            // wound.
            var velocity = bodyVelocity.sqrMagnitude > 0.0001f ? bodyVelocity.normalized : Vector3.zero;
            // Distance is -1 when no limit is set or no viewer exists, which FormatDistance prints
            // as n/a.
            bool inRange = IsWithinViewerRange(origin, out var distance);
            int splatterDecals = 0;
            if (inRange)
            {
                PlayBurst(origin, velocity, Tier.Heavy, intensity, Color.clear, 1f);
                splatterDecals = SprayEnvironment(player.transform, origin, velocity, Tier.Heavy, intensity, Color.clear);
            }

            // Without a matching corpse, the mirrored wounds are dropped instead of moved.
            if (onCorpse) BloodFXBodyWounds.AddDeathWound(player, corpse, velocity);
            else BloodFXBodyWounds.DropMirrors(player);
            // The puddle ignores viewer range and depends only on the prefab and the world decal
            // cap.
            bool floorHit = SpawnDeathPuddle(player, out var puddlePoint, out bool puddleSpawned, out var puddleSkipped);
            BloodFXBootstrap.Trace($"death player='{BloodFXDecalSurfaces.SafeName(player)}' spawnBody={spawnBody} " +
                                   $"corpse={(corpse != null ? corpse.name : "none")} " +
                                   $"burst={(inRange ? "heavy" : "skipped(far)")} origin={Format(origin)} " +
                                   $"originSource={(usingAnchor ? "spine:" + anchor.name : "transform+up")} " +
                                   $"viewerDist={FormatDistance(distance)} nearby={(inRange ? "y" : "n")} " +
                                   $"splatterDecals={splatterDecals} puddle={(puddleSpawned ? "spawned" : "none")} " +
                                   $"puddlePos={Format(puddlePoint)} puddleRaycastHitFloor={floorHit}.");
            // Bodiless deaths get a one-line summary of both the burst and the puddle outcome.
            if (!spawnBody)
            {
                // The puddle falls back to the feet position when the downward probe finds no
                // floor, and the message says which case applied.
                string puddleAction = !puddleSpawned ? "skipped (" + puddleSkipped + ")"
                    : floorHit ? "placed on floor at " + Format(puddlePoint)
                    : "projection failed: no floor hit, placed at feet " + Format(puddlePoint);
                LogBodilessDeath(player, "burst " +
                    (inRange ? $"played {DescribeViewer(distance)} decals={splatterDecals}" : "skipped (" + DescribeFar(distance) + ")") +
                    "; puddle " + puddleAction + ".");
            }
        }

        // Deaths whose cause can gib are always logged; the rest only in verbose mode.
        private static void LogBodilessDeath(PlayerControllerB player, string detail)
        {
            // A cause counts as a gib cause only if both the network policy and the cause table
            // allow it.
            int cause = (int)player.causeOfDeath;
            bool gibCause = BloodFXNet.Policy.AllowsGibFor(cause) && BloodFXGibCauses.IsSupported(cause);
            if (!gibCause && !BloodFXBootstrap.Verbose) return;

            string line = $"Death without a body: player='{BloodFXDecalSurfaces.SafeName(player)}' " +
                          $"cause={player.causeOfDeath} {detail}";
            // Gib causes go to the normal info log, and everything else goes to the verbose trace.
            if (gibCause)
            {
                BloodFXBootstrap.Log?.LogInfo(LogPrefix + line);
                return;
            }
            BloodFXBootstrap.Trace(line);
        }

        /// <summary>
        /// Plays one gib death's central effect: the gib particle plume, a Heavy burst, the decal
        /// ring, extra cloud bursts and optional mist, with the plume and ring times kept in the
        /// tick fields. Every outcome is logged at info level, including skips.
        /// </summary>
        internal static void PlayGibBurst(uint deathId, Vector3 origin, Vector3 direction)
        {
            LastGibPlumeTicks = 0L;
            LastGibRingTicks = 0L;
            bool enabled = BloodFXBootstrap.Enabled?.Value ?? false;
            if (!enabled || !BloodFXAssets.IsAvailable)
            {
                BloodFXBootstrap.Log?.LogInfo(GibLogPrefix +
                    $"Gib death #{deathId} burst skipped ({(enabled ? "assets missing" : "disabled")}).");
                return;
            }

            bool inRange = IsWithinViewerRange(origin, out var distance);
            // The cloud plan advances even for far deaths (inRange is passed), so its time-based
            // state sees every gib death.
            var cloud = GibCloud.Next(Time.realtimeSinceStartup, inRange, BloodFXAssets.HasMist, Random.value);
            if (!inRange)
            {
                BloodFXBootstrap.Log?.LogInfo(GibLogPrefix +
                    $"Gib death #{deathId} burst skipped ({DescribeFar(distance)}) origin={Format(origin)}.");
                return;
            }

            // The plume timing covers only BloodFXGibParticles.Play; everything after it is
            // counted as ring time.
            long plumeStart = System.Diagnostics.Stopwatch.GetTimestamp();
            BloodFXGibParticles.Play(origin, direction);
            long ringStart = System.Diagnostics.Stopwatch.GetTimestamp();
            LastGibPlumeTicks = ringStart - plumeStart;

            float intensity = Mathf.Max(SurfaceOffset, BloodFXBootstrap.IntensityMultiplier?.Value ?? 1f);
            // A zero heading suppresses the directional spray, and BiasedHemisphere would return
            // plain random rays, but the ring pattern does not use heading for its rays.
            var heading = direction.sqrMagnitude > 0.0001f ? direction.normalized : Vector3.zero;
            PlayBurst(origin, heading, Tier.Heavy, intensity, Color.clear, 1f);
            int decals = SprayGibRing(deathId, origin, heading, intensity);
            float emission = TierEmission(Tier.Heavy) * intensity;
            // Extra bursts scatter within a 0.6 m sphere around the origin, each at Heavy emission
            // scaled by intensity and at a random plan-chosen scale.
            for (int i = 0; i < cloud.ExtraBursts; i++)
            {
                BloodFXAssets.TakeBurst()?.Play(origin + Random.insideUnitSphere * 0.6f, Quaternion.identity, emission,
                    Color.clear, BloodFXGibCloudPlan.ScaleFor(Random.value));
            }
            if (cloud.Mist)
                BloodFXAssets.TakeMist()?.Play(origin, Quaternion.identity, intensity, Color.clear, 1f);
            LastGibRingTicks = System.Diagnostics.Stopwatch.GetTimestamp() - ringStart;

            BloodFXBootstrap.Log?.LogInfo(GibLogPrefix +
                $"Gib death #{deathId} burst played {DescribeViewer(distance)} decals={decals} " +
                $"origin={Format(origin)} cloudBursts={cloud.ExtraBursts} mist={(cloud.Mist ? "y" : "n")}.");
            // The ring tally was filled by SprayGibRing just above and has no lead text.
            LogSurfaceTally(deathId, "ring", RingTally, null);
        }

        /// <summary>
        /// Opens the decal share for one gib death, sized to the world decal cap (48 when unset,
        /// negative clamped to 0). The ring, wall pass, floor spots and smears all take from this
        /// share.
        /// </summary>
        internal static void OpenGibDecalShare(uint deathId)
        {
            GibShares.Open(deathId, Mathf.Max(0, BloodFXBootstrap.WorldDecalCap?.Value ?? 48));
        }

        /// <summary>
        /// Limb spurts play particles one tier above their decal spray: heavy gives a Heavy burst
        /// with a Medium spray, otherwise a Medium burst with a Small spray.
        /// </summary>
        internal static void PlayLimbSpurt(Transform sourceRoot, Vector3 origin, Vector3 direction, bool heavy)
        {
            if (!(BloodFXBootstrap.Enabled?.Value ?? false) || !BloodFXAssets.IsAvailable) return;

            if (!IsWithinViewerRange(origin, out var distance))
            {
                BloodFXBootstrap.Trace("limb spurt SKIPPED (far " + FormatDistance(distance) + ") origin=" + Format(origin) + ".");
                return;
            }

            float intensity = Mathf.Max(SurfaceOffset, BloodFXBootstrap.IntensityMultiplier?.Value ?? 1f);
            var velocity = direction.sqrMagnitude > 0.0001f ? direction.normalized : Vector3.zero;
            PlayBurst(origin, velocity, heavy ? Tier.Heavy : Tier.Medium, intensity, Color.clear, 1f);
            SprayEnvironment(sourceRoot, origin, velocity, heavy ? Tier.Medium : Tier.Small, intensity, Color.clear);
        }

        /// <summary>
        /// Sprays the gib ring with maxDecals set to what remains of the death's Burst share, then
        /// takes one share unit per placed decal, so the ring can never overdraw the share.
        /// </summary>
        private static int SprayGibRing(uint deathId, Vector3 origin, Vector3 heading, float intensity)
        {
            RingTally.Reset();
            int placed = SprayEnvironment(null, origin, heading, Tier.Heavy, intensity, Color.clear,
                SprayPattern.GibRing, GibShares.Available(deathId, BloodFXGibDecalKind.Burst), RingTally);
            for (int i = 0; i < placed; i++)
                GibShares.TryTake(deathId, BloodFXGibDecalKind.Burst);
            return placed;
        }

        /// <summary>
        /// Wall pass for a gib death. BloodFXGibWallPass.Plan fills WallRays from the seed, feet,
        /// blast origin and heading, and rays are cast from two clamped starts. Only wall hits
        /// place decals, and at most 8 of them or the remaining Burst share, whichever is lower.
        /// </summary>
        internal static void PlayGibWallPass(uint deathId, uint seed, Vector3 burstOrigin, Vector3 feet,
            Vector3 blastOrigin, Vector3 heading)
        {
            if (!(BloodFXBootstrap.Enabled?.Value ?? false) || !BloodFXAssets.IsAvailable) return;
            // Distance is measured from the burst origin, not from the feet.
            if (!IsWithinViewerRange(burstOrigin, out _)) return;

            var gibFeet = ToGib(feet);
            var gibBlast = ToGib(blastOrigin);
            var gibHeading = ToGib(heading);
            // Plan reports whether outward weighting was chosen; that choice, with the clamp
            // count, picks the log lead.
            bool outward = BloodFXGibWallPass.Plan(seed, in gibFeet, in gibBlast, in gibHeading, WallRays);
            var round = StartOfRound.Instance;
            // -1 enables every layer when no round exists.
            int mask = round != null ? round.collidersAndRoomMaskAndDefault : -1;
            int clamped = 0;
            // Two start heights, 0.6 m and 1.4 m above the feet; each call adds 1 to clamped when
            // its planned start is blocked, so clamped ends at 0, 1 or 2.
            var lowStart = WallPassStart(feet, 0.6f, mask, ref clamped);
            var highStart = WallPassStart(feet, 1.4f, mask, ref clamped);

            // The tally is shared, so it must be reset before this pass's counts.
            WallTally.Reset();
            WallTally.Budget = Mathf.Min(8, GibShares.Available(deathId, BloodFXGibDecalKind.Burst));
            int placed = 0;
            for (int i = 0; i < WallRays.Length && placed < WallTally.Budget; i++)
            {
                // Exact float comparison works because Plan and this method use the same 0.6f
                // literal; every other height is sent to the high start.
                var start = WallRays[i].Height == 0.6f ? lowStart : highStart;
                var ray = ToVector(in WallRays[i].Direction);
                WallTally.Rays++;
                // Wall rays reach 4 m.
                if (!Physics.Raycast(start, ray, out _hit, 4f, mask, QueryTriggerInteraction.Ignore))
                {
                    CountMiss(WallTally, start, ray, 4f);
                    continue;
                }

                // Floor hits are counted but skipped, because floors are left to the ring and the
                // impact spots.
                bool floor = !BloodFXGibWallPass.IsWallNormal(_hit.normal.y);
                WallTally.CountHit(floor);
                if (floor) continue;

                var collider = _hit.collider;
                if (IsRejectedSurface(collider, null, out var reject))
                {
                    WallTally.CountRejected(false, collider, reject);
                    continue;
                }

                // A failed spawn means no prefab is loaded, and it neither counts toward the
                // budget nor uses the share.
                if (!SpawnSurfaceDecal(_hit.point, _hit.normal, Tier.Heavy, Color.clear)) continue;
                placed++;
                GibShares.TryTake(deathId, BloodFXGibDecalKind.Burst);
                var repair = BloodFXDecalSurfaces.EnsureSurfaceReceivesDecals(collider, _hit.point, _hit.triangleIndex, null);
                WallTally.CountPlaced(false, collider, in repair);
            }

            // Index = 3 for outward weighting plus the clamp count, for example outward with one
            // clamp gives WallPassLeads[4].
            LogSurfaceTally(deathId, "walls", WallTally, WallPassLeads[(outward ? 3 : 0) + clamped]);
        }

        // Pulls a planned ray start back in front of any geometry between the feet column and the start.
        private static Vector3 WallPassStart(Vector3 feet, float height, int mask, ref int clamped)
        {
            // The planned start for this height is the first WallRays entry with the same height;
            // if none matches, the linecast has zero length and the feet column point is used.
            var from = new Vector3(feet.x, feet.y + height, feet.z);
            var to = from;
            for (int i = 0; i < WallRays.Length; i++)
            {
                if (WallRays[i].Height == height)
                {
                    to = ToVector(in WallRays[i].Origin);
                    break;
                }
            }

            // The linecast runs from the feet column out to the planned start, so a start planned
            // behind a wall is detected.
            if (!Physics.Linecast(from, to, out var blocked, mask, QueryTriggerInteraction.Ignore)) return to;

            clamped++;
            var back = from - blocked.point;
            float length = back.magnitude;
            // If the blocker is within 5 cm of the column point, the column point itself is used.
            if (length <= WallStartPullback) return from;
            // Otherwise the start moves 5 cm from the hit toward the feet. Example: a blocker 1 m
            // out along x gives a start at 0.95 m.
            return blocked.point + back * (WallStartPullback / length);
        }

        /// <summary>
        /// Places one small decal where a gib touched something: wall contacts go to
        /// PlaceGibWallSmear, and anything else is confirmed as a floor by a short downward probe.
        /// Returns true only when a decal was placed.
        /// </summary>
        internal static bool PlaceGibImpactSpot(uint deathId, Vector3 contactPoint, Vector3 contactNormal)
        {
            if (!(BloodFXBootstrap.Enabled?.Value ?? false) || !BloodFXAssets.IsAvailable) return false;

            var round = StartOfRound.Instance;
            int mask = round != null ? round.collidersAndRoomMaskAndDefault : -1;
            // The contact normal's y component alone decides whether this is a wall contact.
            if (BloodFXGibWallPass.ClassifyContact(contactNormal.y) == BloodFXGibContactSurface.Wall)
                return PlaceGibWallSmear(deathId, contactPoint, contactNormal, mask);

            if (!Physics.Raycast(contactPoint + Vector3.up * GibSpotProbeLift, Vector3.down, out _hit,
                GibSpotProbeDistance, mask, QueryTriggerInteraction.Ignore)) return false;
            // The probe's own hit normal must also classify as Floor, so a ledge edge or slope
            // found below is refused.
            if (BloodFXGibWallPass.ClassifyContact(_hit.normal.y) != BloodFXGibContactSurface.Floor ||
                IsRejectedSurface(_hit.collider, null, out _)) return false;

            var prefab = BloodFXAssets.SpotsPrefab;
            // The share is taken only after every surface check passes, so refused contacts do not
            // use up the death's FloorSpot allowance.
            if (prefab == null || !GibShares.TryTake(deathId, BloodFXGibDecalKind.FloorSpot)) return false;

            // The projector faces into the surface, with a random roll around its axis.
            var rotation = ProjectAlong(-_hit.normal) * Quaternion.AngleAxis(Random.Range(0f, 360f), Vector3.forward);
            var position = _hit.point + _hit.normal * SurfaceOffset;
            var instance = BloodFXDecalBank.Rent(prefab, position, rotation, WorldDecalParent(_hit.point));
            float width = Random.Range(GibSpotMinSize, GibSpotMaxSize);
            // Spots are 0.35 to 0.7 m wide and half as deep as wide.
            ApplyProjectorScale(instance, width, width * 0.5f, WorldDecalFrontMargin, DecalLayerEnum.Everything);
            BloodFXDecalRegistry.RegisterWorldDecal(instance);
            BloodFXDecalSurfaces.EnsureSurfaceReceivesDecals(_hit.collider, _hit.point, _hit.triangleIndex, null);
            return true;
        }

        /// <summary>
        /// Re-probes from 0.25 m in front of the contact back along the normal over 0.6 m, so the
        /// smear lands on the real surface near the contact.
        /// </summary>
        private static bool PlaceGibWallSmear(uint deathId, Vector3 contactPoint, Vector3 contactNormal, int mask)
        {
            var normal = contactNormal.normalized;
            if (!Physics.Raycast(contactPoint + normal * GibSpotProbeLift, -normal, out _hit, GibSpotProbeDistance,
                mask, QueryTriggerInteraction.Ignore)) return false;

            var collider = _hit.collider;
            // The probe's normal must also be a wall, so a contact that is really on a floor edge
            // is refused.
            if (BloodFXGibWallPass.ClassifyContact(_hit.normal.y) != BloodFXGibContactSurface.Wall ||
                IsRejectedSurface(collider, null, out _)) return false;

            var prefab = BloodFXAssets.SpotsPrefab;
            if (prefab == null || !GibShares.TryTake(deathId, BloodFXGibDecalKind.WallSmear)) return false;

            var point = _hit.point;
            var rotation = ProjectAlong(-_hit.normal) * Quaternion.AngleAxis(Random.Range(0f, 360f), Vector3.forward);
            var instance = BloodFXDecalBank.Rent(prefab, point + _hit.normal * SurfaceOffset, rotation, WorldDecalParent(point));
            float width = Random.Range(GibSpotMinSize, GibSpotMaxSize) * GibSmearScale;
            ApplyProjectorScale(instance, width, width * 0.5f, WorldDecalFrontMargin, DecalLayerEnum.Everything);
            BloodFXDecalRegistry.RegisterWorldDecal(instance);
            var repair = BloodFXDecalSurfaces.EnsureSurfaceReceivesDecals(collider, point, _hit.triangleIndex, null);

            // Only the death's first wall smear is logged, with its surface state and the share
            // used so far.
            if (GibShares.Count(deathId, BloodFXGibDecalKind.WallSmear) == 1)
            {
                var s = TallyLine;
                s.Length = 0;
                s.Append(GibLogPrefix).Append("Gib death #").Append(deathId).Append(" first wall smear: ");
                AppendWallHit(s, new WallHit(collider, null, in repair));
                s.Append(" at ").Append(Format(point)).Append(" size=").Append(width.ToString("0.##"))
                    .Append("m share=").Append(GibShares.Used(deathId)).Append('/').Append(GibShares.Share(deathId)).Append('.');
                BloodFXBootstrap.Log?.LogInfo(s.ToString());
            }
            return true;
        }

        /// <summary>
        /// Creature bleeding with two independent gates: the burst uses the 0.12 s duplicate window
        /// and the decal spray uses the cosmetic interval. Either half plays on its own; the call
        /// fails only when both gates are closed.
        /// </summary>
        internal static bool OnCreatureBled(int creatureKey, Vector3 origin, Vector3 direction, Color tint,
            int contacts, float scale)
        {
            if (!(BloodFXBootstrap.Enabled?.Value ?? false) || !BloodFXAssets.IsAvailable) return false;

            if (!IsWithinViewerRange(origin, out var distance))
            {
                BloodFXBootstrap.Trace($"creature bleed SKIPPED (far {FormatDistance(distance)}) key={creatureKey}.");
                return false;
            }

            float now = Time.realtimeSinceStartup;
            bool burstAdmit = !LastCreatureBurst.TryGetValue(creatureKey, out var lastBurst) ||
                now - lastBurst >= DuplicateSuppressionSeconds;
            float interval = ResolveMinimumHitInterval();
            bool sprayAdmit = !LastCreatureSpray.TryGetValue(creatureKey, out var lastSpray) ||
                now - lastSpray >= interval;
            if (!burstAdmit && !sprayAdmit)
            {
                BloodFXBootstrap.Trace($"creature bleed SUPPRESSED (both gates) key={creatureKey}.");
                return false;
            }

            float intensity = Mathf.Max(SurfaceOffset, BloodFXBootstrap.IntensityMultiplier?.Value ?? 1f);
            // Three or more contacts give Heavy, fewer give Medium; Small is never used for
            // creatures.
            var tier = contacts >= HeavyContactCount ? Tier.Heavy : Tier.Medium;
            var velocity = direction.sqrMagnitude > 0.0001f ? direction.normalized : Vector3.zero;
            // Each gate stamps its own dictionary only when it plays, so a gated half does not
            // push back its next chance.
            if (burstAdmit)
            {
                LastCreatureBurst[creatureKey] = now;
                PlayBurst(origin, velocity, tier, intensity, tint, scale);
            }
            int spray = 0;
            if (sprayAdmit)
            {
                LastCreatureSpray[creatureKey] = now;
                // No source root is passed, so the creature's own colliders fall to the enemy
                // check in IsRejectedSurface instead.
                spray = SprayEnvironment(null, origin, velocity, tier, intensity, tint);
            }

            BloodFXBootstrap.Trace($"creature bleed key={creatureKey} tier={tier} contacts={contacts} scale={scale:0.##} " +
                                   $"tint=({tint.r:0.##},{tint.g:0.##},{tint.b:0.##},{tint.a:0.##}) " +
                                   $"burst={(burstAdmit ? "y" : "gated")} spray={(sprayAdmit ? "y" : "gated")} decals={spray} " +
                                   $"origin={Format(origin)} viewerDist={FormatDistance(distance)}.");
            // True when particles played or at least one decal was placed; an admitted spray that
            // found no surface and no burst gives false.
            return burstAdmit || spray > 0;
        }

        /// <summary>
        /// Gore needs both the enable setting and loaded assets.
        /// </summary>
        public static bool FinisherGoreReady =>
            (BloodFXBootstrap.Enabled?.Value ?? false) && BloodFXAssets.IsAvailable;

        /// <summary>
        /// Checks readiness, then hands the finisher to BloodFXFinisherGore under the given key.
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

        /// <summary>
        /// Ends a finisher by key; there is no readiness check, so finishers already running can
        /// always be ended.
        /// </summary>
        public static void EndFinisherGore(int key, string reason)
        {
            BloodFXFinisherGore.End(key, reason);
        }

        /// <summary>
        /// One finisher pulse. Particles and environment decals need the viewer to be in range; the
        /// body decal needs only placeDecals and is placed even for far viewers.
        /// </summary>
        internal static void EmitFinisherPulse(Transform sourceRoot, Vector3 origin, Vector3 direction,
            float scale, bool placeDecals, bool emitFallbackParticles, in BloodFXFinisherTargets targets)
        {
            if (!FinisherGoreReady) return;

            bool nearby = IsWithinViewerRange(origin, out var distance);
            float intensity = Mathf.Max(SurfaceOffset, BloodFXBootstrap.IntensityMultiplier?.Value ?? 1f);
            int environmentDecals = 0;
            if (nearby)
            {
                // When a dedicated particle chute handles the visuals, emitFallbackParticles is
                // false and only decals come from here.
                if (emitFallbackParticles)
                    PlayBurst(origin, direction, Tier.Heavy, intensity, Color.clear, scale);
                if (placeDecals)
                    environmentDecals = SprayEnvironment(sourceRoot, origin, direction, Tier.Medium, intensity, Color.clear);
            }

            int bodyDecals = placeDecals ? PlaceFinisherBodyDecal(in targets, origin, direction) : 0;
            BloodFXBootstrap.Trace($"finisher gore pulse origin={Format(origin)} dir={Format(direction)} " +
                                   $"scale={scale:0.##} particles=" +
                                   (nearby ? (emitFallbackParticles ? "burst-spray-fallback" : "dedicated-chute") : "far") +
                                   $" environmentDecals=" +
                                   (placeDecals ? environmentDecals.ToString() : "budgeted-out") +
                                   $" bodyDecals=" + (placeDecals ? bodyDecals.ToString() : "budgeted-out") +
                                   $" viewerDist={FormatDistance(distance)}.");
        }

        /// <summary>
        /// Distance check for creature streams. Unlike IsWithinViewerRange, it returns 0 with
        /// inRange true when there is no viewer, and still measures the distance when the limit is
        /// off.
        /// </summary>
        internal static float CreatureStreamViewerDistance(Vector3 origin, out bool inRange)
        {
            var viewer = ResolveViewer();
            if (viewer == null) { inRange = true; return 0f; }

            float distance = Vector3.Distance(viewer.position, origin);
            float max = BloodFXBootstrap.MaxViewerDistance?.Value ?? 0f;
            inRange = max <= 0f || distance <= max;
            return distance;
        }

        /// <summary>
        /// Places stream decals without an enable or range check. The stream intensity is
        /// multiplied by the configured multiplier and floored at 0.01, and maxDecals caps the tier
        /// budget.
        /// </summary>
        internal static int EmitCreatureStreamDecal(int key, Transform sourceRoot, Vector3 origin, Vector3 direction,
            float intensity, int maxDecals)
        {
            float presented = Mathf.Max(SurfaceOffset, intensity * (BloodFXBootstrap.IntensityMultiplier?.Value ?? 1f));
            int placed = SprayEnvironment(sourceRoot, origin, direction, Tier.Medium, presented, Color.clear,
                SprayPattern.Wound, maxDecals, null);
            BloodFXBootstrap.Trace($"creature stream decal key={key} origin={Format(origin)} dir={Format(direction)} " +
                                   $"intensity={intensity:0.##} placed={placed}.");
            return placed;
        }

        /// <summary>
        /// Puts at most one finisher wound decal on the victim's body anchor, projected against the
        /// outward direction. It returns 1 when PlaceAt gave an instance and 0 otherwise.
        /// </summary>
        private static int PlaceFinisherBodyDecal(in BloodFXFinisherTargets targets, Vector3 origin,
            Vector3 outwardDirection)
        {
            var victim = targets.Victim; var anchor = targets.BodyAnchor;
            if (victim == null || anchor == null || !BloodFXAssets.HasBodyPrefabs) return 0;

            // The cap defaults to 6 when the setting is missing; 0 turns body decals off.
            int cap = Mathf.Max(0, BloodFXBootstrap.FinisherBodyDecalCap?.Value ?? 6);
            if (cap == 0) return 0;

            BloodFXDecalSurfaces.AuditPlayerMaterials(victim);
            BloodFXDecalSurfaces.EnsurePlayerDecalLayer(victim);
            long channel = BloodFXDecalRegistry.ChannelFor(victim.GetInstanceID(), BodyChannel.Finisher);
            // True when the finisher channel already holds at least cap-1 decals, for example 5 or
            // more with a cap of 6.
            bool hadUnprotectedFinisher = BloodFXDecalRegistry.BodyCount(channel) >= cap - 1;
            var profile = new BloodFXBodyDecals.Profile(0.26f, 0.28f, 0.42f, 0.24f,
                BodyDecalFrontMargin, 1.15f);
            var local = BloodFXBodyDecals.PlaceAt(channel, anchor, origin, -outwardDirection, in profile,
                hadUnprotectedFinisher, cap,
                $"player='{BloodFXDecalSurfaces.SafeName(victim)}' source=finisher bodyIndex={targets.BodyIndex}",
                BloodFXAssets.WoundPrefab);
            return local != null ? 1 : 0;
        }

        /// <summary>
        /// The interval comes from the configured events per second (0 when unset) and the
        /// duplicate window, both passed to BloodFXWoundGate.CosmeticInterval.
        /// </summary>
        private static float ResolveMinimumHitInterval()
        {
            return (float)BloodFXWoundGate.CosmeticInterval(BloodFXBootstrap.MaxEventsPerSecond?.Value ?? 0f,
                DuplicateSuppressionSeconds);
        }

        /// <summary>
        /// A limit of zero or less disables distance culling, and a missing viewer also counts as
        /// in range; in both cases distance stays -1.
        /// </summary>
        internal static bool IsWithinViewerRange(Vector3 origin, out float distance)
        {
            distance = -1f;
            float max = BloodFXBootstrap.MaxViewerDistance?.Value ?? 0f;
            if (max <= 0f) return true;
            var viewer = ResolveViewer();
            if (viewer == null) return true;
            distance = Vector3.Distance(viewer.position, origin);
            return distance <= max;
        }

        /// <summary>
        /// Viewer lookup order: the round's active camera, then the local player's gameplay camera
        /// or transform, then Camera.main.
        /// </summary>
        private static Transform ResolveViewer()
        {
            var round = StartOfRound.Instance;
            if (round != null)
            {
                // activeCamera covers spectators, who have no gameplayCamera of their own.
                if (round.activeCamera != null) return round.activeCamera.transform;
                var local = round.localPlayerController;
                if (local != null) return local.gameplayCamera != null ? local.gameplayCamera.transform : local.transform;
            }
            return Camera.main != null ? Camera.main.transform : null;
        }

        /// <summary>
        /// Log fragment naming the viewer and the distance.
        /// </summary>
        private static string DescribeViewer(float distance)
        {
            var viewer = ResolveViewer();
            return "viewer=" + (viewer != null ? viewer.name : "none") +
                   " dist=" + FormatDistance(distance);
        }

        /// <summary>
        /// Log fragment for a skipped far effect, including the configured limit.
        /// </summary>
        private static string DescribeFar(float distance)
        {
            float max = BloodFXBootstrap.MaxViewerDistance?.Value ?? 0f;
            return $"far: {DescribeViewer(distance)} limit={max:0.#}m";
        }

        // Decals inside the ship's bounds ride with the ship.
        private static Transform WorldDecalParent(Vector3 point)
        {
            // Without a round, or outside the ship bounds, decals go under the shared decal root.
            var round = StartOfRound.Instance;
            if (round != null && IsInShip(round.shipBounds, round.elevatorTransform, point))
                return round.elevatorTransform;
            return BloodFXAssets.DecalRoot;
        }

        /// <summary>
        /// Requires the elevator transform too, because decals inside the bounds get parented to
        /// it.
        /// </summary>
        internal static bool IsInShip(Collider shipBounds, Transform elevator, Vector3 point)
        {
            return elevator != null && shipBounds != null && shipBounds.bounds.Contains(point);
        }

        /// <summary>
        /// The burst always plays; the directional spray plays only when the direction is non-zero,
        /// aimed along it with world up. A missing pooled effect skips that part without error.
        /// </summary>
        private static void PlayBurst(Vector3 origin, Vector3 direction, Tier tier, float intensity, Color tint, float scale)
        {
            float emission = TierEmission(tier) * intensity;
            var burst = BloodFXAssets.TakeBurst();
            burst?.Play(origin, Quaternion.identity, emission, tint, scale);

            if (direction.sqrMagnitude <= 0.0001f) return;
            var spray = BloodFXAssets.TakeSpray();
            spray?.Play(origin, Quaternion.LookRotation(direction, Vector3.up), emission, tint, scale);
        }

        /// <summary>
        /// Convenience overload with no decal cap and no tally.
        /// </summary>
        private static int SprayEnvironment(Transform sourceRoot, Vector3 origin, Vector3 direction, Tier tier, float intensity, Color tint,
            SprayPattern pattern = SprayPattern.Wound)
        {
            return SprayEnvironment(sourceRoot, origin, direction, tier, intensity, tint, pattern, int.MaxValue, null);
        }

        /// <summary>
        /// Casts up to TierRayCount rays and stops once the decal budget is met. Budget =
        /// min(maxDecals, max(1, round(TierDecalBudget × intensity))); for example, Heavy at
        /// intensity 1 gives 7, at 0.01 it gives round(0.07) = 0 and so 1, and at 2 it gives 14,
        /// which is still capped by the 10 rays.
        /// </summary>
        private static int SprayEnvironment(Transform sourceRoot, Vector3 origin, Vector3 direction, Tier tier,
            float intensity, Color tint, SprayPattern pattern, int maxDecals, SurfaceTally tally)
        {
            // A world decal cap of 0 turns off all environment decals before any ray is cast.
            if (Mathf.Max(0, BloodFXBootstrap.WorldDecalCap?.Value ?? 48) == 0) return 0;

            var round = StartOfRound.Instance;
            int mask = round != null ? round.collidersAndRoomMaskAndDefault : -1;
            int rayCount = TierRayCount(tier);
            int budget = Mathf.Min(maxDecals, Mathf.Max(1,
                Mathf.RoundToInt(TierDecalBudget(tier) * intensity)));
            int decals = 0, rayHits = 0, rejected = 0;
            if (tally != null) tally.Budget = budget;
            bool ring = pattern == SprayPattern.GibRing;
            float maxDistance = ring ? GibSplatterMaxDistance : SplatterMaxDistance;
            // The ring gets a random phase per burst, so consecutive gibs do not line up.
            float ringPhase = ring ? Random.Range(0f, 360f) : 0f;
            bool verbose = BloodFXBootstrap.Verbose;
            // The shared Diagnostics buffer is cleared only in verbose mode, which is also the
            // only time it is appended to.
            if (verbose) Diagnostics.Length = 0;

            for (int i = 0; i < rayCount && decals < budget; i++)
            {
                // Ring rays fan evenly; otherwise the first 2 or 3 rays aim mostly down (75% down,
                // 25% random) and the rest lean toward the push direction.
                var ray = ring
                    ? GibRingRay(i, rayCount, ringPhase)
                    : i < TierFloorRays(tier)
                        ? Vector3.Slerp(Vector3.down, Random.onUnitSphere, GibSpotProbeLift)
                        : BiasedHemisphere(direction);
                if (tally != null) tally.Rays++;
                if (!Physics.Raycast(origin, ray, out _hit, maxDistance, mask, QueryTriggerInteraction.Ignore))
                {
                    if (tally != null) CountMiss(tally, origin, ray, maxDistance);
                    continue;
                }
                rayHits++;

                // The floor or wall class is taken before the rejection check, so rejected hits
                // are still counted under the right surface.
                bool floor = !BloodFXGibWallPass.IsWallNormal(_hit.normal.y);
                tally?.CountHit(floor);
                if (IsRejectedSurface(_hit.collider, sourceRoot, out var reject))
                {
                    rejected++;
                    tally?.CountRejected(floor, _hit.collider, reject);
                    if (verbose) Diagnostics.Append(" {rejected '").Append(_hit.collider != null ? _hit.collider.name : "<null>")
                        .Append("' reason=").Append(reject).Append('}');
                    continue;
                }

                // A failed spawn does not count against the budget, so the loop keeps casting.
                if (!SpawnSurfaceDecal(_hit.point, _hit.normal, tier, tint)) continue;
                decals++;
                var collider = _hit.collider;
                var layer = collider != null ? collider.gameObject.layer : -1;
                BloodFXDecalSurfaces.SurfaceRepair repair;
                if (verbose)
                {
                    Diagnostics.Append(" {'").Append(collider != null ? collider.name : "<null>")
                        .Append("' layer=").Append(layer).Append('(').Append(layer >= 0 ? LayerMask.LayerToName(layer) : "n/a").Append(')')
                        .Append(" surface=").Append(floor ? "floor" : "wall")
                        .Append(" n=").Append(Format(_hit.normal));
                }
                // EnsureSurfaceReceivesDecals runs for every placed decal; verbose mode only adds
                // its diagnostics to the buffer.
                repair = BloodFXDecalSurfaces.EnsureSurfaceReceivesDecals(collider, _hit.point, _hit.triangleIndex,
                    verbose ? Diagnostics : null);
                tally?.CountPlaced(floor, collider, in repair);
                if (verbose) Diagnostics.Append('}');
            }

            if (verbose) BloodFXBootstrap.Trace($"splatter tier={tier} pattern={pattern} rays={rayCount} rayHits={rayHits} rejected={rejected} decals={decals}" +
                (Diagnostics.Length > 0 ? " ->" + Diagnostics : " -> none"));
            return decals;
        }

        /// <summary>
        /// Checks run in order: null collider, the bleeding source's own hierarchy, carried items,
        /// any player, any enemy. The first match names the reason.
        /// </summary>
        private static bool IsRejectedSurface(Collider collider, Transform sourceRoot, out string reason)
        {
            if (collider == null) { reason = "null_collider"; return true; }
            var hit = collider.transform;
            if (sourceRoot != null && hit.IsChildOf(sourceRoot)) { reason = "hit_source"; return true; }
            if (collider.GetComponentInParent<GrabbableObject>() != null) { reason = "grabbable_item"; return true; }
            if (collider.GetComponentInParent<PlayerControllerB>() != null) { reason = "other_player"; return true; }
            if (collider.GetComponentInParent<EnemyAI>() != null) { reason = "enemy"; return true; }
            reason = null;
            return false;
        }

        /// <summary>
        /// Picks a random unit vector and mirrors it into the hemisphere around direction when it
        /// points away. It then blends it 35% toward direction and normalises it, so the spray
        /// leans forward while still spreading.
        /// </summary>
        private static Vector3 BiasedHemisphere(Vector3 direction)
        {
            var random = Random.onUnitSphere;
            if (direction.sqrMagnitude <= 0.0001f) return random;
            // Reflect mirrors the vector across the plane whose normal is direction, which flips
            // the part of it that points backward.
            if (Vector3.Dot(random, direction) < 0f) random = Vector3.Reflect(random, direction);
            return Vector3.Slerp(random, direction, GibSpotMinSize).normalized;
        }

        // Ring ray i at i*360/N +/-30% plus a per-burst phase, floor pitch 35-65, wall -8..12.
        private static Vector3 GibRingRay(int index, int count, float phase)
        {
            // Example: 10 rays give 36° spacing, so ray 3 sits at phase + 108° ± 10.8°.
            float spacing = 360f / count;
            float angle = phase + index * spacing + Random.Range(-GibRingAzimuthJitter, GibRingAzimuthJitter) * spacing;
            // Pitches alternate, with even rays toward the floor and odd rays toward walls.
            float pitch = index % 2 == 0 ? Random.Range(GibRingFloorPitchMin, GibRingFloorPitchMax)
                : Random.Range(GibRingWallPitchMin, GibRingWallPitchMax);
            return Quaternion.Euler(pitch, angle, 0f) * Vector3.forward;
        }

        /// <summary>
        /// Reports the gib splatter mix: the Heavy budget scaled by intensity plus 8, for example 7
        /// + 8 = 15 at intensity 1, and a wall weight of 1 − 0.20 = 0.8.
        /// </summary>
        internal static void GibSplatterMix(out int sprayDecals, out float wallWeight)
        {
            float intensity = Mathf.Max(SurfaceOffset, BloodFXBootstrap.IntensityMultiplier?.Value ?? 1f);
            sprayDecals = Mathf.Max(1,
                Mathf.RoundToInt(TierDecalBudget(Tier.Heavy) * intensity)) + 8;
            wallWeight = 1f - TierSpotsWeight(Tier.Heavy);
        }

        /// <summary>
        /// Chooses spots or wall splatter by tier weight and falls back to the other prefab if the
        /// chosen one is missing. It returns false only when neither is loaded.
        /// </summary>
        private static bool SpawnSurfaceDecal(Vector3 point, Vector3 normal, Tier tier, Color tint)
        {
            bool spot = Random.value < TierSpotsWeight(tier);
            var prefab = spot ? BloodFXAssets.SpotsPrefab : BloodFXAssets.WallPrefab;
            prefab = prefab != null ? prefab : (spot ? BloodFXAssets.WallPrefab : BloodFXAssets.SpotsPrefab);
            if (prefab == null) return false;

            // The projector points into the surface, with a random roll so repeated decals do not
            // match.
            var rotation = ProjectAlong(-normal);
            rotation *= Quaternion.AngleAxis(Random.Range(0f, 360f), Vector3.forward);
            var parent = WorldDecalParent(point);
            var instance = BloodFXDecalBank.Rent(prefab, point + normal * SurfaceOffset, rotation, parent);
            // Spots are 0.4 to 1.4 m wide and wall splatters 0.7 to 1.8 m; depth is half the width
            // either way.
            float width = spot ? Random.Range(0.4f, 1.4f) : Random.Range(GibSpotMaxSize, 1.8f);
            ApplyProjectorScale(instance, width, width * 0.5f, WorldDecalFrontMargin,
                DecalLayerEnum.Everything);
            BloodFXTint.ApplyDecalTint(instance, tint);
            // The projector is described only on the first verbose world decal after each reset.
            if (!_loggedWorldProjector && BloodFXBootstrap.Verbose)
            {
                _loggedWorldProjector = true;
                BloodFXBootstrap.Trace("first world decal " + DescribeProjector(instance) + ".");
            }
            BloodFXDecalRegistry.RegisterWorldDecal(instance);
            return true;
        }

        /// <summary>
        /// Lays a death puddle and reports whether the downward probe hit a floor. spawned and
        /// skipped report the placement separately, and point falls back to the feet when no floor
        /// is found within 4 m below a start 0.6 m up.
        /// </summary>
        private static bool SpawnDeathPuddle(PlayerControllerB player, out Vector3 point, out bool spawned, out string skipped)
        {
            spawned = false;
            skipped = null;
            point = player != null ? player.transform.position : Vector3.zero;
            var prefab = BloodFXAssets.PuddlePrefab;
            if (prefab == null || player == null) { skipped = "no puddle prefab"; return false; }

            if (Mathf.Max(0, BloodFXBootstrap.WorldDecalCap?.Value ?? 48) == 0) { skipped = "World Decal Cap is 0"; return false; }

            var round = StartOfRound.Instance;
            int mask = round != null ? round.collidersAndRoomMaskAndDefault : -1;
            var from = player.transform.position + Vector3.up * 0.6f;
            var normal = Vector3.up;
            bool floorHit = false;
            if (Physics.Raycast(from, Vector3.down, out _hit, 4f, mask, QueryTriggerInteraction.Ignore))
            {
                point = _hit.point;
                normal = _hit.normal;
                floorHit = true;
            }
            // Ship parenting follows the player's isInElevator flag here, whereas other world
            // decals test the ship bounds.
            var shipPuddleParent = player.isInElevator && round != null ? round.elevatorTransform : null;
            // Puddles are 1.4 to 2.2 m wide, and the registry derives the pool radius from this
            // same width.
            float puddlePrefabWidth = Random.Range(1.4f, 2.2f);
            var instance = PlacePoolDecal(prefab, shipPuddleParent, point, normal, puddlePrefabWidth);
            BloodFXDecalRegistry.RegisterPool(instance,
                shipPuddleParent != null ? BloodFXPoolParent.Ship : BloodFXPoolParent.World,
                BloodFXRigidFrame.ToLocal(shipPuddleParent, point), // frame = the parent we actually picked
                BloodFXPoolRegistry.RadiusFromWidth(puddlePrefabWidth), BloodFXFootprints.Now);
            spawned = true;
            return floorHit;
        }

        /// <summary>
        /// Rents a pool decal facing into the surface with a random roll and a fixed 0.6 m depth.
        /// It goes under the given parent or, when that is null, the shared decal root.
        /// </summary>
        internal static GameObject PlacePoolDecal(GameObject prefab, Transform parent, Vector3 point,
            Vector3 normal, float width)
        {
            var rotation = ProjectAlong(-normal);
            rotation *= Quaternion.AngleAxis(Random.Range(0f, 360f), Vector3.forward);
            var instance = BloodFXDecalBank.Rent(prefab, point + normal * SurfaceOffset, rotation,
                parent != null ? parent : BloodFXAssets.DecalRoot);
            ApplyProjectorScale(instance, width, 0.6f, WorldDecalFrontMargin,
                DecalLayerEnum.Everything);
            return instance;
        }

        /// <summary>
        /// Places one body decal on a bone, facing horizontally outward at a standoff, registers it
        /// in the owner's creature channel and logs it. It returns null when there is no anchor, no
        /// body prefab, or the cap is 0.
        /// </summary>
        public static GameObject PlaceGateProbeDecal(int ownerKey, Transform anchor, Vector3 outward,
            float size, float standoff, float depth, string label)
        {
            if (anchor == null || !BloodFXAssets.HasBodyPrefabs) return null;
            var prefab = BloodFXAssets.BodyPrefab;
            if (prefab == null) return null;

            int cap = Mathf.Max(0, BloodFXBootstrap.CreatureBodyDecalCap?.Value ?? 10);
            if (cap == 0)
            {
                // The registry would destroy what we are about to place; saying so is cheaper than a silent miss.
                BloodFXBootstrap.Log?.LogWarning("[TelviVia.BloodFX] gate probe decal '" + label +
                    "' refused: 'Creature Body Decal Cap' is 0, so any decal placed would be destroyed on registration.");
                return null;
            }
            long channel = BloodFXDecalRegistry.ChannelFor(ownerKey, BodyChannel.Creature);

            // The facing is flattened to the horizontal plane; an outward vector pointing straight
            // up or down falls back to world forward.
            var facing = outward;
            facing.y = 0f;
            if (facing.sqrMagnitude <= 0.0001f) facing = Vector3.forward;
            facing.Normalize();

            var position = anchor.position + facing * standoff;
            var instance = BloodFXDecalBank.Rent(prefab, position, ProjectAlong(-facing), anchor);
            ApplyProjectorScale(instance, size, depth, BodyDecalFrontMargin, DecalLayerEnum.Everything);
            BloodFXDecalRegistry.RegisterBodyDecal(channel, instance, cap);
            BloodFXBootstrap.Log?.LogInfo("[TelviVia.BloodFX] gate probe decal '" + label + "' bone='" + anchor.name +
                "' pos=" + Format(position) + " facing=" + Format(facing) + " prefab='" + prefab.name + "' " +
                $"size={size:0.###} standoff={standoff:0.###} depth={depth:0.###} " +
                $"count={BloodFXDecalRegistry.BodyCount(channel)} " + DescribeProjector(instance) + ".");
            return instance;
        }

        /// <summary>
        /// Builds a rotation whose forward is the projection axis. The up hint switches to world
        /// forward when the axis is within about 18° of vertical (|dot| &gt; 0.95), because
        /// LookRotation with parallel forward and up is degenerate. A zero axis projects straight
        /// down.
        /// </summary>
        internal static Quaternion ProjectAlong(Vector3 projectionAxis)
        {
            var axis = projectionAxis.sqrMagnitude > 0.0001f ? projectionAxis.normalized : Vector3.down;
            var horizontal = Mathf.Abs(Vector3.Dot(axis, Vector3.up)) > 0.95f ? Vector3.forward : Vector3.up;
            return Quaternion.LookRotation(axis, horizontal);
        }

        /// <summary>
        /// Sizes the projector box and pushes its centre forward so the box starts frontMargin in
        /// front of the instance. Example: depth 0.5 with a 0.03 margin gives pivot z 0.22, so the
        /// box spans −0.03 to 0.47 along its forward axis.
        /// </summary>
        internal static void ApplyProjectorScale(GameObject instance, float width, float depth, float frontMargin,
            DecalLayerEnum decalLayerMask)
        {
            if (instance == null) return;
            var projector = instance.GetComponent<DecalProjector>();
            // Falls back to an inactive child projector, for prefabs that nest it.
            if (projector == null) projector = instance.GetComponentInChildren<DecalProjector>(true);
            if (projector == null) return;

            // Depth never drops below 0.05 m.
            float floorDepth = Mathf.Max(WallStartPullback, depth);
            projector.size = new Vector3(width, width, floorDepth);
            projector.pivot = new Vector3(0f, 0f, floorDepth * 0.5f - Mathf.Min(frontMargin, floorDepth * 0.5f));
            projector.scaleMode = DecalScaleMode.ScaleInvariant;
            projector.decalLayerMask = decalLayerMask;
            projector.startAngleFade = 180f;
            projector.endAngleFade = 180f;
            projector.fadeFactor = 1f;
        }

        /// <summary>
        /// Torso lookup order: upper spine, lower spine, body animator, then the player root; it
        /// returns null only for a null player.
        /// </summary>
        private static Transform ResolveTorsoAnchor(PlayerControllerB player)
        {
            if (player == null) return null;
            if (player.upperSpine != null) return player.upperSpine;
            if (player.lowerSpine != null) return player.lowerSpine;
            if (player.playerBodyAnimator != null) return player.playerBodyAnimator.transform;
            return player.transform;
        }

        // ----- Diagnostics -----

        public static string Format(Vector3 value)
        {
            // Two-decimal vector text used in every log line.
            return $"({value.x:0.##},{value.y:0.##},{value.z:0.##})";
        }

        /// <summary>
        /// Negative distances are the "not measured" value from IsWithinViewerRange.
        /// </summary>
        private static string FormatDistance(float distance)
        {
            return distance < 0f ? "n/a" : distance.ToString("0.#") + "m";
        }

        /// <summary>
        /// One-line projector summary for diagnostics, covering material, shader, size, pivot, fade
        /// and layers.
        /// </summary>
        internal static string DescribeProjector(GameObject instance)
        {
            if (instance == null) return "projector=<no instance>";
            var projector = instance.GetComponent<DecalProjector>();
            if (projector == null) projector = instance.GetComponentInChildren<DecalProjector>(true);
            if (projector == null) return "projector=<none on prefab>";
            var mat = projector.material;
            return $"projector[valid={projector.IsValid()} " +
                   $"mat='{(mat != null ? mat.name : "<null>")}' " +
                   $"shader='{(mat != null && mat.shader != null ? mat.shader.name : "<null>")}' " +
                   $"size={Format(projector.size)} pivot={Format(projector.pivot)} " +
                   $"drawDist={projector.drawDistance:0.#} fade={projector.fadeFactor:0.##} " +
                   $"scaleMode={projector.scaleMode} decalLayers={projector.decalLayerMask} " +
                   $"enabled={projector.enabled && projector.gameObject.activeInHierarchy}]";
        }

        /// <summary>
        /// Contact count at which a creature bleed counts as Heavy.
        /// </summary>
        private const int HeavyContactCount = 3;

        /// <summary>
        /// Below 15 gives Small, above 40 gives Heavy, and 15 through 40 inclusive gives Medium;
        /// for example, 40 is Medium and 41 is Heavy.
        /// </summary>
        private static Tier GetTier(int damage)
        {
            if (damage < 15) return Tier.Small;
            if (damage > 40) return Tier.Heavy;
            return Tier.Medium;
        }

        /// <summary>
        /// Particle emission multiplier before intensity scaling.
        /// </summary>
        private static float TierEmission(Tier tier)
        {
            switch (tier)
            {
                case Tier.Small: return 0.6f;
                case Tier.Medium: return 1.0f;
                default: return 1.8f;
            }
        }

        /// <summary>
        /// Rays cast per spray; with the tier budget it also caps how many decals one spray can
        /// place.
        /// </summary>
        private static int TierRayCount(Tier tier)
        {
            switch (tier)
            {
                case Tier.Small: return 6;
                case Tier.Medium: return 8;
                default: return 10;
            }
        }

        /// <summary>
        /// Number of leading rays aimed mostly down in wound sprays.
        /// </summary>
        private static int TierFloorRays(Tier tier)
        {
            return tier == Tier.Heavy ? 3 : 2;
        }

        /// <summary>
        /// Base decal count per spray before intensity scaling.
        /// </summary>
        private static int TierDecalBudget(Tier tier)
        {
            switch (tier)
            {
                case Tier.Small: return 2;
                case Tier.Medium: return 4;
                default: return 7;
            }
        }

        /// <summary>
        /// Chance that a surface decal uses the spots prefab rather than the wall splatter.
        /// </summary>
        private static float TierSpotsWeight(Tier tier)
        {
            switch (tier)
            {
                case Tier.Small: return 0.85f;
                case Tier.Medium: return 0.50f;
                default: return 0.20f;
            }
        }

        private enum SprayPattern { Wound, GibRing }

        private enum Tier { Small, Medium, Heavy }

        /// <summary>
        /// The 0.12 s wound window matches DuplicateSuppressionSeconds; the stash window is
        /// DirectionStashSeconds.
        /// </summary>
        private static readonly BloodFXWoundGate HitGate =
            new BloodFXWoundGate(0.12f, DirectionStashSeconds);
        /// <summary>
        /// Keyed by player instance id; entries are overwritten per death and cleared by
        /// ResetTransientState.
        /// </summary>
        private static readonly Dictionary<int, float> LastDeathTime = new Dictionary<int, float>(8);
        /// <summary>
        /// Per-creature stamps for the burst and spray gates, keyed by the caller's creature key.
        /// </summary>
        private static readonly Dictionary<int, float> LastCreatureBurst = new Dictionary<int, float>(8);
        private static readonly Dictionary<int, float> LastCreatureSpray = new Dictionary<int, float>(8);

        /// <summary>
        /// Shared verbose-mode buffer for SprayEnvironment; EnsureSurfaceReceivesDecals also
        /// appends to it.
        /// </summary>
        private static readonly System.Text.StringBuilder Diagnostics = new System.Text.StringBuilder(512);

        private const string LogPrefix = "[TelviVia.BloodFX] ";
        private const string GibLogPrefix = "[TelviVia.BloodFX.Gib] ";

        /// <summary>
        /// One plan instance across all gib deaths, so its Next calls share state.
        /// </summary>
        private static readonly BloodFXGibCloudPlan GibCloud = new BloodFXGibCloudPlan();
        private static readonly BloodFXGibDecalShare GibShares = new BloodFXGibDecalShare();
        /// <summary>
        /// Sixteen slots that Plan fills and the wall pass reads in order.
        /// </summary>
        private static readonly BloodFXGibWallRay[] WallRays = new BloodFXGibWallRay[16];
        /// <summary>
        /// Each pass has its own tally, reset at the start of that pass and logged at its end.
        /// </summary>
        private static readonly SurfaceTally RingTally = new SurfaceTally();
        private static readonly SurfaceTally WallTally = new SurfaceTally();
        /// <summary>
        /// Indexed by 3 for outward weighting plus the start clamp count from 0 to 2.
        /// </summary>
        private static readonly string[] WallPassLeads =
        {
            "weighting=even startClamped=0", "weighting=even startClamped=1", "weighting=even startClamped=2",
            "weighting=outward startClamped=0", "weighting=outward startClamped=1", "weighting=outward startClamped=2"
        };
        /// <summary>
        /// Shared by LogSurfaceTally and the first-smear log; each clears it before use.
        /// </summary>
        private static readonly System.Text.StringBuilder TallyLine = new System.Text.StringBuilder(512);

        /// <summary>
        /// Per-pass surface counters, plus details of the first three wall surfaces seen, whether
        /// rejected or placed.
        /// </summary>
        private sealed class SurfaceTally
        {
            internal const int MaxDetails = 3;
            internal int Rays, FloorHits, WallHits, Misses, MaskBlocked;
            internal int Rejected, NoReceive, PlacedFloor, PlacedWall;
            internal int Budget, DetailCount;
            internal Collider FirstBlocked;
            internal readonly WallHit[] Details = new WallHit[MaxDetails];

            internal void Reset()
            {
                Rays = FloorHits = WallHits = Misses = MaskBlocked = 0;
                Rejected = NoReceive = PlacedFloor = PlacedWall = 0;
                Budget = DetailCount = 0;
                FirstBlocked = null;
                for (int i = 0; i < MaxDetails; i++) Details[i] = default(WallHit);
            }

            internal void CountHit(bool floor)
            {
                if (floor) FloorHits++;
                else WallHits++;
            }

            internal void CountRejected(bool floor, Collider collider, string reason)
            {
                Rejected++;
                if (!floor) AddWall(new WallHit(collider, reason, default(BloodFXDecalSurfaces.SurfaceRepair)));
            }

            internal void CountPlaced(bool floor, Collider collider, in BloodFXDecalSurfaces.SurfaceRepair repair)
            {
                if (floor) PlacedFloor++;
                else PlacedWall++;
                // Counts placed decals whose surface does not report that it receives decals,
                // excluding terrain.
                if (!repair.Receives && repair.Source != BloodFXDecalSurfaces.SurfaceSource.Terrain) NoReceive++;
                if (!floor) AddWall(new WallHit(collider, null, repair));
            }

            private void AddWall(in WallHit hit)
            {
                if (DetailCount < MaxDetails) Details[DetailCount++] = hit;
            }
        }

        /// <summary>
        /// One wall surface recorded for a tally or log line.
        /// </summary>
        private readonly struct WallHit
        {
            internal readonly Collider Collider;
            // Non-null only for rejected casts; accepted ones carry their repair ledger.
            internal readonly string Rejected;
            internal readonly BloodFXDecalSurfaces.SurfaceRepair Repair;

            internal WallHit(Collider collider, string rejected, in BloodFXDecalSurfaces.SurfaceRepair repair)
            {
                Collider = collider;
                Rejected = rejected;
                Repair = repair;
            }
        }

        /// <summary>
        /// Counts a miss, then recasts the same ray against every layer except 12. A hit there
        /// means something outside the normal mask was in the way, and the first such collider is
        /// remembered.
        /// </summary>
        private static void CountMiss(SurfaceTally tally, Vector3 origin, Vector3 direction, float reach)
        {
            tally.Misses++;
            if (Physics.Raycast(origin, direction, out var relaxed, reach, ~(1 << 12),
                QueryTriggerInteraction.Ignore))
            {
                tally.MaskBlocked++;
                if (tally.FirstBlocked == null) tally.FirstBlocked = relaxed.collider;
            }
        }

        /// <summary>
        /// Writes one info line per gib pass with the tally counts, the death's share use, the
        /// first mask-blocked collider and up to three wall details.
        /// </summary>
        private static void LogSurfaceTally(uint deathId, string pass, SurfaceTally tally, string lead)
        {
            var s = TallyLine;
            s.Length = 0;
            s.Append(GibLogPrefix).Append("Gib death #").Append(deathId).Append(' ').Append(pass).Append(": ");
            if (lead != null) s.Append(lead).Append(' ');
            s.Append("rays=").Append(tally.Rays).Append(" floorHits=").Append(tally.FloorHits)
                .Append(" wallHits=").Append(tally.WallHits).Append(" miss=").Append(tally.Misses)
                .Append(" maskBlocked=").Append(tally.MaskBlocked).Append(" rejected=").Append(tally.Rejected)
                .Append(" noReceive=").Append(tally.NoReceive).Append(" placedFloor=").Append(tally.PlacedFloor)
                .Append(" placedWall=").Append(tally.PlacedWall).Append(" budget=").Append(tally.Budget)
                .Append(" share=").Append(GibShares.Used(deathId)).Append('/').Append(GibShares.Share(deathId));
            if (tally.FirstBlocked != null)
            {
                s.Append(" firstBlocked='").Append(tally.FirstBlocked.name).Append("' ");
                AppendLayer(s, tally.FirstBlocked.gameObject.layer);
            }
            s.Append(" walls=[");
            for (int i = 0; i < tally.DetailCount; i++)
            {
                if (i > 0) s.Append("; ");
                AppendWallHit(s, tally.Details[i]);
            }
            s.Append("].");
            BloodFXBootstrap.Log?.LogInfo(s.ToString());
        }

        /// <summary>
        /// Prints a wall hit as collider and layer, followed by the reject reason, or by the
        /// renderer source, the material and whether it came from the hit triangle, and the repair
        /// state.
        /// </summary>
        private static void AppendWallHit(System.Text.StringBuilder line, in WallHit hit)
        {
            var collider = hit.Collider;
            line.Append('\'').Append(collider != null ? collider.name : "<gone>").Append("' ");
            AppendLayer(line, collider != null ? collider.gameObject.layer : -1);
            if (hit.Rejected != null) { line.Append(" rejected=").Append(hit.Rejected); return; }
            var repair = hit.Repair;
            line.Append(" renderer=").Append(BloodFXDecalSurfaces.Describe(repair.Source));
            if (repair.Material != null) line.Append(" mat='").Append(repair.Material.name).Append(repair.HitMaterial ? "'(hit)" : "'(best)");
            line.Append(" state=").Append(BloodFXDecalSurfaces.Describe(repair.State));
        }

        /// <summary>
        /// Prints the layer number and, when it is not negative, the layer's name.
        /// </summary>
        private static void AppendLayer(System.Text.StringBuilder line, int layer)
        {
            line.Append("layer=").Append(layer);
            if (layer >= 0) line.Append('(').Append(LayerMask.LayerToName(layer)).Append(')');
        }

        /// <summary>
        /// Converts between Unity vectors and the gib planner's own vector type, field by field.
        /// </summary>
        private static BloodFXGibVec3 ToGib(Vector3 value) { return new BloodFXGibVec3(value.x, value.y, value.z); }
        private static Vector3 ToVector(in BloodFXGibVec3 value) { return new Vector3(value.X, value.Y, value.Z); }
    }
}
