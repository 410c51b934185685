/*
 * Places blood wound decals on a player's body bones when hit or killed, and carries them over to
 * the corpse. Bones are found by slot number through BloodFXWoundBones.SlotOf and cached per
 * instance ID: PlayerRigs holds body and first-person arm bones, CorpseRigs the corpse bones.
 * AddHitWound and AddDeathWound pick a slot, build the decal through Place and register it under
 * the player's ID. MoveToCorpse later drops viewmodel mirrors and reparents each registered wound
 * to the same-slot corpse bone. ResetTransientState empties the caches, which are rebuilt on the
 * next lookup.
 */
using DecalLayerEnum = UnityEngine.Rendering.HighDefinition.DecalLayerEnum;

namespace TelviVia.Experience.BloodFX
{
    internal static class BloodFXBodyWounds
    {
        /// <summary>
        /// Arguments follow Profile's order: radius, min width, max width, depth, front margin,
        /// heavy scale. Torso decals are wider and deeper than limb ones.
        /// </summary>
        private static readonly BloodFXBodyDecals.Profile TorsoProfile = new BloodFXBodyDecals.Profile(0.26f, 0.28f, 0.42f, 0.24f, 0.04f, 1.15f);
        private static readonly BloodFXBodyDecals.Profile ArmProfile = new BloodFXBodyDecals.Profile(0.12f, 0.15f, 0.22f, 0.12f, 0.03f, 1.15f);
        private static readonly BloodFXBodyDecals.Profile LegProfile = new BloodFXBodyDecals.Profile(0.14f, 0.17f, 0.26f, 0.14f, 0.03f, 1.15f);

        private const string BodyRigRootName = "spine";

        private static readonly System.Collections.Generic.Dictionary<int, PlayerRig> PlayerRigs = new System.Collections.Generic.Dictionary<int, PlayerRig>(4);
        private static readonly System.Collections.Generic.Dictionary<int, CorpseRig> CorpseRigs = new System.Collections.Generic.Dictionary<int, CorpseRig>(4);
        /// <summary>
        /// Reused scratch lists keep bone searches and wound copies from allocating on each call,
        /// and each is cleared after use.
        /// </summary>
        private static readonly System.Collections.Generic.List<UnityEngine.Transform> RigScratch = new System.Collections.Generic.List<UnityEngine.Transform>(64);
        private static readonly System.Collections.Generic.List<UnityEngine.GameObject> WoundScratch = new System.Collections.Generic.List<UnityEngine.GameObject>(16);
        private static readonly System.Collections.Generic.List<int> StaleCorpses = new System.Collections.Generic.List<int>(4);

        private sealed class PlayerRig
        {
            internal readonly GameNetcodeStuff.PlayerControllerB Player;
            internal readonly UnityEngine.Transform Root;
            /// <summary>
            /// Both arrays are indexed by wound slot: Body is filled from the body rig root, and
            /// Arms from the first-person arms rig used for mirrors.
            /// </summary>
            internal readonly UnityEngine.Transform[] Body = new UnityEngine.Transform[16];
            internal readonly UnityEngine.Transform[] Arms = new UnityEngine.Transform[16];

            internal PlayerRig(GameNetcodeStuff.PlayerControllerB player, UnityEngine.Transform root)
            {
                Player = player;
                Root = root;
            }
        }

        private sealed class CorpseRig
        {
            internal readonly DeadBodyInfo Body;
            internal readonly UnityEngine.Transform[] Bones = new UnityEngine.Transform[16];

            internal CorpseRig(DeadBodyInfo body)
            {
                Body = body;
            }
        }

