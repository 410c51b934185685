/*
 * Loads the blood effect assets named in a JSON manifest from an AssetBundle and serves them to
 * the rest of the mod. The first access through any accessor runs a one-time load. It finds the
 * manifest beside the plugin, reuses a matching bundle that is already loaded or loads the bundle
 * file, then resolves each manifest category by name and filters it through a structural check for
 * that role. Results live in static arrays: decal-like assets are handed out as random single
 * picks, and burst, spray and mist particles as round-robin pooled instances. PooledParticle wraps
 * one pooled instance and remembers its authored settings, so each cast can rescale bursts,
 * optionally reshape emission into a cone, tint, and restart from a cleared state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;

namespace TelviVia.Experience.BloodFX
{
    // Loads the strict-manifest blood bundle once and hands out cached prefabs, the three shared gib materials and fixed pools of pre-warmed particle systems.
    // Everything degrades to empty arrays or null if the bundle or manifest is missing, so a broken bundle never breaks the mod: the caller simply skips its new effect.
    public static class BloodFXAssets
    {
        /// <summary>
        /// Both file names go through ResolveRuntimeAssetPath and its candidate folders. The bundle
        /// file is only read when no already-loaded bundle matches the manifest's first asset name.
        /// </summary>
        internal const string BundleFileName = "zenririx-bloodfx.bundle";
        internal const string ManifestFileName = "zenririx-bloodfx.manifest.json";

        // Pool sizes: round-robin reuse takes a slot again after one full cycle, so no more systems than this are ever allocated.
        internal const int BurstPoolSize = 8;
        /// <summary>
        /// With four slots, a fifth TakeSpray returns the first instance again, and Fire clears and
        /// restarts it even if its previous particles are still alive.
        /// </summary>
        internal const int SprayPoolSize = 4;
        internal const int MistPoolSize = 2;

        /// <summary>
        /// The pool root is marked DontDestroyOnLoad in BuildPools. The decal root is created
        /// lazily in DecalRoot without that call, so it belongs to whichever scene is active when
        /// first requested.
        /// </summary>
        private const string PoolRootName = "TelviVia_BloodFXPool";
        private const string DecalRootName = "TelviVia_BloodFXDecals";

        /// <summary>
        /// Set at the start of the first EnsureLoaded call, before any work is done. It records
        /// that a load was attempted, not that it succeeded, so a failed load is never retried in
        /// the same session.
        /// </summary>
        private static bool _loaded;
        private static AssetBundle _bundle;
        private static GameObject[] _burstPrefabs = Array.Empty<GameObject>();
        private static GameObject[] _chutePrefabs = Array.Empty<GameObject>();
        private static GameObject[] _sprayPrefabs = Array.Empty<GameObject>();
        private static GameObject[] _woundPrefabs = Array.Empty<GameObject>();
        private static GameObject[] _wallPrefabs = Array.Empty<GameObject>();
        private static GameObject[] _spotsPrefabs = Array.Empty<GameObject>();
        private static GameObject[] _bodyPrefabs = Array.Empty<GameObject>();
        private static GameObject[] _puddlePrefabs = Array.Empty<GameObject>();
        private static GameObject[] _vfxSpikePrefabs = Array.Empty<GameObject>();
        private static GameObject[] _gibHeadPrefabs = Array.Empty<GameObject>();
        private static GameObject[] _gibArmLeftPrefabs = Array.Empty<GameObject>();
        private static GameObject[] _gibArmRightPrefabs = Array.Empty<GameObject>();
        private static GameObject[] _gibLegLeftPrefabs = Array.Empty<GameObject>();
        private static GameObject[] _gibLegRightPrefabs = Array.Empty<GameObject>();
        private static GameObject[] _gibChunkPrefabs = Array.Empty<GameObject>();
        private static GameObject[] _footprintLeftPrefabs = Array.Empty<GameObject>();
        private static GameObject[] _footprintRightPrefabs = Array.Empty<GameObject>();
        private static GameObject[] _gibTorsoPrefabs = Array.Empty<GameObject>();
        private static GameObject[] _gibPelvisPrefabs = Array.Empty<GameObject>();
        private static GameObject[] _mistPrefabs = Array.Empty<GameObject>();
        private static GameObject[] _plumePrefabs = Array.Empty<GameObject>();
        private static GameObject[] _gushPrefabs = Array.Empty<GameObject>();
        private static GameObject[] _gushSlashPrefabs = Array.Empty<GameObject>();
        private static GameObject[] _gushDripPrefabs = Array.Empty<GameObject>();
        private static GameObject[] _gushSplashPrefabs = Array.Empty<GameObject>();
        private static AudioClip[] _gibBurstClips = Array.Empty<AudioClip>();
        private static AudioClip[] _gibLandClips = Array.Empty<AudioClip>();
        /// <summary>
        /// Filled by CaptureGibMaterials from the gib prefabs or, failing that, straight from the
        /// bundle. Each can remain null, and callers receive that null through the matching
        /// property.
        /// </summary>
        private static Material _woundFreshBloodMaterial;
        private static Material _boneWetIvoryMaterial;
        private static Material _suitBloodFilmMaterial;

        /// <summary>
        /// Built once by BuildPools. A pool stays an empty array when its category has no prefabs,
        /// and the Take methods return null for it.
        /// </summary>
        private static PooledParticle[] _burstPool = Array.Empty<PooledParticle>();
        private static PooledParticle[] _sprayPool = Array.Empty<PooledParticle>();
        private static PooledParticle[] _mistPool = Array.Empty<PooledParticle>();
        private static Transform _poolRoot;
        private static Transform _decalRoot;
        /// <summary>
        /// Index of the next slot to hand out. Each cursor wraps modulo its pool length, so it
        /// always stays inside the array.
        /// </summary>
        private static int _burstCursor;
        private static int _sprayCursor;
        private static int _mistCursor;

        public static bool IsAvailable
        {
            // Availability requires both a bundle and at least one wall or spots decal. A bundle
            // with only gibs or particles still reports false here.
            get { EnsureLoaded(); return _bundle != null && (_wallPrefabs.Length + _spotsPrefabs.Length) > 0; }
        }

        /// <summary>
        /// Only reports whether a load attempt has happened; unlike the other properties it does
        /// not trigger EnsureLoaded.
        /// </summary>
        internal static bool IsLoaded => _loaded;

        /// <summary>
        /// The array properties return the cached arrays themselves, not copies, so every caller
        /// shares one instance per category.
        /// </summary>
        internal static GameObject[] ChutePrefabs { get { EnsureLoaded(); return _chutePrefabs; } }
        /// <summary>
        /// Each single-prefab property calls Pick, which loads on demand and returns null when the
        /// category is empty.
        /// </summary>
        internal static GameObject WallPrefab => Pick(_wallPrefabs);
        internal static GameObject SpotsPrefab => Pick(_spotsPrefabs);
        internal static GameObject WoundPrefab => Pick(_woundPrefabs);
        internal static GameObject BodyPrefab => Pick(_bodyPrefabs);
        internal static GameObject PuddlePrefab => Pick(_puddlePrefabs);
        /// <summary>
        /// Reads the field without calling EnsureLoaded, so it reports false until some other
        /// accessor has triggered the load.
        /// </summary>
        public static bool HasBodyPrefabs => _bodyPrefabs.Length > 0;
        /// <summary>
        /// The completeness rule comes from BloodFXGibPrefabContract. Torso and pelvis are not part
        /// of the check, so a kit without them can still count as complete.
        /// </summary>
        internal static bool HasGibAssets { get { EnsureLoaded(); return BloodFXGibPrefabContract.IsCompleteKit(_gibHeadPrefabs.Length, _gibArmLeftPrefabs.Length, _gibArmRightPrefabs.Length, _gibLegLeftPrefabs.Length, _gibLegRightPrefabs.Length, _gibChunkPrefabs.Length); } }
        internal static bool HasFootprintAssets { get { EnsureLoaded(); return _footprintLeftPrefabs.Length > 0 && _footprintRightPrefabs.Length > 0; } }
        internal static GameObject[] GibHeadPrefabs { get { EnsureLoaded(); return _gibHeadPrefabs; } }
        internal static GameObject[] GibArmLeftPrefabs { get { EnsureLoaded(); return _gibArmLeftPrefabs; } }
        internal static GameObject[] GibArmRightPrefabs { get { EnsureLoaded(); return _gibArmRightPrefabs; } }
        internal static GameObject[] GibLegLeftPrefabs { get { EnsureLoaded(); return _gibLegLeftPrefabs; } }
        internal static GameObject[] GibLegRightPrefabs { get { EnsureLoaded(); return _gibLegRightPrefabs; } }
        internal static GameObject[] GibChunkPrefabs { get { EnsureLoaded(); return _gibChunkPrefabs; } }
        internal static GameObject[] FootprintLeftPrefabs { get { EnsureLoaded(); return _footprintLeftPrefabs; } }
        internal static GameObject[] FootprintRightPrefabs { get { EnsureLoaded(); return _footprintRightPrefabs; } }
        internal static GameObject[] GibTorsoPrefabs { get { EnsureLoaded(); return _gibTorsoPrefabs; } }
        internal static GameObject[] GibPelvisPrefabs { get { EnsureLoaded(); return _gibPelvisPrefabs; } }
        internal static AudioClip[] GibBurstClips { get { EnsureLoaded(); return _gibBurstClips; } }
        internal static AudioClip[] GibLandClips { get { EnsureLoaded(); return _gibLandClips; } }
        internal static GameObject[] PlumePrefabs { get { EnsureLoaded(); return _plumePrefabs; } }
        internal static GameObject[] GushPrefabs { get { EnsureLoaded(); return _gushPrefabs; } }
        internal static GameObject[] GushSlashPrefabs { get { EnsureLoaded(); return _gushSlashPrefabs; } }
        internal static GameObject[] GushDripPrefabs { get { EnsureLoaded(); return _gushDripPrefabs; } }
        internal static GameObject[] GushSplashPrefabs { get { EnsureLoaded(); return _gushSplashPrefabs; } }
        internal static GameObject[] SpotsPrefabs { get { EnsureLoaded(); return _spotsPrefabs; } }
        internal static GameObject[] WallPrefabs { get { EnsureLoaded(); return _wallPrefabs; } }
        internal static GameObject[] PuddlePrefabs { get { EnsureLoaded(); return _puddlePrefabs; } }
        /// <summary>
        /// May return null when neither a gib prefab nor the bundle supplies a material with the
        /// matching name.
        /// </summary>
        internal static Material WoundFreshBloodMaterial { get { EnsureLoaded(); return _woundFreshBloodMaterial; } }
        internal static Material BoneWetIvoryMaterial { get { EnsureLoaded(); return _boneWetIvoryMaterial; } }
        internal static Material SuitBloodFilmMaterial { get { EnsureLoaded(); return _suitBloodFilmMaterial; } }
        /// <summary>
        /// Checks the built pool rather than the prefab array. The result is true only once
        /// BuildPools has instantiated at least one mist slot.
        /// </summary>
        internal static bool HasMist { get { EnsureLoaded(); return _mistPool.Length > 0; } }

        internal static Transform DecalRoot
        {
            get
            {
                // Unity's overloaded == reports a destroyed object as null, so after the owning
                // scene unloads, the next access creates a fresh root.
                if (_decalRoot == null)
                {
                    var go = new GameObject(DecalRootName);
                    _decalRoot = go.transform;
                }
                return _decalRoot;
            }
        }

        /// <summary>
        /// Round-robin hand-out. With eight slots and the cursor at 7, slot 7 is returned and the
        /// cursor wraps to 0. The same instance therefore comes back every eighth call, regardless
        /// of whether it has finished playing.
        /// </summary>
        internal static PooledParticle TakeBurst()
        {
            EnsureLoaded();
            if (_burstPool.Length == 0) return null;
            var pooled = _burstPool[_burstCursor];
            _burstCursor = (_burstCursor + 1) % _burstPool.Length;
            return pooled;
        }

        internal static PooledParticle TakeSpray()
        {
            EnsureLoaded();
            if (_sprayPool.Length == 0) return null;
            var pooled = _sprayPool[_sprayCursor];
            _sprayCursor = (_sprayCursor + 1) % _sprayPool.Length;
            return pooled;
        }

        internal static PooledParticle TakeMist()
        {
            EnsureLoaded();
            if (_mistPool.Length == 0) return null;
            var pooled = _mistPool[_mistCursor];
            _mistCursor = (_mistCursor + 1) % _mistPool.Length;
            return pooled;
        }

        /// <summary>
        /// Random.Range with int arguments excludes the upper bound, so the index is uniform over 0
        /// to Length - 1. A name listed twice in the manifest loads twice and doubles that prefab's
        /// chance.
        /// </summary>
        private static GameObject Pick(GameObject[] pool)
        {
            EnsureLoaded();
            if (pool.Length == 0) return null;
            return pool[UnityEngine.Random.Range(0, pool.Length)];
        }

        private static void EnsureLoaded()
        {
            // Setting the flag first also makes nested calls during loading return at once instead
            // of recursing.
            if (_loaded) return;
            _loaded = true;

            // The manifest must load first because both the bundle lookup and every category name
            // come from it. A missing or invalid manifest leaves every array empty.
            if (!TryLoadManifest(out BloodFXManifest manifest, out string manifestFailureReason))
            {
                BloodFXBootstrap.Log?.LogWarning($"[TelviVia.BloodFX] Manifest '{ManifestFileName}' unavailable ({manifestFailureReason}); blood VFX disabled.");
                return;
            }

            // An already-loaded bundle is matched through the manifest's first core asset name.
            // Reusing it avoids a second LoadFromFile, which Unity rejects for a bundle that is
            // already loaded.
            _bundle = FindLoadedBundle(manifest);
            if (_bundle == null)
            {
                // The bundle file is searched for in the same folder order as the manifest, so
                // both normally come from the same plugin folder.
                string path = ResolveRuntimeAssetPath(BundleFileName);
                if (string.IsNullOrWhiteSpace(path))
                {
                    BloodFXBootstrap.Log?.LogWarning($"[TelviVia.BloodFX] Bundle '{BundleFileName}' was not found next to the plugin; blood VFX disabled.");
                    return;
                }

                _bundle = AssetBundle.LoadFromFile(path);
                if (_bundle == null)
                {
                    BloodFXBootstrap.Log?.LogWarning($"[TelviVia.BloodFX] AssetBundle.LoadFromFile returned null for '{path}'; blood VFX disabled.");
                    return;
                }
                BloodFXBootstrap.Log?.LogInfo($"[TelviVia.BloodFX] Loaded blood VFX bundle from '{path}'.");
            }

            // TryLoadManifest already rejects a null categories object; the fallback only keeps
            // this code from dereferencing null.
            BloodFXManifestCategories c = manifest.categories ?? new BloodFXManifestCategories();
            _burstPrefabs = LoadCategory(c.burst, "burst");
            _chutePrefabs = LoadCategory(c.chute, "chute");
            _sprayPrefabs = LoadCategory(c.spray, "spray");
            _woundPrefabs = LoadCategory(c.wound, "wound");
            _wallPrefabs = LoadCategory(c.wall, "wall");
            _spotsPrefabs = LoadCategory(c.spots, "spots");
            _bodyPrefabs = LoadCategory(c.body, "body");
            _puddlePrefabs = LoadCategory(c.puddle, "puddle");

            // Runs after the wall, spots, puddle and body categories are filled, because those
            // arrays are what it receives.
            BloodFXBloodShine.Capture(_wallPrefabs, _spotsPrefabs, _puddlePrefabs, _bodyPrefabs);
            // The spike category gets no structural filter here. Only its first listed name and
            // first loaded prefab are used, near the end of the load.
            _vfxSpikePrefabs = LoadCategory(c.vfx_spike, "vfx_spike");

            // Gib roles pass through DescribeGibViolation, so a listed prefab that loads but
            // breaks its shape contract is dropped with a warning instead of counted.
            _gibHeadPrefabs = LoadGibCategory(c.gib_head, "gib_head");
            _gibArmLeftPrefabs = LoadGibCategory(c.gib_arm_l, "gib_arm_l");
            _gibArmRightPrefabs = LoadGibCategory(c.gib_arm_r, "gib_arm_r");
            _gibLegLeftPrefabs = LoadGibCategory(c.gib_leg_l, "gib_leg_l");
            _gibLegRightPrefabs = LoadGibCategory(c.gib_leg_r, "gib_leg_r");
            _gibChunkPrefabs = LoadGibCategory(c.gib_chunk, "gib_chunk");
            _footprintLeftPrefabs = LoadFootprintCategory(c.footprint_l, "footprint_l");
            _footprintRightPrefabs = LoadFootprintCategory(c.footprint_r, "footprint_r");
            // The plan decides which optional categories count as listed. Everything loaded after
            // this point is skipped, leaving an empty array, when its category is not listed.
            var plan = BloodFXManifestPlan.Describe(c);
            foreach (string line in plan.InfoLines)
            {
                BloodFXBootstrap.Log?.LogInfo($"[TelviVia.BloodFX] {line}");
            }
            _gibTorsoPrefabs = plan.IsListed(BloodFXOptionalCategories.GibTorso) ? LoadGibCategory(c.gib_torso, "gib_torso") : Array.Empty<GameObject>();
            _gibPelvisPrefabs = plan.IsListed(BloodFXOptionalCategories.GibPelvis) ? LoadGibCategory(c.gib_pelvis, "gib_pelvis") : Array.Empty<GameObject>();
            // A listed mist prefab must also pass BloodFXMistPrefabContract before it can enter
            // the mist pool built below.
            _mistPrefabs = plan.IsListed(BloodFXOptionalCategories.Mist)
                ? KeepValid(LoadCategory(c.mist, "mist"), "mist", DescribeMistViolation)
                : Array.Empty<GameObject>();
            _gibBurstClips = plan.IsListed(BloodFXOptionalCategories.SfxGibBurst) ? LoadNamed<AudioClip>(c.sfx_gib_burst, "sfx_gib_burst") : Array.Empty<AudioClip>();
            _gibLandClips = plan.IsListed(BloodFXOptionalCategories.SfxGibLand) ? LoadNamed<AudioClip>(c.sfx_gib_land, "sfx_gib_land") : Array.Empty<AudioClip>();

            // Optional plume graphs: only a listed plume that is a usable VisualEffect graph is kept.
            _plumePrefabs = plan.IsListed(BloodFXOptionalCategories.Plume) ? KeepValid(LoadCategory(c.plume, "plume"), "plume", DescribeGraphViolation) : Array.Empty<GameObject>();
            // Continuous wound discharge, split by role. Listing is optional; a missing or malformed family simply leaves its array empty instead of failing the bundle.
            _gushPrefabs = LoadWoundGraphs(plan, BloodFXOptionalCategories.Gush, c.gush, "gush");
            // Each gush role is loaded and filtered on its own, so a bad slash graph leaves the
            // plain, drip and splash roles unaffected.
            _gushSlashPrefabs = LoadWoundGraphs(plan, BloodFXOptionalCategories.GushSlash, c.gush_slash, "gush_slash");
            _gushDripPrefabs = LoadWoundGraphs(plan, BloodFXOptionalCategories.GushDrip, c.gush_drip, "gush_drip");
            _gushSplashPrefabs = LoadWoundGraphs(plan, BloodFXOptionalCategories.GushSplash, c.gush_splash, "gush_splash");
            // Must run after every gib category, including the optional torso and pelvis, has been
            // loaded. The argument order sets precedence: the first prefab in this list that
            // carries a matching material supplies it.
            CaptureGibMaterials(_gibHeadPrefabs, _gibArmLeftPrefabs, _gibTorsoPrefabs, _gibChunkPrefabs, _gibArmRightPrefabs, _gibLegLeftPrefabs, _gibLegRightPrefabs, _gibPelvisPrefabs);
            // Runs last among the loads because the mist pool depends on the filtered mist array
            // assigned above.
            BuildPools();

            // Recomputed from the final arrays for the summary log; it uses the same rule as
            // HasGibAssets.
            bool hasGibAssets = BloodFXGibPrefabContract.IsCompleteKit(_gibHeadPrefabs.Length, _gibArmLeftPrefabs.Length, _gibArmRightPrefabs.Length, _gibLegLeftPrefabs.Length, _gibLegRightPrefabs.Length, _gibChunkPrefabs.Length);
            bool hasFootprintAssets = _footprintLeftPrefabs.Length > 0 && _footprintRightPrefabs.Length > 0;

            BloodFXBootstrap.Log?.LogInfo($"[TelviVia.BloodFX] Assets ready: " +
                $"burst={_burstPrefabs.Length}, chute={_chutePrefabs.Length}, " +
                $"spray={_sprayPrefabs.Length}, wound={_woundPrefabs.Length}, " +
                $"wall={_wallPrefabs.Length}, spots={_spotsPrefabs.Length}, " +
                $"body={_bodyPrefabs.Length}, puddle={_puddlePrefabs.Length}, " +
                $"vfxSpike={_vfxSpikePrefabs.Length}, " +
                $"gibHead={_gibHeadPrefabs.Length}, gibArmL={_gibArmLeftPrefabs.Length}, " +
                $"gibArmR={_gibArmRightPrefabs.Length}, gibLegL={_gibLegLeftPrefabs.Length}, " +
                $"gibLegR={_gibLegRightPrefabs.Length}, gibChunk={_gibChunkPrefabs.Length}, " +
                $"footprintL={_footprintLeftPrefabs.Length}, footprintR={_footprintRightPrefabs.Length}, " +
                $"gibTorso={_gibTorsoPrefabs.Length}, gibPelvis={_gibPelvisPrefabs.Length}, " +
                $"mist={_mistPrefabs.Length}, sfxGibBurst={_gibBurstClips.Length}, sfxGibLand={_gibLandClips.Length}, " +
                $"plume={_plumePrefabs.Length}, gush={_gushPrefabs.Length}, " +
                $"gushSlash={_gushSlashPrefabs.Length}, " +
                $"gushDrip={_gushDripPrefabs.Length}, gushSplash={_gushSplashPrefabs.Length}, " +
                $"gibAssets={hasGibAssets}, footprintAssets={hasFootprintAssets}.");
            if (!hasGibAssets)
            {
                BloodFXBootstrap.Log?.LogInfo("[TelviVia.BloodFX] Gib deaths unavailable: the bundle has no complete gib kit (head, both arms, both legs and at least one chunk). Bodies stay intact, and this player does not announce gib support, so a lobby with it keeps gib deaths off.");
            }
            if (!hasFootprintAssets)
            {
                BloodFXBootstrap.Log?.LogInfo("[TelviVia.BloodFX] Bloody footprints unavailable: the bundle has no left and right footprint decals.");
            }

            // Keyed on the manifest listing, not on a successful load. When the listed spike name
            // is missing from the bundle, Arm still runs with a null prefab and the listed name.
            if (c.vfx_spike != null && c.vfx_spike.Length > 0)
            {
                BloodFXVfxGraphSpike.Arm(_vfxSpikePrefabs.Length > 0 ? _vfxSpikePrefabs[0] : null, c.vfx_spike[0]);
            }
        }

        /// <summary>
        /// Scans every renderer material of the gib prefabs and keeps the first material whose name
        /// starts with each of the three prefixes. Materials already found are never overwritten.
        /// </summary>
        private static void CaptureGibMaterials(params GameObject[][] prefabSets)
        {
            for (int setIndex = 0; setIndex < prefabSets.Length; setIndex++)
            {
                GameObject[] prefabs = prefabSets[setIndex];
                if (prefabs == null) continue;

                for (int prefabIndex = 0; prefabIndex < prefabs.Length; prefabIndex++)
                {
                    GameObject prefab = prefabs[prefabIndex];
                    if (prefab == null) continue;

                    // The true argument includes inactive children, so a material on a disabled
                    // child renderer can still be captured.
                    MeshRenderer[] renderers = prefab.GetComponentsInChildren<MeshRenderer>(true);
                    for (int rendererIndex = 0; rendererIndex < renderers.Length; rendererIndex++)
                    {
                        Material[] materials = renderers[rendererIndex].sharedMaterials;
                        if (materials == null) continue;

                        for (int materialIndex = 0; materialIndex < materials.Length; materialIndex++)
                        {
                            Material material = materials[materialIndex];
                            if (material == null) continue;
                            string name = material.name;
                            if (string.IsNullOrEmpty(name)) continue;

                            // Ordinal prefix matching is case-sensitive and accepts suffixed names
                            // such as a variant with extra text. The else-if chain lets one
                            // material fill at most one slot.
                            if (_woundFreshBloodMaterial == null && name.StartsWith("Wound_FreshBlood", StringComparison.Ordinal)) _woundFreshBloodMaterial = material;
                            else if (_boneWetIvoryMaterial == null && name.StartsWith("Bone_WetIvory", StringComparison.Ordinal)) _boneWetIvoryMaterial = material;
                            else if (_suitBloodFilmMaterial == null && name.StartsWith("Suit_BloodFilm", StringComparison.Ordinal)) _suitBloodFilmMaterial = material;
                        }
                    }

                    // The completeness check runs after each prefab, not after each material, so
                    // the rest of the current prefab is scanned before returning. Returning also
                    // skips the bundle fallback below.
                    if (_woundFreshBloodMaterial != null && _boneWetIvoryMaterial != null && _suitBloodFilmMaterial != null) return;
                }
            }

            // Fallback for bundles whose gib prefabs do not reference a material by name.
            if (_bundle != null)
            {
                // LoadAssetByName tries the exact name first and then any bundle path whose file
                // name matches, ignoring case.
                if (_woundFreshBloodMaterial == null) _woundFreshBloodMaterial = LoadAssetByName<Material>(_bundle, "Wound_FreshBlood");
                if (_boneWetIvoryMaterial == null) _boneWetIvoryMaterial = LoadAssetByName<Material>(_bundle, "Bone_WetIvory");
                if (_suitBloodFilmMaterial == null) _suitBloodFilmMaterial = LoadAssetByName<Material>(_bundle, "Suit_BloodFilm");
            }
        }

        private static void BuildPools()
        {
            // When none of the three pooled categories has prefabs, no pool root GameObject is
            // created and _poolRoot stays null.
            if (_burstPrefabs.Length == 0 && _sprayPrefabs.Length == 0 && _mistPrefabs.Length == 0) return;

            var root = new GameObject(PoolRootName);
            // Inactive while filling so nothing inside starts simulating before its pool is populated; persists across scene loads so the pooled instances stay valid for the whole session.
            root.SetActive(false);
            // DontDestroyOnLoad applies to root objects, which this is because it is created
            // without a parent.
            UnityEngine.Object.DontDestroyOnLoad(root);
            _poolRoot = root.transform;

            try
            {
                _burstPool = BuildPool(_burstPrefabs, BurstPoolSize);
                _sprayPool = BuildPool(_sprayPrefabs, SprayPoolSize);
                _mistPool = BuildPool(_mistPrefabs, MistPoolSize);
            }
            finally
            {
                // The finally block reactivates the root even if an Instantiate throws. Each
                // pooled instance was deactivated individually, so it still waits inactive until
                // Fire enables it.
                root.SetActive(true);
            }
        }

        /// <summary>
        /// The pool always has exactly count slots, however many prefabs exist. The prefabs are
        /// cycled to fill them.
        /// </summary>
        private static PooledParticle[] BuildPool(GameObject[] prefabs, int count)
        {
            if (prefabs.Length == 0) return Array.Empty<PooledParticle>();

            var pool = new PooledParticle[count];
            for (int i = 0; i < count; i++)
            {
                // Example: three burst prefabs filling eight slots give indices 0,1,2,0,1,2,0,1,
                // so the first two prefabs get three instances each and the third gets two.
                var prefab = prefabs[i % prefabs.Length];
                var instance = UnityEngine.Object.Instantiate(prefab, _poolRoot);
                instance.name = $"{prefab.name}_Pooled{i}";
                // Deactivated before PooledParticle captures it. The constructor turns off
                // playOnAwake, and the instance stays idle until its first Fire.
                instance.SetActive(false);
                pool[i] = new PooledParticle(instance);
            }
            return pool;
        }

        /// <summary>
        /// Prefabs and the other asset types share one name-resolution path. Only the type
        /// requested from the bundle differs.
        /// </summary>
        private static GameObject[] LoadCategory(string[] names, string categoryKey)
        {
            return LoadNamed<GameObject>(names, categoryKey);
        }

        // Generic counterpart for non-prefab assets (the GibBurst/GibLand cues are AudioClip assets): resolves every requested name through the bundle, logging and dropping any name the bundle does not actually contain so a bundle that ships without audio degrades to an empty array the caller treats as "no bundle cue".
        private static T[] LoadNamed<T>(string[] names, string categoryKey) where T : UnityEngine.Object
        {
            // A null or empty name list never touches the bundle and never logs.
            if (names == null || names.Length == 0) return Array.Empty<T>();

            // The array is sized for the best case and compacted only on a miss. Example: five
            // names with two missing give count 3 and a fresh three-element array. With no misses,
            // the original array is returned uncopied.
            var loaded = new T[names.Length];
            int count = 0;
            for (int i = 0; i < names.Length; i++)
            {
                T asset = LoadAssetByName<T>(_bundle, names[i]);
                if (asset == null)
                {
                    BloodFXBootstrap.Log?.LogWarning($"[TelviVia.BloodFX] Manifest category '{categoryKey}' lists '{names[i]}', which the bundle does not contain.");
                    continue;
                }
                loaded[count++] = asset;
            }

            if (count == loaded.Length) return loaded;
            var compact = new T[count];
            Array.Copy(loaded, compact, count);
            return compact;
        }

        // A gib kit is whole-or-nothing at runtime, so drop just the prefabs that fail their role's structural contract
        // (see BloodFXGibPrefabContract) instead of letting one bad build slot decide the whole lobby's gib support.
        private static GameObject[] LoadGibCategory(string[] names, string categoryKey)
            => KeepValid(LoadCategory(names, categoryKey), categoryKey, DescribeGibViolation);

        // A footprint decal needs an HDRP DecalProjector on its root - the same loader discipline as gibs.
        private static GameObject[] LoadFootprintCategory(string[] names, string categoryKey)
            => KeepValid(LoadCategory(names, categoryKey), categoryKey, DescribeFootprintViolation);

        // Keeps only the prefabs whose contract check passes, compacting the array in place; a violated prefab is skipped
        // with a warning so one bad build slot degrades its category instead of the whole kit, mirroring LoadNamed's own miss handling.
        private static GameObject[] KeepValid(GameObject[] prefabs, string categoryKey, Func<GameObject, string> describeViolation)
        {
            // Compaction writes kept prefabs over earlier slots of the same input array. That is
            // harmless here because every caller passes an array freshly built by LoadNamed.
            int written = 0;
            for (int i = 0; i < prefabs.Length; i++)
            {
                string violation = describeViolation(prefabs[i]);
                if (violation != null)
                {
                    BloodFXBootstrap.Log?.LogWarning($"[TelviVia.BloodFX] Manifest category '{categoryKey}' prefab '{prefabs[i].name}' rejected: {violation}.");
                    continue;
                }
                prefabs[written++] = prefabs[i];
            }
            // An empty input returns at once, since zero written equals zero length.
            if (written == prefabs.Length) return prefabs;

            var kept = new GameObject[written];
            Array.Copy(prefabs, kept, written);
            return kept;
        }

        /// <summary>
        /// Gathers the structural facts BloodFXGibPrefabContract needs; that contract alone decides
        /// whether they form a valid gib.
        /// </summary>
        private static string DescribeGibViolation(GameObject prefab)
        {
            var meshFilters = prefab.GetComponentsInChildren<MeshFilter>(true);
            // A single mesh filter is inspected only when it is the only one in the hierarchy.
            // With zero or several filters, the mesh and renderer flags are false and the count
            // carries the problem.
            MeshFilter meshFilter = meshFilters.Length == 1 ? meshFilters[0] : null;
            // Root colliders come from GetComponents on the root alone, while colliderCount below
            // counts the whole hierarchy. The contract can then tell a root collider from
            // colliders buried in children.
            var colliders = prefab.GetComponents<Collider>();
            Collider collider = colliders.Length == 1 ? colliders[0] : null;

            var shape = new BloodFXGibPrefabShape(
                meshFilterCount: meshFilters.Length,
                meshAssigned: meshFilter != null && meshFilter.sharedMesh != null,
                rendererBesideFilter: meshFilter != null && meshFilter.GetComponent<MeshRenderer>() != null,
                skinnedRendererCount: prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length,
                colliderCount: prefab.GetComponentsInChildren<Collider>(true).Length,
                rootColliderCount: colliders.Length,
                rootColliderIsPrimitive: collider is BoxCollider || collider is SphereCollider || collider is CapsuleCollider,
                rigidbodyCount: prefab.GetComponentsInChildren<Rigidbody>(true).Length);
            // A null result means the prefab passes. Any string becomes the reason text in
            // KeepValid's warning.
            return BloodFXGibPrefabContract.FindViolation(shape);
        }

        private static string DescribeFootprintViolation(GameObject prefab)
        {
            // Only the root is checked; a projector on a child does not satisfy it.
            if (prefab.GetComponent<UnityEngine.Rendering.HighDefinition.DecalProjector>() == null)
                return "needs an HDRP DecalProjector on its root";
            return null;
        }

        // Splatter-mist puffs: pure VFX - a mist prefab with a MonoBehaviour behaviour would already be a script prefab, not an effect.
        private static string DescribeMistViolation(GameObject prefab)
            => BloodFXMistPrefabContract.FindViolation(
                prefab.GetComponentsInChildren<ParticleSystem>(true).Length,
                prefab.GetComponentsInChildren<MonoBehaviour>(true).Length);

        // Plume and gush graphs are pure VFX: a VisualEffect with its graph on the root and no script components.
        private static string DescribeGraphViolation(GameObject prefab)
        {
            // Both the component and its assigned graph asset must be on the root. A VisualEffect
            // with no asset is rejected like a missing one.
            var effect = prefab.GetComponent<UnityEngine.VFX.VisualEffect>();
            if (effect == null || effect.visualEffectAsset == null)
                return "needs a VisualEffect with its graph on the root";

            // Inactive children are included, so a script on a disabled child still rejects the
            // prefab.
            int scriptCount = prefab.GetComponentsInChildren<MonoBehaviour>(true).Length;
            if (scriptCount <= 0) return null;
            return $"carries {scriptCount} script component(s); a graph prefab is a graph only";
        }

        // A listed wound-graph category additionally needs a graph that can take the creature's blood colour: every
        // colour property must be exposed as a Vector4, otherwise the prefab is rejected at load.
        private static string DescribeWoundGraphViolation(GameObject prefab)
        {
            // Wound graphs must first pass the plain graph rule. The exposed-property check below
            // relies on that, because it dereferences the root VisualEffect and its asset without
            // null checks.
            string graphViolation = DescribeGraphViolation(prefab);
            if (graphViolation != null) return graphViolation;

            var exposed = new System.Collections.Generic.List<UnityEngine.VFX.VFXExposedProperty>();
            prefab.GetComponent<UnityEngine.VFX.VisualEffect>().visualEffectAsset.GetExposedProperties(exposed);
            string[] required = BloodFXTint.GraphColorProperties;
            for (int i = 0; i < required.Length; i++)
            {
                // Each required colour name must exist with the Vector4 type. A property with the
                // right name but another type fails the same way as a missing one, and the first
                // failing name is the one reported.
                if (!exposed.Exists(p => p.name == required[i] && p.type == typeof(Vector4)))
                    return $"its graph does not expose '{required[i]}' as a Vector4, so it could not take a creature's blood colour";
            }
            return null;
        }

        /// <summary>
        /// Unlisted categories skip both loading and logging. Listed ones are loaded and then
        /// filtered through the wound-graph rule.
        /// </summary>
        private static GameObject[] LoadWoundGraphs(BloodFXManifestPlan plan, BloodFXOptionalCategories category, string[] names, string label)
        {
            return plan.IsListed(category)
                ? KeepValid(LoadCategory(names, label), label, DescribeWoundGraphViolation)
                : Array.Empty<GameObject>();
        }

        private static AssetBundle FindLoadedBundle(BloodFXManifest manifest)
        {
            // Without any core asset name there is nothing to match a loaded bundle against, so
            // the bundle file path is used instead.
            string firstName = FirstName(manifest);
            if (string.IsNullOrWhiteSpace(firstName)) return null;

            // The first loaded bundle that matches wins. Any exception from one bundle skips only
            // that bundle.
            foreach (var loaded in AssetBundle.GetAllLoadedAssetBundles())
            {
                if (loaded == null) continue;
                try
                {
                    // A strict manifest usually does not name the bundle file itself, so match either the logical file
                    // Name or the first VFX asset name. This keeps an already-loaded bundle usable without accepting
                    // An unrelated bundle merely by name.
                    if (loaded.Contains(firstName) || BundleHasMatchingAsset(loaded, firstName)) return loaded;
                }
                catch
                {
                    // Some test / simulated bundles can throw from Contains. Manifest loading is non-critical, so keep scanning.
                }
            }
            return null;
        }

        private static string FirstName(BloodFXManifest manifest)
        {
            BloodFXManifestCategories c = manifest != null ? manifest.categories : null;
            if (c == null) return null;
            // Only the eight core categories are searched, in this order, and only element 0 of
            // each. Example: burst empty, chute null, spray starting with a name gives that spray
            // name.
            var categories = new[] { c.burst, c.chute, c.spray, c.wound, c.wall, c.spots, c.body, c.puddle };
            foreach (string[] category in categories)
            {
                if (category != null && category.Length > 0 && !string.IsNullOrWhiteSpace(category[0])) return category[0];
            }
            return null;
        }

        private static bool TryLoadManifest(out BloodFXManifest manifest, out string reason)
        {
            manifest = null;
            // The reason starts empty and is set on every failure path, including the catch below,
            // before false is returned.
            reason = string.Empty;
            try
            {
                var path = ResolveRuntimeAssetPath(ManifestFileName);
                if (string.IsNullOrWhiteSpace(path))
                {
                    reason = $"file='{ManifestFileName}' not found next to the plugin";
                    return false;
                }

                // Read and parse errors are caught below and turned into a reason string instead
                // of propagating out of EnsureLoaded.
                manifest = JsonUtility.FromJson<BloodFXManifest>(File.ReadAllText(path));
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
            catch (Exception e)
            {
                // Reports the exception type and message so the warning in EnsureLoaded explains
                // why blood effects are off.
                reason = $"{e.GetType().Name}: {e.Message}";
                return false;
            }
        }

        /// <summary>
        /// Returns the first existing file among a fixed list of candidate paths, or null when none
        /// exists or the name is blank.
        /// </summary>
        private static string ResolveRuntimeAssetPath(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName)) return null;

            // Prefer the assembly location: it is the actually loaded plugin DLL and works regardless of the plugin's folder name.
            string assemblyDirectory = null;
            try
            {
                // Location can be empty for an assembly loaded without a file path; the blank
                // check and the catch both leave the directory null so that candidate is skipped.
                string assembly = typeof(BloodFXAssets).Assembly.Location;
                if (!string.IsNullOrWhiteSpace(assembly)) assemblyDirectory = Path.GetDirectoryName(assembly);
            }
            catch { assemblyDirectory = null; }

            // The order is priority order: the plugin's own folder first, then named plugin
            // subfolders, then the plugins root itself.
            string[] candidates =
            {
                !string.IsNullOrWhiteSpace(assemblyDirectory) ? Path.Combine(assemblyDirectory, fileName) : null,
                Path.Combine(Paths.PluginPath, "zenririx-BloodVFX", fileName),
                Path.Combine(Paths.PluginPath, "BloodVFX", fileName),
                Path.Combine(Paths.PluginPath, "zenririx-LanroZo", fileName),
                Path.Combine(Paths.PluginPath, "LanroZo", fileName),
                Path.Combine(Paths.PluginPath, "zenririx-TelviVia", fileName),
                Path.Combine(Paths.PluginPath, "TelviVia", fileName),
                Path.Combine(Paths.PluginPath, fileName),
            };

            // Null entries, such as a missing assembly directory, are skipped rather than passed
            // to File.Exists.
            foreach (string candidate in candidates)
            {
                if (string.IsNullOrWhiteSpace(candidate)) continue;
                if (File.Exists(candidate)) return candidate;
            }
            return null;
        }

        /// <summary>
        /// Returns null for a null bundle, a blank name, or no match. Load errors are swallowed at
        /// each attempt so one bad entry cannot abort a category.
        /// </summary>
        private static T LoadAssetByName<T>(AssetBundle bundle, string assetName) where T : UnityEngine.Object
        {
            if (bundle == null || string.IsNullOrWhiteSpace(assetName)) return null;

            // First try the manifest/leaf name directly.
            try
            {
                // A direct load succeeds when the name equals a full asset path or another name
                // the bundle accepts for LoadAsset.
                T direct = bundle.LoadAsset<T>(assetName);
                if (direct != null) return direct;
            }
            catch
            {
                // Safe fallback: try asset-name matching below.
            }

            // Then try a bundle asset whose logical path ends with the requested name. This tolerates
            // Leading folder differences in the bundle's asset paths.
            string[] assetNames = GetBundleAssetNames(bundle);
            // Walks the bundle's asset paths in order and returns the first matching path that
            // loads as type T. A path holding another asset type yields null and the search
            // continues.
            for (int i = 0; i < assetNames.Length; i++)
            {
                if (!AssetNameMatches(assetNames[i], assetName)) continue;
                try
                {
                    T matched = bundle.LoadAsset<T>(assetNames[i]);
                    if (matched != null) return matched;
                }
                catch
                {
                    continue;
                }
            }

            return null;
        }

        /// <summary>
        /// Used only to recognise an already-loaded bundle; it reports a name match without loading
        /// anything.
        /// </summary>
        private static bool BundleHasMatchingAsset(AssetBundle bundle, string assetName)
        {
            string[] assetNames = GetBundleAssetNames(bundle);
            for (int i = 0; i < assetNames.Length; i++)
            {
                if (AssetNameMatches(assetNames[i], assetName)) return true;
            }
            return false;
        }

        /// <summary>
        /// Any failure listing the assets yields an empty array, so callers simply find no match.
        /// </summary>
        private static string[] GetBundleAssetNames(AssetBundle bundle)
        {
            try { return bundle != null ? bundle.GetAllAssetNames() : Array.Empty<string>(); }
            catch { return Array.Empty<string>(); }
        }

        /// <summary>
        /// Compares names ignoring case. Example: bundle path "assets/fx/wall_a.prefab" and
        /// requested "Wall_A" both reduce to the file name wall_a and match. A requested value with
        /// folders matches when the bundle path ends with it after a slash.
        /// </summary>
        private static bool AssetNameMatches(string bundleAssetName, string requestedName)
        {
            if (string.IsNullOrWhiteSpace(bundleAssetName) || string.IsNullOrWhiteSpace(requestedName)) return false;

            string bundleFile = Path.GetFileNameWithoutExtension(bundleAssetName).Replace('\\', '/');
            string requestedFile = Path.GetFileNameWithoutExtension(requestedName).Replace('\\', '/');
            // The first test compares bare file names. The second accepts a requested value with
            // its extension as a path suffix, and the third a requested bare name as a suffix of
            // an extensionless bundle path.
            return string.Equals(bundleFile, requestedFile, StringComparison.OrdinalIgnoreCase)
                || bundleAssetName.EndsWith("/" + requestedName, StringComparison.OrdinalIgnoreCase)
                || bundleAssetName.EndsWith("/" + requestedFile, StringComparison.OrdinalIgnoreCase);
        }

        // A pooled pre-warmed particle system = one instance of the prefab. The authored shape, start speed and burst counts
        // are saved per system on construction (_authoredMotion / _originalBursts / _originalCounts); a cone cast overrides the
        // shape with a cone and scales the start speed, and the next plain cast restores the saved originals.
        internal sealed class PooledParticle
        {
            private readonly GameObject _instance;
            private readonly ParticleSystem[] _systems;
            /// <summary>
            /// Per system, the burst settings as authored. Every Fire rebuilds counts from these,
            /// so emission multipliers never compound across reuses.
            /// </summary>
            private readonly ParticleSystem.Burst[][] _originalBursts;
            /// <summary>
            /// The constant count of each authored burst, read once. Fire multiplies this value and
            /// writes it back as a constant curve.
            /// </summary>
            private readonly float[][] _originalCounts;
            private readonly ParticleSystemRenderer[] _renderers;
            /// <summary>
            /// Tracks whether a per-renderer tint has been applied and not yet cleared, so
            /// BloodFXTintRule can choose between applying, clearing or doing nothing.
            /// </summary>
            private bool _blockSet = false;
            /// <summary>
            /// Parallel to _systems. False marks a system that another system in this instance uses
            /// as a sub-emitter; Fire never starts such a system directly.
            /// </summary>
            private readonly bool[] _playsByItself;

            // After a cone cast the next plain cast must restore the authored shape and start speed on this pooled instance.
            private readonly Vector3 _baseScale;
            /// <summary>
            /// Parallel to _systems, captured before any cone cast can change the shape or start
            /// speed.
            /// </summary>
            private readonly AuthoredMotion[] _authoredMotion;
            /// <summary>
            /// True when the last cast was a cone. The next plain cast then restores the authored
            /// motion; otherwise plain casts leave shape and speed untouched.
            /// </summary>
            private bool _thrown;

            /// <summary>
            /// Takes one inactive instance and prepares it for repeated firing: it records authored
            /// data, disables behaviour that suits one-shot effects, and strips lights and shadows.
            /// </summary>
            internal PooledParticle(GameObject instance)
            {
                _instance = instance;
                _baseScale = instance.transform.localScale;
                // Systems and renderers are collected including inactive children. All per-system
                // arrays are indexed in the same order as _systems.
                _systems = instance.GetComponentsInChildren<ParticleSystem>(true);
                _originalBursts = new ParticleSystem.Burst[_systems.Length][];
                _originalCounts = new float[_systems.Length][];
                _authoredMotion = new AuthoredMotion[_systems.Length];
                _renderers = instance.GetComponentsInChildren<ParticleSystemRenderer>(true);
                _playsByItself = new bool[_systems.Length];
                // Computed once, because the sub-emitter graph of a pooled instance is not changed
                // afterwards in this class.
                for (int system = 0; system < _systems.Length; system++) _playsByItself[system] = !IsSubEmitterOfAnother(_systems, system);

                for (int i = 0; i < _systems.Length; i++)
                {
                    var system = _systems[i];
                    var collision = system.collision;
                    // Collision is disabled on every pooled system, whatever the prefab authored.
                    collision.enabled = false;

                    var main = system.main;
                    // The pool root is activated after construction, so without this a system with
                    // playOnAwake could start when its instance is first activated in Fire.
                    main.playOnAwake = false;
                    // A Destroy stop action would delete the pooled instance when it finishes.
                    // Fire would then find _instance null and skip every later cast for that slot.
                    if (main.stopAction == ParticleSystemStopAction.Destroy) main.stopAction = ParticleSystemStopAction.None;

                    var shape = system.shape;
                    // The start speed curve is stored as a struct copy, so later writes to
                    // main.startSpeed do not alter it.
                    _authoredMotion[i] = new AuthoredMotion(shape.enabled, shape.shapeType, shape.angle, shape.radius, shape.rotation, main.startSpeed);

                    var emission = system.emission;
                    var bursts = new ParticleSystem.Burst[emission.burstCount];
                    emission.GetBursts(bursts);
                    _originalBursts[i] = bursts;

                    var counts = new float[bursts.Length];
                    // Only the constant part of each burst count is kept. Fire writes a constant
                    // count back, so a burst authored with a random range becomes a fixed count
                    // from the first cast.
                    for (int b = 0; b < bursts.Length; b++) counts[b] = bursts[b].count.constant;
                    _originalCounts[i] = counts;
                }

                foreach (var existing in instance.GetComponentsInChildren<Light>(true))
                {
                    // Destroy is deferred to the end of the frame. Any Light in the prefab
                    // hierarchy is removed from the pooled instance, inactive children included.
                    UnityEngine.Object.Destroy(existing);
                }

                // Pure VFX: particles neither cast nor receive shadows.
                foreach (var renderer in _renderers)
                {
                    renderer.shadowCastingMode = ShadowCastingMode.Off;
                    renderer.receiveShadows = false;
                }
            }

            // Only an unparented emitter may start itself. A member consumed by a burst's sub-emitter graph must wait for
            // That graph, because starting it directly and then receiving a sub-emitter event can create a second full burst.
            private static bool IsSubEmitterOfAnother(ParticleSystem[] systems, int index)
            {
                // A system counts as a sub-emitter only when another system in the same instance
                // has its sub-emitter module enabled and lists it in one of its slots.
                var target = systems[index];
                for (int s = 0; s < systems.Length; s++)
                {
                    if (s == index) continue;
                    var subEmitters = systems[s].subEmitters;
                    if (!subEmitters.enabled) continue;
                    for (int e = 0; e < subEmitters.subEmittersCount; e++)
                    {
                        // Reference equality against the ParticleSystem found by
                        // GetComponentsInChildren, so only systems inside this instance are
                        // considered.
                        if (subEmitters.GetSubEmitterSystem(e) == target) return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// A plain cast passes cone off with neutral cone values. Fire then only restores
            /// motion if the previous cast was a cone.
            /// </summary>
            internal void Play(Vector3 position, Quaternion rotation, float emissionMultiplier, Color tint, float scale) => Fire(position, rotation, emissionMultiplier, tint, scale, false, 1f, 0f, 0f);

            internal void PlayCone(Vector3 position, Vector3 heading, float emissionMultiplier, Color tint, float scale, float speedMultiplier, float coneHalfAngleDegrees, float coneRadius)
            {
                // A heading shorter than 0.01 units (squared length under 0.0001) has no reliable
                // direction, so the cone falls back to the identity rotation.
                var rotation = heading.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(heading) : Quaternion.identity;
                Fire(position, rotation, emissionMultiplier, tint, scale, true, speedMultiplier, coneHalfAngleDegrees, coneRadius);
            }

            /// <summary>
            /// Order matters: place and scale, tint, rewrite motion and burst counts while
            /// inactive, then activate, clear and restart. Counts are always derived from the
            /// authored originals.
            /// </summary>
            private void Fire(Vector3 position, Quaternion rotation, float emissionMultiplier, Color tint, float scale, bool cone, float speedMultiplier, float coneHalfAngleDegrees, float coneRadius)
            {
                // Stops silently when the instance has been destroyed or has no particle systems.
                if (_instance == null || _systems.Length == 0) return;

                var instanceTransform = _instance.transform;
                instanceTransform.SetPositionAndRotation(position, rotation);
                // The scale is relative to the instance's captured base scale and floored at 0.01.
                // Example: scale 0 gives 0.01 of the base, and scale 2 doubles it.
                instanceTransform.localScale = _baseScale * Mathf.Max(0.01f, scale);

                // BloodFXTint decides whether this colour counts as a tint; the renderer step then
                // depends on that and on _blockSet.
                bool tinted = BloodFXTint.IsTinted(tint);
                ApplyRendererTint(tinted, tint);

                for (int i = 0; i < _systems.Length; i++)
                {
                    var system = _systems[i];
                    if (system == null) continue;

                    // Cone cast, or a plain cast after one: write the cone or restore the authored shape + startSpeed.
                    if (cone || _thrown) WriteMotion(system, _authoredMotion[i], cone, speedMultiplier, coneHalfAngleDegrees, coneRadius);

                    // A system without authored bursts keeps its emission unchanged, but it still
                    // receives the motion rewrite above and the restart below.
                    var bursts = _originalBursts[i];
                    if (bursts.Length == 0) continue;

                    var originalCounts = _originalCounts[i];
                    var emission = system.emission;
                    for (int b = 0; b < bursts.Length; b++)
                    {
                        var burst = bursts[b];
                        // Example: an authored count of 20 with multiplier 0.5 gives 10. With
                        // multiplier 0.01 it gives 0.2, which is raised to the floor of 1, so
                        // every authored burst emits at least one particle.
                        burst.count = new ParticleSystem.MinMaxCurve(Mathf.Max(1f, originalCounts[b] * emissionMultiplier));
                        emission.SetBurst(b, burst);
                    }
                }

                // Recorded after the loop, so WriteMotion above saw the previous cast's state when
                // deciding whether to restore.
                _thrown = cone;
                // Activation has to come before Play, because systems on an inactive object do not
                // play.
                _instance.SetActive(true);

                // Stop and clear every system, then restart only the systems that play by themselves.
                for (int i = 0; i < _systems.Length; i++)
                {
                    // Clearing first removes particles left from the previous use of this slot.
                    // Stop is called per system without children, since every system is already in
                    // the list.
                    if (_systems[i] != null) _systems[i].Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                }
                for (int i = 0; i < _systems.Length; i++)
                {
                    // Play without children starts only top-level emitters. Sub-emitters are left
                    // to spawn through their parents' events.
                    if (_systems[i] != null && _playsByItself[i]) _systems[i].Play(false);
                }
            }

            /// <summary>
            /// Applies the tint to every particle renderer or clears it, as BloodFXTintRule
            /// decides. Any other step leaves renderers untouched.
            /// </summary>
            private void ApplyRendererTint(bool tinted, Color tint)
            {
                var step = BloodFXTintRule.RendererStep(tinted, _blockSet);
                switch (step)
                {
                    case BloodFXRendererTintStep.Apply:
                        for (int i = 0; i < _renderers.Length; i++)
                        {
                            var r = _renderers[i];
                            if (r == null) continue;
                            // _blockSet becomes true if at least one renderer accepted the tint,
                            // which allows a later untinted cast to clear it.
                            if (BloodFXTint.ApplyParticleTint(r, tint)) _blockSet = true;
                        }
                        break;
                    case BloodFXRendererTintStep.Clear:
                        for (int i = 0; i < _renderers.Length; i++)
                        {
                            var r = _renderers[i];
                            if (r != null) BloodFXTint.ClearParticleTint(r);
                        }
                        // Reset after clearing so a later untinted cast does not clear again.
                        _blockSet = false;
                        break;
                }
            }

            /// <summary>
            /// Immutable snapshot of the shape and start-speed settings that a cone cast overwrites
            /// and a later plain cast puts back.
            /// </summary>
            private readonly struct AuthoredMotion
            {
                internal readonly bool ShapeEnabled;
                internal readonly ParticleSystemShapeType ShapeType;
                internal readonly float Angle;
                internal readonly float Radius;
                internal readonly Vector3 Rotation;
                internal readonly ParticleSystem.MinMaxCurve StartSpeed;

                internal AuthoredMotion(bool shapeEnabled, ParticleSystemShapeType shapeType, float angle, float radius, Vector3 rotation, ParticleSystem.MinMaxCurve startSpeed)
                {
                    ShapeEnabled = shapeEnabled;
                    ShapeType = shapeType;
                    Angle = angle;
                    Radius = radius;
                    Rotation = rotation;
                    StartSpeed = startSpeed;
                }
            }

            /// <summary>
            /// Either restores the authored shape and speed, or replaces them with a cone of the
            /// given half-angle and radius and an authored speed scaled by the multiplier.
            /// </summary>
            private static void WriteMotion(ParticleSystem system, in AuthoredMotion authored, bool cone, float speedMultiplier, float coneHalfAngleDegrees, float coneRadius)
            {
                var shape = system.shape;
                var main = system.main;
                if (!cone)
                {
                    // Restore the AUTHORED values a previous cone cast overwrote.
                    shape.enabled = authored.ShapeEnabled;
                    shape.shapeType = authored.ShapeType;
                    shape.angle = authored.Angle;
                    shape.radius = authored.Radius;
                    shape.rotation = authored.Rotation;
                    main.startSpeed = authored.StartSpeed;
                    return;
                }
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Cone;
                shape.angle = coneHalfAngleDegrees;
                shape.radius = coneRadius;
                // A zero shape rotation points the cone along the instance's forward axis, which
                // PlayCone has aimed along the heading.
                shape.rotation = Vector3.zero;
                // The scale is applied to the authored speed, not the current one, so back-to-back
                // cone casts never compound. Example: authored constant 4 with multiplier 1.5
                // gives 6 on every cone cast.
                main.startSpeed = Scaled(authored.StartSpeed, speedMultiplier);
            }

            /// <summary>
            /// The curve arrives as a struct copy, so the authored value is untouched. Both
            /// constants and the curve multiplier are scaled, covering the constant,
            /// random-between-constants and curve modes.
            /// </summary>
            private static ParticleSystem.MinMaxCurve Scaled(ParticleSystem.MinMaxCurve curve, float factor)
            {
                curve.constantMin *= factor;
                curve.constantMax *= factor;
                curve.curveMultiplier *= factor;
                return curve;
            }
        }
    }
}
