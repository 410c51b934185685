using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace TelviVia.Experience.BloodFX;

/// <summary>
/// A gibbed player's head as a grabbable item, standing where he died. Players can pick it up,
/// hoarding bugs can carry it off, and a memorial head stays where it was posed.
/// </summary>
internal sealed class BloodFXHeadBody : GrabbableObject
{
    // Gain of the gib thud layered over the stock drop sound.
    const float DropGoreLayerVolume = 0.42f;

    #region Tag
    const int TagBytes = 13;

    /// <summary>
    /// One receive buffer is shared by every head. TryRead is given the length read, so bytes left
    /// over from a longer earlier tag are ignored.
    /// </summary>
    static byte[] _syncBuffer = new byte[TagBytes];

    static readonly BloodFXWireWriter SyncWriter =
        new BloodFXWireWriter(TagBytes);

    BloodFXHeadBodyTag _tag;
    bool _hasTag;

    /// <summary>
    /// The host's record of this head, in the form an observer can rebuild it from. Unset on a
    /// client until synchronization has run.
    /// </summary>
    internal BloodFXHeadBodyTag Tag => _tag;

    /// <summary>Whether <see cref="Tag"/> is a readable record at all.</summary>
    internal bool HasTag => _hasTag;

    /// <summary>
    /// A head that stays where it was posed: neither players nor hoarding bugs pick it up.
    /// </summary>
    internal bool NoPickup => _hasTag && _tag.NoPickup;

    /// <summary>
    /// Whether a hoarding bug is carrying this head, as opposed to a player.
    /// </summary>
    internal bool HeldByEnemy { get; private set; }

    /// <summary>
    /// Whether a hoarding bug has picked this head up since a player last held it.
    /// </summary>
    internal bool MovedByEnemy { get; private set; }

    internal void SetHostTag(in BloodFXHeadBodyTag tag)
    {
        _tag = tag;
        // An invalid tag is stored but leaves HasTag false, so NoPickup reads false.
        _hasTag = tag.IsValid;
    }
    #endregion

    #region Setup
    bool _carried;

    /// <summary>
    /// The prefab this mod instantiates carries no item, so the one from
    /// <see cref="BloodFXHeadBodyPrefab.ItemProperties"/> is applied before the base start runs.
    /// </summary>
    public override void Start()
    {
        if (itemProperties == null)
        {
            itemProperties = BloodFXHeadBodyPrefab.ItemProperties;
        }

        // A null battery would read as "no battery", so one is supplied at birth.
        if (insertedBattery == null)
        {
            insertedBattery = new Battery(false, 1f);
        }

        BloodFXHeadBodyPrefab.BorrowVanillaPresentation();
        base.Start();

        // A destroyed Transform compares equal to null through Unity's overloaded operator, so
        // this turns such a "fake null" into a true null before it reaches the collider filter.
        Transform visual = _visual != null ? _visual : null;
        propColliders = BloodFXHeadBodyColliders.KeepOwn(propColliders, visual, ColliderAlive, ColliderUnder);
        EnsureMixerGroup();

        // A memorial head is posed, never carried, so a bug must not treat it as loot at all.
        if (NoPickup)
        {
            // Taken off the list bugs search for loot, so a bug never sets out for it.
            HoarderBugAI.grabbableObjectsInMap.Remove(gameObject);
        }
    }

    /// <summary>
    /// Kept in static fields so every head shares one delegate instance.
    /// </summary>
    static readonly Func<Collider, bool> ColliderAlive = collider => collider != null;
    static readonly Func<Collider, Transform, bool> ColliderUnder =
        (collider, visual) => collider.transform.IsChildOf(visual);

    public override void PocketItem()
    {
        // As in PlayDropSFX, the group is set before the base call runs.
        EnsureMixerGroup();
        base.PocketItem();
    }

    /// <summary>
    /// Plays the stock drop sound plus a gib thud layered over it.
    /// </summary>
    public override void PlayDropSFX()
    {
        // Source the group before the base method plays through the source, so a drop cannot go
        // out through no group and bypass the sound mixer once.
        EnsureMixerGroup();
        base.PlayDropSFX();
        PlayDropGoreLayer();
    }

