// Stand-in for UnityEngine's CharacterController (engine stand-in): an upright capsule collider moved by
// Move/SimpleMove, stopping and sliding on the other colliders, with isGrounded and collisionFlags.
using System;

namespace UnityEngine
{
    [Flags]
    public enum CollisionFlags
    {
        None = 0,
        Sides = 1,
        Above = 2,
        Below = 4
    }

    public partial class CharacterController : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>
        /// slopeLimit, stepOffset, skinWidth and enableOverlapRecovery are only stored, because
        /// Move never reads them. In Unity the controller climbs steps up to stepOffset and will
        /// not walk up slopes steeper than slopeLimit, but in this stub neither limit has any
        /// effect.
        /// </summary>
        public float slopeLimit { get; set; } = 45f;
        public float stepOffset { get; set; } = 0.3f;
        public float skinWidth { get; set; } = 0.08f;
        public float minMoveDistance { get; set; } = 0.001f;
        public bool detectCollisions { get; set; } = true;
        public bool enableOverlapRecovery { get; set; } = true;

        public Vector3 velocity { get; private set; }
        public CollisionFlags collisionFlags { get; private set; }

        public bool isGrounded
        {
            get { return (collisionFlags & CollisionFlags.Below) != 0; }
        }

        private void World(out Vector3 a, out Vector3 b, out float r)
        {
            Transform t = transform;
            Vector3 s = t.lossyScale;
            r = Math.Abs(radius) * Math.Max(Math.Abs(s.x), Math.Abs(s.z));
            float half = Math.Max(0f, Math.Abs(height) * Math.Abs(s.y) * 0.5f - r);
            Vector3 c = t.TransformPoint(center);
            a = c - Vector3.up * half;
            b = c + Vector3.up * half;
        }

        internal override Bounds StandInBounds()
        {
            World(out Vector3 a, out Vector3 b, out float r);
            Bounds bounds = new Bounds(a, new Vector3(r, r, r) * 2f);
            bounds.Encapsulate(new Bounds(b, new Vector3(r, r, r) * 2f));
            return bounds;
        }

        internal override Vector3 StandInClosest(Vector3 p)
        {
            World(out Vector3 a, out Vector3 b, out float r);
            Vector3 onSegment = StandInGeometry.ClosestOnSegment(p, a, b);
            Vector3 d = p - onSegment;
            return d.sqrMagnitude <= r * r ? p : onSegment + d.normalized * r;
        }

        internal override bool StandInCast(Vector3 origin, Vector3 dir, float inflate, out float t, out Vector3 normal)
        {
            World(out Vector3 a, out Vector3 b, out float r);
            return StandInGeometry.RayCapsule(origin, dir, a, b, r + inflate, out t, out normal);
        }

        public CollisionFlags SimpleMove(Vector3 speed)
        {
            Vector3 motion = new Vector3(speed.x, 0f, speed.z) + Physics.gravity * Time.deltaTime;
            return Move(motion * Time.deltaTime);
        }

        // Sweeps the capsule's end spheres along the motion; on a hit it stops there and slides along the surface.
        public CollisionFlags Move(Vector3 motion)
        {
            CollisionFlags flags = CollisionFlags.None;
            Vector3 start = transform.position;
            if (!m_Enabled || motion.magnitude < minMoveDistance)
            {
                return flags;
            }
            Vector3 remaining = motion;
            for (int iter = 0; iter < 3; iter++)
            {
                float dist = remaining.magnitude;
                if (dist < 1E-6f)
                {
                    break;
                }
                Vector3 dir = remaining / dist;
                World(out Vector3 a, out Vector3 b, out float r);
                if (!Cast(a, b, r, dir, dist, out float hitDist, out Vector3 n))
                {
                    transform.position += remaining;
                    break;
                }
                float travel = Math.Max(0f, hitDist - 0.001f);
                transform.position += dir * travel;
                if (n.y > 0.7f)
                {
                    flags |= CollisionFlags.Below;
                }
                else if (n.y < -0.7f)
                {
                    flags |= CollisionFlags.Above;
                }
                else
                {
                    flags |= CollisionFlags.Sides;
                }
                remaining = dir * (dist - travel);
                remaining -= n * Vector3.Dot(remaining, n);
            }
            collisionFlags = flags;
            float dt = Time.deltaTime;
            velocity = dt > 0f ? (transform.position - start) / dt : Vector3.zero;
            return flags;
        }

        private bool Cast(Vector3 a, Vector3 b, float r, Vector3 dir, float maxDist, out float hitDist, out Vector3 hitNormal)
        {
            hitDist = float.PositiveInfinity;
            hitNormal = Vector3.zero;
            bool found = false;
            if (!detectCollisions)
            {
                return false;
            }
            foreach (Collider other in Object.FindObjectsOfType<Collider>())
            {
                if (ReferenceEquals(other, this) || other.isTrigger || !other.StandInActive || Physics.GetIgnoreCollision(this, other)
                    || Physics.GetIgnoreLayerCollision(gameObject.layer, other.gameObject.layer) || other.transform.IsChildOf(transform))
                {
                    continue;
                }
                foreach (Vector3 origin in new[] { a, b })
                {
                    if (other.StandInCast(origin, dir, r, out float d, out Vector3 n) && d <= maxDist && d < hitDist)
                    {
                        hitDist = d;
                        hitNormal = n;
                        found = true;
                    }
                }
            }
            return found;
        }
    }
}
