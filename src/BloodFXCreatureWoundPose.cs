/*
 * Holds a wound's anchor-local point and direction as six readonly floats; IsValid accepts it only
 * when every component is finite and the direction is not near zero.
 */
namespace TelviVia.Experience.BloodFX
{
    /// <summary>
    /// The local point and direction of a wound on its anchor.
    /// </summary>
    internal readonly struct BloodFXCreatureWoundPose
    {
        internal readonly float X;
        internal readonly float Y;
        internal readonly float Z;
        internal readonly float DirX;
        internal readonly float DirY;
        internal readonly float DirZ;

        internal BloodFXCreatureWoundPose(float x, float y, float z, float dirX, float dirY, float dirZ)
        {
            X = x;
            Y = y;
            Z = z;
            DirX = dirX;
            DirY = dirY;
            DirZ = dirZ;
        }

        internal bool IsValid
        {
            get
            {
                // Squared length must exceed 1e-8: direction (0, 0, 0.0001) gives exactly 1e-8 and
                // is rejected.
                return Finite(X) && Finite(Y) && Finite(Z) && Finite(DirX) && Finite(DirY) && Finite(DirZ) &&
                    DirX * DirX + DirY * DirY + DirZ * DirZ > 1e-8f;
            }
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
