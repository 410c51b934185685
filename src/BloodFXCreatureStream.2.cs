using System;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace TelviVia.Experience.BloodFX;

/// <summary>
/// One open creature wound: instantiated chutes on an unparented driver, posed from a polled
/// wound pose. Nothing is cached across frames except this driver reference, which is always
/// checked for null.
/// </summary>
internal sealed class BloodFXCreatureStream : MonoBehaviour
{
    private const string DriverObjectName = "TelviVia_BloodFXCreatureStream";
    private const string ChuteNameSuffix = "_CreatureStream";

    private readonly List<ParticleSystem> _systems = new List<ParticleSystem>(4);
    private int _key;
    private string _label;
    /// <summary>The creature transform, handed to decal placement.</summary>
    private Transform _sourceRoot;
    /// <summary>Polled source pose. A delegate, not a transform, by design.</summary>
    private BloodFXWoundPose _pose;
    private float _scale;
    private Vector3 _origin;
    private Vector3 _direction;
    /// <summary>Authored constant rate per system, captured once before anything scales it.</summary>
    private float[] _authoredRates = Array.Empty<float>();
    /// <summary>First burst index per system, plus a sentinel at the end (CSR layout).</summary>
    private int[] _burstStarts = Array.Empty<int>();
    /// <summary>Authored per-burst probability, flattened with the same CSR layout.</summary>
    private float[] _authoredBurstProbabilities = Array.Empty<float>();
    private float _appliedLevel = float.NaN;
    private float _emissionMultiplier = BloodFXCreatureStreamSettings.DefaultEmissionMultiplier;
    private float _appliedMultiplier = float.NaN;
    private bool _ending;
    private int _beats;
    private int _decals;

    /// <summary>
    /// Transform is the ledger's source type; SourceAlive decides when a source counts as gone.
    /// </summary>
    private static readonly BloodFXCreatureStreamLedger<Transform> Ledger =
        new BloodFXCreatureStreamLedger<Transform>();
    private static readonly Dictionary<int, BloodFXCreatureStream> Active =
        new Dictionary<int, BloodFXCreatureStream>(32);
    /// <summary>Instances that have left the ledger but are still fading their systems out.</summary>
    private static readonly List<BloodFXCreatureStream> Fading = new List<BloodFXCreatureStream>(8);
    /// <summary>
    /// Reused buffer the ledger writes ended entries into; <see cref="FadeEnded"/> fades their
    /// drivers and clears it.
    /// </summary>
    private static readonly List<BloodFXCreatureStreamEnded> ScratchEnded =
        new List<BloodFXCreatureStreamEnded>(8);
    private static readonly List<BloodFXCreatureStream> ScratchDrivers =
        new List<BloodFXCreatureStream>(8);
    /// <summary>
    /// This uses Unity's overloaded null check, so a destroyed Transform counts as dead.
    /// </summary>
    private static readonly Func<Transform, bool> SourceAlive = static source => source != null;
    /// <summary>
    /// Update runs on every driver, but this frame stamp makes the ledger tick only once per frame
    /// across all of them.
    /// </summary>
    private static int _tickedFrame = -1;

