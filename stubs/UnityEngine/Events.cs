// Stand-in for UnityEngine.Events (engine stand-in): UnityAction delegates and UnityEvent with runtime listeners.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);
    public delegate void UnityAction<T0, T1, T2, T3>(T0 arg0, T1 arg1, T2 arg2, T3 arg3);

    [Serializable]
    public partial class UnityEvent
    {
        private readonly List<UnityAction> m_Listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) { m_Listeners.Add(call); }
        /// <summary>
        /// List.Remove drops only the first equal delegate, while Unity removes every runtime
        /// listener with the same target and method.
        /// </summary>
        public void RemoveListener(UnityAction call) { m_Listeners.Remove(call); }
        public void RemoveAllListeners() { m_Listeners.Clear(); }

        /// <summary>
        /// Only listeners added through AddListener run here, unlike Unity, which also runs
        /// persistent listeners set up in the Inspector.
        /// </summary>
        public void Invoke()
        {
            foreach (UnityAction a in m_Listeners.ToArray())
            {
                a();
            }
        }
    }

    [Serializable]
    public partial class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> m_Listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) { m_Listeners.Add(call); }
        public void RemoveListener(UnityAction<T0> call) { m_Listeners.Remove(call); }
        public void RemoveAllListeners() { m_Listeners.Clear(); }

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> a in m_Listeners.ToArray())
            {
                a(arg0);
            }
        }
    }

    [Serializable]
    public partial class UnityEvent<T0, T1>
    {
        private readonly List<UnityAction<T0, T1>> m_Listeners = new List<UnityAction<T0, T1>>();

        public void AddListener(UnityAction<T0, T1> call) { m_Listeners.Add(call); }
        public void RemoveListener(UnityAction<T0, T1> call) { m_Listeners.Remove(call); }
        public void RemoveAllListeners() { m_Listeners.Clear(); }

        public void Invoke(T0 arg0, T1 arg1)
        {
            foreach (UnityAction<T0, T1> a in m_Listeners.ToArray())
            {
                a(arg0, arg1);
            }
        }
    }
}
