using System;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace TelviVia.Experience.BloodFX;

/// <summary>
/// NGO registration for <c>BloodFX_HeadBody</c> with no token in the prefab list.
/// </summary>
/// <remarks>
/// The object is registered through NGO's prefab-handler table instead of the prefab
/// list, so players without the mod can still join. A machine without the mod never
/// registers the hash and sees no interactable head.
/// </remarks>
internal static class BloodFXHeadBodyPrefab
{
    private const string LogPrefix = "[TelviVia.BloodFX.HeadBody] ";
    private const string ItemName = "Head";
    private const string PhysicsPropTag = "PhysicsProp";
    /// <summary>
    /// Used only when the "Props" layer name does not resolve.
    /// </summary>
    private const int PropsLayerFallback = 6;
    private const int ItemId = 1301001;
    private const float CarryWeight = 1.08f;
    private const float VerticalOffset = 0.2f;

    private static GameObject _holder;
    private static GameObject _template;
    private static Item _item;
    private static bool _buildFailed;
    /// <summary>
    /// One-shot: set on the first call that finds the item list, whether or not a donor is found.
    /// </summary>
    private static bool _presentationBorrowed;

    private static readonly Vector3 PickupSize = new Vector3(0.5f, 0.45f, 0.5f);

    private static readonly BloodFXHeadBodyItemAccess<Item, AudioClip> ItemAccess =
        new BloodFXHeadBodyItemAccess<Item, AudioClip>(
            item => item != null,
            clip => clip != null,
            item => item.name,
            item => item.itemName,
            item => item.twoHanded,
            item => item.isScrap,
            item => item.itemIcon != null,
            item => item.dropSFX,
            item => item.grabSFX,
            item => item.pocketSFX);

    /// <summary>Stable across builds.</summary>
    internal static readonly uint Hash = BloodFXHeadBodyRules.StableHash("com.zenririx.bloodfx", BloodFXHeadBodyRules.PrefabName);

    /// <summary>
    /// Keyed on the manager instance, so a new NetworkManager registers the handler again.
    /// </summary>
    private static readonly BloodFXHeadBodyRegistrationLatch Latch = new BloodFXHeadBodyRegistrationLatch();
    private static readonly InstanceHandler Handler = new InstanceHandler();

    /// <summary>The un-spawned template, for client-side detection. Null until built.</summary>
    internal static GameObject Template { get { return _template; } }

    /// <summary>The shared item properties. Null until the template is built.</summary>
    internal static Item ItemProperties { get { return _item; } }

    /// <summary>
    /// Checks the current Singleton only; a registration on another manager reads as false here.
    /// </summary>
    internal static bool IsRegistered { get { return Latch.IsRegisteredOn(NetworkManager.Singleton); } }

    internal static void EnsureRegistered(NetworkManager manager)
    {
        // The template must exist before the handler goes in, because the handler clones it. A
        // failed build is sticky, so registration is never retried after it.
        if (!Latch.ShouldRegister(manager) || !EnsureTemplate()) { return; }
        try
        {
            // False means the hash is already taken; the latch stays unset, so the next call tries
            // again.
            if (!manager.PrefabHandler.AddHandler(Hash, Handler))
            {
                BloodFXBootstrap.Log?.LogWarning(LogPrefix +
                    $"Another prefab handler already owns hash 0x{Hash:X8}; gib deaths " +
                    "leave no grabbable head on this machine.");
                return;
            }
            // Marked only after success; a thrown exception also leaves the latch open for a later
            // call.
            Latch.MarkRegistered(manager);
            BloodFXBootstrap.Log?.LogInfo(LogPrefix +
                $"Registered {BloodFXHeadBodyRules.PrefabName} (hash 0x{Hash:X8}) through NGO's prefab handler; " +
                "it stays out of the prefab list, so players without BloodVFX can still join.");
        }
        catch (Exception e)
        {
            BloodFXBootstrap.Log?.LogWarning(LogPrefix +
                $"Registering {BloodFXHeadBodyRules.PrefabName} failed ({e.GetType().Name}: {e.Message}); " +
                "gib deaths leave no grabbable head on this machine.");
        }
    }

