// Stand-in for UnityEngine's MonoBehaviour (engine stand-in): Unity messages found by reflection (private too),
// coroutines, Invoke and print.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public partial class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<Type, Dictionary<string, MethodInfo>> s_Messages = new Dictionary<Type, Dictionary<string, MethodInfo>>();

        internal readonly List<Coroutine> m_Coroutines = new List<Coroutine>();
        internal readonly List<StandInInvoke> m_Invokes = new List<StandInInvoke>();

        public bool useGUILayout { get; set; } = true;

        public static void print(object message)
        {
            Debug.Log(message);
        }

        // ---- Messages ----

        internal static MethodInfo FindMessage(Type type, string message)
        {
            return FindMessage(type, message, typeof(MonoBehaviour));
        }

        // Finds a Unity message method declared between `type` and `stopAt` (exclusive), private ones too.
        internal static MethodInfo FindMessage(Type type, string message, Type stopAt)
        {
            Dictionary<string, MethodInfo> map;
            lock (s_Messages)
            {
                if (!s_Messages.TryGetValue(type, out map))
                {
                    map = new Dictionary<string, MethodInfo>();
                    s_Messages[type] = map;
                }
                if (map.TryGetValue(message, out MethodInfo cached))
                {
                    return cached;
                }
                MethodInfo found = null;
                for (Type t = type; t != null && t != stopAt; t = t.BaseType)
                {
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (m.Name == message && !m.IsGenericMethodDefinition && m.GetParameters().Length <= 1)
                        {
                            if (found == null || m.GetParameters().Length > found.GetParameters().Length)
                            {
                                found = m;
                            }
                        }
                    }
                    if (found != null)
                    {
                        break;
                    }
                }
                map[message] = found;
                return found;
            }
        }

        internal bool StandInHasMessage(string message)
        {
            return FindMessage(GetType(), message) != null;
        }

        internal override void StandInMessage(string message, object argument)
        {
            StandInInvokeByName(message, argument);
        }

        // Calls the named method (no parameter, or one taking `argument`); exceptions are logged as Unity does.
        internal bool StandInInvokeByName(string methodName, object argument)
        {
            MethodInfo m = FindMessage(GetType(), methodName);
            if (m == null)
            {
                return false;
            }
            object[] args = m.GetParameters().Length == 1 ? new[] { argument } : null;
            try
            {
                object result = m.Invoke(this, args);
                if (result is IEnumerator routine && !m_Destroyed)
                {
                    StartCoroutine(routine);
                }
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, this);
            }
            catch (Exception e)
            {
                Debug.LogException(e, this);
            }
            return true;
        }

        internal override void StandInDeactivate()
        {
            base.StandInDeactivate();
            // A GameObject going inactive stops its coroutines and invokes.
            StopAllCoroutines();
        }

        internal override void StandInDisableOnly()
        {
            base.StandInDeactivate();
        }

        internal override void StandInDestroy()
        {
            base.StandInDestroy();
            StopAllCoroutines();
            m_Invokes.Clear();
        }

        // ---- Coroutines ----

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                throw new NullReferenceException("routine is null");
            }
            if (m_Destroyed || m_GameObject is null || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            Coroutine co = new Coroutine(this, routine);
            m_Coroutines.Add(co);
            EngineLoop.AddCoroutine(co);
            co.Step();
            return co;
        }

        public Coroutine StartCoroutine(string methodName)
        {
            return StartCoroutine(methodName, null);
        }

        public Coroutine StartCoroutine(string methodName, object value)
        {
            MethodInfo m = FindMessage(GetType(), methodName);
            if (m == null)
            {
                Debug.LogError("Coroutine '" + methodName + "' couldn't be started!");
                return null;
            }
            object[] args = m.GetParameters().Length == 1 ? new[] { value } : null;
            IEnumerator routine = m.Invoke(this, args) as IEnumerator;
            if (routine == null)
            {
                return null;
            }
            Coroutine co = StartCoroutine(routine);
            if (co != null)
            {
                co.m_MethodName = methodName;
            }
            return co;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null)
            {
                routine.Stop();
            }
        }

        public void StopCoroutine(IEnumerator routine)
        {
            foreach (Coroutine co in m_Coroutines.ToArray())
            {
                if (co.m_Routine == routine)
                {
                    co.Stop();
                }
            }
        }

        public void StopCoroutine(string methodName)
        {
            foreach (Coroutine co in m_Coroutines.ToArray())
            {
                if (co.m_MethodName == methodName)
                {
                    co.Stop();
                }
            }
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine co in m_Coroutines.ToArray())
            {
                co.Stop();
            }
            m_Coroutines.Clear();
        }

        // ---- Invoke ----

        public void Invoke(string methodName, float time)
        {
            m_Invokes.Add(new StandInInvoke { methodName = methodName, dueTime = Time.time + Math.Max(0f, time), repeatRate = -1f });
            EngineLoop.AddInvoker(this);
        }

        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            // The repeat rate is not checked in this stub. Unity throws a UnityException for any
            // rate at or below 0.00001 other than zero. Here, any rate not above zero gives a
            // one-time invoke, because RunDueInvokes removes it after its first run.
            m_Invokes.Add(new StandInInvoke { methodName = methodName, dueTime = Time.time + Math.Max(0f, time), repeatRate = repeatRate });
            EngineLoop.AddInvoker(this);
        }

        public void CancelInvoke()
        {
            m_Invokes.Clear();
        }

        public void CancelInvoke(string methodName)
        {
            m_Invokes.RemoveAll(i => i.methodName == methodName);
        }

        public bool IsInvoking()
        {
            return m_Invokes.Count > 0;
        }

        public bool IsInvoking(string methodName)
        {
            return m_Invokes.Exists(i => i.methodName == methodName);
        }

        // Runs the invokes that are due; called by the frame loop.
        internal void RunDueInvokes()
        {
            foreach (StandInInvoke inv in m_Invokes.ToArray())
            {
                if (m_Destroyed)
                {
                    return;
                }
                if (!m_Invokes.Contains(inv) || Time.time < inv.dueTime || !m_GameObject.activeInHierarchy)
                {
                    continue;
                }
                if (inv.repeatRate > 0f)
                {
                    inv.dueTime += inv.repeatRate;
                }
                else
                {
                    m_Invokes.Remove(inv);
                }
                StandInInvokeByName(inv.methodName, null);
            }
        }
    }

    internal sealed class StandInInvoke
    {
        public string methodName;
        public float dueTime;
        public float repeatRate;
    }
}
