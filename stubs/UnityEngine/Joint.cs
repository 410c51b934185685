// Stand-in for UnityEngine's Joint, FixedJoint, CharacterJoint and ConfigurableJoint (engine stand-in): the
// settings are kept, and while a joint lives its body is held at the connected body's anchor in each fixed step.
using System;

namespace UnityEngine
{
    public enum ConfigurableJointMotion
    {
        Locked = 0,
        Limited = 1,
        Free = 2
    }

    public enum RotationDriveMode
    {
        XYAndZ = 0,
        Slerp = 1
    }

    public enum JointProjectionMode
    {
        None = 0,
        PositionAndRotation = 1
    }

    [Serializable]
    public partial struct SoftJointLimit
    {
        public float limit { get; set; }
        public float bounciness { get; set; }
        public float contactDistance { get; set; }
    }

    [Serializable]
    public partial struct SoftJointLimitSpring
    {
        public float spring { get; set; }
        public float damper { get; set; }
    }

    [Serializable]
    public partial struct JointDrive
    {
        public float positionSpring { get; set; }
        public float positionDamper { get; set; }
        public float maximumForce { get; set; }
    }

    public partial class Joint : Component
    {
        private Rigidbody m_ConnectedBody;
        private bool m_Configured;

        public Rigidbody connectedBody
        {
            get { return m_ConnectedBody; }
            set
            {
                m_ConnectedBody = value;
                m_Configured = false;
            }
        }

        public Vector3 anchor { get; set; }
        public Vector3 connectedAnchor { get; set; }
        public Vector3 axis { get; set; } = Vector3.right;
        public bool autoConfigureConnectedAnchor { get; set; } = true;
        public float breakForce { get; set; } = float.PositiveInfinity;
        public float breakTorque { get; set; } = float.PositiveInfinity;
        public bool enableCollision { get; set; }
        public bool enablePreprocessing { get; set; } = true;
        public float massScale { get; set; } = 1f;
        public float connectedMassScale { get; set; } = 1f;

        public Vector3 currentForce
        {
            // Always zero in this stub, unlike Unity, where it reports the force the joint applied
            // in the last physics step.
            get { return Vector3.zero; }
        }

        public Vector3 currentTorque
        {
            // Always zero in this stub, unlike Unity, where it reports the torque the joint
            // applied in the last physics step.
            get { return Vector3.zero; }
        }

        // Works out connectedAnchor from the current pose the first step after connectedBody is set.
        internal void StandInConfigure()
        {
            if (m_Configured || m_Destroyed || m_ConnectedBody == null)
            {
                return;
            }
            m_Configured = true;
            if (autoConfigureConnectedAnchor)
            {
                connectedAnchor = m_ConnectedBody.transform.InverseTransformPoint(transform.TransformPoint(anchor));
            }
        }

        // Keeps the body's anchor on the connected body's anchor (position only).
        internal void StandInHold()
        {
            if (m_Destroyed || m_ConnectedBody == null || !gameObject.activeInHierarchy)
            {
                return;
            }
            Rigidbody own = GetComponent<Rigidbody>();
            if (own == null || own.isKinematic)
            {
                return;
            }
            Vector3 target = m_ConnectedBody.transform.TransformPoint(connectedAnchor);
            Vector3 current = transform.TransformPoint(anchor);
            Vector3 correction = target - current;
            if (correction.sqrMagnitude > 1E-10f)
            {
                transform.position += correction;
            }
            if (!m_ConnectedBody.isKinematic && m_ConnectedBody.IsSleeping() != own.IsSleeping())
            {
                own.WakeUp();
                m_ConnectedBody.WakeUp();
            }
            own.m_Velocity = Vector3.Lerp(own.m_Velocity, m_ConnectedBody.m_Velocity, 0.5f);
        }
    }

    public partial class FixedJoint : Joint
    {
    }

    public partial class CharacterJoint : Joint
    {
        public Vector3 swingAxis { get; set; } = Vector3.up;
        public SoftJointLimitSpring twistLimitSpring { get; set; }
        public SoftJointLimitSpring swingLimitSpring { get; set; }
        public SoftJointLimit lowTwistLimit { get; set; }
        public SoftJointLimit highTwistLimit { get; set; }
        public SoftJointLimit swing1Limit { get; set; }
        public SoftJointLimit swing2Limit { get; set; }
        public bool enableProjection { get; set; }
        public float projectionDistance { get; set; } = 0.1f;
        public float projectionAngle { get; set; } = 180f;
    }

    public partial class ConfigurableJoint : Joint
    {
        public Vector3 secondaryAxis { get; set; } = Vector3.up;
        public ConfigurableJointMotion xMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion yMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion zMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularXMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularYMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularZMotion { get; set; } = ConfigurableJointMotion.Free;
        public SoftJointLimit linearLimit { get; set; }
        public SoftJointLimit lowAngularXLimit { get; set; }
        public SoftJointLimit highAngularXLimit { get; set; }
        public SoftJointLimit angularYLimit { get; set; }
        public SoftJointLimit angularZLimit { get; set; }
        public JointDrive xDrive { get; set; }
        public JointDrive yDrive { get; set; }
        public JointDrive zDrive { get; set; }
        public JointDrive angularXDrive { get; set; }
        public JointDrive angularYZDrive { get; set; }
        public JointDrive slerpDrive { get; set; }
        public RotationDriveMode rotationDriveMode { get; set; }
        public JointProjectionMode projectionMode { get; set; }
        public float projectionDistance { get; set; } = 0.1f;
        public float projectionAngle { get; set; } = 180f;
        public bool configuredInWorldSpace { get; set; }
        public bool swapBodies { get; set; }
        public Quaternion targetRotation { get; set; } = Quaternion.identity;
        public Vector3 targetPosition { get; set; }
        public Vector3 targetVelocity { get; set; }
        public Vector3 targetAngularVelocity { get; set; }
    }
}
