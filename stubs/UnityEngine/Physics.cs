// Stand-in for UnityEngine's Physics, RaycastHit, Collision and ContactPoint (engine stand-in): queries
// (Raycast, RaycastAll/NonAlloc, Linecast, SphereCast, OverlapSphere, CheckSphere, OverlapBox) against the
// active colliders with layer masks and trigger rules, and the fixed-step rigidbody simulation: gravity,
// drag, a sphere sweep of each body against the other colliders, contact response, OnCollisionEnter on
// both sides, sleep, and joints holding their anchors.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    public partial struct RaycastHit
    {
        private Collider m_Collider;
        private Vector3 m_Point;
        private Vector3 m_Normal;
        private float m_Distance;
        private int m_TriangleIndex;
        private Vector3 m_Barycentric;

        internal RaycastHit(Collider collider, Vector3 point, Vector3 normal, float distance)
        {
            m_Collider = collider;
            m_Point = point;
            m_Normal = normal;
            m_Distance = distance;
            m_TriangleIndex = -1;
            m_Barycentric = Vector3.zero;
        }

        public Collider collider { get { return m_Collider; } }
        public Vector3 point { get { return m_Point; } set { m_Point = value; } }
        public Vector3 normal { get { return m_Normal; } set { m_Normal = value; } }
        public float distance { get { return m_Distance; } set { m_Distance = value; } }
        public Vector3 barycentricCoordinate { get { return m_Barycentric; } set { m_Barycentric = value; } }

        // Index of the triangle hit on a mesh collider, -1 otherwise.
        public int triangleIndex
        {
            get { return m_TriangleIndex; }
            internal set { m_TriangleIndex = value; }
        }

        public Rigidbody rigidbody
        {
            get { return m_Collider == null ? null : m_Collider.attachedRigidbody; }
        }

        public Transform transform
        {
            get
            {
                if (m_Collider == null)
                {
                    return null;
                }
                Rigidbody rb = rigidbody;
                return rb != null ? rb.transform : m_Collider.transform;
            }
        }
    }

    public partial struct ContactPoint
    {
        internal Vector3 m_Point;
        internal Vector3 m_Normal;
        internal Collider m_ThisCollider;
        internal Collider m_OtherCollider;
        internal float m_Separation;
        internal Vector3 m_Impulse;

        public Vector3 point { get { return m_Point; } }
        public Vector3 normal { get { return m_Normal; } }
        public Collider thisCollider { get { return m_ThisCollider; } }
        public Collider otherCollider { get { return m_OtherCollider; } }
        public float separation { get { return m_Separation; } }
        public Vector3 impulse { get { return m_Impulse; } }
    }

    public partial class Collision
    {
        internal Collider m_Collider;
        internal Rigidbody m_Rigidbody;
        internal Vector3 m_RelativeVelocity;
        internal Vector3 m_Impulse;
        internal ContactPoint[] m_Contacts = new ContactPoint[0];

        public Collider collider { get { return m_Collider; } }
        public Rigidbody rigidbody { get { return m_Rigidbody; } }
        public Vector3 relativeVelocity { get { return m_RelativeVelocity; } }
        public Vector3 impulse { get { return m_Impulse; } }
        public int contactCount { get { return m_Contacts.Length; } }
        public ContactPoint[] contacts { get { return (ContactPoint[])m_Contacts.Clone(); } }

        public Transform transform
        {
            get { return m_Rigidbody != null ? m_Rigidbody.transform : m_Collider != null ? m_Collider.transform : null; }
        }

        public GameObject gameObject
        {
            get { return m_Rigidbody != null ? m_Rigidbody.gameObject : m_Collider != null ? m_Collider.gameObject : null; }
        }

        public ContactPoint GetContact(int index)
        {
            if (index < 0 || index >= m_Contacts.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }
            return m_Contacts[index];
        }

        public int GetContacts(ContactPoint[] contacts)
        {
            int n = Math.Min(contacts.Length, m_Contacts.Length);
            Array.Copy(m_Contacts, contacts, n);
            return n;
        }

        public int GetContacts(List<ContactPoint> contacts)
        {
            contacts.Clear();
            contacts.AddRange(m_Contacts);
            return m_Contacts.Length;
        }
    }

    public static partial class Physics
    {
        public const int IgnoreRaycastLayer = 4;
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;

        private static readonly List<Collider> s_Colliders = new List<Collider>();
        private static readonly List<Rigidbody> s_Bodies = new List<Rigidbody>();
        private static readonly List<Joint> s_Joints = new List<Joint>();
        private static readonly HashSet<long> s_IgnoredPairs = new HashSet<long>();
        private static readonly int[] s_LayerCollisionMasks = NewLayerMasks();

        private const float SleepTime = 0.3f;
        private const float Skin = 0.001f;
        private const float ContactSlop = 0.02f;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;
        /// <summary>
        /// Queries here never read this flag, unlike Unity, where it lets raycasts hit the back
        /// faces of mesh colliders.
        /// </summary>
        public static bool queriesHitBackfaces { get; set; }
        public static bool autoSyncTransforms { get; set; }
        public static bool autoSimulation { get; set; } = true;
        public static float bounceThreshold { get; set; } = 2f;
        public static float sleepThreshold { get; set; } = 0.005f;
        public static float defaultContactOffset { get; set; } = 0.01f;
        /// <summary>
        /// Step never reads this value, unlike Unity, where it sets the solver iteration count of
        /// newly created rigidbodies.
        /// </summary>
        public static int defaultSolverIterations { get; set; } = 6;

        private static int[] NewLayerMasks()
        {
            int[] masks = new int[32];
            for (int i = 0; i < 32; i++)
            {
                masks[i] = -1;
            }
            return masks;
        }

        // ---- Registration (called at a component's first Awake and at its destroy) ----

        internal static void Register(Component c)
        {
            if (c is Collider col)
            {
                s_Colliders.Add(col);
            }
            else if (c is Rigidbody rb)
            {
                s_Bodies.Add(rb);
            }
            else if (c is Joint j)
            {
                s_Joints.Add(j);
            }
        }

        internal static void Unregister(Component c)
        {
            if (c is Collider col)
            {
                s_Colliders.Remove(col);
            }
            else if (c is Rigidbody rb)
            {
                s_Bodies.Remove(rb);
            }
            else if (c is Joint j)
            {
                s_Joints.Remove(j);
            }
        }

        // A collider left the simulation: bodies resting on it wake, and its own body loses its contacts.
        internal static void WakeTouching(Collider c)
        {
            Rigidbody owner = c.m_GameObject is null ? null : c.attachedRigidbody;
            foreach (Rigidbody rb in s_Bodies)
            {
                if (rb.m_Touching.Remove(c))
                {
                    rb.WakeUp();
                }
                if (ReferenceEquals(rb, owner))
                {
                    rb.m_Touching.Clear();
                }
            }
        }

        /// <summary>
        /// The body is empty in this stub, unlike Unity, which applies pending Transform changes to
        /// the physics scene here.
        /// </summary>
        public static void SyncTransforms()
        {
        }

        // ---- Collision rules ----

        private static long PairKey(Collider a, Collider b)
        {
            int x = a.GetInstanceID();
            int y = b.GetInstanceID();
            if (x > y)
            {
                int t = x;
                x = y;
                y = t;
            }
            return ((long)x << 32) | (uint)y;
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2)
        {
            IgnoreCollision(collider1, collider2, true);
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore)
        {
            if (collider1 == null || collider2 == null)
            {
                return;
            }
            if (ignore)
            {
                s_IgnoredPairs.Add(PairKey(collider1, collider2));
            }
            else
            {
                s_IgnoredPairs.Remove(PairKey(collider1, collider2));
            }
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2)
        {
            return collider1 != null && collider2 != null && s_IgnoredPairs.Contains(PairKey(collider1, collider2));
        }

        public static void IgnoreLayerCollision(int layer1, int layer2)
        {
            IgnoreLayerCollision(layer1, layer2, true);
        }

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore)
        {
            if (ignore)
            {
                s_LayerCollisionMasks[layer1] &= ~(1 << layer2);
                s_LayerCollisionMasks[layer2] &= ~(1 << layer1);
            }
            else
            {
                s_LayerCollisionMasks[layer1] |= 1 << layer2;
                s_LayerCollisionMasks[layer2] |= 1 << layer1;
            }
        }

        public static bool GetIgnoreLayerCollision(int layer1, int layer2)
        {
            return (s_LayerCollisionMasks[layer1] & (1 << layer2)) == 0;
        }

        public static int GetLayerCollisionMask(int layer)
        {
            return s_LayerCollisionMasks[layer];
        }

        private static bool Passes(Collider c, int layerMask, QueryTriggerInteraction q)
        {
            if (!c.StandInActive || (layerMask & (1 << c.gameObject.layer)) == 0)
            {
                return false;
            }
            if (c.isTrigger)
            {
                return q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            }
            return true;
        }

        // ---- Ray and sphere casts ----

        // All hits of a ray or sphere sweep, unsorted.
        private static List<RaycastHit> CastAll(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            float len = direction.magnitude;
            if (len < 1E-12f || float.IsNaN(len))
            {
                return hits;
            }
            Vector3 dir = direction / len;
            foreach (Collider c in s_Colliders.ToArray())
            {
                if (!Passes(c, layerMask, q))
                {
                    continue;
                }
                if (c.StandInCast(origin, dir, radius, out float t, out Vector3 n) && t <= maxDistance)
                {
                    Vector3 center = origin + dir * t;
                    Vector3 point = radius > 0f ? c.StandInClosest(center - n * radius) : center;
                    RaycastHit hit = new RaycastHit(c, point, n, t);
                    c.StandInFillHit(ref hit, origin, dir);
                    hits.Add(hit);
                }
            }
            return hits;
        }

        private static bool CastClosest(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction q, out RaycastHit hitInfo)
        {
            hitInfo = default(RaycastHit);
            bool found = false;
            foreach (RaycastHit h in CastAll(origin, direction, radius, maxDistance, layerMask, q))
            {
                if (!found || h.distance < hitInfo.distance)
                {
                    hitInfo = h;
                    found = true;
                }
            }
            return found;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction)
        {
            return Raycast(origin, direction, out _, float.PositiveInfinity, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance)
        {
            return Raycast(origin, direction, out _, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask)
        {
            return Raycast(origin, direction, out _, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo)
        {
            return Raycast(origin, direction, out hitInfo, float.PositiveInfinity, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance)
        {
            return Raycast(origin, direction, out hitInfo, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            return Raycast(origin, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return CastClosest(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);
        }

        public static bool Raycast(Ray ray)
        {
            return Raycast(ray.origin, ray.direction);
        }

        public static bool Raycast(Ray ray, float maxDistance)
        {
            return Raycast(ray.origin, ray.direction, maxDistance);
        }

        public static bool Raycast(Ray ray, float maxDistance, int layerMask)
        {
            return Raycast(ray.origin, ray.direction, maxDistance, layerMask);
        }

        public static bool Raycast(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Raycast(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo)
        {
            return Raycast(ray.origin, ray.direction, out hitInfo);
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            return Raycast(ray.origin, ray.direction, out hitInfo, maxDistance);
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            return Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask);
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return CastAll(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return CopyHits(CastAll(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction), results);
        }

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask, queryTriggerInteraction);
        }

        private static int CopyHits(List<RaycastHit> hits, RaycastHit[] results)
        {
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++)
            {
                results[i] = hits[i];
            }
            return n;
        }

        public static bool Linecast(Vector3 start, Vector3 end)
        {
            return Linecast(start, end, out _, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask)
        {
            return Linecast(start, end, out _, layerMask, QueryTriggerInteraction.UseGlobal);
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Linecast(start, end, out _, layerMask, queryTriggerInteraction);
        }

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo)
        {
            return Linecast(start, end, out hitInfo, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        }

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask)
        {
            return Linecast(start, end, out hitInfo, layerMask, QueryTriggerInteraction.UseGlobal);
        }

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 d = end - start;
            return Raycast(start, d, out hitInfo, d.magnitude, layerMask, queryTriggerInteraction);
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return CastClosest(origin, direction, Math.Max(0f, radius), maxDistance, layerMask, queryTriggerInteraction, out hitInfo);
        }

        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return SphereCast(ray.origin, radius, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static bool SphereCast(Ray ray, float radius, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return SphereCast(ray.origin, radius, ray.direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return CastAll(origin, direction, Math.Max(0f, radius), maxDistance, layerMask, queryTriggerInteraction).ToArray();
        }

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return CopyHits(CastAll(origin, direction, Math.Max(0f, radius), maxDistance, layerMask, queryTriggerInteraction), results);
        }

        // ---- Overlaps ----

        private static List<Collider> OverlapAll(Vector3 position, float radius, int layerMask, QueryTriggerInteraction q)
        {
            List<Collider> found = new List<Collider>();
            foreach (Collider c in s_Colliders.ToArray())
            {
                if (Passes(c, layerMask, q) && (c.StandInClosest(position) - position).sqrMagnitude <= radius * radius)
                {
                    found.Add(c);
                }
            }
            return found;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return OverlapAll(position, radius, layerMask, queryTriggerInteraction).ToArray();
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<Collider> found = OverlapAll(position, radius, layerMask, queryTriggerInteraction);
            int n = Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++)
            {
                results[i] = found[i];
            }
            return n;
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return OverlapAll(position, radius, layerMask, queryTriggerInteraction).Count > 0;
        }

        // Box overlaps test the colliders' bounds against the oriented box.
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default(Quaternion), int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            if (orientation.x == 0f && orientation.y == 0f && orientation.z == 0f && orientation.w == 0f)
            {
                orientation = Quaternion.identity;
            }
            Quaternion inv = Quaternion.Inverse(orientation);
            List<Collider> found = new List<Collider>();
            foreach (Collider c in s_Colliders.ToArray())
            {
                if (!Passes(c, layerMask, queryTriggerInteraction))
                {
                    continue;
                }
                // The test only checks whether the collider's nearest point to the box center lies
                // inside the box. A collider that cuts only across a corner of a long box can be
                // missed, unlike Unity, which overlaps the exact shapes.
                Vector3 local = inv * (c.StandInClosest(center) - center);
                if (Math.Abs(local.x) <= halfExtents.x && Math.Abs(local.y) <= halfExtents.y && Math.Abs(local.z) <= halfExtents.z)
                {
                    found.Add(c);
                }
            }
            return found.ToArray();
        }

        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default(Quaternion), int layermask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return OverlapBox(center, halfExtents, orientation, layermask, queryTriggerInteraction).Length > 0;
        }

        public static Vector3 ClosestPoint(Vector3 point, Collider collider, Vector3 position, Quaternion rotation)
        {
            // The position and rotation arguments are ignored, and the collider's current pose is
            // used. Unity instead places the collider at the given position and rotation.
            return collider.ClosestPoint(point);
        }

        // ---- Simulation ----

        public static void Simulate(float step)
        {
            Step(step);
        }

        internal static void Step(float dt)
        {
            foreach (Joint j in s_Joints.ToArray())
            {
                j.StandInConfigure();
            }
            foreach (Rigidbody rb in s_Bodies.ToArray())
            {
                if (rb.m_Destroyed || !rb.gameObject.activeInHierarchy)
                {
                    continue;
                }
                StepBody(rb, dt);
            }
            foreach (Joint j in s_Joints.ToArray())
            {
                j.StandInHold();
            }
        }

        private static List<Collider> OwnColliders(Rigidbody rb)
        {
            List<Collider> own = new List<Collider>();
            foreach (Collider c in rb.GetComponentsInChildren<Collider>())
            {
                if (c.StandInActive && !c.isTrigger && ReferenceEquals(c.attachedRigidbody, rb))
                {
                    own.Add(c);
                }
            }
            return own;
        }

        private static void StepBody(Rigidbody rb, float dt)
        {
            if (rb.isKinematic || rb.m_Sleeping)
            {
                rb.m_Force = Vector3.zero;
                rb.m_Torque = Vector3.zero;
                return;
            }
            Vector3 v = rb.m_Velocity;
            if (rb.useGravity)
            {
                v += gravity * dt;
            }
            v += rb.m_Force / rb.mass * dt;
            v *= Mathf.Clamp01(1f - rb.drag * dt);
            // Torque is divided by mass rather than by the inertia tensor, unlike Unity. Bodies of
            // the same mass therefore spin up equally whatever their shape.
            Vector3 w = rb.m_AngularVelocity + rb.m_Torque / rb.mass * dt;
            w *= Mathf.Clamp01(1f - rb.angularDrag * dt);
            if (w.magnitude > rb.maxAngularVelocity)
            {
                w = w.normalized * rb.maxAngularVelocity;
            }
            rb.m_Force = Vector3.zero;
            rb.m_Torque = Vector3.zero;
            RigidbodyConstraints cons = rb.constraints;
            if ((cons & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0f;
            if ((cons & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0f;
            if ((cons & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0f;
            if ((cons & RigidbodyConstraints.FreezeRotationX) != 0) w.x = 0f;
            if ((cons & RigidbodyConstraints.FreezeRotationY) != 0) w.y = 0f;
            if ((cons & RigidbodyConstraints.FreezeRotationZ) != 0) w.z = 0f;

            Transform t = rb.transform;
            List<Collider> own = rb.detectCollisions ? OwnColliders(rb) : new List<Collider>();
            HashSet<Collider> touching = new HashSet<Collider>();
            List<Collision> enters = new List<Collision>();
            List<Collider> enterOthers = new List<Collider>();

            if (own.Count == 0)
            {
                t.position += v * dt;
            }
            else
            {
                // The body is swept as one sphere: its collider's inner sphere, or the inner sphere of
                // the bounds of several colliders.
                Bounds b = own[0].bounds;
                float radius = own[0].StandInInnerRadius();
                if (own.Count > 1)
                {
                    for (int i = 1; i < own.Count; i++)
                    {
                        b.Encapsulate(own[i].bounds);
                    }
                    Vector3 ext = b.extents;
                    radius = Math.Min(ext.x, Math.Min(ext.y, ext.z));
                }
                radius = Math.Max(0.005f, radius);
                Vector3 center = b.center;
                Vector3 offset = center - t.position;

                center = Depenetrate(rb, own, center, radius, touching);

                float remaining = dt;
                for (int iter = 0; iter < 3 && remaining > 0f; iter++)
                {
                    Vector3 move = v * remaining;
                    float dist = move.magnitude;
                    if (dist < 1E-7f)
                    {
                        break;
                    }
                    Vector3 dir = move / dist;
                    if (!Sweep(rb, own, center, dir, radius, dist + Skin, out Collider other, out float hitDist, out Vector3 normal))
                    {
                        center += move;
                        break;
                    }
                    float travel = Math.Max(0f, hitDist - Skin);
                    center += dir * travel;
                    remaining *= 1f - Math.Min(1f, travel / dist);

                    Rigidbody otherRb = other.attachedRigidbody;
                    Vector3 otherV = otherRb != null && !otherRb.isKinematic ? otherRb.m_Velocity : Vector3.zero;
                    Vector3 rel = v - otherV;
                    float vn = Vector3.Dot(rel, normal);
                    if (vn < 0f)
                    {
                        float bounce = Bounciness(own[0], other);
                        if (-vn < bounceThreshold)
                        {
                            bounce = 0f;
                        }
                        Vector3 normalPart = normal * vn;
                        Vector3 tangent = rel - normalPart;
                        float friction = Friction(own[0], other);
                        float tangentSpeed = tangent.magnitude;
                        float keep = tangentSpeed > 1E-6f ? Math.Max(0f, 1f - friction * -vn / tangentSpeed) : 0f;
                        v = otherV + tangent * keep - normalPart * bounce;
                        w *= 0.9f;
                    }
                    Vector3 contactPoint = other.StandInClosest(center - normal * radius);
                    if (!touching.Contains(other))
                    {
                        touching.Add(other);
                        if (!rb.m_Touching.Contains(other))
                        {
                            // The reported impulse is simply mass times the relative velocity at
                            // entry, not the impulse the contact response applied as in Unity.
                            // Each collision carries exactly one contact point.
                            enters.Add(MakeCollision(other, otherRb, own[0], rel, contactPoint, normal, rb.mass * rel));
                            enterOthers.Add(other);
                        }
                    }
                }
                t.position = center - offset;

                // Contacts within the contact distance persist (a body resting or sliding on them).
                foreach (Collider c in rb.m_Touching)
                {
                    if (!touching.Contains(c) && !Ignored(rb, own, c) && (c.StandInClosest(center) - center).magnitude <= radius + ContactSlop)
                    {
                        touching.Add(c);
                    }
                }
            }

            if (w.sqrMagnitude > 1E-12f)
            {
                t.rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w) * t.rotation;
            }
            rb.m_Velocity = v;
            rb.m_AngularVelocity = w;

            rb.m_Touching = touching;

            float energy = 0.5f * (v.sqrMagnitude + w.sqrMagnitude);
            if (energy < rb.sleepThreshold)
            {
                rb.m_SlowTime += dt;
                if (rb.m_SlowTime >= SleepTime)
                {
                    rb.Sleep();
                }
            }
            else
            {
                rb.m_SlowTime = 0f;
            }

            // Only OnCollisionEnter is raised for new contacts. Unity also sends OnCollisionStay
            // and OnCollisionExit for contacts that persist or end.
            for (int i = 0; i < enters.Count; i++)
            {
                SendCollisionEnter(rb, own[0], enterOthers[i], enters[i]);
            }
        }

        private static bool Ignored(Rigidbody rb, List<Collider> own, Collider other)
        {
            if (!other.StandInActive || other.isTrigger || own.Contains(other))
            {
                return true;
            }
            if (ReferenceEquals(other.attachedRigidbody, rb))
            {
                return true;
            }
            foreach (Collider c in own)
            {
                if (!LayersCollide(c, other) || s_IgnoredPairs.Contains(PairKey(c, other)))
                {
                    return true;
                }
            }
            return false;
        }

        // The layer matrix, then the colliders' include/exclude overrides (the higher priority wins a conflict).
        private static bool LayersCollide(Collider a, Collider b)
        {
            int la = a.gameObject.layer;
            int lb = b.gameObject.layer;
            bool collide = !GetIgnoreLayerCollision(la, lb);
            bool aInclude = (a.includeLayers & (1 << lb)) != 0;
            bool bInclude = (b.includeLayers & (1 << la)) != 0;
            bool aExclude = (a.excludeLayers & (1 << lb)) != 0;
            bool bExclude = (b.excludeLayers & (1 << la)) != 0;
            if (aInclude || bInclude)
            {
                collide = true;
            }
            if (aExclude || bExclude)
            {
                bool includeWins = (aInclude && a.layerOverridePriority > b.layerOverridePriority && !aExclude)
                    || (bInclude && b.layerOverridePriority > a.layerOverridePriority && !bExclude);
                collide = includeWins;
            }
            return collide;
        }

        private static bool Sweep(Rigidbody rb, List<Collider> own, Vector3 center, Vector3 dir, float radius, float maxDist, out Collider hitCollider, out float hitDist, out Vector3 hitNormal, bool staticOnly = false)
        {
            hitCollider = null;
            hitDist = float.PositiveInfinity;
            hitNormal = Vector3.zero;
            foreach (Collider other in s_Colliders.ToArray())
            {
                if (Ignored(rb, own, other) || (staticOnly && other.attachedRigidbody != null))
                {
                    continue;
                }
                if (other.StandInCast(center, dir, radius, out float d, out Vector3 n) && d <= maxDist && d < hitDist)
                {
                    hitDist = d;
                    hitNormal = n;
                    hitCollider = other;
                }
            }
            return !(hitCollider is null);
        }

        // Pushes the body's sphere out of colliders it starts inside, each push stopping at static colliders (a
        // push down leaves the body on the floor, not in it); those count as touched.
        private static Vector3 Depenetrate(Rigidbody rb, List<Collider> own, Vector3 center, float radius, HashSet<Collider> touching)
        {
            foreach (Collider other in s_Colliders.ToArray())
            {
                if (Ignored(rb, own, other))
                {
                    continue;
                }
                Vector3 closest = other.StandInClosest(center);
                Vector3 d = center - closest;
                float dist = d.magnitude;
                if (dist >= radius)
                {
                    continue;
                }
                Vector3 push;
                if (dist > 1E-5f)
                {
                    push = d / dist * (radius - dist);
                }
                else if (other is BoxCollider box)
                {
                    push = box.StandInPushOut(center, radius);
                }
                else
                {
                    continue;
                }
                float len = push.magnitude;
                if (Sweep(rb, own, center, push / len, radius, len + Skin, out _, out float stop, out _, true))
                {
                    push *= Math.Max(0f, stop - Skin) / len;
                }
                center += push;
                if (rb.m_Touching.Contains(other))
                {
                    touching.Add(other);
                }
            }
            return center;
        }

        private static float Bounciness(Collider a, Collider b)
        {
            float x = a.sharedMaterial != null ? a.sharedMaterial.bounciness : 0f;
            float y = b.sharedMaterial != null ? b.sharedMaterial.bounciness : 0f;
            return (x + y) * 0.5f;
        }

        private static float Friction(Collider a, Collider b)
        {
            float x = a.sharedMaterial != null ? a.sharedMaterial.dynamicFriction : 0.6f;
            float y = b.sharedMaterial != null ? b.sharedMaterial.dynamicFriction : 0.6f;
            return (x + y) * 0.5f;
        }

        private static Collision MakeCollision(Collider other, Rigidbody otherRb, Collider thisCollider, Vector3 relativeVelocity, Vector3 point, Vector3 normal, Vector3 impulse)
        {
            Collision c = new Collision();
            c.m_Collider = other;
            c.m_Rigidbody = otherRb;
            c.m_RelativeVelocity = relativeVelocity;
            c.m_Impulse = impulse;
            c.m_Contacts = new[]
            {
                new ContactPoint { m_Point = point, m_Normal = normal, m_ThisCollider = thisCollider, m_OtherCollider = other, m_Impulse = impulse }
            };
            return c;
        }

        // OnCollisionEnter on the moving body's scripts, then on the other side's, each with its own view.
        private static void SendCollisionEnter(Rigidbody rb, Collider own, Collider other, Collision forBody)
        {
            Collision forOther = new Collision();
            forOther.m_Collider = own;
            forOther.m_Rigidbody = rb;
            forOther.m_RelativeVelocity = -forBody.m_RelativeVelocity;
            forOther.m_Impulse = -forBody.m_Impulse;
            ContactPoint cp = forBody.m_Contacts[0];
            forOther.m_Contacts = new[]
            {
                new ContactPoint { m_Point = cp.m_Point, m_Normal = -cp.m_Normal, m_ThisCollider = other, m_OtherCollider = own, m_Impulse = -cp.m_Impulse }
            };
            SendTo(Receivers(own, rb), "OnCollisionEnter", forBody);
            SendTo(Receivers(other, other.attachedRigidbody), "OnCollisionEnter", forOther);
        }

        private static List<GameObject> Receivers(Collider c, Rigidbody rb)
        {
            List<GameObject> list = new List<GameObject>();
            if (c != null)
            {
                list.Add(c.gameObject);
            }
            if (rb != null && !list.Contains(rb.gameObject))
            {
                list.Add(rb.gameObject);
            }
            return list;
        }

        private static void SendTo(List<GameObject> targets, string message, Collision collision)
        {
            foreach (GameObject go in targets)
            {
                if (go == null || !go.activeInHierarchy)
                {
                    continue;
                }
                foreach (Component comp in go.m_Components.ToArray())
                {
                    if (comp is MonoBehaviour mb && !mb.m_Destroyed && mb.StandInHasMessage(message))
                    {
                        mb.StandInMessage(message, collision);
                    }
                }
            }
        }
    }
}
