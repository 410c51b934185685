using System;
using System.Collections.Generic;

namespace TelviVia.Experience.BloodFX
{
    // How many banked instances each decal pool gets: the gib spray's share of
    // the world decal cap plus the death decals, split between spots and wall
    // decals by the wall weight, and a fixed puddle count.
    internal readonly struct BloodFXDecalBankQuota
    {
        internal readonly int Spots;
        internal readonly int Wall;
        internal readonly int Puddle;

        internal BloodFXDecalBankQuota(int spots, int wall, int puddle)
        {
            Spots = spots;
            Wall = wall;
            Puddle = puddle;
        }

        internal int Total
        {
            get { return Spots + Wall + Puddle; }
        }
    }

    internal static class BloodFXDecalBankPlan
    {
        // Decals a death places beside the spray, and the puddle instances
        // banked when there are puddle prefabs.
        internal const int DeathDecals = 4;
        internal const int Puddles = 4;

        /// <summary>
        /// Worked example, if the spray share is 12: floorMarks is 16. With gibSprayDecals 8 and
        /// wallWeight 0.5, drawn is min(12, 8) + 4 = 12, wall is floor(0.5 * 12 + 0.5) = 6, and
        /// spots are 10.
        /// </summary>
        internal static BloodFXDecalBankQuota Quotas(int worldDecalCap, int gibSprayDecals, float wallWeight, int spotsPrefabs, int wallPrefabs, int puddlePrefabs)
        {
            if (worldDecalCap <= 0)
            {
                // A cap of zero or less banks nothing, puddles included.
                return default(BloodFXDecalBankQuota);
            }

            int spray = BloodFXGibDecalShare.ShareFor(worldDecalCap);
            int floorMarks = spray + DeathDecals;
            int puddle = puddlePrefabs > 0 ? Puddles : 0;

            // With only one kind of floor-mark prefab present, that kind takes all of floorMarks.
            if (spotsPrefabs <= 0 && wallPrefabs <= 0)
            {
                return new BloodFXDecalBankQuota(0, 0, puddle);
            }

            if (wallPrefabs <= 0)
            {
                return new BloodFXDecalBankQuota(floorMarks, 0, puddle);
            }

            if (spotsPrefabs <= 0)
            {
                return new BloodFXDecalBankQuota(0, floorMarks, puddle);
            }

            // The weight is applied to the decals a spray actually draws, not to the whole share.
            int drawn = Math.Min(spray, Math.Max(0, gibSprayDecals)) + DeathDecals;
            float weight = Math.Min(1f, Math.Max(0f, wallWeight));
            // floor(x + 0.5) rounds halves up, so 2.5 gives 3. Capping at floorMarks keeps the
            // spot count from going negative.
            int wall = Math.Min(floorMarks, (int)Math.Floor(weight * drawn + 0.5f));
            return new BloodFXDecalBankQuota(floorMarks - wall, wall, puddle);
        }

        // An even share per variant with the remainder front-loaded.
        internal static int Spread(int quota, int prefabCount, int index)
        {
            if (quota <= 0 || prefabCount <= 0 || index < 0 || index >= prefabCount)
            {
                return 0;
            }

            // Example: quota 7 over 3 variants gives 3, 2, 2. The shares always add up to quota.
            return quota / prefabCount + (index < quota % prefabCount ? 1 : 0);
        }
    }

    // Parked instances of each decal prefab under a hidden root, rented for
    // the gib spray instead of instantiating a fresh decal per hit. A returned
    // decal gets its prefab's scale and projector settings back and waits,
    // inactive, for the next rent; past its pool's room it is destroyed.
    internal static class BloodFXDecalBank
    {
        private const string RootName = "TelviVia_BloodFXDecalBank";

        private static UnityEngine.Transform _root;

        // Set once the pools were sized; until then a rent sizes them first.
        private static bool _sized;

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
            get
            {
                return (BloodFXBootstrap.Enabled?.Value ?? false) && BloodFXAssets.IsAvailable;
            }
        }

        // Fills every pool to its share and returns how many instances were
        // added; zero when the effects are off or the assets are missing.
        internal static int Prewarm()
        {
            if (!Usable)
            {
                return 0;
            }

            Bank.Prune();
            return Size(true);
        }

