/*
 * Drives a finisher's visual gore from one carrier GameObject per source key. Begin reads the
 * wound pose once, replaces any driver for that key, tries to spawn a dedicated particle chute and
 * fires a first pulse that places decals. Each Update follows the live wound pose, re-aims the
 * chute and fires a pulse every 0.3 s through BloodFXDirector.EmitFinisherPulse, with at most
 * three decal pulses in all. The static Active map holds live drivers; End, StopAll, the 8 s limit
 * and a lost pose all remove the entry and destroy the carrier.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using GameNetcodeStuff;
using UnityEngine;

namespace TelviVia.Experience.BloodFX
{
    /// <summary>
    /// Targets for one finisher's gore passes: the victim, the victim's body anchor and
    /// the body index.
    /// </summary>
    public readonly struct BloodFXFinisherTargets
    {
        public readonly PlayerControllerB Victim;
        public readonly Transform BodyAnchor;
        public readonly int BodyIndex;

        public BloodFXFinisherTargets(PlayerControllerB victim, Transform bodyAnchor, int bodyIndex)
        {
            Victim = victim;
            BodyAnchor = bodyAnchor;
            BodyIndex = bodyIndex;
        }
    }

    // Visual gore for a finisher: timed spray pulses and blood decals driven along a live
    // wound pose.
    internal sealed class BloodFXFinisherGore : MonoBehaviour
    {
        /// <summary>
        /// Seconds between spray pulses after the first.
        /// </summary>
        private const float PulseIntervalSeconds = 0.3f;

        // One decal-placing pulse roughly every 0.85 s, three in all (the first pulse
        // included), so the floor stains early without flooding the decal budget.
        private const float DecalIntervalSeconds = 0.85f;
        private const int DecalPulseBudget = 3;

        /// <summary>
        /// Hard limit on a driver's life, counted from Begin.
        /// </summary>
        private const float MaxDurationSeconds = 8f;
        private const string DriverObjectName = "TelviVia_BloodFXFinisherGore";

        // Live drivers by source key.
        private static readonly Dictionary<int, BloodFXFinisherGore> Active =
            new Dictionary<int, BloodFXFinisherGore>(2);

        /// <summary>
        /// Keys are copied first so End can remove entries from Active without changing the
        /// dictionary while it is being enumerated.
        /// </summary>
        private static readonly List<int> ScratchKeys = new List<int>(2);

        private int _key;
        private string _label;
        private Transform _sourceRoot;
        private BloodFXWoundPose _pose;
        private BloodFXFinisherTargets _targets;
        private float _scale;
        private Vector3 _origin;
        private Vector3 _direction;
        private float _nextPulseAt;
        private float _nextDecalAt;
        private float _expireAt;
        private int _decalsRemaining;
        private int _pulses;
        private bool _ending;
        private bool _usingDedicatedChute;

        /// <summary>Start (or restart) the finisher driver for a source key.</summary>
        internal static bool Begin(int key, Transform sourceRoot, BloodFXWoundPose pose,
            in BloodFXFinisherTargets targets, float scale, string label)
        {
            // A null pose starts nothing and logs nothing.
            if (pose == null)
            {
                return false;
            }
            if (!pose.Invoke(out Vector3 origin, out Vector3 direction))
            {
                BloodFXBootstrap.Trace($"finisher gore ABORTED (no initial pose) key={key} label='{label}'.");
                return false;
            }

            // A restart replaces the previous driver for this key.
            End(key, "restarted");

            GameObject carrier = new GameObject(DriverObjectName);
            // Keeps the carrier through scene loads; it goes only through End, StopAll, the time
            // limit or a lost pose.
            DontDestroyOnLoad(carrier);

            BloodFXFinisherGore gore = carrier.AddComponent<BloodFXFinisherGore>();
            gore._key = key;
            gore._label = label;
            gore._sourceRoot = sourceRoot;
            gore._pose = pose;
            gore._targets = targets;
            // Scale is floored at 0.05.
            gore._scale = Mathf.Max(0.05f, scale);
            gore._origin = origin;
            gore._direction = BloodFXChuteRig.Normalize(direction);
            gore._expireAt = Time.time + MaxDurationSeconds;
            gore._nextPulseAt = Time.time + PulseIntervalSeconds;
            gore._nextDecalAt = Time.time + DecalIntervalSeconds;
            // Begin's own pulse spends one of the three decal pulses, leaving two; with 0.3 s
            // pulse steps the decal pulses fall near 0, 0.9 and 1.8 s.
            gore._decalsRemaining = Mathf.Max(0, DecalPulseBudget - 1);

            // Posing the carrier first makes a chute spawned under it start at the wound.
            gore.UpdateDedicatedChutePose();
            gore._usingDedicatedChute = gore.TryStartDedicatedChute();

            Active[key] = gore;
            // The director is asked for burst spray only when no dedicated chute is running.
            gore.Pulse(includeDecals: true);
            BloodFXBootstrap.Trace(
                $"finisher gore START key={key} label='{label}' scale={gore._scale:0.##} " +
                $"origin=({origin.x:0.##},{origin.y:0.##},{origin.z:0.##}) " +
                $"dir=({gore._direction.x:0.##},{gore._direction.y:0.##},{gore._direction.z:0.##}) " +
                $"particles={(gore._usingDedicatedChute ? "dedicated-chute" : "burst-spray-fallback")}.");
            return true;
        }

        internal static void End(int key, string reason)
        {
            if (Active.Count == 0)
            {
                return;
            }
            if (!Active.TryGetValue(key, out BloodFXFinisherGore gore))
            {
                return;
            }
            // The entry goes before teardown; a driver whose object Unity already destroyed is
            // simply dropped.
            Active.Remove(key);
            if (gore != null)
            {
                gore.Teardown(reason);
            }
        }

        internal static void StopAll(string reason)
        {
            if (Active.Count == 0)
            {
                return;
            }
            ScratchKeys.Clear();
            foreach (KeyValuePair<int, BloodFXFinisherGore> pair in Active)
            {
                ScratchKeys.Add(pair.Key);
            }
            for (int i = 0; i < ScratchKeys.Count; i++)
            {
                End(ScratchKeys[i], reason);
            }
            ScratchKeys.Clear();
            Active.Clear();
        }

        private void Update()
        {
            // Destroy is deferred, so Update can still run after teardown; this stops any further
            // pulses.
            if (_ending)
            {
                return;
            }

            float now = Time.time;
            if (now >= _expireAt)
            {
                // Teardown does not touch Active, so the self-ending paths remove their own key.
                Active.Remove(_key);
                Teardown("max duration");
                return;
            }

            // Follow the live wound pose; losing it ends the driver.
            if (_pose != null)
            {
                if (!_pose.Invoke(out Vector3 liveOrigin, out Vector3 liveDirection))
                {
                    Active.Remove(_key);
                    Teardown("pose lost");
                    return;
                }
                // A non-finite origin keeps the last good one; a near-zero or non-finite direction
                // keeps the last direction.
                if (BloodFXChuteRig.IsFinite(liveOrigin)) _origin = liveOrigin;
                if (liveDirection.sqrMagnitude > 0.0001f && BloodFXChuteRig.IsFinite(liveDirection))
                {
                    _direction = liveDirection.normalized;
                }
            }

            if (_usingDedicatedChute)
            {
                UpdateDedicatedChutePose();
            }

            if (now < _nextPulseAt)
            {
                return;
            }

            // The next pulse is timed from the actual frame time, so a late frame shifts the
            // schedule instead of firing catch-up pulses.
            _nextPulseAt = now + PulseIntervalSeconds;
            // A decal slot is spent only by a pulse falling on or after the decal time.
            bool includeDecals = _decalsRemaining > 0 && now >= _nextDecalAt;
            if (includeDecals)
            {
                _decalsRemaining--;
                _nextDecalAt = now + DecalIntervalSeconds;
            }
            Pulse(includeDecals);
        }

        private void Pulse(bool includeDecals)
        {
            _pulses++;
            BloodFXDirector.EmitFinisherPulse(_sourceRoot, _origin, _direction, _scale,
                includeDecals, !_usingDedicatedChute, in _targets);
        }

        private bool TryStartDedicatedChute()
        {
            // Zero from Spawn selects the burst-spray fallback for every pulse.
            int prefabs = BloodFXChuteRig.Spawn(transform, "_FinisherChute", null);
            if (prefabs > 0)
            {
                BloodFXBootstrap.Trace($"finisher dedicated chute START prefabs={prefabs} key={_key}.");
            }
            return prefabs > 0;
        }

        private void UpdateDedicatedChutePose()
        {
            BloodFXChuteRig.ApplyPose(transform, _origin, _direction, _scale);
        }

        private void Teardown(string reason)
        {
            if (_ending)
            {
                return;
            }
            // Set first so repeated End or Update calls neither log nor destroy twice.
            _ending = true;
            BloodFXBootstrap.Trace(
                $"finisher gore END key={_key} label='{_label}' pulses={_pulses} reason={reason}.");
            Destroy(gameObject);
        }
    }
}