    internal static bool Begin(
        int key,
        Transform sourceRoot,
        BloodFXWoundPose pose,
        float scale,
        string label)
    {
        BloodFXCreatureStreamSettings settings = ReadSettings();
        bool chuteAvailable = settings.Enabled && ChuteAvailable();
        bool hasSource = sourceRoot != null;

        // Poll the pose only once the precheck passes, so disabled, missing-asset and
        // source-less wounds are refused for that reason rather than for their pose.
        Vector3 origin = Vector3.zero;
        Vector3 direction = Vector3.forward;
        bool posed = false;
        float viewerDistance = 0f;
        // Only when the precheck passes does the pose poll; otherwise posed stays false and the
        // ledger reports the precheck refusal.
        if (BloodFXCreatureStreamLedger.Precheck(settings, chuteAvailable, hasSource) == BloodFXCreatureStreamRefusal.None)
        {
            posed = TryPollPose(pose, out origin, out direction)
                && BloodFXChuteRig.IsFinite(origin)
                && BloodFXChuteRig.IsFinite(direction);
            if (posed)
                viewerDistance = BloodFXDirector.CreatureStreamViewerDistance(origin, out bool _);
        }

        int creatureId = hasSource ? sourceRoot.GetInstanceID() : 0;
        // The ledger may end other streams while admitting this one, for example by restart or far
        // eviction. Their drivers fade right after.
        ScratchEnded.Clear();
        bool begun = Ledger.TryBegin(
            key,
            creatureId,
            hasSource ? sourceRoot : null,
            hasSource,
            posed,
            viewerDistance,
            UnityEngine.Time.time,
            settings,
            chuteAvailable,
            ScratchEnded,
            out BloodFXCreatureStreamRefusal refusal);
        FadeEnded(ScratchEnded);

        // The refusal reason comes from the ledger, which counts open streams against Max and
        // PerCreature.
        if (!begun)
        {
            BloodFXBootstrap.Trace(
                $"creature stream REFUSED key={key} label='{label}' reason={refusal} "
                + $"open={Ledger.Count}/{settings.Max}.");
            return false;
        }

        GameObject driverObject = null;
        BloodFXCreatureStream driver = null;
        try
        {
            // Unparented and carried by DontDestroyOnLoad: a creature can be destroyed while
            // its stream is still dripping. The driver follows the polled pose for as long as
            // it can and fades when it cannot.
            driverObject = new GameObject(DriverObjectName);
            UnityEngine.Object.DontDestroyOnLoad(driverObject);

            driver = driverObject.AddComponent<BloodFXCreatureStream>();
            driver._key = key;
            driver._label = label;
            driver._sourceRoot = sourceRoot;
            driver._pose = pose;
            // Scale about the spawn transform relative to 1; a non-finite value falls back to 1
            // and the result is clamped away from zero.
            driver._scale = Mathf.Max(0.05f, float.IsNaN(scale) || float.IsInfinity(scale) ? 1f : scale);
            driver._origin = origin;
            driver._direction = BloodFXChuteRig.Normalize(direction);
            driver._emissionMultiplier = settings.EmissionMultiplier;
            // The driver is posed before chutes are spawned under it, so their first particles
            // start at the wound.
            BloodFXChuteRig.ApplyPose(driver.transform, driver._origin, driver._direction, driver._scale);

            int spawned = BloodFXChuteRig.Spawn(driver.transform, ChuteNameSuffix, driver._systems);
            // The ledger already admitted the key, so it must be ended here or the slot stays
            // taken. _ending stops Update and OnDestroy from acting again.
            if (spawned == 0)
            {
                Ledger.End(key);
                driver._ending = true;
                UnityEngine.Object.Destroy(driverObject);
                BloodFXBootstrap.Trace(
                    $"creature stream REFUSED key={key} label='{label}' reason={BloodFXCreatureStreamRefusal.Unavailable} "
                    + "(no chute particle systems).");
                return false;
            }

            // The capture must come before ApplyLevel, or the scaled values would be stored as
            // authored ones.
            driver.CaptureAuthoredEmission();
            driver.ApplyLevel(Ledger.EmissionLevel(key, UnityEngine.Time.time));
            // Active is published last, so the catch only has to remove it when this attempt got
            // that far.
            Active[key] = driver;

            BloodFXBootstrap.Trace(
                $"creature stream START key={key} label='{label}' creature={creatureId} "
                + $"scale={driver._scale:0.##} "
                + $"origin={BloodFXDirector.Format(origin)} dir={BloodFXDirector.Format(driver._direction)} "
                + $"prefabs={spawned} systems={driver._systems.Count} "
                + $"viewerDist={viewerDistance:0.#}m "
                + $"open={Ledger.Count}/{settings.Max} "
                + $"creatureOpen={Ledger.CountFor(creatureId)}/{settings.PerCreature}.");
            return true;
        }
        catch (Exception exception)
        {
            // A failure here must not disable the rest of the mod. Undo everything this
            // attempt created, so no half-started driver keeps running.
            if (Active.TryGetValue(key, out BloodFXCreatureStream published) && published == driver)
                Active.Remove(key);
            Ledger.End(key);
            if (driver != null)
                driver._ending = true;
            if (driverObject != null)
                UnityEngine.Object.Destroy(driverObject);
            BloodFXBootstrap.Log?.LogWarning(
                $"[TelviVia.BloodFX] creature stream key={key} label='{label}' failed to start "
                + $"({exception.GetType().Name}: {exception.Message}); it is not shown.");
            return false;
        }
    }

