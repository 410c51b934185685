// Stand-in-only entry point of the engine stand-in: the player loop that Unity runs by itself. The example
// and the tests step it: Frame() runs one frame (Time.captureDeltaTime or 1/60 s), Frame(dt), Frames(n),
// Seconds(s). Order per frame: Start, FixedUpdate + physics + WaitForFixedUpdate (fixed steps accumulated),
// Update, coroutines, invokes, LateUpdate, WaitForEndOfFrame, then due destroys (OnDisable/OnDestroy).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static partial class EngineLoop
    {
        private sealed class PendingDestroy
        {
            public Object target;
            public double dueTime;
        }

        private static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        private static readonly List<MonoBehaviour> s_Invokers = new List<MonoBehaviour>();
        private static readonly List<PendingDestroy> s_Destroys = new List<PendingDestroy>();
        private static readonly Dictionary<Type, int> s_Order = new Dictionary<Type, int>();
        private static double s_FixedAccumulator;

        private const float DefaultFrameTime = 1f / 60f;

        public static void Frame()
        {
            Frame(Time.captureDeltaTime > 0f ? Time.captureDeltaTime : DefaultFrameTime);
        }

        public static void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                Frame();
            }
        }

        public static void Seconds(float seconds)
        {
            float step = Time.captureDeltaTime > 0f ? Time.captureDeltaTime : DefaultFrameTime;
            // With the default 1/60 s step, Seconds(1) gives 60 minus 1E-4, which rounds up to 60
            // frames; the small subtraction keeps float error from adding a 61st frame.
            int count = Math.Max(1, (int)Math.Ceiling(seconds / step - 1E-4));
            Frames(count);
        }

        public static void Frame(float deltaTime)
        {
            if (deltaTime < 0f)
            {
                deltaTime = 0f;
            }
            Time.s_FrameCount++;
            Time.s_UnscaledDeltaTime = deltaTime;
            Time.s_UnscaledTime += deltaTime;
            // The real-time counter moves by the given step, unscaled and uncapped, not by the
            // wall clock.
            Time.s_Realtime += deltaTime;
            float scaled = Math.Min(deltaTime, Time.maximumDeltaTime) * Time.timeScale;
            Time.s_DeltaTime = scaled;
            Time.s_Time += scaled;

            RunStarts();

            s_FixedAccumulator += scaled;
            float fixedDt = Time.fixedDeltaTime > 0f ? Time.fixedDeltaTime : 0.02f;
            while (s_FixedAccumulator >= fixedDt - 1E-6)
            {
                s_FixedAccumulator -= fixedDt;
                Time.s_FixedTime += fixedDt;
                Time.s_InFixedStep = true;
                try
                {
                    CallAll("FixedUpdate");
                    Physics.Step(fixedDt);
                    RunCoroutines(Coroutine.Wait.FixedUpdate);
                }
                finally
                {
                    Time.s_InFixedStep = false;
                }
            }

            CallAll("Update");
            RunCoroutines(Coroutine.Wait.NextFrame);
            RunInvokes();
            CallAll("LateUpdate");
            RunCoroutines(Coroutine.Wait.EndOfFrame);
            RunDestroys();
        }

        // ---- Registration (components register at their first Awake) ----

        internal static void Register(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                s_Behaviours.Add(mb);
            }
            Physics.Register(c);
        }

        internal static void Unregister(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                s_Behaviours.Remove(mb);
                s_Invokers.Remove(mb);
            }
            Physics.Unregister(c);
        }

        internal static void AddCoroutine(Coroutine co)
        {
            s_Coroutines.Add(co);
        }

        internal static void AddInvoker(MonoBehaviour mb)
        {
            if (!s_Invokers.Contains(mb))
            {
                s_Invokers.Add(mb);
            }
        }

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            foreach (PendingDestroy p in s_Destroys)
            {
                if (ReferenceEquals(p.target, obj))
                {
                    p.dueTime = Math.Min(p.dueTime, Time.s_Time + Math.Max(0f, delay));
                    return;
                }
            }
            s_Destroys.Add(new PendingDestroy { target = obj, dueTime = Time.s_Time + Math.Max(0f, delay) });
        }

        // ---- Phases ----

        private static int ExecutionOrder(Type t)
        {
            if (!s_Order.TryGetValue(t, out int order))
            {
                // Only the DefaultExecutionOrder attribute sets the order, and the execution order
                // from the project settings, which Unity also reads, has no effect here;
                // behaviours with equal order keep their registration order because OrderBy is
                // stable.
                object[] attrs = t.GetCustomAttributes(typeof(DefaultExecutionOrder), true);
                order = attrs.Length > 0 ? ((DefaultExecutionOrder)attrs[0]).order : 0;
                s_Order[t] = order;
            }
            return order;
        }

        private static MonoBehaviour[] Snapshot()
        {
            return s_Behaviours.OrderBy(b => ExecutionOrder(b.GetType())).ToArray();
        }

        /// <summary>
        /// Unlike Unity, which has no such cap, the Start passes stop after 100 rounds, so
        /// behaviours made by Start calls in a deeper chain than that get their Start in a later
        /// frame.
        /// </summary>
        private static void RunStarts()
        {
            // Behaviours made during Start also get their Start before the first Update.
            for (int guard = 0; guard < 100; guard++)
            {
                bool any = false;
                foreach (MonoBehaviour mb in Snapshot())
                {
                    if (!mb.m_Destroyed && !mb.m_Started && mb.m_EnabledActive)
                    {
                        mb.m_Started = true;
                        any = true;
                        mb.StandInMessage("Start", null);
                    }
                }
                if (!any)
                {
                    return;
                }
            }
        }

        private static void CallAll(string message)
        {
            foreach (MonoBehaviour mb in Snapshot())
            {
                if (!mb.m_Destroyed && mb.m_Started && mb.m_EnabledActive && mb.StandInHasMessage(message))
                {
                    mb.StandInMessage(message, null);
                }
            }
        }

        private static void RunCoroutines(Coroutine.Wait phase)
        {
            s_Coroutines.RemoveAll(c => c.m_Done);
            foreach (Coroutine co in s_Coroutines.ToArray())
            {
                if (co.IsDue(phase))
                {
                    co.Step();
                }
            }
            s_Coroutines.RemoveAll(c => c.m_Done);
        }

        private static void RunInvokes()
        {
            foreach (MonoBehaviour mb in s_Invokers.ToArray())
            {
                if (mb.m_Destroyed)
                {
                    s_Invokers.Remove(mb);
                    continue;
                }
                mb.RunDueInvokes();
            }
        }

        private static void RunDestroys()
        {
            // Destroys requested during OnDestroy run in the same pass.
            for (int guard = 0; guard < 100; guard++)
            {
                List<PendingDestroy> due = s_Destroys.Where(p => p.dueTime <= Time.s_Time + 1E-9).ToList();
                if (due.Count == 0)
                {
                    return;
                }
                foreach (PendingDestroy p in due)
                {
                    s_Destroys.Remove(p);
                }
                foreach (PendingDestroy p in due)
                {
                    try
                    {
                        Object.DestroyNow(p.target);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
        }
    }
}
