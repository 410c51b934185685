/*
 * Loads, on first use, a JSON manifest and an AssetBundle, then turns each manifest category's
 * asset names into arrays of prefabs or audio clips. Every accessor except HasBodyPrefabs and
 * DecalRoot calls EnsureLoaded first, so loading runs once, lazily, and leaves every array empty
 * when the manifest or bundle is unavailable. The data path is TryLoadManifest, then
 * FindLoadedBundle or ResolveRuntimeAssetPath with LoadFromFile, then LoadNamed per category. Gib,
 * footprint, mist and plume prefabs also pass KeepValid shape checks. BuildPools then
 * pre-instantiates burst, spray and mist effects into PooledParticle wrappers that hand themselves
 * out round-robin. Each PooledParticle records its authored burst counts and colours once and
 * rescales and retints them on every Play.
 */
using System;
using System.Globalization;
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.VFX;
using Object = UnityEngine.Object;

namespace TelviVia.Experience.BloodFX
{
    /// <summary>
    /// Loads the blood-VFX assets and pools the burst/spray/mist effects.
    ///
    /// Asset contract: <c>zenririx-bloodfx.bundle</c> plus
    /// <c>zenririx-bloodfx.manifest.json</c>, loaded from the same directory as
    /// the plugin assembly first and then the usual BepInEx plugin search
    /// paths. A bundle that another loader already opened is reused.
    /// </summary>
    public static class BloodFXAssets
    {
        /// <summary>
        /// Both names are looked up through ResolveRuntimeAssetPath, so the two files are searched
        /// for in the same candidate folders.
        /// </summary>
        internal const string BundleFileName = "zenririx-bloodfx.bundle";
        internal const string ManifestFileName = "zenririx-bloodfx.manifest.json";

        /// <summary>
        /// Number of instances created per pool. When a category has fewer prefabs than slots, the
        /// prefabs are reused cyclically. For example, 3 burst prefabs fill 8 slots as prefab
        /// 0,1,2,0,1,2,0,1.
        /// </summary>
        internal const int BurstPoolSize = 8;
        internal const int SprayPoolSize = 4;
        internal const int MistPoolSize = 2;

        /// <summary>
        /// Names of the scene objects that parent the pooled effect instances and the spawned
        /// decals.
        /// </summary>
        private const string PoolRootName = "TelviVia_BloodFXPool";
        private const string DecalRootName = "TelviVia_BloodFXDecals";

        /// <summary>
        /// Set at the very start of EnsureLoaded, before anything can fail, so a failed load is not
        /// retried and every array stays empty for the rest of the process.
        /// </summary>
        private static bool _loaded;
        private static AssetBundle? _bundle;
        private static Transform? _poolRoot;
        private static Transform? _decalRoot;

        /// <summary>
        /// Arrays start empty rather than null, so Length checks, Pick and the accessors work
        /// before loading and after a failed load.
        /// </summary>
        private static GameObject[] _burstPrefabs = Array.Empty<GameObject>();
        private static GameObject[] _chutePrefabs = Array.Empty<GameObject>();
        private static GameObject[] _sprayPrefabs = Array.Empty<GameObject>();
        private static GameObject[] _woundPrefabs = Array.Empty<GameObject>();
        private static GameObject[] _wallPrefabs = Array.Empty<GameObject>();
        private static GameObject[] _spotsPrefabs = Array.Empty<GameObject>();
        private static GameObject[] _bodyPrefabs = Array.Empty<GameObject>();
        private static GameObject[] _puddlePrefabs = Array.Empty<GameObject>();
        private static GameObject[] _vfxSpikePrefabs = Array.Empty<GameObject>();

        // Gibbing + footprint kit. Empty when the bundle has no such assets.
        private static GameObject[] _gibHeadPrefabs = Array.Empty<GameObject>();
        private static GameObject[] _gibArmLeftPrefabs = Array.Empty<GameObject>();
        private static GameObject[] _gibArmRightPrefabs = Array.Empty<GameObject>();
        private static GameObject[] _gibLegLeftPrefabs = Array.Empty<GameObject>();
        private static GameObject[] _gibLegRightPrefabs = Array.Empty<GameObject>();
        private static GameObject[] _gibChunkPrefabs = Array.Empty<GameObject>();
        private static GameObject[] _footprintLeftPrefabs = Array.Empty<GameObject>();
        private static GameObject[] _footprintRightPrefabs = Array.Empty<GameObject>();

        // Optional gib torso/pelvis. They are not part of the required kit
        // above, so a bundle without them still gibs.
        private static GameObject[] _gibTorsoPrefabs = Array.Empty<GameObject>();
        private static GameObject[] _gibPelvisPrefabs = Array.Empty<GameObject>();

        // Optional tiers: mist, plume and the gib burst/landing clips. Each is
        // loaded only when the manifest lists it and stays empty otherwise.
        private static GameObject[] _mistPrefabs = Array.Empty<GameObject>();
        private static GameObject[] _plumePrefabs = Array.Empty<GameObject>();
        private static AudioClip[] _gibBurstClips = Array.Empty<AudioClip>();
        private static AudioClip[] _gibLandClips = Array.Empty<AudioClip>();

        /// <summary>
        /// Each cursor indexes the next slot its pool hands out, and it wraps modulo the pool
        /// length.
        /// </summary>
        private static PooledParticle[] _burstPool = Array.Empty<PooledParticle>();
        private static PooledParticle[] _sprayPool = Array.Empty<PooledParticle>();
        private static PooledParticle[] _mistPool = Array.Empty<PooledParticle>();
        private static int _burstCursor;
        private static int _sprayCursor;
        private static int _mistCursor;

