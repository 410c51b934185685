using UnityEngine;

namespace TelviVia.Experience.BloodFX;

/// <summary>
/// The arguments of a kill, as a gib kind handler may rewrite them.
/// </summary>
internal struct BloodFXGibKillArgs
{
    /// <summary>
    /// A mutable struct. Handlers change it through ApplyOwner's ref parameter, so their edits land
    /// in the caller's copy.
    /// </summary>
    public bool SpawnBody;
    public int DeathAnimation;
    public bool SetOverrideDropItems;
    public uint RollSeed;
    public BloodFXGibLimbs PartialLimbs;
    public BloodFXGibVec3 LimbAim;
    /// <summary>A head crush: the partial handler swaps in the crush death animation.</summary>
    public bool Crush;
}
