// Unity stand-in: the frame loop (Start, Update, coroutines, LateUpdate, OnGUI, end of frame, destruction) and main-thread continuations.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    // A coroutine runs it as a nested routine that yields until the real time has passed.
    public sealed class WaitForSecondsRealtime : IEnumerator
    {
        readonly float until;
        public WaitForSecondsRealtime(float time) { until = Time.realtimeSinceStartup + time; }
        object IEnumerator.Current => null;
        bool IEnumerator.MoveNext() => Time.realtimeSinceStartup < until;
        void IEnumerator.Reset() { }
    }

    public class AsyncOperation : YieldInstruction
    {
        internal bool isDone;
        /// <summary>
        /// Progress jumps straight from 0 to 1 here, while Unity reports values in between as the
        /// load proceeds. Here isDone is also internal, while Unity exposes it publicly.
        /// </summary>
        public float progress => isDone ? 1f : 0f;
        internal void Finish() => isDone = true;
    }

    public sealed class Coroutine : YieldInstruction
    {
        readonly MonoBehaviour owner;
        internal readonly IEnumerator routine;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        object waiting;
        float resumeAt;
        internal bool finished;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
            stack.Push(routine);
        }

        internal bool AtEndOfFrame => waiting is WaitForEndOfFrame;

        internal bool Ready()
        {
            switch (waiting)
            {
                case null: return true;
                case WaitForSeconds _: return Time.time >= resumeAt;
                case WaitForEndOfFrame _: return true;
                case Coroutine other: return other.finished;
                case AsyncOperation operation: return operation.isDone;
                default: return true;
            }
        }

        internal void Stop()
        {
            finished = true;
            owner.coroutines.Remove(this);
        }

        // Runs until the next yield that waits.
        internal void Step()
        {
            waiting = null;
            while (!finished && stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Stop(); return; }
                if (!more) { stack.Pop(); continue; }
                object current = top.Current;
                if (current is WaitForSecondsRealtime realtime) { stack.Push(realtime); return; }
                if (current is IEnumerator nested) { stack.Push(nested); continue; }
                if (current is WaitForSeconds wait) resumeAt = Time.time + wait.seconds;
                waiting = current;
                return;
            }
            if (stack.Count == 0) Stop();
        }
    }

    public class Awaitable
    {
        public static Awaitable NextFrameAsync() => new Awaitable();
        public Awaiter GetAwaiter() => new Awaiter();

        public struct Awaiter : INotifyCompletion
        {
            public bool IsCompleted => false;
            public void OnCompleted(Action continuation) => PlayerLoop.NextFrame(continuation);
            public void GetResult() { }
        }
    }

    // Continuations of awaited tasks come back to the main thread and run in the next frame, as in Unity.
    internal sealed class MainThreadContext : SynchronizationContext
    {
        readonly Queue<(SendOrPostCallback, object)> queue = new Queue<(SendOrPostCallback, object)>();
        public override void Post(SendOrPostCallback d, object state) { lock (queue) queue.Enqueue((d, state)); }
        /// <summary>
        /// Send runs the callback at once, on whatever thread calls it. Unity's main-thread context
        /// runs it on the main thread, and blocks the caller until it is done when the call comes
        /// from another thread.
        /// </summary>
        public override void Send(SendOrPostCallback d, object state) => d(state);
        internal void Run()
        {
            int count;
            lock (queue) count = queue.Count;
            while (count-- > 0)
            {
                (SendOrPostCallback callback, object state) item;
                lock (queue) item = queue.Dequeue();
                try { item.callback(item.state); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }

    internal static class PlayerLoop
    {
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Object> destroyQueue = new List<Object>();
        static List<Action> nextFrame = new List<Action>();
        internal static readonly MainThreadContext Context = new MainThreadContext();

        internal static void Register(MonoBehaviour behaviour)
        {
            behaviours.Add(behaviour);
            // Stable sort by [DefaultExecutionOrder], then by creation.
            behaviours.Sort((a, b) => Order(a) != Order(b) ? Order(a).CompareTo(Order(b)) : a.instanceId.CompareTo(b.instanceId));
        }
        static int Order(MonoBehaviour b) => b.GetType().GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;

        internal static void QueueDestroy(Object target) { if (!destroyQueue.Contains(target)) destroyQueue.Add(target); }
        internal static void NextFrame(Action action) => nextFrame.Add(action);

        static IEnumerable<MonoBehaviour> Active() => behaviours.ToArray().Where(b => Object.Alive(b) && b.isActiveAndEnabled);

        // One frame, in Unity's order.
        internal static void Frame(float deltaTime)
        {
            SynchronizationContext.SetSynchronizationContext(Context);
            Time.Advance(deltaTime);
            InputSystem.InputHost.BeginFrame();
            List<Action> due = nextFrame;
            nextFrame = new List<Action>();
            foreach (Action action in due) Run(action);
            Context.Run();
            StartPending();
            PhysicsHost.Step();
            foreach (MonoBehaviour b in Active()) if (b.started) Lifecycle.Call(b, "Update");
            StepCoroutines(false);
            StartPending();
            foreach (MonoBehaviour b in Active()) if (b.started) Lifecycle.Call(b, "LateUpdate");
            RenderHost.Frame();
            // OnGUI exceptions reach GuiHost, which tells ExitGUI apart and logs the rest.
            GuiHost.RunPasses(Active().Select(b => (b, method: Lifecycle.Method(b.GetType(), "OnGUI"))).Where(p => p.method != null)
                .Select(p => (Action)Delegate.CreateDelegate(typeof(Action), p.b, p.method)).ToList());
            StepCoroutines(true);
            DestroyQueued();
            behaviours.RemoveAll(b => !Object.Alive(b));
        }

        static void Run(Action action)
        {
            try { action(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        static void StartPending()
        {
            foreach (MonoBehaviour b in Active().Where(b => !b.started))
            {
                b.started = true;
                object result = Lifecycle.Call(b, "Start");
                if (result is IEnumerator routine && b.isActiveAndEnabled) b.StartCoroutine(routine);
            }
        }

        static void StepCoroutines(bool endOfFrame)
        {
            foreach (MonoBehaviour b in behaviours.ToArray())
            {
                if (!Object.Alive(b) || !b.gameObject.activeInHierarchy) continue;
                foreach (Coroutine c in b.coroutines.ToArray())
                    if (!c.finished && c.AtEndOfFrame == endOfFrame && c.Ready()) c.Step();
            }
        }

        internal static void DestroyQueued()
        {
            Object[] queued = destroyQueue.ToArray();
            destroyQueue.Clear();
            foreach (Object o in queued) if (Object.Alive(o)) o.DestroyNow();
        }

        // Application.Quit: OnApplicationQuit on every behaviour, then everything is destroyed.
        internal static void Quit()
        {
            foreach (MonoBehaviour b in Active()) Lifecycle.Call(b, "OnApplicationQuit");
        }
    }
}
