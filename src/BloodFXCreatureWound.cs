/*
 * Drives continuous wounds on bodies and creatures. Begin sanitizes the scale, measures the viewer
 * distance and asks the shared Book to open a wound, and the first success registers a per-frame
 * Tick. Pulse reads an open wound's gush position, refreshes its distance and, when the book
 * grants a beat, plays a pooled slash and places a decal. End and StopAll hand keys back to the
 * book. WoundRig is the book's rig: it instantiates, attaches, replays, releases, parks and
 * destroys gush, drip and splash graphs under a persistent pool root whose inactive "Parked" child
 * holds idle graphs. ScratchEnded is one static scratch list, cleared before each book call and
 * drained by TraceEnded.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.VFX;

namespace TelviVia.Experience.BloodFX
{
    /// <summary>
    /// A continuous wound attached to a player body or a spawned creature.
    /// The lifecycle (keys, caps, state, distances, expiry) is BloodFXCreatureWoundBook;
    /// the VFX plumbing is supplied here.
    ///
    /// A wound is a gush graph aimed along its hit and parented to the wounded body, so it
    /// follows a moving body. Its drip graph rides under the gush. The splash graph stays in
    /// the world and is placed on the floor by a downward raycast when the wound opens, and
    /// again while it is attached whenever the floor needs to be checked again.
    /// </summary>
    internal static class BloodFXCreatureWound
    {
        /// <summary>
        /// Name of the pool root object; PoolRoot creates it and marks it to survive scene loads.
        /// </summary>
        private const string PoolRootName = "TelviVia_BloodFXCreatureWounds";

        /// <summary>
        /// Returns true only when the book opens the wound. A null anchor is still handed to the
        /// book, with hasAnchor false, creature number 0 and viewer distance 0.
        /// </summary>
        internal static bool Begin(int key, Transform anchor, Vector3 localPoint,
            Vector3 localDirection, Color tint, float scale, string label)
        {
            // Built from WoundsEnabled on each call, so a config toggle affects the next Begin.
            BloodFXCreatureStreamSettings settings = Settings();
            bool available = settings.Enabled && GushAvailable();
            bool hasAnchor = anchor != null;
            var pose = new BloodFXCreatureWoundPose(localPoint.x, localPoint.y, localPoint.z,
                localDirection.x, localDirection.y, localDirection.z);

            float viewerDistance = 0f;
            int creatureNumber = 0;
            if (hasAnchor)
            {
                // Wounds are counted per creature by the instance ID of the EnemyAI root, or of
                // the transform root otherwise, so several anchors on one body share a number.
                creatureNumber = CreatureRoot(anchor).GetInstanceID();
                if (pose.IsValid)
                {
                    // The pose is local; the distance is read from where the wound is now.
                    viewerDistance = BloodFXDirector.CreatureStreamViewerDistance(
                        anchor.TransformPoint(localPoint), out _);
                }
            }
            // Worked values: NaN gives 1, 0.1 gives 0.25, 9 gives 4.
            float sane = BloodFXCreatureMarkRule.SanitizeScale(scale);

            // The book fills this list with any wounds it ends during the call.
            ScratchEnded.Clear();
            bool began;
            BloodFXCreatureStreamRefusal refusal;
            try
            {
                began = Book.TryBegin(key, creatureNumber, hasAnchor ? anchor : null, hasAnchor,
                    pose, viewerDistance, Time.time, settings, available, sane, tint,
                    BloodFXTint.IsTinted(tint), label, ScratchEnded, out refusal);
            }
            catch (Exception exception)
            {
                // Wounds ended before the exception are still traced, and the shared list is
                // drained before returning.
                TraceEnded(ScratchEnded);
                BloodFXBootstrap.Log?.LogWarning(
                    $"[TelviVia.BloodFX] creature wound key={key} label='{label}' failed to start " +
                    $"({exception.GetType().Name}: {exception.Message}); it is not shown.");
                return false;
            }
            TraceEnded(ScratchEnded);

            // A refusal is reported only through the verbose trace; the caller just sees false.
            if (!began)
            {
                if (BloodFXBootstrap.Verbose)
                {
                    BloodFXBootstrap.Trace(
                        $"creature wound REFUSED key={key} label='{label}' reason={refusal} " +
                        $"open={Book.OpenCount}/{settings.Max}.");
                }
                return false;
            }

            // Only the first successful Begin registers the tick; later calls return at once.
            EnsureTicking();
            if (BloodFXBootstrap.Verbose)
            {
                BloodFXBootstrap.Trace(
                    $"creature wound START key={key} label='{label}' anchor='{anchor.name}' creature={creatureNumber} " +
                    $"local={BloodFXDirector.Format(localPoint)} dir={BloodFXDirector.Format(localDirection)} " +
                    $"scale={sane:0.##} tint=({tint.r:0.##},{tint.g:0.##},{tint.b:0.##},{tint.a:0.##}) " +
                    $"viewerDist={viewerDistance:0.#}m open={Book.OpenCount}/{settings.Max} " +
                    $"creatureOpen={Book.OpenFor(creatureNumber)}/{settings.PerCreature} idle={Book.IdleCount}.");
            }
            return true;
        }

        /// <summary>
        /// Does nothing when no wound is open, when the key is not open, or when the gush graph has
        /// been destroyed.
        /// </summary>
        internal static void Pulse(int key, float intensity, Vector3 cutDirection)
        {
            // The OpenCount check is a cheap early-out before the keyed lookup.
            if (Book.OpenCount == 0 ||
                !Book.TryGetOpen(key, out WoundSet wound, out Color tint) ||
                !Rig.IsUsable(wound))
            {
                return;
            }

            GraphPart gushPart = wound.Gush;
            Transform gushTransform = gushPart.Transform;
            Vector3 position = gushTransform.position;
            // Distance is read from the gush's world position, which follows the body while
            // attached; the inside flag goes on to TryPulse.
            float viewerDistance = BloodFXDirector.CreatureStreamViewerDistance(position, out bool inside);
            Book.UpdateDistance(key, viewerDistance);

            BloodFXCreatureStreamSettings settings = Settings();
            // The book decides from time, a random value in 0..1 and the settings whether this
            // pulse becomes a beat and whether it places a decal.
            if (!Book.TryPulse(key, intensity, Time.time, UnityEngine.Random.value,
                    inside, settings, out BloodFXCreatureStreamBeat beat))
            {
                return;
            }

            // Slashes come from their own small pool and play their authored graphs only.
            if (IsDirection(cutDirection))
            {
                // The slash uses the wound's stored scale and its own slash book, so it can be
                // refused while the decal is still placed; the result is ignored.
                PlaySlash(key, position, cutDirection, tint, wound.Scale);
            }
            if (beat.PlaceDecal)
            {
                // One decal is asked for at the gush position, pointed along the gush's right
                // axis, which Attach aligns with the hit direction. The beat's intensity is used,
                // not the raw argument, and the count actually made is fed back.
                int made = BloodFXDirector.EmitCreatureStreamDecal(key, wound.CreatureRoot,
                    position, gushTransform.right, beat.Intensity, 1, tint);
                Book.CountDecals(key, made);
            }
        }

        internal static void End(int key, string reason)
        {
            if (Book.OpenCount == 0)
            {
                return;
            }

            // Read before End so the trace can still report label, pulses and decals; the trace
            // appears only when both calls succeed.
            bool described = Book.TryDescribe(key, out string label, out int pulses, out int decals);
            bool ended = Book.End(key, Time.time);
            if (ended && described && BloodFXBootstrap.Verbose)
            {
                BloodFXBootstrap.Trace(
                    $"creature wound END key={key} label='{label}' pulses={pulses} decals={decals} reason={reason}.");
            }
        }

        /// <summary>
        /// Plays one pooled slash graph at a point, oriented along the cut.
        /// </summary>
        internal static bool PlaySlash(int key, Vector3 point, Vector3 direction, Color tint, float scale)
        {
            // A slash needs wounds enabled, a finite point, a finite non-zero direction and a
            // loaded slash prefab.
            if (!WoundsEnabled() || !BloodFXChuteRig.IsFinite(point) ||
                !IsDirection(direction) || !SlashAvailable())
            {
                return false;
            }
            // The slash book picks the slot and the tint step, or refuses.
            if (!SlashBook.TryPlay(key, Time.time, BloodFXTint.IsTinted(tint),
                    out int slot, out BloodFXRendererTintStep slashStep))
            {
                return false;
            }

            // The slot's graph is made on first use in the parked holder; null only when no slash
            // prefab is loaded.
            GraphPart part = Rig.Slash(slot);
            if (part == null)
            {
                return false;
            }
            // Live is false until the part has been moved out of the parked holder once.
            bool fresh = !part.Live;
            Transform slashTransform = part.Transform;
            if (fresh)
            {
                // Moving a fresh slash out of the inactive parked holder brings it to life.
                slashTransform.SetParent(Rig.PoolRoot(), false);
                part.Live = true;
            }

            // UpFor keeps LookRotation from degenerating: for forward (0,1,0), |y| = 1 > 0.95, so
            // up becomes Vector3.forward.
            Vector3 forward = direction.normalized;
            slashTransform.SetPositionAndRotation(point,
                Quaternion.LookRotation(forward, UpFor(forward)));
            // Clamped here as well, so a direct caller's scale lands in 0.25..4.
            slashTransform.localScale = Vector3.one * BloodFXCreatureMarkRule.SanitizeScale(scale);
            ApplyTintStep(part, slashStep, tint);
            if (!fresh)
            {
                // Already in the scene: replay it. A newly activated one plays on its own.
                part.Effect.Play();
            }

            if (BloodFXBootstrap.Verbose)
            {
                BloodFXBootstrap.Trace(
                    $"creature slash key={key} slot={slot} at={BloodFXDirector.Format(point)} " +
                    $"dir={BloodFXDirector.Format(forward)} tint={slashStep}.");
            }
            return true;
        }

        /// <summary>
        /// Slash keys are reset even when no wound is open; the book then ends every open and
        /// fading wound and reports each one in ScratchEnded.
        /// </summary>
        internal static void StopAll(string reason)
        {
            SlashBook.ResetKeys();
            if (Book.OpenCount == 0 && Book.FadingCount == 0)
            {
                return;
            }

            ScratchEnded.Clear();
            Book.ClearAll(reason, ScratchEnded);
            TraceEnded(ScratchEnded);
        }

        /// <summary>
        /// One permanent, body-parented gush decal on a creature or player. It is capped per
        /// creature, and the final slot is flagged so the registry can make room.
        /// </summary>
        internal static GameObject PlaceBodyMark(int key, Transform anchor, Vector3 worldSurface,
            Vector3 worldDirection, Color tint, float scale, string label)
        {
            // Returns null when the anchor, the master switch, the assets, the body prefabs or a
            // finite surface point and direction are missing.
            if (anchor == null || BloodFXBootstrap.Enabled?.Value != true ||
                !BloodFXAssets.IsAvailable || !BloodFXAssets.HasBodyPrefabs ||
                !BloodFXChuteRig.IsFinite(worldSurface) || !BloodFXChuteRig.IsFinite(worldDirection))
            {
                return null;
            }

            // Config 0 or below disables marks; larger values are held to 6. Config 10 gives 6,
            // config 3 gives 3.
            int cap = BloodFXCreatureMarkRule.Cap(BloodFXBootstrap.CreatureBodyDecalCapValue);
            if (cap == 0)
            {
                return null;
            }

            // Sizes scale with the sanitized scale, while the front margin and heavy scale do not:
            // at scale 2 the radius is 0.6, widths 0.64..0.96 and depth 0.68.
            float sane = BloodFXCreatureMarkRule.SanitizeScale(scale);
            var profile = new BloodFXBodyDecals.Profile(
                BloodFXCreatureMarkRule.Radius * sane,
                BloodFXCreatureMarkRule.MinWidth * sane,
                BloodFXCreatureMarkRule.MaxWidth * sane,
                BloodFXCreatureMarkRule.Depth * sane,
                BloodFXCreatureMarkRule.FrontMargin,
                BloodFXCreatureMarkRule.HeavyScale);

            // The registry channel combines the key with the creature body channel, and the
            // existing count is read for that channel.
            long channel = BloodFXDecalRegistry.ChannelFor(key, BodyChannel.Creature);
            // IsFinal is count >= cap - 1. With cap 3, counts 0 and 1 are not final, while count 2
            // (the third mark) and any higher count are.
            bool isFinalSlot = BloodFXCreatureMarkRule.IsFinal(
                BloodFXDecalRegistry.BodyCount(channel), cap);

            GameObject decal = BloodFXBodyDecals.PlaceAt(channel, anchor, worldSurface,
                worldDirection, profile, isFinalSlot, cap, label);
            BloodFXTint.ApplyDecalTint(decal, tint);
            return decal;
        }

        // ------------------------- Asset prewarm -------------------------

        private static WoundSet _prewarmSet;

        /// <summary>True once the book holds any wound set, idle, open or fading.</summary>
        internal static bool PrewarmWoundSetPooled => Book.IdleCount > 0 || Book.OpenCount > 0 || Book.FadingCount > 0;

        /// <summary>True if this slot's pooled slash graph exists.</summary>
        internal static bool PrewarmSlashMade(int slot)
        {
            // The slot must be 0 to 3, the length of the rig's slash array.
            return Rig.HasSlash(slot);
        }

        /// <summary>
        /// Creates one fresh wound set for the prewarmer and lends out its gush and splash.
        /// Only one set can be out at a time.
        /// </summary>
        internal static bool PrewarmLendWoundSet(out GameObject gush, out GameObject splash)
        {
            // Both outputs are cleared first, so every false return leaves them null.
            gush = null;
            splash = null;
            // Only one set can be lent; further calls fail until it is returned.
            if (_prewarmSet != null)
            {
                return false;
            }
            // Null when no gush prefab is loaded.
            WoundSet created = Rig.Create();
            if (created == null)
            {
                return false;
            }
            _prewarmSet = created;
            gush = created.Gush.Root;
            // The splash output is null when no splash prefab was loaded.
            splash = created.Splash == null ? null : created.Splash.Root;
            return true;
        }

        /// <summary>Parks the lent set again, leaving its tint untouched.</summary>
        internal static void PrewarmParkWoundSet()
        {
            WoundSet instance = _prewarmSet;
            // A set whose graphs were destroyed while lent is left as it is.
            if (instance != null && IsIntact(instance))
            {
                Rig.Park(instance, false);
            }
        }

        /// <summary>
        /// Takes the lent set back: a warm, intact set is adopted into the book's idle pool,
        /// anything else is destroyed.
        /// </summary>
        internal static void PrewarmReturnWoundSet(bool warm)
        {
            WoundSet instance = _prewarmSet;
            if (instance == null)
            {
                return;
            }
            // The lend is cleared before deciding, so a new set can be lent afterwards.
            _prewarmSet = null;
            if (warm && IsIntact(instance))
            {
                Book.Adopt(instance);
                return;
            }
            // Destroying the gush root also removes the drip, which is its child.
            Rig.Destroy(instance);
        }

        /// <summary>Lends a reserve slash graph for a slot that has none yet.</summary>
        internal static GameObject PrewarmLendSlash(int slot)
        {
            return Rig.LendSlash(slot);
        }

        /// <summary>Takes a lent slash graph back.</summary>
        internal static void PrewarmReturnSlash(int slot)
        {
            Rig.ReturnSlash(slot);
        }

        /// <summary>
        /// Usable means the gush root is alive; drip and splash must each be either absent or
        /// alive.
        /// </summary>
        private static bool IsIntact(WoundSet set)
        {
            return Rig.IsUsable(set) && (set.Drip == null || set.Drip.Root != null) &&
                (set.Splash == null || set.Splash.Root != null);
        }

        // ------------------------- The contract, supplied -------------------------

        /// <summary>
        /// One live gush, its drip, and its floor splash, one set per open wound. The
        /// splash is not parented to the moving body: it is placed on the floor by a raycast
        /// at the wound's own point.
        /// </summary>
        private sealed class WoundSet
        {
            /// <summary>
            /// Parented to the anchor while open, under the pool root while draining, and in the
            /// parked holder when idle.
            /// </summary>
            internal GraphPart Gush;
            /// <summary>
            /// A child of the gush transform, so it follows the gush everywhere; null when no drip
            /// prefab exists.
            /// </summary>
            internal GraphPart Drip;
            /// <summary>
            /// Never a child of the body: it sits under the pool root while in the world and in the
            /// parked holder otherwise; null when no splash prefab exists.
            /// </summary>
            internal GraphPart Splash;
            /// <summary>
            /// Set on Attach and cleared by Release and Park.
            /// </summary>
            internal Transform CreatureRoot;
            internal SplashState SplashState;
            /// <summary>
            /// FloorChecked and FloorOrigin record whether, and from where, the floor was last
            /// raycast; Sustain feeds them to NeedsRecheck.
            /// </summary>
            internal bool FloorChecked;
            internal Vector3 FloorOrigin;
            /// <summary>
            /// The sanitized scale from Attach, reused by Pulse for slashes.
            /// </summary>
            internal float Scale = 1f;
        }

        /// <summary>
        /// Parked means in the inactive holder, Playing means in the world and running, and Stopped
        /// means in the world but halted until a floor is found again.
        /// </summary>
        private enum SplashState
        {
            Parked,
            Playing,
            Stopped
        }

        private sealed class GraphPart
        {
            internal GameObject Root;
            internal Transform Transform;
            internal VisualEffect Effect;
            /// <summary>
            /// Authored colours are read at most once, on the first Apply step.
            /// </summary>
            internal bool AuthoredRead;

            // Authored colours, read once before the graph is first tinted.
            internal bool Tintable;
            /// <summary>
            /// Filled by ReadGraphColors; when Tintable is false, Apply steps leave the graph
            /// alone.
            /// </summary>
            internal readonly Vector4[] Authored = new Vector4[3];

            // Slashes: whether the part has left the parked holder and been played.
            internal bool Live;
        }

        /// <summary>
        /// The rig the book drives for each wound set, plus the slash pool and prewarm lending.
        /// </summary>
        private sealed class WoundRig : IBloodFXWoundRig<Transform, WoundSet, Color>
        {
            /// <summary>
            /// The time Release reports back to the book after stopping the graphs.
            /// </summary>
            private const float ReleaseDrainSeconds = 2.2f;

            private Transform _root;
            private Transform _parked;
            /// <summary>
            /// Counter that gives each wound set a distinct name suffix, "_Wound0", "_Wound1" and
            /// so on.
            /// </summary>
            private int _created;

            // A small pool of dedicated slash graphs, separate from the gush and drip instances.
            private readonly GraphPart[] _slashes = new GraphPart[4];

            // Slash graphs lent to the prewarmer, one per slot.
            private readonly GraphPart[] _lentSlashes = new GraphPart[4];

            /// <summary>
            /// Instantiates one complete wound, parked. Returns null if the gush effect is
            /// missing; the drip and splash are added when their effects exist.
            /// </summary>
            public WoundSet Create()
            {
                GameObject gushPrefab = First(BloodFXAssets.GushPrefabs);
                if (gushPrefab == null)
                {
                    return null;
                }

                // The parked holder is inactive, so new graphs stay dormant until moved out of it.
                Transform parent = Parked();
                string suffix = "_Wound" + _created;
                _created++;

                var created = new WoundSet { Gush = NewPart(gushPrefab, parent, suffix) };

                GameObject dripPrefab = First(BloodFXAssets.GushDripPrefabs);
                if (dripPrefab != null)
                {
                    created.Drip = NewPart(dripPrefab, created.Gush.Transform, suffix);
                }

                GameObject splashPrefab = First(BloodFXAssets.GushSplashPrefabs);
                if (splashPrefab != null)
                {
                    // The splash is a sibling of the gush in the holder, not its child, so it can
                    // stay put in the world.
                    created.Splash = NewPart(splashPrefab, parent, suffix);
                }

                return created;
            }

            /// <summary>
            /// Uses Unity's null check, so a destroyed gush root makes the set unusable.
            /// </summary>
            public bool IsUsable(WoundSet instance)
            {
                return instance != null && instance.Gush.Root != null;
            }

            public void Attach(WoundSet instance, Transform anchor,
                in BloodFXCreatureWoundPose pose, float scale,
                BloodFXRendererTintStep tintStep, in Color tint)
            {
                Vector3 direction = new Vector3(pose.DirX, pose.DirY, pose.DirZ);
                direction.Normalize();

                Transform transform = instance.Gush.Transform;
                // Non-world-stays parenting places the pose values in the anchor's local space,
                // and leaving the inactive holder brings the gush to life.
                transform.SetParent(anchor, false);
                transform.localPosition = new Vector3(pose.X, pose.Y, pose.Z);
                // The extra -90° turn about local Y maps local right onto the look direction, so
                // the gush's right axis points along the hit.
                transform.localRotation = Quaternion.LookRotation(direction, UpFor(direction)) * GushThrowToForward;
                // Keeps the world scale at the requested value whatever the anchor's own scale is.
                SetWorldScale(transform, scale);

                instance.CreatureRoot = CreatureRoot(anchor);
                instance.Scale = scale;
                ApplyTintStep(instance.Gush, tintStep, tint);
                ApplyTintStep(instance.Drip, tintStep, tint);
                // PlaceSplash sets this again whenever a splash exists.
                instance.FloorChecked = false;

                GraphPart splash = instance.Splash;
                if (splash == null)
                {
                    return;
                }
                // The pool root is created at unit scale, so this local scale is the splash's
                // world scale.
                splash.Transform.SetParent(PoolRoot(), false);
                splash.Transform.localScale = Vector3.one * scale;
                // Set to Playing before PlaceSplash, so a missing floor takes the attaching branch
                // and parks the splash again.
                instance.SplashState = SplashState.Playing;
                ApplyTintStep(splash, tintStep, tint);
                PlaceSplash(instance, transform.position, true);
            }

            /// <summary>
            /// Only the gush is replayed; drip and splash keep running on their own.
            /// </summary>
            public void Replay(WoundSet instance)
            {
                instance.Gush.Effect.Play();
            }

            public void Sustain(WoundSet instance)
            {
                if (instance.Splash == null)
                {
                    return;
                }

                Vector3 origin = instance.Gush.Transform.position;
                Vector3 delta = origin - instance.FloorOrigin;
                // The floor is raycast again only when NeedsRecheck says so, given the checked
                // flag and the movement since the last origin.
                if (BloodFXCreatureWoundFloor.NeedsRecheck(instance.FloorChecked, delta.x, delta.y, delta.z))
                {
                    PlaceSplash(instance, origin, false);
                }
            }

            public float Release(WoundSet instance)
            {
                // The effects are stopped but left in the scene to drain; only a playing splash is
                // stopped, and its state records that.
                instance.Gush.Effect.Stop();
                if (instance.Drip != null)
                {
                    instance.Drip.Effect.Stop();
                }
                if (instance.Splash != null && instance.SplashState == SplashState.Playing)
                {
                    instance.Splash.Effect.Stop();
                    instance.SplashState = SplashState.Stopped;
                }

                // World position stays, so the draining gush and its drip remain where the body
                // was instead of following it.
                instance.Gush.Transform.SetParent(PoolRoot(), true);
                instance.CreatureRoot = null;
                return ReleaseDrainSeconds;
            }

            public void SetPlayRate(WoundSet instance, float playRate)
            {
                instance.Gush.Effect.playRate = playRate;
                if (instance.Drip != null)
                {
                    instance.Drip.Effect.playRate = playRate;
                }
                if (instance.Splash != null)
                {
                    instance.Splash.Effect.playRate = playRate;
                }
            }

            /// <summary>
            /// clearBlock false keeps the graph tint, as the prewarm park does.
            /// </summary>
            public void Park(WoundSet instance, bool clearBlock)
            {
                if (clearBlock)
                {
                    BloodFXTint.ClearGraphTint(instance.Gush.Effect);
                    if (instance.Drip != null)
                    {
                        BloodFXTint.ClearGraphTint(instance.Drip.Effect);
                    }
                    if (instance.Splash != null)
                    {
                        BloodFXTint.ClearGraphTint(instance.Splash.Effect);
                    }
                }

                Transform parent = Parked();

                Transform gushTransform = instance.Gush.Transform;
                // Moving into the inactive holder deactivates the gush and drip; the local
                // transform is reset for the next Attach.
                gushTransform.SetParent(parent, false);
                gushTransform.localPosition = Vector3.zero;
                gushTransform.localRotation = Quaternion.identity;
                gushTransform.localScale = Vector3.one;

                if (instance.Splash != null)
                {
                    // The splash keeps its old pose; the next successful PlaceSplash sets it in
                    // world space.
                    instance.Splash.Transform.SetParent(parent, false);
                }

                instance.SplashState = SplashState.Parked;
                instance.FloorChecked = false;
                instance.CreatureRoot = null;
            }

            public void Destroy(WoundSet instance)
            {
                if (instance.Gush.Root != null)
                {
                    // Object.Destroy takes effect at the end of the frame.
                    UnityEngine.Object.Destroy(instance.Gush.Root);
                }
                if (instance.Splash != null && instance.Splash.Root != null)
                {
                    UnityEngine.Object.Destroy(instance.Splash.Root);
                }
            }

            internal GraphPart Slash(int slot)
            {
                // A part whose root was destroyed is replaced by a fresh instance.
                GraphPart existing = _slashes[slot];
                if (existing != null && existing.Root != null)
                {
                    return existing;
                }

                GameObject prefab = First(BloodFXAssets.GushSlashPrefabs);
                if (prefab == null)
                {
                    return null;
                }

                // New slash parts start parked, with Live false.
                GraphPart created = NewPart(prefab, Parked(), "_Slash" + slot);
                _slashes[slot] = created;
                return created;
            }

            // --------------- Prewarm lending ---------------

            /// <summary>True if this slot's pooled graph exists.</summary>
            internal bool HasSlash(int slot)
            {
                GraphPart existing = _slashes[slot];
                return existing != null && existing.Root != null;
            }

            /// <summary>
            /// Instantiates one reserve slash graph for the prewarm, parked. Never touches an
            /// occupied slot. Null when the slot is already made, when a lend is open, or when
            /// no slash graph is loaded.
            /// </summary>
            internal GameObject LendSlash(int slot)
            {
                // Refuses when the pool already holds the slot or a lend for it is open.
                if (HasSlash(slot) || _lentSlashes[slot] != null)
                {
                    return null;
                }
                GameObject prefab = First(BloodFXAssets.GushSlashPrefabs);
                if (prefab == null)
                {
                    return null;
                }
                // Kept apart from the pool, so Slash would still build its own part for this slot
                // while the lend is open.
                GraphPart lent = NewPart(prefab, Parked(), "_Slash" + slot);
                _lentSlashes[slot] = lent;
                return lent.Root;
            }

            /// <summary>
            /// Takes a lent graph back and parks it as the slot's pooled graph. If the pool
            /// grew this slot meanwhile, the lent graph is destroyed instead.
            /// </summary>
            internal void ReturnSlash(int slot)
            {
                GraphPart lent = _lentSlashes[slot];
                // The lend record is cleared first, whatever happens next.
                _lentSlashes[slot] = null;
                if (lent == null || lent.Root == null)
                {
                    return;
                }
                if (HasSlash(slot))
                {
                    // A real wound grew this slot while the graph was out; keep the pool's part.
                    lent.Root.SetActive(false);
                    UnityEngine.Object.Destroy(lent.Root);
                    return;
                }
                Transform transform = lent.Transform;
                transform.SetParent(Parked(), false);
                transform.localPosition = Vector3.zero;
                transform.localRotation = Quaternion.identity;
                transform.localScale = Vector3.one;
                // It enters the pool as a new part with Live false, so its first PlaySlash moves
                // it out of the holder.
                _slashes[slot] = lent;
            }

            internal Transform PoolRoot()
            {
                // Recreated when the old root is gone; the parked holder is dropped with it
                // because it was the old root's child.
                if (_root != null)
                {
                    return _root;
                }

                var root = new GameObject(PoolRootName);
                UnityEngine.Object.DontDestroyOnLoad(root);
                _root = root.transform;
                _parked = null;
                return _root;
            }

            /// <summary>
            /// Places the wound's splash on the floor below the origin. Without a floor, a
            /// splash opening with the wound goes back to the parked holder, and a playing one
            /// is stopped until a later check finds the floor again.
            /// </summary>
            private void PlaceSplash(WoundSet instance, Vector3 origin, bool attaching)
            {
                // The origin is recorded so later movement can be measured against it.
                instance.FloorChecked = true;
                instance.FloorOrigin = origin;

                GraphPart splash = instance.Splash;
                // Uses the game's collider and room mask when a round exists, and all layers (-1)
                // otherwise; the ray runs 12 units down and ignores triggers.
                int layers = StartOfRound.Instance != null
                    ? StartOfRound.Instance.collidersAndRoomMaskAndDefault
                    : -1;
                if (Physics.Raycast(origin, Vector3.down, out RaycastHit hit, 12f,
                        layers, QueryTriggerInteraction.Ignore))
                {
                    // The splash's up axis is turned onto the surface normal.
                    splash.Transform.SetPositionAndRotation(hit.point,
                        Quaternion.FromToRotation(Vector3.up, hit.normal));
                    if (instance.SplashState == SplashState.Parked)
                    {
                        // A splash parked for lack of floor comes back out into the world.
                        splash.Transform.SetParent(PoolRoot(), true);
                    }
                    else if (instance.SplashState == SplashState.Stopped)
                    {
                        // A stopped splash is already in the world, so it only needs to play.
                        splash.Effect.Play();
                    }
                    instance.SplashState = SplashState.Playing;
                    return;
                }

                // With no floor, a splash that is already Parked or Stopped keeps its state.
                if (instance.SplashState != SplashState.Playing)
                {
                    return;
                }
                if (attaching)
                {
                    // No floor where the wound opens: keep the splash parked.
                    splash.Transform.SetParent(Parked(), false);
                    instance.SplashState = SplashState.Parked;
                    return;
                }
                // While attached, a lost floor halts the splash in place; a later check that hits
                // plays it again.
                splash.Effect.Stop();
                instance.SplashState = SplashState.Stopped;
            }

            private static GraphPart NewPart(GameObject prefab, Transform parent, string suffix)
            {
                // Instantiated with the parent's local space, under whichever holder is passed;
                // Effect is the root's VisualEffect.
                GameObject instantiated = UnityEngine.Object.Instantiate(prefab, parent, false);
                instantiated.name = prefab.name + suffix;
                return new GraphPart
                {
                    Root = instantiated,
                    Transform = instantiated.transform,
                    Effect = instantiated.GetComponent<VisualEffect>()
                };
            }

            /// <summary>
            /// Sets the local scale so the graph's world scale matches the requested scale,
            /// correcting for the ancestry's lossy scale.
            /// </summary>
            private static void SetWorldScale(Transform transform, float scale)
            {
                // Local scale is reset first so lossyScale reflects only the ancestors. With a
                // parent at (2, 2, 0.5) and scale 1, the local scale becomes (0.5, 0.5, 2).
                transform.localScale = Vector3.one;
                Vector3 inherited = transform.lossyScale;
                transform.localScale = new Vector3(Compensated(scale, inherited.x), Compensated(scale, inherited.y),
                    Compensated(scale, inherited.z));
            }

            private static float Compensated(float scale, float inherited)
            {
                float magnitude = Mathf.Abs(inherited);
                // Magnitudes of 0.0001 or less, NaN (which fails the comparison) and infinity fall
                // back to the raw scale instead of dividing.
                if (!(magnitude > 0.0001f) || float.IsInfinity(magnitude))
                {
                    return scale;
                }
                return scale / magnitude;
            }

            private Transform Parked()
            {
                // Rebuilt when the holder or the root has been destroyed.
                if (_parked != null && _root != null)
                {
                    return _parked;
                }

                Transform root = PoolRoot();
                var parked = new GameObject("Parked");
                // Deactivated before parenting, so everything placed under it stays inactive.
                parked.SetActive(false);
                parked.transform.SetParent(root, false);
                _parked = parked.transform;
                return _parked;
            }
        }

        private static readonly Quaternion GushThrowToForward = Quaternion.Euler(0f, -90f, 0f);
        /// <summary>
        /// One rig and one book are shared by every wound; the book calls back into the rig.
        /// </summary>
        private static readonly WoundRig Rig = new WoundRig();
        private static readonly BloodFXCreatureWoundBook<Transform, WoundSet, Color> Book =
            new BloodFXCreatureWoundBook<Transform, WoundSet, Color>(Rig);
        private static readonly BloodFXCreatureSlashBook SlashBook = new BloodFXCreatureSlashBook();
        /// <summary>
        /// Shared scratch list; each use clears it before the book fills it.
        /// </summary>
        private static readonly List<BloodFXCreatureStreamEnded> ScratchEnded =
            new List<BloodFXCreatureStreamEnded>(8);
        /// <summary>
        /// Uses Unity's null check, so a destroyed anchor counts as gone.
        /// </summary>
        private static readonly Func<Transform, bool> AnchorAlive = anchor => anchor != null;
        /// <summary>
        /// The inside flag is discarded here; only the distance is used.
        /// </summary>
        private static readonly Func<WoundSet, float> ViewerDistance = wound =>
        {
            return BloodFXDirector.CreatureStreamViewerDistance(wound.Gush.Transform.position, out bool inside);
        };
        /// <summary>
        /// Cached once so the same delegate instance is registered.
        /// </summary>
        private static readonly Action TickAction = Tick;

        /// <summary>
        /// Returns early when no wound is open or fading; otherwise distances are refreshed before
        /// the book ticks with the current time.
        /// </summary>
        private static void Tick()
        {
            if (Book.OpenCount == 0 && Book.FadingCount == 0)
            {
                return;
            }

            Book.UpdateDistances(ViewerDistance);

            ScratchEnded.Clear();
            Book.Tick(Time.time, AnchorAlive, ScratchEnded);
            TraceEnded(ScratchEnded);
        }

        /// <summary>
        /// Never reset, so the tick stays registered once added.
        /// </summary>
        private static bool _ticking;

        private static void EnsureTicking()
        {
            if (_ticking)
            {
                return;
            }
            _ticking = true;
            BloodFXRuntimeDriver.AddTick(TickAction);
        }

        private static void TraceEnded(List<BloodFXCreatureStreamEnded> ended)
        {
            if (BloodFXBootstrap.Verbose)
            {
                for (int i = 0; i < ended.Count; i++)
                {
                    BloodFXBootstrap.Trace($"creature wound END key={ended[i].Key} reason={ended[i].Reason}.");
                }
            }
            // Cleared even without verbose tracing, so the list is always empty afterwards.
            ended.Clear();
        }

        internal static bool WoundsEnabled()
        {
            // The master switch must be true; a missing creature-streams setting counts as
            // enabled.
            return BloodFXBootstrap.Enabled?.Value == true &&
                (BloodFXBootstrap.CreatureStreamsEnabled?.Value ?? true);
        }

        private static BloodFXCreatureStreamSettings Settings()
        {
            return BloodFXCreatureWoundBook<Transform, WoundSet, Color>.Settings(WoundsEnabled());
        }

        private static bool GushAvailable()
        {
            return BloodFXAssets.IsAvailable && First(BloodFXAssets.GushPrefabs) != null;
        }

        private static bool SlashAvailable()
        {
            return BloodFXAssets.IsAvailable && First(BloodFXAssets.GushSlashPrefabs) != null;
        }

        private static GameObject First(GameObject[] prefabs)
        {
            // Only the first prefab of each list is ever used.
            return prefabs != null && prefabs.Length > 0 ? prefabs[0] : null;
        }

        private static bool IsDirection(Vector3 direction)
        {
            // A squared length above 1e-8 means a length above 1e-4.
            return BloodFXChuteRig.IsFinite(direction) && direction.sqrMagnitude > 1e-8f;
        }

        private static Vector3 UpFor(Vector3 forward)
        {
            return Mathf.Abs(forward.y) > 0.95f ? Vector3.forward : Vector3.up;
        }

        /// <summary>
        /// An enemy root for a creature, and the transform root for anything else.
        /// </summary>
        private static Transform CreatureRoot(Transform anchor)
        {
            // Searches the anchor and its ancestors for an EnemyAI.
            var enemy = anchor.GetComponentInParent<EnemyAI>();
            return enemy == null ? anchor.root : enemy.transform;
        }

        private static void ApplyTintStep(GraphPart part, BloodFXRendererTintStep step, Color tint)
        {
            // Absent drip or splash parts are skipped.
            if (part == null)
            {
                return;
            }

            // Apply reads the authored colours once and tints only tintable graphs, Clear removes
            // the tint, and any other step changes nothing.
            if (step == BloodFXRendererTintStep.Apply)
            {
                if (!part.AuthoredRead)
                {
                    part.Tintable = BloodFXTint.ReadGraphColors(part.Effect, part.Authored);
                    part.AuthoredRead = true;
                }

                if (part.Tintable)
                {
                    BloodFXTint.ApplyGraphTint(part.Effect, part.Authored, tint);
                }
            }
            else if (step == BloodFXRendererTintStep.Clear)
            {
                BloodFXTint.ClearGraphTint(part.Effect);
            }
        }
    }
}
