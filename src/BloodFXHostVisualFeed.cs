using TelviVia.Experience.BloodFX;
using System.Runtime.CompilerServices;

namespace TelviVia.Experience.BloodFX;

internal enum BloodFXBodySide
{
    /// <summary>
    /// Center is 0, the default. FacingSide returns it when the direction is unknown, and WeightOf
    /// gives it no boost.
    /// </summary>
    Center,
    Left,
    Right
}

internal enum BloodFXWoundRegion
{
    Torso,
    Arm,
    Leg
}

public delegate bool BloodFXWoundPose(
    out UnityEngine.Vector3 origin,
    out UnityEngine.Vector3 direction);

public enum BodyChannel
{
    Hits,
    Finisher,
    Creature,
    /// <summary>Channel 0, keyed by the owner alone: the hits channel.</summary>
    Default = Hits
}

/// <summary>
/// Why a creature blood stream was refused.
/// </summary>
internal enum BloodFXCreatureStreamRefusal
{
    /// <summary>
    /// None is 0, so a default value means no refusal.
    /// </summary>
    None,
    Disabled,
    Unavailable,
    InvalidSource,
    InvalidPose,
    CreatureCap,
    GlobalCap
}

internal enum BloodFXPoolParent : byte
{
    World,
    Ship
}
