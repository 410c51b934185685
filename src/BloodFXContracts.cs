using System.Runtime.CompilerServices;
using UnityEngine;

[assembly: IgnoresAccessChecksTo("Assembly-CSharp")]

namespace TelviVia.Experience.BloodFX;

internal enum BloodFXAnnounceResult
{
    Added,
    Changed,
    Unchanged
}

/// <summary>
/// Which parent a footprint was placed under.
/// </summary>
internal enum BloodFXFootprintParent : byte
{
    /// <summary>Scene level, the open ground and anything with no enclosing ship.</summary>
    World,

    /// <summary>
    /// Under the ship, so it follows the ship when the hull moves.
    /// </summary>
    Ship,

    /// <summary>A spawned network object.</summary>
    NetworkObject
}

/// <summary>
/// What a remote peer lacks.
/// </summary>
internal enum BloodFXPeerGap
{
    /// <summary>
    /// Nothing to report.
    /// </summary>
    None,

    /// <summary>
    /// The peer said nothing.
    /// </summary>
    Silent,

    /// <summary>
    /// It spoke with another protocol version.
    /// </summary>
    ProtocolMismatch,

    /// <summary>
    /// Protocol current but capabilities short.
    /// </summary>
    MissingCapability
}

/// <summary>
/// Which foot left the print.
/// </summary>
internal enum BloodFXFoot : byte
{
    Left,
    Right
}

/// <summary>
/// Why a gib kind was or was not resolved for a victim.
/// </summary>
internal enum BloodFXGibResolveReason
{
    /// <summary>
    /// The chosen kind resolved.
    /// </summary>
    Selected,

    /// <summary>No death-kind policy assigned, nothing to consult.</summary>
    NoPolicy,

    /// <summary>The victim's death-kind source is off.</summary>
    SourceOff,

    /// <summary>The human publisher hook is not registered, or left no row.</summary>
    NoHandler,

    /// <summary>The chance roll missed.</summary>
    ChanceMissed,

    CauseNotSelected,

    /// <summary>
    /// The kind needs a body it cannot have.
    /// </summary>
    NeedsBody
}

/// <summary>
/// Which roll channel serves a death.
/// </summary>
internal enum BloodFXGibRollChannel
{
    Source,
    Death,
    Partial
}

/// <summary>
/// The result of a gib API request.
/// </summary>
internal enum BloodFXGibApiVerdict
{
    Accepted,
    Unavailable,
    NotLocal,
    NotAlive,
    BadKind,
    BadSourceKey,
    NoPolicy,

    /// <summary>The victim's death-kind source is off.</summary>
    SourceOff,
    KindNotAllowed,

    /// <summary>The human body publisher hook is unregistered or absent.</summary>
    NoHandler
}

/// <summary>
/// The outcome of planning a tear.
/// </summary>
internal enum BloodFXGibTearPlanResult
{
    Planned,
    NoBone,
    ChainHoldsPin
}

/// <summary>
/// Why gibs are allowed or not for a session.
/// </summary>
internal enum BloodFXGibVerdict
{
    Allowed,
    HostConfigOff,
    HostMissingAssets,
    PeerSilent,
    PeerProtocolMismatch,
    PeerMissingGibAssets,
    PeerMissingGibRules
}

/// <summary>
/// What a peer supports.
/// </summary>
[System.Flags]
internal enum BloodFXCapabilities : byte
{
    /// <summary>
    /// The eight flags fill all bits of the byte. A ninth needs a wider underlying type.
    /// </summary>
    None = 0,
    Gib = 1 << 0,
    Footprint = 1 << 1,
    HeadBody = 1 << 2,
    GibRules = 1 << 3,
    KindPartial = 1 << 4,
    KindSplit = 1 << 5,
    KindTear = 1 << 6,
    KindSpill = 1 << 7
}

[System.Flags]
internal enum BloodFXFeatures : byte
{
    None = 0,
    GibImpactTear = 1 << 0,
    GibSourceAllowances = 1 << 1,
    GibHeadCrush = 1 << 2,
    GibEarthLeviathan = 1 << 3,
    GibThrowImpact = 1 << 4,
    GibCorpseDetonate = 1 << 5,
    HeadBodyNoPickup = 1 << 6
}

[System.Flags]
internal enum BloodFXOptionalCategories
{
    None = 0,
    GibTorso = 1 << 0,
    GibPelvis = 1 << 1,
    Mist = 1 << 2,
    SfxGibBurst = 1 << 3,
    SfxGibLand = 1 << 4,
    Plume = 1 << 5,
    Gush = 1 << 6,
    GushSlash = 1 << 7,
    GushDrip = 1 << 8,
    GushSplash = 1 << 9
}

/// <summary>
/// The reader goes by ref, so a handler works on the caller's variable rather than a copy.
/// </summary>
internal delegate void BloodFXMessageHandler(ulong senderClientId, ref BloodFXWireReader reader);
