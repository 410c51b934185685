/*
 * Logs whether a wrapper prefab loaded with a VisualEffect and an assigned graph asset, and only
 * when all three exist creates a persistent driver object holding the prefab. The driver's Update
 * retries each frame until the local player's camera exists, then instantiates the prefab as the
 * camera's child and forces the graph to play. After that it logs the effect's runtime state once
 * at the report deadline and destroys both the instance and itself at the lifetime deadline. Both
 * deadlines use unscaled time, so pausing or changing the time scale does not stretch them.
 */
using UnityEngine;
using UnityEngine.VFX;

namespace TelviVia.Experience.BloodFX
{
    /// <summary>
    /// Debug diagnostic for a VFX Graph wrapper prefab. It logs whether the prefab and its VisualEffect
    /// loaded, then places one instance in front of the local camera, reports its runtime state after a
    /// short delay and removes it after ten seconds. Human appearance remains the only inspectable result.
    ///
    /// The static arm flag makes it run at most once per process.
    /// </summary>
    internal sealed class BloodFXVfxGraphSpike : MonoBehaviour
    {
        private const float RuntimeReportDelaySeconds = 1.5f;
        private const float VisibleLifetimeSeconds = 10f;
        private const string DriverName = "TelviVia_VFXGraphSpike";
        private const string LogPrefix = "[TelviVia.BloodFX.VFXGraphSpike] ";

        /// <summary>
        /// Process-wide one-shot flag that nothing clears.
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

            // Set before any check, so a first call with a null or incomplete prefab still uses up
            // the single run.
            _armed = true;
            VisualEffect effect = prefab != null ? prefab.GetComponentInChildren<VisualEffect>(true) : null;
            BloodFXBootstrap.Log?.LogWarning(
                LogPrefix
                + $"manifest='{manifestName}' LoadAsset<GameObject>={(prefab != null ? "NON_NULL" : "NULL")} "
                + $"VisualEffectComponent={(effect != null ? "present" : "missing")} "
                + $"VisualEffectAsset={(effect != null && effect.visualEffectAsset != null ? effect.visualEffectAsset.name : "<null>")}.");

            // Returning here creates no driver, so nothing spawns and only the load line above is
            // logged.
            if (prefab == null || effect == null || effect.visualEffectAsset == null)
            {
                return;
            }

            GameObject driverObject = new GameObject(DriverName);
            // Keeps the driver alive across scene loads, since it may wait many frames for a local
            // camera.
            UnityEngine.Object.DontDestroyOnLoad(driverObject);
            BloodFXVfxGraphSpike driver = driverObject.AddComponent<BloodFXVfxGraphSpike>();
            driver._prefab = prefab;
            driver._manifestName = manifestName;
        }

        private void Update()
        {
            // No deadline is set before a spawn succeeds, so while no local player exists the
            // driver keeps retrying with no timeout.
            if (!_spawned)
            {
                TrySpawnForLocalCamera();
                return;
            }

            float now = Time.unscaledTime;
            if (!_reported && now >= _reportAt)
            {
                _reported = true;
                // The instance is a child of the camera, so destroying the camera's object also
                // destroys the effect; alive guards every read that follows.
                bool alive = _effect != null;
                BloodFXBootstrap.Log?.LogWarning(
                    LogPrefix
                    + $"RUNTIME manifest='{_manifestName}' componentAlive={alive} "
                    + $"enabled={(alive && _effect.enabled)} "
                    + $"culled={(alive ? _effect.culled.ToString() : "<missing>")} "
                    + $"aliveParticleCount={(alive ? _effect.aliveParticleCount.ToString() : "<missing>")}. "
                    + "Human verdict: look 1.5m in front of the local camera for the arterial VFX.");
            }

            // Example: a spawn at unscaled time 100 logs at or after 101.5 and tears down at the
            // first frame at or after 110.
            if (now < _destroyAt)
            {
                return;
            }

            // The instance may already have gone with its camera, hence the check.
            if (_instance != null)
            {
                UnityEngine.Object.Destroy(_instance);
            }

            UnityEngine.Object.Destroy(gameObject);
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

            // Camera-parented placement isolates VFX Graph correctness from corpse lifecycle and surface
            // alignment. Only distance, a small downward offset and a half scale are supplied for inspection.
            _instance = UnityEngine.Object.Instantiate(_prefab, camera.transform, false);
            _instance.name = _prefab.name + "_RuntimeSpike";
            Transform instanceTransform = _instance.transform;
            instanceTransform.localPosition = new Vector3(0f, -0.25f, RuntimeReportDelaySeconds);
            instanceTransform.localRotation = Quaternion.identity;
            // Halve the authored scale only for hand inspection.
            instanceTransform.localScale = Vector3.one * 0.5f;
            // Activates the copy even when the prefab root was saved inactive.
            _instance.SetActive(true);
            _effect = _instance.GetComponentInChildren<VisualEffect>(true);
            // On this failure _armed stays set, so the diagnostic never runs again in this
            // process.
            if (_effect == null || _effect.visualEffectAsset == null)
            {
                BloodFXBootstrap.Log?.LogWarning(
                    LogPrefix
                    + "RUNTIME wrapper instantiated but its VisualEffect dependency is missing.");
                UnityEngine.Object.Destroy(_instance);
                UnityEngine.Object.Destroy(gameObject);
                return;
            }

            _effect.enabled = true;
            _effect.pause = false;
            _effect.playRate = 1f;
            // Reinit restarts the graph before Play, so the runtime report counts particles from
            // this spawn only.
            _effect.Reinit();
            _effect.Play();

            _spawned = true;
            // Both deadlines count from the spawn frame, not from Arm.
            _reportAt = Time.unscaledTime + RuntimeReportDelaySeconds;
            _destroyAt = Time.unscaledTime + VisibleLifetimeSeconds;
            BloodFXBootstrap.Log?.LogWarning(
                LogPrefix
                + "RUNTIME START: arterial graph placed 1.5m in front of the local camera for 10 seconds.");
        }
    }
}
