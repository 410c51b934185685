namespace TelviVia.Experience.BloodFX;

/// <summary>
/// Round-wide events in the head-body book.
/// </summary>
internal enum BloodFXHeadBodyEvent
{
    RoundCleared,
    AllRevived,
    RoundEnded,
    SessionEnded
}

/// <summary>
/// How a head-body record was admitted.
/// </summary>
internal enum BloodFXHeadBodyAdmission
{
    Spawn,
    Replace,
    DuplicateDeath,
    Invalid
}

[System.Flags]
internal enum BloodFXHeadBodyPlacement : byte
{
    /// <summary>
    /// Flags can combine, for example InElevator with InShipRoom gives 3.
    /// </summary>
    None = 0,
    InElevator = 1 << 0,
    InShipRoom = 1 << 1,
    InFactory = 1 << 2
}
