/*
 * Builds a hidden network template for a grabbable head item and registers it with Netcode for
 * GameObjects' prefab handler under a hash computed from fixed strings, rather than through the
 * prefab list. EnsureRegistered builds the template once through EnsureTemplate, which assembles
 * the network object, colliders, scan node, audio source and Item asset. It then adds
 * InstanceHandler for the hash and records the manager in the latch. InstanceHandler copies the
 * template for each spawn and destroys the copy on despawn. BorrowVanillaPresentation is a
 * separate, later call that needs StartOfRound's item list, and it fills in the icon, hold pose
 * and sounds once.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace TelviVia.Experience.BloodFX
{
    internal static class BloodFXHeadBodyPrefab
    {
        private const string LogPrefix = "[TelviVia.BloodFX.HeadBody] ";
        private const string ItemName = "Head";
        private const string PhysicsPropTag = "PhysicsProp";
        /// <summary>
        /// Used when Unity has no layer named "Props".
        /// </summary>
        private const int PropsLayerFallback = 6;

        private const int ItemId = 1301001;
        private const float CarryWeight = 1.08f;
        private const float VerticalOffset = 0.2f;

        /// <summary>
        /// MD5 over the same two strings gives the same value on every machine, so host and clients
        /// agree on the hash without sharing a prefab list.
        /// </summary>
        internal static readonly uint Hash = BloodFXHeadBodyRules.StableHash("com.zenririx.bloodfx", BloodFXHeadBodyRules.PrefabName);
        private static readonly Vector3 PickupSize = new Vector3(0.5f, 0.45f, 0.5f);

        /// <summary>
        /// Remembers the manager the handler was last added to, so a new manager gets the handler
        /// again.
        /// </summary>
        private static readonly BloodFXHeadBodyRegistrationLatch Latch = new BloodFXHeadBodyRegistrationLatch();
        private static readonly InstanceHandler Handler = new InstanceHandler();

        private static GameObject _holder;
        private static GameObject _template;
        private static Item _item;
        /// <summary>
        /// Once set, EnsureTemplate returns false without retrying for the rest of the process.
        /// </summary>
        private static bool _buildFailed;
        private static bool _presentationBorrowed;

        internal static GameObject Template { get { return _template; } }
        internal static Item ItemProperties { get { return _item; } }
        /// <summary>
        /// Compares against the current singleton, so this reads false after the manager is
        /// replaced, until EnsureRegistered runs with the new one.
        /// </summary>
        internal static bool IsRegistered { get { return Latch.IsRegisteredOn(NetworkManager.Singleton); } }

        internal static void EnsureRegistered(NetworkManager manager)
        {
            // A null manager, or the same manager a second time, stops here.
            if (!Latch.ShouldRegister(manager))
            {
                return;
            }
            if (!EnsureTemplate())
            {
                return;
            }

            try
            {
                // AddHandler returns false when another handler already holds this hash; the latch
                // stays unmarked, so a later call with the same manager tries again.
                if (!manager.PrefabHandler.AddHandler(Hash, Handler))
                {
                    BloodFXBootstrap.Log?.LogWarning(
                        LogPrefix + string.Format("Another prefab handler already owns hash 0x{0:X8}; gib deaths leave no grabbable head on this machine.", Hash));
                    return;
                }
                // Marked only after success, so a failed or throwing attempt is retried on the
                // next call.
                Latch.MarkRegistered(manager);
                BloodFXBootstrap.Log?.LogInfo(
                    LogPrefix + string.Format("Registered {0} (hash 0x{1:X8}) through NGO's prefab handler; ", BloodFXHeadBodyRules.PrefabName, Hash)
                    + "it stays out of the prefab list, so players without BloodVFX can still join.");
            }
            catch (Exception ex)
            {
                BloodFXBootstrap.Log?.LogWarning(LogPrefix + "Registering BloodFX_HeadBody failed (" + ex.GetType().Name + ": " + ex.Message + "); gib deaths leave no grabbable head on this machine.");
            }
        }

        /// <summary>
        /// Tried in this order by name before any other item is considered.
        /// </summary>
        private static readonly string[] PresentationDonors = { "Mug", "Rubber Ducky", "Toy cube", "Whoopie cushion" };

        // Copies a one-handed vanilla item's icon, hold pose and sounds onto the head item.
        internal static void BorrowVanillaPresentation()
        {
            // Does nothing until EnsureTemplate has built the item.
            if (_presentationBorrowed || _item == null)
            {
                return;
            }
            StartOfRound round = StartOfRound.Instance;
            if (round == null || round.allItemsList == null || round.allItemsList.itemsList == null)
            {
                return;
            }

            // Set only after StartOfRound's list exists, so an early call can be repeated, but
            // before the search, so a missing donor is not retried.
            _presentationBorrowed = true;
            Item donor = FindDonor(round.allItemsList.itemsList);
            if (donor == null)
            {
                BloodFXBootstrap.Log?.LogInfo(LogPrefix + "No one-handed vanilla item to borrow an inventory icon and sounds from; heads have none.");
                return;
            }

            // Only presentation fields are copied; name, id, weight and the scrap flags keep the
            // values from BuildItem.
            _item.itemIcon = donor.itemIcon;
            _item.grabSFX = donor.grabSFX;
            _item.dropSFX = donor.dropSFX;
            _item.pocketSFX = donor.pocketSFX;
            _item.throwSFX = donor.throwSFX;
            _item.grabAnim = donor.grabAnim;
            _item.grabAnimationTime = donor.grabAnimationTime;
            _item.positionOffset = donor.positionOffset;
            _item.rotationOffset = donor.rotationOffset;
            BloodFXBootstrap.Trace("HeadBody: icon, hold pose and sounds borrowed from '" + donor.itemName + "'.");
        }

        /// <summary>
        /// Two passes. The first goes by the preferred names in array order, ignoring case and
        /// skipping two-handed items, so "Mug" wins over "Toy cube" wherever each sits in the list.
        /// The second takes the first one-handed scrap item that has both a grab sound and an icon.
        /// </summary>
        private static Item FindDonor(System.Collections.Generic.List<Item> items)
        {
            for (int n = 0; n < PresentationDonors.Length; n++)
            {
                for (int i = 0; i < items.Count; i++)
                {
                    Item item = items[i];
                    if (item != null && !item.twoHanded && string.Equals(item.itemName, PresentationDonors[n], StringComparison.OrdinalIgnoreCase))
                    {
                        return item;
                    }
                }
            }
            for (int i = 0; i < items.Count; i++)
            {
                Item item = items[i];
                if (item != null && item.isScrap && !item.twoHanded && item.grabSFX != null && item.itemIcon != null)
                {
                    return item;
                }
            }
            return null;
        }

        private static bool EnsureTemplate()
        {
            if (_template != null) { return true; }
            if (_buildFailed) { return false; }

            try
            {
                // The holder is inactive, so the template stays out of the active hierarchy even
                // though it is active itself; DontDestroyOnLoad keeps it across scene loads.
                _holder = new GameObject("TelviVia_BloodFXHeadBodyTemplate");
                _holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_holder);
                _holder.hideFlags = HideFlags.HideAndDontSave;

                GameObject template = new GameObject("BloodFX_HeadBody");
                template.transform.SetParent(_holder.transform, false);
                // Active on its own, so copies made by Instantiate without a parent come out
                // active.
                template.SetActive(true);
                template.layer = ResolvePropsLayer();
                template.tag = PhysicsPropTag;

                NetworkObject networkObject = template.AddComponent<NetworkObject>();
                // Transform sync on, parent sync off, and spawned heads outlive their owner's
                // disconnect.
                networkObject.SynchronizeTransform = true;
                networkObject.ActiveSceneSynchronization = false;
                networkObject.SceneMigrationSynchronization = true;
                networkObject.SpawnWithObservers = true;
                networkObject.DontDestroyWithOwner = true;
                networkObject.AutoObjectParentSync = false;
                // Spawned copies must carry the same hash the handler is registered under.
                AssignHash(networkObject, Hash);

                BoxCollider collider = template.AddComponent<BoxCollider>();
                collider.isTrigger = false;
                collider.center = Vector3.zero;
                collider.size = PickupSize;

                BuildScanNode(template.transform);

                // Fully 3D sound, fading linearly from 2 to 22 units.
                AudioSource audioSource = template.AddComponent<AudioSource>();
                audioSource.playOnAwake = false;
                audioSource.spatialBlend = 1f;
                audioSource.rolloffMode = AudioRolloffMode.Linear;
                audioSource.minDistance = 2f;
                audioSource.maxDistance = 22f;

                // Built before the body component so itemProperties can be set on it.
                _item = BuildItem();

                BloodFXHeadBody body = template.AddComponent<BloodFXHeadBody>();
                body.itemProperties = _item;
                body.grabbable = true;
                body.grabbableToEnemies = true;
                body.isInFactory = true;
                body.scrapValue = 0;
                body.insertedBattery = new Battery(false, 1f);

                // Assigned last, so an exception anywhere above leaves _template null and takes
                // the catch path.
                _template = template;
                return true;
            }
            catch (Exception ex)
            {
                _buildFailed = true;
                // Destroying the holder also removes the half-built template under it.
                if (_holder != null) { UnityEngine.Object.Destroy(_holder); }
                _holder = null;
                _template = null;
                BloodFXBootstrap.Log?.LogWarning(LogPrefix + "Building BloodFX_HeadBody failed (" + ex.GetType().Name + ": " + ex.Message + "); gib deaths leave no grabbable head on this machine.");
                return false;
            }
        }

        /// <summary>
        /// The item is scrap-free, unsaved and worth nothing, with all sync flags off and empty
        /// arrays in place of null.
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
            return item;
        }

        private static void BuildScanNode(Transform root)
        {
            GameObject node = new GameObject(BloodFXHeadBodyScan.ChildName);
            node.transform.SetParent(root, false);
            node.transform.localPosition = Vector3.zero;
            node.transform.localRotation = Quaternion.identity;
            node.transform.localScale = Vector3.one * BloodFXHeadBodyScan.NodeScale;
            node.SetActive(true);
            node.tag = BloodFXHeadBodyScan.ChildTag;
            // A "ScanNode" layer missing from Unity returns -1 and falls back to 22. A layer name
            // that resolves to another number, say 10, fails HudScanHits and logs a warning, but
            // the node is still built.
            node.layer = BloodFXHeadBodyScan.ResolveLayer(LayerMask.NameToLayer(BloodFXHeadBodyScan.LayerName));
            if (!BloodFXHeadBodyScan.HudScanHits(node.layer))
            {
                BloodFXBootstrap.Log?.LogWarning(LogPrefix + string.Format(
                    "The ScanNode layer resolved to {0}, which the scanner does not cast against; heads will not show on the scanner.", node.layer));
            }

            BoxCollider collider = node.AddComponent<BoxCollider>();
            collider.isTrigger = false;
            collider.center = Vector3.zero;
            // A unit box under the node's scale gives a collider 0.563 units on each side.
            collider.size = Vector3.one;

            ScanNodeProperties properties = node.AddComponent<ScanNodeProperties>();
            properties.headerText = BloodFXHeadBodyScan.UnnamedHeader;
            properties.subText = BloodFXHeadBodyScan.SubText;
            properties.nodeType = BloodFXHeadBodyScan.NodeType;
            properties.minRange = BloodFXHeadBodyScan.MinRange;
            properties.maxRange = BloodFXHeadBodyScan.MaxRange;
            properties.requiresLineOfSight = BloodFXHeadBodyScan.RequiresLineOfSight;
            properties.scrapValue = 0;
            properties.creatureScanID = BloodFXHeadBodyScan.CreatureScanId;

            // Reads the BloodFXHeadBody on the parent to fill in the victim's name later.
            node.AddComponent<BloodFXHeadBodyScanNode>();
        }

        // Writes the hash through the property when it is writable, otherwise through the backing field.
        private static void AssignHash(NetworkObject networkObject, uint hash)
        {
            Type type = typeof(NetworkObject);
            // Searches public and non-public instance members, trying the property first and the
            // field second.
            BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

            PropertyInfo property = type.GetProperty("GlobalObjectIdHash", flags);
            if (property != null && property.CanWrite)
            {
                property.SetValue(networkObject, hash);
                return;
            }

            FieldInfo field = type.GetField("GlobalObjectIdHash", flags);
            if (field == null)
            {
                // Thrown inside EnsureTemplate's try, so it becomes a permanent build failure.
                throw new MissingFieldException("NetworkObject", "GlobalObjectIdHash");
            }
            field.SetValue(networkObject, hash);
        }

        private static int ResolvePropsLayer()
        {
            int layer = LayerMask.NameToLayer("Props");
            // NameToLayer gives -1 for an unknown name, which maps to 6.
            return layer < 0 ? PropsLayerFallback : layer;
        }

        /// <summary>
        /// NGO calls Instantiate for every spawn of the hash on this machine and Destroy when the
        /// object goes away.
        /// </summary>
        private sealed class InstanceHandler : INetworkPrefabInstanceHandler
        {
            public NetworkObject Instantiate(ulong ownerClientId, Vector3 position, Quaternion rotation)
            {
                if (_template == null)
                {
                    // Returning null means no object is made for this spawn.
                    return null;
                }
                GameObject copy = UnityEngine.Object.Instantiate(_template, position, rotation);
                return copy.GetComponent<NetworkObject>();
            }

            public void Destroy(NetworkObject networkObject)
            {
                if (networkObject != null)
                {
                    // Removes the whole copied GameObject, not just its NetworkObject.
                    UnityEngine.Object.Destroy(networkObject.gameObject);
                }
            }
        }
    }
}