        /// <summary>True once the bundle is loaded and at least one wall or spots prefab exists.</summary>
        public static bool IsAvailable
        {
            // Requires only wall or spots prefabs. Burst, spray and the other categories may still
            // be empty when this returns true.
            get
            {
                EnsureLoaded();
                return _bundle != null
                    && (_wallPrefabs.Length + _spotsPrefabs.Length) > 0;
            }
        }

        /// <summary>
        /// Like the other array accessors below, this returns the stored array itself, not a copy,
        /// so any change a caller makes is seen by every later reader.
        /// </summary>
        internal static GameObject[] ChutePrefabs { get { EnsureLoaded(); return _chutePrefabs; } }
        /// <summary>
        /// Each of these single-prefab accessors returns a random entry of its category, or null
        /// when that category loaded nothing.
        /// </summary>
        internal static GameObject? WallPrefab { get { return Pick(_wallPrefabs); } }
        internal static GameObject? SpotsPrefab { get { return Pick(_spotsPrefabs); } }
        internal static GameObject? WoundPrefab { get { return Pick(_woundPrefabs); } }
        internal static GameObject? BodyPrefab { get { return Pick(_bodyPrefabs); } }

        internal static GameObject? PuddlePrefab { get { return Pick(_puddlePrefabs); } }

        /// <summary>True when the bundle lists any body prefab.</summary>
        public static bool HasBodyPrefabs { get { return _bodyPrefabs.Length > 0; } }

        // ---------------- gib + footprint assets ----------------

        /// <summary>
        /// True when the bundle ships the complete gib kit (head, both arms,
        /// both legs and at least one chunk). A partial kit would dismember
        /// part of a body, so it counts as not shipped at all; the mod then
        /// keeps gib deaths off just like a bundle without any gib assets.
        /// </summary>
        internal static bool HasGibAssets
        {
            // Passes the six required part counts to the contract. Torso and pelvis counts take no
            // part in this check.
            get
            {
                EnsureLoaded();
                return BloodFXGibPrefabContract.IsCompleteKit(
                    _gibHeadPrefabs.Length, _gibArmLeftPrefabs.Length, _gibArmRightPrefabs.Length,
                    _gibLegLeftPrefabs.Length, _gibLegRightPrefabs.Length, _gibChunkPrefabs.Length);
            }
        }

        /// <summary>True when the bundle ships both footprint decal kinds.</summary>
        internal static bool HasFootprintAssets
        {
            // A kit with only left or only right footprints counts as absent.
            get
            {
                EnsureLoaded();
                return _footprintLeftPrefabs.Length > 0 && _footprintRightPrefabs.Length > 0;
            }
        }

        internal static GameObject[] GibHeadPrefabs { get { EnsureLoaded(); return _gibHeadPrefabs; } }
        internal static GameObject[] GibArmLeftPrefabs { get { EnsureLoaded(); return _gibArmLeftPrefabs; } }
        internal static GameObject[] GibArmRightPrefabs { get { EnsureLoaded(); return _gibArmRightPrefabs; } }
        internal static GameObject[] GibLegLeftPrefabs { get { EnsureLoaded(); return _gibLegLeftPrefabs; } }
        internal static GameObject[] GibLegRightPrefabs { get { EnsureLoaded(); return _gibLegRightPrefabs; } }
        internal static GameObject[] GibChunkPrefabs { get { EnsureLoaded(); return _gibChunkPrefabs; } }
        internal static GameObject[] FootprintLeftPrefabs { get { EnsureLoaded(); return _footprintLeftPrefabs; } }
        internal static GameObject[] FootprintRightPrefabs { get { EnsureLoaded(); return _footprintRightPrefabs; } }

        /// <summary>
        /// These stay empty unless the manifest plan lists them and their prefabs pass the gib
        /// shape check.
        /// </summary>
        internal static GameObject[] GibTorsoPrefabs { get { EnsureLoaded(); return _gibTorsoPrefabs; } }
        internal static GameObject[] GibPelvisPrefabs { get { EnsureLoaded(); return _gibPelvisPrefabs; } }

        /// <summary>
        /// Clips are loaded without any shape check. They are empty when the plan does not list
        /// their category.
        /// </summary>
        internal static AudioClip[] GibBurstClips { get { EnsureLoaded(); return _gibBurstClips; } }
        internal static AudioClip[] GibLandClips { get { EnsureLoaded(); return _gibLandClips; } }

        internal static GameObject[] PlumePrefabs { get { EnsureLoaded(); return _plumePrefabs; } }

        internal static GameObject[] SpotsPrefabs { get { EnsureLoaded(); return _spotsPrefabs; } }
        internal static GameObject[] WallPrefabs { get { EnsureLoaded(); return _wallPrefabs; } }
        internal static GameObject[] PuddlePrefabs { get { EnsureLoaded(); return _puddlePrefabs; } }

        /// <summary>
        /// Tests the built pool, not the prefab list. Mist therefore counts as absent when every
        /// mist prefab was rejected by KeepValid or was missing from the bundle.
        /// </summary>
        internal static bool HasMist { get { EnsureLoaded(); return _mistPool.Length > 0; } }

        internal static Transform DecalRoot
        {
            // Created lazily on first use. Unity's overloaded null check also treats a destroyed
            // root as null, so a new root is built if the old one was destroyed, for example by a
            // scene unload.
            get
            {
                if (_decalRoot == null)
                {
                    GameObject root = new GameObject(DecalRootName);
                    _decalRoot = root.transform;
                }
                return _decalRoot;
            }
        }

