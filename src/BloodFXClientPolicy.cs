/*
 * Keeps the newest policy a client has accepted. TryApply rejects a policy with a lower epoch, or
 * the same epoch and a lower Version, but an equal one still replaces it. Reset restores the
 * not-allowed default.
 */
namespace TelviVia.Experience.BloodFX;

internal sealed class BloodFXClientPolicy
{
    private BloodFXPolicy _current;
    private bool _received;

    internal BloodFXPolicy Current => _current;

    internal bool Received => _received;

    internal bool TryApply(in BloodFXPolicy incoming)
    {
        if (_received && (incoming.Epoch < _current.Epoch
            || incoming.Epoch == _current.Epoch && incoming.Version < _current.Version))
        {
            return false;
        }

        _current = incoming;
        _received = true;
        return true;
    }

    internal void Reset()
    {
        _current = BloodFXPolicy.NotAllowed;
        _received = false;
    }
}
