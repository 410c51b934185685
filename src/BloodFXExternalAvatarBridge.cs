/*
 * Finds which replacement avatar, if any, stands in for a player's native body, and collapses
 * limbs on a custom ragdoll. A lookup first tries a body-replacement component found by
 * reflection. It then looks for a humanoid Animator under the player that survives the exclusion
 * filters, and finally checks a VRM manager's instance list. A small ring buffer of recent deaths
 * lets callers map a suit id back to a player slot within a few seconds. All state is static:
 * reflection caches are filled on first use, and the scratch lists and bone array are reused and
 * cleared by each method, so calls must not overlap.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace TelviVia.Experience.BloodFX;

/// <summary>
/// Static, so the death buffer, reflection caches and scratch buffers below are shared by every
/// caller for the life of the process.
/// </summary>
internal static class BloodFXExternalAvatarBridge
{
    /// <summary>
    /// Ring buffer size. A ninth recorded death overwrites the oldest entry, whether or not it was
    /// consumed.
    /// </summary>
    private const int RecentDeathCapacity = 8;
    /// <summary>
    /// Entries older than this are ignored by both passes of ConsumeRecentDeadSlot.
    /// </summary>
    private const float RecentDeathWindowSeconds = 5f;
    /// <summary>
    /// A repeat report of the same slot and suit inside this gap refreshes the existing entry's
    /// time instead of adding a new entry.
    /// </summary>
    private const float SameDeathDedupeSeconds = 0.25f;
    /// <summary>
    /// Default entries have Valid false, so slots that were never written are skipped by every
    /// scan.
    /// </summary>
    private static readonly RecentDeathEntry[] RecentDeaths = new RecentDeathEntry[RecentDeathCapacity];
    /// <summary>
    /// Reused to avoid allocating on each lookup. Every method that fills it clears it before
    /// returning, so its contents never outlive one scan.
    /// </summary>
    private static readonly List<Animator> AnimatorScratch = new List<Animator>(8);
    private static readonly List<SkinnedMeshRenderer> SmrScratch = new List<SkinnedMeshRenderer>(8);
    private static readonly List<Behaviour> BehaviourScratch = new List<Behaviour>(16);
    /// <summary>
    /// Holds at most five distinct bones chosen for collapse. The live count is passed alongside
    /// it, and entries are nulled once they are scaled.
    /// </summary>
    private static readonly Transform[] CollapsedBonesScratch = new Transform[5];
    /// <summary>
    /// Next slot to overwrite. Once the buffer has wrapped, this is also the oldest entry, which is
    /// why ConsumeRecentDeadSlot's first pass starts here.
    /// </summary>
    private static int _recentDeathWriteIndex;

    private const BindingFlags AnyMemberFlags =
        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    // --- ModelReplacementAPI (reflection) ---
    private static bool _probedMrapi;
    /// <summary>
    /// Stays null when the type cannot be resolved or probing throws. Callers treat null as "no
    /// replacement component to consult".
    /// </summary>
    private static Type? _mrapiBodyReplacementType;
    /// <summary>
    /// Each of these can be null on its own when the member is absent. Reads through ?. then yield
    /// null and the related check fails.
    /// </summary>
    private static FieldInfo? _mrapiIsActiveField;
    private static FieldInfo? _mrapiReplacementModelField;
    private static FieldInfo? _mrapiReplacementDeadBodyField;
    private static FieldInfo? _mrapiDeadBodyField;
    private static FieldInfo? _mrapiSuitNameField;

    // --- LethalVRM / BetterLethalVRM (optional, best effort) ---
    private static bool _probedVrm;
    /// <summary>
    /// Set once by EnsureVrmProbed from the first of two candidate type names that resolves.
    /// </summary>
    private static Type? _vrmManagerType;
    private static FieldInfo? _vrmInstancesField;
    /// <summary>
    /// Item type that the four player/root members below were bound for. A different item type
    /// triggers a rebind.
    /// </summary>
    private static Type? _vrmInstanceItemType;
    private static FieldInfo? _vrmItemPlayerField;
    private static FieldInfo? _vrmItemRootField;
    private static PropertyInfo? _vrmItemPlayerProp;
    private static PropertyInfo? _vrmItemRootProp;

    // --- JiggleRigBuilder reflection cache ---
    private static Type? _jiggleBuilderType;
    /// <summary>
    /// Cached per builder type in TargetsAnyCollapsedBone. A new builder type resets the
    /// element-level cache too.
    /// </summary>
    private static FieldInfo? _jiggleRootTransformField;
    private static FieldInfo? _jiggleRigsListField;
    private static Type? _jiggleRigElemType;
    private static FieldInfo? _jiggleElemRootField;

    /// <summary>
    /// Returns true for an active replacement component, or, when the native model is hidden or the
    /// player is dead, for any humanoid avatar that TryGetGenericExternalAvatar accepts.
    /// </summary>
    internal static bool HasActiveExternalBody(PlayerControllerB player)
    {
        if (player == null)
        {
            return false;
        }

        if (TryGetMrapiAvatar(player, out _, out _))
        {
            return true;
        }

        // If the native model is still visible, do not guess an external avatar; doing so can grab an
        // internal first-person rig/arms and spray the player's camera container.
        if (!player.isPlayerDead
            && player.thisPlayerModel != null
            && player.thisPlayerModel.enabled)
        {
            return false;
        }

        // Only a fallback for non-MrAPI replacement mods while the native body has already been hidden.
        return TryGetGenericExternalAvatar(player, out _, out _);
    }

    /// <summary>
    /// Tries up to three passes. Example: slot 2, suit 5. It first tries player 2, using suit 5 in
    /// the cache key. If that fails, it tries players that are controlled or dead and wear suit 5.
    /// Last, it tries any player wearing suit 5. With a negative suit id, only the slot is tried.
    /// The out values are those of the last successful resolve, or null on failure.
    /// </summary>
    internal static bool TryResolveAvatarForSlotOrSuit(
        int playerSlot,
        int suitId,
        out GameObject? avatarRoot,
        out Animator? humanoidAnimator,
        out string? cacheKey)
    {
        avatarRoot = null;
        humanoidAnimator = null;
        cacheKey = null;

        StartOfRound? sor = StartOfRound.Instance;
        PlayerControllerB?[]? players = sor != null ? sor.allPlayerScripts : null;
        if (players == null)
        {
            return false;
        }

        // The uint cast rejects negative slots and slots past the end in one compare: -1 becomes
        // 4294967295.
        if ((uint)playerSlot < (uint)players.Length
            && TryResolveFromPlayer(players[playerSlot], suitId, out avatarRoot, out humanoidAnimator, out cacheKey))
        {
            return true;
        }

        if (suitId < 0)
        {
            return false;
        }

        // The provided player index may not be the dying player; only match other players by suit id.
        for (int i = 0; i < players.Length; i++)
        {
            PlayerControllerB? candidate = players[i];
            if (candidate == null)
            {
                continue;
            }

            // Players in play are preferred here. The loop below drops that condition and may
            // retry candidates this pass already rejected.
            if ((candidate.isPlayerControlled || candidate.isPlayerDead)
                && candidate.currentSuitID == suitId
                && TryResolveFromPlayer(candidate, suitId, out avatarRoot, out humanoidAnimator, out cacheKey))
            {
                return true;
            }
        }

        for (int i = 0; i < players.Length; i++)
        {
            PlayerControllerB? candidate = players[i];
            if (candidate != null
                && candidate.currentSuitID == suitId
                && TryResolveFromPlayer(candidate, suitId, out avatarRoot, out humanoidAnimator, out cacheKey))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Negative slots are ignored. Example: slot 1, suit 3 is recorded at t=10.0. A second report
    /// at 10.2 only moves the entry's time to 10.2. A third at 10.4 is again within 0.25 s of 10.2,
    /// so a steady stream of reports keeps one entry alive. A refresh keeps the entry's Consumed
    /// flag.
    /// </summary>
    internal static void RecordRecentDeath(int playerSlot, int suitId)
    {
        if (playerSlot < 0)
        {
            return;
        }

        float now = Time.unscaledTime;
        for (int i = 0; i < RecentDeathCapacity; i++)
        {
            if (RecentDeaths[i].Valid
                && RecentDeaths[i].Slot == playerSlot
                && RecentDeaths[i].SuitId == suitId
                && now - RecentDeaths[i].Time >= 0f
                && now - RecentDeaths[i].Time <= SameDeathDedupeSeconds)
            {
                RecentDeaths[i].Time = now;
                return;
            }
        }

        // Writes at the rotating index without checking whether the slot still holds an unconsumed
        // death.
        RecentDeaths[_recentDeathWriteIndex] = new RecentDeathEntry
        {
            Slot = playerSlot,
            SuitId = suitId,
            Time = now,
            Consumed = false,
            Valid = true,
        };
        // Wraps around, e.g. index 7 goes back to 0.
        _recentDeathWriteIndex = (_recentDeathWriteIndex + 1) % RecentDeathCapacity;
    }

    /// <summary>
    /// Returns a slot for a recent death, or -1. A negative suitId matches any suit. Example: slot
    /// 2 suit 5 recorded at t=1 and slot 4 suit 5 at t=2, called at t=3 with suit 5. The first call
    /// returns 2 and marks it consumed, the second returns 4, and a third falls to the newest-first
    /// fallback and returns 4 again.
    /// </summary>
    internal static int ConsumeRecentDeadSlot(int suitId)
    {
        float now = Time.unscaledTime;

        for (int i = 0; i < RecentDeathCapacity; i++)
        {
            // Walks oldest to newest from the write index, so the earliest unconsumed death is
            // handed out first.
            int index = (_recentDeathWriteIndex + i) % RecentDeathCapacity;
            ref RecentDeathEntry entry = ref RecentDeaths[index];
            if (!entry.Valid || entry.Consumed)
            {
                continue;
            }

            float age = now - entry.Time;
            if (age < 0f || age > RecentDeathWindowSeconds)
            {
                continue;
            }

            if (suitId >= 0 && entry.SuitId != suitId)
            {
                continue;
            }

            entry.Consumed = true;
            return entry.Slot;
        }

        // Fallback: use the most recent death within the recent window, even if already consumed.
        for (int i = 1; i <= RecentDeathCapacity; i++)
        {
            // Walks newest to oldest. Adding the capacity keeps the modulo non-negative: write
            // index 0 with i=1 gives (0-1+8)%8=7.
            int index = (_recentDeathWriteIndex - i + RecentDeathCapacity) % RecentDeathCapacity;
            ref RecentDeathEntry entry = ref RecentDeaths[index];
            if (!entry.Valid)
            {
                continue;
            }

            float age = now - entry.Time;
            if (age < 0f || age > RecentDeathWindowSeconds)
            {
                continue;
            }

            if (suitId >= 0 && entry.SuitId != suitId)
            {
                continue;
            }

            return entry.Slot;
        }

        return -1;
    }

    /// <summary>
    /// Finds the avatar ragdoll that goes with one native dead body. The owning player comes from
    /// the body's script, or from its id when the script is null. A replacement component's dead
    /// body is accepted only when it is tied to this native body. Otherwise the first humanoid
    /// Animator under the body, inactive ones included, is used. Returns false when neither is
    /// found.
    /// </summary>
    internal static bool TryGetCustomRagdoll(
        DeadBodyInfo body,
        out GameObject? customRagdoll,
        out Animator? humanoidAnimator)
    {
        customRagdoll = null;
        humanoidAnimator = null;
        if (body == null)
        {
            return false;
        }

        PlayerControllerB? player = body.playerScript != null
            ? body.playerScript
            : ResolvePlayerById(body.playerObjectId);

        // Accept the MrAPI replacement dead body only when it belongs to this native body.
        EnsureMrapiProbed();
        if (player != null && _mrapiBodyReplacementType != null)
        {
            try
            {
                Component? comp = player.GetComponent(_mrapiBodyReplacementType);
                // A component that is not a Behaviour has no enabled flag and passes. If the
                // IsActive field is missing, the pattern gets null and the branch is skipped.
                if (comp != null && (!(comp is Behaviour beh) || beh.enabled)
                    && _mrapiIsActiveField?.GetValue(comp) is bool active && active)
                {
                    GameObject? replacementDead = _mrapiReplacementDeadBodyField?.GetValue(comp) as GameObject;
                    object? mrapiDead = _mrapiDeadBodyField?.GetValue(comp);
                    GameObject? mrapiDeadGo = mrapiDead as GameObject
                        ?? (mrapiDead as Component)?.gameObject;
                    // Either the component's own dead-body reference is this native body, or the
                    // replacement is parented under it. A replacement tied to a different body is
                    // rejected.
                    if (replacementDead != null
                        && (mrapiDeadGo == body.gameObject
                            || replacementDead.transform.IsChildOf(body.transform)))
                    {
                        customRagdoll = replacementDead;
                        humanoidAnimator = FindBestHumanoidAnimator(replacementDead);
                        return true;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        // Otherwise look for a humanoid Animator parented under this native body.
        body.GetComponentsInChildren(true, AnimatorScratch);
        // Unlike FindBestHumanoidAnimator, a non-humanoid Animator is never accepted here.
        Animator? generic = null;
        for (int i = 0; i < AnimatorScratch.Count; i++)
        {
            Animator candidate = AnimatorScratch[i];
            if (candidate != null && candidate.isHuman)
            {
                generic = candidate;
                break;
            }
        }

        // Cleared before either return so the next user of the list starts empty.
        AnimatorScratch.Clear();
        if (generic != null)
        {
            customRagdoll = generic.gameObject;
            humanoidAnimator = generic;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Hides requested limbs by setting each limb's root bone scale to zero, which also collapses
    /// its child bones and the skin weighted to them. Bones come from the humanoid bone map when an
    /// Animator is humanoid, otherwise from a name search. Returns false when no bone was found.
    /// primaryCollapsedBone is the first bone added, e.g. the head when Head is among the flags on
    /// a humanoid rig.
    /// </summary>
    internal static bool CollapseCustomRagdollLimbs(
        GameObject? customRagdoll,
        Animator? anim,
        BloodFXGibPartialLimb limbs,
        out Transform? primaryCollapsedBone)
    {
        primaryCollapsedBone = null;
        if (customRagdoll == null || limbs == 0)
        {
            return false;
        }

        // A null or generic Animator is swapped for the best one under the ragdoll.
        // FindBestHumanoidAnimator may still return a generic Animator, which is why isHuman is
        // rechecked below.
        if (anim == null || !anim.isHuman)
        {
            anim = FindBestHumanoidAnimator(customRagdoll);
        }

        int count = 0;
        if (anim != null && anim.isHuman)
        {
            if ((limbs & BloodFXGibPartialLimb.Head) != 0)
            {
                // Rigs that map no Head bone fall back to Neck so a head request still collapses
                // something.
                Transform? head = anim.GetBoneTransform(HumanBodyBones.Head);
                if (head == null)
                {
                    head = anim.GetBoneTransform(HumanBodyBones.Neck);
                }

                AddCollapsedBone(head, ref count);
            }

            if ((limbs & BloodFXGibPartialLimb.ArmLeft) != 0)
            {
                AddCollapsedBone(anim.GetBoneTransform(HumanBodyBones.LeftUpperArm), ref count);
            }

            if ((limbs & BloodFXGibPartialLimb.ArmRight) != 0)
            {
                AddCollapsedBone(anim.GetBoneTransform(HumanBodyBones.RightUpperArm), ref count);
            }

            if ((limbs & BloodFXGibPartialLimb.LegLeft) != 0)
            {
                AddCollapsedBone(anim.GetBoneTransform(HumanBodyBones.LeftUpperLeg), ref count);
            }

            if ((limbs & BloodFXGibPartialLimb.LegRight) != 0)
            {
                AddCollapsedBone(anim.GetBoneTransform(HumanBodyBones.RightUpperLeg), ref count);
            }
        }
        else
        {
            // Only flag bits 1<<0 through 1<<4 are examined. Each set bit's root bone name is
            // searched depth-first under the ragdoll.
            for (int i = 0; i < 5; i++)
            {
                BloodFXGibPartialLimb bit = (BloodFXGibPartialLimb)(1 << i);
                if ((limbs & bit) == 0)
                {
                    continue;
                }

                string boneName = BloodFXGibPartialLimbs.RootBoneName(bit);
                Transform? byName = FindTransformByName(customRagdoll.transform, boneName);
                AddCollapsedBone(byName, ref count);
            }
        }

        if (count == 0)
        {
            return false;
        }

        // Disable JiggleRigBuilder behaviours that target one of the collapsed bones before zeroing their scale.
        DisableCollapsedJiggleRigs(customRagdoll, count);

        // Scaling happens only after the jiggle builders are disabled, as the comment above
        // requires.
        for (int i = 0; i < count; i++)
        {
            Transform? bone = CollapsedBonesScratch[i];
            // Safe to dereference because AddCollapsedBone never stores null below count.
            bone!.localScale = Vector3.zero;
            primaryCollapsedBone ??= bone;
            // Nulling the entry empties the shared array for the next call.
            CollapsedBonesScratch[i] = null;
        }

        return true;
    }

    /// <summary>
    /// Same work, discarding the primary bone.
    /// </summary>
    internal static void CollapseCustomRagdollLimbs(GameObject? customRagdoll, Animator? anim, BloodFXGibPartialLimb limbs)
    {
        _ = CollapseCustomRagdollLimbs(customRagdoll, anim, limbs, out _);
    }

    /// <summary>
    /// Returns null when there is no round instance or the id is out of range. The uint cast also
    /// rejects negative ids.
    /// </summary>
    internal static PlayerControllerB? ResolvePlayerById(int playerId)
    {
        StartOfRound? sor = StartOfRound.Instance;
        PlayerControllerB?[]? players = sor != null ? sor.allPlayerScripts : null;
        if (players == null || (uint)playerId >= (uint)players.Length)
        {
            return null;
        }

        return players[playerId];
    }

    /// <summary>
    /// Resolves one player's avatar and builds a cache key from it. A negative suitId falls back to
    /// the player's current suit. Example: component type T, suit 3, suit name "Blue", largest mesh
    /// "Body" gives "T|suit=3|sname=Blue|mesh=Body". Without a suit name, the sname segment is left
    /// out.
    /// </summary>
    private static bool TryResolveFromPlayer(
        PlayerControllerB? player,
        int suitId,
        out GameObject? avatarRoot,
        out Animator? humanoidAnimator,
        out string? cacheKey)
    {
        avatarRoot = null;
        humanoidAnimator = null;
        cacheKey = null;

        if (player == null)
        {
            return false;
        }

        int suit = suitId >= 0 ? suitId : player.currentSuitID;
        if (TryGetMrapiAvatar(player, out Component? mrapiComp, out GameObject? mrapiModel))
        {
            avatarRoot = mrapiModel;
            // mrapiModel is non-null whenever TryGetMrapiAvatar returned true.
            humanoidAnimator = FindBestHumanoidAnimator(mrapiModel!);

            string sname = string.Empty;
            try
            {
                if (_mrapiSuitNameField != null)
                {
                    // A missing or non-string suit name leaves sname empty, so the shorter key
                    // form is used.
                    sname = _mrapiSuitNameField.GetValue(mrapiComp!) as string ?? string.Empty;
                }
            }
            catch (Exception)
            {
                sname = string.Empty;
            }

            // Falls back to the short name when FullName is null.
            string liveType = mrapiComp!.GetType().FullName ?? mrapiComp.GetType().Name;
            cacheKey = string.IsNullOrEmpty(sname)
                ? liveType + "|suit=" + suit + "|mesh=" + PrimarySharedMeshName(mrapiModel!)
                : liveType + "|suit=" + suit + "|sname=" + sname + "|mesh=" + PrimarySharedMeshName(mrapiModel!);
            return true;
        }

        // Native model still visible on a live player: never guess an external model.
        if (!player.isPlayerDead && player.thisPlayerModel != null && player.thisPlayerModel.enabled)
        {
            return false;
        }

        if (TryGetGenericExternalAvatar(player, out GameObject? generic, out Animator? anim))
        {
            avatarRoot = generic;
            humanoidAnimator = anim;
            // The "ext|" prefix keeps these keys apart from keys that start with a component type
            // name.
            cacheKey = "ext|" + generic!.name + "|mesh=" + PrimarySharedMeshName(generic);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Succeeds only when the player has the probed component, the component is enabled (or is not
    /// a Behaviour), its IsActive field reads true, and its replacementModel field holds a
    /// GameObject. Any reflection exception counts as no avatar.
    /// </summary>
    private static bool TryGetMrapiAvatar(PlayerControllerB player, out Component? mrapiComponent, out GameObject? replacementModel)
    {
        mrapiComponent = null;
        replacementModel = null;
        EnsureMrapiProbed();
        if (_mrapiBodyReplacementType == null || player == null)
        {
            return false;
        }

        try
        {
            Component? comp = player.GetComponent(_mrapiBodyReplacementType);
            if (comp == null || (comp is Behaviour behaviour && !behaviour.enabled))
            {
                return false;
            }

            if (!(_mrapiIsActiveField?.GetValue(comp) is bool active && active))
            {
                return false;
            }

            GameObject? model = _mrapiReplacementModelField?.GetValue(comp) as GameObject;
            if (model == null)
            {
                return false;
            }

            mrapiComponent = comp;
            replacementModel = model;
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Picks the first humanoid Animator under the player, inactive ones included, that passes
    /// every filter. If none does, it asks the VRM manager.
    /// </summary>
    private static bool TryGetGenericExternalAvatar(PlayerControllerB player, out GameObject? avatarRoot, out Animator? humanoidAnimator)
    {
        avatarRoot = null;
        humanoidAnimator = null;
        if (player == null)
        {
            return false;
        }

        player.GetComponentsInChildren(true, AnimatorScratch);
        Animator? anim = null;
        for (int i = 0; i < AnimatorScratch.Count; i++)
        {
            Animator? candidate = AnimatorScratch[i];
            // The native body's own Animator is never a candidate.
            if (candidate == null || candidate == player.playerBodyAnimator || !candidate.isHuman)
            {
                continue;
            }

            // A live player's candidate must be active in the scene hierarchy.
            if (!player.isPlayerDead && !candidate.gameObject.activeInHierarchy)
            {
                continue;
            }

            // A dead player's candidate only needs its own object active, so one under an inactive
            // parent still qualifies.
            if (player.isPlayerDead && !candidate.gameObject.activeSelf)
            {
                continue;
            }

            if (IsExcludedPlayerSubtree(candidate.transform, player))
            {
                continue;
            }

            // Only a live remote player's mesh must be enabled. For the local player or a dead
            // player, a disabled renderer with a mesh still counts.
            if (!HasValidSkinnedMesh(
                    candidate.gameObject,
                    requireEnabled: !player.isPlayerDead && !IsLocalPlayer(player)))
            {
                continue;
            }

            anim = candidate;
            break;
        }

        AnimatorScratch.Clear();

        if (anim != null)
        {
            avatarRoot = anim.gameObject;
            humanoidAnimator = anim;
            return true;
        }

        if (TryGetVrmManagerAvatar(player, out avatarRoot, out humanoidAnimator))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Walks from the candidate itself up to, but not including, the player root. It returns true
    /// if any step is the first-person arms, the arms metarig, the camera container or the gameplay
    /// camera. It also returns true for a name containing "ArmsOnly" or "CameraContainer" (any
    /// case), or a transform carrying a grabbable item, dead body or enemy component. A candidate
    /// outside the player's hierarchy is walked up to the scene root.
    /// </summary>
    private static bool IsExcludedPlayerSubtree(Transform candidate, PlayerControllerB player)
    {
        Transform playerRoot = player.transform;
        Transform? arms = player.thisPlayerModelArms != null ? player.thisPlayerModelArms.transform : null;
        Transform? metarig = player.playerModelArmsMetarig;
        Transform? cameraContainer = player.cameraContainerTransform;
        Transform? gameplayCamera = player.gameplayCamera != null ? player.gameplayCamera.transform : null;

        for (Transform? t = candidate; t != null && t != playerRoot; t = t.parent)
        {
            if (t == arms || t == metarig || t == cameraContainer || t == gameplayCamera)
            {
                return true;
            }

            string? name = t.name;
            if (name != null
                && (name.IndexOf("ArmsOnly", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("CameraContainer", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                return true;
            }

            if (t.GetComponent<GrabbableObject>() != null
                || t.GetComponent<DeadBodyInfo>() != null
                || t.GetComponent<EnemyAI>() != null)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// True once any skinned renderer under root, inactive ones included, has a shared mesh and,
    /// when required, is enabled.
    /// </summary>
    private static bool HasValidSkinnedMesh(GameObject root, bool requireEnabled)
    {
        root.GetComponentsInChildren(true, SmrScratch);
        bool any = false;
        for (int i = 0; i < SmrScratch.Count; i++)
        {
            SkinnedMeshRenderer? smr = SmrScratch[i];
            if (smr == null || smr.sharedMesh == null)
            {
                continue;
            }

            if (requireEnabled && !smr.enabled)
            {
                continue;
            }

            any = true;
            break;
        }

        SmrScratch.Clear();
        return any;
    }

    private static bool IsLocalPlayer(PlayerControllerB player)
    {
        StartOfRound? sor = StartOfRound.Instance;
        return sor != null && sor.localPlayerController == player;
    }

    /// <summary>
    /// Returns the first humanoid Animator under root, inactive ones included, or else the first
    /// Animator of any kind. It returns null only when root is null or has no Animator.
    /// </summary>
    private static Animator? FindBestHumanoidAnimator(GameObject root)
    {
        if (root == null)
        {
            return null;
        }

        root.GetComponentsInChildren(true, AnimatorScratch);
        Animator? humanoid = null;
        Animator? any = null;
        for (int i = 0; i < AnimatorScratch.Count; i++)
        {
            Animator? anim = AnimatorScratch[i];
            if (anim == null)
            {
                continue;
            }

            any ??= anim;
            if (anim.isHuman)
            {
                humanoid = anim;
                break;
            }
        }

        AnimatorScratch.Clear();
        return humanoid ?? any;
    }

    /// <summary>
    /// Names the shared mesh with the most vertices. Example: "Body" with 1200 vertices beats
    /// "Hair" with 300. On a tie, the earlier mesh wins because the compare is strict. Returns the
    /// root's name when there is no mesh or the mesh name is empty, and "none" for a null root.
    /// </summary>
    private static string PrimarySharedMeshName(GameObject root)
    {
        if (root == null)
        {
            return "none";
        }

        root.GetComponentsInChildren(true, SmrScratch);
        Mesh? best = null;
        int bestVertices = -1;
        for (int i = 0; i < SmrScratch.Count; i++)
        {
            SkinnedMeshRenderer? smr = SmrScratch[i];
            Mesh? mesh = smr != null ? smr.sharedMesh : null;
            if (mesh == null)
            {
                continue;
            }

            int verts = mesh.vertexCount;
            if (verts > bestVertices)
            {
                bestVertices = verts;
                best = mesh;
            }
        }

        SmrScratch.Clear();
        if (best == null)
        {
            return root!.name;
        }

        return string.IsNullOrEmpty(best.name) ? root!.name : best.name;
    }

    /// <summary>
    /// Ignores null bones and duplicates, and silently drops bones past the array's five slots.
    /// count advances only when a bone is stored.
    /// </summary>
    private static void AddCollapsedBone(Transform? bone, ref int count)
    {
        if (bone == null || count >= CollapsedBonesScratch.Length)
        {
            return;
        }

        for (int i = 0; i < count; i++)
        {
            if (CollapsedBonesScratch[i] == bone)
            {
                return;
            }
        }

        CollapsedBonesScratch[count++] = bone;
    }

    /// <summary>
    /// Disables every enabled behaviour whose type is named exactly JiggleRigBuilder, in any
    /// namespace, that sits under or drives a collapsed bone. Already disabled builders are skipped
    /// and left as they are.
    /// </summary>
    private static void DisableCollapsedJiggleRigs(GameObject customRagdoll, int collapsedCount)
    {
        customRagdoll.GetComponentsInChildren(true, BehaviourScratch);
        for (int i = 0; i < BehaviourScratch.Count; i++)
        {
            Behaviour? beh = BehaviourScratch[i];
            if (beh == null || !beh.enabled)
            {
                continue;
            }

            Type behType = beh.GetType();
            if (!string.Equals(behType.Name, "JiggleRigBuilder", StringComparison.Ordinal))
            {
                continue;
            }

            // Disable builders that live under a collapsed bone or whose rigs drive one, even when the
            // builder sits outside the collapsed chain.
            if (!IsUnderAnyCollapsedBone(beh.transform, collapsedCount)
                && !TargetsAnyCollapsedBone(beh, behType, collapsedCount))
            {
                continue;
            }

            beh.enabled = false;
        }

        BehaviourScratch.Clear();
    }

    /// <summary>
    /// Reads the builder's rootTransform, then each element of its jiggleRigs list, through fields
    /// cached per type. It returns true on the first root that lies under a collapsed bone. A
    /// missing field skips that check, and any reflection exception yields false.
    /// </summary>
    private static bool TargetsAnyCollapsedBone(Behaviour beh, Type behType, int collapsedCount)
    {
        try
        {
            // Rebinding on a new builder type also resets the element cache, since element types
            // belong to the builder type.
            if (_jiggleBuilderType != behType)
            {
                _jiggleBuilderType = behType;
                _jiggleRootTransformField = AccessTools.Field(behType, "rootTransform");
                _jiggleRigsListField = AccessTools.Field(behType, "jiggleRigs");
                _jiggleRigElemType = null;
                _jiggleElemRootField = null;
            }

            if (_jiggleRootTransformField != null)
            {
                Transform? root = _jiggleRootTransformField.GetValue(beh) as Transform;
                if (root != null && IsUnderAnyCollapsedBone(root, collapsedCount))
                {
                    return true;
                }
            }

            if (_jiggleRigsListField is null
                || _jiggleRigsListField.GetValue(beh) is not IList rigs)
            {
                return false;
            }

            for (int j = 0; j < rigs.Count; j++)
            {
                object? rigObj = rigs[j];
                if (rigObj == null)
                {
                    continue;
                }

                Type elemType = rigObj.GetType();
                // Elements are rebound per runtime type, so a list with mixed element types
                // rebinds on each switch.
                if (_jiggleRigElemType != elemType)
                {
                    _jiggleRigElemType = elemType;
                    _jiggleElemRootField = AccessTools.Field(elemType, "rootTransform");
                }

                if (_jiggleElemRootField == null)
                {
                    continue;
                }

                Transform? rigRoot = _jiggleElemRootField.GetValue(rigObj) as Transform;
                if (rigRoot != null && IsUnderAnyCollapsedBone(rigRoot, collapsedCount))
                {
                    return true;
                }
            }
        }
        catch (Exception)
        {
        }

        return false;
    }

    /// <summary>
    /// Transform.IsChildOf is also true when candidate is the bone itself. A builder sitting on a
    /// collapsed bone therefore counts.
    /// </summary>
    private static bool IsUnderAnyCollapsedBone(Transform candidate, int collapsedCount)
    {
        for (int i = 0; i < collapsedCount; i++)
        {
            Transform? bone = CollapsedBonesScratch[i];
            if (bone != null && candidate.IsChildOf(bone))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Depth-first, pre-order, exact ordinal match, root included. Returns the first hit. Recursion
    /// depth equals hierarchy depth.
    /// </summary>
    private static Transform? FindTransformByName(Transform root, string name)
    {
        if (root == null || string.IsNullOrEmpty(name))
        {
            return null;
        }

        if (string.Equals(root.name, name, StringComparison.Ordinal))
        {
            return root;
        }

        int n = root.childCount;
        for (int i = 0; i < n; i++)
        {
            Transform? hit = FindTransformByName(root.GetChild(i), name);
            if (hit != null)
            {
                return hit;
            }
        }

        return null;
    }

    /// <summary>
    /// Walks base types with DeclaredOnly so private fields declared on a base class are found,
    /// which a single GetField call on the derived type does not return. The most derived
    /// declaration wins.
    /// </summary>
    private static FieldInfo? FindFieldQuiet(Type type, string name)
    {
        for (Type? cur = type; cur != null; cur = cur.BaseType)
        {
            FieldInfo? field = cur.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly);
            if (field != null)
            {
                return field;
            }
        }

        return null;
    }

    /// <summary>
    /// Same base-type walk as FindFieldQuiet, for properties.
    /// </summary>
    private static PropertyInfo? FindPropertyQuiet(Type type, string name)
    {
        for (Type? cur = type; cur != null; cur = cur.BaseType)
        {
            PropertyInfo? prop = cur.GetProperty(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly);
            if (prop != null)
            {
                return prop;
            }
        }

        return null;
    }

    /// <summary>
    /// Probes only once: the flag is set before the lookup, so a missing type or an exception is
    /// never retried. Callers check the type before any field.
    /// </summary>
    private static void EnsureMrapiProbed()
    {
        if (_probedMrapi)
        {
            return;
        }

        // Setting the flag first also means a throw during probing still counts as probed.
        _probedMrapi = true;
        try
        {
            _mrapiBodyReplacementType = AccessTools.TypeByName("ModelReplacement.BodyReplacementBase");
            if (_mrapiBodyReplacementType == null)
            {
                return;
            }

            _mrapiIsActiveField = FindFieldQuiet(_mrapiBodyReplacementType, "IsActive");
            _mrapiReplacementModelField = FindFieldQuiet(_mrapiBodyReplacementType, "replacementModel");
            _mrapiReplacementDeadBodyField = FindFieldQuiet(_mrapiBodyReplacementType, "replacementDeadBody");
            _mrapiDeadBodyField = FindFieldQuiet(_mrapiBodyReplacementType, "deadBody");
            _mrapiSuitNameField = FindFieldQuiet(_mrapiBodyReplacementType, "suitName");
        }
        catch (Exception)
        {
            // Clearing only the type is enough, because every user checks it before reading the
            // fields.
            _mrapiBodyReplacementType = null;
        }
    }

    /// <summary>
    /// Probes once for a manager type under either of two names, then for an instances collection
    /// under any of three field names.
    /// </summary>
    private static void EnsureVrmProbed()
    {
        if (_probedVrm)
        {
            return;
        }

        _probedVrm = true;
        try
        {
            _vrmManagerType = AccessTools.TypeByName("LethalVRM.LethalVRMManager")
                ?? AccessTools.TypeByName("BetterLethalVRM.LethalVRMManager");
            if (_vrmManagerType == null)
            {
                return;
            }

            _vrmInstancesField = FindFieldQuiet(_vrmManagerType, "instances")
                ?? FindFieldQuiet(_vrmManagerType, "Instances")
                ?? FindFieldQuiet(_vrmManagerType, "avatars");
        }
        catch (Exception)
        {
            _vrmManagerType = null;
        }
    }

    /// <summary>
    /// Reads the manager's instance collection. A static field is read with no target. An instance
    /// field needs a manager found by FindObjectOfType, which only sees active objects. It returns
    /// the first item whose player member is this player and whose root member resolves to a
    /// GameObject, directly or through a Component. Exceptions end the scan with false.
    /// </summary>
    private static bool TryGetVrmManagerAvatar(PlayerControllerB player, out GameObject? avatarRoot, out Animator? humanoidAnimator)
    {
        avatarRoot = null;
        humanoidAnimator = null;
        EnsureVrmProbed();
        if (_vrmManagerType == null || _vrmInstancesField == null)
        {
            return false;
        }

        try
        {
            object? mgr = _vrmInstancesField.IsStatic ? null : UnityEngine.Object.FindObjectOfType(_vrmManagerType);
            if (!_vrmInstancesField.IsStatic && mgr == null)
            {
                return false;
            }

            object? instancesObj = _vrmInstancesField.GetValue(mgr);
            if (instancesObj is not IEnumerable enumerable)
            {
                return false;
            }

            foreach (object? item in enumerable)
            {
                if (item == null)
                {
                    continue;
                }

                // Binding is cheap when the item type repeats, because BindVrmItemMembers returns
                // early on the cached type.
                BindVrmItemMembers(item.GetType());
                object? playerObj = _vrmItemPlayerField != null
                    ? _vrmItemPlayerField.GetValue(item)
                    : _vrmItemPlayerProp?.GetValue(item, null);
                PlayerControllerB? itemPlayer = playerObj as PlayerControllerB;
                if (itemPlayer != player)
                {
                    continue;
                }

                object? rootObj = _vrmItemRootField != null
                    ? _vrmItemRootField.GetValue(item)
                    : _vrmItemRootProp?.GetValue(item, null);
                GameObject? root = rootObj as GameObject ?? (rootObj as Component)?.gameObject;
                if (root == null)
                {
                    continue;
                }

                avatarRoot = root;
                humanoidAnimator = FindBestHumanoidAnimator(root);
                return true;
            }
        }
        catch (Exception)
        {
        }

        return false;
    }

    /// <summary>
    /// Binds player and root members for one item type, trying the listed names in order. A
    /// property is looked up only when no field of that role was found, so the field always takes
    /// precedence when reading.
    /// </summary>
    private static void BindVrmItemMembers(Type itemType)
    {
        if (_vrmInstanceItemType == itemType)
        {
            return;
        }

        _vrmInstanceItemType = itemType;
        _vrmItemPlayerField = FindFieldQuiet(itemType, "player")
            ?? FindFieldQuiet(itemType, "playerController")
            ?? FindFieldQuiet(itemType, "Player");
        _vrmItemPlayerProp = _vrmItemPlayerField == null
            ? FindPropertyQuiet(itemType, "Player")
                ?? FindPropertyQuiet(itemType, "player")
            : null;
        _vrmItemRootField = FindFieldQuiet(itemType, "instance")
            ?? FindFieldQuiet(itemType, "root")
            ?? FindFieldQuiet(itemType, "avatar")
            ?? FindFieldQuiet(itemType, "gameObject");
        _vrmItemRootProp = _vrmItemRootField == null
            ? FindPropertyQuiet(itemType, "Root")
                ?? FindPropertyQuiet(itemType, "Instance")
            : null;
    }

    /// <summary>
    /// A default entry has Valid false, which is how unwritten ring slots are told apart. The first
    /// pass of ConsumeRecentDeadSlot sets Consumed, and the fallback pass ignores it.
    /// </summary>
    private struct RecentDeathEntry
    {
        internal int Slot;
        internal int SuitId;
        internal float Time;
        internal bool Consumed;
        internal bool Valid;
    }
}
