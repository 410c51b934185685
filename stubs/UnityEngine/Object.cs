// Stand-in for UnityEngine.Object (engine stand-in): identity, names, hide flags, Unity's null semantics
// (a destroyed object compares equal to null), Instantiate as a deep copy, Destroy at frame end,
// DontDestroyOnLoad and FindObjectOfType(s).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Object
    {
        private static int s_NextInstanceId;

        private readonly int m_InstanceID;
        private string m_Name = string.Empty;
        internal bool m_Destroyed;

        public Object()
        {
            m_InstanceID = ++s_NextInstanceId;
        }

        public virtual string name
        {
            get { return m_Name; }
            set { m_Name = value ?? string.Empty; }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID()
        {
            return m_InstanceID;
        }

        public override int GetHashCode()
        {
            return m_InstanceID;
        }

        public override bool Equals(object other)
        {
            // Two live references compare by identity; a destroyed object also equals null, as in Unity.
            if (other is Object o)
            {
                // Two distinct destroyed objects are unequal here, because only their references
                // are compared, while Unity's Equals, like its == operator, treats both as null
                // and returns true.
                return ReferenceEquals(this, o);
            }
            return other == null && m_Destroyed;
        }

        public override string ToString()
        {
            if (m_Destroyed)
            {
                return "null";
            }
            return name + " (" + GetType().FullName + ")";
        }

        private static bool IsNullOrDestroyed(Object o)
        {
            return o is null || o.m_Destroyed;
        }

        private static bool CompareBaseObjects(Object a, Object b)
        {
            bool aNull = IsNullOrDestroyed(a);
            bool bNull = IsNullOrDestroyed(b);
            if (aNull || bNull)
            {
                return aNull && bNull;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator ==(Object x, Object y)
        {
            return CompareBaseObjects(x, y);
        }

        public static bool operator !=(Object x, Object y)
        {
            return !CompareBaseObjects(x, y);
        }

        public static implicit operator bool(Object exists)
        {
            return !IsNullOrDestroyed(exists);
        }

        // Stand-in hook: called on the copy after Instantiate copied the fields of `source` into it.
        protected internal virtual void OnStandInCloned(Object source)
        {
        }

        // Stand-in hook: called once when the object is really destroyed (after OnDisable/OnDestroy).
        protected internal virtual void OnStandInDestroyed()
        {
        }

        internal Object StandInShallowClone()
        {
            Object copy = (Object)MemberwiseClone();
            typeof(Object).GetField("m_InstanceID", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(copy, ++s_NextInstanceId);
            return copy;
        }

        // ---- Destroy ----

        public static void Destroy(Object obj)
        {
            Destroy(obj, 0f);
        }

        public static void Destroy(Object obj, float t)
        {
            if (IsNullOrDestroyed(obj))
            {
                return;
            }
            EngineLoop.ScheduleDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj)
        {
            DestroyImmediate(obj, false);
        }

        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsNullOrDestroyed(obj))
            {
                return;
            }
            // The allowDestroyingAssets argument is ignored here, so an asset is destroyed like
            // any other object. Unity refuses to destroy an asset unless this argument is true.
            DestroyNow(obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (IsNullOrDestroyed(obj))
            {
                return;
            }
            if (obj is GameObject go)
            {
                go.DestroyHierarchy();
            }
            else if (obj is Component c)
            {
                if (c is Transform)
                {
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    return;
                }
                c.DestroyComponent();
            }
            else
            {
                obj.m_Destroyed = true;
                obj.OnStandInDestroyed();
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            if (IsNullOrDestroyed(target))
            {
                return;
            }
            GameObject go = target as GameObject;
            if (go is null && target is Component c)
            {
                go = c.gameObject;
            }
            if (go is null)
            {
                return;
            }
            // The stub moves the whole root hierarchy, even when the target sits on a child
            // object. Unity only accepts a root object or a component on one, and logs a warning
            // for a child instead of moving anything.
            Transform root = go.transform.root;
            root.gameObject.SetSceneRecursive(SceneManagement.SceneManager.DontDestroyOnLoadScene);
        }

        // ---- Find ----

        public static T FindObjectOfType<T>() where T : Object
        {
            return (T)FindObjectOfType(typeof(T), false);
        }

        public static T FindObjectOfType<T>(bool includeInactive) where T : Object
        {
            return (T)FindObjectOfType(typeof(T), includeInactive);
        }

        public static Object FindObjectOfType(Type type)
        {
            return FindObjectOfType(type, false);
        }

        public static Object FindObjectOfType(Type type, bool includeInactive)
        {
            List<Object> found = FindAll(type, includeInactive, true);
            return found.Count > 0 ? found[0] : null;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return FindObjectsOfType<T>(false);
        }

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            List<Object> found = FindAll(typeof(T), includeInactive, false);
            T[] result = new T[found.Count];
            for (int i = 0; i < found.Count; i++)
            {
                result[i] = (T)found[i];
            }
            return result;
        }

        public static Object[] FindObjectsOfType(Type type)
        {
            return FindObjectsOfType(type, false);
        }

        public static Object[] FindObjectsOfType(Type type, bool includeInactive)
        {
            return FindAll(type, includeInactive, false).ToArray();
        }

        internal static List<Object> FindAll(Type type, bool includeInactive, bool firstOnly)
        {
            List<Object> found = new List<Object>();
            foreach (GameObject go in GameObject.s_All)
            {
                if (go.m_Destroyed || (!includeInactive && !go.activeInHierarchy))
                {
                    continue;
                }
                if (type.IsInstanceOfType(go))
                {
                    found.Add(go);
                }
                else
                {
                    foreach (Component c in go.m_Components)
                    {
                        if (!c.m_Destroyed && type.IsInstanceOfType(c))
                        {
                            found.Add(c);
                            if (firstOnly)
                            {
                                return found;
                            }
                        }
                    }
                }
                if (firstOnly && found.Count > 0)
                {
                    return found;
                }
            }
            return found;
        }

        // ---- Instantiate ----

        public static Object Instantiate(Object original)
        {
            return StandInClone.Instantiate(original, null, false, false, Vector3.zero, Quaternion.identity);
        }

        public static Object Instantiate(Object original, Transform parent)
        {
            return StandInClone.Instantiate(original, parent, false, false, Vector3.zero, Quaternion.identity);
        }

        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace)
        {
            return StandInClone.Instantiate(original, parent, instantiateInWorldSpace, false, Vector3.zero, Quaternion.identity);
        }

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
        {
            return StandInClone.Instantiate(original, null, false, true, position, rotation);
        }

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent)
        {
            return StandInClone.Instantiate(original, parent, false, true, position, rotation);
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Instantiate((Object)original);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)Instantiate((Object)original, parent);
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return (T)Instantiate((Object)original, parent, worldPositionStays);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Instantiate((Object)original, position, rotation);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return (T)Instantiate((Object)original, position, rotation, parent);
        }
    }
}
