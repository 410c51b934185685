namespace TelviVia.Experience.BloodFX
{
    using System;

    // Sizes a head's pickup box and its rest above the floor from the measured mesh.
    internal static class BloodFXHeadBodyFit
    {
        // The pickup side is the mesh side plus a margin, clamped.
        internal const float MarginMetres = 0.05f;
        /// <summary>
        /// A 0.1 m mesh gives 0.25 m, since 0.15 is clamped up. A 0.5 m mesh gives 0.55 m, and a
        /// 1.0 m mesh gives 0.8 m.
        /// </summary>
        internal const float MinSideMetres = 0.25f;
        internal const float MaxSideMetres = 0.8f;
        // The rest is half the measured height plus a fixed clearance.
        internal const float FloorClearanceMetres = 0.005f;

        internal static float PickupSide(float meshSideMetres)
        {
            return Math.Min(MaxSideMetres, Math.Max(MinSideMetres, meshSideMetres + MarginMetres));
        }

        internal static float RestingOffset(float meshHeightMetres)
        {
            // A negative height counts as zero, so the result is never below 0.005 m. A 0.3 m mesh
            // rests at 0.155 m.
            return Math.Max(0f, meshHeightMetres) * 0.5f + FloorClearanceMetres;
        }
    }
}
