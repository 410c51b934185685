using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace TelviVia.Experience.BloodFX
{
    /// <summary>
    /// Places and maintains the projector decals that ride a player's body: wounds from hits while
    /// alive, a final wound at death, and the move of those wounds onto the corpse.
    ///
    /// Placement: the decal is spawned under the chosen rig bone at a surface point on that bone's
    /// segment, projecting toward the segment. Each body region (torso, arm, leg) has its own
    /// profile.
    /// </summary>
    internal static class BloodFXBodyWounds
    {
        /// <summary>
        /// The bone name looked for when walking up from the spine to find the body rig root.
        /// </summary>
        private const string BodyRigRootName = "spine";
        /// <summary>
        /// The key meaning no player is gated. The tick also uses it when there is no local player.
        /// </summary>
        private const int NoGatedPlayer = 0;

        // State of the local-player body-decal gate.
        private static bool _gateTickAdded;
        /// <summary>
        /// The last on or off state pushed to the registry for the gated player.
        /// </summary>
        private static bool _gatedLive;
        /// <summary>
        /// False forces the next tick to push the state again, even if the state has not changed.
        /// </summary>
        private static bool _gateApplied;

        /// <summary>
        /// Worked sizes for the torso: light 0.28–0.42, heavy or final up to 0.42 × 1.15 = 0.483.
        /// The point sits 0.26 out from the spine segment.
        /// </summary>
        private static readonly BloodFXBodyDecals.Profile TorsoProfile = new BloodFXBodyDecals.Profile(
            radius: 0.26f,
            minWidth: 0.28f,
            maxWidth: 0.42f,
            depth: 0.24f,
            frontMargin: 0.04f,
            heavyScale: 1.15f);

        private static readonly BloodFXBodyDecals.Profile ArmProfile = new BloodFXBodyDecals.Profile(
            radius: 0.12f,
            minWidth: 0.15f,
            maxWidth: 0.22f,
            depth: 0.12f,
            frontMargin: 0.03f,
            heavyScale: 1.15f);

        private static readonly BloodFXBodyDecals.Profile LegProfile = new BloodFXBodyDecals.Profile(
            radius: 0.14f,
            minWidth: 0.17f,
            maxWidth: 0.26f,
            depth: 0.14f,
            frontMargin: 0.03f,
            heavyScale: 1.15f);

        /// <summary>
        /// Keyed by instance ID. Each entry is checked against its live object before reuse.
        /// </summary>
        private static readonly Dictionary<int, PlayerRig> PlayerRigs = new Dictionary<int, PlayerRig>(4);
        private static readonly Dictionary<int, CorpseRig> CorpseRigs = new Dictionary<int, CorpseRig>(4);
        /// <summary>
        /// Scratch lists are reused to avoid allocations, and each is cleared after use.
        /// </summary>
        private static readonly List<Transform> RigScratch = new List<Transform>(64);
        private static readonly List<GameObject> WoundScratch = new List<GameObject>(16);
        private static readonly List<int> StaleCorpses = new List<int>(4);

        /// <summary>
        /// Places a wound for a hit on a living player. Once the wound count reaches the cap minus one
        /// the wound is placed at full heavy size. Skips and aborts are traced.
        /// </summary>
        internal static void AddHitWound(PlayerControllerB player, Vector3 direction, bool heavy, string path)
        {
            // A cap of zero turns body wounds off.
            int cfgCap = BloodFXDecalRegistry.BodyWoundCap;
            if (player == null || cfgCap == 0 || !BloodFXAssets.HasBodyPrefabs)
            {
                return;
            }
            // Separate-body gating: a visible foreign body carries its own surface.
            if (BloodFXExternalAvatarBridge.HasActiveExternalBody(player))
            {
                BloodFXBootstrap.Trace("wound SKIPPED (external avatar active) player='"
                    + BloodFXDecalSurfaces.SafeName(player) + "' path=" + path + ".");
                return;
            }
            GameObject prefab = BloodFXAssets.BodyPrefab;
            if (prefab == null)
            {
                return;
            }

            PlayerRig rig = ResolvePlayerRig(player);
            // The random draw picks a slot index into the 16-slot rig arrays, weighted by the side
            // the hit came from.
            int wound = BloodFXWoundBones.Select(UnityEngine.Random.value, FacingSide(player.thisPlayerBody, direction));
            Transform bone = rig.Body[wound];
            // If the chosen slot is empty, slot 0 is used, then the spine anchor. With that anchor
            // the segment end may be missing, which puts the wound at the bone's pivot.
            if (bone == null)
            {
                wound = 0;
                bone = rig.Body[wound] != null ? rig.Body[wound] : ResolveTorsoAnchor(player);
            }
            if (bone == null)
            {
                BloodFXBootstrap.Trace("wound ABORTED (no rig bone) player='"
                    + BloodFXDecalSurfaces.SafeName(player) + "' path=" + path + ".");
                return;
            }
            // Player materials are checked and set up to receive decals before the projector is
            // spawned.
            BloodFXDecalSurfaces.AuditPlayerMaterials(player);
            BloodFXDecalSurfaces.EnsurePlayerReceivesDecals(player);

            int key = player.GetInstanceID();
            // The count is taken before this wound is registered. For example, with a cap of 5 and
            // 4 wounds already placed, this fifth wound is final and gets the largest size.
            bool final = BloodFXDecalRegistry.BodyCount(key) >= cfgCap - 1;
            GameObject placed = Place(bone, rig.Body[BloodFXWoundBones.SegmentEndOf(wound)], wound, direction, heavy, final, prefab, out float size, out Vector3 surface);

            // Arm wounds also show on the first-person arms model while it is visible.
            GameObject mirror = null;
            // Mirrors are made only for the local living owner, and only while the first-person
            // arms are visible. The mirror is copied from the body decal onto the arm bone in the
            // same slot.
            if (BloodFXWoundBones.IsArm(wound) && IsLocalLivingOwner(player) && FirstPersonArmsVisible(player))
            {
                Transform armBone = rig.Arms[wound];
                if (armBone != null)
                {
                    mirror = BloodFXBodyDecals.MirrorOnto(placed, armBone);
                }
            }

            // Local-player gate: a decal born while the player's body is hidden starts hidden too.
            GateNewLiveRigDecal(player, placed);
            // The mirror is registered under the same key, so DropBodyMirrors can remove it later.
            BloodFXDecalRegistry.RegisterBodyWound(key, placed, mirror);

            // The trace string is only built in verbose mode.
            if (!BloodFXBootstrap.Verbose)
            {
                return;
            }
            BloodFXBootstrap.Trace("wound player='" + BloodFXDecalSurfaces.SafeName(player) + "' bone='" + bone.name + "' "
                + "pos=" + BloodFXDirector.Format(surface) + " prefab='" + prefab.name + "' "
                + string.Format("size={0:0.###} ", size)
                + "heavy=" + (heavy ? "y" : "n") + " final=" + (final ? "y" : "n")
                + " mirror=" + (mirror != null ? "y" : "n")
                + " dirKnown=" + (direction.sqrMagnitude > 0.0001f ? "y" : "n") + " path=" + path + " "
                + string.Format("count={0}/{1} ", BloodFXDecalRegistry.BodyCount(key), cfgCap)
                + BloodFXDirector.DescribeProjector(placed) + ".");
        }

        /// <summary>
        /// Places the death wound on the corpse's own rig, as a heavy hit, and registers it with the
        /// player's other body wounds.
        /// </summary>
        internal static void AddDeathWound(PlayerControllerB player, DeadBodyInfo body, Vector3 direction)
        {
            int cfgCap = BloodFXDecalRegistry.BodyWoundCap;
            if (player == null || body == null || cfgCap == 0 || !BloodFXAssets.HasBodyPrefabs)
            {
                return;
            }
            if (BloodFXExternalAvatarBridge.HasActiveExternalBody(player))
            {
                BloodFXBootstrap.Trace("death wound SKIPPED (external avatar active) player='"
                    + BloodFXDecalSurfaces.SafeName(player) + "' corpse='" + body.name + "'.");
                return;
            }
            GameObject prefab = BloodFXAssets.BodyPrefab;
            if (prefab == null)
            {
                return;
            }

            Transform[] corpseRig = ResolveCorpseRig(body);
            // The hit side comes from the living player's body transform, not from the corpse.
            int wound = BloodFXWoundBones.Select(UnityEngine.Random.value, FacingSide(player.thisPlayerBody, direction));
            Transform bone = corpseRig[wound];
            if (bone == null)
            {
                wound = 0;
                // Unlike the live case, there is no spine fallback here, because those bones
                // belong to the living rig.
                bone = corpseRig[wound];
            }
            if (bone == null)
            {
                BloodFXBootstrap.Trace("death wound ABORTED (corpse has no rig bone) player='"
                    + BloodFXDecalSurfaces.SafeName(player) + "' corpse='" + body.name + "'.");
                return;
            }

            int key = player.GetInstanceID();
            // The death wound is always placed as a heavy hit.
            bool final = BloodFXDecalRegistry.BodyCount(key) >= cfgCap - 1;
            GameObject placed = Place(bone, corpseRig[BloodFXWoundBones.SegmentEndOf(wound)], wound, direction, heavy: true, final, prefab, out float size, out Vector3 surface);
            // Corpses never carry arm mirrors.
            BloodFXDecalRegistry.RegisterBodyWound(key, placed, null);

            if (!BloodFXBootstrap.Verbose)
            {
                return;
            }
            BloodFXBootstrap.Trace("death wound player='" + BloodFXDecalSurfaces.SafeName(player) + "' corpse='" + body.name + "' "
                + string.Format("bone='{0}' pos={1} size={2:0.###} ", bone.name, BloodFXDirector.Format(surface), size)
                + string.Format("count={0}/{1} ", BloodFXDecalRegistry.BodyCount(key), cfgCap)
                + BloodFXDirector.DescribeProjector(placed) + ".");
        }

        /// <summary>
        /// Re-parents a player's wounds onto the matching bones of the corpse's rig. With an external
        /// avatar active, the player's body decals are cleared instead.
        /// </summary>
        internal static void MoveToCorpse(PlayerControllerB player, DeadBodyInfo body)
        {
            if (player == null || body == null)
            {
                return;
            }
            int key = player.GetInstanceID();
            // Arm-wound mirrors stay with the living rig; the corpse does not take them.
            BloodFXDecalRegistry.DropBodyMirrors(key);
            if (BloodFXExternalAvatarBridge.HasActiveExternalBody(player))
            {
                // No wounds are moved. The player's body channels are cleared instead.
                BloodFXDecalRegistry.ClearBody(key);
                BloodFXDecalRegistry.ClearSupplementalBodyChannels(key);
                return;
            }

            // The wounds are copied first because RemoveBodyWound changes the registry while this
            // loop runs.
            WoundScratch.Clear();
            BloodFXDecalRegistry.CopyBodyWounds(key, WoundScratch);
            if (WoundScratch.Count == 0)
            {
                return;
            }

            Transform[] corpseRig = ResolveCorpseRig(body);
            // Each wound goes to the corpse bone of the same slot as its current parent; a wound whose
            // bone the corpse rig lacks is dropped.
            int moved = 0;
            int dropped = 0;
            for (int i = 0; i < WoundScratch.Count; i++)
            {
                GameObject decal = WoundScratch[i];
                Transform parent = decal.transform.parent;
                // The slot is found from the current parent's name. This relies on the corpse
                // bones using the same names as the living rig's bones. A wound on a bone that
                // maps to no slot, such as the spine anchor fallback, is dropped.
                int slot = parent != null ? BloodFXWoundBones.SlotOf(parent.name) : -1;
                Transform target = slot >= 0 ? corpseRig[slot] : null;
                if (target == null)
                {
                    BloodFXDecalRegistry.RemoveBodyWound(key, decal);
                    dropped++;
                    continue;
                }
                BloodFXBodyDecals.MoveToBone(decal.transform, target);
                // A wound may have been hidden by the local-player gate; on the corpse it shows.
                BloodFXBodyDecals.SetProjectorEnabled(decal, true);
                moved++;
            }
            // Cleared so the scratch list holds no references to decals.
            WoundScratch.Clear();
            if (BloodFXBootstrap.Verbose)
            {
                BloodFXBootstrap.Trace("corpse player='" + BloodFXDecalSurfaces.SafeName(player) + "' corpse='" + body.name + "' "
                    + string.Format("woundsMoved={0} woundsDropped={1}.", moved, dropped));
            }
        }

        /// <summary>
        /// Drops the player's arm-wound mirrors.
        /// </summary>
        internal static void DropMirrors(PlayerControllerB player)
        {
            if (player != null)
            {
                BloodFXDecalRegistry.DropBodyMirrors(player.GetInstanceID());
            }
        }

        /// <summary>
        /// Clears the rig and corpse caches and resets the local-player gate. Placed decals are left
        /// alone.
        /// </summary>
        internal static void ResetTransientState()
        {
            // The caches are rebuilt lazily on next use. _gateTickAdded stays set because the tick
            // is still registered, and that keeps it from being added twice.
            PlayerRigs.Clear();
            CorpseRigs.Clear();
            WoundScratch.Clear();
            _gatedKey = NoGatedPlayer;
            // With this false, the next tick pushes the current state again, whatever _gatedLive
            // still holds.
            _gateApplied = false;
        }

        /// <summary>
        /// The local-player body-decal gate. While the local living player's own body is not shown,
        /// their body decals are turned off; they come back when the body shows again. The first call
        /// registers a per-frame tick that follows the local player.
        /// </summary>
        internal static void GateNewLiveRigDecal(PlayerControllerB player, GameObject decal)
        {
            if (player == null || decal == null || !IsLocalLivingOwner(player))
            {
                return;
            }
            if (!_gateTickAdded)
            {
                _gateTickAdded = true;
                BloodFXRuntimeDriver.AddTick(LocalBodyGateTick);
            }
            // The new decal gets the current state right away instead of waiting for the next
            // tick.
            BloodFXBodyDecals.SetProjectorEnabled(decal, BodyProjectorsLive(player));
            _gateApplied = false; // a decal just came into existence: re-evaluate the player
        }

        /// <summary>
        /// The delegate is cached so a single instance is handed to AddTick.
        /// </summary>
        private static readonly Action LocalBodyGateTick = TickLocalBodyGate;
        private static int _gatedKey = NoGatedPlayer;

        private static void TickLocalBodyGate()
        {
            StartOfRound round = StartOfRound.Instance;
            PlayerControllerB player = round != null ? round.localPlayerController : null;
            int key = player != null ? player.GetInstanceID() : NoGatedPlayer;
            if (key != _gatedKey)
            {
                if (_gatedKey != NoGatedPlayer)
                {
                    // The subject left the local seat: hand its decals back whole.
                    BloodFXDecalRegistry.SetBodyProjectors(_gatedKey, enabled: true, null);
                }
                _gatedKey = key;
                _gateApplied = false;
            }
            // With no local player, or a local player carrying no body decals, nothing is pushed.
            // A new decal resets _gateApplied, so the state is still pushed once one appears.
            if (key == NoGatedPlayer || !BloodFXDecalRegistry.CarriesBodyDecals(key))
            {
                return;
            }
            bool live = BodyProjectorsLive(player);
            // The registry is only called when the state changes or after a reset or a player
            // change.
            if (_gateApplied && live == _gatedLive)
            {
                return;
            }
            _gatedLive = live;
            _gateApplied = true;
            // Hidden: the player's transform is handed to the registry along with the off state.
            BloodFXDecalRegistry.SetBodyProjectors(key, live, live ? null : player.transform);
            if (BloodFXBootstrap.Verbose)
            {
                BloodFXBootstrap.Trace("body gate player='" + BloodFXDecalSurfaces.SafeName(player)
                    + "' projectors=" + (live ? "on" : "off") + " "
                    + string.Format("count={0}.", BloodFXDecalRegistry.BodyCount(key)));
            }
        }

        /// <summary>
        /// Whether the player's body decals should project: never while an external avatar is the
        /// visible body; otherwise BloodFXWoundGate decides from ownership, model visibility and
        /// whether the model renders shadows only.
        /// </summary>
        private static bool BodyProjectorsLive(PlayerControllerB player)
        {
            if (BloodFXExternalAvatarBridge.HasActiveExternalBody(player))
            {
                return false;
            }
            SkinnedMeshRenderer model = player.thisPlayerModel;
            // Visibility and the shadows-only mode are passed separately. A model that only casts
            // shadows can still be enabled.
            bool modelVisible = model != null && model.enabled && !model.forceRenderingOff;
            bool modelInBodyShadows = model != null && model.shadowCastingMode == ShadowCastingMode.ShadowsOnly;
            return BloodFXWoundGate.BodyProjectorsLive(
                IsLocalLivingOwner(player), modelVisible, modelInBodyShadows);
        }

        /// <summary>
        /// The player's own first-person arms are visible: renderer present, enabled, not forced off,
        /// and not on layer 31.
        /// </summary>
        private static bool FirstPersonArmsVisible(PlayerControllerB player)
        {
            SkinnedMeshRenderer armsModel = player.thisPlayerModelArms;
            return armsModel != null
                && armsModel.enabled
                && !armsModel.forceRenderingOff
                && armsModel.gameObject.layer != 31;
        }

        private static GameObject Place(
            Transform bone,
            Transform segmentEnd,
            int wound,
            Vector3 direction,
            bool heavy,
            bool final,
            GameObject prefab,
            out float size,
            out Vector3 surface)
        {
            BloodFXBodyDecals.Profile widthProfile = ProfileFor(BloodFXWoundBones.RegionOf(wound));
            // Without a segment end the length is 0.
            float segment = segmentEnd != null ? Vector3.Distance(bone.position, segmentEnd.position) : 0f;
            // The span is computed from the largest size this profile can reach, for example 0.483
            // for the torso.
            BloodFXWoundBones.DrawSpan(wound, segment, widthProfile.MaxWidth * widthProfile.HeavyScale, out float drawLow, out float drawHigh);
            // The point along the segment is drawn at random within the span for this wound.
            surface = BloodFXBodyDecals.SegmentSurface(bone, segmentEnd, UnityEngine.Random.Range(drawLow, drawHigh), direction, widthProfile.Radius, out Vector3 inward);
            // The inward axis is passed as the direction, so SpawnAt projects along it toward the
            // bone, not along the raw hit direction.
            return BloodFXBodyDecals.SpawnAt(bone, surface, inward, in widthProfile, final, heavy, prefab, out size);
        }

        private static BloodFXBodyDecals.Profile ProfileFor(BloodFXWoundRegion region)
        {
            switch (region)
            {
                case BloodFXWoundRegion.Arm: return ArmProfile;
                case BloodFXWoundRegion.Leg: return LegProfile;
                // The torso profile also covers any region without its own profile.
                default: return TorsoProfile;
            }
        }

        /// <summary>
        /// The side of the body the hit came from, for the bone draw: the horizontal reverse of the
        /// hit direction dotted with the body's right axis.
        /// </summary>
        private static BloodFXBodySide FacingSide(Transform body, Vector3 direction)
        {
            if (body == null || direction.sqrMagnitude <= 0.0001f)
            {
                return BloodFXWoundBones.FacingSide(directionKnown: false, lateral: 0d);
            }
            // The hit travels attacker→target; the body faces where the hit arrived FROM.
            Vector3 incoming = -direction;
            // The vertical part is dropped. A hit from straight above or below still counts as a
            // known direction, but with a dot of 0.
            incoming.y = 0f;
            if (incoming.sqrMagnitude <= 0.0001f)
            {
                return BloodFXWoundBones.FacingSide(directionKnown: true, lateral: 0d);
            }
            // The dot runs from -1 to 1. A positive value means the hit came from the body's right
            // side.
            return BloodFXWoundBones.FacingSide(directionKnown: true, lateral: Vector3.Dot(incoming.normalized, body.right));
        }

        private static bool IsLocalLivingOwner(PlayerControllerB player)
        {
            StartOfRound round = StartOfRound.Instance;
            // A dead or uncontrolled local player is never gated.
            return round != null && round.localPlayerController == player && player.isPlayerControlled && !player.isPlayerDead;
        }

        // ---- rigs --------------------------------------------------------------------------------

        private static Transform ResolveTorsoAnchor(PlayerControllerB player)
        {
            if (player.upperSpine != null) return player.upperSpine;
            if (player.lowerSpine != null) return player.lowerSpine;
            return null;
        }

        private static PlayerRig ResolvePlayerRig(PlayerControllerB player)
        {
            int key = player.GetInstanceID();
            // A cached rig is reused only for the same player object with its root still alive.
            // Otherwise it is rebuilt.
            if (PlayerRigs.TryGetValue(key, out PlayerRig rig) && rig.Player == player && rig.Root != null)
            {
                return rig;
            }

            Transform root = ResolveBodyRigRoot(player);
            rig = new PlayerRig(player, root);
            // The body and arm slots share the same numbering, so an arm wound's slot picks out
            // the matching bone on the first-person arms rig.
            FillRig(root, rig.Body);
            FillRig(player.playerModelArmsMetarig, rig.Arms);
            PlayerRigs[key] = rig;
            return rig;
        }

        /// <summary>
        /// The body rig root: the first ancestor named "spine" walking up from the lower spine (or the
        /// upper spine when there is none) below the player's own transform. Without one, the lower
        /// spine's parent, or the upper spine when there is no lower spine.
        /// </summary>
        internal static Transform ResolveBodyRigRoot(PlayerControllerB player)
        {
            if (player == null)
            {
                return null;
            }
            Transform spine03 = player.lowerSpine != null ? player.lowerSpine : player.upperSpine;
            Transform stop = player.transform;
            // The walk stops before the player's own transform, so a bone above it is never
            // returned.
            for (Transform walker = spine03; walker != null && walker != stop; walker = walker.parent)
            {
                if (walker.name == BodyRigRootName)
                {
                    return walker;
                }
            }
            return player.lowerSpine != null ? player.lowerSpine.parent : player.upperSpine;
        }

        private static Transform[] ResolveCorpseRig(DeadBodyInfo body)
        {
            int key = body.GetInstanceID();
            // A destroyed body compares equal to null, so its entry stops matching. Stale entries
            // are only purged on a cache miss.
            if (CorpseRigs.TryGetValue(key, out CorpseRig rig) && rig.Body == body)
            {
                return rig.Bones;
            }
            // Drop cache entries whose corpse is gone.
            StaleCorpses.Clear();
            foreach (KeyValuePair<int, CorpseRig> entry in CorpseRigs)
            {
                if (entry.Value.Body == null)
                {
                    StaleCorpses.Add(entry.Key);
                }
            }
            for (int i = 0; i < StaleCorpses.Count; i++)
            {
                CorpseRigs.Remove(StaleCorpses[i]);
            }
            StaleCorpses.Clear();

            rig = new CorpseRig(body);
            FillRig(body.transform, rig.Bones);
            CorpseRigs[key] = rig;
            return rig.Bones;
        }

        /// <summary>
        /// Inactive bones are included. The first transform with a given name claims its slot, and
        /// later ones are ignored. SlotOf must return a value below 16, or the array write throws.
        /// </summary>
        private static void FillRig(Transform root, Transform[] slots)
        {
            if (root == null)
            {
                return;
            }
            root.GetComponentsInChildren(true, RigScratch);
            for (int i = 0; i < RigScratch.Count; i++)
            {
                Transform candidate = RigScratch[i];
                int slot = BloodFXWoundBones.SlotOf(candidate.name);
                if (slot >= 0 && slots[slot] == null)
                {
                    slots[slot] = candidate;
                }
            }
            RigScratch.Clear();
        }

        // ---- records -----------------------------------------------------------------------------

        private sealed class PlayerRig
        {
            internal readonly PlayerControllerB Player;
            internal readonly Transform Root;
            /// <summary>
            /// Both arrays have 16 slots indexed by BloodFXWoundBones.SlotOf.
            /// </summary>
            internal readonly Transform[] Body = new Transform[16];
            internal readonly Transform[] Arms = new Transform[16];

            internal PlayerRig(PlayerControllerB player, Transform root)
            {
                Player = player;
                Root = root;
            }
        }

        /// <summary>
        /// A dead body's body-segment bones, built once per body from its own hierarchy.
        /// </summary>
        private sealed class CorpseRig
        {
            internal readonly DeadBodyInfo Body;
            internal readonly Transform[] Bones = new Transform[16];

            internal CorpseRig(DeadBodyInfo body)
            {
                Body = body;
            }
        }
    }
}
