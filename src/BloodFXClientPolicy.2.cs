namespace TelviVia.Experience.BloodFX;

/// <summary>Monotonic receive gate: a later epoch wins, an equal epoch takes an equal or higher content version, and everything else is rejected.</summary>
internal sealed class BloodFXClientPolicy
{
    private BloodFXPolicy _current;
    private bool _received;

    internal BloodFXPolicy Current => _current;

    internal bool Received => _received;

    /// <summary>
    /// An equal epoch with an equal version is accepted again, so a retransmit reapplies without
    /// harm.
    /// </summary>
    internal bool TryApply(in BloodFXPolicy incoming)
    {
        if (_received)
        {
            // An older epoch, or a lower version within the same epoch, is stale.
            bool olderEpoch = incoming.Epoch < _current.Epoch;
            bool olderVersionInSameEpoch = incoming.Epoch == _current.Epoch
                && incoming.Version < _current.Version;
            if (olderEpoch || olderVersionInSameEpoch)
            {
                return false;
            }
        }

        _current = incoming;
        _received = true;
        return true;
    }

    /// <summary>Join: the rules start at not-allowed until the host's policy arrives.</summary>
    internal void Reset()
    {
        _current = BloodFXPolicy.NotAllowed;
        _received = false;
    }
}