    /// <summary>
    /// Plays one of the gib landing clips at a fixed low gain as a one-shot on the item's own
    /// AudioSource.
    /// </summary>
    void PlayDropGoreLayer()
    {
        AudioClip[] clips = BloodFXAssets.GibLandClips;
        if (clips == null || clips.Length == 0)
        {
            return;
        }

        AudioSource source = GetComponent<AudioSource>();
        if (source == null)
        {
            return;
        }

        // The integer Range excludes its upper bound, so any index from 0 to Length - 1 can come
        // up.
        AudioClip clip = clips[UnityEngine.Random.Range(0, clips.Length)];
        if (clip != null)
        {
            // PlayOneShot does not stop the stock drop clip already playing on the same source, so
            // the two layer.
            source.PlayOneShot(clip, DropGoreLayerVolume);
        }
    }

    /// <summary>
    /// Keeps the carry state current: <c>isHeld</c> is polled every frame.
    /// </summary>
    public override void Update()
    {
        base.Update();
        SyncCarry();
    }

    /// <summary>
    /// A hoarding bug picked the head up.
    /// </summary>
    public override void GrabItemFromEnemy(EnemyAI enemy)
    {
        base.GrabItemFromEnemy(enemy);
        // Both flags are set after the base grab so SyncCarry sees the bug as the carrier.
        HeldByEnemy = true;
        MovedByEnemy = true;
        SyncCarry();
    }

    /// <summary>
    /// A hoarding bug let go of the head; if it fell inside the ship it rides along with it.
    /// </summary>
    public override void DiscardItemFromEnemy()
    {
        base.DiscardItemFromEnemy();
        HeldByEnemy = false;
        // Carry state is settled before the ship check, so a head dropped aboard is already marked
        // as free.
        SyncCarry();
        RideShipIfDroppedAboard();
    }

    /// <summary>
    /// When the head's floor position lies inside the ship bounds, it is reparented onto the
    /// elevator and its fall and floor positions are re-expressed in the elevator's local space,
    /// so it travels with the ship. The ship-room item count follows whether it landed in the
    /// inner room.
    /// </summary>
    void RideShipIfDroppedAboard()
    {
        try
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null || round.shipBounds == null || round.elevatorTransform == null)
            {
                return;
            }

            Transform parent = transform.parent;
            // targetFloorPosition is in the parent's local space, while the ship bounds are in
            // world space, so the point is converted before the test.
            Vector3 floor = parent != null ? parent.TransformPoint(targetFloorPosition) : targetFloorPosition;
            if (!round.shipBounds.bounds.Contains(floor))
            {
                return;
            }

            Transform elevator = round.elevatorTransform;
            // World position is kept, so the head does not jump when reparented.
            transform.SetParent(elevator, true);
            // The fall runs between parent-local positions, so both ends are re-expressed against
            // the new elevator parent.
            startFallingPosition = elevator.InverseTransformPoint(transform.position);
            targetFloorPosition = elevator.InverseTransformPoint(floor);
            isInElevator = true;

