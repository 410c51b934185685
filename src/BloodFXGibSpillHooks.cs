using System;
using System.Collections.Generic;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace TelviVia.Experience.BloodFX
{
    // Host- and owner-side capture for spills.
    //
    //   - Forest Giant hold: while a giant holds a player, the host records the world position of the
    //     giant's `holdPlayerPoint` every LateUpdate, so a kill in the hold can open the spill where the
    //     giant's grip is and inherit its motion.
    //
    //   - Dying-infected burst: when a bloom bursts lethally out of the player whose local `KillPlayer`
    //     is running, the owner begins a gib for that kill and sends a claim if it resolves to a Spill.
    //
    // Velocity is finite-differenced from the recorded positions; a move faster than
    // `BloodFXGibSpillTrack.TeleportSpeed` contributes nothing.
    internal static class BloodFXGibSpillHooks
    {
        private const string LogPrefix = "[TelviVia.BloodFX.Gib] ";

        /// <summary>
        /// One entry per giant that has held a player on the host; entries whose giant was
        /// destroyed are released lazily during lookups and on Clear.
        /// </summary>
        private static readonly List<GiantTrack> Giants = new List<GiantTrack>(4);
        /// <summary>
        /// Cleared tracks are kept for reuse, so giants coming and going allocate no new arrays
        /// after warm-up.
        /// </summary>
        private static readonly Stack<BloodFXGibSpillTrack> FreeTracks = new Stack<BloodFXGibSpillTrack>(4);
        private static bool _installed;
        private static PlayerControllerB _killInProgress;
        private static CadaverBloomAI _dyingBurst;

        // --- installation -------------------------------------------------------

        internal static void Install(Harmony harmony)
        {
            // Install runs once; a second call would patch the same methods twice and record or
            // claim each event twice.
            if (_installed)
            {
                return;
            }

            _installed = true;

            // A failed patch loses only its own part of the spill; the warning names what is lost.
            TryPatch(harmony, typeof(GiantHold), "Forest Giant mouth", "Forest Giant spills launch from the place of death");
            TryPatch(harmony, typeof(OwnerKill), "dying-infected claim", "a bloom bursting out of a dying player shows no spill");
            TryPatch(harmony, typeof(DyingBurst), "dying-infected burst", "a bloom bursting out of a dying player shows no spill");
        }

        // Releases every giant track and drops the per-kill fields, so none of them survives a
        // disconnect that unwound them mid-method.
        internal static void Clear()
        {
            // Walks backwards because Release swaps the last entry into the released index.
            for (int i = Giants.Count - 1; i >= 0; i--)
            {
                Release(i);
            }

            // These two fields link the KillPlayer prefix and postfix with the BurstForth postfix
            // that runs in between.
            _killInProgress = null;
            _dyingBurst = null;
        }

        // --- host hooks ---------------------------------------------------------

        // The newest fresh track for this slot, as the giant's network id, the death place in the giant's
        // local space and the track's velocity; false when no spawned giant held this slot recently enough.
        internal static bool TryGetGiantAnchor(int slot, in BloodFXGibVec3 deathPlace, double now, double maxAgeSeconds, out BloodFXGibSpillAnchor anchor)
        {
            anchor = default(BloodFXGibSpillAnchor);
            BloodFXGibSpillTrack bestTrack = null;
            NetworkObject bestNetwork = null;

            // Backwards for the same reason as Clear: Release moves the last entry into index i,
            // and that entry has already been visited.
            for (int i = Giants.Count - 1; i >= 0; i--)
            {
                GiantTrack entry = Giants[i];
                ForestGiantAI giant = entry.Giant;
                if (giant == null)
                {
                    Release(i);
                    continue;
                }

                BloodFXGibSpillTrack track = entry.Track;
                // A track only holds positions for the one slot it last recorded, so a giant that
                // held someone else is skipped.
                if (track.Count == 0 || track.Slot != slot)
                {
                    continue;
                }

                // Only a track recorded within maxAgeSeconds counts; the newest one wins.
                if (now - track.LastTime > maxAgeSeconds)
                {
                    continue;
                }

                // On equal LastTime the entry met first wins, which is the one nearer the end of
                // the list.
                if (bestTrack != null && track.LastTime <= bestTrack.LastTime)
                {
                    continue;
                }

                // The anchor is sent by network id, so a giant that is not spawned cannot be
                // referenced by other machines.
                NetworkObject network = giant.NetworkObject;
                if (network == null || !network.IsSpawned)
                {
                    continue;
                }

                bestTrack = track;
                bestNetwork = network;
            }

            BloodFXGibVec3 velocity;
            // A single recorded position or a rejected speed still returns true with a zero
            // velocity; only an empty track fails here.
            if (bestTrack == null || !bestTrack.TryGetVelocity(out velocity))
            {
                return false;
            }

            // The death place is stored relative to the giant's transform so receivers can place
            // it on their own copy of the giant. Example: a giant at (10,0,0) and a death at
            // (12,3,0), with no rotation or scale, give (2,3,0).
            Vector3 mouth = bestNetwork.transform.InverseTransformPoint(ToVector(in deathPlace));
            anchor = new BloodFXGibSpillAnchor(
                bestNetwork.NetworkObjectId,
                ToGib(mouth),
                velocity);
            return true;
        }

        private static void TryPatch(Harmony harmony, Type patch, string part, string consequence)
        {
            try
            {
                harmony.PatchAll(patch);
            }
            catch (Exception error)
            {
                BloodFXBootstrap.Log?.LogWarning(LogPrefix + "Spill hook '" + part + "' patch failed (" +
                    error.GetType().Name + ": " + error.Message + "); " + consequence + ".");
            }
        }

        // --- track bookkeeping --------------------------------------------------

        private readonly struct GiantTrack
        {
            internal readonly ForestGiantAI Giant;
            internal readonly BloodFXGibSpillTrack Track;

            internal GiantTrack(ForestGiantAI giant, BloodFXGibSpillTrack track)
            {
                Giant = giant;
                Track = track;
            }
        }

        private static BloodFXGibSpillTrack TrackFor(ForestGiantAI giant)
        {
            int i;
            for (i = 0; i < Giants.Count; i++)
            {
                if (ReferenceEquals(Giants[i].Giant, giant))
                {
                    return Giants[i].Track;
                }
            }

            // Sweeps destroyed giants only when a new entry is about to be added, so a missing
            // giant cannot grow the list without bound.
            for (i = Giants.Count - 1; i >= 0; i--)
            {
                if (Giants[i].Giant == null)
                {
                    Release(i);
                }
            }

            BloodFXGibSpillTrack track = FreeTracks.Count > 0 ? FreeTracks.Pop() : new BloodFXGibSpillTrack();
            Giants.Add(new GiantTrack(giant, track));
            return track;
        }

        private static void Release(int index)
        {
            BloodFXGibSpillTrack track = Giants[index].Track;
            track.Clear();
            FreeTracks.Push(track);

            int last = Giants.Count - 1;
            // Swap-remove: O(1), but list order is not preserved, so no code may rely on indices
            // staying stable.
            Giants[index] = Giants[last];
            Giants.RemoveAt(last);
        }

        // --- the dying-infected burst -------------------------------------------

        // Begins an owner gib for the burst kill and sends the claim only when it resolves to a Spill.
        private static void ClaimDyingBurst(PlayerControllerB player, Vector3 bodyVelocity, CauseOfDeath cause, CadaverBloomAI bloom)
        {
            var source = new BloodFXGibPendingSource(
                BloodFXGibSourceTable.Key(BloodFXGibSourceTable.CadaverBloomIndex), BloodFXGibKind.None, Time.frameCount, bloom, 0);
            BloodFXGibClaim claim;
            IBloodFXGibKindHandler handler;
            uint seed;
            BloodFXGibLimbs limbs;
            BloodFXGibVec3 place;
            if (!BloodFXGibNetwork.TryBeginOwnerGib(
                    player, bodyVelocity, cause, false, -1, source,
                    out claim, out handler, out seed, out limbs, out place, out _))
            {
                return;
            }

            // TryBeginOwnerGib has already begun the gib locally at this point; only the network
            // claim depends on the kind.
            if (handler.Kind != BloodFXGibKind.Spill)
            {
                BloodFXBootstrap.Trace("Gib: slot " + claim.Slot + "'s dying-infected bloom burst resolved to " +
                    BloodFXGibKinds.ConfigName(handler.Kind) + ", not Spill; no claim sent.");
                return;
            }

            BloodFXGibNetwork.SendOwnerClaim(claim);
        }

        private static BloodFXGibVec3 ToGib(Vector3 value)
        {
            return new BloodFXGibVec3(value.x, value.y, value.z);
        }

        private static Vector3 ToVector(in BloodFXGibVec3 value)
        {
            return new Vector3(value.X, value.Y, value.Z);
        }

        // --- Forest Giant mouth -------------------------------------------------

        [HarmonyPatch(typeof(ForestGiantAI), "LateUpdate")]
        private static class GiantHold
        {
            [HarmonyPostfix]
            private static void Postfix(ForestGiantAI __instance)
            {
                if (__instance == null)
                {
                    return;
                }

                PlayerControllerB holder = __instance.inSpecialAnimationWithPlayer;
                if (holder == null)
                {
                    return;
                }

                Transform holdPoint = __instance.holdPlayerPoint;
                // Only the host records; on clients Giants stays empty, so TryGetGiantAnchor
                // always fails there.
                if (holdPoint == null || !BloodFXNet.IsHost)
                {
                    return;
                }

                BloodFXGibSpillTrack track = TrackFor(__instance);
                // playerClientId is used as the slot, so it has to match the slot that the kill
                // path passes to TryGetGiantAnchor.
                int slot = (int)holder.playerClientId;
                double time = BloodFXGibNetwork.SpillClock;
                BloodFXGibVec3 position = ToGib(holdPoint.position);
                track.Record(slot, time, in position);
            }
        }

        // --- the dying-infected burst -------------------------------------------

        [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.KillPlayer))]
        private static class OwnerKill
        {
            [HarmonyPrefix]
            [HarmonyPriority(200)]
            private static void Prefix(PlayerControllerB __instance, out bool __state)
            {
                __state = false;
                // Mirrors the conditions under which KillPlayer goes on to kill; otherwise no
                // per-kill state is set and the postfix and finalizer do nothing.
                if (__instance == null || !__instance.IsOwner || __instance.isPlayerDead || !__instance.AllowPlayerDeath())
                {
                    return;
                }

                if (!BloodFXGibApiHost.DescribeVictim(__instance).IsLocal)
                {
                    return;
                }

                _killInProgress = __instance;
                _dyingBurst = null;
                __state = true;
            }

            [HarmonyPostfix]
            [HarmonyPriority(600)]
            private static void Postfix(PlayerControllerB __instance, Vector3 bodyVelocity, CauseOfDeath causeOfDeath, bool __state)
            {
                if (!__state)
                {
                    return;
                }

                CadaverBloomAI bloom = _dyingBurst;
                _dyingBurst = null;
                // The death must have happened; if the kill was cancelled, the recorded burst is
                // thrown away.
                if (bloom == null || __instance == null || !__instance.isPlayerDead)
                {
                    return;
                }

                ClaimDyingBurst(__instance, bodyVelocity, causeOfDeath, bloom);
            }

            [HarmonyFinalizer]
            private static void Finalizer(bool __state)
            {
                if (!__state)
                {
                    return;
                }

                // The finalizer exists for this line: an exception below the prefix must not leak the
                // per-kill state into the next death.
                _killInProgress = null;
                _dyingBurst = null;
            }
        }

        // Marks a lethal bloom burst out of the player whose local KillPlayer is running, once that
        // player is dead and spawns no body of its own.
        [HarmonyPatch(typeof(CadaverBloomAI), "BurstForth", new[] { typeof(PlayerControllerB), typeof(bool), typeof(Vector3), typeof(Vector3) })]
        private static class DyingBurst
        {
            [HarmonyPostfix]
            private static void Postfix(CadaverBloomAI __instance, PlayerControllerB player, bool kill)
            {
                if (!kill || __instance == null || player == null)
                {
                    return;
                }

                PlayerControllerB victim = _killInProgress;
                // Only a burst into the very player whose kill is running, already dead and with
                // no body of its own, counts; a burst out of any other player is ignored.
                if (victim == null || !ReferenceEquals(victim, player) || !player.isPlayerDead || !player.overrideDontSpawnBody)
                {
                    return;
                }

                _dyingBurst = __instance;
            }
        }
    }
}
