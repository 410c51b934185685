using System;
using System.Security;

namespace TelviVia.Experience.BloodFX;

/// <summary>
/// The wall detector's scan pattern: two heights, eight azimuths, sixteen rays — a pure function of the
/// seed, so every side that runs it gets the same scan. With a usable blast heading the azimuths follow a
/// fixed outward pattern around it; otherwise they form a uniform ring of 45° steps.
/// </summary>
internal static class BloodFXGibWallPass
{
    public const int AzimuthCount = 8;
    public const int RayCount = 16;
    public const float LowHeight = 0.6f;
    public const float HighHeight = 1.4f;
    public const float ReachMetres = 4f;
    public const float MaxPitchDegrees = 15f;
    public const int DecalBudget = 8;

    /// <summary>Half the outward band in degrees around the blast heading.</summary>
    public const float OutwardHalfAngleDegrees = 67.5f;

    public const int MinOutwardAzimuths = 5;

    /// <summary>Widest gap, in degrees, between adjacent azimuths anywhere on the ring.</summary>
    public const float MaxGapDegrees = 90f;

    /// <summary>Smallest horizontal length a unit heading must keep to aim the pattern.</summary>
    public const float MinHorizontalHeading = 0.2f;

    /// <summary>The step between azimuths of the uniform ring.</summary>
    private const float UniformStepDegrees = 45f;

    /// <summary>±10° pitch jitter per ray.</summary>
    private const float PitchSpreadDegrees = 10f;

    /// <summary>±10° azimuth jitter per azimuth.</summary>
    private const float AzimuthJitterDegrees = 10f;

    private const double DegreesToRadians = Math.PI / 180.0;

    /// <summary>
    /// Salt for a separate generator stream, so the wall pass does not advance other streams.
    /// </summary>
    private const uint StreamSalt = 0x5A11B0D5u;

    /// <summary>The azimuth offsets from the blast heading used when the pass is directional.</summary>
    private static readonly float[] OutwardPattern = { 0f, 27f, -27f, 54f, -54f, 117f, -117f, 180f };

    /// <summary>
    /// Fills <paramref name="rays"/> with this pass's sixteen rays and returns whether the pass is
    /// directional. Entries past <see cref="RayCount"/> are left as they were.
    /// </summary>
    public static bool Plan(uint seed, in BloodFXGibVec3 feet, in BloodFXGibVec3 blastOrigin, in BloodFXGibVec3 heading, BloodFXGibWallRay[] rays)
    {
        // Rejects the buffer before any random value is drawn, so a failed call leaves no partial
        // rays.
        if (rays == null || rays.Length < RayCount) throw new ArgumentException("The ray buffer must hold the whole pass.", nameof(rays));

        bool directional = TryHorizontalHeading(in heading, out float headingDegrees);
        // Draw order is part of the result: the uniform offset, then eight azimuth jitters, then
        // sixteen pitches. Reordering changes the scan on every side.
        var stream = new BloodFXGibRandom(seed ^ StreamSalt);
        // Drawn even when directional, so the jitter and pitch draws keep the same positions in
        // the stream in both modes.
        float uniform = stream.Range(0f, UniformStepDegrees);
        Span<float> yawDegrees = stackalloc float[AzimuthCount];

        for (int i = 0; i < AzimuthCount; ++i)
        {
            float jitter = stream.Range(-AzimuthJitterDegrees, AzimuthJitterDegrees);
            // Directional example: heading 90°, pattern 117°, jitter −5° gives 202°. Uniform
            // example: offset 12°, i = 3, jitter 4° gives 12 + 135 + 4 = 151°.
            float rawAzimuth = directional ? headingDegrees + OutwardPattern[i] + jitter : uniform + i * UniformStepDegrees + jitter;
            yawDegrees[i] = Wrap(rawAzimuth);
        }

        for (int ray = 0; ray < RayCount; ++ray)
        {
            int azimuth = ray % AzimuthCount;
            // Each azimuth gets one low and one high ray, and neighbouring azimuths alternate. Ray
            // 0 is low, ray 1 high, ray 8 (azimuth 0 again) high.
            float height = (ray / AzimuthCount + azimuth) % 2 == 0 ? LowHeight : HighHeight;
            float pitch = stream.Range(-PitchSpreadDegrees, PitchSpreadDegrees);
            double azimuthRad = yawDegrees[azimuth] * DegreesToRadians;
            double pitchRad = pitch * DegreesToRadians;
            float cosPitch = (float)Math.Cos(pitchRad);
            // Unit length by construction. Azimuth 0° points along +Z and 90° along +X, matching
            // the Atan2(x, z) yaw in TryHorizontalHeading.
            var direction = new BloodFXGibVec3(cosPitch * (float)Math.Sin(azimuthRad), (float)Math.Sin(pitchRad), cosPitch * (float)Math.Cos(azimuthRad));
            // The origin sits above the blast origin, at the ray's height over the feet.
            var origin = new BloodFXGibVec3(blastOrigin.X, feet.Y + height, blastOrigin.Z);
            rays[ray] = new BloodFXGibWallRay(in origin, in direction, height, yawDegrees[azimuth], pitch);
        }

        return directional;
    }

    /// <summary>
    /// Whether <paramref name="heading"/> can aim the pattern: it must be finite and non-zero, and its unit
    /// vector must keep an X/Z length of at least <see cref="MinHorizontalHeading"/>. On success
    /// <paramref name="yawDegrees"/> is its yaw in [0, 360); otherwise it is 0.
    /// </summary>
    public static bool TryHorizontalHeading(in BloodFXGibVec3 heading, out float yawDegrees)
    {
        yawDegrees = 0f;

        float magnitude = heading.Magnitude;

        // Written as !(magnitude > 0) so that a NaN magnitude also fails.
        if (!heading.IsFinite || !(magnitude > 0f)) return false;

        float x = heading.X / magnitude, z = heading.Z / magnitude;

        // Near-vertical headings fall back to the uniform ring. For example, (0.1, 1, 0)
        // normalises to x ≈ 0.0995, which is below 0.2.
        if (Math.Sqrt((double)x * x + (double)z * z) < MinHorizontalHeading) return false;

        yawDegrees = Wrap((float)(Math.Atan2(x, z) / DegreesToRadians));

        return true;
    }

    static float Wrap(float degrees)
    {
        // C# % keeps the sign of the dividend, so −30 % 360 is −30 and becomes 330.
        float wrapped = degrees % 360f;
        return wrapped < 0f ? wrapped + 360f : wrapped;
    }

    /// <summary>Whether a surface normal's up component is low enough to count as a wall.</summary>
    public static bool IsWallNormal(float normalUp) => normalUp <= MaxWallNormalUp;

    public const float MaxWallNormalUp = 0.5f;

    public const float MinFloorContactUp = 0.7f;
    public const float MaxCeilingContactUp = -0.5f;

    /// <summary>
    /// Floor is tested first: up ≥ 0.7 is Floor, up ≤ −0.5 is Ceiling, anything between is Wall. A
    /// contact with up 0.6 is a Wall contact, yet IsWallNormal rejects it.
    /// </summary>
    public static BloodFXGibContactSurface ClassifyContact(float normalUp) =>
        !(normalUp < MinFloorContactUp) ? BloodFXGibContactSurface.Floor :
        normalUp <= MaxCeilingContactUp ? BloodFXGibContactSurface.Ceiling :
        BloodFXGibContactSurface.Wall;
}
