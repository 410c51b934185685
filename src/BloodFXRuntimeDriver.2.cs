using System;
using System.Collections.Generic;

using UnityEngine;

using Object = UnityEngine.Object;

namespace TelviVia.Experience.BloodFX;

/// <summary>
/// The single per-frame driver for the runtime's unscoped pumps: network
/// housekeeping plus every registered tick. One hidden, DontDestroyOnLoad
/// singleton keeps each pump ticking across scene loads without per-scene
/// hooks.
///
/// Tick exceptions are swallowed and each failing pump is logged once.
/// </summary>
internal sealed class BloodFXRuntimeDriver : MonoBehaviour
{
    private static readonly List<Action> Ticks = new List<Action>();
    private static readonly List<bool> TickFaultLogged = new List<bool>();

    internal const string ObjectName = "TelviVia_BloodFXRuntime";

    private static BloodFXRuntimeDriver _instance;
    private static bool _netFaultLogged;
    /// <summary>
    /// Reset by every Update, so it counts the FixedUpdate calls since the previous frame; zero
    /// means no physics step ran this frame.
    /// </summary>
    private static int _fixedStepsSinceUpdate;

    /// <summary>
    /// FixedUpdate ticks that ran immediately before the most recent Update.
    /// </summary>
    internal static int LastFrameFixedSteps { get; private set; }

    internal static void Ensure()
    {
        // A destroyed instance compares equal to null under Unity's overload, so a new host is
        // created after OnDestroy.
        if (_instance != null) return;
        GameObject host = new GameObject(ObjectName);
        // HideAndDontSave keeps the host out of the hierarchy and out of scene unloads;
        // DontDestroyOnLoad also keeps it across scene loads.
        host.hideFlags = HideFlags.HideAndDontSave;
        Object.DontDestroyOnLoad(host);
        _instance = host.AddComponent<BloodFXRuntimeDriver>();
    }

    /// <summary>Register a per-frame pump (no-op on null or duplicate registration).</summary>
    internal static void AddTick(Action tick)
    {
        // A duplicate would run twice a frame; Contains compares delegates by target and method.
        if (tick == null || Ticks.Contains(tick)) return;
        Ticks.Add(tick);
        // TickFaultLogged runs parallel to Ticks, so every add and remove must touch both at the
        // same index.
        TickFaultLogged.Add(false);
        Ensure();
    }

    internal static void RemoveTick(Action tick)
    {
        int index = Ticks.IndexOf(tick);
        if (index < 0) return;
        Ticks.RemoveAt(index);
        TickFaultLogged.RemoveAt(index);
    }

    private void FixedUpdate()
    {
        _fixedStepsSinceUpdate++;
    }

    private void Update()
    {
        LastFrameFixedSteps = _fixedStepsSinceUpdate;
        _fixedStepsSinceUpdate = 0;
        try
        {
            // The network pump runs before the registered ticks each frame and has its own
            // once-only fault flag.
            BloodFXNet.Tick();
        }
        catch (Exception exception)
        {
            if (!_netFaultLogged)
            {
                _netFaultLogged = true;
                BloodFXBootstrap.Log?.LogWarning(
                    "[TelviVia.BloodFX] Network tick failed: "
                    + exception.GetType().Name + ": " + exception.Message);
            }
        }
        // Count is reread each pass so ticks added or removed during the loop are tolerated; a
        // removal can shift a later pump into an index already passed, so that pump misses this
        // frame.
        for (int tickIndex = 0; tickIndex < Ticks.Count; tickIndex++)
        {
            // Snapshot the delegate: a nested RemoveTick can rewrite this
            // slot, which would make the fault log blame an innocent pump.
            Action tick = Ticks[tickIndex];
            try
            {
                tick();
            }
            catch (Exception exception)
            {
                // Looks the pump up again because it may have removed itself or others, which
                // moves indices; a pump that is no longer registered is not logged.
                int current = Ticks.IndexOf(tick);
                if (current >= 0 && !TickFaultLogged[current])
                {
                    TickFaultLogged[current] = true;
                    BloodFXBootstrap.Log?.LogWarning(
                        "[TelviVia.BloodFX] Runtime tick '" + tick.Method.Name
                        + "' failed: " + exception.GetType().Name + ": " + exception.Message);
                }
            }
        }
    }

    private void OnDestroy()
    {
        // Only the current singleton clears the reference, so a stray duplicate being destroyed
        // leaves the live driver registered.
        if (_instance == this) _instance = null;
    }
}
