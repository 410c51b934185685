namespace TelviVia.Experience.BloodFX;

/// <summary>
/// The scene a gib spill resolves its anchor in and publishes into.
/// </summary>
internal interface IBloodFXGibSpillScene
{
    double Now { get; }

    /// <summary>
    /// deathPlace goes by read-only reference. The anchor is an out, so it is assigned even when
    /// the method returns false.
    /// </summary>
    bool TryResolveAnchor(
        int source,
        int slot,
        in BloodFXGibVec3 deathPlace,
        out BloodFXGibSpillAnchor anchor);

    void Publish(in BloodFXGibSpill spill);
}
