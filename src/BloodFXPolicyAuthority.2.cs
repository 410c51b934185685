namespace TelviVia.Experience.BloodFX;

using System;

/// <summary>
/// Host epoch ownership. A new epoch is issued only on a content change; the
/// recent-epoch ring lets the host answer a retransmit request with the exact
/// policy it issued without ever reissuing it under a new number.
/// </summary>
internal sealed class BloodFXPolicyAuthority
{
    internal const int IssuedHistory = 16;

    private readonly BloodFXPolicy[] _history = new BloodFXPolicy[IssuedHistory];
    private int _historyCount;
    private int _historyNext;

    private BloodFXPolicy _current;
    private bool _issued;

    internal BloodFXPolicy Current => _current;

    internal bool HasIssued => _issued;

    /// <summary>Host session start: no policy, and forget every old epoch.</summary>
    internal void Reset()
    {
        _current = BloodFXPolicy.NotAllowed;
        _issued = false;
        Array.Clear(_history, 0, _history.Length);
        _historyCount = 0;
        _historyNext = 0;
    }

    /// <summary>Installs <paramref name="decided"/> under a new epoch when its content differs or nothing is issued yet; otherwise keeps the issued epoch. Returns whether a new epoch was issued.</summary>
    internal bool Apply(in BloodFXPolicy decided)
    {
        if (_issued && _current.SameContentAs(in decided))
        {
            return false;
        }

        // Wraps past uint.MaxValue to 1, because 0 is the default and NotAllowed epoch.
        uint epoch = _current.Epoch + 1u;
        if (epoch == 0u)
        {
            epoch = 1u; // skip the never-issued sentinel
        }

        _current = decided.WithEpoch(epoch);
        _issued = true;
        // A ring of the last 16 issued policies; once 16 are issued, the next one overwrites the
        // oldest slot.
        _history[_historyNext] = _current;
        _historyNext = (_historyNext + 1) % IssuedHistory;
        if (_historyCount < IssuedHistory)
        {
            _historyCount++;
        }

        return true;
    }

    internal bool TryGetIssued(uint epoch, out BloodFXPolicy policy)
    {
        // The scan is linear over at most 16 slots; an epoch that has been overwritten or was
        // never issued returns false.
        for (int i = 0; i < _historyCount; i++)
        {
            if (_history[i].Epoch == epoch)
            {
                policy = _history[i];
                return true;
            }
        }

        policy = default;
        return false;
    }
}
