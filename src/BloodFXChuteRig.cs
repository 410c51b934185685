using System;
using System.Collections.Generic;
using UnityEngine;

namespace TelviVia.Experience.BloodFX
{
    /// <summary>
    /// Shared blood-chute prefab handling for the big-death and contact-splatter systems:
    /// duplicating a chute pool's prefabs per burst under a script-driven driver transform.
    /// </summary>
    internal static class BloodFXChuteRig
    {
        /// <summary>
        /// Duplicates every blood-chute prefab under <paramref name="parent"/>, sets its
        /// particle systems looping with no collision and play-on-awake on, clears stale
        /// particles, and activates each duplicate before playing it explicitly. Appends each
        /// duplicate's systems to <paramref name="collected"/> for the caller's culling/teardown
        /// bookkeeping.
        /// </summary>
        /// <returns>the number of chutes actually spawned.</returns>
        internal static int Spawn(
            Transform parent,
            string nameSuffix,
            List<ParticleSystem> collected)
        {
            // A null or empty pool spawns nothing and returns 0, leaving collected untouched.
            GameObject[] prefabs = BloodFXAssets.ChutePrefabs;
            if (prefabs == null || prefabs.Length == 0)
            {
                return 0;
            }
            int spawned = 0;
            for (int i = 0; i < prefabs.Length; i++)
            {
                GameObject prefab = prefabs[i];
                // Empty slots in the pool are skipped and do not count toward the returned total.
                if (prefab == null)
                {
                    continue;
                }
                // With worldPositionStays false the duplicate keeps its prefab-local values
                // relative to parent; the next lines then pin it to the parent's origin.
                GameObject instance = UnityEngine.Object.Instantiate(prefab, parent, false);
                instance.name = prefab.name + nameSuffix;
                // Keep the duplicate inactive while its systems are prepared.
                instance.SetActive(false);
                Transform instanceTransform = instance.transform;
                instanceTransform.localPosition = Vector3.zero;
                instanceTransform.localRotation = Quaternion.identity;
                // Scale is copied from the prefab so any size built into it survives; the driver's
                // uniform scale from ApplyPose multiplies on top.
                instanceTransform.localScale = prefab.transform.localScale;

                ParticleSystem[] systems =
                    instance.GetComponentsInChildren<ParticleSystem>(true);
                if (systems.Length == 0)
                {
                    // A chute with no particle systems is dropped uncounted; it stays inactive
                    // until Destroy takes effect at the end of the frame.
                    UnityEngine.Object.Destroy(instance);
                    continue;
                }
                for (int s = 0; s < systems.Length; s++)
                {
                    ParticleSystem system = systems[s];
                    ParticleSystem.MainModule main = system.main;
                    // Loop forever and never self-stop; the rig still does its own explicit
                    // Play() once the system is configured and activated, below.
                    main.loop = true;
                    main.stopAction = ParticleSystemStopAction.None;
                    main.playOnAwake = true;
                    ParticleSystem.CollisionModule collision = system.collision;
                    collision.enabled = false;
                    // Clear(false) wipes only this system; every system is visited in this loop,
                    // so children are cleared in their own turn.
                    system.Clear(false);
                    // Make the systems available for culling/teardown BEFORE activating, so a
                    // chute whose activation or explicit play turns out to have spawned nothing
                    // is still visible to the caller's cleanup instead of leaking as an untracked
                    // child that would just loop forever.
                    collected?.Add(system);
                }
                instance.SetActive(true);
                // Start it explicitly, with its child emitters.
                systems[0].Play(true);
                spawned++;
            }
            return spawned;
        }

        /// <summary>Points the rig's driver transform along a burst's direction.</summary>
        internal static void ApplyPose(
            Transform driver,
            Vector3 origin,
            Vector3 direction,
            float scale)
        {
            Vector3 dir = Normalize(direction);
            // A near-vertical direction would give LookRotation an up vector almost parallel to
            // forward. The 0.95 cutoff is about 18 degrees from straight up or down: (0,-1,0)
            // gives |dot| 1 and uses Vector3.forward as up.
            Vector3 up = Mathf.Abs(Vector3.Dot(dir, Vector3.up)) > 0.95f
                ? Vector3.forward
                : Vector3.up;
            driver.SetPositionAndRotation(origin, Quaternion.LookRotation(dir, up));
            driver.localScale = Vector3.one * scale;
        }

        internal static Vector3 Normalize(Vector3 value)
        {
            // Vectors shorter than 0.01 (squared 0.0001) or holding NaN or infinity fall back to
            // Vector3.forward. IsFinite is needed because an infinite component passes the length
            // test.
            return value.sqrMagnitude > 0.0001f && IsFinite(value)
                ? value.normalized
                : Vector3.forward;
        }

        internal static bool IsFinite(Vector3 value)
        {
            return !float.IsNaN(value.x) && !float.IsInfinity(value.x) &&
                   !float.IsNaN(value.y) && !float.IsInfinity(value.y) &&
                   !float.IsNaN(value.z) && !float.IsInfinity(value.z);
        }
    }
}
