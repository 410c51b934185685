using UnityEngine;

namespace TelviVia.Experience.BloodFX;

/// <summary>
/// One gib kind's handler.
/// </summary>
internal interface IBloodFXGibKindHandler
{
    BloodFXGibKind Kind { get; }
    bool RequiresBody { get; }

    /// <summary>
    /// ref lets the handler rewrite the kill arguments in place.
    /// </summary>
    void ApplyOwner(ref BloodFXGibKillArgs args);

    /// <summary>
    /// in passes the outcome by read-only reference, so the handler cannot replace the caller's
    /// value.
    /// </summary>
    void OnHostCertified(int slot, in BloodFXGibOutcome outcome);

    void ShowOutcome(in BloodFXGibOutcome outcome);
}

/// <summary>
/// Probes the surface under a foot.
/// </summary>
internal interface IBloodFXFootSurface
{
    bool TryProbe(BloodFXFoot foot, out BloodFXFootHit hit);
}

/// <summary>
/// What the gib API needs from its host.
/// </summary>
internal interface IBloodFXGibApiHost
{
    bool GibKitReady { get; }
    BloodFXPolicy Policy { get; }
    int Frame { get; }

    BloodFXGibApiVictim Describe(GameNetcodeStuff.PlayerControllerB victim);

    void Trace(string line);
}

/// <summary>
/// Receives partial gib messages, or the reason one was skipped.
/// </summary>
internal interface IBloodFXGibPartialSink
{
    void Publish(int slot, in BloodFXGibPartialMessage message);

    void Skip(int slot, BloodFXGibKind kind, string reason);
}
