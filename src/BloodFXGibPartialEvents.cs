/*
 * Byte-backed enums name the category of a gib piece and the style of a spill.
 */
namespace TelviVia.Experience.BloodFX;

internal enum BloodFXGibCategory : byte
{
    Head = 0,
    ArmLeft = 1,
    ArmRight = 2,
    LegLeft = 3,
    LegRight = 4,
    Chunk = 5,
    Torso = 6,
    Pelvis = 7
}

internal enum BloodFXGibSpillStyle : byte
{
    None = 0,
    Mouth = 1,
    Burst = 2
}