    internal static void Pulse(int key, float intensity)
    {
        // A destroyed driver still stored in Active is skipped through Unity's null check.
        if (Active.Count == 0 || !Active.TryGetValue(key, out BloodFXCreatureStream driver) || driver == null)
            return;

        // Refresh the viewer distance the ledger keeps for this wound.
        float distance = BloodFXDirector.CreatureStreamViewerDistance(driver._origin, out bool viewerClose);
        Ledger.UpdateDistance(key, distance);

        BloodFXCreatureStreamSettings settings = ReadSettings();
        if (!Ledger.TryPulse(
            key,
            intensity,
            UnityEngine.Time.time,
            Random.value,
            viewerClose,
            settings,
            out BloodFXCreatureStreamBeat beat))
        {
            return;
        }

        // The multiplier is refreshed from config on each beat, so a config change shows on the
        // next pulse.
        driver._emissionMultiplier = settings.EmissionMultiplier;
        driver.ApplyBeat(beat);
    }

    internal static void End(int key, string reason)
    {
        // A missing key is a no-op, which makes End idempotent.
        if (Active.Count == 0 || !Active.TryGetValue(key, out BloodFXCreatureStream driver))
            return;
        Active.Remove(key);
        Ledger.End(key);
        if (driver != null)
            driver.BeginFade(reason);
    }

    /// <summary>
    /// Drivers are copied out first because DestroyNow and OnDestroy change Active and Fading
    /// during iteration. Fading drivers are cut short instead of finishing their fade.
    /// </summary>
    internal static void StopAll(string reason)
    {
        Ledger.ClearAll(reason, null);
        ScratchDrivers.Clear();
        foreach (KeyValuePair<int, BloodFXCreatureStream> entry in Active)
            ScratchDrivers.Add(entry.Value);
        Active.Clear();
        for (int i = 0; i < ScratchDrivers.Count; i++)
        {
            if (ScratchDrivers[i] != null)
                ScratchDrivers[i].DestroyNow(reason);
        }
        ScratchDrivers.Clear();
        ScratchDrivers.AddRange(Fading);
        Fading.Clear();
        for (int i = 0; i < ScratchDrivers.Count; i++)
        {
            if (ScratchDrivers[i] != null)
                UnityEngine.Object.Destroy(ScratchDrivers[i].gameObject);
        }
        ScratchDrivers.Clear();
    }

    private void Update()
    {
        // A fading driver keeps its particles but no longer follows the pose or the ledger.
        if (_ending)
            return;
        float now = UnityEngine.Time.time;

        if (_tickedFrame != UnityEngine.Time.frameCount)
        {
            _tickedFrame = UnityEngine.Time.frameCount;
            ScratchEnded.Clear();
            Ledger.Tick(now, SourceAlive, ScratchEnded);
            FadeEnded(ScratchEnded);
            // The tick may have ended this very driver through FadeEnded.
            if (_ending)
                return;
        }

        // A throwing pose is a gone wound exactly like a null one.
        bool posed = TryPollPose(_pose, out Vector3 polledOrigin, out Vector3 polledDirection);
        // The pose delegate can reenter and end this stream.
        if (_ending)
            return;
        if (!posed)
        {
            // When the key now belongs to a newer driver, this one only fades and leaves that
            // driver's ledger entry alone.
            if (Active.TryGetValue(_key, out BloodFXCreatureStream current)
                && current == (BloodFXCreatureStream)this)
            {
                End(_key, BloodFXCreatureStreamLedger.ReasonPoseLost);
            }
            else
            {
                BeginFade(BloodFXCreatureStreamLedger.ReasonPoseLost);
            }
            return;
        }

        // A non-finite origin holds the last good one — `driver.position` must never be NaN.
        if (BloodFXChuteRig.IsFinite(polledOrigin))
            _origin = polledOrigin;
        // A degenerate direction keeps the last good one instead of snapping to forward.
        if (polledDirection.sqrMagnitude > 0.0001f && BloodFXChuteRig.IsFinite(polledDirection))
            _direction = polledDirection.normalized;
        BloodFXChuteRig.ApplyPose(transform, _origin, _direction, _scale);

        Ledger.UpdateDistance(_key, BloodFXDirector.CreatureStreamViewerDistance(_origin, out bool _));
        // ApplyLevel returns early when the level and multiplier are unchanged, so this per-frame
        // call is cheap between beats.
        ApplyLevel(Ledger.EmissionLevel(_key, now));
    }

