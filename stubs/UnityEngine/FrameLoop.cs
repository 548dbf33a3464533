// Part of the Unity engine stand-in: the frame loop that the host drives in place of the engine's player loop, Time,
// coroutines and their yield instructions.
//
// One frame (FrameLoop.Step) is a fixed step of 0.02 s of game time (Time.deltaTime = Time.fixedDeltaTime = 0.02), so
// 50 frames are one second and a run repeats exactly. In each frame, in order:
//   Time advances (time, frameCount); Input takes the presses and releases queued by the host (Input.Press...);
//   Start on behaviours that have not started; FixedUpdate (once, the fixed step equals the frame); Update;
//   due Invoke/InvokeRepeating calls; coroutines (yield return null, WaitForSeconds, a nested IEnumerator or
//   Coroutine); LateUpdate; then the objects that Object.Destroy marked this frame (or whose delay ran out) are destroyed.
// Only behaviours that are enabled on active GameObjects get Start/Update/FixedUpdate/LateUpdate.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class FrameLoop
    {
        public const float FrameSeconds = 0.02f;

        internal static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        internal static readonly List<Invocation> s_invokes = new List<Invocation>();
        internal static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        private static readonly List<(Object obj, float at)> s_destroyQueue = new List<(Object, float)>();

        /// <summary>True while a frame runs (Object.Destroy then waits for the end of the frame).</summary>
        public static bool InFrame { get; private set; }

        /// <summary>Runs <paramref name="frames"/> frames.</summary>
        public static void Step(int frames = 1)
        {
            for (int i = 0; i < frames; i++) RunFrame();
        }

        /// <summary>Runs frames until at least <paramref name="seconds"/> of game time have passed.</summary>
        public static void Advance(float seconds)
        {
            float end = Time.time + seconds - FrameSeconds * 0.5f;
            do RunFrame(); while (Time.time < end);
        }

        private static void RunFrame()
        {
            if (InFrame) throw new InvalidOperationException("FrameLoop.Step called from inside a frame");
            InFrame = true;
            try
            {
                Time.BeginFrame(FrameSeconds);
                Input.BeginFrame();

                MonoBehaviour[] all = s_behaviours.ToArray();
                foreach (MonoBehaviour b in all)
                {
                    if (b.m_started || !b.m_awoken || !b.isActiveAndEnabled) continue;
                    b.m_started = true;
                    Messages.Send(b, "Start");
                }
                Call(all, "FixedUpdate");
                Call(all, "Update");
                RunInvokes();
                RunCoroutines();
                Call(all, "LateUpdate");
            }
            finally
            {
                InFrame = false;
            }
            RunDestroyQueue();
        }

        private static void Call(MonoBehaviour[] all, string message)
        {
            foreach (MonoBehaviour b in all)
            {
                if (!b.m_started || !b.isActiveAndEnabled) continue;
                if (Messages.Has(b.GetType(), message)) Messages.Send(b, message);
            }
        }

        internal static void ScheduleDestroy(Object obj, float at) => s_destroyQueue.Add((obj, at));

        private static void RunDestroyQueue()
        {
            if (s_destroyQueue.Count == 0) return;
            float now = Time.time;
            List<(Object obj, float at)> due = s_destroyQueue.FindAll(d => d.at <= now);
            s_destroyQueue.RemoveAll(d => d.at <= now);
            foreach ((Object obj, float _) in due) Object.DestroyNow(obj);
        }

        // ---- Invoke ----

        internal sealed class Invocation
        {
            internal MonoBehaviour m_target;
            internal string m_method;
            internal float m_time;
            internal float m_rate;
        }

        internal static void AddInvoke(MonoBehaviour target, string method, float delay, float rate)
        {
            s_invokes.Add(new Invocation { m_target = target, m_method = method, m_time = Time.time + delay, m_rate = rate });
        }

        private static void RunInvokes()
        {
            float now = Time.time;
            foreach (Invocation inv in s_invokes.ToArray())
            {
                if (!inv.m_target) { s_invokes.Remove(inv); continue; }
                if (inv.m_time > now || !inv.m_target.gameObject.activeInHierarchy) continue;
                if (inv.m_rate < 0f) s_invokes.Remove(inv);
                else inv.m_time += Math.Max(inv.m_rate, FrameSeconds * 0.5f);
                Messages.Send(inv.m_target, inv.m_method);
            }
        }

        // ---- Coroutines ----

        private static void RunCoroutines()
        {
            foreach (Coroutine c in s_coroutines.ToArray())
            {
                if (c.m_finished || !c.m_owner) { c.m_finished = true; s_coroutines.Remove(c); continue; }
                if (c.m_stepFrame == Time.frameCount || !c.Ready()) continue;
                c.Step();
                if (c.m_finished) s_coroutines.Remove(c);
            }
        }
    }

    public static class Time
    {
        // Summed in double so that long runs keep exact-looking times.
        private static double s_timeD, s_unscaledTimeD;
        private static float s_time, s_unscaledTime, s_deltaTime, s_unscaledDeltaTime;

        /// <summary>Game time in seconds at the start of this frame (0 before the first frame).</summary>
        public static float time => s_time;

        public static float deltaTime => s_deltaTime;
        public static float fixedDeltaTime { get; set; } = FrameLoop.FrameSeconds;

        public static float unscaledTime => s_unscaledTime;
        public static float unscaledDeltaTime => s_unscaledDeltaTime;
        /// <summary>Follows the frame clock too (not the wall clock), so runs repeat.</summary>
        public static float realtimeSinceStartup => s_unscaledTime;

        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;

        internal static void BeginFrame(float step)
        {
            frameCount++;
            s_unscaledDeltaTime = step;
            s_unscaledTimeD += step;
            s_unscaledTime = (float)s_unscaledTimeD;
            s_deltaTime = step * timeScale;
            s_timeD += (double)step * timeScale;
            s_time = (float)s_timeD;
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_seconds;
        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }

    /// <summary>A running coroutine: a stack of enumerators (a yielded IEnumerator runs nested) and what it waits for.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_owner;

        internal bool m_finished;
        internal int m_stepFrame = -1;
        private readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        private object m_wait;
        private float m_waitUntil;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            m_stack.Push(routine);
        }

        internal bool Ready()
        {
            switch (m_wait)
            {
                case WaitForSeconds _: return Time.time >= m_waitUntil - 1E-05f;
                case Coroutine other: return other.m_finished;
                default: return true;
            }
        }

        internal void Step()
        {
            m_stepFrame = Time.frameCount;
            m_wait = null;
            while (m_stack.Count > 0 && !m_finished)
            {
                IEnumerator top = m_stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    m_finished = true;
                    return;
                }
                if (!more) { m_stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested) { m_stack.Push(nested); continue; }
                if (y is WaitForSeconds w) m_waitUntil = Time.time + w.m_seconds;
                m_wait = y;
                return;
            }
            m_finished = true;
        }
    }
}
