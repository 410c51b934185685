// Stand-in for UnityEngine's ScriptableObject (engine stand-in): data objects made with CreateInstance,
// which get their Awake and OnEnable at creation, and OnDisable/OnDestroy when destroyed.
using System;
using System.Reflection;

namespace UnityEngine
{
    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            return (T)CreateInstance(typeof(T));
        }

        public static ScriptableObject CreateInstance(Type type)
        {
            if (type == null || type.IsAbstract || !typeof(ScriptableObject).IsAssignableFrom(type))
            {
                Debug.LogError("Instance of " + type + " couldn't be created because it is not a ScriptableObject type.");
                return null;
            }
            ScriptableObject so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.StandInMessage("Awake");
            so.StandInMessage("OnEnable");
            return so;
        }

        public static ScriptableObject CreateInstance(string className)
        {
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                foreach (Type t in a.GetTypes())
                {
                    if (t.Name == className && typeof(ScriptableObject).IsAssignableFrom(t))
                    {
                        return CreateInstance(t);
                    }
                }
            }
            return null;
        }

        internal void StandInMessage(string message)
        {
            MethodInfo m = MonoBehaviour.FindMessage(GetType(), message, typeof(ScriptableObject));
            if (m == null)
            {
                return;
            }
            try
            {
                m.Invoke(this, m.GetParameters().Length == 0 ? null : new object[1]);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        protected internal override void OnStandInDestroyed()
        {
            StandInMessage("OnDisable");
            StandInMessage("OnDestroy");
        }
    }
}
