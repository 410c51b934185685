// Stand-in for UnityEngine's Rigidbody and its enums (engine stand-in): velocity, forces, gravity, drag,
// kinematic, constraints, sleep; moved by Physics.Step in fixed steps.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode
    {
        Force = 0,
        Acceleration = 5,
        Impulse = 1,
        VelocityChange = 2
    }

    public enum RigidbodyInterpolation
    {
        None = 0,
        Interpolate = 1,
        Extrapolate = 2
    }

    public enum CollisionDetectionMode
    {
        Discrete = 0,
        Continuous = 1,
        ContinuousDynamic = 2,
        ContinuousSpeculative = 3
    }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0,
        FreezePositionX = 2,
        FreezePositionY = 4,
        FreezePositionZ = 8,
        FreezeRotationX = 16,
        FreezeRotationY = 32,
        FreezeRotationZ = 64,
        FreezePosition = 14,
        FreezeRotation = 112,
        FreezeAll = 126
    }

    public partial class Rigidbody : Component
    {
        internal Vector3 m_Velocity;
        internal Vector3 m_AngularVelocity;
        internal Vector3 m_Force;
        internal Vector3 m_Torque;
        internal bool m_Sleeping;
        internal float m_SlowTime;
        private float m_Mass = 1f;
        private bool m_IsKinematic;

        // Colliders touched in the last fixed step (for OnCollisionEnter once per contact).
        [NonSerialized]
        internal HashSet<Collider> m_Touching = new HashSet<Collider>();

        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        private bool m_DetectCollisions = true;

        public bool detectCollisions
        {
            get { return m_DetectCollisions; }
            set
            {
                m_DetectCollisions = value;
                if (!value)
                {
                    m_Touching.Clear();
                }
            }
        }
        public bool freezeRotation
        {
            get { return (constraints & RigidbodyConstraints.FreezeRotation) == RigidbodyConstraints.FreezeRotation; }
            set { constraints = value ? constraints | RigidbodyConstraints.FreezeRotation : constraints & ~RigidbodyConstraints.FreezeRotation; }
        }
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        public float sleepThreshold { get; set; } = 0.005f;
        public float maxAngularVelocity { get; set; } = 7f;
        public float maxDepenetrationVelocity { get; set; } = 1E+32f;
        public int solverIterations { get; set; } = 6;
        public int solverVelocityIterations { get; set; } = 1;
        public Vector3 centerOfMass { get; set; }
        public Vector3 inertiaTensor { get; set; } = Vector3.one;

        public float linearDamping
        {
            get { return drag; }
            set { drag = value; }
        }

        public float angularDamping
        {
            get { return angularDrag; }
            set { angularDrag = value; }
        }

        public float mass
        {
            get { return m_Mass; }
            set { m_Mass = Math.Max(1E-07f, value); }
        }

        public bool isKinematic
        {
            get { return m_IsKinematic; }
            set
            {
                m_IsKinematic = value;
                if (value)
                {
                    m_Velocity = Vector3.zero;
                    m_AngularVelocity = Vector3.zero;
                    m_Touching.Clear();
                }
                else
                {
                    WakeUp();
                }
            }
        }

        public Vector3 velocity
        {
            get { return m_Velocity; }
            set
            {
                m_Velocity = value;
                if (value.sqrMagnitude > 0f)
                {
                    WakeUp();
                }
            }
        }

        public Vector3 linearVelocity
        {
            get { return velocity; }
            set { velocity = value; }
        }

        public Vector3 angularVelocity
        {
            get { return m_AngularVelocity; }
            set
            {
                m_AngularVelocity = value;
                if (value.sqrMagnitude > 0f)
                {
                    WakeUp();
                }
            }
        }

        public Vector3 position
        {
            get { return transform.position; }
            // Writes the transform at once, whereas in Unity the body's pose and its transform are
            // synced by the physics system.
            set { transform.position = value; }
        }

        public Quaternion rotation
        {
            get { return transform.rotation; }
            set { transform.rotation = value; }
        }

        public Vector3 worldCenterOfMass
        {
            get { return transform.TransformPoint(centerOfMass); }
        }

        public void MovePosition(Vector3 position)
        {
            // Moves the transform at once; in Unity, MovePosition takes effect in the next physics
            // step, and is smoothed when interpolation is on.
            transform.position = position;
            WakeUp();
        }

        public void MoveRotation(Quaternion rot)
        {
            transform.rotation = rot;
            WakeUp();
        }

        public void Sleep()
        {
            m_Sleeping = true;
            m_Velocity = Vector3.zero;
            m_AngularVelocity = Vector3.zero;
        }

        public void WakeUp()
        {
            m_Sleeping = false;
            m_SlowTime = 0f;
        }

        public bool IsSleeping()
        {
            return m_Sleeping;
        }

        public void AddForce(Vector3 force)
        {
            AddForce(force, ForceMode.Force);
        }

        public void AddForce(float x, float y, float z)
        {
            AddForce(new Vector3(x, y, z), ForceMode.Force);
        }

        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (m_IsKinematic)
            {
                return;
            }
            switch (mode)
            {
                case ForceMode.Force:
                    m_Force += force;
                    break;
                case ForceMode.Acceleration:
                    m_Force += force * m_Mass;
                    break;
                case ForceMode.Impulse:
                    m_Velocity += force / m_Mass;
                    break;
                case ForceMode.VelocityChange:
                    m_Velocity += force;
                    break;
            }
            WakeUp();
        }

        public void AddRelativeForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            AddForce(transform.TransformDirection(force), mode);
        }

        public void AddTorque(Vector3 torque)
        {
            AddTorque(torque, ForceMode.Force);
        }

        public void AddTorque(Vector3 torque, ForceMode mode)
        {
            if (m_IsKinematic)
            {
                return;
            }
            switch (mode)
            {
                case ForceMode.Force:
                    m_Torque += torque;
                    break;
                // Torque modes scale by mass here, where Unity uses the inertia tensor, so
                // Acceleration multiplies and Impulse divides by the mass alone.
                case ForceMode.Acceleration:
                    m_Torque += torque * m_Mass;
                    break;
                case ForceMode.Impulse:
                    m_AngularVelocity += torque / m_Mass;
                    break;
                case ForceMode.VelocityChange:
                    m_AngularVelocity += torque;
                    break;
            }
            WakeUp();
        }

        public void AddRelativeTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            AddTorque(transform.TransformDirection(torque), mode);
        }

        public void AddForceAtPosition(Vector3 force, Vector3 position)
        {
            AddForceAtPosition(force, position, ForceMode.Force);
        }

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode);
        }

        public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius)
        {
            AddExplosionForce(explosionForce, explosionPosition, explosionRadius, 0f, ForceMode.Force);
        }

        public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius, float upwardsModifier)
        {
            AddExplosionForce(explosionForce, explosionPosition, explosionRadius, upwardsModifier, ForceMode.Force);
        }

        public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius, float upwardsModifier, ForceMode mode)
        {
            // The push acts on the center of mass with no torque, while Unity applies it at the
            // closest point of the body's colliders; the distance is measured from the unshifted
            // explosionPosition, so with radius 5 a body 2 units away gets a falloff of 1 - 2/5 =
            // 0.6.
            Vector3 center = worldCenterOfMass;
            Vector3 origin = explosionPosition - Vector3.up * upwardsModifier;
            Vector3 dir = center - origin;
            float dist = (center - explosionPosition).magnitude;
            float falloff = 1f;
            if (explosionRadius > 0f)
            {
                if (dist > explosionRadius)
                {
                    return;
                }
                falloff = 1f - dist / explosionRadius;
            }
            if (dir.sqrMagnitude < 1E-12f)
            {
                dir = Vector3.up;
            }
            AddForce(dir.normalized * explosionForce * falloff, mode);
        }

        public Vector3 GetPointVelocity(Vector3 worldPoint)
        {
            return m_Velocity + Vector3.Cross(m_AngularVelocity, worldPoint - worldCenterOfMass);
        }

        public Vector3 GetRelativePointVelocity(Vector3 relativePoint)
        {
            return GetPointVelocity(transform.TransformPoint(relativePoint));
        }

        // Contacts end when the body leaves the simulation (its GameObject going inactive).
        protected internal override void OnStandInDisable()
        {
            m_Touching.Clear();
        }

        public void ResetCenterOfMass()
        {
            // Sets zero instead of recomputing from the attached colliders as Unity does;
            // ResetInertiaTensor likewise sets (1, 1, 1).
            centerOfMass = Vector3.zero;
        }

        public void ResetInertiaTensor()
        {
            inertiaTensor = Vector3.one;
        }
    }
}
