using System;
using System.Collections.Generic;
using UnityEngine;

namespace TelviVia.Experience.BloodFX;

// Ownership index for decals BloodFX parents under scene roots rather than under a live player rig.
// The two populations are bounded separately:
//   * world decals → ONE rolling window (WorldDecals) via RegisterWorldDecal, capped by the world decal cap;
//   * pool decals → the shared PoolDecals registry across all living pools.
// Tracking them is also required for a deterministic ClearAll.
public static class BloodFXDecalRegistry {
    // Body wounds live on a small fixed set of channels, not the general scene-decal population.
    private const int BodyChannelCount = 3;

    private const int DefaultBodyWoundCap = 8;

    /// <summary>
    /// Bit 62 keeps composite keys apart from primary keys: a primary key is a sign-extended int,
    /// while a composite key has bit 63 clear and bit 62 set. For example, owner 5 on channel 2
    /// packs to (1L &lt;&lt; 62) | 0x502, with the owner in bits 8 to 39 and the channel in the low
    /// byte.
    /// </summary>
    private const long CompositeFlag = 1L << 62;

    private static readonly Queue<GameObject> WorldDecals = new Queue<GameObject>(64);

    private static readonly Dictionary<int, BloodFXWoundQueue<GameObject>> BodyDecals =
        new Dictionary<int, BloodFXWoundQueue<GameObject>>(8);

    private static readonly Dictionary<long, Queue<GameObject>> BodyChannelDecals =
        new Dictionary<long, Queue<GameObject>>(8);

    private static readonly BloodFXPoolRegistry<GameObject> PoolDecals = new BloodFXPoolRegistry<GameObject>();

    /// <summary>
    /// This is a shared scratch list, so every method that fills it must empty it before returning,
    /// or a later caller would fade or bank stale entries.
    /// </summary>
    private static readonly List<GameObject> Released = new List<GameObject>(16);

    private static readonly Predicate<GameObject> IsDestroyed = decal => decal == null;

    internal static int BodyWoundCap =>
        Mathf.Max(0, BloodFXBootstrap.BodyDecalCap?.Value ?? DefaultBodyWoundCap);

    // === Live count probes ===
    // Read the actual surviving registry population — destroyed decals are excluded. WorldCount
    // reads the combined window; PoolCount reads the live visuals in the pool registry.
    internal static int WorldCount {
        // This count can be lower than WorldDecals.Count, because destroyed decals stay queued
        // until they are evicted or cleared.
        get {
            var count = 0;
            foreach (var decal in WorldDecals) {
                if (decal != null) count++;
            }

            return count;
        }
    }

    internal static int PoolCount {
        get {
            var count = 0;
            for (var i = 0; i < PoolDecals.Count; i++) {
                if (PoolDecals.VisualAt(i) != null) count++;
            }

            return count;
        }
    }

    // Live pool entries owned by the shared registry.
    internal static BloodFXPoolRegistry<GameObject> Pools => PoolDecals;

    internal static void RegisterWorldDecal(GameObject? decal) {
        if (decal == null) return;
        var cap = Mathf.Max(0, BloodFXBootstrap.WorldDecalCap?.Value ?? 48);
        // Zero is a hard "world records off" mode: the decal goes straight back to the bank.
        if (cap == 0) {
            BloodFXDecalBank.Return(decal);
            return;
        }

        WorldDecals.Enqueue(decal);
        // A loop rather than a single dequeue, because the cap can be lowered at runtime and one
        // insert may then have to evict several decals. Destroyed entries still hold a slot until
        // they reach the front.
        while (WorldDecals.Count > cap) {
            var oldest = WorldDecals.Dequeue();
            if (oldest != null) BloodFXDecalFade.Begin(oldest);
        }
    }

    internal static void RegisterPool(GameObject? visual, BloodFXPoolParent parent, Vector3 localPosition, float radius,
        double createdAt) {
        if (visual == null) return;
        PoolDecals.Add(visual, parent, localPosition.x, localPosition.y, localPosition.z, radius, createdAt,
            Released);
        // Shared-population eviction fades exactly like ordinary decals rather than vanishing instantly.
        for (var i = 0; i < Released.Count; i++) {
            var decal = Released[i];
            if (decal != null) BloodFXDecalFade.Begin(decal);
        }

        Released.Clear();
    }

    // Destroyed pool decals are dropped rather than returned to the bank.
    internal static void PrunePools() {
        // Entries that pass IsDestroyed are already null, so the list is only cleared and nothing
        // goes to the bank.
        if (PoolDecals.RemoveWhere(IsDestroyed, Released) > 0) Released.Clear();
    }

    internal static void ClearPools() {
        PoolDecals.Drain(Released);
        ReturnReleased();
    }

    // Primary wounds use the owner key directly; every other channel packs a flag bit, the owner key
    // and the channel number into one key.
    public static long ChannelFor(int ownerKey, BodyChannel channel) =>
        channel == BodyChannel.Primary ? ownerKey
        : unchecked(CompositeFlag | ((long)(uint)ownerKey << 8) | (byte)channel);