        internal static void AddHitWound(GameNetcodeStuff.PlayerControllerB player, UnityEngine.Vector3 direction, bool heavy, string path)
        {
            int cap = BloodFXDecalRegistry.BodyWoundCap;
            if (player == null || cap == 0 || !BloodFXAssets.HasBodyPrefabs) return;

            var prefab = BloodFXAssets.BodyPrefab;
            if (prefab == null) return;

            var rig = ResolvePlayerRig(player);
            // The slot is drawn from a random value and from which side of the body faced the hit.
            int wound = BloodFXWoundBones.Select(UnityEngine.Random.value, FacingSide(player.thisPlayerBody, direction));
            UnityEngine.Transform bone = rig.Body[wound];
            // A missing bone falls back to slot 0, then to the upper or lower spine. The segment
            // end passed to Place still comes from the rig entry for slot 0.
            if (bone == null)
            {
                wound = 0;
                bone = rig.Body[wound] != null ? rig.Body[wound] : ResolveTorsoAnchor(player);
            }

            if (bone == null)
            {
                BloodFXBootstrap.Trace("wound ABORTED (no rig bone) player='" + BloodFXDecalSurfaces.SafeName(player) + "' path=" + path + ".");
                return;
            }

            BloodFXDecalSurfaces.AuditPlayerMaterials(player);
            BloodFXDecalSurfaces.EnsurePlayerDecalLayer(player);
            BloodFXDecalSurfaces.EnsurePlayerReceivesDecals(player);

            int playerId = player.GetInstanceID();
            // final marks the wound that reaches the cap: with a cap of 4 and 3 wounds counted, 3
            // >= 3, so this one gets the largest size.
            bool final = BloodFXDecalRegistry.BodyCount(playerId) >= cap - 1;
            var visual = Place(bone, rig.Body[BloodFXWoundBones.SegmentEndOf(wound)], wound, direction, heavy, final, prefab, PlayerDecalLayer(), out float size, out UnityEngine.Vector3 surface);

            // Only the viewmodel rig shows a first-person player's own arms, so a mirror fired on a remote player is dead weight.
            UnityEngine.GameObject mirror = null;
            if (BloodFXWoundBones.IsArm(wound) && IsLocalLivingOwner(player))
            {
                UnityEngine.Transform arm = rig.Arms[wound];
                if (arm != null)
                {
                    // The copy goes onto the viewmodel bone of the same slot at the same local
                    // offset.
                    mirror = BloodFXBodyDecals.MirrorOnto(visual, arm);
                }
            }

            BloodFXDecalRegistry.RegisterBodyWound(playerId, visual, mirror);
            // The long trace string is built only in verbose mode.
            if (!BloodFXBootstrap.Verbose) return;

            BloodFXBootstrap.Trace("wound player='" + BloodFXDecalSurfaces.SafeName(player) + "' bone='" + bone.name + "' " +
                $"pos={BloodFXDirector.Format(surface)} prefab='{prefab.name}' size={size:0.###} " +
                "heavy=" + (heavy ? "y" : "n") + " final=" + (final ? "y" : "n") + " mirror=" + (mirror != null ? "y" : "n") +
                " dirKnown=" + (direction.sqrMagnitude > 0.0001f ? "y" : "n") + " path=" + path + " " +
                $"decalPath={BloodFXDecalSurfaces.ActivePathName} " + $"count={BloodFXDecalRegistry.BodyCount(playerId)}/{cap} " + BloodFXDirector.DescribeProjector(visual) + ".");
        }

        internal static void AddDeathWound(GameNetcodeStuff.PlayerControllerB player, DeadBodyInfo body, UnityEngine.Vector3 direction)
        {
            int cap = BloodFXDecalRegistry.BodyWoundCap;
            if (player == null || body == null || cap == 0 || !BloodFXAssets.HasBodyPrefabs) return;

            var prefab = BloodFXAssets.BodyPrefab;
            if (prefab == null) return;

            var corpse = ResolveCorpseRig(body);
            // Side is still judged from the living player's body transform, not the corpse.
            int wound = BloodFXWoundBones.Select(UnityEngine.Random.value, FacingSide(player.thisPlayerBody, direction));
            UnityEngine.Transform bone = corpse[wound];
            // Only slot 0 is a fallback here; the spine anchors belong to the living player, not
            // the corpse.
            if (bone == null)
            {
                wound = 0;
                bone = corpse[wound];
            }

            if (bone == null)
            {
                BloodFXBootstrap.Trace("death wound ABORTED (corpse has no rig bone) player='" + BloodFXDecalSurfaces.SafeName(player) + "' corpse='" + body.name + "'.");
                return;
            }

            int playerId = player.GetInstanceID();
            bool final = BloodFXDecalRegistry.BodyCount(playerId) >= cap - 1;
            // Death wounds are always heavy and never mirrored.
            var visual = Place(bone, corpse[BloodFXWoundBones.SegmentEndOf(wound)], wound, direction, true, final, prefab, PlayerDecalLayer(), out float size, out UnityEngine.Vector3 surface);
            // Registered under the player's instance ID, so the cap count and MoveToCorpse treat
            // hit and death wounds of this player as one set.
            BloodFXDecalRegistry.RegisterBodyWound(playerId, visual, null);
            if (!BloodFXBootstrap.Verbose) return;

            BloodFXBootstrap.Trace("death wound player='" + BloodFXDecalSurfaces.SafeName(player) + "' corpse='" + body.name + "' " +
                $"bone='{bone.name}' pos={BloodFXDirector.Format(surface)} size={size:0.###} " + $"count={BloodFXDecalRegistry.BodyCount(playerId)}/{cap} " + BloodFXDirector.DescribeProjector(visual) + ".");
        }

