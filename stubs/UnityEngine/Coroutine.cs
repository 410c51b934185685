// Stand-in for UnityEngine's Coroutine and yield instructions (engine stand-in): WaitForSeconds,
// WaitForSecondsRealtime, WaitForEndOfFrame, WaitForFixedUpdate, WaitUntil/WaitWhile, nested IEnumerator
// and Coroutine, yield null; resumed by the frame loop.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class YieldInstruction
    {
    }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;

        public WaitForSeconds(float seconds)
        {
            m_Seconds = seconds;
        }
    }

    public sealed partial class WaitForEndOfFrame : YieldInstruction
    {
    }

    public sealed partial class WaitForFixedUpdate : YieldInstruction
    {
    }

    public abstract partial class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current
        {
            get { return null; }
        }

        public bool MoveNext()
        {
            return keepWaiting;
        }

        public virtual void Reset()
        {
        }
    }

    public partial class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private float m_WaitUntil = -1f;

        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
        }

        public float waitTime { get; set; }

        public override bool keepWaiting
        {
            get
            {
                if (m_WaitUntil < 0f)
                {
                    m_WaitUntil = Time.realtimeSinceStartup + waitTime;
                }
                bool wait = Time.realtimeSinceStartup < m_WaitUntil;
                if (!wait)
                {
                    m_WaitUntil = -1f;
                }
                return wait;
            }
        }
    }

    public sealed partial class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> m_Predicate;

        public WaitUntil(Func<bool> predicate)
        {
            m_Predicate = predicate;
        }

        public override bool keepWaiting
        {
            get { return !m_Predicate(); }
        }
    }

    public sealed partial class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> m_Predicate;

        public WaitWhile(Func<bool> predicate)
        {
            m_Predicate = predicate;
        }

        public override bool keepWaiting
        {
            get { return m_Predicate(); }
        }
    }

    public sealed partial class Coroutine : YieldInstruction
    {
        internal enum Wait
        {
            NextFrame,
            Seconds,
            EndOfFrame,
            FixedUpdate,
            Other
        }

        internal readonly MonoBehaviour m_Owner;
        internal readonly IEnumerator m_Routine;
        internal string m_MethodName;
        private readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal Wait m_Wait;
        internal int m_ResumeFrame;
        internal float m_ResumeTime;
        internal Coroutine m_WaitFor;
        internal bool m_Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner;
            m_Routine = routine;
            m_Stack.Push(routine);
        }

        internal void Stop()
        {
            m_Done = true;
            m_Stack.Clear();
            m_Owner.m_Coroutines.Remove(this);
        }

        // Whether the coroutine is due in the given phase of the current frame.
        internal bool IsDue(Wait phase)
        {
            if (m_Done)
            {
                return false;
            }
            if (m_WaitFor != null)
            {
                return m_WaitFor.m_Done && phase == Wait.NextFrame;
            }
            switch (m_Wait)
            {
                case Wait.NextFrame:
                    return phase == Wait.NextFrame && Time.frameCount >= m_ResumeFrame;
                case Wait.Seconds:
                    return phase == Wait.NextFrame && Time.time >= m_ResumeTime;
                default:
                    return phase == m_Wait;
            }
        }

        // Runs the routine to its next yield.
        internal void Step()
        {
            m_WaitFor = null;
            while (!m_Done && m_Stack.Count > 0)
            {
                IEnumerator top = m_Stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e, m_Owner);
                    Stop();
                    return;
                }
                if (m_Done)
                {
                    return;
                }
                if (!more)
                {
                    m_Stack.Pop();
                    continue;
                }
                object y = top.Current;
                if (y is WaitForSeconds wfs)
                {
                    m_Wait = Wait.Seconds;
                    m_ResumeTime = Time.time + wfs.m_Seconds;
                    return;
                }
                if (y is WaitForEndOfFrame)
                {
                    m_Wait = Wait.EndOfFrame;
                    return;
                }
                if (y is WaitForFixedUpdate)
                {
                    m_Wait = Wait.FixedUpdate;
                    return;
                }
                if (y is Coroutine other)
                {
                    if (!other.m_Done)
                    {
                        m_WaitFor = other;
                        return;
                    }
                    continue;
                }
                if (y is IEnumerator nested)
                {
                    m_Stack.Push(nested);
                    continue;
                }
                // Any other yielded object waits exactly one frame here, whereas Unity waits on
                // some of them, such as an AsyncOperation, until they complete.
                m_Wait = Wait.NextFrame;
                m_ResumeFrame = Time.frameCount + 1;
                return;
            }
            if (!m_Done)
            {
                m_Done = true;
                m_Owner.m_Coroutines.Remove(this);
            }
        }
    }
}
