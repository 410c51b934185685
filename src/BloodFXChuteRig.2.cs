using System;
using System.Collections.Generic;
using UnityEngine;

namespace TelviVia.Experience.BloodFX;

/// <summary>
/// Shared chute instantiation and per-frame pose math for long-running wound drivers.
/// </summary>
internal static class BloodFXChuteRig
{
    /// <summary>
    /// Instantiates one copy of every chute prefab under a parent, at the parent's local
    /// zero pose with the prefab's own local scale and the given name suffix. Every particle
    /// system of the copy is set to loop without collision, cleared and added to
    /// <paramref name="collected"/>; the copy is then activated and played.
    ///
    /// <para>A copy without particle systems is destroyed and not counted. Returns the number
    /// of prefabs actually instantiated.</para>
    /// </summary>
    internal static int Spawn(Transform parent, string nameSuffix, List<ParticleSystem> collected)
    {
        // No prefabs means nothing to spawn, and the caller treats 0 as unavailable.
        GameObject[] chutePrefabs = BloodFXAssets.ChutePrefabs;
        if (chutePrefabs == null || chutePrefabs.Length == 0)
            return 0;

        int spawned = 0;
        for (int i = 0; i < chutePrefabs.Length; i++)
        {
            GameObject prefab = chutePrefabs[i];
            if (prefab == null)
                continue;

            // worldPositionStays false keeps the copy's pose relative to the parent, so the resets
            // below are local.
            GameObject instance = UnityEngine.Object.Instantiate(prefab, parent, false);
            instance.name = prefab.name + nameSuffix;
            // The copy is kept inactive while it is configured, so playOnAwake and emission do not
            // start before the setup is done.
            instance.SetActive(false);

            Transform instanceTransform = instance.transform;
            instanceTransform.localPosition = Vector3.zero;
            instanceTransform.localRotation = Quaternion.identity;
            // The prefab's authored scale is kept so the driver's uniform scale applies relative
            // to it.
            instanceTransform.localScale = prefab.transform.localScale;

            // The true argument includes inactive children, which all of them are at this point.
            ParticleSystem[] systems = instance.GetComponentsInChildren<ParticleSystem>(true);
            if (systems.Length == 0)
            {
                UnityEngine.Object.Destroy(instance);
                continue;
            }
            for (int j = 0; j < systems.Length; j++)
            {
                ParticleSystem system = systems[j];
                ParticleSystem.MainModule main = system.main;
                main.loop = true;
                main.stopAction = ParticleSystemStopAction.None;
                main.playOnAwake = true;
                // Streams never collide.
                ParticleSystem.CollisionModule collision = system.collision;
                collision.enabled = false;
                // Clear(false) clears only this system; its children are visited as their own
                // entries.
                system.Clear(false);
                collected?.Add(system);
            }
            instance.SetActive(true);
            // Play(true) on the first system also plays its children. Only index 0 is played here.
            systems[0].Play(true);
            spawned++;
        }
        return spawned;
    }

    /// <summary>
    /// Places the driver at the origin, facing the normalized direction (forward when the
    /// direction is unusable), and gives it a uniform scale.
    /// </summary>
    internal static void ApplyPose(Transform driver, Vector3 origin, Vector3 direction, float scale)
    {
        Vector3 forward = Normalize(direction);
        // Keep the up axis off the forward line; otherwise the look rotation degenerates.
        Vector3 up = Mathf.Abs(Vector3.Dot(forward, Vector3.up)) > 0.95f
            ? Vector3.forward
            : Vector3.up;
        driver.SetPositionAndRotation(origin, Quaternion.LookRotation(forward, up));
        // The instance already carries the prefab's own authored scale as its local scale, so
        // this driver scales it about its spawn transform relative to 1.
        driver.localScale = Vector3.one * scale;
    }

    internal static Vector3 Normalize(Vector3 value)
    {
        // Near-zero or non-finite directions fall back to forward, so LookRotation always gets a
        // valid vector.
        if (value.sqrMagnitude <= 0.0001f || !IsFinite(value))
            return Vector3.forward;
        return value.normalized;
    }

    internal static bool IsFinite(Vector3 value)
    {
        return !float.IsNaN(value.x) && !float.IsInfinity(value.x)
            && !float.IsNaN(value.y) && !float.IsInfinity(value.y)
            && !float.IsNaN(value.z) && !float.IsInfinity(value.z);
    }
}
