using System;
using System.Diagnostics;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TelviVia.Experience.BloodFX
{
    /// <summary>
    /// Warms the creature tier's effects before the first wound of a round.
    ///
    /// Pooled wound sets and slash parents are lent onto a hidden rig well below the elevator, activated,
    /// simulated a few fixed steps and returned to the pool they came from. One body mark is painted there
    /// and destroyed straight away. The work is spread over fixed-budget frames, one batch alive at a time,
    /// and a run is cancelled when the round is cleared or a switch it relies on turns off.
    /// </summary>
    internal static class BloodFXCreaturePrewarm
    {
        internal const string TriggerAwake = "awake";
        internal const string TriggerDoors = "doors";
        internal const string TriggerApi = "api";

        private const string LogPrefix = "[TelviVia.BloodFX.Creature] ";

        private const string RigName = "TelviVia_BloodFXCreatureWarm";

        /// <summary>How far below the elevator the rig is parked.</summary>
        private const float RigDepth = 2000f;

        /// <summary>The fixed Simulate step taken on each lent instance.</summary>
        private const float SimulateStepSeconds = 1f / 60f;
        private const uint SimulateSteps = 4u;

        /// <summary>
        /// Sized for four slash slots: 3 + 4 = 7 entries. Build writes up to FixedSteps plus the
        /// slotsthe inputs give, so the 4 here, the 4 in ReadInputs and the 4 in WarmSlashMask must
        /// change together or Build writes past the end.
        /// </summary>
        private static readonly BloodFXCreaturePrewarmStep[] Steps =
            new BloodFXCreaturePrewarmStep[BloodFXCreaturePrewarmPlan.MaxSteps(4)];

        /// <summary>The profile the warm-up body mark is painted with.</summary>
        private static readonly BloodFXBodyDecals.Profile MarkProfile = new BloodFXBodyDecals.Profile(
            radius: 0.30f,
            minWidth: 0.32f,
            maxWidth: 0.48f,
            depth: 0.34f,
            frontMargin: 0.040f,
            heavyScale: 1.15f);

        /// <summary>Reused scratch for collecting a lent instance's visual effects.</summary>
        private static readonly System.Collections.Generic.List<UnityEngine.VFX.VisualEffect> ScratchEffects =
            new System.Collections.Generic.List<UnityEngine.VFX.VisualEffect>(4);

        private static readonly Action TickAction = Tick;
        private static readonly Action RoundClearedAction = OnRoundCleared;

        /// <summary>
        /// Set before PatchAll runs, so patching that fails is not tried again.
        /// </summary>
        private static bool _installed;
        private static bool _hooked;
        private static bool _running;
        private static bool _summaryLogged;      // the once-only "prewarm complete" line: never repeated per round
        private static bool _bodyWarm;            // a body mark was painted once: later plans skip it

        // The run in flight. _planWounds/_planMarks say what the plan touches, which is what decides what stops it.
        private static int _count;
        private static int _next;       // first unprocessed step
        private static int _lentFrom;   // first lent-but-not-returned step
        private static int _woundStepsLeft;  // the two steps that borrow the woundset: returned on the last
        private static int _requestFrame;
        private static bool _planWounds;
        private static bool _planMarks;

        private static string _trigger;
        private static GameObject _rig;
        private static GameObject _lentSplash;      // splash's copy of the pooled gush children, between the two steps
        private static GameObject _bodyMark;        // active only while painting one
        private static Tally _tally;

        /// <summary>Installs the hooks and the trigger patches, once.</summary>
        internal static void Install(Harmony harmony)
        {
            if (_installed)
            {
                return;
            }
            _installed = true;

            // Both hooks stay attached for the life of the process; Tick checks _running first.
            EnsureHooks();

            try
            {
                // Without these patches the prewarm runs only when Request is called from
                // elsewhere.
                harmony.PatchAll(typeof(BloodFXCreaturePrewarmPatches));
            }
            catch (Exception e)
            {
                BloodFXBootstrap.Log?.LogWarning(LogPrefix
                    + $"Creature blood prewarm patches failed ({e.GetType().Name}: {e.Message}); "
                    + "creature blood still works, its first wound may hitch unless another mod requests the prewarm.");
            }
        }

        /// <summary>
        /// Ask for the tier's cold spots to be warmed. Returns false when blood is off, the bundle is
        /// unavailable or the request failed; true otherwise.
        /// </summary>
        internal static bool Request(string trigger)
        {
            try
            {
                bool blood = BloodFXBootstrap.Enabled?.Value ?? false;
                if (!blood)
                {
                    return false;
                }
                // A run in flight keeps its plan in the shared Steps buffer. Building again here
                // would overwrite the steps still being shown, so a second trigger is reported as
                // accepted and ignored.
                if (_running)
                {
                    return true;
                }

                bool wounds = BloodFXCreatureWound.WoundsEnabled();
                int cap = BodyMarkCap();

                if (!BloodFXCreaturePrewarmPlan.Wanted(blood, wounds, cap))
                {
                    // True means nothing is pending. It is not reported as a failure, so callers
                    // do not retry.
                    return true;     // the whole tier is switched off: there is nothing to warm
                }

                // Checked before the plan is read, so an unavailable bundle leaves the plan empty and the next trigger retries.
                long start = Stopwatch.GetTimestamp();
                bool prepare = BloodFXCreaturePrewarmPlan.NeedsOpen(blood, wounds, cap, BloodFXAssets.IsLoaded);
                bool available = BloodFXAssets.IsAvailable;
                // The open time covers the NeedsOpen and IsAvailable calls, and is counted only
                // when the bundle was not loaded before this request.
                long openTicks = prepare ? Stopwatch.GetTimestamp() - start : 0L;

                if (!available)
                {
                    return false;    // the bundle could not open
                }

                BloodFXCreaturePrewarmInputs inputs = ReadInputs(blood, wounds, cap, available);
                int count = BloodFXCreaturePrewarmPlan.Build(in inputs, Steps);
                if (count == 0)
                {
                    // Reached when every item is already warm or has no prefab.
                    return true;     // nothing left cold
                }
                Schedule(count, trigger, openTicks, Stopwatch.GetTimestamp() - start - openTicks);
                return true;
            }
            catch (Exception e)
            {
                BloodFXBootstrap.Log?.LogWarning(LogPrefix
                    + $"Creature blood prewarm request failed ({e.GetType().Name}: {e.Message}); "
                    + "creature blood still works, its first wound may hitch.");
                return false;
            }
        }

        /// <summary>True once nothing the plan would touch is left cold.</summary>
        internal static bool IsComplete()
        {
            // This return also keeps the Build below from overwriting Steps while a run is using
            // it.
            if (_running)
            {
                return false;
            }

            bool blood = BloodFXBootstrap.Enabled?.Value ?? false;
            bool wounds = BloodFXCreatureWound.WoundsEnabled();
            int cap = BodyMarkCap();

            // While the bundle is not open the prefab checks cannot be read, so the plan cannot be
            // judged complete yet.
            if (BloodFXCreaturePrewarmPlan.NeedsOpen(blood, wounds, cap, BloodFXAssets.IsLoaded))
            {
                return false;
            }
            if (!BloodFXCreaturePrewarmPlan.Wanted(blood, wounds, cap))
            {
                return true;
            }

            BloodFXCreaturePrewarmInputs inputs = ReadInputs(blood, wounds, cap, BloodFXAssets.IsAvailable);
            return BloodFXCreaturePrewarmPlan.Build(in inputs, Steps) == 0;
        }

        private static void EnsureHooks()
        {
            if (_hooked)
            {
                return;
            }
            _hooked = true;

            // Subscribed once, for the life of the process.
            BloodFXNet.RoundCleared += RoundClearedAction;
            BloodFXRuntimeDriver.AddTick(TickAction);
        }

        private static void Schedule(int count, string trigger, long openTicks, long planTicks)
        {
            _count = count;
            _next = 0;
            _lentFrom = 0;
            _woundStepsLeft = 0;
            _planWounds = false;
            _planMarks = false;

            for (int i = 0; i < count; i++)
            {
                BloodFXCreaturePrewarmItem item = Steps[i].Item;
                if (IsWoundStep(item))
                {
                    _woundStepsLeft++;
                }
                // Every step that is not a body mark counts as wound work for GatesHold, slashes
                // included.
                if (item == BloodFXCreaturePrewarmItem.BodyMark)
                {
                    _planMarks = true;
                }
                else
                {
                    _planWounds = true;
                }
            }

            _requestFrame = Time.frameCount;
            _trigger = trigger;
            _lentSplash = null;
            _bodyMark = null;
            _tally = new Tally { OpenTicks = openTicks, WorkTicks = planTicks };
            // Request can come from another mod before Install has run, so the hooks are attached
            // here too.
            EnsureHooks();
            _running = true;
        }

        private static void OnRoundCleared()
        {
            if (_running)
            {
                Cancel("the round was cleared");
            }
        }

        private static void Tick()
        {
            if (!_running || Time.frameCount == _requestFrame)
            {
                return;      // nothing runs on the request frame itself: warming starts one frame later
            }

            long start = Stopwatch.GetTimestamp();
            try
            {
                // Checked before anything is shown, so a switch turned off mid-run stops it.
                if (!GatesHold())
                {
                    Cancel("a switch it needed turned off");
                    return;
                }

                // Retire runs before the next batch is shown, so each batch lives exactly one
                // frame and at most one batch is ever on the rig. The last Tick only retires and
                // finishes, so a run lasts one frame more than _tally.Frames counts.
                Retire();
                if (_next >= _count)
                {
                    _tally.WorkTicks += Stopwatch.GetTimestamp() - start;
                    Finish();
                    return;
                }

                ShowBatch();
                _tally.Frames++;
                _tally.WorkTicks += Stopwatch.GetTimestamp() - start;
            }
            catch (Exception e)
            {
                // Loud once: what was lent goes back to the pools.
                BloodFXBootstrap.Log?.LogWarning(LogPrefix
                    + $"Creature blood prewarm stopped ({e.GetType().Name}: {e.Message}); "
                    + "what it lent goes back, the first creature wound may hitch.");
                Cancel("it failed");
            }
        }

        /// <summary>True while every switch the plan relies on is still on. Checked before each batch is shown.</summary>
        private static bool GatesHold()
        {
            if (!(BloodFXBootstrap.Enabled?.Value ?? false))
            {
                return false;
            }
            // Only the switches the current plan depends on are checked. A run holding only a body
            // mark goes on when wounds are turned off.
            if (_planWounds && !BloodFXCreatureWound.WoundsEnabled())
            {
                return false;
            }
            if (_planMarks && BodyMarkCap() <= 0)
            {
                return false;
            }
            return true;
        }

        private static void ShowBatch()
        {
            Transform rig = EnsureRig();
            int frame = Steps[_next].Frame;
            _lentFrom = _next;
            while (_next < _count && Steps[_next].Frame == frame)
            {
                BloodFXCreaturePrewarmStep step = Steps[_next];
                // Advanced before Show, so a step that throws is not retried on the next Tick. It
                // also stays inside the _lentFrom.._next range, so Retire still hands back
                // whatever it lent.
                _next++;
                try
                {
                    Show(in step, rig);
                }
                catch (Exception e)
                {
                    Warn("show", in step, e);
                }
            }
        }

        private static void Show(in BloodFXCreaturePrewarmStep step, Transform rig)
        {
            switch (step.Item)
            {
                case BloodFXCreaturePrewarmItem.WoundGush:
                    if (BloodFXCreatureWound.PrewarmWoundSetPooled
                        || !BloodFXCreatureWound.PrewarmLendWoundSet(out GameObject gush, out _lentSplash))
                    {
                        // Skipping when the set is already pooled matches the plan, which leaves
                        // the gush out when WoundSetWarm is true.
                        return;     // the pool has no disabled instance to lend: nothing was made, nothing to return
                    }
                    Activate(gush, rig);
                    _tally.Wound++;
                    break;

                case BloodFXCreaturePrewarmItem.WoundSplash:
                    if (_lentSplash == null)
                    {
                        return;
                    }
                    Activate(_lentSplash, rig);
                    _tally.Splash++;
                    break;

                case BloodFXCreaturePrewarmItem.Slash:
                    GameObject slash = BloodFXCreatureWound.PrewarmLendSlash(step.Slot);
                    if (slash == null)
                    {
                        return;     // the prefab is unavailable
                    }
                    Activate(slash, rig);
                    _tally.Slash++;
                    break;

                case BloodFXCreaturePrewarmItem.BodyMark:
                    GameObject host = BloodFXAssets.BodyPrefab;
                    if (host == null)
                    {
                        return;
                    }
                    _bodyMark = BloodFXBodyDecals.SpawnAt(
                        rig, rig.position, Vector3.down, in MarkProfile, false, true, host, out float _);
                    // Set only after SpawnAt returns, so a spawn that throws leaves the mark cold
                    // and the next request plans it again. Once set, it stays set for the life of
                    // the process.
                    _bodyWarm = true;
                    _tally.Body++;
                    break;
            }
        }

        /// <summary>
        /// Parents a lent instance to the rig, activates it and advances each of its visual effects
        /// by the fixed simulate steps.
        /// </summary>
        private static void Activate(GameObject instance, Transform rig)
        {
            // Deactivating first means the reparent and reset happen while the instance is
            // inactive. The following SetActive(true) then enables it already in place on the rig.
            instance.SetActive(false);
            Transform tr = instance.transform;
            tr.SetParent(rig, false);
            tr.localPosition = Vector3.zero;
            tr.localRotation = Quaternion.identity;
            instance.SetActive(true);

            // With includeInactive false, effects on inactive children are not simulated.
            instance.GetComponentsInChildren<UnityEngine.VFX.VisualEffect>(false, ScratchEffects);
            int count = ScratchEffects.Count;
            for (int i = 0; i < count; i++)
            {
                UnityEngine.VFX.VisualEffect effect = ScratchEffects[i];
                if (effect != null)
                {
                    // Four steps of 1/60 s advance each effect by about 0.067 s.
                    effect.Simulate(SimulateStepSeconds, SimulateSteps);
                }
            }
            // Clearing also keeps a nested call, if one happened, from seeing stale entries.
            ScratchEffects.Clear();     // references dropped here: the reusable list must never root an instance
        }

        /// <summary>Returns every instance shown since the last call.</summary>
        private static void Retire()
        {
            for (int i = _lentFrom; i < _next; i++)
            {
                BloodFXCreaturePrewarmStep step = Steps[i];
                try
                {
                    RetireStep(in step);
                }
                catch (Exception e)
                {
                    Warn("return", in step, e);
                }
            }
            _lentFrom = _next;
        }

        private static void RetireStep(in BloodFXCreaturePrewarmStep step)
        {
            switch (step.Item)
            {
                case BloodFXCreaturePrewarmItem.WoundGush:
                case BloodFXCreaturePrewarmItem.WoundSplash:
                    // Every planned wound step decrements this counter, even one whose Show
                    // returned early. The wound set goes back with true only after both the gush
                    // and the splash step have been retired. With drip they land on different
                    // frames, so the set stays lent across the frame in between.
                    _woundStepsLeft--;
                    BloodFXCreatureWound.PrewarmParkWoundSet();
                    if (_woundStepsLeft == 0)
                    {
                        _lentSplash = null;
                        BloodFXCreatureWound.PrewarmReturnWoundSet(true);
                    }
                    break;

                case BloodFXCreaturePrewarmItem.Slash:
                    BloodFXCreatureWound.PrewarmReturnSlash(step.Slot);
                    break;

                case BloodFXCreaturePrewarmItem.BodyMark:
                    DestroyBodyMark();
                    break;
            }
        }

        private static void Cancel(string reason)
        {
            // Retire has to come before Stop. Stop destroys the rig, so anything still shown must
            // first go back to its pool rather than be destroyed with it.
            Retire();
            Stop();
            BloodFXBootstrap.Trace("creature blood prewarm stopped: " + reason + ".");
        }

        private static void Finish()
        {
            Stop();
            // The first completed run logs the full summary. Later runs log only when they warmed
            // something new, with the counts marked "+".
            if (!_summaryLogged)
            {
                _summaryLogged = true;
                BloodFXBootstrap.Log?.LogInfo(LogPrefix + $"Creature blood prewarm ({_trigger}): " + Describe(""));
            }
            else if (_tally.Added > 0)
            {
                // A later run that warmed something new.
                BloodFXBootstrap.Log?.LogInfo(LogPrefix + $"Creature blood prewarm top-up ({_trigger}): " + Describe("+"));
            }
        }

        private static void Stop()
        {
            _running = false;
            _lentSplash = null;

            // Hands back any wound set still lent; the rig below is destroyed with anything left on it.
            try
            {
                // This covers a run cancelled between the gush and the splash step. Retire has
                // only counted down the steps already shown, so the set was never returned with
                // true.
                BloodFXCreatureWound.PrewarmReturnWoundSet(false);
            }
            catch (Exception e)
            {
                BloodFXBootstrap.Log?.LogWarning(LogPrefix
                    + $"Creature blood prewarm could not drop its unfinished wound set ({e.GetType().Name}: {e.Message}); "
                    + "the rig is destroyed with anything left on it.");
            }

            DestroyBodyMark();
            if (_rig != null)
            {
                UnityEngine.Object.Destroy(_rig);
            }
            _rig = null;
        }

        private static void DestroyBodyMark()
        {
            // The field is cleared first, so a second call from Stop after RetireStep does
            // nothing.
            GameObject mark = _bodyMark;
            _bodyMark = null;
            if (mark == null)
            {
                return;
            }

            // Deactivated before it is destroyed.
            mark.SetActive(false);
            // Object.Destroy only takes effect at the end of the frame, so the mark is hidden
            // before that.
            UnityEngine.Object.Destroy(mark);
        }

        /// <summary>Creates the hidden rig on demand, <see cref="RigDepth"/> below the elevator.</summary>
        private static Transform EnsureRig()
        {
            if (_rig != null)
            {
                return _rig.transform;
            }

            StartOfRound sor = StartOfRound.Instance;
            Transform elevator = sor != null ? sor.elevatorTransform : null;
            // With no round or elevator this falls back to the world origin, which puts the rig at
            // (0, -2000, 0).
            Vector3 well = (elevator != null ? elevator.position : Vector3.zero) + Vector3.down * RigDepth;

            _rig = new GameObject(RigName);
            // The rig survives scene loads. Each run destroys it in Stop and creates a fresh one
            // on its first batch.
            _rig.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(_rig);
            _rig.transform.SetPositionAndRotation(well, Quaternion.identity);
            return _rig.transform;
        }

        private static BloodFXCreaturePrewarmInputs ReadInputs(bool blood, bool wounds, int cap, bool available)
        {
            return new BloodFXCreaturePrewarmInputs(
                bloodEnabled: blood,
                woundsEnabled: wounds,
                bodyMarkCap: cap,
                gush: available && Has(BloodFXAssets.GushPrefabs),
                drip: available && Has(BloodFXAssets.GushDripPrefabs),
                splash: available && Has(BloodFXAssets.GushSplashPrefabs),
                slash: available && Has(BloodFXAssets.GushSlashPrefabs),
                body: available && BloodFXAssets.HasBodyPrefabs,
                slashSlots: 4,
                woundSetWarm: BloodFXCreatureWound.PrewarmWoundSetPooled,
                warmSlashSlots: WarmSlashMask(),
                bodyWarm: _bodyWarm);
        }

        private static int WarmSlashMask()
        {
            int mask = 0;
            // The slot count here must match the slashSlots passed in ReadInputs.
            for (int slot = 0; slot < 4; slot++)
            {
                if (BloodFXCreatureWound.PrewarmSlashMade(slot))
                {
                    mask |= 1 << slot;
                }
            }
            return mask;
        }

        /// <summary>The configured per-round cap — 0 disables the mark and its prewarm.</summary>
        private static int BodyMarkCap()
        {
            return BloodFXCreatureMarkRule.Cap(BloodFXBootstrap.CreatureBodyDecalCapValue);
        }

        private static bool Has(GameObject[] prefabs)
        {
            // Only the first prefab is checked. An empty or null array, or a null first entry,
            // counts as absent.
            return prefabs != null && prefabs.Length > 0 && prefabs[0] != null;
        }

        private static bool IsWoundStep(BloodFXCreaturePrewarmItem item)
        {
            return item == BloodFXCreaturePrewarmItem.WoundGush || item == BloodFXCreaturePrewarmItem.WoundSplash;
        }

        private static void Warn(string stage, in BloodFXCreaturePrewarmStep step, Exception e)
        {
            BloodFXBootstrap.Log?.LogWarning(LogPrefix
                + string.Format(
                    "Creature blood prewarm could not {0} {1} {2} ({3}: {4}); ",
                    stage, step.Item, step.Slot, e.GetType().Name, e.Message)
                + "the rest goes on, that part's first use may hitch.");
        }

        private static string Describe(string sign)
        {
            return string.Format(
                       "wound={0}{1} splash={2}{3} slash={4}{5} body={6}{7} ",
                       sign, _tally.Wound, sign, _tally.Splash, sign, _tally.Slash, sign, _tally.Body)
                + $"over {_tally.Frames} frame(s), at most {BloodFXCreaturePrewarmPlan.MaxActivationsPerFrame} per frame; "
                + "bundle open " + Ms(_tally.OpenTicks) + " ms, warm " + Ms(_tally.WorkTicks) + " ms.";
        }

        private static string Ms(long ticks)
        {
            // For example, 25,000 ticks at a 10,000,000 Hz timer are 2.5 ms.
            return ((double)ticks * 1000 / Stopwatch.Frequency).ToString("0.0");
        }

        private struct Tally
        {
            internal int Wound;
            internal int Splash;
            internal int Slash;
            internal int Body;
            internal int Frames;
            internal long OpenTicks;
            internal long WorkTicks;

            internal int Added => Wound + Splash + Slash + Body;
        }
    }

    /// <summary>
    /// The two round-start triggers, as postfixes: each asks for the creature prewarm after the original has run.
    /// </summary>
    [HarmonyPatch]
    internal static class BloodFXCreaturePrewarmPatches
    {
        [HarmonyPatch(typeof(StartOfRound), "Awake")]
        [HarmonyPostfix]
        private static void StartOfRoundAwakePostfix()
        {
            BloodFXCreaturePrewarm.Request(BloodFXCreaturePrewarm.TriggerAwake);
        }

        [HarmonyPatch(typeof(StartOfRound), "openingDoorsSequence")]
        [HarmonyPostfix]
        private static void OpeningDoorsSequencePostfix()
        {
            BloodFXCreaturePrewarm.Request(BloodFXCreaturePrewarm.TriggerDoors);
        }
    }

    /// <summary>What a warm-up step warms, in the order Build plans them.</summary>
    internal enum BloodFXCreaturePrewarmItem
    {
        WoundGush,
        WoundSplash,
        Slash,
        BodyMark
    }

    /// <summary>One planned warm-up step: what to warm, and the fixed-budget frame it is shown on.</summary>
    internal readonly struct BloodFXCreaturePrewarmStep
    {
        internal readonly BloodFXCreaturePrewarmItem Item;
        /// <summary>
        /// The slot is also passed to the lend and return calls, so a slash step goes back to the
        /// same slot it came from.
        /// </summary>
        internal readonly int Slot;          // a slash tier's pool slot; 0 for every other item
        internal readonly int Activations;   // what this step spends of the per-frame budget
        internal readonly int Frame;         // the fixed-budget frame the step is shown on

        internal BloodFXCreaturePrewarmStep(BloodFXCreaturePrewarmItem item, int slot, int activations, int frame)
        {
            Item = item;
            Slot = slot;
            Activations = activations;
            Frame = frame;
        }
    }

    /// <summary>What this client's current switches and asset set make worth warming — read once per request.</summary>
    internal readonly struct BloodFXCreaturePrewarmInputs
    {
        internal readonly bool BloodEnabled;    // the master switch
        internal readonly bool WoundsEnabled;   // creature wounds on
        internal readonly int BodyMarkCap;      // the clamped per-round cap: 0 means the mark never spawns
        internal readonly bool Gush;            // the matching prefab set is present
        internal readonly bool Drip;
        internal readonly bool Splash;
        internal readonly bool Slash;
        internal readonly bool Body;
        internal readonly int SlashSlots;       // how many slash slots to consider
        internal readonly bool WoundSetWarm;    // the wound set is already pooled
        internal readonly int WarmSlashSlots;   // slot bitmask: slots already made
        internal readonly bool BodyWarm;        // a body mark was already painted once

        internal BloodFXCreaturePrewarmInputs(bool bloodEnabled, bool woundsEnabled, int bodyMarkCap,
            bool gush, bool drip, bool splash, bool slash, bool body,
            int slashSlots, bool woundSetWarm, int warmSlashSlots, bool bodyWarm)
        {
            BloodEnabled = bloodEnabled;
            WoundsEnabled = woundsEnabled;
            BodyMarkCap = bodyMarkCap;
            Gush = gush;
            Drip = drip;
            Splash = splash;
            Slash = slash;
            Body = body;
            SlashSlots = slashSlots;
            WoundSetWarm = woundSetWarm;
            WarmSlashSlots = warmSlashSlots;
            BodyWarm = bodyWarm;
        }
    }

    /// <summary>The plan and its dependency rules, free of Unity.</summary>
    internal static class BloodFXCreaturePrewarmPlan
    {
        /// <summary>The fixed cost budget: activations per frame.</summary>
        internal const int MaxActivationsPerFrame = 2;

        /// <summary>Room for the steps that are not slashes: the gush, the splash and the body mark.</summary>
        internal const int FixedSteps = 3;

        /// <summary>Upper bound on slash slots, so each fits a bit of the warm-slot mask.</summary>
        internal const int MaxSlashSlots = 31;

        /// <summary>The largest plan a <paramref name="slashSlots"/> pool can have, for sizing a step buffer.</summary>
        internal static int MaxSteps(int slashSlots)
        {
            return FixedSteps + ClampSlots(slashSlots);
        }

        /// <summary>True when at least one of the tier's pools has something to gain: creature wounds on, or a body mark wanted.</summary>
        internal static bool Wanted(bool bloodEnabled, bool woundsEnabled, int bodyMarkCap)
        {
            return bloodEnabled && (woundsEnabled || bodyMarkCap > 0);
        }

        /// <summary>True when a run has work and the bundle is not open yet.</summary>
        internal static bool NeedsOpen(bool bloodEnabled, bool woundsEnabled, int bodyMarkCap, bool bundleLoaded)
        {
            return !bundleLoaded && Wanted(bloodEnabled, woundsEnabled, bodyMarkCap);
        }

        /// <summary>
        /// Fills <paramref name="steps"/> in order — gush, splash, the slashes in slot order, then the body
        /// mark — packing steps into frames at most <see cref="MaxActivationsPerFrame"/> activations deep,
        /// and returns how many it wrote. Inputs without an asset, or already warm, are skipped.
        /// </summary>
        internal static int Build(in BloodFXCreaturePrewarmInputs inputs, BloodFXCreaturePrewarmStep[] steps)
        {
            int count = 0;
            int frame = 0;
            int used = 0;
            if (!inputs.BloodEnabled)
            {
                return 0;
            }

            if (inputs.WoundsEnabled)
            {
                if (inputs.Gush && !inputs.WoundSetWarm)
                {
                    // The cost in budget units decides which frame the splash lands on. At 2 the
                    // gush fills a frame by itself.
                    int graft = inputs.Drip ? 2 : 1;          // the drip adds a second activation
                    Add(steps, ref count, ref frame, ref used, BloodFXCreaturePrewarmItem.WoundGush, 0, graft);
                    if (inputs.Splash)
                    {
                        Add(steps, ref count, ref frame, ref used, BloodFXCreaturePrewarmItem.WoundSplash, 0, 1);
                    }
                }

                if (inputs.Slash)
                {
                    int slots = ClampSlots(inputs.SlashSlots);
                    for (int slot = 0; slot < slots; slot++)
                    {
                        // A slot whose bit is set is skipped. For example, a mask of 0b0101 leaves
                        // only slots 1 and 3 to plan.
                        if ((inputs.WarmSlashSlots & (1 << slot)) != 0)
                        {
                            continue;     // made in an earlier round
                        }
                        Add(steps, ref count, ref frame, ref used, BloodFXCreaturePrewarmItem.Slash, slot, 1);
                    }
                }
            }

            if (inputs.BodyMarkCap > 0 && inputs.Body && !inputs.BodyWarm)
            {
                Add(steps, ref count, ref frame, ref used, BloodFXCreaturePrewarmItem.BodyMark, 0, 1);
            }

            return count;
        }

        /// <summary>How many fixed-budget frames the first <paramref name="count"/> steps span: the last step's frame, plus one.</summary>
        internal static int FrameCount(BloodFXCreaturePrewarmStep[] steps, int count)
        {
            // Zero or fewer steps span no frames. Otherwise the last step's frame plus one is
            // used, because Build assigns frames in nondecreasing order.
            return count <= 0 ? 0 : steps[count - 1].Frame + 1;
        }

        private static void Add(BloodFXCreaturePrewarmStep[] steps, ref int count, ref int frame, ref int used,
            BloodFXCreaturePrewarmItem item, int slot, int activations)
        {
            // A step only opens a new frame when the current one already holds something. A step
            // costing more than the budget therefore sits alone on a frame instead of leaving an
            // empty one before it. With drip, splash and all four slashes the frames are: gush(2)
            // | splash, slot 0 | slots 1, 2 | slot 3, body.
            if (used > 0 && used + activations > MaxActivationsPerFrame)
            {
                frame++;
                used = 0;
            }
            steps[count] = new BloodFXCreaturePrewarmStep(item, slot, activations, frame);
            count++;
            used += activations;
        }

        private static int ClampSlots(int slashSlots)
        {
            if (slashSlots < 0)
            {
                return 0;
            }
            return slashSlots > MaxSlashSlots ? MaxSlashSlots : slashSlots;
        }
    }

    /// <summary>
    /// A plain mirror of the live slash pool, with no Unity API: the same slots dealt round-robin, the same
    /// per-key repeat guard, and the renderer tint state that follows each slot.
    /// </summary>
    internal sealed class BloodFXCreatureSlashBook
    {
        internal const int PoolSize = 4;   // the round-robin modulus
        internal const double MinIntervalSeconds = 0.12;   // a repeat from one key inside this interval is refused
        internal const int TrackedKeys = 16;   // keys remembered at once

        private readonly bool[] _tinted = new bool[PoolSize];   // renderer tint state follows the slot, not the key
        private readonly int[] _keys = new int[TrackedKeys];
        private readonly double[] _times = new double[TrackedKeys];
        private int _keyCount;
        private int _next;

        /// <summary>
        /// A repeat from one key inside the interval is refused; otherwise the next slot is dealt and the key's
        /// clock reopens. A new key takes a free entry, and a full table reuses the stalest one. The tint step
        /// says whether the dealt slot's renderers must be tinted, cleared or left as they are.
        /// </summary>
        internal bool TryPlay(int key, double now, bool tinted, out int slot, out BloodFXRendererTintStep tintStep)
        {
            int known = IndexOf(key);
            // A refused play does not move the key's time or the slot rotation. The interval is
            // counted from the last accepted play: a key played at 1.00 is refused at 1.10 and
            // accepted at 1.13.
            if (known >= 0 && now - _times[known] < MinIntervalSeconds)
            {
                slot = -1;
                tintStep = BloodFXRendererTintStep.Leave;
                return false;
            }
            Remember(known, key, now);
            slot = _next;
            _next = (_next + 1) % PoolSize;
            // The slot's remembered tint is changed only on Apply or Clear. Leave keeps whatever
            // the slot's renderers last had, whichever key played it before.
            tintStep = BloodFXTintRule.RendererStep(tinted, _tinted[slot]);
            if (tintStep == BloodFXRendererTintStep.Apply)
            {
                _tinted[slot] = true;
            }
            else if (tintStep == BloodFXRendererTintStep.Clear)
            {
                _tinted[slot] = false;
            }
            return true;
        }

        /// <summary>Every key's clock reopens. The slot rotation is left where it is.</summary>
        internal void ResetKeys()
        {
            // Only the count is reset. Old entries are overwritten as keys arrive, and _tinted and
            // _next are kept.
            _keyCount = 0;
        }

        private int IndexOf(int key)
        {
            for (int i = 0; i < _keyCount; i++)
            {
                if (_keys[i] == key)
                {
                    return i;
                }
            }
            return -1;
        }

        private void Remember(int known, int key, double now)
        {
            int index = known;
            if (index < 0 && _keyCount < TrackedKeys)
            {
                index = _keyCount++;
            }
            else if (index < 0)
            {
                // The table is full here, so every one of the _keyCount entries is a candidate for
                // eviction.
                index = Stalest();
            }
            _keys[index] = key;
            _times[index] = now;
        }

        private int Stalest()
        {
            int oldest = 0;
            double oldestTime = _times[0];
            for (int i = 1; i < _keyCount; i++)
            {
                if (_times[i] < oldestTime)
                {
                    oldestTime = _times[i];
                    oldest = i;
                }
            }
            return oldest;
        }
    }

    /// <summary>When a wound's floor reading must be taken again.</summary>
    internal static class BloodFXCreatureWoundFloor
    {
        /// <summary>How far a victim must move before the floor is read again.</summary>
        internal const float RecheckDistance = 0.25f;

        /// <summary>The farthest a floor reading may lie.</summary>
        internal const float MaxDistance = 12f;

        /// <summary>
        /// True until the first reading exists; after it, only a victim that moved more than
        /// <see cref="RecheckDistance"/> needs a fresh reading.
        /// </summary>
        internal static bool NeedsRecheck(bool checkedBefore, float dx, float dy, float dz)
        {
            // Squared lengths avoid a square root. Moving (0.2, 0, 0.2) gives 0.08 > 0.0625, about
            // 0.28 m, so the floor is read again. The negated <= also makes a NaN offset need a
            // recheck.
            return !checkedBefore || !(dx * dx + dy * dy + dz * dz <= RecheckDistance * RecheckDistance);
        }
    }
}