        /// <summary>
        /// Hands out the slot after the last one returned. With 8 slots, cursor 7 returns slot 7
        /// and moves the cursor to 0. The returned instance may still be playing from an earlier
        /// use; Play stops and clears it before replaying.
        /// </summary>
        internal static PooledParticle? TakeBurst()
        {
            EnsureLoaded();
            if (_burstPool.Length == 0)
            {
                return null;
            }
            PooledParticle p = _burstPool[_burstCursor];
            _burstCursor = (_burstCursor + 1) % _burstPool.Length;
            return p;
        }

        /// <summary>
        /// Same round-robin as TakeBurst over the spray pool. It returns null when no spray prefab
        /// loaded.
        /// </summary>
        internal static PooledParticle? TakeSpray()
        {
            EnsureLoaded();
            if (_sprayPool.Length == 0)
            {
                return null;
            }
            PooledParticle p = _sprayPool[_sprayCursor];
            _sprayCursor = (_sprayCursor + 1) % _sprayPool.Length;
            return p;
        }

        /// <summary>
        /// Same round-robin over the mist pool, which is empty unless mist is listed and valid.
        /// </summary>
        internal static PooledParticle? TakeMist()
        {
            EnsureLoaded();
            if (_mistPool.Length == 0)
            {
                return null;
            }
            PooledParticle p = _mistPool[_mistCursor];
            _mistCursor = (_mistCursor + 1) % _mistPool.Length;
            return p;
        }

        /// <summary>
        /// Triggers loading itself, so the single-prefab accessors need no separate EnsureLoaded
        /// call.
        /// </summary>
        private static GameObject? Pick(GameObject[] pool)
        {
            EnsureLoaded();
            if (pool.Length == 0)
            {
                return null;
            }
            // The integer overload of Random.Range excludes its upper bound, so every index from 0
            // to Length-1 can be chosen.
            return pool[UnityEngine.Random.Range(0, pool.Length)];
        }