    /// <summary>
    /// Borrows a vanilla item's presentation once the item list exists: the inventory
    /// icon, the hold pose and the throw audio, plus the resolved pickup foley.
    /// </summary>
    internal static void BorrowVanillaPresentation()
    {
        if (_presentationBorrowed || _item == null) { return; }
        StartOfRound round = StartOfRound.Instance;
        if (round == null || round.allItemsList == null || round.allItemsList.itemsList == null)
        {
            return;
        }
        // Set before any lookup, so a failure below does not cause the borrowing to repeat.
        _presentationBorrowed = true;

        List<Item> items = round.allItemsList.itemsList;

        // Pose and icon copied verbatim from the donor item.
        Item donor = BloodFXHeadBodyAudio.FindPoseDonor(items, ItemAccess);
        if (donor != null)
        {
            _item.itemIcon = donor.itemIcon;
            _item.throwSFX = donor.throwSFX;
            _item.grabAnim = donor.grabAnim;
            _item.grabAnimationTime = donor.grabAnimationTime;
            _item.positionOffset = donor.positionOffset;
            _item.rotationOffset = donor.rotationOffset;
        }
        else
        {
            BloodFXBootstrap.Log?.LogInfo(LogPrefix +
                "No one-handed vanilla item to borrow an inventory icon and hold pose " +
                "from; heads keep default pose.");
        }

        BloodFXHeadBodyFoley<AudioClip> foley = BloodFXHeadBodyAudio.ResolveFoley(
            items,
            round.bodyCollisionSFX,
            BloodFXAssets.GibLandClips,
            donor,
            ItemAccess);
        // The foley fields are always overwritten with whatever ResolveFoley returns, donor or
        // not.
        _item.dropSFX = foley.DropSfx;
        _item.grabSFX = foley.GrabSfx;
        _item.pocketSFX = foley.PocketSfx;
        BloodFXBootstrap.Trace("HeadBody: pose/icon from '" +
            (donor != null ? donor.itemName : "<none>") + "', dropSFX='" +
            (_item.dropSFX != null ? _item.dropSFX.name : "<none>") + "', grabSFX='" +
            (_item.grabSFX != null ? _item.grabSFX.name : "<none>") + "', pocketSFX='" +
            (_item.pocketSFX != null ? _item.pocketSFX.name : "<none>") + "'.");
    }