            bool inShipRoom = round.shipInnerRoomBounds != null && round.shipInnerRoomBounds.bounds.Contains(floor);
            // The count moves only when membership flips. Two drops in the inner room add 1 once,
            // and a drop back into the ship outside the inner room takes it away.
            if (isInShipRoom != inShipRoom)
            {
                isInShipRoom = inShipRoom;
                round.currentShipItemCount += inShipRoom ? 1 : -1;
            }
        }
        catch (Exception e)
        {
            BloodFXBootstrap.Log?.LogWarning(
                "[TelviVia.BloodFX.HeadBody] Putting a head a hoarder bug dropped aboard on the ship failed: "
                + e.GetType().Name + ": " + e.Message);
        }
    }

    void SyncCarry()
    {
        if (isHeld)
        {
            // Any player hold clears the bug history, whoever held it last.
            MovedByEnemy = false;
        }

        // Carried in the hand, either by a player or by a bug.
        bool carried = isHeld || HeldByEnemy;
        // grabbableToEnemies is rewritten only when carrying starts or stops, not on every polled
        // frame.
        if (carried == _carried)
        {
            return;
        }

        _carried = carried;
        // A detached, deactivated or memorial head stays off-limits to bugs even after being set
        // down.
        grabbableToEnemies = !carried && !_detached && !deactivated && !NoPickup;
    }

    /// <summary>
    /// A source without a mixer group would bypass the game's sound mixer, so one is assigned
    /// when it is missing.
    /// </summary>
    void EnsureMixerGroup()
    {
        AudioSource source = GetComponent<AudioSource>();
        if (source != null && source.outputAudioMixerGroup == null)
        {
            source.outputAudioMixerGroup = BloodFXGibAudio.ResolveMixerGroup();
        }
    }
    #endregion

    #region Synchronization
    public override void OnSynchronize<T>(ref BufferSerializer<T> serializer)
    {
        if (serializer.IsWriter)
        {
            // Nothing is written for an instance the host tagged incompletely.
            if (!_hasTag || !_tag.WithPlacement(CurrentPlacement()).Write(SyncWriter))
            {
                return;
            }

            FastBufferWriter writer = serializer.GetFastBufferWriter();
            // The length travels in a single byte, so the tag must stay under 256 bytes; it is 13.
            writer.WriteByteSafe((byte)SyncWriter.Length);
            writer.WriteBytesSafe(SyncWriter.Buffer, SyncWriter.Length);
            return;
        }

        FastBufferReader reader = serializer.GetFastBufferReader();
        reader.ReadByteSafe(out byte length);
        // A length above the fixed buffer could not be copied into it, so the read stops here with
        // an exception.
        if (length == 0 || length > _syncBuffer.Length)
        {
            throw new InvalidOperationException(
                $"head tag of {length} bytes (expected {TagBytes})");
        }

        reader.ReadBytesSafe(ref _syncBuffer, length);
        // An unreadable tag leaves the head untagged, so OnNetworkSpawn warns and builds no visual
        // for it.
        _hasTag = BloodFXHeadBodyTag.TryRead(_syncBuffer, length, out _tag);
    }

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();

        // The host never spawns a head without a record, so reaching here shows up as a log line.
        if (!_hasTag)
        {
            BloodFXHeadBodyHost.WarnUntagged(NetworkObjectId);
            return;
        }

        // Clients rebuild the host's placement from the tag rather than being handed a parent.
        if (!IsServer)
        {
            // The host already holds the real parent; only clients rebuild it.
            ApplySyncedPlacement();
        }

        BuildVisual();

        // Resolved from the tag, which every client has, rather than from host-only state.
        if (_tag.NoPickup)
        {
            // The tag is read on every client, so pickup is barred everywhere, not only on the
            // host.
            BarPickup();
        }
    }

    // Turns off every way of picking the head up: grabbing, enemy grabs, its collider and its
    // scan node.
    void BarPickup()
    {
        grabbable = false;
        grabbableToEnemies = false;

        BoxCollider body = GetComponent<BoxCollider>();
        if (body != null)
        {
            body.enabled = false;
        }

        // Transform.Find with a plain name looks only at direct children.
        Transform node = transform.Find("ScanNode");
        if (node != null)
        {
            node.gameObject.SetActive(false);
        }
    }

    BloodFXHeadBodyPlacement CurrentPlacement()
    {
        return BloodFXHeadBodyTag.PlacementOf(isInElevator, isInShipRoom, isInFactory);
    }

    void ApplySyncedPlacement()
    {
        isInElevator = _tag.InElevator;
        isInShipRoom = _tag.InShipRoom;
        isInFactory = _tag.InFactory;

        StartOfRound round = StartOfRound.Instance;
        if (round == null)
        {
            return;
        }

        // A head outside the elevator goes under the props container.
        Transform parent = _tag.InElevator ? round.elevatorTransform : round.propsContainer;
        if (parent != null)
        {
            transform.SetParent(parent, true);
        }
    }
    #endregion

    #region Ownership
    static readonly BloodFXHeadBodyBugAccess<GrabbableObject, HoarderBugAI, HoarderBugItem> BugAccess =
        new BloodFXHeadBodyBugAccess<GrabbableObject, HoarderBugAI, HoarderBugItem>(
            bug => bug.heldItem,
            bug => bug.heldItem = null,
            bug => bug.targetItem,
            bug => bug.targetItem = null,
            entry => entry.itemGrabbableObject);

    bool _detached;

    public override void OnNetworkDespawn()
    {
        DetachFromEnemies();
        // OnDestroy repeats both calls, so detaching and forgetting must cope with running twice
        // for one head.
        BloodFXHeadBodyHost.Forget(this);
        base.OnNetworkDespawn();
    }

    public override void OnDestroy()
    {
        // List.Remove drops one entry only. With two heads drawing the same mesh, one destroyed
        // head leaves the other's entry, so IsUsingMesh stays true while either lives.
        if (_activeCustomMesh != null)
        {
            ActiveCustomHeadMeshes.Remove(_activeCustomMesh);
            _activeCustomMesh = null;
        }

        // The item clone made in FitToMesh belongs to this head alone: tear it down with the head.
        if (_ownsItemClone && itemProperties != null)
        {
            Destroy(itemProperties);
            itemProperties = null;
            _ownsItemClone = false;
        }

        DetachFromEnemies();
        BloodFXHeadBodyHost.Forget(this);
        base.OnDestroy();
    }

    /// <summary>
    /// Makes every hoarding bug let go of this head - held, targeted, nest and candidate
    /// entries - before the instance goes away.
    /// </summary>
    void DetachFromEnemies()
    {
        // Set before the try, so bugs are kept off this head even when detaching throws.
        _detached = true;
        grabbableToEnemies = false;

        try
        {
            BloodFXHeadBodyDetachment detachment =
                BloodFXHeadBodyEnemies.Detach<GrabbableObject, HoarderBugAI, HoarderBugItem, GameObject>(
                    this,
                    gameObject,
                    FindObjectsOfType<HoarderBugAI>(),
                    BugAccess,
                    HoarderBugAI.HoarderBugItems,
                    HoarderBugAI.grabbableObjectsInMap);

            if (detachment.TouchedBugs)
            {
                BloodFXBootstrap.Trace(
                    $"HeadBody: hoarder bugs let go of the head of gib death #{_tag.DeathId}: {detachment.HeldCleared} held, "
                    + $"{detachment.TargetsCleared} targeted, {detachment.NestEntriesRemoved} nest entries, "
                    + $"{detachment.CandidatesRemoved} candidate entries.");
            }
        }
        catch (Exception e)
        {
            BloodFXBootstrap.Log?.LogWarning(
                "[TelviVia.BloodFX.HeadBody] Letting hoarder bugs go of a head failed: "
                + e.GetType().Name + ": " + e.Message);
        }
    }
    #endregion

    #region Visual
    bool _visualBuilt;
    Transform _visual;
    bool _ownsItemClone;

    void BuildVisual()
    {
        if (_visualBuilt)
        {
            return;
        }

        // Set before the source is chosen, so a head with an unknown variant id is not rebuilt
        // on every synchronization.
        _visualBuilt = true;

        BloodFXHeadBodyPrefab.BorrowVanillaPresentation();

        GameObject[] prefabs = BloodFXAssets.GibHeadPrefabs;
        // A null prefab array is passed as length 0, and a negative index returns before prefabs
        // is indexed.
        int index = BloodFXHeadBodyTag.ResolveVariant(_tag.Variant, prefabs != null ? prefabs.Length : 0);
        if (index < 0 || prefabs[index] == null)
        {
            BloodFXHeadBodyHost.WarnNoVisual();
            return;
        }

        // Prefer the prewarmed visual; instantiate only when none matches.
        GameObject visual = TakeWarmVisual(prefabs[index], transform);
        if (visual == null)
        {
            // Parented without keeping the world pose, so it starts at the prefab pose like a warm
            // visual.
            visual = Instantiate(prefabs[index], transform, false);
        }

        visual.name = "HeadVisual";

        _visual = visual.transform;

        StripPhysics(visual);
        // The whole visual goes on the item's layer, so it is drawn and hit like the item itself.
        SetLayer(visual.transform, gameObject.layer);

        MeshRenderer renderer = visual.GetComponentInChildren<MeshRenderer>(true);
        if (renderer == null)
        {
            return;
        }

        MeshFilter mesh = renderer.GetComponent<MeshFilter>();

        // A customized head draws the suit kit's mesh and materials instead of the authored ones,
        // with its transforms reset so the piece shows at its own size and pose.
        if (mesh != null
            && BloodFXProceduralSuitKit.TryGetPiece(_tag.Slot, _tag.SuitId,
                BloodFXGibCategory.Head, out BloodFXProceduralSuitKit.PieceVisual piece))
        {
            mesh.sharedMesh = piece.Mesh;
            renderer.sharedMaterials = piece.Materials;

            _activeCustomMesh = piece.Mesh;
            ActiveCustomHeadMeshes.Add(piece.Mesh);

            // Reset so the suit piece shows at its own size rather than the authored head's scale.
            visual.transform.localScale = Vector3.one;
            if (renderer.transform != visual.transform)
            {
                renderer.transform.localPosition = Vector3.zero;
                renderer.transform.localRotation = Quaternion.identity;
                renderer.transform.localScale = Vector3.one;
            }
        }
        else
        {
            Dress(renderer, BloodFXGibPieces.ResolveSuit(_tag.SuitId));
        }

        mainObjectRenderer = renderer;

        // The pickup bounds are measured in this instance's own space, so the collider and the
        // hold offset fit what is actually drawn.
        if (mesh == null || mesh.sharedMesh == null)
        {
            // Without a mesh the renderer's world bounds centre the visual, and FitToMesh is
            // skipped, so the collider and vertical offset keep their prefab values.
            visual.transform.position += transform.position - renderer.bounds.center;
            return;
        }

        // Maps the mesh's renderer-local bounds into this head's space, taking in any offset,
        // rotation or scale of the renderer below the head.
        Bounds bounds = BoundsInRoot(mesh.sharedMesh.bounds,
            transform.worldToLocalMatrix * renderer.transform.localToWorldMatrix);
        // Moves the drawn centre onto the head's origin, which matches the collider centre of zero
        // set in FitToMesh.
        visual.transform.localPosition -= bounds.center;
        FitToMesh(bounds.size);
    }

    /// <summary>
    /// Sizes the pickup collider to the mesh and sets the item's <c>verticalOffset</c> from the
    /// mesh height.
    /// </summary>
    void FitToMesh(Vector3 meshSize)
    {
        BoxCollider body = GetComponent<BoxCollider>();
        if (body != null)
        {
            body.center = Vector3.zero;
            body.size = new Vector3(
                BloodFXHeadBodyFit.PickupSide(meshSize.x),
                BloodFXHeadBodyFit.PickupSide(meshSize.y),
                BloodFXHeadBodyFit.PickupSide(meshSize.z));
        }

        // Cloned, not mutated: the original is shared by every instance.
        if (!_ownsItemClone)
        {
            if (itemProperties == null)
            {
                itemProperties = BloodFXHeadBodyPrefab.ItemProperties;
            }

            if (itemProperties != null)
            {
                // Cloned only once per head; later fits write into the same clone.
                itemProperties = Instantiate(itemProperties);
                // HideAndDontSave keeps the clone out of scene saving and unloading, so it lives
                // until OnDestroy destroys it explicitly.
                itemProperties.hideFlags = HideFlags.HideAndDontSave;
                _ownsItemClone = true;
            }
        }

        if (itemProperties != null)
        {
            itemProperties.verticalOffset = BloodFXHeadBodyFit.RestingOffset(meshSize.y);
        }
    }

    /// <summary>
    /// Bounds of an axis-aligned box carried into another space: all eight corners are
    /// transformed and encapsulated.
    /// </summary>
    static Bounds BoundsInRoot(Bounds bounds, Matrix4x4 toTarget)
    {
        Vector3 min = bounds.min;
        Vector3 max = bounds.max;
        // Seeded with a zero-size box at a real corner so encapsulation never includes the origin,
        // as a default Bounds would.
        Bounds moved = new Bounds(toTarget.MultiplyPoint3x4(min), Vector3.zero);

        // Bits 0, 1 and 2 of the corner index pick max or min for x, y and z. Corner 0 is min and
        // seeds the box, corner 7 is max, and corner 5 (binary 101) is (max.x, min.y, max.z).
        for (int corner = 1; corner < 8; corner++)
        {
            moved.Encapsulate(toTarget.MultiplyPoint3x4(new Vector3(
                (corner & 1) != 0 ? max.x : min.x,
                (corner & 2) != 0 ? max.y : min.y,
                (corner & 4) != 0 ? max.z : min.z)));
        }

        return moved;
    }

    static void StripPhysics(GameObject visual)
    {
        // Destroy, not disable: the item's own BoxCollider is the only pickup.
        Collider[] colliders = visual.GetComponentsInChildren<Collider>(true);
        for (int i = 0; i < colliders.Length; i++)
        {
            // Destroy only takes effect at the end of the frame, so the collider is disabled first
            // and leaves physics at once.
            colliders[i].enabled = false;
            Destroy(colliders[i]);
        }
    }

    static void SetLayer(Transform node, int layer)
    {
        node.gameObject.layer = layer;

        for (int i = 0; i < node.childCount; i++)
        {
            SetLayer(node.GetChild(i), layer);
        }
    }

    /// <summary>
    /// Puts <paramref name="suit"/> into the renderer's suit material slot, or the first slot
    /// when none is found.
    /// </summary>
    static void Dress(Renderer renderer, Material suit)
    {
        Material[] materials = renderer.sharedMaterials;
        // Without a suit the authored materials stay as they are.
        if (suit == null || materials.Length == 0)
        {
            return;
        }

        int slot = BloodFXGibPieces.FindSuitMaterialSlot(materials);
        if (slot < 0)
        {
            slot = 0;
        }

        // Only a new array assigned back changes the renderer's slots; the shared Material assets
        // themselves are left untouched.
        Material[] dressed = new Material[materials.Length];
        Array.Copy(materials, dressed, materials.Length);
        dressed[slot] = suit;
        renderer.sharedMaterials = dressed;
    }

    #endregion

    #region Customization
    /// <summary>
    /// Whether a live head is drawing <paramref name="mesh"/> as its customized mesh.
    /// </summary>
    internal static bool IsUsingMesh(Mesh mesh)
    {
        if (mesh == null)
        {
            return false;
        }

        // Compared by reference, so a different Mesh with the same data does not match.
        for (int i = 0; i < ActiveCustomHeadMeshes.Count; i++)
        {
            if (ReferenceEquals(ActiveCustomHeadMeshes[i], mesh))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Shared by all heads, one entry for each live head drawing a custom mesh.
    /// </summary>
    static readonly List<Mesh> ActiveCustomHeadMeshes = new List<Mesh>(4);
    Mesh _activeCustomMesh;
    #endregion

    #region Prewarm
    // Warm visuals wait under an inactive holder that survives scene loads.
    const string WarmVisualRootName = "TelviVia_BloodFXHeadVisualPrewarm";

    static Transform _warmVisualRoot;
    static GameObject _warmVisual;
    static GameObject _warmVisualPrefab;
    static Material[] _warmVisualAuthored;
    static bool _warmVisualLent;

    /// <summary>
    /// Builds the first head visual under the inactive holder. Returns the number built.
    /// </summary>
    internal static int PrewarmVisual()
    {
        // Only one warm visual is kept. While it is lent it still counts, so nothing is built
        // then.
        if (_warmVisual != null)
        {
            return 0;
        }

        GameObject[] prefabs = BloodFXAssets.GibHeadPrefabs;
        if (prefabs == null || prefabs.Length == 0 || prefabs[0] == null)
        {
            return 0;
        }

        if (_warmVisualRoot == null)
        {
            GameObject holder = new GameObject(WarmVisualRootName);
            // The holder is inactive, so a visual banked under it neither renders nor runs.
            holder.SetActive(false);
            holder.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(holder);
            _warmVisualRoot = holder.transform;
        }

        GameObject visual = Instantiate(prefabs[0], _warmVisualRoot, false);
        foreach (Collider collider in visual.GetComponentsInChildren<Collider>(true))
        {
            // Only disabled here; a head that takes the visual destroys them in StripPhysics.
            collider.enabled = false;
        }

        _warmVisual = visual;
        _warmVisualPrefab = prefabs[0];
        _warmVisualLent = false;
        return 1;
    }

    /// <summary>
    /// The prewarmed visual moved under <paramref name="parent"/> with its transform reset to
    /// the prefab pose. Null while none is banked, while it is lent, or when it was built from
    /// another prefab.
    /// </summary>
    static GameObject TakeWarmVisual(GameObject prefab, Transform parent)
    {
        GameObject visual = _warmVisual;
        // The bank holds only the first prefab, so a head of another variant instantiates its own.
        if (visual == null || _warmVisualLent || _warmVisualPrefab != prefab)
        {
            return null;
        }

        // The head now owns the visual, and the bank stays empty until PrewarmVisual runs again.
        _warmVisual = null;
        _warmVisualPrefab = null;

        Transform t = visual.transform;
        t.SetParent(parent, false);
        ResetToPrefabPose(t, prefab.transform);
        return visual;
    }

    /// <summary>
    /// Lends the warm visual to <paramref name="rig"/> at <paramref name="localPosition"/>,
    /// dressed in <paramref name="suit"/>. The authored materials are kept so
    /// <see cref="ReturnWarmVisual"/> can restore them. Returns null while unavailable.
    /// </summary>
    internal static GameObject LendWarmVisual(Transform rig, Vector3 localPosition, Material suit)
    {
        if (_warmVisual == null || _warmVisualLent || rig == null)
        {
            return null;
        }

        MeshRenderer lent = _warmVisual.GetComponentInChildren<MeshRenderer>(true);
        // The authored materials are saved before Dress replaces a slot.
        _warmVisualAuthored = lent != null ? lent.sharedMaterials : null;
        if (lent != null)
        {
            Dress(lent, suit);
        }

        Transform t = _warmVisual.transform;
        t.SetParent(rig, false);
        t.localPosition = localPosition;
        _warmVisualLent = true;
        return _warmVisual;
    }

    /// <summary>
    /// Takes back a lent visual: restores its authored materials and puts it under the holder
    /// again, or destroys it when the holder or its prefab is gone. No-op when none is lent.
    /// </summary>
    internal static void ReturnWarmVisual()
    {
        if (!_warmVisualLent)
        {
            return;
        }

        // The loan ends even when the visual was destroyed while lent.
        _warmVisualLent = false;
        Material[] authored = _warmVisualAuthored;
        _warmVisualAuthored = null;
        if (_warmVisual == null)
        {
            return;
        }

        if (_warmVisualRoot == null || _warmVisualPrefab == null)
        {
            // With no holder or prefab to return to, the visual is destroyed rather than left
            // under the rig.
            Destroy(_warmVisual);
            _warmVisual = null;
            _warmVisualPrefab = null;
            return;
        }

        MeshRenderer r = _warmVisual.GetComponentInChildren<MeshRenderer>(true);
        if (r != null && authored != null)
        {
            r.sharedMaterials = authored;
        }

        Transform t = _warmVisual.transform;
        t.SetParent(_warmVisualRoot, false);
        ResetToPrefabPose(t, _warmVisualPrefab.transform);
    }

    static void ResetToPrefabPose(Transform node, Transform prefab)
    {
        node.localPosition = prefab.localPosition;
        node.localRotation = prefab.localRotation;
        node.localScale = prefab.localScale;
    }
    #endregion
}

/// <summary>
/// The drop, grab and pocket sounds of a head item.
/// </summary>
internal readonly struct BloodFXHeadBodyFoley<TClip>
    where TClip : class
{
    internal BloodFXHeadBodyFoley(TClip dropSfx, TClip grabSfx, TClip pocketSfx)
    {
        DropSfx = dropSfx;
        GrabSfx = grabSfx;
        PocketSfx = pocketSfx;
    }

    internal TClip DropSfx
    {
        get;
    }

    internal TClip GrabSfx
    {
        get;
    }

    internal TClip PocketSfx
    {
        get;
    }
}

/// <summary>
/// Accessors for an item's liveness, names, flags and sounds, given as delegates so their users
/// need no engine types.
/// </summary>
internal sealed class BloodFXHeadBodyItemAccess<TItem, TClip>
    where TItem : class
    where TClip : class
{
    internal BloodFXHeadBodyItemAccess(
                                    Func<TItem, bool> isItemAlive,
                                    Func<TClip, bool> isClipAlive,
                                    Func<TItem, string> objectName,
                                    Func<TItem, string> itemName,
                                    Func<TItem, bool> isTwoHanded,
                                    Func<TItem, bool> isScrap,
                                    Func<TItem, bool> hasIcon,
                                    Func<TItem, TClip> dropSfx,
                                    Func<TItem, TClip> grabSfx,
                                    Func<TItem, TClip> pocketSfx)
    {
        IsItemAlive = isItemAlive;
        IsClipAlive = isClipAlive;
        ObjectName = objectName;
        ItemName = itemName;
        IsTwoHanded = isTwoHanded;
        IsScrap = isScrap;
        HasIcon = hasIcon;
        DropSfx = dropSfx;
        GrabSfx = grabSfx;
        PocketSfx = pocketSfx;
    }

    internal Func<TItem, bool> IsItemAlive
    {
        get;
    }

    internal Func<TClip, bool> IsClipAlive
    {
        get;
    }

    internal Func<TItem, string> ObjectName
    {
        get;
    }

    internal Func<TItem, string> ItemName
    {
        get;
    }

    internal Func<TItem, bool> IsTwoHanded
    {
        get;
    }

    internal Func<TItem, bool> IsScrap
    {
        get;
    }

    internal Func<TItem, bool> HasIcon
    {
        get;
    }

    internal Func<TItem, TClip> DropSfx
    {
        get;
    }

    internal Func<TItem, TClip> GrabSfx
    {
        get;
    }

    internal Func<TItem, TClip> PocketSfx
    {
        get;
    }
}
