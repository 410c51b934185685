/*
 * Runs a one-time VFX Graph diagnosis per process. Arm logs whether the loaded prefab has a
 * VisualEffect with an asset, and only if it does, creates a driver object that survives scene
 * loads and holds the prefab. The driver's Update polls until a local player camera exists. It
 * then parents a half-scale instance in front of that camera, restarts the effect and records two
 * unscaled-time deadlines. It logs one runtime state report at the first deadline and destroys
 * both the instance and itself at the second.
 */
using BepInEx;

using UnityEngine;
using UnityEngine.VFX;

namespace TelviVia.Experience.BloodFX;

/// <summary>
/// Temporary VFX Graph diagnosis pass. It reports the authored manifest state at
/// load completion, then spawns the prefab in front of the local camera and
/// reports its runtime state.
/// </summary>
internal sealed class BloodFXVfxGraphSpike : MonoBehaviour
{
    /// <summary>
    /// Name of the driver GameObject built by Arm; the spawned instance is named from the prefab
    /// instead.
    /// </summary>
    private const string DriverName = "TelviVia_VFXGraphSpike";
    /// <summary>
    /// Seconds after spawn before the runtime report; its value also sets the instance's forward
    /// offset in TrySpawnForLocalCamera.
    /// </summary>
    private const float RuntimeReportDelaySeconds = 1.5f;
    private const float VisibleLifetimeSeconds = 10.0f;

    /// <summary>
    /// Static, so the diagnosis runs at most once per process: it is set before any check, and a
    /// prefab that fails the checks still consumes it.
    /// </summary>
    private static bool _armed;
    private GameObject _prefab;
    private string _manifestName;
    private GameObject _instance;
    private VisualEffect _effect;
    private float _reportAt;
    private float _destroyAt;
    private bool _spawned;
    private bool _reported;

    internal static void Arm(GameObject prefab, string manifestName)
    {
        if (_armed)
        {
            return;
        }
        _armed = true;
        VisualEffect wrapperEffect = prefab != null ? prefab.GetComponentInChildren<VisualEffect>(true) : null;
        BloodFXBootstrap.Log?.LogWarning(
            "[TelviVia.BloodFX.VFXGraphSpike] manifest='" + manifestName + "' "
            + "LoadAsset<GameObject>=" + (prefab != null ? "NON_NULL" : "NULL") + " "
            + "VisualEffectComponent=" + (wrapperEffect != null ? "present" : "missing") + " "
            + "VisualEffectAsset=" + (wrapperEffect != null && wrapperEffect.visualEffectAsset != null
                ? wrapperEffect.visualEffectAsset.name : "<null>") + ".");
        // Without a prefab, component and asset there is nothing to spawn, so no driver is created
        // after the load report.
        if (prefab == null || wrapperEffect == null || wrapperEffect.visualEffectAsset == null)
        {
            return;
        }
        GameObject driver = new GameObject(DriverName);
        // Surviving scene loads lets Update keep polling until a scene with a local player and
        // camera is loaded.
        Object.DontDestroyOnLoad(driver);
        BloodFXVfxGraphSpike component = driver.AddComponent<BloodFXVfxGraphSpike>();
        component._prefab = prefab;
        component._manifestName = manifestName;
    }

    private void Update()
    {
        // Before spawning, each frame retries the spawn; neither deadline is set until it
        // succeeds.
        if (!_spawned)
        {
            TrySpawnForLocalCamera();
            return;
        }
        // Unscaled time keeps the 1.5 s report and 10 s teardown independent of Time.timeScale.
        float now = Time.unscaledTime;
        if (!_reported && now >= _reportAt)
        {
            _reported = true;
            bool alive = _effect != null;
            BloodFXBootstrap.Log?.LogWarning(
                "[TelviVia.BloodFX.VFXGraphSpike] "
                + $"RUNTIME manifest='{_manifestName}' componentAlive={alive} "
                + $"enabled={(alive && _effect.enabled)} "
                + $"culled={(alive ? _effect.culled.ToString() : "<missing>")} "
                + $"aliveParticleCount={(alive ? _effect.aliveParticleCount.ToString() : "<missing>")}. "
                + "Human verdict: look 1.5m in front of the local camera for the arterial VFX.");
        }
        if (now < _destroyAt)
        {
            return;
        }
        // The instance is a child of the camera and can already be destroyed with it; Unity's
        // overloaded null check covers that case.
        if (_instance != null)
        {
            Destroy(_instance);
        }
        // Only the driver goes away; _armed stays set, so Arm will not build another one.
        Destroy(gameObject);
    }

    private void TrySpawnForLocalCamera()
    {
        StartOfRound round = StartOfRound.Instance;
        if (round == null || round.localPlayerController == null)
        {
            return;
        }
        Camera camera = round.localPlayerController.gameplayCamera;
        if (camera == null)
        {
            return;
        }
        _instance = Object.Instantiate(_prefab, camera.transform, false);
        _instance.name = _prefab.name + "_RuntimeSpike";
        Transform placement = _instance.transform;
        // Offsets the instance 0.25 units down and 1.5 units ahead in camera-local space; the 1.5
        // comes from RuntimeReportDelaySeconds and matches the distance quoted in the log
        // messages.
        placement.localPosition = new Vector3(0f, -0.25f, RuntimeReportDelaySeconds);
        placement.localRotation = Quaternion.identity;
        placement.localScale = Vector3.one * 0.5f;
        _instance.SetActive(true);
        _effect = _instance.GetComponentInChildren<VisualEffect>(true);
        // Checked on the spawned copy because that is what the report describes; if the component
        // or asset is missing, both objects are removed and no runtime report is logged.
        if (_effect == null || _effect.visualEffectAsset == null)
        {
            BloodFXBootstrap.Log?.LogWarning(
                "[TelviVia.BloodFX.VFXGraphSpike] RUNTIME wrapper instantiated but its VisualEffect dependency is missing.");
            Object.Destroy(_instance);
            Object.Destroy(gameObject);
            return;
        }
        _effect.enabled = true;
        _effect.pause = false;
        _effect.playRate = 1f;
        // After the effect is forced enabled, unpaused and at normal rate, Reinit resets its
        // simulation so Play starts it from its initial state.
        _effect.Reinit();
        _effect.Play();
        _spawned = true;
        // Both deadlines share one spawn timestamp: the report is due at spawn + 1.5 s and
        // teardown at spawn + 10 s.
        _reportAt = Time.unscaledTime + RuntimeReportDelaySeconds;
        _destroyAt = Time.unscaledTime + VisibleLifetimeSeconds;
        BloodFXBootstrap.Log?.LogWarning(
            "[TelviVia.BloodFX.VFXGraphSpike] RUNTIME START: arterial graph placed "
            + "1.5m in front of the local camera for 10 seconds.");
    }
}
