/*
 * Prepares the gib death path before it is needed, then renders it once. Each pass fills the pools
 * for pieces, decals, plume, head visual and audio, using the targets from BloodFXGibPrewarmPlan.
 * The first successful pass lends those objects to a hidden rig and renders one frame from a
 * disabled camera, counting any errors logged during that render. An Awake render that logs errors
 * is retried once from the next Tick, and a draw that fails for good falls back to warming every
 * shader. The Harmony postfixes, the RoundCleared event and the runtime Tick all share the static
 * flags below, which control which step runs next.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TelviVia.Experience.BloodFX
{
    // First-gib-death warmer: banks the gib pieces, blood decals, plume, head visual and audio
    // sources ahead of the round, then renders the lent set once from a hidden rig camera so the
    // first gib does not pay for first-use setup. Runs on Awake, when the doors open and after a
    // round is cleared; later passes only top up what is missing.
    internal static class BloodFXGibPrewarm
    {
        private const string LogPrefix = "[TelviVia.BloodFX.Gib] ";
        private const string RigName = "TelviVia_BloodFXGibWarmDraw";
        private const string CameraName = "TelviVia_BloodFXGibWarmDrawCamera";
        /// <summary>
        /// The rig sits this many units below the elevator, or below the world origin when there is
        /// no round.
        /// </summary>
        private const float RigDepth = 2000f;
        /// <summary>
        /// The render target is only a 16x16 throwaway with a 24-bit depth buffer, and its pixels
        /// are never read.
        /// </summary>
        private const int RenderTargetSize = 16;
        private const int RenderTargetDepthBits = 24;
        private const float CameraDistance = 4f;
        private const int PlumeSimulateSteps = 4;
        /// <summary>
        /// GridCell uses spacing and columns together to lay out decals, six per row, half a unit
        /// apart.
        /// </summary>
        private const float GridSpacing = 0.5f;
        private const int GridColumns = 6;
        private const float DecalStandOff = 0.25f;
        /// <summary>
        /// Both lists are filled during TryWarmDraw and emptied by ReturnLent, so they are only
        /// non-empty while a draw is in progress.
        /// </summary>
        private static readonly List<GameObject> LentInstances = new List<GameObject>();
        private static readonly List<GameObject> LentDecals = new List<GameObject>();

        /// <summary>
        /// One cached delegate is both added to and removed from Application.logMessageReceived
        /// around each render.
        /// </summary>
        private static readonly Application.LogCallback CountRenderErrors = OnRenderLog;
        private static bool _installed;
        /// <summary>
        /// This flag also marks the first pass as done: until the summary line is logged, Run
        /// treats every pass as the first one.
        /// </summary>
        private static bool _summaryLogged;
        /// <summary>
        /// Set once the draw reaches a final outcome, success or fallback, so later passes only
        /// bank.
        /// </summary>
        private static bool _drawn;
        /// <summary>
        /// True between an Awake pass whose render logged errors and the Tick that retries it.
        /// While it is set, Run does not start another draw.
        /// </summary>
        private static bool _drawDeferred;
        private static bool _topUpPending;
        private static bool _shaderFallbackUsed;
        /// <summary>
        /// These are reset at the start of each attempt and filled by OnRenderLog or by the
        /// exception handlers.
        /// </summary>
        private static int _renderErrors;
        private static string _firstRenderError;
        /// <summary>
        /// Holds the first pass's tally while its draw is deferred, so RunDeferredDraw can finish
        /// it and log it.
        /// </summary>
        private static Tally _first;

        internal static void Install(HarmonyLib.Harmony harmony)
        {
            // Installing twice would double the event subscription and the tick, so later calls
            // return here.
            if (_installed)
            {
                return;
            }

            _installed = true;
            // Both hooks are registered before patching, so the top-up still runs on later rounds
            // even if PatchAll throws.
            BloodFXNet.RoundCleared += OnRoundCleared;
            BloodFXRuntimeDriver.AddTick(Tick);

            // A gib prewarm that fails to install must not cost the rest of the mod: log and continue.
            try
            {
                harmony.PatchAll(typeof(BloodFXGibPrewarmPatches));
            }
            catch (Exception exception)
            {
                BloodFXBootstrap.Log?.LogWarning(LogPrefix + "Gib prewarm patches failed (" +
                    exception.GetType().Name + ": " + exception.Message +
                    "); gib deaths still work, their first burst may hitch.");
            }
        }

        internal static void OnRoundAwake(StartOfRound round)
        {
            // Only the Awake pass may defer a failed draw to the next Tick.
            Run(round, true);
        }

        internal static void OnDoorsOpening(StartOfRound round)
        {
            Run(round, false);
        }

        private static void OnRoundCleared()
        {
            // Only a flag is set here; the pass itself runs on the next Tick.
            _topUpPending = true;
        }

        private static void Tick()
        {
            // If both flags are set, the deferred draw runs first and the top-up runs after it in
            // the same Tick.
            if (_drawDeferred)
            {
                // The warm draw deferred from the Awake pass runs here, one frame in.
                _drawDeferred = false;
                RunDeferredDraw();
            }

            if (_topUpPending)
            {
                _topUpPending = false;
                // StartOfRound.Instance may be null here. The draw code allows a null round,
                // falling back to the world origin and suit 0.
                Run(StartOfRound.Instance, false);
            }
        }

        private static void Run(StartOfRound round, bool inAwake)
        {
            try
            {
                long totalStart = Stopwatch.GetTimestamp();
                BloodFXGibPrewarmTargets targets = ResolveTargets();
                // A disabled pass leaves every flag untouched and logs nothing, so a later enabled
                // pass still counts as the first.
                if (!targets.Enabled)
                {
                    return;
                }

                // The code warm-up starts with the first pass that prepares gibs; later calls do nothing.
                BloodFXGibCodeWarm.Install();

                // Banking runs on every pass. In later passes the counts it returns are reported
                // as additions.
                Tally tally = Bank(in targets);

                // The draw warm-up is once per session; later passes only top up.
                bool firstPass = !_summaryLogged;
                // There are three outcomes. A clean render sets _drawn. An Awake render that
                // logged errors without throwing defers. Anything else (a throw, or a failure
                // outside Awake) falls back to shader warmup and also sets _drawn.
                if (!_drawn && !_drawDeferred)
                {
                    if (AttemptWarmDraw(round, in targets, out bool threw, out tally.DrawTicks))
                    {
                        _drawn = true;
                        tally.Draw = "ok";
                    }
                    else if (inAwake && !threw)
                    {
                        // Rendered with errors during Awake: retry once from the next Tick.
                        _drawDeferred = true;
                    }
                    else
                    {
                        _drawn = true;
                        Fallback(threw);
                        tally.Draw = "fallback";
                    }
                }

                // The total covers both banking and any draw attempt.
                tally.TotalTicks = Stopwatch.GetTimestamp() - totalStart;
                if (firstPass)
                {
                    // When the draw is deferred, tally.Draw still reads "skipped". RunDeferredDraw
                    // overwrites it in _first before logging.
                    if (_drawDeferred)
                    {
                        // The deferred draw (next Tick) logs the complete line.
                        _first = tally;
                    }
                    else
                    {
                        LogSummary(in tally);
                    }
                }
                else if (tally.Added > 0)
                {
                    BloodFXBootstrap.Log?.LogInfo(LogPrefix +
                        "Gib prewarm top-up: pieces=+" + tally.Pieces + " plume=+" + tally.Plume +
                        " decals=+" + tally.Decals + " " +
                        "head=+" + tally.Head + " audio=+" + tally.Audio +
                        " in " + Ms(tally.TotalTicks) + " ms.");
                }
            }
            catch (Exception exception)
            {
                // An exception here leaves the flags as they were when it was thrown, and the
                // round continues.
                BloodFXBootstrap.Log?.LogWarning(LogPrefix + "Gib prewarm failed (" +
                    exception.GetType().Name + ": " + exception.Message +
                    "); the round goes on, the first gib may hitch.");
            }
        }

        // Completes the warm draw deferred from the Awake pass and logs the summary line.
        private static void RunDeferredDraw()
        {
            try
            {
                // Targets are resolved again because the settings may have changed since the Awake
                // pass.
                BloodFXGibPrewarmTargets targets = ResolveTargets();
                if (!targets.Enabled)
                {
                    // _drawn stays false on this path, so a later enabled Run will try the draw
                    // again.
                    _first.Draw = "skipped";
                    if (!_summaryLogged)
                    {
                        LogSummary(in _first);
                    }

                    return;
                }

                bool ok = AttemptWarmDraw(StartOfRound.Instance, in targets,
                    out bool threw, out long drawTicks);
                // The retry is final: whether it works or not, no further draw is attempted this
                // session.
                _drawn = true;
                if (ok)
                {
                    _first.Draw = "ok(next frame)";
                }
                else
                {
                    Fallback(threw);
                    _first.Draw = "fallback";
                }

                // _first.DrawTicks already holds the Awake attempt, so the logged draw time is the
                // sum of both attempts.
                _first.DrawTicks += drawTicks;
                _first.TotalTicks += drawTicks;
                // This guard keeps the summary to one line per session.
                if (!_summaryLogged)
                {
                    LogSummary(in _first);
                }
            }
            catch (Exception exception)
            {
                BloodFXBootstrap.Log?.LogWarning(LogPrefix + "Gib prewarm warm draw failed (" +
                    exception.GetType().Name + ": " + exception.Message +
                    "); the first gib may hitch.");
            }
        }

        // One draw attempt with the error counter and the timing: ok = rendered a frame with
        // zero captured render errors.
        private static bool AttemptWarmDraw(StartOfRound round, in BloodFXGibPrewarmTargets targets,
            out bool threw, out long ticks)
        {
            // Counters are cleared so that errors from an earlier attempt never count against this
            // one.
            _renderErrors = 0;
            _firstRenderError = null;
            threw = false;
            bool ok = false;
            long start = Stopwatch.GetTimestamp();
            // Exceptions while lending or setting up land here with threw=true. Exceptions thrown
            // by Render itself are caught inside TryWarmDraw, so they count as a failed render
            // without setting threw.
            try
            {
                ok = TryWarmDraw(round, in targets);
            }
            catch (Exception exception)
            {
                threw = true;
                _firstRenderError = exception.GetType().Name + ": " + exception.Message;
            }

            ticks = Stopwatch.GetTimestamp() - start;
            return ok;
        }

        private static BloodFXGibPrewarmTargets ResolveTargets()
        {
            // Both settings must allow it: the master toggle must be on, and either the local
            // gore-deaths mode is not Off or the network policy allows gibs. A missing config
            // entry counts as off.
            bool enabled = (BloodFXBootstrap.Enabled?.Value ?? false) &&
                (BloodFXGoreDeaths.Parse(BloodFXBootstrap.GoreDeaths?.Value) != BloodFXGoreDeathsMode.Off || BloodFXNet.Policy.GibAllowed);
            if (!enabled)
            {
                return default;
            }

            bool hasGibAssets = BloodFXAssets.HasGibAssets;
            // The plume prefab array is read only when gib assets exist; otherwise zero prefabs
            // are passed in.
            return BloodFXGibPrewarmPlan.Targets(
                enabled,
                hasGibAssets,
                BloodFXBootstrap.GibBloodPlume?.Value ?? false,
                hasGibAssets ? BloodFXAssets.PlumePrefabs.Length : 0);
        }

        /// <summary>
        /// Each phase is timed with Lap, so the phase times add up to the total banking time.
        /// Pieces and decals are always prewarmed; plume, head and audio only when their target is
        /// above zero.
        /// </summary>
        private static Tally Bank(in BloodFXGibPrewarmTargets targets)
        {
            Tally tally = new Tally { Draw = "skipped" };
            long phaseStart = Stopwatch.GetTimestamp();

            tally.Pieces = BloodFXGibPieces.Prewarm(in targets);
            tally.PiecesTicks = Lap(ref phaseStart);
            tally.Decals = BloodFXDecalBank.Prewarm();
            tally.DecalsTicks = Lap(ref phaseStart);
            tally.Plume = targets.Plume > 0 ? BloodFXGibParticles.Prewarm() : 0;
            tally.PlumeTicks = Lap(ref phaseStart);
            tally.Head = targets.HeadVisual > 0 ? BloodFXHeadBody.PrewarmVisual() : 0;
            tally.HeadTicks = Lap(ref phaseStart);
            tally.Audio = targets.Audio > 0 ? BloodFXGibAudio.Prewarm() : 0;
            tally.AudioTicks = Lap(ref phaseStart);
            return tally;
        }

        // The rig gallery: lends the banked pieces, head visual, decals and plume to a hidden rig
        // far below the elevator and renders them once into a throwaway target. Returns true only
        // when that frame captured zero render errors.
        private static bool TryWarmDraw(StartOfRound round, in BloodFXGibPrewarmTargets targets)
        {
            Transform elevator = round != null ? round.elevatorTransform : null;
            // With no round or no elevator, the rig ends up 2000 units below the world origin.
            Vector3 origin = (elevator != null ? elevator.position : Vector3.zero) + Vector3.down * RigDepth;
            GameObject rig = new GameObject(RigName);
            // HideAndDontSave keeps the rig out of the hierarchy and out of saved scenes.
            rig.hideFlags = HideFlags.HideAndDontSave;
            rig.transform.SetPositionAndRotation(origin, Quaternion.identity);
            GameObject cameraObject = null;
            Camera camera = null;
            RenderTexture target = null;
            bool ok = false;
            try
            {
                Material suit = ResolveWarmSuit(round);
                BloodFXGibPieces.LendWarmDraw(rig.transform, suit, LentInstances);

                if (targets.DrawHead)
                {
                    // The head visual is placed 1.5 units below the rig's centre, under the decal
                    // grid.
                    GameObject headVisual = BloodFXHeadBody.LendWarmVisual(rig.transform, new Vector3(0f, -1.5f, 0f), suit);
                    if (headVisual != null)
                    {
                        LentInstances.Add(headVisual);
                    }
                }

                BloodFXDecalBank.TakeWarmDrawSet(LentDecals);
                // Decals fill the grid row by row, set 0.25 units toward the camera, which sits 4
                // units back along the same axis.
                for (int index = 0; index < LentDecals.Count; index++)
                {
                    GameObject warmDecal = LentDecals[index];
                    if (warmDecal == null)
                    {
                        continue;
                    }

                    Transform decalTransform = warmDecal.transform;
                    decalTransform.SetParent(rig.transform, false);
                    decalTransform.localPosition = GridCell(index) + Vector3.back * DecalStandOff;
                    decalTransform.localRotation = Quaternion.identity;
                    warmDecal.SetActive(true);
                }

                if (targets.DrawPlume)
                {
                    // The plume is placed at the rig's world position and is not parented to the
                    // rig.
                    GameObject plume = BloodFXGibParticles.LendWarmDraw(origin);
                    if (plume != null)
                    {
                        LentInstances.Add(plume);
                    }
                }

                // The gib layer is always included. The layers of every lent object and its children
                // are added, so the camera culls out nothing that was lent.
                int cullingMask = 1 << BloodFXGibPieces.GibLayer;
                cullingMask |= LayersOf(LentInstances);
                cullingMask |= LayersOf(LentDecals);

                cameraObject = new GameObject(CameraName);
                cameraObject.hideFlags = HideFlags.HideAndDontSave;
                cameraObject.transform.SetPositionAndRotation(origin + Vector3.back * CameraDistance, Quaternion.identity);
                camera = cameraObject.AddComponent<Camera>();
                // The camera stays disabled so it never renders on its own; the single explicit
                // Render call below is its only frame.
                camera.enabled = false;
                // A clip range of 0.05 to 20 contains the whole rig, which sits 4 units in front
                // of the camera.
                camera.nearClipPlane = 0.05f;
                camera.farClipPlane = 20f;
                camera.fieldOfView = 60f;
                camera.cullingMask = cullingMask;
                camera.clearFlags = CameraClearFlags.SolidColor;
                camera.backgroundColor = Color.black;
                camera.useOcclusionCulling = false;
                target = RenderTexture.GetTemporary(RenderTargetSize, RenderTargetSize, RenderTargetDepthBits);
                camera.targetTexture = target;

                // The callback is attached only for this one Render call, so only messages logged
                // during this frame are counted.
                Application.logMessageReceived += CountRenderErrors;
                try
                {
                    camera.Render();
                    ok = _renderErrors == 0;
                }
                catch (Exception exception)
                {
                    // The exception is recorded but not rethrown, and ok stays false.
                    _firstRenderError = exception.GetType().Name + ": " + exception.Message;
                }
                finally
                {
                    Application.logMessageReceived -= CountRenderErrors;
                }
            }
            finally
            {
                // The target texture is detached from the camera before the temporary texture is
                // released.
                if (camera != null)
                {
                    camera.targetTexture = null;
                }

                if (cameraObject != null)
                {
                    Object.Destroy(cameraObject);
                }

                if (target != null)
                {
                    RenderTexture.ReleaseTemporary(target);
                }

                // Lent objects are handed back before the rig is destroyed; anything still
                // parented to the rig is destroyed with it.
                ReturnLent();
                Object.Destroy(rig);
            }

            return ok;
        }

        /// <summary>
        /// Each kind of lent object is returned in its own try, and both lists are cleared
        /// afterwards even if some returns failed.
        /// </summary>
        private static void ReturnLent()
        {
            // Independent slots: one failure must not strand the rest of the lent set.
            try
            {
                BloodFXGibPieces.ReturnWarmDraw();
            }
            catch (Exception exception)
            {
                WarnReturn("pieces", exception);
            }

            try
            {
                BloodFXHeadBody.ReturnWarmVisual();
            }
            catch (Exception exception)
            {
                WarnReturn("head visual", exception);
            }

            try
            {
                for (int index = 0; index < LentDecals.Count; index++)
                {
                    if (LentDecals[index] != null)
                    {
                        BloodFXDecalBank.Return(LentDecals[index]);
                    }
                }
            }
            catch (Exception exception)
            {
                WarnReturn("decals", exception);
            }

            try
            {
                BloodFXGibParticles.ReturnWarmDraw();
            }
            catch (Exception exception)
            {
                WarnReturn("plume", exception);
            }

            LentInstances.Clear();
            LentDecals.Clear();
        }

        private static void WarnReturn(string what, Exception exception)
        {
            BloodFXBootstrap.Log?.LogWarning(LogPrefix + "Gib prewarm could not return its warm-draw " + what + " (" +
                exception.GetType().Name + ": " + exception.Message + "); the rig is destroyed with anything left on it.");
        }

        // The draw's single fallback: warm every shader once per session.
        private static void Fallback(bool threw)
        {
            // For example, a render that logged 3 errors produces "3 error(s), first: " followed
            // by the first logged message.
            string detail = threw
                ? "threw " + _firstRenderError
                : _renderErrors + " error(s), first: " + (_firstRenderError ?? "none");
            BloodFXBootstrap.Log?.LogWarning(LogPrefix + "Gib prewarm warm draw failed (" + detail + "); " +
                (_shaderFallbackUsed ? "shaders were already warmed this session." : "warming every shader instead."));
            // Shader.WarmupAllShaders runs at most once per session; later fallbacks only log.
            if (_shaderFallbackUsed)
            {
                return;
            }

            _shaderFallbackUsed = true;
            Shader.WarmupAllShaders();
        }

        private static void OnRenderLog(string condition, string stackTrace, LogType type)
        {
            // Only Error, Assert and Exception messages count; warnings and plain log lines are
            // ignored.
            if (type != LogType.Error && type != LogType.Assert && type != LogType.Exception)
            {
                return;
            }

            _renderErrors++;
            // Only the first message is kept for the failure log.
            if (_firstRenderError == null)
            {
                _firstRenderError = condition;
            }
        }

        private static Material ResolveWarmSuit(StartOfRound round)
        {
            // The local player's current suit is used when there is one, and suit 0 otherwise.
            PlayerControllerB player = round != null ? round.localPlayerController : null;
            Material suit = player != null ? BloodFXGibPieces.ResolveSuit(player.currentSuitID) : null;
            if (suit == null)
            {
                suit = BloodFXGibPieces.ResolveSuit(0);
            }

            return suit;
        }

        private static Vector3 GridCell(int index)
        {
            // This gives a six-column grid centred on the rig. For example, index 7 is column 1,
            // row 1: x = (1-2.5)*0.5 = -0.75 and y = (1-1.5)*0.5 = -0.25.
            return new Vector3(
                ((index % GridColumns) - 2.5f) * GridSpacing,
                ((index / GridColumns) - 1.5f) * GridSpacing,
                0f);
        }

        /// <summary>
        /// Combines the layer bits of every non-null object and all of its descendants.
        /// </summary>
        private static int LayersOf(List<GameObject> instances)
        {
            int mask = 0;
            for (int index = 0; index < instances.Count; index++)
            {
                if (instances[index] != null)
                {
                    mask |= LayersOf(instances[index].transform);
                }
            }
            return mask;
        }

        private static int LayersOf(Transform node)
        {
            // Walks the hierarchy recursively, setting one bit per layer found.
            int mask = 1 << node.gameObject.layer;
            for (int index = 0; index < node.childCount; index++)
            {
                mask |= LayersOf(node.GetChild(index));
            }
            return mask;
        }

        private static void LogSummary(in Tally tally)
        {
            // Setting this flag ends first-pass handling for the session.
            _summaryLogged = true;
            BloodFXBootstrap.Log?.LogInfo(LogPrefix +
                "Gib prewarm: pieces=" + tally.Pieces + " plume=" + tally.Plume +
                " decals=" + tally.Decals + " head=" + tally.Head + " " +
                "audio=" + tally.Audio + " warmDraw=" + tally.Draw +
                " in " + Ms(tally.TotalTicks) + " ms (pieces " + Ms(tally.PiecesTicks) +
                ", decals " + Ms(tally.DecalsTicks) + ", plume " + Ms(tally.PlumeTicks) +
                ", head " + Ms(tally.HeadTicks) +
                ", audio " + Ms(tally.AudioTicks) + ", draw " + Ms(tally.DrawTicks) + ").");
        }

        /// <summary>
        /// Returns the ticks since the mark and moves the mark to now, so back-to-back phases leave
        /// no gaps.
        /// </summary>
        private static long Lap(ref long mark)
        {
            long now = Stopwatch.GetTimestamp();
            long elapsed = now - mark;
            mark = now;
            return elapsed;
        }

        private static string Ms(long ticks)
        {
            // Converts ticks to milliseconds. For example, 25,000 ticks at a frequency of
            // 10,000,000 gives "2.5".
            return (ticks * 1000d / Stopwatch.Frequency).ToString("0.0");
        }

        private struct Tally
        {
            internal int Pieces;
            internal int Decals;
            internal int Plume;
            internal int Head;
            internal int Audio;
            internal string Draw;
            internal long PiecesTicks;
            internal long DecalsTicks;
            internal long PlumeTicks;
            internal long HeadTicks;
            internal long AudioTicks;
            internal long DrawTicks;
            internal long TotalTicks;
            /// <summary>
            /// The sum of all banked counts, used to decide whether a top-up line is worth logging.
            /// </summary>
            internal int Added
            {
                get { return Pieces + Decals + Plume + Head + Audio; }
            }
        }
    }

    /// <summary>
    /// Both postfixes run after the game's own method and pass the round instance on to the warmer.
    /// </summary>
    [HarmonyLib.HarmonyPatch]
    internal static class BloodFXGibPrewarmPatches
    {
        [HarmonyLib.HarmonyPatch(typeof(StartOfRound), "Awake")]
        [HarmonyLib.HarmonyPostfix]
        private static void StartOfRoundAwakePostfix(StartOfRound __instance)
        {
            BloodFXGibPrewarm.OnRoundAwake(__instance);
        }

        [HarmonyLib.HarmonyPatch(typeof(StartOfRound), "openingDoorsSequence")]
        [HarmonyLib.HarmonyPostfix]
        private static void OpeningDoorsSequencePostfix(StartOfRound __instance)
        {
            BloodFXGibPrewarm.OnDoorsOpening(__instance);
        }
    }

    // The warmer's targets, isolated so the plan is testable without Unity objects.
    internal readonly struct BloodFXGibPrewarmTargets
    {
        /// <summary>
        /// The default value has Enabled false and every count at zero; ResolveTargets and the plan
        /// return that to mean do nothing.
        /// </summary>
        internal readonly bool Enabled;
        internal readonly int Plume;
        internal readonly int Audio;
        internal readonly int HeadVisual;
        internal BloodFXGibPrewarmTargets(bool enabled, int plume, int audio, int headVisual)
        {
            Enabled = enabled;
            Plume = plume;
            Audio = audio;
            HeadVisual = headVisual;
        }

        internal bool DrawPlume
        {
            get { return Plume > 0; }
        }

        internal bool DrawHead
        {
            get { return HeadVisual > 0; }
        }
    }

    internal static class BloodFXGibPrewarmPlan
    {
        internal const int PlumePoolSize = 2;
        internal const int AudioSourceCount = 8;
        internal const int HeadVisualCount = 1;

        /// <summary>
        /// Both gib deaths and the gib kit are required. The plume pool of 2 also needs the plume
        /// setting and at least one plume prefab; audio and head targets are fixed counts.
        /// </summary>
        internal static BloodFXGibPrewarmTargets Targets(bool gibDeaths, bool gibKit,
            bool plumeSetting, int plumePrefabs)
        {
            if (!gibDeaths || !gibKit)
            {
                return default;
            }

            return new BloodFXGibPrewarmTargets(
                true,
                plumeSetting && plumePrefabs > 0 ? PlumePoolSize : 0,
                AudioSourceCount,
                HeadVisualCount);
        }

        // Per-variant piece target: heads are never pooled, chunks share a 16-piece budget
        // across their variants, every other category gets one per variant.
        internal static int PieceTarget(in BloodFXGibPrewarmTargets targets, int[] variantCounts,
            BloodFXGibCategory category, int variant)
        {
            int categoryIndex = (int)category;
            // Returns zero if the targets are disabled, the counts array is null, or the category
            // falls outside the array.
            if (!targets.Enabled || variantCounts == null || categoryIndex >= variantCounts.Length)
            {
                return 0;
            }

            int variants = variantCounts[categoryIndex];
            // A variant outside the category's variant count gets no pieces.
            if (variant < 0 || variant >= variants)
            {
                return 0;
            }

            switch (category)
            {
                case BloodFXGibCategory.Head:
                    return 0;
                case BloodFXGibCategory.Chunk:
                    return ChunkTarget(variants);
                default:
                    return 1;
            }
        }

        internal static int ChunkTarget(int chunkVariants)
        {
            if (chunkVariants <= 0)
            {
                return 0;
            }

            // This is 16 divided by the variant count, rounded up, so the pool never holds fewer
            // than 16 in total. Examples: 3 variants give (16+2)/3 = 6 each, 5 give 4, and 20 give
            // 1.
            return (16 + chunkVariants - 1) / chunkVariants;
        }

        internal static int TopUp(int target, int current)
        {
            // Never negative. For example, target 6 with 4 already banked gives 2; 7 banked gives
            // 0.
            return target > current ? target - current : 0;
        }
    }

    /// <summary>
    /// Holds the result of resolving a gib; a null source key is stored as an empty string, so
    /// readers never see null.
    /// </summary>
    internal readonly struct BloodFXGibResolution
    {
        internal readonly BloodFXGibKind Kind;
        internal readonly BloodFXGibKind RuleKind;
        internal readonly int SourceIndex;
        internal readonly string SourceKey;
        internal readonly BloodFXGibResolveReason Reason;
        internal readonly BloodFXGibKind MissingKind;

        internal BloodFXGibResolution(
            BloodFXGibKind kind, BloodFXGibKind ruleKind, int sourceIndex, string sourceKey,
            BloodFXGibResolveReason reason, BloodFXGibKind missingKind)
        {
            Kind = kind;
            RuleKind = ruleKind;
            SourceIndex = sourceIndex;
            SourceKey = sourceKey ?? string.Empty;
            Reason = reason;
            MissingKind = missingKind;
        }
    }
}