    private void OnDestroy()
    {
        // Destroyed outside our own path (scene unload): drop the index entry if it still
        // points here.
        Fading.Remove(this);
        // _ending is set on every path of our own, so here only an external destroy cleans up.
        if (_ending)
            return;
        if (Active.TryGetValue(_key, out BloodFXCreatureStream current) && current == (BloodFXCreatureStream)this)
        {
            Active.Remove(_key);
            Ledger.End(_key);
        }
    }

    private void ApplyBeat(in BloodFXCreatureStreamBeat beat)
    {
        _beats++;
        ApplyLevel(beat.Level);

        float detail = Mathf.Max(0.01f, BloodFXBootstrap.IntensityMultiplier?.Value ?? 1f);
        // Example: 24 particles at detail 0.5 gives 12.
        int totalParticles = Mathf.RoundToInt(beat.Particles * detail);
        int systemCount = _systems.Count;
        if (totalParticles > 0 && systemCount > 0)
        {
            // Split a beat across the chutes instead of emitting the whole count into each,
            // so a beat on an N-chute prefab is one heavier drip rather than an N-times hit.
            int perSystem = totalParticles / systemCount;
            int remainder = totalParticles % systemCount;
            for (int i = 0; i < systemCount; i++)
            {
                int count = perSystem + (i < remainder ? 1 : 0);
                ParticleSystem system = _systems[i];
                if (count > 0 && system != null)
                    system.Emit(count);
            }
        }

        if (beat.PlaceDecal)
        {
            // The conditional maps a destroyed Transform, which only compares equal to null, to a
            // real null.
            Transform source = _sourceRoot != null ? _sourceRoot : null;
            _decals += BloodFXDirector.EmitCreatureStreamDecal(
                _key, source, _origin, _direction, beat.Intensity, 1);
        }
    }

    /// <summary>Captures the authored emission once, before anything scales it.</summary>
    private void CaptureAuthoredEmission()
    {
        int systemCount = _systems.Count;
        _authoredRates = new float[systemCount];
        // The sentinel lets system i's bursts be read as [starts[i], starts[i+1]) without a bounds
        // check. Example: burst counts 2,0,1 give 0,2,2,3.
        _burstStarts = new int[systemCount + 1];
        int burstTotal = 0;
        for (int i = 0; i < systemCount; i++)
        {
            ParticleSystem.EmissionModule emission = _systems[i].emission;
            _authoredRates[i] = emission.rateOverTimeMultiplier;
            _burstStarts[i] = burstTotal;
            burstTotal += emission.burstCount;
        }
        _burstStarts[systemCount] = burstTotal;

        _authoredBurstProbabilities = new float[burstTotal];
        for (int i = 0; i < systemCount; i++)
        {
            ParticleSystem.EmissionModule emission = _systems[i].emission;
            for (int burst = _burstStarts[i]; burst < _burstStarts[i + 1]; burst++)
                _authoredBurstProbabilities[burst] = emission.GetBurst(burst - _burstStarts[i]).probability;
        }
    }

    /// <summary>Scales every authored rate and burst probability by the current level.</summary>
    private void ApplyLevel(float level)
    {
        // NaN initial values never compare equal, so the first call always applies.
        if (level == _appliedLevel && _emissionMultiplier == _appliedMultiplier)
            return;
        _appliedLevel = level;
        _appliedMultiplier = _emissionMultiplier;

        // Rates are written from the captured authored values rather than the current ones, so
        // repeated scaling does not compound.
        float rateScale = BloodFXCreatureStreamLedger.RateScale(level, _emissionMultiplier);
        for (int i = 0; i < _systems.Count; i++)
        {
            ParticleSystem system = _systems[i];
            if (system == null)
                continue;
            ParticleSystem.EmissionModule emission = system.emission;
            emission.rateOverTimeMultiplier = _authoredRates[i] * rateScale;
            int first = _burstStarts[i];
            int end = _burstStarts[i + 1];
            for (int burst = first; burst < end; burst++)
            {
                ParticleSystem.Burst value = emission.GetBurst(burst - first);
                value.probability = BloodFXCreatureStreamLedger.BurstProbability(
                    _authoredBurstProbabilities[burst],
                    level,
                    _emissionMultiplier);
                // Burst is a struct copy; SetBurst is needed to store the change.
                emission.SetBurst(burst - first, value);
            }
        }
    }