        private static void EnsureLoaded()
        {
            if (_loaded)
            {
                return;
            }
            // Marked before the work below, so a re-entrant call from any code reached during
            // loading returns at once instead of loading twice.
            _loaded = true;

            BloodFXManifest? manifest;
            string manifestFailure;
            if (!TryLoadManifest(out manifest, out manifestFailure))
            {
                BepInEx.Logging.ManualLogSource? log = BloodFXBootstrap.Log;
                if (log != null)
                {
                    log.LogWarning("[TelviVia.BloodFX] Manifest '" + ManifestFileName + "' unavailable (" + manifestFailure + "); blood VFX disabled.");
                }
                return;
            }

            // Reuses a bundle already in memory when one contains the manifest's first asset. This
            // avoids loading the same bundle file a second time.
            _bundle = FindLoadedBundle(manifest!);
            if (_bundle == null)
            {
                string? bundlePath = ResolveRuntimeAssetPath(BundleFileName);
                if (string.IsNullOrWhiteSpace(bundlePath))
                {
                    BepInEx.Logging.ManualLogSource? log = BloodFXBootstrap.Log;
                    if (log != null)
                    {
                        log.LogWarning("[TelviVia.BloodFX] Bundle '" + BundleFileName + "' was not found next to the plugin; blood VFX disabled.");
                    }
                    return;
                }

                // Unity returns null here, rather than throwing, when the file is not a loadable
                // bundle.
                _bundle = AssetBundle.LoadFromFile(bundlePath);
                if (_bundle == null)
                {
                    BepInEx.Logging.ManualLogSource? log = BloodFXBootstrap.Log;
                    if (log != null)
                    {
                        log.LogWarning("[TelviVia.BloodFX] AssetBundle.LoadFromFile returned null for '" + bundlePath + "'; blood VFX disabled.");
                    }
                    return;
                }
                {
                    BepInEx.Logging.ManualLogSource? log = BloodFXBootstrap.Log;
                    if (log != null)
                    {
                        log.LogInfo("[TelviVia.BloodFX] Loaded blood VFX bundle from '" + bundlePath + "'.");
                    }
                }
            }

            // TryLoadManifest already rejects a manifest without categories, so this fallback only
            // guards the dereferences below.
            BloodFXManifestCategories categories = manifest!.categories ?? new BloodFXManifestCategories();
            _burstPrefabs = LoadCategory(categories.burst, "burst");
            _chutePrefabs = LoadCategory(categories.chute, "chute");
            _sprayPrefabs = LoadCategory(categories.spray, "spray");
            _woundPrefabs = LoadCategory(categories.wound, "wound");
            _wallPrefabs = LoadCategory(categories.wall, "wall");
            _spotsPrefabs = LoadCategory(categories.spots, "spots");
            _bodyPrefabs = LoadCategory(categories.body, "body");
            _puddlePrefabs = LoadCategory(categories.puddle, "puddle");
            _vfxSpikePrefabs = LoadCategory(categories.vfx_spike, "vfx_spike");

            // Required gib parts are shape-checked per prefab. A rejected part can leave its array
            // empty, which then makes HasGibAssets false.
            _gibHeadPrefabs = LoadGibCategory(categories.gib_head, "gib_head");
            _gibArmLeftPrefabs = LoadGibCategory(categories.gib_arm_l, "gib_arm_l");
            _gibArmRightPrefabs = LoadGibCategory(categories.gib_arm_r, "gib_arm_r");
            _gibLegLeftPrefabs = LoadGibCategory(categories.gib_leg_l, "gib_leg_l");
            _gibLegRightPrefabs = LoadGibCategory(categories.gib_leg_r, "gib_leg_r");
            _gibChunkPrefabs = LoadGibCategory(categories.gib_chunk, "gib_chunk");
            _footprintLeftPrefabs = LoadFootprintCategory(categories.footprint_l, "footprint_l");
            _footprintRightPrefabs = LoadFootprintCategory(categories.footprint_r, "footprint_r");

            // The plan decides which optional categories the manifest lists and supplies the info
            // lines logged below. Optional arrays are loaded only when IsListed is true.
            BloodFXManifestPlan plan = BloodFXManifestPlan.Describe(categories);
            foreach (string info in plan.InfoLines)
            {
                BloodFXBootstrap.Log?.LogInfo("[TelviVia.BloodFX] " + info);
            }

            _gibTorsoPrefabs = plan.IsListed(BloodFXOptionalCategories.GibTorso) ? LoadGibCategory(categories.gib_torso, "gib_torso") : Array.Empty<GameObject>();
            _gibPelvisPrefabs = plan.IsListed(BloodFXOptionalCategories.GibPelvis) ? LoadGibCategory(categories.gib_pelvis, "gib_pelvis") : Array.Empty<GameObject>();
            _mistPrefabs = plan.IsListed(BloodFXOptionalCategories.Mist) ? KeepValid(LoadCategory(categories.mist, "mist"), "mist", DescribeMistViolation) : Array.Empty<GameObject>();
            _gibBurstClips = plan.IsListed(BloodFXOptionalCategories.SfxGibBurst) ? LoadNamed<AudioClip>(categories.sfx_gib_burst, "sfx_gib_burst") : Array.Empty<AudioClip>();
            _gibLandClips = plan.IsListed(BloodFXOptionalCategories.SfxGibLand) ? LoadNamed<AudioClip>(categories.sfx_gib_land, "sfx_gib_land") : Array.Empty<AudioClip>();
            _plumePrefabs = plan.IsListed(BloodFXOptionalCategories.Plume) ? KeepValid(LoadCategory(categories.plume, "plume"), "plume", DescribePlumeViolation) : Array.Empty<GameObject>();

            // Must run after the mist prefabs are loaded and validated, because the mist pool is
            // built from them.
            BuildPools();
            BloodFXDecalSurfaces.Probe();

            // Computed here directly rather than through HasGibAssets, which would call
            // EnsureLoaded again mid-load.
            bool hasGibAssets = BloodFXGibPrefabContract.IsCompleteKit(
                _gibHeadPrefabs.Length, _gibArmLeftPrefabs.Length, _gibArmRightPrefabs.Length,
                _gibLegLeftPrefabs.Length, _gibLegRightPrefabs.Length, _gibChunkPrefabs.Length);
            bool hasFootprintAssets = _footprintLeftPrefabs.Length > 0 && _footprintRightPrefabs.Length > 0;

            BloodFXBootstrap.Log?.LogInfo(
                "[TelviVia.BloodFX] Assets ready: "
                + string.Format("burst={0}, chute={1}, ", _burstPrefabs.Length, _chutePrefabs.Length)
                + string.Format("spray={0}, wound={1}, ", _sprayPrefabs.Length, _woundPrefabs.Length)
                + string.Format("wall={0}, spots={1}, ", _wallPrefabs.Length, _spotsPrefabs.Length)
                + string.Format("body={0}, puddle={1}, ", _bodyPrefabs.Length, _puddlePrefabs.Length)
                + string.Format("vfxSpike={0}, ", _vfxSpikePrefabs.Length)
                + string.Format("gibHead={0}, gibArmL={1}, ", _gibHeadPrefabs.Length, _gibArmLeftPrefabs.Length)
                + string.Format("gibArmR={0}, gibLegL={1}, ", _gibArmRightPrefabs.Length, _gibLegLeftPrefabs.Length)
                + string.Format("gibLegR={0}, gibChunk={1}, ", _gibLegRightPrefabs.Length, _gibChunkPrefabs.Length)
                + string.Format("footprintL={0}, footprintR={1}, ", _footprintLeftPrefabs.Length, _footprintRightPrefabs.Length)
                + string.Format("gibTorso={0}, gibPelvis={1}, ", _gibTorsoPrefabs.Length, _gibPelvisPrefabs.Length)
                + string.Format("mist={0}, sfxGibBurst={1}, sfxGibLand={2}, ", _mistPrefabs.Length, _gibBurstClips.Length, _gibLandClips.Length)
                + string.Format("plume={0}, ", _plumePrefabs.Length)
                + string.Format("gibAssets={0}, footprintAssets={1}.", hasGibAssets, hasFootprintAssets));
            // These messages are informational. Loading still finishes and the other categories
            // remain usable.
            if (!hasGibAssets)
            {
                BloodFXBootstrap.Log?.LogInfo(
                    "[TelviVia.BloodFX] Gib deaths unavailable: the bundle has no complete gib kit"
                    + " (head, both arms, both legs and at least one chunk). Bodies stay intact, and this player does"
                    + " not announce gib support, so a lobby with it keeps gib deaths off.");
            }
            if (!hasFootprintAssets)
            {
                BloodFXBootstrap.Log?.LogInfo(
                    "[TelviVia.BloodFX] Bloody footprints unavailable: the bundle has no left"
                    + " and right footprint decals.");
            }

            // Optional VFX Graph spike: armed with the first listed prefab, or
            // with null when that prefab could not be loaded.
            if (categories.vfx_spike != null && categories.vfx_spike.Length > 0)
            {
                // The spike is armed whenever the manifest lists a name. It receives the first
                // successfully loaded spike prefab, which may not be the first listed name if that
                // name failed, together with the first listed name.
                BloodFXVfxGraphSpike.Arm(_vfxSpikePrefabs.Length > 0 ? _vfxSpikePrefabs[0] : null, categories.vfx_spike[0]);
            }
        }

