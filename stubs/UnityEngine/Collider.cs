// Stand-in for UnityEngine's Collider, BoxCollider, SphereCollider and CapsuleCollider (engine stand-in):
// world-space shapes from the transform, bounds, ClosestPoint and ray tests that Physics and Rigidbody use.
using System;

namespace UnityEngine
{
    public partial class Collider : Component
    {
        internal bool m_Enabled = true;
        private bool m_IsTrigger;

        public bool enabled
        {
            get { return m_Enabled; }
            set
            {
                if (m_Enabled == value)
                {
                    return;
                }
                m_Enabled = value;
                if (!value)
                {
                    Physics.WakeTouching(this);
                }
            }
        }

        internal override bool StandInEnabled
        {
            get { return m_Enabled; }
        }

        public bool isTrigger
        {
            get { return m_IsTrigger; }
            set { m_IsTrigger = value; }
        }

        public float contactOffset { get; set; } = 0.01f;

        // Per-collider additions to and removals from the layer collision matrix for contacts.
        public LayerMask includeLayers { get; set; }
        public LayerMask excludeLayers { get; set; }
        public int layerOverridePriority { get; set; }

        public bool providesContacts { get; set; }

        public PhysicMaterial sharedMaterial { get; set; }

        /// <summary>
        /// This returns and replaces the shared material itself, so editing it changes every
        /// collider that shares it. Unity instead gives this collider its own copy the first time
        /// the material is read.
        /// </summary>
        public PhysicMaterial material
        {
            get { return sharedMaterial; }
            set { sharedMaterial = value; }
        }

        public Rigidbody attachedRigidbody
        {
            get
            {
                for (Transform t = transform; !(t is null); t = t.m_Parent)
                {
                    Rigidbody rb = t.gameObject.GetComponent<Rigidbody>();
                    if (!(rb is null))
                    {
                        return rb;
                    }
                }
                return null;
            }
        }

        // Enabled, alive and on an active GameObject: the only colliders the queries see.
        internal bool StandInActive
        {
            get { return !m_Destroyed && m_Enabled && !(m_GameObject is null) && m_GameObject.activeInHierarchy; }
        }

        public Bounds bounds
        {
            get
            {
                if (!StandInActive)
                {
                    return new Bounds(Vector3.zero, Vector3.zero);
                }
                return StandInBounds();
            }
        }

        public Vector3 ClosestPoint(Vector3 position)
        {
            return StandInClosest(position);
        }

        public Vector3 ClosestPointOnBounds(Vector3 position)
        {
            return bounds.ClosestPoint(position);
        }

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default(RaycastHit);
            if (!StandInActive || !StandInCast(ray.origin, ray.direction, 0f, out float t, out Vector3 n) || t > maxDistance)
            {
                return false;
            }
            hitInfo = new RaycastHit(this, ray.origin + ray.direction * t, n, t);
            return true;
        }