        internal static void MoveToCorpse(GameNetcodeStuff.PlayerControllerB player, DeadBodyInfo body)
        {
            if (player == null || body == null) return;

            int playerId = player.GetInstanceID();
            // Mirrors sit on the first-person arms rig, which has no corpse counterpart, so they
            // are dropped before wounds move.
            BloodFXDecalRegistry.DropBodyMirrors(playerId);

            WoundScratch.Clear();
            BloodFXDecalRegistry.CopyBodyWounds(playerId, WoundScratch);
            if (WoundScratch.Count == 0)
            {
                return;
            }

            var corpse = ResolveCorpseRig(body);
            int moved = 0, dropped = 0;
            for (int i = 0; i < WoundScratch.Count; i++)
            {
                var visual = WoundScratch[i];
                UnityEngine.Transform from = visual.transform.parent;
                // The slot is read back from the parent bone's name. An unparented wound or an
                // unknown name gives -1, and that wound is removed from the registry.
                int wound = from != null ? BloodFXWoundBones.SlotOf(from.name) : -1;
                UnityEngine.Transform target = wound >= 0 ? corpse[wound] : null;
                if (target == null)
                {
                    BloodFXDecalRegistry.RemoveBodyWound(playerId, visual);
                    dropped++;
                    continue;
                }

                // Local offsets are kept, so the wound sits on the corpse bone as it sat on the
                // living one.
                BloodFXBodyDecals.MoveToBone(visual.transform, target);
                moved++;
            }

            // Cleared again so the scratch list holds no decal references between calls.
            WoundScratch.Clear();
            if (BloodFXBootstrap.Verbose)
            {
                BloodFXBootstrap.Trace("corpse player='" + BloodFXDecalSurfaces.SafeName(player) + "' corpse='" + body.name + "' " +
                    $"woundsMoved={moved} woundsDropped={dropped}.");
            }
        }

        internal static void DropMirrors(GameNetcodeStuff.PlayerControllerB player)
        {
            if (player != null)
            {
                BloodFXDecalRegistry.DropBodyMirrors(player.GetInstanceID());
            }
        }

        internal static void ResetTransientState()
        {
            PlayerRigs.Clear();
            CorpseRigs.Clear();
            WoundScratch.Clear();
        }

        private static UnityEngine.GameObject Place(
            UnityEngine.Transform bone, UnityEngine.Transform segmentEnd, int wound, UnityEngine.Vector3 direction,
            bool heavy, bool final, UnityEngine.GameObject prefab, DecalLayerEnum layer, out float size, out UnityEngine.Vector3 surface)
        {
            BloodFXBodyDecals.Profile profile = ProfileFor(BloodFXWoundBones.RegionOf(wound));
            // The point along the bone is drawn from the slot's span, then SegmentSurface pushes
            // it out by the region radius toward the hit.
            BloodFXWoundBones.SegmentSpan(wound, out float along0, out float along1);
            surface = BloodFXBodyDecals.SegmentSurface(bone, segmentEnd, UnityEngine.Random.Range(along0, along1), direction, profile.Radius, out UnityEngine.Vector3 inward);
            // inward is passed as the direction, so SpawnAt's axis is the outward offset and
            // ProjectAlong receives the inward vector.
            var visual = BloodFXBodyDecals.SpawnAt(bone, surface, inward, in profile, final, heavy, prefab, layer, out size);
            return visual;
        }

        private static BloodFXBodyDecals.Profile ProfileFor(BloodFXWoundRegion region)
        {
            switch (region)
            {
                case BloodFXWoundRegion.Arm: return ArmProfile;
                case BloodFXWoundRegion.Leg: return LegProfile;
                default: return TorsoProfile;
            }
        }

        /// <summary>
        /// Decal layer 7 is used only while body decal isolation is active; otherwise the decal
        /// uses every layer.
        /// </summary>
        private static DecalLayerEnum PlayerDecalLayer() => BloodFXDecalSurfaces.BodyDecalLayerIsolationActive
            ? DecalLayerEnum.DecalLayer7
            : DecalLayerEnum.Everything;