        private static void BuildPools()
        {
            // No pool root is created when none of the three pooled categories loaded anything, so
            // _poolRoot stays null in that case.
            if (_burstPrefabs.Length == 0 && _sprayPrefabs.Length == 0 && _mistPrefabs.Length == 0)
            {
                return;
            }

            GameObject root = new GameObject(PoolRootName);
            // The root stays inactive while instances are created beneath it, so no instance is
            // active in the hierarchy before BuildPool deactivates it.
            root.SetActive(false);
            // Keeps the pooled instances alive across scene loads.
            Object.DontDestroyOnLoad(root);
            _poolRoot = root.transform;

            try
            {
                _burstPool = BuildPool(_burstPrefabs, BurstPoolSize);
                _sprayPool = BuildPool(_sprayPrefabs, SprayPoolSize);
                _mistPool = BuildPool(_mistPrefabs, MistPoolSize);
            }
            finally
            {
                // Reactivated in finally so the root is not left inactive if an instantiation
                // throws. The instances themselves stay inactive until Play activates them.
                root.SetActive(true);
            }
        }

        private static PooledParticle[] BuildPool(GameObject[] prefabs, int count)
        {
            // An empty category yields an empty pool, which makes the matching Take method return
            // null.
            if (prefabs.Length == 0)
            {
                return Array.Empty<PooledParticle>();
            }
            PooledParticle[] pool = new PooledParticle[count];
            for (int i = 0; i < count; i++)
            {
                GameObject source = prefabs[i % prefabs.Length];
                // Passing false keeps the prefab's own local position, rotation and scale under
                // the pool root. PooledParticle records that local scale as the base for later
                // scaling.
                GameObject instance = Object.Instantiate(source, _poolRoot, false);
                // Invariant culture keeps the numeric suffix the same on every system locale.
                // Example: a prefab named X in slot 3 becomes X_Pooled3.
                instance.name = source.name + "_Pooled" + i.ToString(CultureInfo.InvariantCulture);
                instance.SetActive(false);
                pool[i] = new PooledParticle(instance);
            }
            return pool;
        }

        private static GameObject[] LoadCategory(string[]? names, string categoryKey)
        {
            return LoadNamed<GameObject>(names, categoryKey);
        }

        /// <summary>
        /// Names the bundle lacks are logged and skipped, and the survivors are compacted in order.
        /// For example, names [a, b, c] with b missing fill [a, c, null], which is trimmed to
        /// length 2. A null or empty name list yields an empty array without touching the bundle.
        /// </summary>
        private static T[] LoadNamed<T>(string[]? names, string categoryKey) where T : Object
        {
            if (names == null || names.Length == 0)
            {
                return Array.Empty<T>();
            }
            T[] loaded = new T[names.Length];
            int count = 0;
            for (int i = 0; i < names.Length; i++)
            {
                T? asset = null;
                asset = LoadAssetByName<T>(_bundle, names[i]);
                if (asset == null)
                {
                    BloodFXBootstrap.Log?.LogWarning("[TelviVia.BloodFX] Manifest category '" + categoryKey + "' lists '" + names[i] + "', which the bundle does not contain.");
                    continue;
                }
                loaded[count++] = asset;
            }
            // When every name resolved, the full array is returned without copying.
            if (count == loaded.Length)
            {
                return loaded;
            }
            T[] trimmed = new T[count];
            Array.Copy(loaded, trimmed, count);
            return trimmed;
        }

        private static GameObject[] LoadGibCategory(string[]? names, string categoryKey)
        {
            return KeepValid(LoadCategory(names, categoryKey), categoryKey, DescribeGibViolation);
        }

        private static GameObject[] LoadFootprintCategory(string[]? names, string categoryKey)
        {
            return KeepValid(LoadCategory(names, categoryKey), categoryKey, DescribeFootprintViolation);
        }

        /// <summary>
        /// Drops assets that ship with the wrong shape for their category and
        /// reports each one, so an artist sees why a gib never showed up
        /// instead of silently shipping a bundle with holes in it.
        /// </summary>
        private static GameObject[] KeepValid(GameObject[] prefabs, string categoryKey, Func<GameObject, string?> describeViolation)
        {
            int kept = 0;
            for (int i = 0; i < prefabs.Length; i++)
            {
                string? violation = describeViolation(prefabs[i]);
                if (violation != null)
                {
                    BloodFXBootstrap.Log?.LogWarning("[TelviVia.BloodFX] Manifest category '" + categoryKey + "' prefab '" + prefabs[i].name + "' rejected: " + violation + ".");
                    continue;
                }
                prefabs[kept++] = prefabs[i];
            }
            if (kept == prefabs.Length)
            {
                return prefabs;
            }
            GameObject[] trimmed = new GameObject[kept];
            Array.Copy(prefabs, trimmed, kept);
            return trimmed;
        }

