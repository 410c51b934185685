/*
 * Keeps inactive decal clones per prefab under a hidden root that survives scene loads, so decals
 * can be reused instead of created and destroyed each time. Sizing happens lazily on the first
 * Rent or TakeWarmDrawSet, which sets per-prefab targets only, or eagerly in Prewarm, which also
 * fills the pools. Targets come from BloodFXDecalBankPlan quotas, spread across the prefabs of
 * each category. Rent re-parents an idle clone under the caller's parent. Return takes it back,
 * deactivates it and resets it from its prefab. A BankedDecal component on each clone records its
 * prefab and whether it is idle; Return destroys any instance that lacks one.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace TelviVia.Experience.BloodFX
{
    // Pool of idle decal instances per prefab, sized from the decal quota plan. Idle clones
    // sit inactive under a hidden root; Rent re-parents one to the caller's parent, and a
    // rent that finds nothing idle creates an instance on demand. Main thread only.
    internal static class BloodFXDecalBank
    {
        /// <summary>
        /// Create adds this to every clone, so its presence is how Return tells a banked instance
        /// from a plain instantiation.
        /// </summary>
        private sealed class BankedDecal : MonoBehaviour
        {
            internal GameObject Prefab;
            /// <summary>
            /// True while the clone sits idle under the root. Return checks it, so a second return
            /// of the same instance is ignored rather than banked twice.
            /// </summary>
            internal bool InBank;
        }

        private static readonly BloodFXInstanceBank<GameObject, BankedDecal> Bank =
            new BloodFXInstanceBank<GameObject, BankedDecal>(Create, IsAlive, Discard);

        private const string RootName = "TelviVia_BloodFXDecalBank";

        private static Transform _root;
        /// <summary>
        /// Set by the first Size call, so the lazy paths size only once. Prewarm calls Size each
        /// time it runs, regardless of this flag.
        /// </summary>
        private static bool _sized;

        // Prunes dead instances before reporting how many are idle in the bank.
        internal static int BankedTotal
        {
            get
            {
                Bank.Prune();
                return Bank.BankedTotal;
            }
        }

        private static bool Usable
        {
            // A missing Enabled setting counts as off.
            get { return (BloodFXBootstrap.Enabled?.Value ?? false) && BloodFXAssets.IsAvailable; }
        }

        // Sizes the bank and fills it now; returns the number of instances created.
        internal static int Prewarm()
        {
            if (!Usable) return 0;
            Bank.Prune();
            return Size(fill: true);
        }

        // Without a parent the decal is a plain instantiation; otherwise an idle instance is
        // re-parented and placed, or a new one is created when none is idle.
        internal static GameObject Rent(GameObject prefab, Vector3 position, Quaternion rotation, Transform parent)
        {
            if (prefab == null) return null;
            if (parent == null) return UnityEngine.Object.Instantiate(prefab, position, rotation);
            // The lazy pass sets targets without creating any instances.
            if (!_sized) Size(fill: false);

            BankedDecal banked = Bank.Rent(prefab);
            // An instance made here carries no BankedDecal, so Return destroys it instead of
            // banking it.
            if (banked == null) return UnityEngine.Object.Instantiate(prefab, position, rotation, parent);

            banked.InBank = false;
            GameObject instance = banked.gameObject;
            Transform instanceTransform = instance.transform;
            // The local transform is not kept, and the world pose is then set explicitly, so the
            // result does not depend on the hidden root's transform.
            instanceTransform.SetParent(parent, worldPositionStays: false);
            instanceTransform.SetPositionAndRotation(position, rotation);
            // Banked clones are inactive; after renting, the clone follows the prefab's own active
            // flag.
            instance.SetActive(prefab.activeSelf);
            return instance;
        }

        // Takes at most one idle instance of each spots, wall and puddle prefab.
        // Returns how many were taken.
        internal static int TakeWarmDrawSet(List<GameObject> into)
        {
            if (into == null || !Usable) return 0;
            if (!_sized) Size(fill: false);
            return TakeOneEach(BloodFXAssets.SpotsPrefabs, into)
                + TakeOneEach(BloodFXAssets.WallPrefabs, into)
                + TakeOneEach(BloodFXAssets.PuddlePrefabs, into);
        }

        // Main thread only. An instance that did not come from the bank, or that the bank
        // has no room for, is destroyed; otherwise it is deactivated, reset to its prefab's
        // state and kept under the hidden root.
        internal static void Return(GameObject instance)
        {
            if (instance == null) return;
            BankedDecal banked = instance.GetComponent<BankedDecal>();
            if (banked == null)
            {
                UnityEngine.Object.Destroy(instance);
                return;
            }
            if (banked.InBank) return;

            GameObject prefab = banked.Prefab;
            // A destroyed prefab, or a pool that has no room for another clone, leads to
            // destruction instead of banking.
            Transform root = prefab != null && Bank.HasRoomFor(prefab) ? Root() : null;
            if (root == null)
            {
                UnityEngine.Object.Destroy(instance);
                return;
            }

            instance.SetActive(false);
            instance.transform.SetParent(root, worldPositionStays: false);
            // This copies the prefab's scale and projector settings, including material, so a
            // material swapped in elsewhere is no longer referenced.
            RestorePrefabState(instance, prefab);
            banked.InBank = true;
            Bank.Return(prefab, banked);
        }

        private static int Size(bool fill)
        {
            _sized = true;
            GameObject[] spots = BloodFXAssets.SpotsPrefabs;
            GameObject[] wall = BloodFXAssets.WallPrefabs;
            GameObject[] puddle = BloodFXAssets.PuddlePrefabs;
            BloodFXDirector.GibSplatterMix(out int gibSprayDecals, out float wallWeight);
            // The cap defaults to 48 when the setting is missing, and negative values clamp to 0.
            // With a cap of 0, Quotas returns zero for every category.
            BloodFXDecalBankQuota quota = BloodFXDecalBankPlan.Quotas(
                Mathf.Max(0, BloodFXBootstrap.WorldDecalCap?.Value ?? 48), gibSprayDecals, wallWeight,
                spots.Length, wall.Length, puddle.Length);
            // Only fill passes create instances; a target-only pass returns 0.
            return SizePool(spots, quota.Spots, fill)
                + SizePool(wall, quota.Wall, fill)
                + SizePool(puddle, quota.Puddle, fill);
        }

        private static int SizePool(GameObject[] prefabs, int quota, bool fill)
        {
            int created = 0;
            for (int i = 0; i < prefabs.Length; i++)
            {
                GameObject prefab = prefabs[i];
                if (prefab == null) continue;
                // For example, a quota of 5 over 2 prefabs gives targets of 3 and 2.
                int target = BloodFXDecalBankPlan.Spread(quota, prefabs.Length, i);
                if (fill) created += Bank.Fill(prefab, target);
                else Bank.SetTarget(prefab, target);
            }
            return created;
        }

        private static int TakeOneEach(GameObject[] prefabs, List<GameObject> into)
        {
            int taken = 0;
            for (int i = 0; i < prefabs.Length; i++)
            {
                BankedDecal banked = prefabs[i] != null ? Bank.Rent(prefabs[i]) : null;
                if (banked == null) continue;
                banked.InBank = false;
                // The clone is detached to the scene root but left inactive. The caller then owns
                // activating it and eventually returning it.
                banked.transform.SetParent(null, worldPositionStays: false);
                into.Add(banked.gameObject);
                taken++;
            }
            return taken;
        }

        /// <summary>
        /// Shared scratch lists avoid an allocation per return. They are cleared after each use and
        /// are not safe off the main thread.
        /// </summary>
        private static readonly List<DecalProjector> InstanceProjectors = new List<DecalProjector>(2);
        private static readonly List<DecalProjector> PrefabProjectors = new List<DecalProjector>(2);

        private static void RestorePrefabState(GameObject instance, GameObject prefab)
        {
            instance.transform.localScale = prefab.transform.localScale;
            instance.GetComponentsInChildren(true, InstanceProjectors);
            prefab.GetComponentsInChildren(true, PrefabProjectors);
            // Projectors are paired by their order in each hierarchy. Extra projectors on either
            // side are left as they are.
            int count = Math.Min(InstanceProjectors.Count, PrefabProjectors.Count);
            for (int i = 0; i < count; i++)
            {
                DecalProjector projector = InstanceProjectors[i];
                DecalProjector source = PrefabProjectors[i];
                projector.material = source.material;
                projector.drawDistance = source.drawDistance;
                projector.fadeScale = source.fadeScale;
                projector.startAngleFade = source.startAngleFade;
                projector.endAngleFade = source.endAngleFade;
                projector.uvScale = source.uvScale;
                projector.uvBias = source.uvBias;
                projector.decalLayerMask = source.decalLayerMask;
                projector.scaleMode = source.scaleMode;
                projector.pivot = source.pivot;
                projector.size = source.size;
                projector.fadeFactor = source.fadeFactor;
                projector.enabled = source.enabled;
            }
            InstanceProjectors.Clear();
            PrefabProjectors.Clear();
        }

        private static Transform Root()
        {
            if (_root != null) return _root;
            var go = new GameObject(RootName);
            // Because the root is inactive, its children stay inactive in the hierarchy. The hide
            // flags keep it out of the hierarchy view and out of saves.
            go.SetActive(false);
            go.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(go);
            _root = go.transform;
            return _root;
        }

        private static BankedDecal Create(GameObject prefab)
        {
            Transform root = Root();
            if (prefab == null || root == null) return null;
            // The clone is created under the inactive root and then deactivated itself. That way
            // it stays off after being re-parented until Rent sets its active state.
            var instance = UnityEngine.Object.Instantiate(prefab, root, false);
            instance.SetActive(false);
            var banked = instance.AddComponent<BankedDecal>();
            banked.Prefab = prefab;
            banked.InBank = true;
            return banked;
        }

        /// <summary>
        /// Unity's overloaded null check treats a destroyed clone as null, so destroyed clones
        /// report as not alive.
        /// </summary>
        private static bool IsAlive(BankedDecal banked) { return banked != null; }

        private static void Discard(BankedDecal banked)
        {
            if (banked != null) UnityEngine.Object.Destroy(banked.gameObject);
        }
    }
}
