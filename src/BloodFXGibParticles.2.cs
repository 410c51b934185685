/*
 * Keeps a small fixed pool of plume effect objects under a root that survives scene loads. The
 * pool is built on the first Prewarm or Play while the GibBloodPlume setting is on. Play takes
 * slots in turn, moves and restarts an instance, and stamps the time it should go back. A tick
 * registered with the runtime driver deactivates slots whose time has passed, and a round-cleared
 * event returns every playing slot. LendWarmDraw lends one idle slot until ReturnWarmDraw hands it
 * back. A zero in _returnAt marks a slot as idle.
 */
using System;
using UnityEngine;
using UnityEngine.VFX;
using Object = UnityEngine.Object;

namespace TelviVia.Experience.BloodFX
{
    // ---- Pooled blood plume effects: a fixed set of prewarmed instances that are
    // repositioned, replayed and returned to the pool after a short time.

    internal static class BloodFXGibParticles
    {
        internal const int PoolSize = 2;
        internal const float PlaySeconds = 2f;

        private const string PoolRootName = "TelviVia_BloodFXPlumePool";

        /// <summary>
        /// Null means the pool has not been built yet; an empty array means it was built with no
        /// plume prefab and stays frozen that way.
        /// </summary>
        private static GameObject[] _instances;
        /// <summary>
        /// Per slot, the Time.time at which Tick deactivates the instance; 0 means idle.
        /// </summary>
        private static float[] _returnAt;
        private static int _cursor;

        /// <summary>
        /// Instantiates the fixed pool once. Returns the instance count on the call that
        /// builds it, otherwise 0.
        /// </summary>
        internal static int Prewarm()
        {
            // A missing setting counts as disabled, so nothing is built.
            if (!(BloodFXBootstrap.GibBloodPlume?.Value ?? false)) { return 0; }
            // Only the call that actually builds the pool reports a count; later calls get 0.
            if (_instances != null) { return 0; }
            if (!EnsurePool()) { return 0; }
            return _instances.Length;
        }

        /// <summary>
        /// Only one slot can be lent at a time; -1 means none is lent.
        /// </summary>
        private static int _warmSlot = -1;

        internal static GameObject LendWarmDraw(Vector3 position)
        {
            if (_instances == null || _warmSlot >= 0) { return null; }
            for (var index = 0; index < _instances.Length; index++)
            {
                var candidate = _instances[index];
                // A slot with a pending return time is still playing a plume and is skipped.
                if (candidate == null || _returnAt[index] > 0f) { continue; }
                // Toggling the object off and then on restarts the effect at the new position.
                candidate.SetActive(false);
                candidate.transform.SetPositionAndRotation(position, Quaternion.identity);
                candidate.SetActive(true);
                var effect = candidate.GetComponent<VisualEffect>();
                // Advances the effect by four steps of one 60 Hz frame each, about 0.067 s, before
                // it is handed out.
                if (effect != null) { effect.Simulate(0.016666668f, 4u); }
                _warmSlot = index;
                return candidate;
            }
            return null;
        }

        internal static void ReturnWarmDraw()
        {
            if (_warmSlot < 0) { return; }
            var slot = _warmSlot;
            // The lent mark is cleared before Return, so a second call does nothing.
            _warmSlot = -1;
            if (_instances != null && slot < _instances.Length) { Return(slot); }
        }

        internal static void Play(Vector3 origin, Vector3 direction)
        {
            if (!(BloodFXBootstrap.GibBloodPlume?.Value ?? false)) { return; }
            if (!EnsurePool()) { return; }
            var slot = _cursor;
            // The cursor advances even when the slot is null. With two slots, a third Play within
            // PlaySeconds restarts slot 0 and pushes its return time out.
            _cursor = (_cursor + 1) % _instances.Length;
            var instance = _instances[slot];
            if (instance == null) { return; }
            // Only the horizontal part of the direction sets the yaw, so the plume stays upright.
            // A near-vertical or zero direction, with squared length at most 0.0001, falls back to
            // identity instead of calling LookRotation.
            var forward = new Vector3(direction.x, 0f, direction.z);
            var rotation = forward.sqrMagnitude > 0.0001f
                ? Quaternion.LookRotation(forward)
                : Quaternion.identity;
            instance.SetActive(false);
            instance.transform.SetPositionAndRotation(origin, rotation);
            instance.SetActive(true);
            // For example, a play at time 10.5 is returned by the first tick at or after 12.5.
            _returnAt[slot] = Time.time + PlaySeconds;
            BloodFXBootstrap.Trace(string.Format(
                "Gib: plume {0} played at {1}.", instance.name, origin));
        }

        private static bool EnsurePool()
        {
            if (_instances != null) { return _instances.Length > 0; }
            var prefabs = BloodFXAssets.PlumePrefabs;
            if (prefabs.Length == 0)
            {
                // No plume embedded: freeze an empty pool.
                _instances = new GameObject[0];
                // _returnAt stays null here and Tick is never registered.
                return false;
            }
            var root = new GameObject(PoolRootName);
            // The root is inactive while instances are built, so each copy stays inactive. The
            // finally block re-enables the root even if Instantiate throws.
            root.SetActive(false);
            Object.DontDestroyOnLoad(root);
            _instances = new GameObject[PoolSize];
            _returnAt = new float[PoolSize];
            try
            {
                for (var index = 0; index < PoolSize; index++)
                {
                    // Prefabs repeat when there are fewer than PoolSize; with one prefab, both
                    // slots are copies of it.
                    var prefab = prefabs[index % prefabs.Length];
                    var instance = Object.Instantiate(prefab, root.transform, false);
                    instance.name = prefab.name + "_Pooled" + index;
                    instance.SetActive(false);
                    _instances[index] = instance;
                }
            }
            finally { root.SetActive(true); }
            // This point is reached only on the single successful build, so Tick and ReturnAll are
            // subscribed once.
            BloodFXRuntimeDriver.AddTick(Tick);
            BloodFXNet.RoundCleared += ReturnAll;
            return true;
        }

        private static void Tick()
        {
            var now = Time.time;
            for (var index = 0; index < _instances.Length; index++)
            {
                if (_returnAt[index] > 0f && now >= _returnAt[index]) { Return(index); }
            }
        }

        private static void ReturnAll()
        {
            for (var index = 0; index < _instances.Length; index++)
            {
                if (_returnAt[index] > 0f) { Return(index); }
            }
        }

        private static void Return(int slot)
        {
            // Zeroing the time first marks the slot idle, even when the instance has been
            // destroyed.
            _returnAt[slot] = 0f;
            if (_instances[slot] != null) { _instances[slot].SetActive(false); }
        }
    }
}
