// Stand-in for Unity's MonoBehaviour and its coroutines (Coroutine, YieldInstruction, WaitForSeconds,
// WaitForEndOfFrame, WaitForFixedUpdate) and Invoke/InvokeRepeating; EngineLoop runs them frame by frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal enum Wait { Frame, Seconds, EndOfFrame, Fixed, Coroutine, Poll }
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal string method;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        internal Wait wait;
        internal int frame;
        internal double until;
        internal object target;
        internal List<Coroutine> waiters;
        internal Coroutine() { }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, enabledState, started, inAwake;

        public static void print(object message) { Debug.Log(message); }

        public Coroutine StartCoroutine(IEnumerator routine) { return Coroutines.Start(this, routine, null); }
        public Coroutine StartCoroutine(string methodName) { return StartCoroutine(methodName, null); }
        public Coroutine StartCoroutine(string methodName, object value)
        {
            MethodInfo m = Reflect.Find(GetType(), methodName, value);
            if (m == null || !typeof(IEnumerator).IsAssignableFrom(m.ReturnType)) { Debug.LogError("Coroutine '" + methodName + "' couldn't be started!"); return null; }
            IEnumerator r = EngineLoop.Call(this, m, m.GetParameters().Length == 0 ? null : new[] { value }) as IEnumerator;
            return r == null ? null : Coroutines.Start(this, r, methodName);
        }
        public void StopCoroutine(string methodName) { Coroutines.Stop(this, c => c.method == methodName); }
        public void StopCoroutine(IEnumerator routine) { Coroutines.Stop(this, c => c.routine == routine); }
        public void StopAllCoroutines() { Coroutines.Stop(this, c => true); }

        public void Invoke(string methodName, float time) { Invokes.Add(this, methodName, time, 0f); }
        /// <summary>
        /// Any rate is accepted here. A rate of zero or below calls the method once, as Invoke
        /// does, and a tiny positive rate repeats at that rate. Unity accepts zero but throws a
        /// UnityException for a negative rate or one of 0.00001 or less.
        /// </summary>
        public void InvokeRepeating(string methodName, float time, float repeatRate) { Invokes.Add(this, methodName, time, repeatRate); }
        public void CancelInvoke() { Invokes.Cancel(this, null); }
        public void CancelInvoke(string methodName) { Invokes.Cancel(this, methodName); }
    }

    static class Coroutines
    {
        internal static readonly List<Coroutine> running = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine, string method)
        {
            // A null routine is only logged here and gives null, whichever StartCoroutine overload
            // led here; Unity's StartCoroutine(IEnumerator) throws a NullReferenceException with
            // this message instead.
            if (routine == null) { Debug.LogError("StartCoroutine: routine is null"); return null; }
            if ((object)owner.go != null && (owner.destroyed || !owner.go.live))
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            Coroutine c = new Coroutine { owner = owner, routine = routine, method = method };
            c.stack.Push(routine);
            running.Add(c);
            Advance(c);
            return c;
        }

        static bool OwnerOk(Coroutine c) { return (object)c.owner.go == null || (!c.owner.destroyed && c.owner.go.live); }

        // Runs the coroutine up to its next yield and records what it waits for.
        internal static void Advance(Coroutine c)
        {
            while (!c.done)
            {
                if (c.stack.Count == 0) { Finish(c); return; }
                IEnumerator top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Finish(c); return; }
                if (c.done) return;
                if (!more) { c.stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator) { c.stack.Push((IEnumerator)y); continue; }
                c.target = y; c.frame = EngineLoop.frameCount + 1;
                if (y is WaitForSeconds) { c.wait = Coroutine.Wait.Seconds; c.until = EngineLoop.time + ((WaitForSeconds)y).seconds; }
                else if (y is WaitForEndOfFrame) { c.wait = Coroutine.Wait.EndOfFrame; if (EngineLoop.stepping && !EngineLoop.inEndOfFrame) c.frame = EngineLoop.frameCount; }
                else if (y is WaitForFixedUpdate) c.wait = Coroutine.Wait.Fixed;
                else if (y is Coroutine && !((Coroutine)y).done)
                {
                    Coroutine inner = (Coroutine)y;
                    c.wait = Coroutine.Wait.Coroutine;
                    (inner.waiters ?? (inner.waiters = new List<Coroutine>())).Add(c);
                }
                else if (y is WWW || y is AsyncOperation) c.wait = Coroutine.Wait.Poll;
                else c.wait = Coroutine.Wait.Frame;
                return;
            }
        }

        static void Finish(Coroutine c)
        {
            c.done = true;
            running.Remove(c);
            if (c.waiters == null) return;
            foreach (Coroutine w in c.waiters)
                if (!w.done) { if (OwnerOk(w)) Advance(w); else Finish(w); }
        }

        internal static void Stop(MonoBehaviour owner, Func<Coroutine, bool> which)
        {
            foreach (Coroutine c in running.Where(c => c.owner == (object)owner && which(c)).ToList()) Finish(c);
        }
        internal static void StopAll(MonoBehaviour owner) { if (running.Count > 0) Stop(owner, c => true); }

        // Resumes the coroutines whose wait is over, in the given phase of the frame.
        internal static void Resume(params Coroutine.Wait[] kinds)
        {
            foreach (Coroutine c in running.ToList())
            {
                if (c.done || !kinds.Contains(c.wait) || c.wait == Coroutine.Wait.Coroutine) continue;
                if (!OwnerOk(c)) { Finish(c); continue; }
                if (EngineLoop.frameCount < c.frame) continue;
                bool ready;
                switch (c.wait)
                {
                    case Coroutine.Wait.Seconds: ready = EngineLoop.time >= c.until - 1e-5; break;
                    case Coroutine.Wait.Poll: ready = c.target is WWW ? ((WWW)c.target).isDone : ((AsyncOperation)c.target).isDone; break;
                    default: ready = true; break;
                }
                if (ready) Advance(c);
            }
        }
    }

    static class Invokes
    {
        class Entry { public MonoBehaviour owner; public string method; public double at; public float rate; }
        static readonly List<Entry> list = new List<Entry>();

        internal static void Add(MonoBehaviour b, string method, float time, float rate) { list.Add(new Entry { owner = b, method = method, at = EngineLoop.time + time, rate = rate }); }
        internal static void Cancel(MonoBehaviour b, string method) { list.RemoveAll(e => e.owner == (object)b && (method == null || e.method == method)); }
        internal static void Clear() { list.Clear(); }

        internal static void Run()
        {
            foreach (Entry e in list.ToList())
            {
                if (!list.Contains(e) || EngineLoop.time < e.at - 1e-5) continue;
                if (e.owner.destroyed) { list.Remove(e); continue; }
                if (e.rate > 0f) e.at += e.rate; else list.Remove(e);
                MethodInfo m = Reflect.NoArgs(e.owner.GetType(), e.method);
                if (m == null) Debug.LogError("Trying to Invoke method: " + e.owner.GetType().Name + "." + e.method + " couldn't be called.");
                else EngineLoop.Call(e.owner, m, null);
            }
        }
    }
}
