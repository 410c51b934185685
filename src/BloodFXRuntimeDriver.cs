using System;
using System.Collections.Generic;
using UnityEngine;

namespace TelviVia.Experience.BloodFX
{
    /// <summary>
    /// Hidden MonoBehaviour on a persistent game object that Harmony postfixes cannot themselves be. It
    /// counts the physics steps between frames, paces the network tick from Update and runs every
    /// registered runtime tick once per frame.
    ///
    /// A process owns exactly one driver; Ensure finds the existing one rather than adding a second.
    /// </summary>
    internal sealed class BloodFXRuntimeDriver : MonoBehaviour
    {
        internal const string ObjectName = "TelviVia_BloodFXRuntime";

        private static BloodFXRuntimeDriver _instance;
        /// <summary>
        /// Ticks and TickFaultLogged are parallel lists. Every add and remove must touch both at
        /// the same index.
        /// </summary>
        private static readonly List<Action> Ticks = new List<Action>();
        private static readonly List<bool> TickFaultLogged = new List<bool>();
        private static bool _netFaultLogged;
        private static int _fixedStepsSinceUpdate;

        /// <summary>Physics steps executed before the most recent Update, which orders physics-driven ticks.</summary>
        internal static int LastFrameFixedSteps { get; private set; }

        internal static Transform Anchor => _instance != null ? _instance.transform : null;

        internal static void Ensure()
        {
            if (_instance != null)
            {
                return;
            }

            // Hidden, never saved and kept across scene loads, so one carrier outlives level
            // changes.
            GameObject carrier = new GameObject(ObjectName);
            carrier.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(carrier);
            _instance = carrier.AddComponent<BloodFXRuntimeDriver>();
        }

        internal static void AddTick(Action tick)
        {
            // Delegates compare by target and method, so registering the same handler again does
            // nothing.
            if (tick == null || Ticks.Contains(tick))
            {
                return;
            }

            Ticks.Add(tick);
            TickFaultLogged.Add(false);
            Ensure();
        }

        internal static void RemoveTick(Action tick)
        {
            int index = Ticks.IndexOf(tick);
            if (index < 0)
            {
                return;
            }

            Ticks.RemoveAt(index);
            TickFaultLogged.RemoveAt(index);
        }

        private void FixedUpdate()
        {
            _fixedStepsSinceUpdate++;
        }

        private void Update()
        {
            // Copied before the reset, because zero or several physics steps can fall between two
            // frames.
            LastFrameFixedSteps = _fixedStepsSinceUpdate;
            _fixedStepsSinceUpdate = 0;
            BloodFXGibFrameCost.NoteFrame(Time.frameCount, Time.unscaledDeltaTime);
            try
            {
                BloodFXNet.Tick();
            }
            catch (Exception exception)
            {
                // Logged once per process. The flag is never reset, so later network tick failures
                // stay silent.
                if (!_netFaultLogged)
                {
                    _netFaultLogged = true;
                    BloodFXBootstrap.Log?.LogWarning("[TelviVia.BloodFX] Network tick failed: "
                        + exception.GetType().Name + ": " + exception.Message);
                }
            }

            for (int index = 0; index < Ticks.Count; index++)
            {
                Action tick = Ticks[index];
                // Counted before the call so the removal check below can detect a tick that shrank
                // the list.
                int countBeforeInvoke = Ticks.Count;
                try
                {
                    tick();
                }
                catch (Exception exception)
                {
                    // Looked up again by delegate because the tick may have moved or removed
                    // itself. A tick that removed itself is not logged.
                    int faultIndex = Ticks.IndexOf(tick);
                    if (faultIndex >= 0 && !TickFaultLogged[faultIndex])
                    {
                        TickFaultLogged[faultIndex] = true;
                        BloodFXBootstrap.Log?.LogWarning("[TelviVia.BloodFX] Runtime tick '" + tick.Method.Name
                            + "' failed: " + exception.GetType().Name + ": " + exception.Message);
                    }
                }

                // A tick may remove entries mid invoke, which shifts the list under this loop. When this slot
                // no longer holds the tick that just ran, step back so the entry shifted into it is not skipped.
                if (Ticks.Count < countBeforeInvoke && (index >= Ticks.Count || Ticks[index] != tick))
                {
                    // Example: with [A,B,C], if A removes itself the list becomes [B,C]. Slot 0
                    // now holds B, so the index drops to -1 and B runs next.
                    index--;
                }
            }
        }

        private void OnDestroy()
        {
            // Only the registered driver clears the slot, so Ensure can build a replacement
            // afterwards.
            if (_instance == this)
            {
                _instance = null;
            }
        }
    }
}
