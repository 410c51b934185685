/*
 * Tracks live blood decal GameObjects in bounded queues for world splatters, ground pools,
 * per-player body wounds and keyed body channels. Each Register method stores a decal, and when a
 * cap is exceeded it passes the oldest entries to BloodFXDecalFade.Begin. The Clear methods
 * instead send decals straight back to BloodFXDecalBank.Return. The wound queue and pool registry
 * report removed objects into the shared Released list, which the calling method walks and clears
 * before it returns. A cap of zero sends a new decal back to the bank without storing it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TelviVia.Experience.BloodFX;

public static class BloodFXDecalRegistry
{
    /// <summary>
    /// Only stroke values 1 and 2 (from 1 up to this count minus one) are cleared by
    /// ClearSupplementalBodyChannels.
    /// </summary>
    private const int BodyChannelCount = 3;
    private const int DefaultBodyWoundCap = 8;

    internal static int BodyWoundCap
    {
        // A missing setting falls back to 8, and a negative setting is clamped to 0, which
        // disables body wounds.
        get => Mathf.Max(0, BloodFXBootstrap.BodyDecalCap?.Value ?? DefaultBodyWoundCap);
    }

    /// <summary>
    /// FIFO order, so the head is always the oldest world decal and is evicted first.
    /// </summary>
    private static readonly Queue<GameObject> WorldDecals =
        new(capacity: 64);

    private static readonly Dictionary<int, BloodFXWoundQueue<GameObject>> BodyDecals =
        new(capacity: 8);

    /// <summary>
    /// Keyed by ChannelFor results, so an owner's default channel shares the owner key itself.
    /// </summary>
    private static readonly Dictionary<long, Queue<GameObject>> BodyChannelDecals =
        new(capacity: 8);

    private static readonly BloodFXPoolRegistry<GameObject> PoolDecals =
        new();

    /// <summary>
    /// Scratch list shared by every method, so it is cleared after each use to keep removed objects
    /// from leaking into the next caller.
    /// </summary>
    private static readonly List<GameObject> Released =
        new(capacity: 16);

    /// <summary>
    /// Uses Unity's overloaded == so destroyed objects also match, not just real nulls.
    /// </summary>
    private static readonly Predicate<GameObject> IsDestroyed =
        decal => decal == null;

    /// <summary>
    /// Destroyed decals can stay queued until evicted, so only live entries are counted.
    /// </summary>
    internal static int WorldCount
    {
        get
        {
            var count = 0;
            foreach (var decal in WorldDecals)
                if (decal != null)
                    count++;
            return count;
        }
    }

    internal static int PoolCount
    {
        get
        {
            var count = 0;
            for (var index = 0; index < PoolDecals.Count; index++)
                if (PoolDecals.VisualAt(index) != null)
                    count++;
            return count;
        }
    }

    internal static BloodFXPoolRegistry<GameObject> Pools => PoolDecals;

    internal static void RegisterWorldDecal(GameObject decal)
    {
        if (decal == null)
            return;

        // Falls back to 48 when the setting is missing, and negative values become 0.
        var cap = Mathf.Max(0, BloodFXBootstrap.WorldDecalCap?.Value ?? 48);
        if (cap == 0)
        {
            BloodFXDecalBank.Return(decal);
            return;
        }

        WorldDecals.Enqueue(decal);
        // With cap 48, the 49th decal causes one dequeue. A cap lowered at runtime evicts several
        // at once. Evicted decals fade out rather than vanish.
        while (WorldDecals.Count > cap)
        {
            var evicted = WorldDecals.Dequeue();
            if (evicted != null)
                BloodFXDecalFade.Begin(evicted);
        }
    }

    internal static void RegisterPool(
        GameObject visual,
        BloodFXPoolParent parent,
        Vector3 localPosition,
        float radius,
        double createdAt)
    {
        if (visual == null)
            return;
        // Add writes any pool visuals it pushes out into Released, and these are faded below.
        PoolDecals.Add(
            visual,
            parent,
            localPosition.x,
            localPosition.y,
            localPosition.z,
            radius,
            createdAt,
            Released);
        for (var index = 0; index < Released.Count; index++)
        {
            var evicted = Released[index];
            if (evicted != null)
                BloodFXDecalFade.Begin(evicted);
        }

        Released.Clear();
    }

    internal static void PrunePools()
    {
        // Every removed entry matches IsDestroyed, so there is nothing to return and the list is
        // only cleared.
        if (PoolDecals.RemoveWhere(IsDestroyed, Released) > 0)
            Released.Clear();
    }

    internal static void ClearPools()
    {
        PoolDecals.Drain(Released);
        ReturnReleased();
    }

    public static long ChannelFor(int ownerKey, BodyChannel channel)
    {
        if (channel == BodyChannel.Default)
            return ownerKey;
        // Sets bit 62, puts the owner key's 32 bits in bits 8–39 and the channel in the low byte.
        // For example, owner 5 with channel value 2 gives 2^62 | 0x500 | 2.
        return ((long)1 << 62) | ((long)(uint)ownerKey << 8) | (byte)channel;
    }

    internal static void RegisterBodyWound(
        int playerKey,
        GameObject wound,
        GameObject mirror)
    {
        if (wound == null)
        {
            // The mirror would otherwise be stranded without its wound, so it goes back to the
            // bank.
            if (mirror != null)
                BloodFXDecalBank.Return(mirror);
            return;
        }

        var cap = BodyWoundCap;
        if (cap == 0)
        {
            BloodFXDecalBank.Return(wound);
            if (mirror != null)
                BloodFXDecalBank.Return(mirror);
            return;
        }

        if (!BodyDecals.TryGetValue(playerKey, out var queue))
        {
            // The queue is sized from the cap at creation, but Add receives the current cap on
            // every call.
            queue = new BloodFXWoundQueue<GameObject>(cap + 1);
            BodyDecals[playerKey] = queue;
        }

        // Destroyed entries are removed before Add applies the cap, so they do not push live
        // wounds out.
        PruneDestroyedWounds(queue);
        queue.Add(wound, mirror, cap, Released);
        for (var index = 0; index < Released.Count; index++)
        {
            var evicted = Released[index];
            if (evicted != null)
                BloodFXDecalFade.Begin(evicted);
        }

        Released.Clear();
    }

    internal static void RegisterBodyDecal(long channelKey, GameObject decal, int cap)
    {
        if (decal == null)
            return;

        // The cap comes from the caller, so a negative value is treated as zero.
        cap = Mathf.Max(0, cap);
        if (cap == 0)
        {
            BloodFXDecalBank.Return(decal);
            return;
        }

        if (!BodyChannelDecals.TryGetValue(channelKey, out var queue))
        {
            queue = new Queue<GameObject>(cap + 1);
            BodyChannelDecals[channelKey] = queue;
        }

        queue.Enqueue(decal);
        while (queue.Count > cap)
        {
            var evicted = queue.Dequeue();
            if (evicted != null)
                BloodFXDecalFade.Begin(evicted);
        }
    }

    internal static int BodyCount(int playerKey)
    {
        if (!BodyDecals.TryGetValue(playerKey, out var queue))
            return 0;
        // Pruning first keeps destroyed wounds out of the count.
        PruneDestroyedWounds(queue);
        return queue.Count;
    }

    public static int BodyCount(long channelKey)
    {
        if (!BodyChannelDecals.TryGetValue(channelKey, out var queue))
            return 0;
        // Unlike the player overload, this does no pruning, so destroyed entries still count.
        return queue.Count;
    }

    internal static void ClearBody(int playerKey)
    {
        if (!BodyDecals.TryGetValue(playerKey, out var queue))
            return;
        // Drain puts every wound and mirror into Released, and they return to the bank before the
        // key is dropped.
        queue.Drain(Released);
        ReturnReleased();
        BodyDecals.Remove(playerKey);
    }

    internal static void DropBodyMirrors(int playerKey)
    {
        if (!BodyDecals.TryGetValue(playerKey, out var queue))
            return;
        // Only mirrors are returned, and the wounds stay registered.
        queue.TakeMirrors(Released);
        ReturnReleased();
    }

    internal static void CopyBodyWounds(int playerKey, List<GameObject> wounds)
    {
        if (!BodyDecals.TryGetValue(playerKey, out var queue))
            return;
        PruneDestroyedWounds(queue);
        queue.CopyWounds(wounds);
    }

    internal static void RemoveBodyWound(int playerKey, GameObject wound)
    {
        if (!BodyDecals.TryGetValue(playerKey, out var queue))
            return;
        // Released is only processed when Remove reports that the wound was found.
        if (queue.Remove(wound, Released))
            ReturnReleased();
    }

    // True if this owner's back (default channel) or finisher channel carries
    // decals.
    internal static bool CarriesBodyDecals(int playerKey)
    {
        if (BodyDecals.TryGetValue(playerKey, out var queue) && queue.Count > 0)
            return true;
        return BodyChannelDecals.TryGetValue(
                   ChannelFor(playerKey, BodyChannel.Finisher), out var finisher) &&
               finisher.Count > 0;
    }

    internal static void SetBodyProjectors(
        int playerKey,
        bool enabled,
        Transform onlyUnder)
    {
        // Only wounds are toggled here, through WoundAt. Mirrors are left as they are.
        if (BodyDecals.TryGetValue(playerKey, out var queue))
            for (var index = 0; index < queue.Count; index++)
                SetBodyProjector(queue.WoundAt(index), enabled, onlyUnder);

        if (BodyChannelDecals.TryGetValue(
                ChannelFor(playerKey, BodyChannel.Finisher), out var finisher))
            foreach (var decal in finisher)
                SetBodyProjector(decal, enabled, onlyUnder);
    }

    private static void SetBodyProjector(
        GameObject decal,
        bool enabled,
        Transform onlyUnder)
    {
        // A null onlyUnder toggles every decal. Otherwise only decals parented under that
        // transform are affected.
        if (decal == null ||
            (onlyUnder != null && !decal.transform.IsChildOf(onlyUnder)))
            return;
        BloodFXBodyDecals.SetProjectorEnabled(decal, enabled);
    }

    private static void PruneDestroyedWounds(BloodFXWoundQueue<GameObject> queue)
    {
        if (queue.RemoveWhere(IsDestroyed, Released) > 0)
            ReturnReleased();
    }

    private static void ReturnReleased()
    {
        // Released objects are returned for reuse rather than faded.
        for (var index = 0; index < Released.Count; index++)
        {
            var decal = Released[index];
            if (decal != null)
                BloodFXDecalBank.Return(decal);
        }

        Released.Clear();
    }

    internal static void ClearSupplementalBodyChannels(int ownerKey)
    {
        for (var stroke = 1; stroke < BodyChannelCount; stroke++)
            ClearBodyChannel(ChannelFor(ownerKey, (BodyChannel)stroke));
    }

    /// <summary>
    /// After emptying the queue, the key is removed so BodyCount for this channel reports 0.
    /// </summary>
    public static void ClearBodyChannel(long channelKey)
    {
        if (!BodyChannelDecals.TryGetValue(channelKey, out var queue))
            return;
        while (queue.Count > 0)
        {
            var decal = queue.Dequeue();
            if (decal != null)
                BloodFXDecalBank.Return(decal);
        }

        BodyChannelDecals.Remove(channelKey);
    }

    internal static void ClearWorld()
    {
        // Unlike eviction, clearing returns decals to the bank immediately, without fading.
        while (WorldDecals.Count > 0)
        {
            var decal = WorldDecals.Dequeue();
            if (decal != null)
                BloodFXDecalBank.Return(decal);
        }
    }

    internal static void ClearAll()
    {
        ClearWorld();
        ClearPools();
        // Fades still in progress are also cleared, so nothing from before the reset lingers.
        BloodFXDecalFade.ClearAll();

        foreach (var queue in BodyDecals.Values)
        {
            queue.Drain(Released);
            ReturnReleased();
        }

        BodyDecals.Clear();

        // Queues are emptied inside the loop and the dictionary is cleared afterwards, because
        // entries cannot be removed while it is being enumerated.
        foreach (var queue in BodyChannelDecals.Values)
            while (queue.Count > 0)
            {
                var decal = queue.Dequeue();
                if (decal != null)
                    BloodFXDecalBank.Return(decal);
            }

        BodyChannelDecals.Clear();
    }
}