        private static BloodFXBodySide FacingSide(UnityEngine.Transform body, UnityEngine.Vector3 direction)
        {
            // An unknown body or direction reports no side information, while a purely vertical
            // hit counts as known with zero lateral component.
            if (body == null || direction.sqrMagnitude <= 0.0001f)
            {
                return BloodFXWoundBones.FacingSide(false, 0d);
            }

            UnityEngine.Vector3 towardHit = -direction;
            towardHit.y = 0f;
            if (towardHit.sqrMagnitude <= 0.0001f)
            {
                return BloodFXWoundBones.FacingSide(true, 0d);
            }

            // The dot of the flattened toward-hit direction with the body's right runs from -1 to
            // 1. A hit travelling along -body.right gives 1.
            return BloodFXWoundBones.FacingSide(true, UnityEngine.Vector3.Dot(towardHit.normalized, body.right));
        }

        // The first-person owner's own body only.
        private static bool IsLocalLivingOwner(GameNetcodeStuff.PlayerControllerB player)
        {
            var round = StartOfRound.Instance;
            // The player must still be controlled and alive, so mirrors stop once the local player
            // dies.
            return round != null && round.localPlayerController == player && player.isPlayerControlled && !player.isPlayerDead;
        }

        private static UnityEngine.Transform ResolveTorsoAnchor(GameNetcodeStuff.PlayerControllerB player)
        {
            if (player.upperSpine != null) return player.upperSpine;
            if (player.lowerSpine != null) return player.lowerSpine;

            return null;
        }

        private static PlayerRig ResolvePlayerRig(GameNetcodeStuff.PlayerControllerB player)
        {
            int id = player.GetInstanceID();
            // A cached entry is reused only if it belongs to this player object and its root is
            // not destroyed; otherwise both bone arrays are rebuilt.
            if (PlayerRigs.TryGetValue(id, out var rig) && rig.Player == player && rig.Root != null)
            {
                return rig;
            }

            UnityEngine.Transform root = ResolveBodyRigRoot(player);
            rig = new PlayerRig(player, root);
            FillRig(root, rig.Body);
            // The same slot can thus name a visible body bone in Body and a viewmodel bone in
            // Arms.
            FillRig(player.playerModelArmsMetarig, rig.Arms);
            PlayerRigs[id] = rig;
            return rig;
        }

        // The ancestor of the torso anchor named `spine`, else the lower spine's parent.
        internal static UnityEngine.Transform ResolveBodyRigRoot(GameNetcodeStuff.PlayerControllerB player)
        {
            if (player == null) return null;

            UnityEngine.Transform anchor = player.lowerSpine != null ? player.lowerSpine : player.upperSpine;
            UnityEngine.Transform self = player.transform;
            // The walk stops at the player's own transform, so a `spine` above the player is never
            // picked.
            for (UnityEngine.Transform cursor = anchor; cursor != null && cursor != self; cursor = cursor.parent)
            {
                if (cursor.name == BodyRigRootName)
                {
                    return cursor;
                }
            }

            // With neither spine set this returns null, FillRig leaves every slot empty, and
            // ResolvePlayerRig rebuilds on each call because Root is null.
            return player.lowerSpine != null ? player.lowerSpine.parent : player.upperSpine;
        }

        private static UnityEngine.Transform[] ResolveCorpseRig(DeadBodyInfo body)
        {
            int id = body.GetInstanceID();
            // An entry under this ID that refers to another body is replaced below.
            if (CorpseRigs.TryGetValue(id, out var rig) && rig.Body == body)
            {
                return rig.Bones;
            }

            // Sweep out rigs of despawned corpses before adding a new one.
            StaleCorpses.Clear();
            // Keys are collected first because a Dictionary cannot be changed while it is
            // enumerated; a destroyed DeadBodyInfo compares equal to null.
            foreach (var entry in CorpseRigs)
            {
                if (entry.Value.Body == null) StaleCorpses.Add(entry.Key);
            }
            for (int i = 0; i < StaleCorpses.Count; i++) CorpseRigs.Remove(StaleCorpses[i]);
            StaleCorpses.Clear();

            rig = new CorpseRig(body);
            FillRig(body.transform, rig.Bones);
            CorpseRigs[id] = rig;
            return rig.Bones;
        }

        private static void FillRig(UnityEngine.Transform root, UnityEngine.Transform[] slots)
        {
            if (root == null)
            {
                return;
            }

            // Inactive children and root itself are included. When several transforms map to one
            // slot, the first returned keeps it.
            root.GetComponentsInChildren(true, RigScratch);
            for (int i = 0; i < RigScratch.Count; i++)
            {
                UnityEngine.Transform bone = RigScratch[i];
                int wound = BloodFXWoundBones.SlotOf(bone.name);
                if (wound >= 0 && slots[wound] == null)
                {
                    slots[wound] = bone;
                }
            }

            // Cleared so the scratch list does not keep bone references alive.
            RigScratch.Clear();
        }
    }
}
