/*
 * Handles the Spill gib kind on the host by turning each certified outcome into a published spill.
 * The handler first tries to anchor the spill to a network object through the scene. An outcome
 * that cannot be anchored yet waits in a fixed queue of eight entries. Tick retries every waiting
 * entry. It publishes an entry anchored once an anchor resolves, or world-anchored with anchor id
 * 0 once it has waited AnchorWaitSeconds. The handler needs no body, leaves the kill's owner
 * unchanged, and does nothing in ShowOutcome. The explicit interface members only forward to the
 * public ones.
 */
using System;

namespace TelviVia.Experience.BloodFX;

internal sealed class BloodFXGibSpillHandler : IBloodFXGibKindHandler
{
    /// <summary>
    /// Compared against differences between Tick's now and CertifiedAt, both taken on the clock
    /// behind _scene.Now.
    /// </summary>
    internal const double AnchorWaitSeconds = 1.0;
    internal const int QueueCapacity = 8;

    /// <summary>
    /// Entries 0 to _pendingCount-1 are kept in certification order, so index 0 is always the
    /// oldest.
    /// </summary>
    private readonly PendingSpill[] _pending = new PendingSpill[QueueCapacity];
    private readonly IBloodFXGibSpillScene _scene;
    private int _pendingCount;

    internal BloodFXGibSpillHandler(IBloodFXGibSpillScene scene)
    {
        _scene = scene ?? throw new ArgumentNullException(nameof(scene));
    }

    public BloodFXGibKind Kind
    {
        get { return BloodFXGibKind.Spill; }
    }

    public bool RequiresBody
    {
        get { return false; }
    }

    internal int PendingCount
    {
        get { return _pendingCount; }
    }

    public void ApplyOwner(ref BloodFXGibKillArgs args)
    {
        // A spill leaves the kill's owner unchanged.
    }

    public void OnHostCertified(int slot, in BloodFXGibOutcome outcome)
    {
        // Source becomes -1 for a key the table does not know, and that value is passed on to
        // TryResolveAnchor.
        PendingSpill entry = new PendingSpill
        {
            DeathId = outcome.DeathId,
            Seed = outcome.Seed,
            Slot = slot,
            Style = StyleFor(outcome.SourceKey),
            Source = BloodFXGibSourceTable.TryFind(outcome.SourceKey, out int source) ? source : -1,
            Fallback = outcome.Position,
            InShip = outcome.InShip,
            ChunkCount = BloodFXGibSpillLayout.ChunkCount(outcome.ChunkMax),
            LifetimeSeconds = outcome.LifetimeSeconds,
            CertifiedAt = _scene.Now,
        };
        // Outcomes that anchor at once are never queued.
        if (TryPublishAnchored(in entry))
        {
            return;
        }
        // For example, a ninth unresolved death pushes the oldest entry out, and that entry is
        // published with a default anchor: id 0 and zero offset and velocity.
        if (_pendingCount == QueueCapacity)
        {
            // Bounded loss: these deaths fall back to a world-space run rather than waiting forever.
            PendingSpill oldest = _pending[0];
            Array.Copy(_pending, 1, _pending, 0, QueueCapacity - 1);
            _pendingCount--;
            Publish(in oldest, default);
        }
        _pending[_pendingCount++] = entry;
    }

    public void ShowOutcome(in BloodFXGibOutcome outcome)
    {
    }

    internal void Tick(double now)
    {
        if (_pendingCount == 0)
        {
            return;
        }
        // Compacts in place: write never passes i, so surviving entries keep their order.
        int write = 0;
        for (int i = 0; i < _pendingCount; i++)
        {
            PendingSpill entry = _pending[i];
            if (TryPublishAnchored(in entry))
            {
                continue;
            }
            // For example, an entry certified at 10.0 with now at 11.0 has waited the full second
            // and is published world-anchored.
            if (now - entry.CertifiedAt >= AnchorWaitSeconds)
            {
                Publish(in entry, default);
                continue;
            }
            _pending[write++] = entry;
        }
        _pendingCount = write;
    }

    internal void Clear()
    {
        // Queued entries are dropped without being published.
        _pendingCount = 0;
    }

    // The Forest Giant spills from the mouth; every other source key bursts.
    internal static BloodFXGibSpillStyle StyleFor(string sourceKey)
    {
        // The comparison is ordinal, so only the exact spelling "ForestGiant" gives Mouth, while
        // TryFind matches keys without regard to case.
        return string.Equals(sourceKey, BloodFXGibSourceTable.Key(BloodFXGibSourceTable.ForestGiantIndex),
            StringComparison.Ordinal)
            ? BloodFXGibSpillStyle.Mouth
            : BloodFXGibSpillStyle.Burst;
    }

    private bool TryPublishAnchored(in PendingSpill entry)
    {
        if (!_scene.TryResolveAnchor(entry.Source, entry.Slot, in entry.Fallback, out BloodFXGibSpillAnchor anchor))
        {
            return false;
        }
        // An id of 0 means world-anchored on the wire, so a resolved anchor with id 0 counts as
        // not resolved and the entry stays queued.
        if (anchor.NetworkObjectId == 0)
        {
            return false;
        }
        Publish(in entry, in anchor);
        return true;
    }

    private void Publish(in PendingSpill entry, in BloodFXGibSpillAnchor anchor)
    {
        // The spill's velocity comes from the anchor, so a default anchor yields zero velocity;
        // the constructor clamps it either way.
        _scene.Publish(new BloodFXGibSpill(
            entry.DeathId,
            entry.Seed,
            entry.Style,
            anchor.NetworkObjectId,
            anchor.Offset,
            entry.Fallback,
            entry.InShip,
            anchor.Velocity,
            entry.ChunkCount,
            entry.LifetimeSeconds));
    }

    void IBloodFXGibKindHandler.OnHostCertified(int slot, in BloodFXGibOutcome outcome)
    {
        OnHostCertified(slot, in outcome);
    }

    void IBloodFXGibKindHandler.ShowOutcome(in BloodFXGibOutcome outcome)
    {
        ShowOutcome(in outcome);
    }

    /// <summary>
    /// Holds everything needed to publish later, plus CertifiedAt for the one-second wait.
    /// </summary>
    private struct PendingSpill
    {
        internal uint DeathId;
        internal uint Seed;
        internal int Slot;
        internal BloodFXGibSpillStyle Style;
        internal int Source;
        internal BloodFXGibVec3 Fallback;
        internal bool InShip;
        internal int ChunkCount;
        internal float LifetimeSeconds;
        internal double CertifiedAt;
    }
}