        // Without a parent the prefab is simply instantiated. Otherwise a
        // banked instance is reparented, posed and shown if the prefab is
        // active; with none banked a fresh one is instantiated under the
        // parent.
        internal static UnityEngine.GameObject Rent(UnityEngine.GameObject prefab, UnityEngine.Vector3 position, UnityEngine.Quaternion rotation, UnityEngine.Transform parent)
        {
            if (prefab == null)
            {
                return null;
            }

            // A decal made here carries no BankedDecal, so Return destroys it instead of banking
            // it.
            if (parent == null)
            {
                return UnityEngine.Object.Instantiate(prefab, position, rotation);
            }

            // Size(false) only sets targets and instantiates nothing.
            if (!_sized)
            {
                Size(false);
            }

            BankedDecal banked = Bank.Rent(prefab);
            if (banked == null)
            {
                // A fresh instance has no BankedDecal either and is destroyed on return.
                return UnityEngine.Object.Instantiate(prefab, position, rotation, parent);
            }

            // Cleared before handing the decal out so that Return accepts it back.
            banked.InBank = false;
            UnityEngine.GameObject instance = banked.gameObject;
            UnityEngine.Transform t = instance.transform;
            // The local pose is dropped on reparenting, and the world pose is then set directly.
            t.SetParent(parent, false);
            t.SetPositionAndRotation(position, rotation);
            // This matches the active state a fresh Instantiate of the prefab would have.
            instance.SetActive(prefab.activeSelf);
            return instance;
        }

        // Takes one banked instance of every decal variant, detached from the
        // bank root, into the list and returns how many were taken. Zero when
        // the effects are off.
        internal static int TakeWarmDrawSet(List<UnityEngine.GameObject> into)
        {
            if (into == null || !Usable)
            {
                return 0;
            }
            // Unlike Prewarm, this only sets targets.
            if (!_sized)
            {
                Size(false);
            }

            return TakeOneEach(BloodFXAssets.SpotsPrefabs, into) + TakeOneEach(BloodFXAssets.WallPrefabs, into) + TakeOneEach(BloodFXAssets.PuddlePrefabs, into);
        }

        private static int TakeOneEach(UnityEngine.GameObject[] prefabs, List<UnityEngine.GameObject> into)
        {
            int taken = 0;
            for (int i = 0; i < prefabs.Length; i++)
            {
                BankedDecal banked = prefabs[i] != null ? Bank.Rent(prefabs[i]) : null;
                if (banked == null)
                {
                    continue;
                }
                banked.InBank = false;
                // Moved out of the hidden root to the scene top level. It stays inactive and out
                // of the bank, so it has to come back through Return.
                banked.transform.SetParent(null, false);
                into.Add(banked.gameObject);
                taken++;
            }
            return taken;
        }

        // Back under the bank root and into its pool. A decal never rented
        // from the bank, or one whose pool is full, is destroyed.
        internal static void Return(UnityEngine.GameObject instance)
        {
            if (instance == null)
            {
                return;
            }

            BankedDecal banked = instance.GetComponent<BankedDecal>();
            if (banked == null)
            {
                UnityEngine.Object.Destroy(instance);
                return;
            }

            if (banked.InBank)
            {
                // Already banked: a second return of the same decal is ignored.
                return;
            }

            // A null prefab or a full pool means the decal is destroyed.
            UnityEngine.GameObject prefab = banked.Prefab;
            UnityEngine.Transform root = prefab != null && Bank.HasRoomFor(prefab) ? Root() : null;
            if (root == null)
            {
                UnityEngine.Object.Destroy(instance);
                return;
            }

            // Hidden and reparented first, then given the prefab's scale and
            // projector settings back.
            instance.SetActive(false);
            instance.transform.SetParent(root, false);
            // This also swaps any fade clones on the projectors back for the prefab's own
            // materials.
            RestorePrefabState(instance, prefab);
            banked.InBank = true;
            Bank.Return(prefab, banked);
        }

        private static int Size(bool fill)
        {
            // Marked before sizing, so an empty sizing is not retried by Rent. Prewarm always
            // sizes again.
            _sized = true;

            UnityEngine.GameObject[] spots = BloodFXAssets.SpotsPrefabs;
            UnityEngine.GameObject[] wall = BloodFXAssets.WallPrefabs;
            UnityEngine.GameObject[] puddle = BloodFXAssets.PuddlePrefabs;

            int share;
            float weight;
            BloodFXDirector.GibSplatterMix(out share, out weight);

            // The cap is 48 when the setting is absent, and a negative cap counts as zero.
            BloodFXDecalBankQuota quota = BloodFXDecalBankPlan.Quotas(Math.Max(0, BloodFXBootstrap.WorldDecalCap?.Value ?? 48), share, weight, spots.Length, wall.Length, puddle.Length);
            return SizePool(spots, quota.Spots, fill) + SizePool(wall, quota.Wall, fill) + SizePool(puddle, quota.Puddle, fill);
        }

