// Stand-in for UnityEngine's Component and Behaviour (engine stand-in): the link to the GameObject and
// Transform, component look-ups, and the lifecycle state (awake, enabled, started) the frame loop uses.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Component : Object
    {
        internal GameObject m_GameObject;
        internal bool m_Awoken;
        internal bool m_EnabledActive;
        internal bool m_Started;

        public GameObject gameObject
        {
            get { return m_GameObject; }
        }

        /// <summary>
        /// A component here may have no GameObject, and then transform is null and name falls back
        /// to the component's own; in Unity every component is attached to a GameObject, so both
        /// always come from it.
        /// </summary>
        public Transform transform
        {
            get { return m_GameObject is null ? null : m_GameObject.transform; }
        }

        public override string name
        {
            get { return m_GameObject is null ? base.name : m_GameObject.name; }
            set
            {
                if (m_GameObject is null)
                {
                    base.name = value;
                }
                else
                {
                    m_GameObject.name = value;
                }
            }
        }

        public string tag
        {
            get { return m_GameObject.tag; }
            set { m_GameObject.tag = value; }
        }

        public bool CompareTag(string tag)
        {
            return m_GameObject.CompareTag(tag);
        }

        // Whether this component counts as enabled (Behaviour, Collider and Renderer override it).
        internal virtual bool StandInEnabled
        {
            get { return true; }
        }

        // Stand-in hooks for engine components written elsewhere (called at Awake, OnEnable and OnDisable time).
        protected internal virtual void OnStandInAwake()
        {
        }

        protected internal virtual void OnStandInEnable()
        {
        }

        protected internal virtual void OnStandInDisable()
        {
        }

        // Unity message dispatch: MonoBehaviour finds the method by reflection; engine components ignore it.
        internal virtual void StandInMessage(string message, object argument)
        {
        }

        internal void StandInActivate()
        {
            if (m_Destroyed || m_GameObject is null || !m_GameObject.activeInHierarchy)
            {
                return;
            }
            if (!m_Awoken)
            {
                m_Awoken = true;
                EngineLoop.Register(this);
                OnStandInAwake();
                StandInMessage("Awake", null);
                if (m_Destroyed || !m_GameObject.activeInHierarchy)
                {
                    return;
                }
            }
            if (StandInEnabled && !m_EnabledActive)
            {
                m_EnabledActive = true;
                OnStandInEnable();
                StandInMessage("OnEnable", null);
            }
        }

        internal virtual void StandInDeactivate()
        {
            if (m_EnabledActive)
            {
                m_EnabledActive = false;
                StandInMessage("OnDisable", null);
                OnStandInDisable();
            }
        }

        internal virtual void StandInDestroy()
        {
            if (m_Destroyed)
            {
                return;
            }
            StandInDeactivate();
            if (m_Awoken)
            {
                StandInMessage("OnDestroy", null);
            }
            m_Destroyed = true;
            EngineLoop.Unregister(this);
            OnStandInDestroyed();
        }

        internal void DestroyComponent()
        {
            StandInDestroy();
            if (!(m_GameObject is null))
            {
                m_GameObject.m_Components.Remove(this);
            }
        }

        // ---- Look-ups forwarded to the GameObject ----

        public T GetComponent<T>() { return m_GameObject.GetComponent<T>(); }
        public Component GetComponent(Type type) { return m_GameObject.GetComponent(type); }
        public Component GetComponent(string type) { return m_GameObject.GetComponent(type); }
        public bool TryGetComponent<T>(out T component) { return m_GameObject.TryGetComponent(out component); }
        public bool TryGetComponent(Type type, out Component component) { return m_GameObject.TryGetComponent(type, out component); }
        public T[] GetComponents<T>() { return m_GameObject.GetComponents<T>(); }
        public void GetComponents<T>(List<T> results) { m_GameObject.GetComponents(results); }
        public Component[] GetComponents(Type type) { return m_GameObject.GetComponents(type); }
        public T GetComponentInChildren<T>() { return m_GameObject.GetComponentInChildren<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive) { return m_GameObject.GetComponentInChildren<T>(includeInactive); }
        public Component GetComponentInChildren(Type t) { return m_GameObject.GetComponentInChildren(t); }
        public Component GetComponentInChildren(Type t, bool includeInactive) { return m_GameObject.GetComponentInChildren(t, includeInactive); }
        public T[] GetComponentsInChildren<T>() { return m_GameObject.GetComponentsInChildren<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return m_GameObject.GetComponentsInChildren<T>(includeInactive); }
        public void GetComponentsInChildren<T>(List<T> results) { m_GameObject.GetComponentsInChildren(results); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { m_GameObject.GetComponentsInChildren(includeInactive, results); }
        public Component[] GetComponentsInChildren(Type t) { return m_GameObject.GetComponentsInChildren(t); }
        public Component[] GetComponentsInChildren(Type t, bool includeInactive) { return m_GameObject.GetComponentsInChildren(t, includeInactive); }
        public T GetComponentInParent<T>() { return m_GameObject.GetComponentInParent<T>(); }
        public T GetComponentInParent<T>(bool includeInactive) { return m_GameObject.GetComponentInParent<T>(includeInactive); }
        public Component GetComponentInParent(Type t) { return m_GameObject.GetComponentInParent(t); }
        public Component GetComponentInParent(Type t, bool includeInactive) { return m_GameObject.GetComponentInParent(t, includeInactive); }
        public T[] GetComponentsInParent<T>() { return m_GameObject.GetComponentsInParent<T>(); }
        public T[] GetComponentsInParent<T>(bool includeInactive) { return m_GameObject.GetComponentsInParent<T>(includeInactive); }

        public void SendMessage(string methodName) { m_GameObject.SendMessage(methodName); }
        public void SendMessage(string methodName, object value) { m_GameObject.SendMessage(methodName, value); }
        public void SendMessage(string methodName, object value, SendMessageOptions options) { m_GameObject.SendMessage(methodName, value, options); }
        public void SendMessage(string methodName, SendMessageOptions options) { m_GameObject.SendMessage(methodName, options); }
        public void BroadcastMessage(string methodName, object parameter = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) { m_GameObject.BroadcastMessage(methodName, parameter, options); }
    }

    public partial class Behaviour : Component
    {
        internal bool m_Enabled = true;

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
                if (m_Destroyed || m_GameObject is null || !m_Awoken)
                {
                    return;
                }
                if (value)
                {
                    StandInActivate();
                }
                else
                {
                    StandInDisableOnly();
                }
            }
        }

        public bool isActiveAndEnabled
        {
            get { return !m_Destroyed && m_EnabledActive; }
        }

        internal override bool StandInEnabled
        {
            get { return m_Enabled; }
        }

        // enabled = false: OnDisable without the GameObject going inactive (coroutines keep running).
        internal virtual void StandInDisableOnly()
        {
            base.StandInDeactivate();
        }
    }
}