        private static string? DescribeGibViolation(GameObject prefab)
        {
            // Counts include inactive children. The single mesh filter is treated as the root mesh
            // only when it is the sole one in the whole hierarchy.
            MeshFilter[] meshFilters = prefab.GetComponentsInChildren<MeshFilter>(true);
            MeshFilter? root = meshFilters.Length == 1 ? meshFilters[0] : null;
            Collider[] ownColliders = prefab.GetComponents<Collider>();
            // A collider on the prefab root counts as its own collider only when it is the root's
            // sole collider. Only box, sphere and capsule colliders count as primitive.
            Collider? ownCollider = ownColliders.Length == 1 ? ownColliders[0] : null;

            BloodFXGibPrefabShape shape = new BloodFXGibPrefabShape(
                meshFilters.Length,
                root != null && root.sharedMesh != null,
                root != null && root.GetComponent<MeshRenderer>() != null,
                prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length,
                prefab.GetComponentsInChildren<Collider>(true).Length,
                ownColliders.Length,
                ownCollider is BoxCollider || ownCollider is SphereCollider || ownCollider is CapsuleCollider,
                prefab.GetComponentsInChildren<Rigidbody>(true).Length);
            // Returns null when the contract finds no violation, which makes KeepValid keep the
            // prefab.
            return BloodFXGibPrefabContract.FindViolation(in shape);
        }

        private static string? DescribeFootprintViolation(GameObject prefab)
        {
            // Only the root object is checked. A projector on a child does not satisfy this rule.
            if (prefab.GetComponent<DecalProjector>() == null)
            {
                return "needs an HDRP DecalProjector on its root";
            }
            return null;
        }

        private static string? DescribeMistViolation(GameObject prefab)
        {
            // The contract judges the particle-system and script counts, including inactive
            // children. Its returned text, if any, becomes the rejection reason.
            return BloodFXMistPrefabContract.FindViolation(
                prefab.GetComponentsInChildren<ParticleSystem>(true).Length,
                prefab.GetComponentsInChildren<MonoBehaviour>(true).Length);
        }

        private static string? DescribePlumeViolation(GameObject prefab)
        {
            // A plume is a VFX Graph asset: its graph sits on the root and it
            // carries no script components.
            VisualEffect effect = prefab.GetComponent<VisualEffect>();
            // The root must carry a VisualEffect that has a graph asset assigned.
            if (effect == null || effect.visualEffectAsset == null)
            {
                return "needs a VisualEffect with its graph on the root";
            }
            int behaviours = prefab.GetComponentsInChildren<MonoBehaviour>(true).Length;
            // Any MonoBehaviour anywhere in the hierarchy, active or not, rejects the plume and
            // reports the count.
            if (behaviours <= 0)
            {
                return null;
            }
            return "carries " + behaviours + " script component(s); a plume is a graph only";
        }

        /// <summary>
        /// Looks for a bundle the game or another mod already loaded rather
        /// than loading a second copy of the same file.
        /// </summary>
        private static AssetBundle? FindLoadedBundle(BloodFXManifest manifest)
        {
            // One probe name stands for the whole bundle. When no main category has a usable first
            // entry, no reuse is attempted and the caller loads from file.
            string? firstName = FirstName(manifest);
            if (string.IsNullOrWhiteSpace(firstName))
            {
                return null;
            }
            AssetBundle[] loaded = AssetBundle.GetAllLoadedAssetBundles();
            for (int i = 0; i < loaded.Length; i++)
            {
                AssetBundle candidate = loaded[i];
                if (candidate == null)
                {
                    continue;
                }
                try
                {
                    // Exact Contains is tried first. The fuzzy scan in BundleHasMatchingAsset
                    // catches bundles that store the asset under a longer path.
                    if (candidate.Contains(firstName) || BundleHasMatchingAsset(candidate, firstName!))
                    {
                        return candidate;
                    }
                }
                catch
                {
                    // A bundle that cannot be queried is simply not the one.
                }
            }
            return null;
        }

        private static string? FirstName(BloodFXManifest? manifest)
        {
            BloodFXManifestCategories? c = manifest?.categories;
            if (c == null)
            {
                return null;
            }
            // Only the first entry of each list is examined, in this order. A list whose first
            // entry is blank is skipped even when later entries are set. Optional and gib
            // categories are never used as the probe.
            string[][] lists = { c.burst!, c.chute!, c.spray!, c.wound!, c.wall!, c.spots!, c.body!, c.puddle! };
            foreach (string[] list in lists)
            {
                if (list != null && list.Length > 0 && !string.IsNullOrWhiteSpace(list[0]))
                {
                    return list[0];
                }
            }
            return null;
        }

