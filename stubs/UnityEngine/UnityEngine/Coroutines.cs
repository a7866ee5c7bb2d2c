// Stand-in for Unity (UnityEngine): coroutines and yield instructions (WaitForSeconds, WaitUntil, AsyncOperation...),
// and the scheduler that resumes them and runs MonoBehaviour.Invoke calls, driven by the host's frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal string methodName;
        internal bool done;
        internal object wait;
        internal int waitFrame, waitFixed;
        internal Coroutines.Phase waitPhase;
        internal double waitUntil;
        internal Coroutine() { }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float m_WaitUntilTime = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_WaitUntilTime < 0f) m_WaitUntilTime = Time.realtimeSinceStartup + waitTime;
                bool wait = Time.realtimeSinceStartup < m_WaitUntilTime;
                if (!wait) Reset();
                return wait;
            }
        }
        public override void Reset() { m_WaitUntilTime = -1f; }
    }

    /// <summary>An operation that ends later (a scene load); a new AsyncOperation() is already done.</summary>
    public class AsyncOperation : YieldInstruction
    {
        bool m_Done;
        float m_Progress;
        Action<AsyncOperation> m_Completed;

        public AsyncOperation() { m_Done = true; m_Progress = 1f; }
        internal AsyncOperation(bool done) { m_Done = done; m_Progress = done ? 1f : 0f; }

        public bool isDone => m_Done;
        public float progress => m_Progress;
        /// <summary>
        /// Here priority is a plain auto-property. In Unity it sets the order in which pending
        /// async operations run, and Unity's AsyncOperation also has allowSceneActivation, which
        /// this stub leaves out.
        /// </summary>
        public int priority { get; set; }
        public event Action<AsyncOperation> completed
        {
            add { if (m_Done) Invoke(value); else m_Completed += value; }
            remove { m_Completed -= value; }
        }
        internal void Complete()
        {
            if (m_Done) return;
            m_Done = true; m_Progress = 1f;
            var handlers = m_Completed; m_Completed = null;
            if (handlers != null) foreach (Action<AsyncOperation> h in handlers.GetInvocationList()) Invoke(h);
        }
        void Invoke(Action<AsyncOperation> h)
        {
            try { h?.Invoke(this); } catch (Exception e) { Debug.LogException(e); }
        }
    }

    /// <summary>The coroutine and Invoke scheduler.</summary>
    internal static class Coroutines
    {
        internal enum Phase { Fixed, Update, EndOfFrame }

        static readonly List<Coroutine> s_All = new List<Coroutine>();
        static Phase s_Phase = Phase.Update;
        internal static int FixedSteps;

        sealed class PendingInvoke
        {
            public MonoBehaviour owner; public string name; public double time; public float repeat; public int frame;
        }
        static readonly List<PendingInvoke> s_Invokes = new List<PendingInvoke>();

        internal static void Reset() { s_All.Clear(); s_Invokes.Clear(); FixedSteps = 0; s_Phase = Phase.Update; }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { owner = owner, routine = routine };
            c.stack.Push(routine);
            s_All.Add(c);
            Step(c);
            return c;
        }

        internal static void Stop(MonoBehaviour owner, Func<Coroutine, bool> which)
        {
            foreach (var c in s_All)
                if (!c.done && ReferenceEquals(c.owner, owner) && which(c)) c.done = true;
        }
        internal static void StopAll(MonoBehaviour owner) => Stop(owner, c => true);

        /// <summary>Runs the coroutine until its next yield.</summary>
        static void Step(Coroutine c)
        {
            while (!c.done)
            {
                if (c.stack.Count == 0) { c.done = true; break; }
                var top = c.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e, c.owner); c.done = true; break; }
                if (!moved) { c.stack.Pop(); continue; }
                object current = top.Current;
                if (current is IEnumerator nested && !(current is CustomYieldInstruction)) { c.stack.Push(nested); continue; }
                c.wait = current;
                c.waitFrame = Time.frameCount;
                c.waitFixed = FixedSteps;
                c.waitPhase = s_Phase;
                if (current is WaitForSeconds ws) c.waitUntil = Time.timeAsDouble + ws.m_Seconds;
                return;
            }
        }

        static bool Ready(Coroutine c, Phase phase)
        {
            switch (c.wait)
            {
                case WaitForEndOfFrame _:
                    return phase == Phase.EndOfFrame && (Time.frameCount > c.waitFrame || c.waitPhase != Phase.EndOfFrame);
                case WaitForFixedUpdate _:
                    return phase == Phase.Fixed && FixedSteps > c.waitFixed;
            }
            if (phase != Phase.Update || Time.frameCount <= c.waitFrame) return false;
            switch (c.wait)
            {
                case WaitForSeconds _: return Time.timeAsDouble >= c.waitUntil - 1e-9;
                case CustomYieldInstruction cy:
                    try { return !cy.keepWaiting; }
                    catch (Exception e) { Debug.LogException(e, c.owner); c.done = true; return false; }
                case AsyncOperation op: return op.isDone;
                case Coroutine other: return other.done;
                default: return true;
            }
        }

        internal static void Run(Phase phase)
        {
            s_Phase = phase;
            if (phase == Phase.Update) RunInvokes();
            foreach (var c in s_All.ToArray())
            {
                if (c.done) continue;
                if (c.owner == null) { c.done = true; continue; }
                if (Ready(c, phase)) Step(c);
            }
            s_All.RemoveAll(c => c.done);
            s_Phase = Phase.Update;
        }
        internal static void SetPhase(Phase phase) { s_Phase = phase; }

        // ---- Invoke ---------------------------------------------------------------------------------------------
        internal static void AddInvoke(MonoBehaviour owner, string name, float delay, float repeat)
        {
            s_Invokes.Add(new PendingInvoke { owner = owner, name = name, time = Time.timeAsDouble + delay, repeat = repeat, frame = Time.frameCount });
        }
        internal static void CancelInvoke(MonoBehaviour owner, string name)
            => s_Invokes.RemoveAll(i => ReferenceEquals(i.owner, owner) && (name == null || i.name == name));
        internal static bool IsInvoking(MonoBehaviour owner, string name)
            => s_Invokes.Exists(i => ReferenceEquals(i.owner, owner) && (name == null || i.name == name));

        static void RunInvokes()
        {
            foreach (var i in s_Invokes.ToArray())
            {
                if (!s_Invokes.Contains(i)) continue;
                if (i.owner == null) { s_Invokes.Remove(i); continue; }
                if (Time.frameCount <= i.frame || Time.timeAsDouble < i.time - 1e-9) continue;
                if (i.repeat > 0f) { i.time += i.repeat; i.frame = Time.frameCount; } else s_Invokes.Remove(i);
                MethodInfo m = i.owner.FindMethod(i.name);
                if (m == null || m.GetParameters().Length != 0)
                {
                    Debug.LogError("Trying to Invoke method: " + i.owner.GetType().Name + "." + i.name + " couldn't be called.", i.owner);
                    continue;
                }
                PlayerLoop.Call(i.owner, m, null);
            }
        }
    }
}