    // Each player keeps one wound queue bounded by the body decal cap; evicted wounds and mirrors fade out.
    internal static void RegisterBodyWound(int playerKey, GameObject? wound, GameObject? mirror) {
        // With no wound there is nothing to queue, so a lone mirror goes straight back to the
        // bank.
        if (wound == null) {
            if (mirror != null) BloodFXDecalBank.Return(mirror);
            return;
        }

        var cap = BodyWoundCap;
        if (cap == 0) {
            BloodFXDecalBank.Return(wound);
            if (mirror != null) BloodFXDecalBank.Return(mirror);
            return;
        }

        if (!BodyDecals.TryGetValue(playerKey, out var queue)) {
            // The cap + 1 size allows for the one entry over the cap that the queue holds before
            // it evicts.
            queue = new BloodFXWoundQueue<GameObject>(cap + 1);
            BodyDecals[playerKey] = queue;
        }

        // Destroyed wounds are pruned first so they don't take cap slots and push out live wounds.
        PruneDestroyedWounds(queue);
        queue.Add(wound, mirror, cap, Released);
        for (var i = 0; i < Released.Count; i++) {
            var decal = Released[i];
            if (decal != null) BloodFXDecalFade.Begin(decal);
        }

        Released.Clear();
    }

    internal static void RegisterBodyDecal(long channelKey, GameObject? decal, int cap) {
        if (decal == null) return;
        // A negative cap is treated like zero, so the decal is banked and never queued.
        cap = Mathf.Max(0, cap);
        if (cap == 0) {
            BloodFXDecalBank.Return(decal);
            return;
        }

        if (!BodyChannelDecals.TryGetValue(channelKey, out var queue)) {
            queue = new Queue<GameObject>(cap + 1);
            BodyChannelDecals[channelKey] = queue;
        }

        queue.Enqueue(decal);
        while (queue.Count > cap) {
            var oldest = queue.Dequeue();
            if (oldest != null) BloodFXDecalFade.Begin(oldest);
        }
    }

    // Keyed on the player's key, and every access below goes through TryGetValue rather than
    // holding on to a queue reference.
    internal static int BodyCount(int playerKey) {
        if (!BodyDecals.TryGetValue(playerKey, out var queue)) return 0;
        PruneDestroyedWounds(queue);
        return queue.Count;
    }

    /// <summary>
    /// Unlike the per-player overload, this one does not prune, so destroyed decals still count.
    /// </summary>
    public static int BodyCount(long channelKey) =>
        BodyChannelDecals.TryGetValue(channelKey, out var queue) ? queue.Count : 0;

    internal static void ClearBody(int playerKey) {
        if (!BodyDecals.TryGetValue(playerKey, out var queue)) return;
        queue.Drain(Released);
        ReturnReleased();
        BodyDecals.Remove(playerKey);
    }

    // Returns just the mirrored wounds owned by this player; the primary wounds stay.
    internal static void DropBodyMirrors(int playerKey) {
        if (!BodyDecals.TryGetValue(playerKey, out var queue)) return;
        queue.TakeMirrors(Released);
        ReturnReleased();
    }

    // Snapshot of the live primary wounds only.
    internal static void CopyBodyWounds(int playerKey, List<GameObject> wounds) {
        if (!BodyDecals.TryGetValue(playerKey, out var queue)) return;
        PruneDestroyedWounds(queue);
        queue.CopyWounds(wounds);
    }

    internal static void RemoveBodyWound(int playerKey, GameObject? wound) {
        if (!BodyDecals.TryGetValue(playerKey, out var queue)) return;
        if (queue.Remove(wound, Released)) ReturnReleased();
    }

    private static void PruneDestroyedWounds(BloodFXWoundQueue<GameObject> queue) {
        if (queue.RemoveWhere(IsDestroyed, Released) > 0) ReturnReleased();
    }

    private static void ReturnReleased() {
        for (var i = 0; i < Released.Count; i++) {
            var decal = Released[i];
            if (decal != null) BloodFXDecalBank.Return(decal);
        }

        Released.Clear();
    }

    // Clears every supplemental body channel; the primary queue is cleared through ClearBody.
    internal static void ClearSupplementalBodyChannels(int ownerKey) {
        // The loop starts at 1 to skip Primary and covers every other channel below
        // BodyChannelCount.
        for (var i = 1; i < BodyChannelCount; i++) ClearBodyChannel(ChannelFor(ownerKey, (BodyChannel)i));
    }

    public static void ClearBodyChannel(long channelKey) {
        if (!BodyChannelDecals.TryGetValue(channelKey, out var queue)) return;
        while (queue.Count > 0) {
            var decal = queue.Dequeue();
            if (decal != null) BloodFXDecalBank.Return(decal);
        }

        BodyChannelDecals.Remove(channelKey);
    }

    internal static void ClearWorld() {
        while (WorldDecals.Count > 0) {
            var decal = WorldDecals.Dequeue();
            if (decal != null) BloodFXDecalBank.Return(decal);
        }
    }

    internal static void ClearAll() {
        // World and pool decals are banked before the fade cancel. Decals that were already
        // evicted and are fading are no longer tracked here, so only the fade cancel reaches them.
        ClearWorld();
        ClearPools();

        // Cancel visible fades.
        BloodFXDecalFade.ClearAll();
        // Each queue is returned to the bank before the dictionary is cleared, so no tracked decal
        // is lost without being banked.
        foreach (var queue in BodyDecals.Values) {
            queue.Drain(Released);
            ReturnReleased();
        }

        BodyDecals.Clear();
        foreach (var queue in BodyChannelDecals.Values) {
            while (queue.Count > 0) {
                var decal = queue.Dequeue();
                if (decal != null) BloodFXDecalBank.Return(decal);
            }
        }

        BodyChannelDecals.Clear();
    }
}
