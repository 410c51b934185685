/*
 * Issues policies on the host. Apply stamps each changed decision with the next epoch and stores
 * it in a ring holding the last 16, which TryGetIssued searches by epoch. Reset returns the issuer
 * to not allowed and empties the ring.
 */
using System;

namespace TelviVia.Experience.BloodFX;

internal sealed class BloodFXPolicyAuthority
{
    // The issuer keeps its recent decisions so it can find earlier epochs.
    internal const int IssuedHistory = 16;

    private readonly BloodFXPolicy[] _history = new BloodFXPolicy[IssuedHistory];
    private int _historyCount;
    private int _historyNext;
    private BloodFXPolicy _current;
    private bool _issued;

    internal BloodFXPolicy Current => _current;

    internal bool HasIssued => _issued;

    internal void Reset()
    {
        _current = BloodFXPolicy.NotAllowed;
        _issued = false;
        Array.Clear(_history, 0, _history.Length);
        _historyCount = 0;
        _historyNext = 0;
    }

    internal bool Apply(in BloodFXPolicy decided)
    {
        // An unchanged decision keeps the old epoch and is not recorded again.
        if (_issued && _current.SameContentAs(decided))
        {
            return false;
        }

        // The first issue after Reset gets epoch 1. Past uint's maximum the count wraps to 1,
        // skipping 0, which the not-allowed default carries.
        uint next = _current.Epoch + 1;
        if (next == 0)
        {
            next = 1;
        }

        _current = decided.WithEpoch(next);
        _issued = true;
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
