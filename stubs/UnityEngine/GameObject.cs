// Stand-in for UnityEngine's GameObject (engine stand-in): components, activation (Awake/OnEnable/OnDisable),
// layer, tag, scene membership, Find and SendMessage.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        // Every live GameObject in creation order (the stand-in's scene registry).
        internal static readonly List<GameObject> s_All = new List<GameObject>();

        internal readonly List<Component> m_Components = new List<Component>();
        internal bool m_ActiveSelf = true;
        internal Scene m_Scene;
        private Transform m_Transform;
        private string m_Tag = "Untagged";
        private int m_Layer;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, null)
        {
        }

        public GameObject(string name, params Type[] components) : this(name, true)
        {
            if (components != null)
            {
                foreach (Type t in components)
                {
                    AddComponent(t);
                }
            }
        }

        // Used by the cloner: a GameObject with its Transform only.
        internal GameObject(string name, bool withTransform)
        {
            this.name = name;
            m_Scene = SceneManager.GetActiveScene();
            m_Transform = new Transform();
            m_Transform.m_GameObject = this;
            m_Components.Add(m_Transform);
            s_All.Add(this);
        }

        public Transform transform
        {
            get { return m_Transform; }
        }

        public GameObject gameObject
        {
            get { return this; }
        }

        public int layer
        {
            get { return m_Layer; }
            set
            {
                if (value < 0 || value > 31)
                {
                    Debug.LogError("A game object can only be in one layer. The layer needs to be in the range [0...31]");
                    return;
                }
                m_Layer = value;
            }
        }

        public string tag
        {
            get { return m_Tag; }
            // Any non-empty string is stored, unlike Unity, which rejects a tag not defined in the
            // Tag Manager with an error.
            set { m_Tag = string.IsNullOrEmpty(value) ? "Untagged" : value; }
        }

        public bool isStatic { get; set; }

        public Scene scene
        {
            get { return m_Scene; }
        }

        public bool activeSelf
        {
            get { return m_ActiveSelf; }
        }

        public bool activeInHierarchy
        {
            get
            {
                if (m_Destroyed || !m_ActiveSelf)
                {
                    return false;
                }
                Transform p = m_Transform.m_Parent;
                return p is null || p.gameObject.activeInHierarchy;
            }
        }

        public bool CompareTag(string tag)
        {
            return m_Tag == tag;
        }

        public void SetActive(bool value)
        {
            if (m_Destroyed || m_ActiveSelf == value)
            {
                return;
            }
            bool wasActive = activeInHierarchy;
            m_ActiveSelf = value;
            bool isActive = activeInHierarchy;
            if (!wasActive && isActive)
            {
                ActivateHierarchy();
            }
            else if (wasActive && !isActive)
            {
                DeactivateHierarchy();
            }
        }

        // Runs Awake (first time) and OnEnable for every component of this now-active object and its active children.
        internal void ActivateHierarchy()
        {
            if (m_Destroyed || !activeInHierarchy)
            {
                return;
            }
            foreach (Component c in m_Components.ToArray())
            {
                if (!c.m_Destroyed && activeInHierarchy)
                {
                    c.StandInActivate();
                }
            }
            foreach (Transform child in m_Transform.m_Children.ToArray())
            {
                if (activeInHierarchy)
                {
                    child.gameObject.ActivateHierarchy();
                }
            }
        }

        // Runs OnDisable for every enabled component of this now-inactive object and of its children that were active.
        internal void DeactivateHierarchy()
        {
            if (m_Destroyed)
            {
                return;
            }
            foreach (Component c in m_Components.ToArray())
            {
                if (!c.m_Destroyed)
                {
                    c.StandInDeactivate();
                }
            }
            foreach (Transform child in m_Transform.m_Children.ToArray())
            {
                if (child.gameObject.m_ActiveSelf)
                {
                    child.gameObject.DeactivateHierarchy();
                }
            }
        }

        internal void SetSceneRecursive(Scene s)
        {
            m_Scene = s;
            foreach (Transform child in m_Transform.m_Children)
            {
                child.gameObject.SetSceneRecursive(s);
            }
        }

        internal void DestroyHierarchy()
        {
            if (m_Destroyed)
            {
                return;
            }
            if (activeInHierarchy)
            {
                DeactivateHierarchy();
            }
            DestroyComponentsRecursive();
            Transform parent = m_Transform.m_Parent;
            if (!(parent is null))
            {
                parent.m_Children.Remove(m_Transform);
                m_Transform.m_Parent = null;
            }
        }

        private void DestroyComponentsRecursive()
        {
            foreach (Transform child in m_Transform.m_Children.ToArray())
            {
                child.gameObject.DestroyComponentsRecursive();
            }
            for (int i = m_Components.Count - 1; i >= 0; i--)
            {
                Component c = m_Components[i];
                if (!c.m_Destroyed)
                {
                    c.StandInDestroy();
                }
            }
            m_Destroyed = true;
            s_All.Remove(this);
            OnStandInDestroyed();
        }

        // ---- Components ----

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            if (m_Destroyed)
            {
                return null;
            }
            if (componentType == typeof(Transform))
            {
                return m_Transform;
            }
            if (componentType.IsAbstract || !typeof(Component).IsAssignableFrom(componentType))
            {
                Debug.LogError("AddComponent asking for invalid type " + componentType);
                return null;
            }
            if (componentType.IsDefined(typeof(DisallowMultipleComponent), true))
            {
                foreach (Component existing in m_Components)
                {
                    if (!existing.m_Destroyed && existing.GetType() == componentType)
                    {
                        Debug.LogWarning("The component " + componentType.Name + " can't be added because " + name + " already contains the same component.");
                        return null;
                    }
                }
            }
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (Type t in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                {
                    if (t != null && GetComponent(t) is null)
                    {
                        AddComponent(t);
                    }
                }
            }
            Component c = (Component)Activator.CreateInstance(componentType, true);
            c.m_GameObject = this;
            m_Components.Add(c);
            if (activeInHierarchy)
            {
                c.StandInActivate();
            }
            return c;
        }

        // Attaches a component made by the cloner without running Awake yet.
        internal void AttachClonedComponent(Component c)
        {
            c.m_GameObject = this;
            m_Components.Add(c);
        }

        public T GetComponent<T>()
        {
            return (T)(object)GetComponent(typeof(T));
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components)
            {
                if (!c.m_Destroyed && type.IsInstanceOfType(c))
                {
                    return c;
                }
            }
            return null;
        }

        public Component GetComponent(string type)
        {
            foreach (Component c in m_Components)
            {
                if (!c.m_Destroyed && c.GetType().Name == type)
                {
                    return c;
                }
            }
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public bool TryGetComponent(Type type, out Component component)
        {
            component = GetComponent(type);
            return !(component is null);
        }

        public T[] GetComponents<T>()
        {
            List<T> list = new List<T>();
            GetComponents(list);
            return list.ToArray();
        }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (Component c in m_Components)
            {
                if (!c.m_Destroyed && c is T t)
                {
                    results.Add(t);
                }
            }
        }

        public Component[] GetComponents(Type type)
        {
            List<Component> list = new List<Component>();
            foreach (Component c in m_Components)
            {
                if (!c.m_Destroyed && type.IsInstanceOfType(c))
                {
                    list.Add(c);
                }
            }
            return list.ToArray();
        }

        public T GetComponentInChildren<T>()
        {
            return GetComponentInChildren<T>(false);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        }

        public Component GetComponentInChildren(Type type)
        {
            return GetComponentInChildren(type, false);
        }

        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            if (includeInactive || activeInHierarchy)
            {
                Component c = GetComponent(type);
                if (!(c is null))
                {
                    return c;
                }
            }
            foreach (Transform child in m_Transform.m_Children)
            {
                Component c = child.gameObject.GetComponentInChildren(type, includeInactive);
                if (!(c is null))
                {
                    return c;
                }
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>()
        {
            return GetComponentsInChildren<T>(false);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> list = new List<T>();
            GetComponentsInChildren(includeInactive, list);
            return list.ToArray();
        }

        public void GetComponentsInChildren<T>(List<T> results)
        {
            GetComponentsInChildren(false, results);
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            CollectInChildren(includeInactive, results);
        }

        private void CollectInChildren<T>(bool includeInactive, List<T> results)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return;
            }
            foreach (Component c in m_Components)
            {
                if (!c.m_Destroyed && c is T t)
                {
                    results.Add(t);
                }
            }
            foreach (Transform child in m_Transform.m_Children)
            {
                child.gameObject.CollectInChildren(includeInactive, results);
            }
        }

        public Component[] GetComponentsInChildren(Type type)
        {
            return GetComponentsInChildren(type, false);
        }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            List<Component> list = new List<Component>();
            foreach (Component c in GetComponentsInChildren<Component>(includeInactive))
            {
                if (type.IsInstanceOfType(c))
                {
                    list.Add(c);
                }
            }
            return list.ToArray();
        }

        public T GetComponentInParent<T>()
        {
            return GetComponentInParent<T>(false);
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            return (T)(object)GetComponentInParent(typeof(T), includeInactive);
        }

        public Component GetComponentInParent(Type type)
        {
            return GetComponentInParent(type, false);
        }

        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            for (Transform t = m_Transform; !(t is null); t = t.m_Parent)
            {
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    Component c = t.gameObject.GetComponent(type);
                    if (!(c is null))
                    {
                        return c;
                    }
                }
            }
            return null;
        }

        public T[] GetComponentsInParent<T>()
        {
            return GetComponentsInParent<T>(false);
        }

        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            List<T> list = new List<T>();
            for (Transform t = m_Transform; !(t is null); t = t.m_Parent)
            {
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    foreach (Component c in t.gameObject.m_Components)
                    {
                        if (!c.m_Destroyed && c is T x)
                        {
                            list.Add(x);
                        }
                    }
                }
            }
            return list.ToArray();
        }

        // ---- Messages ----

        public void SendMessage(string methodName)
        {
            SendMessage(methodName, null, SendMessageOptions.RequireReceiver);
        }

        public void SendMessage(string methodName, object value)
        {
            SendMessage(methodName, value, SendMessageOptions.RequireReceiver);
        }

        public void SendMessage(string methodName, SendMessageOptions options)
        {
            SendMessage(methodName, null, options);
        }

        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            bool received = false;
            foreach (Component c in m_Components.ToArray())
            {
                if (c is MonoBehaviour mb && !c.m_Destroyed)
                {
                    received |= mb.StandInInvokeByName(methodName, value);
                }
            }
            if (!received && options == SendMessageOptions.RequireReceiver)
            {
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
            }
        }

        public void BroadcastMessage(string methodName, object parameter = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            // The options argument is ignored and every call passes DontRequireReceiver. So
            // nothing is logged when no object in the hierarchy handles the message, unlike Unity,
            // which logs an error under RequireReceiver.
            SendMessage(methodName, parameter, SendMessageOptions.DontRequireReceiver);
            foreach (Transform child in m_Transform.m_Children.ToArray())
            {
                child.gameObject.BroadcastMessage(methodName, parameter, SendMessageOptions.DontRequireReceiver);
            }
        }

        // ---- Find ----

        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            string path = name.TrimStart('/');
            string first = path;
            string rest = null;
            int slash = path.IndexOf('/');
            if (slash >= 0)
            {
                first = path.Substring(0, slash);
                rest = path.Substring(slash + 1);
            }
            foreach (GameObject go in s_All.ToArray())
            {
                if (go.m_Destroyed || !go.activeInHierarchy)
                {
                    continue;
                }
                if (rest == null)
                {
                    if (go.name == name)
                    {
                        return go;
                    }
                }
                else if (go.name == first && (!name.StartsWith("/") || go.transform.m_Parent is null))
                {
                    Transform t = go.transform.Find(rest);
                    if (!(t is null) && t.gameObject.activeInHierarchy)
                    {
                        return t.gameObject;
                    }
                }
            }
            return null;
        }

        public static GameObject FindWithTag(string tag)
        {
            return FindGameObjectWithTag(tag);
        }

        public static GameObject FindGameObjectWithTag(string tag)
        {
            // A tag that is not defined just matches nothing and gives null in this stub, unlike
            // Unity, which throws for an undefined tag.
            foreach (GameObject go in s_All)
            {
                if (!go.m_Destroyed && go.activeInHierarchy && go.m_Tag == tag)
                {
                    return go;
                }
            }
            return null;
        }

        public static GameObject[] FindGameObjectsWithTag(string tag)
        {
            List<GameObject> list = new List<GameObject>();
            // A tag that is not defined gives an empty array here, unlike Unity, which throws for
            // an undefined tag.
            foreach (GameObject go in s_All)
            {
                if (!go.m_Destroyed && go.activeInHierarchy && go.m_Tag == tag)
                {
                    list.Add(go);
                }
            }
            return list.ToArray();
        }
    }

    public enum SendMessageOptions
    {
        RequireReceiver = 0,
        DontRequireReceiver = 1
    }
}