        /// <summary>
        /// Every exception, from file I/O or JSON parsing, is turned into a reason string and a
        /// false result. When categories are missing, manifest is non-null but the result is still
        /// false.
        /// </summary>
        private static bool TryLoadManifest(out BloodFXManifest? manifest, out string reason)
        {
            manifest = null;
            reason = string.Empty;
            try
            {
                string? manifestPath = ResolveRuntimeAssetPath(ManifestFileName);
                if (string.IsNullOrWhiteSpace(manifestPath))
                {
                    reason = "file='" + ManifestFileName + "' not found next to the plugin";
                    return false;
                }
                // JsonUtility fills only the fields BloodFXManifest declares. Unknown keys in the
                // file are ignored.
                string json = File.ReadAllText(manifestPath);
                manifest = JsonUtility.FromJson<BloodFXManifest>(json);
                if (manifest == null)
                {
                    reason = "manifest_json_returned_null";
                    return false;
                }
                if (manifest.categories == null)
                {
                    reason = "manifest_missing_categories";
                    return false;
                }
                return true;
            }
            catch (Exception exception)
            {
                reason = exception.GetType().Name + ": " + exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Search order: the directory of this plugin's assembly, then a fixed list of subfolders
        /// of the BepInEx plugin path, then the plugin path itself. The first file that exists
        /// wins, so a copy next to the assembly shadows every other copy.
        /// </summary>
        private static string? ResolveRuntimeAssetPath(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return null;
            }

            string? assemblyDirectory = null;
            try
            {
                // Assembly.Location can be empty, for example for an assembly loaded from bytes.
                // In that case the assembly-directory candidate is dropped.
                string path = typeof(BloodFXAssets).Assembly.Location;
                if (!string.IsNullOrWhiteSpace(path))
                {
                    assemblyDirectory = Path.GetDirectoryName(path);
                }
            }
            catch
            {
                assemblyDirectory = null;
            }

            string[] candidates =
            {
                !string.IsNullOrWhiteSpace(assemblyDirectory) ? Path.Combine(assemblyDirectory, fileName) : null!,
                Path.Combine(Paths.PluginPath, "zenririx-BloodVFX", fileName),
                Path.Combine(Paths.PluginPath, "BloodVFX", fileName),
                Path.Combine(Paths.PluginPath, "zenririx-LanroZo", fileName),
                Path.Combine(Paths.PluginPath, "LanroZo", fileName),
                Path.Combine(Paths.PluginPath, "zenririx-TelviVia", fileName),
                Path.Combine(Paths.PluginPath, "TelviVia", fileName),
                Path.Combine(Paths.PluginPath, fileName)
            };

            for (int i = 0; i < candidates.Length; i++)
            {
                string candidate = candidates[i];
                if (!string.IsNullOrWhiteSpace(candidate) && File.Exists(candidate))
                {
                    return candidate;
                }
            }

            return null;
        }

        private static T? LoadAssetByName<T>(AssetBundle? bundle, string assetName) where T : Object
        {
            if (bundle == null || string.IsNullOrWhiteSpace(assetName))
            {
                return null;
            }

            // A direct load by the exact manifest name is tried first. A throw or a null result
            // falls through to the scan of all asset names.
            try
            {
                T direct = bundle.LoadAsset<T>(assetName);
                if (direct != null)
                {
                    return direct;
                }
            }
            catch
            {
                // Some Unity AssetBundle backends are strict about exact virtual paths.
                // The scan below matches the requested file name without the extension.
            }

            // Takes the first entry that matches and actually loads as T, so several matching
            // entries of other types can be passed over.
            string[] names = GetBundleAssetNames(bundle);
            for (int i = 0; i < names.Length; i++)
            {
                if (!AssetNameMatches(names[i], assetName))
                {
                    continue;
                }

                try
                {
                    T found = bundle.LoadAsset<T>(names[i]);
                    if (found != null)
                    {
                        return found;
                    }
                }
                catch
                {
                    // Keep scanning other bundle entries.
                }
            }

            return null;
        }

        private static bool BundleHasMatchingAsset(AssetBundle bundle, string assetName)
        {
            string[] names = GetBundleAssetNames(bundle);
            for (int i = 0; i < names.Length; i++)
            {
                if (AssetNameMatches(names[i], assetName))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Any failure listing the bundle's names yields an empty list, which makes both the scan
        /// and the match check find nothing.
        /// </summary>
        private static string[] GetBundleAssetNames(AssetBundle? bundle)
        {
            try
            {
                return bundle != null ? bundle.GetAllAssetNames() : Array.Empty<string>();
            }
            catch
            {
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Three tests; any one passing counts as a match. File names without extension are
        /// compared ignoring case: bundle entry assets/fx/burst_a.prefab matches a requested
        /// Burst_A, and burst_a.prefab too, since both reduce to burst_a. A path-suffix match on
        /// the requested name, with or without extension, is also accepted.
        /// </summary>
        private static bool AssetNameMatches(string bundleAssetName, string requestedName)
        {
            if (string.IsNullOrWhiteSpace(bundleAssetName) || string.IsNullOrWhiteSpace(requestedName))
            {
                return false;
            }

            string actual = Path.GetFileNameWithoutExtension(bundleAssetName).Replace('\\', '/');
            string expected = Path.GetFileNameWithoutExtension(requestedName).Replace('\\', '/');
            return string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase)
                || bundleAssetName.EndsWith("/" + requestedName, StringComparison.OrdinalIgnoreCase)
                || bundleAssetName.EndsWith("/" + expected, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Wraps one pooled instance. It records the authored burst counts and start colours per
        /// system once, so each Play scales from those originals rather than from the previous
        /// play. For example, an authored burst of 20 plays as 10 at multiplier 0.5, and as 40 on a
        /// later play at multiplier 2, not as 20.
        /// </summary>
        internal sealed class PooledParticle
        {
            private readonly GameObject _instance;
            private readonly ParticleSystem[] _systems;
            private readonly ParticleSystem.Burst[][] _originalBursts;
            private readonly float[][] _originalCounts;
            private readonly ParticleSystem.MinMaxGradient[] _originalStartColors;
            private readonly bool[] _playsByItself;
            private readonly Vector3 _baseScale;

            internal PooledParticle(GameObject instance)
            {
                _instance = instance;
                _baseScale = instance.transform.localScale;
                // Includes inactive children. This array's order defines index i for every
                // parallel array below.
                _systems = instance.GetComponentsInChildren<ParticleSystem>(true);
                _originalBursts = new ParticleSystem.Burst[_systems.Length][];
                _originalCounts = new float[_systems.Length][];
                _originalStartColors = new ParticleSystem.MinMaxGradient[_systems.Length];
                _playsByItself = new bool[_systems.Length];

                // Capture the authored behaviour BEFORE switching anything off:
                // sub-emitter targets play only from their parent, and a parent
                // may live on any of the sibling systems, so that has to be
                // known as a group first.
                for (int i = 0; i < _systems.Length; i++)
                {
                    // A system that is a sub-emitter of a sibling must not be started directly.
                    // Only systems that no enabled sub-emitter module references are played by
                    // Play.
                    _playsByItself[i] = !IsSubEmitterOfAnother(_systems, i);
                }

                for (int i = 0; i < _systems.Length; i++)
                {
                    ParticleSystem system = _systems[i];

                    // Collision solvers run per live particle per frame: a pooled
                    // effect must be cheap enough to leave playing everywhere.
                    ParticleSystem.CollisionModule collision = system.collision;
                    collision.enabled = false;

                    ParticleSystem.MainModule main = system.main;
                    main.playOnAwake = false;
                    // A Destroy stop action would destroy the pooled instance when its particles
                    // finish. None keeps it alive for reuse.
                    if (main.stopAction == ParticleSystemStopAction.Destroy)
                    {
                        main.stopAction = ParticleSystemStopAction.None;
                    }

                    ParticleSystem.EmissionModule emission = system.emission;
                    ParticleSystem.Burst[] bursts = new ParticleSystem.Burst[emission.burstCount];
                    emission.GetBursts(bursts);
                    _originalBursts[i] = bursts;
                    float[] counts = new float[bursts.Length];
                    for (int b = 0; b < bursts.Length; b++)
                    {
                        // Only the constant value of each burst count is recorded. Play writes the
                        // scaled burst back as a constant.
                        counts[b] = bursts[b].count.constant;
                    }
                    _originalCounts[i] = counts;
                    _originalStartColors[i] = main.startColor;
                }

                // Effect-local lights cost per-pixel work; pooled effects go
                // without them.
                foreach (Light light in instance.GetComponentsInChildren<Light>(true))
                {
                    // Object.Destroy takes effect at the end of the frame, so the lights are gone
                    // before any pooled instance can play.
                    Object.Destroy(light);
                }

                // Pooled effects neither cast nor receive shadows.
                foreach (ParticleSystemRenderer renderer in instance.GetComponentsInChildren<ParticleSystemRenderer>(true))
                {
                    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    renderer.receiveShadows = false;
                }
            }

            private static bool IsSubEmitterOfAnother(ParticleSystem[] systems, int index)
            {
                ParticleSystem target = systems[index];
                for (int i = 0; i < systems.Length; i++)
                {
                    if (i == index)
                    {
                        continue;
                    }
                    ParticleSystem.SubEmittersModule subEmitters = systems[i].subEmitters;
                    if (!subEmitters.enabled)
                    {
                        continue;
                    }
                    for (int c = 0; c < subEmitters.subEmittersCount; c++)
                    {
                        if (subEmitters.GetSubEmitterSystem(c) == target)
                        {
                            return true;
                        }
                    }
                }
                return false;
            }

            internal void Play(Vector3 position, Quaternion rotation, float emissionMultiplier, Color tint, float scale)
            {
                // A destroyed instance, or a prefab with no particle systems, makes Play a no-op.
                if (_instance == null || _systems.Length == 0)
                {
                    return;
                }

                Transform transform = _instance.transform;
                transform.SetPositionAndRotation(position, rotation);
                // Scale is clamped to at least 0.01 times the base. For example, scale 0 gives
                // base × 0.01 rather than a zero-size transform.
                transform.localScale = _baseScale * Mathf.Max(0.01f, scale);

                bool tinted = BloodFXTint.IsTinted(tint);

                for (int i = 0; i < _systems.Length; i++)
                {
                    ParticleSystem system = _systems[i];
                    if (system == null)
                    {
                        continue;
                    }

                    ApplyStartColor(system, i, tinted, tint);

                    ParticleSystem.Burst[] bursts = _originalBursts[i];
                    if (bursts.Length <= 0)
                    {
                        continue;
                    }

                    float[] counts = _originalCounts[i];
                    ParticleSystem.EmissionModule emission = system.emission;
                    for (int b = 0; b < bursts.Length; b++)
                    {
                        ParticleSystem.Burst burst = bursts[b];
                        // Each scaled burst keeps at least one particle. For example, an authored
                        // count of 3 at multiplier 0.1 gives 0.3, which is raised to 1.
                        burst.count = new ParticleSystem.MinMaxCurve(Mathf.Max(1f, counts[b] * emissionMultiplier));
                        emission.SetBurst(b, burst);
                    }
                }

                // Activated before the systems are stopped and played, so those calls act on an
                // active object.
                _instance.SetActive(true);
                for (int i = 0; i < _systems.Length; i++)
                {
                    if (_systems[i] != null)
                    {
                        // Clearing removes particles left from the slot's previous use, so a
                        // reused instance does not show stale blood at its new position.
                        _systems[i].Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                    }
                }
                for (int i = 0; i < _systems.Length; i++)
                {
                    if (_systems[i] != null && _playsByItself[i])
                    {
                        // Passing false plays this system without its children. Sub-emitter
                        // targets start from their parents, and each top-level system in the
                        // hierarchy is played in its own iteration.
                        _systems[i].Play(false);
                    }
                }
            }

            /// <summary>
            /// Without a tint, the recorded start colour is written back so an earlier tint does
            /// not linger on the reused instance.
            /// </summary>
            private void ApplyStartColor(ParticleSystem system, int index, bool tinted, Color tint)
            {
                ParticleSystem.MainModule main = system.main;
                ParticleSystem.MinMaxGradient original = _originalStartColors[index];
                if (!tinted)
                {
                    main.startColor = original;
                    return;
                }

                // Keep the authored alpha of a single-colour start colour; any
                // other mode is replaced by the tint at full alpha.
                float alpha = original.mode == ParticleSystemGradientMode.Color ? original.color.a : 1f;
                main.startColor = new ParticleSystem.MinMaxGradient(new Color(tint.r, tint.g, tint.b, alpha));
            }
        }
    }
}