        private static int SizePool(UnityEngine.GameObject[] prefabs, int quota, bool fill)
        {
            int added = 0;
            for (int i = 0; i < prefabs.Length; i++)
            {
                UnityEngine.GameObject prefab = prefabs[i];
                if (prefab == null)
                {
                    continue;
                }

                // Spread divides over all entries, null ones included, so a null prefab's share is
                // dropped rather than moved to the others.
                int target = BloodFXDecalBankPlan.Spread(quota, prefabs.Length, i);
                if (fill)
                {
                    added += Bank.Fill(prefab, target);
                }
                else
                {
                    Bank.SetTarget(prefab, target);
                }
            }
            return added;
        }

        // Reused projector lists for copying the prefab's projector settings
        // back onto a returning decal.
        private static readonly List<UnityEngine.Rendering.HighDefinition.DecalProjector> InstanceProjectors = new List<UnityEngine.Rendering.HighDefinition.DecalProjector>(2);
        private static readonly List<UnityEngine.Rendering.HighDefinition.DecalProjector> PrefabProjectors = new List<UnityEngine.Rendering.HighDefinition.DecalProjector>(2);

        private static void RestorePrefabState(UnityEngine.GameObject instance, UnityEngine.GameObject prefab)
        {
            instance.transform.localScale = prefab.transform.localScale;

            instance.GetComponentsInChildren(true, InstanceProjectors);
            prefab.GetComponentsInChildren(true, PrefabProjectors);
            // Projectors are paired by their order in the hierarchy, and surplus ones on either
            // side are left as they are.
            int count = UnityEngine.Mathf.Min(InstanceProjectors.Count, PrefabProjectors.Count);
            for (int i = 0; i < count; i++)
            {
                UnityEngine.Rendering.HighDefinition.DecalProjector projector = InstanceProjectors[i];
                UnityEngine.Rendering.HighDefinition.DecalProjector source = PrefabProjectors[i];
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
            // Cleared so the static lists hold no references between calls.
            InstanceProjectors.Clear();
            PrefabProjectors.Clear();
        }

        // The hidden, persistent root the banked decals wait under; it is
        // inactive so nothing parked here renders.
        private static UnityEngine.Transform Root()
        {
            if (_root != null)
            {
                return _root;
            }

            UnityEngine.GameObject obj = new UnityEngine.GameObject(RootName);
            // Inactive, so nothing under it renders, whatever the children's own active flags.
            obj.SetActive(false);
            obj.hideFlags = UnityEngine.HideFlags.HideAndDontSave;
            // It persists across scene loads and is kept out of saves and the hierarchy view.
            UnityEngine.Object.DontDestroyOnLoad(obj);
            _root = obj.transform;
            return _root;
        }

        private static BankedDecal Create(UnityEngine.GameObject prefab)
        {
            UnityEngine.Transform root = Root();
            if (prefab == null || root == null)
            {
                return null;
            }

            // Instantiated under the inactive root so it never shows before being rented.
            UnityEngine.GameObject obj = UnityEngine.Object.Instantiate(prefab, root, false);
            obj.SetActive(false);
            BankedDecal banked = obj.AddComponent<BankedDecal>();
            banked.Prefab = prefab;
            banked.InBank = true;
            return banked;
        }

        private static bool IsAlive(BankedDecal banked)
        {
            // Unity's overloaded equality also treats a destroyed component as null.
            return banked != null;
        }

        private static void Discard(BankedDecal banked)
        {
            if (banked != null)
            {
                UnityEngine.Object.Destroy(banked.gameObject);
            }
        }

        // A decal belonging to the bank. The component doubles as the marker
        // that an instance was rented from the pool rather than spawned fresh.
        private sealed class BankedDecal : UnityEngine.MonoBehaviour
        {
            internal UnityEngine.GameObject Prefab;
            internal bool InBank;
        }

        private static readonly BloodFXInstanceBank<UnityEngine.GameObject, BankedDecal> Bank = new BloodFXInstanceBank<UnityEngine.GameObject, BankedDecal>(Create, IsAlive, Discard);
    }
}
