using System;

namespace TelviVia.Experience.BloodFX
{
    // Pure quotas/spread, no Unity.
    internal readonly struct BloodFXDecalBankQuota
    {
        internal readonly int Spots;
        internal readonly int Wall;
        internal readonly int Puddle;

        internal BloodFXDecalBankQuota(int spots, int wall, int puddle) { Spots = spots; Wall = wall; Puddle = puddle; }

        internal int Total { get { return Spots + Wall + Puddle; } }
    }

    internal static class BloodFXDecalBankPlan
    {
        // Decal instances reserved per death, and puddle instances reserved whenever
        // puddle prefabs exist.
        internal const int DeathDecals = 4;
        internal const int Puddles = 4;

        // Reserves the gib share of the world decal cap plus the death decals, split
        // between spots and wall prefabs by the wall weight.
        internal static BloodFXDecalBankQuota Quotas(
            int worldDecalCap, int gibSprayDecals, float wallWeight,
            int spotsPrefabs, int wallPrefabs, int puddlePrefabs)
        {
            // A zero or negative cap reserves nothing, puddles included.
            if (worldDecalCap <= 0) return default(BloodFXDecalBankQuota);

            int gibShare = BloodFXGibDecalShare.ShareFor(worldDecalCap);
            int deathCap = gibShare + DeathDecals;
            int puddle = puddlePrefabs > 0 ? Puddles : 0;
            if (spotsPrefabs <= 0 && wallPrefabs <= 0) return new BloodFXDecalBankQuota(0, 0, puddle);
            // With only one kind of prefab present, that kind takes the whole death cap.
            if (wallPrefabs <= 0) return new BloodFXDecalBankQuota(deathCap, 0, puddle);
            if (spotsPrefabs <= 0) return new BloodFXDecalBankQuota(0, deathCap, puddle);

            // Example: gibShare 10, gibSprayDecals 6 and wallWeight 0.5 give gibDecals 10, wall 5
            // and spots 14 of a deathCap of 14.
            int gibDecals = Math.Min(gibShare, Math.Max(0, gibSprayDecals)) + DeathDecals;
            float clamped = Math.Min(1f, Math.Max(0f, wallWeight));
            // Adding 0.5 before Floor rounds halves up; the Min keeps spots non-negative.
            int wall = Math.Min(deathCap, (int)Math.Floor((clamped * gibDecals) + 0.5f));
            return new BloodFXDecalBankQuota(deathCap - wall, wall, puddle);
        }

        // Equal whole-prefab split with the remainder spread across the first indices.
        internal static int Spread(int quota, int prefabCount, int index)
        {
            if (quota <= 0 || prefabCount <= 0 || index < 0 || index >= prefabCount) return 0;
            // Example: quota 10 over 3 prefabs gives 4, 3, 3.
            return (quota / prefabCount) + (index < (quota % prefabCount) ? 1 : 0);
        }
    }
}