        // Shape hooks; the base class is a point at the transform.
        /// <summary>The world box of a local centre and size under this collider's transform.</summary>
        internal void StandInBox(Vector3 localCenter, Vector3 localSize, out Vector3 c, out Quaternion rot, out Vector3 half)
        {
            Transform t = transform;
            c = t.TransformPoint(localCenter);
            rot = t.rotation;
            Vector3 s = Vector3.Scale(localSize, t.lossyScale);
            half = new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)) * 0.5f;
        }

        /// <summary>The axis-aligned bounds of a rotated box.</summary>
        internal static Bounds StandInBoxBounds(Vector3 c, Quaternion rot, Vector3 half)
        {
            Vector3 ax = rot * new Vector3(half.x, 0f, 0f);
            Vector3 ay = rot * new Vector3(0f, half.y, 0f);
            Vector3 az = rot * new Vector3(0f, 0f, half.z);
            Vector3 ext = new Vector3(
                Math.Abs(ax.x) + Math.Abs(ay.x) + Math.Abs(az.x),
                Math.Abs(ax.y) + Math.Abs(ay.y) + Math.Abs(az.y),
                Math.Abs(ax.z) + Math.Abs(ay.z) + Math.Abs(az.z));
            return new Bounds(c, ext * 2f);
        }

        internal virtual Bounds StandInBounds()
        {
            return new Bounds(transform.position, Vector3.zero);
        }

        internal virtual Vector3 StandInClosest(Vector3 p)
        {
            return transform.position;
        }

        // Radius of the sphere that stands for this shape when its body is swept (rotation-independent).
        internal virtual float StandInInnerRadius()
        {
            Vector3 e = StandInBounds().extents;
            return Math.Min(e.x, Math.Min(e.y, e.z));
        }

        // Ray (unit dir) against the shape grown by `inflate` (a sphere sweep when inflate > 0).
        internal virtual bool StandInCast(Vector3 origin, Vector3 dir, float inflate, out float t, out Vector3 normal)
        {
            return StandInGeometry.RaySphere(origin, dir, transform.position, inflate, out t, out normal);
        }

        // Lets a shape add details to a query hit (a mesh collider's triangle index).
        internal virtual void StandInFillHit(ref RaycastHit hit, Vector3 origin, Vector3 dir)
        {
        }

        internal override void StandInDestroy()
        {
            Physics.WakeTouching(this);
            base.StandInDestroy();
        }

        protected internal override void OnStandInDisable()
        {
            Physics.WakeTouching(this);
        }
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;

        private void Obb(out Vector3 c, out Quaternion rot, out Vector3 half)
        {
            StandInBox(center, size, out c, out rot, out half);
        }

        internal override Bounds StandInBounds()
        {
            Obb(out Vector3 c, out Quaternion rot, out Vector3 half);
            return StandInBoxBounds(c, rot, half);
        }

        internal override float StandInInnerRadius()
        {
            Obb(out Vector3 c, out Quaternion rot, out Vector3 half);
            return Math.Min(half.x, Math.Min(half.y, half.z));
        }

        internal override Vector3 StandInClosest(Vector3 p)
        {
            Obb(out Vector3 c, out Quaternion rot, out Vector3 half);
            Vector3 local = Quaternion.Inverse(rot) * (p - c);
            Vector3 clamped = new Vector3(Mathf.Clamp(local.x, -half.x, half.x), Mathf.Clamp(local.y, -half.y, half.y), Mathf.Clamp(local.z, -half.z, half.z));
            return c + rot * clamped;
        }

        internal override bool StandInCast(Vector3 origin, Vector3 dir, float inflate, out float t, out Vector3 normal)
        {
            Obb(out Vector3 c, out Quaternion rot, out Vector3 half);
            Quaternion inv = Quaternion.Inverse(rot);
            Vector3 lo = inv * (origin - c);
            Vector3 ld = inv * dir;
            Vector3 h = half + new Vector3(inflate, inflate, inflate);
            if (!StandInGeometry.RayBox(lo, ld, -h, h, out t, out Vector3 ln))
            {
                normal = Vector3.zero;
                return false;
            }
            normal = rot * ln;
            return true;
        }

        // Smallest push that moves point p out of the box (p inside), as a world vector.
        internal Vector3 StandInPushOut(Vector3 p, float radius)
        {
            Obb(out Vector3 c, out Quaternion rot, out Vector3 half);
            Vector3 local = Quaternion.Inverse(rot) * (p - c);
            int axis = 0;
            float best = float.PositiveInfinity;
            float sign = 1f;
            for (int i = 0; i < 3; i++)
            {
                float up = half[i] - local[i];
                float down = local[i] + half[i];
                if (up < best)
                {
                    best = up;
                    axis = i;
                    sign = 1f;
                }
                if (down < best)
                {
                    best = down;
                    axis = i;
                    sign = -1f;
                }
            }
            Vector3 push = Vector3.zero;
            push[axis] = sign * (best + radius);
            return rot * push;
        }
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;

        private void World(out Vector3 c, out float r)
        {
            Transform t = transform;
            c = t.TransformPoint(center);
            Vector3 s = t.lossyScale;
            r = Math.Abs(radius) * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
        }

        internal override Bounds StandInBounds()
        {
            World(out Vector3 c, out float r);
            return new Bounds(c, new Vector3(r, r, r) * 2f);
        }

        internal override float StandInInnerRadius()
        {
            World(out Vector3 c, out float r);
            return r;
        }

        internal override Vector3 StandInClosest(Vector3 p)
        {
            World(out Vector3 c, out float r);
            Vector3 d = p - c;
            if (d.sqrMagnitude <= r * r)
            {
                return p;
            }
            return c + d.normalized * r;
        }

        internal override bool StandInCast(Vector3 origin, Vector3 dir, float inflate, out float t, out Vector3 normal)
        {
            World(out Vector3 c, out float r);
            return StandInGeometry.RaySphere(origin, dir, c, r + inflate, out t, out normal);
        }
    }

    public partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;

        // 0 = X, 1 = Y, 2 = Z.
        public int direction { get; set; } = 1;

        private void World(out Vector3 a, out Vector3 b, out float r)
        {
            Transform t = transform;
            Vector3 s = t.lossyScale;
            Vector3 axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            float axisScale = Math.Abs(s[Mathf.Clamp(direction, 0, 2)]);
            float other = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (i != direction)
                {
                    other = Math.Max(other, Math.Abs(s[i]));
                }
            }
            r = Math.Abs(radius) * other;
            float halfSegment = Math.Max(0f, Math.Abs(height) * axisScale * 0.5f - r);
            Vector3 c = t.TransformPoint(center);
            Vector3 worldAxis = t.rotation * axis;
            a = c - worldAxis * halfSegment;
            b = c + worldAxis * halfSegment;
        }

        internal override Bounds StandInBounds()
        {
            World(out Vector3 a, out Vector3 b, out float r);
            Bounds bounds = new Bounds(a, new Vector3(r, r, r) * 2f);
            bounds.Encapsulate(new Bounds(b, new Vector3(r, r, r) * 2f));
            return bounds;
        }

        internal override float StandInInnerRadius()
        {
            World(out Vector3 a, out Vector3 b, out float r);
            return r;
        }

        internal override Vector3 StandInClosest(Vector3 p)
        {
            World(out Vector3 a, out Vector3 b, out float r);
            Vector3 onSegment = StandInGeometry.ClosestOnSegment(p, a, b);
            Vector3 d = p - onSegment;
            if (d.sqrMagnitude <= r * r)
            {
                return p;
            }
            return onSegment + d.normalized * r;
        }

        internal override bool StandInCast(Vector3 origin, Vector3 dir, float inflate, out float t, out Vector3 normal)
        {
            World(out Vector3 a, out Vector3 b, out float r);
            return StandInGeometry.RayCapsule(origin, dir, a, b, r + inflate, out t, out normal);
        }
    }

    public partial class PhysicMaterial : Object
    {
        public PhysicMaterial()
        {
        }

        public PhysicMaterial(string name)
        {
            this.name = name;
        }

        public float bounciness { get; set; }
        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
    }
}
