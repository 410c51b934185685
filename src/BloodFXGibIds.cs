using UnityEngine;

namespace TelviVia.Experience.BloodFX;

internal enum BloodFXGibKind : byte
{
    /// <summary>
    /// None is 0, so a default kind means no gib.
    /// </summary>
    None = 0,
    Full = 1,
    Partial = 2,
    Split = 3,
    Tear = 4,
    Spill = 5
}

[System.Flags]
internal enum BloodFXGibLimbs : byte
{
    None = 0,
    Head = 1 << 0,
    Arm = 1 << 1,
    Leg = 1 << 2,
    /// <summary>
    /// All is 7, the three limb bits together.
    /// </summary>
    All = Head | Arm | Leg
}

[System.Flags]
internal enum BloodFXGibDeathFlags : byte
{
    None = 0,

    /// <summary>
    /// The body was actually spawned, not merely allowed.
    /// </summary>
    BodyKept = 1 << 0,

    /// <summary>The body was sliced in half.</summary>
    Sliced = 1 << 1
}

internal enum BloodFXGibRagdollVariant : byte
{
    Other = 0,
    Plain = 1,
    SlicedInHalf = 2,
    HeadGone = 3,
    HeadBurst = 4
}

/// <summary>
/// Which parts a detached ragdoll lacks.
/// </summary>
[System.Flags]
internal enum BloodFXGibRagdollMissing : byte
{
    /// <summary>
    /// Bits, unlike the variant enum, so several parts can be missing at once. Plain is 1, which
    /// keeps it distinct from None.
    /// </summary>
    None = 0,
    Plain = 1 << 0,
    Sliced = 1 << 1,
    HeadGone = 1 << 2,
    HeadBurst = 1 << 3
}

internal enum BloodFXGibBodyRule : byte
{
    Removed = 0,
    Kept = 1,
    Either = 2
}

[System.Flags]
internal enum BloodFXGibPartialLimb : byte
{
    /// <summary>
    /// Five bits with left and right apart, unlike BloodFXGibLimbs, which has one bit per limb
    /// type.
    /// </summary>
    None = 0,
    Head = 1 << 0,
    ArmLeft = 1 << 1,
    ArmRight = 1 << 2,
    LegLeft = 1 << 3,
    LegRight = 1 << 4
}

/// <summary>
/// The answer to a gib claim.
/// </summary>
internal enum BloodFXGibClaimVerdict : byte
{
    /// <summary>
    /// Every member has an explicit value, so reordering members does not renumber them.
    /// </summary>
    Accepted = 0,
    Held = 1,
    NotSlotOwner = 2,
    AlreadyClaimed = 3,
    HoldOccupied = 4,
    HoldExpired = 5,
    NothingHeld = 6,
    WindowExpired = 7,
    SlotAlive = 8,
    CauseMismatch = 9,
    UnknownEpoch = 10,
    KindMismatch = 11,
    BodyMismatch = 12
}

/// <summary>
/// Whether an impact tears a limb, and why not.
/// </summary>
internal enum BloodFXGibImpactVerdict : byte
{
    /// <summary>
    /// Tear is 0, so a default verdict means the limb tears.
    /// </summary>
    Tear = 0,
    Off = 1,
    OutsideWindow = 2,
    NotALimb = 3,
    LimbTorn = 4,
    CapReached = 5,
    BodyHeld = 6,
    PinChain = 7,
    Kinematic = 8,
    IgnoredCollider = 9,
    TooSlow = 10
}

/// <summary>
/// Which surface a gib touched.
/// </summary>
internal enum BloodFXGibContactSurface
{
    Floor,
    Wall,
    Ceiling
}

internal enum BloodFXGibDecalKind
{
    Burst,
    WallSmear,
    FloorSpot
}

internal enum BloodFXGibDogPlanAdmission
{
    Timed,
    HideNow,
    Dropped
}
