/*
 * Bundles a world velocity, a yaw and a sliced flag into one immutable value.
 */
namespace TelviVia.Experience.BloodFX
{
    internal readonly struct BloodFXGibMotion
    {
        /// <summary>
        /// Set true only by the constructor, so None and any default value read false, which lets a
        /// caller tell no motion apart from a real zero velocity.
        /// </summary>
        internal readonly bool Applies;
        internal readonly BloodFXGibVec3 Velocity;
        internal readonly float Yaw;
        internal readonly bool Sliced;

        internal static BloodFXGibMotion None { get { return default(BloodFXGibMotion); } }

        internal BloodFXGibMotion(in BloodFXGibVec3 velocity, float yaw, bool sliced)
        {
            Applies = true;
            Velocity = velocity;
            Yaw = yaw;
            Sliced = sliced;
        }

        internal float Speed { get { return Velocity.Magnitude; } }

        /// <summary>
        /// World → the yaw-only body frame.
        /// </summary>
        internal BloodFXGibVec3 BodyFrameVelocity { get { return BloodFXGibBlast.ToBodyFrame(Velocity, Yaw); } }
    }
}
