using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace TelviVia.Experience.BloodFX;

/// <summary>Public integration point for creature blood from other code.</summary>
public static class BloodFXCreatureBlood
{
    /// <summary>Whether blood is enabled and the assets are loaded.</summary>
    public static bool IsAvailable
    {
        // This is false when config is not loaded yet, because a null entry compares unequal to
        // true.
        get => (BloodFXBootstrap.Enabled?.Value == true) && BloodFXAssets.IsAvailable;
    }

    /// <summary>
    /// Plays a one-shot spray for a creature hit. Contacts are at least 1 and the scale is
    /// at least 0.01.
    /// </summary>
    public static bool PlayCreatureBleed(
        int creatureKey,
        Vector3 point,
        Vector3 direction,
        Color tint,
        int contacts,
        float scale)
    {
        // The clamps keep the contact count at 1 or more and the scale at 0.01 or more, so a zero
        // or negative argument still plays.
        return BloodFXDirector.OnCreatureBled(
            creatureKey,
            point,
            direction,
            tint,
            Mathf.Max(1, contacts),
            Mathf.Max(0.01f, scale));
    }

    /// <summary>
    /// Opens a continuous spray for a living creature, posed from <paramref name="pose"/> each
    /// frame. The pose is polled, never a cached transform, so the driver ends the wound the
    /// moment the pose can no longer be read. Returns false when the stream is not shown,
    /// including when starting it throws.
    /// </summary>
    public static bool BeginCreatureStream(
        int key,
        Transform sourceRoot,
        BloodFXWoundPose pose,
        float scale,
        string label)
    {
        // Exceptions stay inside this method so a caller in game code never sees a mod failure.
        try
        {
            return BloodFXCreatureStream.Begin(key, sourceRoot, pose, scale, label);
        }
        catch (Exception exception)
        {
            BloodFXBootstrap.Log?.LogWarning(
                $"[TelviVia.BloodFX] creature stream begin key={key} failed "
                + $"({exception.GetType().Name}: {exception.Message}); not shown.");
            return false;
        }
    }

    /// <summary>
    /// Draws one more beat into an open creature stream at the given intensity.
    /// </summary>
    public static void PulseCreatureStream(int key, float intensity)
    {
        try
        {
            BloodFXCreatureStream.Pulse(key, intensity);
        }
        catch (Exception exception)
        {
            BloodFXBootstrap.Log?.LogWarning(
                $"[TelviVia.BloodFX] creature stream pulse key={key} failed "
                + $"({exception.GetType().Name}: {exception.Message}).");
        }
    }

    /// <summary>
    /// Fades an open creature stream out. Idempotent and a no-op for keys that are not open,
    /// so death can end it for the things that died without tracking which it is.
    /// </summary>
    public static void EndCreatureStream(int key, string reason)
    {
        try
        {
            BloodFXCreatureStream.End(key, reason);
        }
        catch (Exception exception)
        {
            BloodFXBootstrap.Log?.LogWarning(
                $"[TelviVia.BloodFX] creature stream end key={key} failed "
                + $"({exception.GetType().Name}: {exception.Message}).");
        }
    }
}