    private static bool EnsureTemplate()
    {
        // The template is built at most once per process: success is cached in _template, failure
        // in _buildFailed.
        if (_template != null) { return true; }
        if (_buildFailed) { return false; }
        try
        {
            _holder = new GameObject("TelviVia_BloodFXHeadBodyTemplate");
            // The holder is deactivated before anything is added, so components on the template
            // root never get Awake or Update in Unity; only clones run.
            _holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_holder);
            // DontDestroyOnLoad keeps the template across scene loads; HideAndDontSave keeps it
            // out of the hierarchy and out of saved scenes.
            _holder.hideFlags = HideFlags.HideAndDontSave;

            GameObject root = new GameObject(BloodFXHeadBodyRules.PrefabName);
            root.transform.SetParent(_holder.transform, false);
            root.SetActive(true); // inactive parent hides it; this one must stay live
            root.layer = ResolvePropsLayer();
            root.tag = PhysicsPropTag;

            NetworkObject networkObject = root.AddComponent<NetworkObject>();
            networkObject.SynchronizeTransform = true;
            networkObject.ActiveSceneSynchronization = false;
            networkObject.SceneMigrationSynchronization = true;
            networkObject.SpawnWithObservers = true;
            networkObject.DontDestroyWithOwner = true;
            networkObject.AutoObjectParentSync = false;
            // Must equal the hash passed to AddHandler, so spawns of this object reach
            // InstanceHandler on every machine.
            AssignHash(networkObject, Hash);

            BoxCollider box = root.AddComponent<BoxCollider>();
            box.isTrigger = false;
            box.center = Vector3.zero;
            box.size = PickupSize;

            BuildScanNode(root.transform);

            AudioSource source = root.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 2f;
            source.maxDistance = 22f;

            // One Item is shared by every clone, so BorrowVanillaPresentation's later edits reach
            // heads already spawned.
            _item = BuildItem();
            BloodFXHeadBody behaviour = root.AddComponent<BloodFXHeadBody>();
            behaviour.itemProperties = _item;
            behaviour.grabbable = true;
            behaviour.grabbableToEnemies = true;
            behaviour.isInFactory = true;
            behaviour.scrapValue = 0;
            behaviour.insertedBattery = new Battery(false, 1f);

            // Assigned only at the end, so a half-built template is never treated as ready.
            _template = root;
            return true;
        }
        catch (Exception e)
        {
            // Destroying the holder removes everything built so far; Unity destroys it at the end
            // of the frame.
            _buildFailed = true;
            if (_holder != null) { UnityEngine.Object.Destroy(_holder); }
            _holder = null;
            _template = null;
            BloodFXBootstrap.Log?.LogWarning(LogPrefix +
                $"Building {BloodFXHeadBodyRules.PrefabName} failed ({e.GetType().Name}: {e.Message}); " +
                "gib deaths leave no grabbable head on this machine.");
            return false;
        }
    }

    /// <summary>
    /// The head's item properties: one-handed, not scrap, worth nothing, no synced
    /// grab/use/discard functions.
    /// </summary>
    private static Item BuildItem()
    {
        Item item = ScriptableObject.CreateInstance<Item>();
        item.name = "BloodFX_HeadBodyItem";
        item.hideFlags = HideFlags.HideAndDontSave;
        item.itemId = ItemId;
        item.itemName = ItemName;
        item.twoHanded = false;
        item.twoHandedAnimation = false;
        item.weight = CarryWeight;
        item.itemSpawnsOnGround = true;
        item.isScrap = false;
        item.saveItemVariable = false;
        item.creditsWorth = 0;
        item.requiresBattery = false;
        item.syncGrabFunction = false;
        item.syncUseFunction = false;
        item.syncDiscardFunction = false;
        item.syncInteractLRFunction = false;
        item.canBeInspected = false;
        item.toolTips = Array.Empty<string>();
        item.meshVariants = Array.Empty<Mesh>();
        item.materialVariants = Array.Empty<Material>();
        item.clinkAudios = Array.Empty<AudioClip>();
        item.verticalOffset = VerticalOffset;
        item.restingRotation = Vector3.zero;
        // Pose, icon and drop foley are borrowed from the loaded items by
        // BorrowVanillaPresentation once the item list exists.
        return item;
    }

    /// <summary>
    /// The <c>ScanNode</c> child the scanner finds the head by.
    /// </summary>
    private static void BuildScanNode(Transform root)
    {
        GameObject node = new GameObject("ScanNode");
        node.transform.SetParent(root, false);
        node.transform.localPosition = Vector3.zero;
        node.transform.localRotation = Quaternion.identity;
        // Same value as BloodFXHeadBodyScan.NodeScale; change both together.
        node.transform.localScale = Vector3.one * 0.563f;
        node.SetActive(true);
        node.tag = "Untagged";
        // NameToLayer returns -1 for an unknown name, which ResolveLayer turns into 22.
        node.layer = BloodFXHeadBodyScan.ResolveLayer(LayerMask.NameToLayer(BloodFXHeadBodyScan.LayerName));
        // HudScanMask is 4194304 = 1 << 22, so only layer 22 passes this check.
        if (!BloodFXHeadBodyScan.HudScanHits(node.layer))
        {
            BloodFXBootstrap.Log?.LogWarning(LogPrefix +
                $"The {BloodFXHeadBodyScan.LayerName} layer resolved to {node.layer}, which the scanner does not cast against; heads will not show on the scanner.");
        }

        BoxCollider box = node.AddComponent<BoxCollider>();
        box.isTrigger = false;
        box.center = Vector3.zero;
        box.size = Vector3.one;

        ScanNodeProperties properties = node.AddComponent<ScanNodeProperties>();
        // Initial header only; BloodFXHeadBodyScanNode replaces it once the tag's slot names a
        // player.
        properties.headerText = BloodFXHeadBodyScan.UnnamedHeader;
        properties.subText = BloodFXHeadBodyScan.SubText;
        properties.nodeType = BloodFXHeadBodyScan.NodeType;
        properties.minRange = BloodFXHeadBodyScan.MinRange;
        properties.maxRange = BloodFXHeadBodyScan.MaxRange;
        properties.requiresLineOfSight = BloodFXHeadBodyScan.RequiresLineOfSight;
        properties.scrapValue = 0;
        properties.creatureScanID = BloodFXHeadBodyScan.CreatureScanId;

        // The header is the deceased player's name, refreshed client-side from the roster.
        node.AddComponent<BloodFXHeadBodyScanNode>();
    }

    /// <summary>
    /// Assigns the hash through whichever member the installed build declares: a writable
    /// property first, then the field.
    /// </summary>
    private static void AssignHash(NetworkObject networkObject, uint hash)
    {
        // A missing field throws. EnsureTemplate catches it and records a sticky build failure.
        Type type = typeof(NetworkObject);

        PropertyInfo property = type.GetProperty(
            "GlobalObjectIdHash",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        // A read-only property is passed over and the field is tried next.
        if (property != null && property.CanWrite)
        {
            property.SetValue(networkObject, hash);
            return;
        }

        FieldInfo field = type.GetField(
            "GlobalObjectIdHash",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (field == null)
        {
            throw new MissingFieldException(type.Name, "GlobalObjectIdHash");
        }
        field.SetValue(networkObject, hash);
    }

    private static int ResolvePropsLayer()
    {
        int layer = LayerMask.NameToLayer("Props");
        // NameToLayer returns -1 when the name is not defined.
        return layer < 0 ? PropsLayerFallback : layer;
    }

    /// <summary>
    /// Client side: instantiates a clone of the head template for NGO's spawn message.
    /// </summary>
    private sealed class InstanceHandler : INetworkPrefabInstanceHandler
    {
        public NetworkObject Instantiate(ulong ownerClientId, Vector3 position, Quaternion rotation)
        {
            // Null only when the template was never built on this machine.
            if (_template == null) { return null; }
            // The clone is placed at scene root, not under the inactive holder, and the root's own
            // active flag is true, so the clone is live.
            GameObject root = UnityEngine.Object.Instantiate(_template, position, rotation);
            return root.GetComponent<NetworkObject>();
        }

        public void Destroy(NetworkObject networkObject)
        {
            // Destroys the whole head object, not just the component.
            if (networkObject != null) { UnityEngine.Object.Destroy(networkObject.gameObject); }
        }
    }
}

/// <summary>
/// The scan node's view of a head's deceased body: the header is the victim's username,
/// resolved from the roster, falling back rather than throwing.
/// </summary>
internal static class BloodFXHeadBodyScan
{
    /// <summary>The template child the scanner probes for the head's headline.</summary>
    internal const string ChildName = "ScanNode";

    /// <summary>Header for a body that cannot be named.</summary>
    internal const string UnnamedHeader = "Head";

    /// <summary>Fixed sub-line.</summary>
    internal const string SubText = "Body";

    internal static string Header(string username)
    {
        // " player1 " gives "Head of player1"; null, empty or whitespace gives "Head".
        return string.IsNullOrWhiteSpace(username)
            ? UnnamedHeader
            : UnnamedHeader + " of " + username.Trim();
    }

    /// <summary>
    /// The deceased's username, or null when the slot addresses nobody - short or empty
    /// roster or a null entry. <paramref name="nameOf"/> performs the read.
    /// </summary>
    internal static string NameAt<TPlayer>(int slot, IReadOnlyList<TPlayer> players, Func<TPlayer, string> nameOf)
        where TPlayer : class
    {
        // An out-of-range slot returns null instead of throwing.
        if (players == null || slot < 0 || slot >= players.Count) { return null; }
        TPlayer player = players[slot];
        return player == null ? null : nameOf(player);
    }

    /// <summary>
    /// Whether the applied name differs from the current one.
    /// </summary>
    internal static bool NeedsRefresh(string appliedName, string currentName)
    {
        // ReferenceEquals covers null against null. Comparison is ordinal: null against "a" needs
        // a refresh, "a" against "a" does not.
        return !ReferenceEquals(appliedName, currentName) && !string.Equals(appliedName, currentName, StringComparison.Ordinal);
    }

    /// <summary>The template child's layer - the scanner's dedicated scan-node layer.</summary>
    internal const string LayerName = "ScanNode";

    /// <summary>
    /// Layer used when <see cref="LayerName"/> does not resolve.
    /// </summary>
    internal const int LayerFallback = 22;

    /// <summary>
    /// The layer mask the HUD scanner casts against.
    /// </summary>
    internal const int HudScanMask = 4194304;

    /// <summary>Tag kept on the node.</summary>
    internal const string ChildTag = "Untagged";

    /// <summary>Node type sent with scan reports.</summary>
    internal const int NodeType = 1;

    /// <summary>Scan range inside which the node reports.</summary>
    internal const int MinRange = 2;

    /// <summary>Scan range outside which the node does not report.</summary>
    internal const int MaxRange = 10;

    /// <summary>Scanner requires an unobstructed straight line to the node.</summary>
    internal const bool RequiresLineOfSight = true;

    /// <summary>Creature scan ID of the node.</summary>
    internal const int CreatureScanId = -1;

    /// <summary>The node's scale.</summary>
    internal const float NodeScale = 0.563f;

    internal static int ResolveLayer(int namedLayer)
    {
        // Unity layers are 0 to 31; anything else, including -1, falls back to 22.
        return namedLayer >= 0 && namedLayer < 32 ? namedLayer : LayerFallback;
    }

    /// <summary>Whether a node on this layer is in the HUD scan probe's mask.</summary>
    internal static bool HudScanHits(int layer)
    {
        // Layer 22 gives 1 << 22 = 4194304, which matches the mask; every other layer fails.
        return layer >= 0 && layer < 32 && (HudScanMask & (1 << layer)) != 0;
    }

    /// <summary>
    /// Tags <c>EnablePhysics</c> must leave off.
    /// </summary>
    private static readonly string[] EnablePhysicsSkippedTags = { "InteractTrigger", "DoNotSet", "Enemy" };

    internal static bool EnablePhysicsToggles(string tag)
    {
        // A tag not in the list, null included, gives -1 and so toggles.
        return Array.IndexOf(EnablePhysicsSkippedTags, tag) < 0;
    }
}

/// <summary>
/// Keeps a head's scan header on the deceased player's username. Client-side, per frame.
/// </summary>
internal sealed class BloodFXHeadBodyScanNode : MonoBehaviour
{
    private static readonly Func<PlayerControllerB, string> UsernameOf = player => player.playerUsername;

    private BloodFXHeadBody _head;
    private ScanNodeProperties _properties;
    private string _appliedName;

    private void Awake()
    {
        // The node is a child of the head root, where BloodFXHeadBody lives.
        _head = GetComponentInParent<BloodFXHeadBody>();
        _properties = GetComponent<ScanNodeProperties>();
    }

    private void Update()
    {
        // Nothing is named until the head carries its tag.
        if (_head == null || _properties == null || !_head.HasTag) { return; }
        StartOfRound round = StartOfRound.Instance;
        if (round == null) { return; }
        string current = BloodFXHeadBodyScan.NameAt(_head.Tag.Slot, round.allPlayerScripts, UsernameOf);
        // The header is written only when the name changes, not every frame.
        if (!BloodFXHeadBodyScan.NeedsRefresh(_appliedName, current)) { return; }
        _appliedName = current;
        _properties.headerText = BloodFXHeadBodyScan.Header(current);
    }
}
