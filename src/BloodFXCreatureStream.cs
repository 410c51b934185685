/*
 * Drives one blood trail per wound key, with a static ledger deciding which trails may exist and
 * this component doing the Unity work. Begin asks the ledger for a start, then builds a persistent
 * driver object with chute particle systems and registers it in Active. Pulse runs a beat through
 * the ledger's TryPulse and applies the returned particles, level and decal. Each frame Update
 * polls the wound pose, runs the ledger's source and idle sweep once across all drivers, and sets
 * emission from the ledger's level. Keys the ledger reports as ended leave Active through
 * FadeEnded and fade out from Fading, while StopAll destroys everything at once.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace TelviVia.Experience.BloodFX;

/// <summary>
/// One creature wound's blood trail: a driver object carrying owned chute
/// particle systems, posed on the wound every frame and brightened by each
/// bleed beat. The ledger decides start, caps, idle timeout and eviction.
/// </summary>
internal sealed class BloodFXCreatureStream : MonoBehaviour
{
    /// <summary>
    /// The pure start, cap and idle decision.
    /// </summary>
    private static readonly BloodFXCreatureStreamLedger<Transform> Ledger = new();

    /// <summary>
    /// Live drivers by wound key, at most one per key: on a restart the ledger reports the old
    /// entry as ended, FadeEnded removes and fades its driver, and only then is the new one stored.
    /// </summary>
    private static readonly Dictionary<int, BloodFXCreatureStream> Active = new(32);
    /// <summary>
    /// Drivers that stopped emitting and wait on a delayed Destroy; kept so StopAll can cut their
    /// fade short, and removed again in OnDestroy.
    /// </summary>
    private static readonly List<BloodFXCreatureStream> Fading = new(8);
    /// <summary>
    /// Reused buffer the ledger appends ended keys to; it is cleared before each ledger call and by
    /// FadeEnded.
    /// </summary>
    private static readonly List<BloodFXCreatureStreamEnded> ScratchEnded = new(8);
    /// <summary>
    /// Snapshot used by StopAll so Active and Fading are already empty before any driver is
    /// destroyed.
    /// </summary>
    private static readonly List<BloodFXCreatureStream> ScratchDrivers = new(8);
    // Cached so the per-frame Tick allocates no delegate.
    private static readonly Func<Transform, bool> SourceAlive =
        static source => source != null;
    /// <summary>
    /// Frame of the last ledger Tick; -1 lets the first Update of any driver run it.
    /// </summary>
    private static int _tickedFrame = -1;

    private const string DriverObjectName = "TelviVia_BloodFXCreatureStream";
    private const string ChuteNameSuffix = "_CreatureStream";

    private readonly List<ParticleSystem> _systems = new(4);
    /// <summary>
    /// Authored rate-over-time per system, indexed like _systems.
    /// </summary>
    private float[] _authoredRates = Array.Empty<float>();
    /// <summary>
    /// Prefix offsets into _authoredBurstProbabilities, one longer than _systems: with 2 and 3
    /// bursts it holds {0,2,5}, so system 1 owns slots 2..4.
    /// </summary>
    private int[] _burstStarts = Array.Empty<int>();
    private float[] _authoredBurstProbabilities = Array.Empty<float>();
    /// <summary>
    /// NaN never compares equal, so the first ApplyLevel always writes the emission modules.
    /// </summary>
    private float _appliedLevel = float.NaN;
    private float _emissionMultiplier = BloodFXCreatureStreamSettings.DefaultEmissionMultiplier;
    private float _appliedMultiplier = float.NaN;
    private Color _tint = Color.clear;

    private int _key;
    private string? _label;
    private Transform? _sourceRoot;
    private BloodFXWoundPose? _pose;
    private float _scale;
    private Vector3 _origin;
    private Vector3 _direction;
    private int _beats;
    private int _decals;
    /// <summary>
    /// Set once a fade or immediate destroy has begun; Update, BeginFade and OnDestroy all check it
    /// so the ledger is not touched twice.
    /// </summary>
    private bool _ending;

    // ---- entry ------------------------------------------------------------

    /// <summary>
    /// The one gate. Enabled + chutes present + a usable wound become a live
    /// stream; anything else does nothing.
    /// </summary>
    internal static bool Begin(
        int key,
        Transform? sourceRoot,
        BloodFXWoundPose? pose,
        float scale,
        string label,
        Color tint)
    {
        // Read fresh on every call, so config changes apply to the next start.
        var settings = ReadSettings();
        var chuteAvailable = settings.Enabled && ChuteAvailable();
        var sourceAlive = sourceRoot != null;

        // Poll the pose only when the precheck passes.
        var origin = Vector3.zero;
        var direction = Vector3.forward;
        var poseValid = false;
        var viewerDistance = 0f;
        // Pose and viewer distance are only worked out when the quick refusal checks pass;
        // otherwise the ledger refuses on those checks before looking at the pose.
        if (BloodFXCreatureStreamLedger.Precheck(settings, chuteAvailable, sourceAlive) == BloodFXCreatureStreamRefusal.None)
        {
            poseValid = TryPollPose(pose, out origin, out direction)
                && BloodFXChuteRig.IsFinite(origin)
                && BloodFXChuteRig.IsFinite(direction);
            if (poseValid)
            {
                viewerDistance = BloodFXDirector.CreatureStreamViewerDistance(origin, out _);
            }
        }

        // A dead source gets id 0, which the ledger refuses before counting it.
        var sourceId = sourceAlive ? sourceRoot!.GetInstanceID() : 0;
        ScratchEnded.Clear();
        if (!Ledger.TryBegin(
                key, sourceId, sourceAlive ? sourceRoot : null, sourceAlive, poseValid, viewerDistance,
                Time.time, settings, chuteAvailable, ScratchEnded, out var refusal))
        {
            // Every refusal returns before the ledger removes anything, so this only clears the
            // buffer.
            FadeEnded(ScratchEnded);
            BloodFXBootstrap.Trace(
                $"creature stream REFUSED key={key} label='{label}' reason={refusal} " +
                $"open={Ledger.Count}/{settings.Max}.");
            return false;
        }

        // Fade the drivers the ledger evicted or restarted.
        FadeEnded(ScratchEnded);

        GameObject? driverObject = null;
        BloodFXCreatureStream? driver = null;
        try
        {
            driverObject = new GameObject(DriverObjectName);
            // The driver survives scene loads; only the ledger, End, StopAll or an outside Destroy
            // end it.
            UnityEngine.Object.DontDestroyOnLoad(driverObject);
            driver = driverObject.AddComponent<BloodFXCreatureStream>();
            driver._key = key;
            driver._label = label;
            driver._sourceRoot = sourceRoot;
            driver._pose = pose;
            // Non-finite scale becomes 1, and any scale is floored at 0.05, so 0.01 gives 0.05.
            driver._scale = Mathf.Max(0.05f, float.IsNaN(scale) || float.IsInfinity(scale) ? 1f : scale);
            driver._origin = origin;
            driver._direction = BloodFXChuteRig.Normalize(direction);
            driver._emissionMultiplier = settings.EmissionMultiplier;
            driver._tint = tint;
            BloodFXChuteRig.ApplyPose(driver.transform, driver._origin, driver._direction, driver._scale);

            var spawned = BloodFXChuteRig.Spawn(driver.transform, ChuteNameSuffix, driver._systems);
            // TryBegin has already added the entry, so it must be ended here; _ending keeps Update
            // and OnDestroy from acting before the object is gone.
            if (spawned == 0)
            {
                Ledger.End(key);
                driver._ending = true;
                UnityEngine.Object.Destroy(driverObject);
                BloodFXBootstrap.Trace(
                    $"creature stream REFUSED key={key} label='{label}' " +
                    $"reason={BloodFXCreatureStreamRefusal.Unavailable} (no chute particle systems).");
                return false;
            }

            driver.ApplyRendererTint();
            // Must run after Spawn fills _systems and before ApplyLevel, which overwrites the very
            // rates and probabilities it records.
            driver.CaptureAuthoredEmission();
            // A new entry has no beat yet, so this is the idle drip level of 0.08.
            driver.ApplyLevel(Ledger.EmissionLevel(key, Time.time));
            Active[key] = driver;

            BloodFXBootstrap.Trace(
                $"creature stream START key={key} label='{label}' creature={sourceId} scale={driver._scale:0.##} " +
                $"tint=({tint.r:0.##},{tint.g:0.##},{tint.b:0.##},{tint.a:0.##}) " +
                $"origin={BloodFXDirector.Format(origin)} dir={BloodFXDirector.Format(driver._direction)} " +
                $"prefabs={spawned} systems={driver._systems.Count} viewerDist={viewerDistance:0.#}m " +
                $"open={Ledger.Count}/{settings.Max} creatureOpen={Ledger.CountFor(sourceId)}/{settings.PerCreature}.");
            return true;
        }
        catch (Exception ex)
        {
            // Removes the key only when it points at this half-built driver, then drops the ledger
            // entry TryBegin added.
            if (Active.TryGetValue(key, out var stale) && stale == driver)
            {
                Active.Remove(key);
            }
            Ledger.End(key);
            if (driver != null)
            {
                driver._ending = true;
            }
            if (driverObject != null)
            {
                UnityEngine.Object.Destroy(driverObject);
            }
            // With no log configured the failure is silent.
            BloodFXBootstrap.Log?.LogWarning(
                $"[TelviVia.BloodFX] creature stream key={key} label='{label}' failed to start " +
                $"({ex.GetType().Name}: {ex.Message}); it is not shown.");
            return false;
        }
    }

    /// <summary>
    /// Brightens the one live trail for this wound; never creates one and
    /// never adds a second.
    /// </summary>
    internal static void Pulse(int key, float intensity)
    {
        // A pulse never starts a stream; an unknown key or a destroyed driver is ignored.
        if (Active.Count == 0 || !Active.TryGetValue(key, out var driver) || driver == null)
        {
            return;
        }

        var viewerDistance = BloodFXDirector.CreatureStreamViewerDistance(driver._origin, out var viewerInRange);
        // Refreshed before TryPulse because the decal decision ranks streams by this distance.
        Ledger.UpdateDistance(key, viewerDistance);
        var settings = ReadSettings();
        if (!Ledger.TryPulse(
                key, intensity, Time.time, UnityEngine.Random.value, viewerInRange, settings, out var beat))
        {
            return;
        }

        // Refreshing the multiplier makes ApplyLevel rewrite emission when the setting changed
        // since start.
        driver._emissionMultiplier = settings.EmissionMultiplier;
        driver.ApplyBeat(in beat);
    }

    /// <summary>
    /// The wound stopped: new emission is shut off and the surviving
    /// particles fade out.
    /// </summary>
    internal static void End(int key, string reason)
    {
        // Unknown keys are ignored; a destroyed driver is still removed from Active and the ledger
        // but has nothing to fade.
        if (Active.Count == 0 || !Active.TryGetValue(key, out var driver))
        {
            return;
        }

        Active.Remove(key);
        Ledger.End(key);
        if (driver != null)
        {
            driver.BeginFade(reason);
        }
    }

    /// <summary>
    /// Tears every live and fading stream down at once, without a fade.
    /// </summary>
    internal static void StopAll(string reason)
    {
        // No ended list is given because the drivers are torn down directly below.
        Ledger.ClearAll(reason, null);
        ScratchDrivers.Clear();
        foreach (var driver in Active.Values)
        {
            ScratchDrivers.Add(driver);
        }

        Active.Clear();
        foreach (var driver in ScratchDrivers)
        {
            if (driver != null)
            {
                driver.DestroyNow(reason);
            }
        }

        ScratchDrivers.Clear();
        // Fading drivers already have a delayed Destroy; destroying them now skips the rest of
        // their fade.
        ScratchDrivers.AddRange(Fading);
        Fading.Clear();
        foreach (var driver in ScratchDrivers)
        {
            if (driver != null)
            {
                UnityEngine.Object.Destroy(driver.gameObject);
            }
        }

        ScratchDrivers.Clear();
    }

    // ---- driving ----------------------------------------------------------

    private void Update()
    {
        // Ending drivers neither poll nor drive the ledger, so Tick runs only while at least one
        // driver is still open.
        if (_ending)
        {
            return;
        }
        var now = Time.time;

        // The ledger batch is process-wide; run its idle checks once per frame
        // no matter how many wounds these drivers belong to.
        if (_tickedFrame != Time.frameCount)
        {
            _tickedFrame = Time.frameCount;
            ScratchEnded.Clear();
            // Ends entries whose Transform was destroyed or that went 30 seconds without a pulse:
            // a stream started at t=10 and never pulsed ends at t=40.
            Ledger.Tick(now, SourceAlive, ScratchEnded);
            FadeEnded(ScratchEnded);
            // FadeEnded may just have ended this driver itself.
            if (_ending)
            {
                return;
            }
        }

        var poll = TryPollPose(_pose, out var origin, out var direction);
        // The poll can end this stream re-entrantly.
        if (_ending)
        {
            return;
        }
        // A false poll, including a pose callback that threw, means the wound is gone.
        if (!poll)
        {
            // The pose source is gone; end the stream.
            if (Active.TryGetValue(_key, out var live) && live == this)
            {
                End(_key, BloodFXCreatureStreamLedger.ReasonPoseLost);
            }
            else
            {
                // This driver is no longer the one registered under its key, so it fades without
                // ending a ledger entry the key may now belong to.
                BeginFade(BloodFXCreatureStreamLedger.ReasonPoseLost);
            }
            return;
        }

        // A non-finite origin keeps the last good one.
        if (BloodFXChuteRig.IsFinite(origin))
        {
            _origin = origin;
        }
        // Directions shorter than 0.01 or non-finite are ignored so normalizing cannot produce
        // garbage.
        if (direction.sqrMagnitude > 0.0001f && BloodFXChuteRig.IsFinite(direction))
        {
            _direction = direction.normalized;
        }
        BloodFXChuteRig.ApplyPose(transform, _origin, _direction, _scale);

        var viewerDistance = BloodFXDirector.CreatureStreamViewerDistance(_origin, out _);
        Ledger.UpdateDistance(_key, viewerDistance);
        // After a full beat the level falls linearly, 0.5 at 0.175 s, and rests at 0.08 from about
        // 0.32 s on; unchanged levels make ApplyLevel write nothing.
        ApplyLevel(Ledger.EmissionLevel(_key, now));
    }

    /// <summary>
    /// Destroyed from outside while still open: the ledger entry goes too.
    /// </summary>
    private void OnDestroy()
    {
        Fading.Remove(this);
        // Only an open, still-registered driver owns a ledger entry to end; ending drivers had
        // theirs removed already.
        if (!_ending && Active.TryGetValue(_key, out var driver) && driver == this)
        {
            Active.Remove(_key);
            Ledger.End(_key);
        }
    }

    private void ApplyBeat(in BloodFXCreatureStreamBeat beat)
    {
        _beats++;
        ApplyLevel(beat.Level);

        // Spread the beat's particles evenly over the systems.
        var scale = Mathf.Max(0.01f, BloodFXBootstrap.IntensityMultiplier?.Value ?? 1f);
        // The ledger's count is 24 times intensity times the emission multiplier, for example 0.5
        // and 4 give 48, then scaled again by the global intensity setting floored at 0.01.
        var particles = Mathf.RoundToInt(beat.Particles * scale);
        var used = _systems.Count;
        if (particles > 0 && used > 0)
        {
            // Splits as evenly as possible with the first systems taking the remainder: 10 over 3
            // systems gives 4, 3, 3.
            var share = particles / used;
            var remainder = particles % used;
            for (var i = 0; i < used; i++)
            {
                var extra = share + (i < remainder ? 1 : 0);
                var system = _systems[i];
                if (extra > 0 && system != null)
                {
                    system.Emit(extra);
                }
            }
        }

        if (beat.PlaceDecal)
        {
            // Turns a destroyed Transform, which Unity compares equal to null, into a real null.
            var source = _sourceRoot != null ? _sourceRoot : null;
            _decals += BloodFXDirector.EmitCreatureStreamDecal(
                _key, source, _origin, _direction, beat.Intensity, 1, _tint);
        }
    }

    /// <summary>
    /// Rate and burst probability of every emission module, exactly once. The
    /// emission level is then the only thing that ever writes either.
    /// </summary>
    private void CaptureAuthoredEmission()
    {
        // Reads every system's rate and every burst's probability into flat arrays once, so later
        // levels always scale the authored values and never compound on earlier writes.
        var count = _systems.Count;
        _authoredRates = new float[count];
        _burstStarts = new int[count + 1];
        var total = 0;
        for (var i = 0; i < count; i++)
        {
            var emission = _systems[i].emission;
            _authoredRates[i] = emission.rateOverTimeMultiplier;
            _burstStarts[i] = total;
            total += emission.burstCount;
        }

        _burstStarts[count] = total;
        _authoredBurstProbabilities = new float[total];
        for (var i = 0; i < count; i++)
        {
            var emission = _systems[i].emission;
            for (var b = _burstStarts[i]; b < _burstStarts[i + 1]; b++)
            {
                _authoredBurstProbabilities[b] = emission.GetBurst(b - _burstStarts[i]).probability;
            }
        }
    }

    private void ApplyRendererTint()
    {
        if (!BloodFXTint.IsTinted(_tint))
        {
            return;
        }

        var count = _systems.Count;
        for (var i = 0; i < count; i++)
        {
            var system = _systems[i];
            if (system != null && system.TryGetComponent<ParticleSystemRenderer>(out var renderer))
            {
                BloodFXTint.ApplyParticleTint(renderer, _tint);
            }
        }
    }

    private void ApplyLevel(float level)
    {
        // Skips the module writes when neither the level nor the multiplier changed since the last
        // call.
        if (level == _appliedLevel && _emissionMultiplier == _appliedMultiplier)
        {
            return;
        }

        _appliedLevel = level;
        _appliedMultiplier = _emissionMultiplier;
        // The rate becomes the authored rate times level times multiplier: 20 at level 0.08 and
        // multiplier 4 gives 6.4.
        var scale = BloodFXCreatureStreamLedger.RateScale(level, _emissionMultiplier);
        var count = _systems.Count;
        for (var i = 0; i < count; i++)
        {
            var system = _systems[i];
            if (system == null)
            {
                continue;
            }

            var emission = system.emission;
            emission.rateOverTimeMultiplier = _authoredRates[i] * scale;
            var start = _burstStarts[i];
            var end = _burstStarts[i + 1];
            for (var b = start; b < end; b++)
            {
                var burst = emission.GetBurst(b - start);
                // Probability is scaled the same way but capped at 1: 0.5 at level 0.08 and
                // multiplier 4 gives 0.16.
                burst.probability = BloodFXCreatureStreamLedger.BurstProbability(
                    _authoredBurstProbabilities[b], level, _emissionMultiplier);
                // Burst is a struct copy, so the change only takes effect once it is written back.
                emission.SetBurst(b - start, burst);
            }
        }
    }

    private void BeginFade(string reason)
    {
        if (_ending)
        {
            return;
        }

        // Set first so any re-entrant End or FadeEnded call returns at once.
        _ending = true;
        TraceEnd(reason);

        var drain = 0f;
        var count = _systems.Count;
        for (var i = 0; i < count; i++)
        {
            var system = _systems[i];
            if (system == null)
            {
                continue;
            }

            // The drain is the longest start lifetime over all systems.
            drain = Mathf.Max(drain, LongestLifetime(system.main.startLifetime));
            // Stops new emission while the particles already alive keep simulating.
            system.Stop(false, ParticleSystemStopBehavior.StopEmitting);
        }

        // Speed the survivors up so they run out inside the end drain.
        var playRate = BloodFXCreatureStreamLedger.EndPlayRate(drain);
        if (playRate != 1f)
        {
            for (var i = 0; i < count; i++)
            {
                var system = _systems[i];
                if (system != null)
                {
                    var main = system.main;
                    main.simulationSpeed *= playRate;
                }
            }
        }

        Fading.Add(this);
        // The object is destroyed after the drain, capped at 0.6 s, so a 1.5 s drain is cut to 0.6
        // s.
        UnityEngine.Object.Destroy(gameObject, Mathf.Clamp(drain, 0f, BloodFXCreatureStreamLedger.EndFadeSeconds));
    }

    /// <summary>
    /// The longest any particle can live on its own; curve modes use the stored
    /// constants as a ceiling rather than sampling the 0..1 curve.
    /// </summary>
    private static float LongestLifetime(ParticleSystem.MinMaxCurve lifetime) => lifetime.mode switch
    {
        ParticleSystemCurveMode.Constant => lifetime.constant,
        ParticleSystemCurveMode.TwoConstants => lifetime.constantMax,
        _ => lifetime.curveMultiplier,
    };

    private void DestroyNow(string reason)
    {
        // The end is traced only once, even when a fading driver is destroyed by StopAll.
        if (!_ending)
        {
            _ending = true;
            TraceEnd(reason);
        }
        UnityEngine.Object.Destroy(gameObject);
    }

    private void TraceEnd(string reason)
    {
        BloodFXBootstrap.Trace(
            $"creature stream END key={_key} label='{_label}' beats={_beats} decals={_decals} reason={reason}.");
    }

    /// <summary>
    /// Drop ended ids that still point at a driver; the driver dies with them.
    /// </summary>
    private static void FadeEnded(List<BloodFXCreatureStreamEnded> ended)
    {
        // Keys no longer in Active are skipped; keys still there are removed and their drivers
        // faded with the ledger's reason.
        for (var i = 0; i < ended.Count; i++)
        {
            var stale = ended[i];
            if (Active.TryGetValue(stale.Key, out var driver))
            {
                Active.Remove(stale.Key);
                if (driver != null)
                {
                    driver.BeginFade(stale.Reason);
                }
            }
        }
        // Always cleared so the shared buffer starts empty for the next ledger call.
        ended.Clear();
    }

    private static bool TryPollPose(BloodFXWoundPose? pose, out Vector3 origin, out Vector3 direction)
    {
        // Fixed defaults so callers see zero and forward whenever the poll fails.
        origin = Vector3.zero;
        direction = Vector3.forward;
        if (pose == null)
        {
            return false;
        }

        try
        {
            // An exception from the pose callback is traced and reported as a lost pose instead of
            // escaping into Begin or Update.
            return pose(out origin, out direction);
        }
        catch (Exception ex)
        {
            BloodFXBootstrap.Trace($"creature stream pose threw {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }

    private static bool ChuteAvailable()
    {
        if (!BloodFXAssets.IsAvailable)
        {
            return false;
        }

        // At least one chute prefab is required for a stream to start.
        var prefabs = BloodFXAssets.ChutePrefabs;
        return prefabs != null && prefabs.Length != 0;
    }

    // ---- config -----------------------------------------------------------

    private static BloodFXCreatureStreamSettings ReadSettings() => new(
        (BloodFXBootstrap.Enabled?.Value ?? false)
            && (BloodFXBootstrap.CreatureStreamsEnabled?.Value ?? true),
        BloodFXBootstrap.CreatureStreamsPerCreature?.Value
            ?? BloodFXCreatureStreamSettings.MaxPerCreature,
        BloodFXBootstrap.CreatureStreamsMax?.Value
            ?? BloodFXCreatureStreamSettings.MaxMax,
        BloodFXBootstrap.CreatureStreamDecalStreams?.Value
            ?? BloodFXCreatureStreamSettings.MaxMax,
        BloodFXBootstrap.CreatureStreamEmissionMultiplier?.Value
            ?? BloodFXCreatureStreamSettings.DefaultEmissionMultiplier);
}