    private void BeginFade(string reason)
    {
        if (_ending)
            return;
        _ending = true;
        TraceEnd(reason);

        float longest = 0f;
        for (int i = 0; i < _systems.Count; i++)
        {
            ParticleSystem system = _systems[i];
            if (system == null)
                continue;
            longest = Mathf.Max(longest, LongestLifetime(system.main.startLifetime));
            // StopEmitting lets live particles finish. The destroy delay is the longest lifetime,
            // capped at EndFadeSeconds.
            system.Stop(false, ParticleSystemStopBehavior.StopEmitting);
        }
        Fading.Add(this);
        UnityEngine.Object.Destroy(
            gameObject,
            Mathf.Clamp(longest, 0f, BloodFXCreatureStreamLedger.EndFadeSeconds));
    }

    /// <summary>
    /// This is an upper bound for the particle lifetime, used only to time the destroy.
    /// </summary>
    private static float LongestLifetime(ParticleSystem.MinMaxCurve lifetime)
    {
        switch (lifetime.mode)
        {
            case ParticleSystemCurveMode.Constant:
                return lifetime.constant;
            case ParticleSystemCurveMode.TwoConstants:
                return lifetime.constantMax;
            default:
                // Curve modes: the multiplier scales the normalised curve.
                return lifetime.curveMultiplier;
        }
    }

    private void DestroyNow(string reason)
    {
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
            $"creature stream END key={_key} label='{_label}' "
            + $"beats={_beats} decals={_decals} reason={reason}.");
    }

    /// <summary>
    /// Only keys still in Active are faded; the list is always cleared for reuse.
    /// </summary>
    private static void FadeEnded(List<BloodFXCreatureStreamEnded> ended)
    {
        for (int i = 0; i < ended.Count; i++)
        {
            BloodFXCreatureStreamEnded entry = ended[i];
            if (Active.TryGetValue(entry.Key, out BloodFXCreatureStream driver))
            {
                Active.Remove(entry.Key);
                if (driver != null)
                    driver.BeginFade(entry.Reason);
            }
        }
        ended.Clear();
    }

    private static bool TryPollPose(BloodFXWoundPose pose, out Vector3 origin, out Vector3 direction)
    {
        origin = Vector3.zero;
        direction = Vector3.forward;
        if (pose == null)
            return false;
        // The producer supplies this delegate; a throwing one is a bad source, not a mod
        // fault, and must degrade to fade rather than disable anything.
        try
        {
            // On throw, the out values may be partly written; the caller ignores them when this
            // returns false.
            return pose(out origin, out direction);
        }
        catch (Exception exception)
        {
            BloodFXBootstrap.Trace($"creature stream pose threw {exception.GetType().Name}: {exception.Message}");
            return false;
        }
    }

    /// <summary>Assets loaded and at least one chute prefab present.</summary>
    private static bool ChuteAvailable()
    {
        if (!BloodFXAssets.IsAvailable)
            return false;
        GameObject[] chutes = BloodFXAssets.ChutePrefabs;
        return chutes != null && chutes.Length > 0;
    }

    private static BloodFXCreatureStreamSettings ReadSettings()
    {
        // Unloaded config entries fall back to defaults, and the settings constructor clamps them.
        bool master = BloodFXBootstrap.Enabled?.Value == true
            && (BloodFXBootstrap.CreatureStreamsEnabled?.Value ?? false);
        return new BloodFXCreatureStreamSettings(
            master,
            BloodFXBootstrap.CreatureStreamsPerCreature?.Value
                ?? 6,
            BloodFXBootstrap.CreatureStreamsMax?.Value
                ?? 12,
            BloodFXBootstrap.CreatureStreamDecalStreams?.Value
                ?? 6,
            BloodFXBootstrap.CreatureStreamEmissionMultiplier?.Value
                ?? BloodFXCreatureStreamSettings.DefaultEmissionMultiplier);
    }
}
