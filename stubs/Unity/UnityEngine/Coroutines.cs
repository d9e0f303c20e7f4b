// Stand-in for Unity's coroutines and yield instructions: only the members this project calls.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float until = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }

        public override bool keepWaiting
        {
            get
            {
                if (until < 0f) until = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < until) return true;
                until = -1f;
                return false;
            }
        }
    }

    /// <summary>Anything a coroutine can wait on until it reports done (web requests).</summary>
    public class AsyncOperation : YieldInstruction
    {
        public virtual bool isDone { get; internal set; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        static readonly List<Coroutine> running = new List<Coroutine>();
        internal readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        object waitOn;
        int steppedFrame = -1;
        bool done;

        Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine(owner, routine);
            running.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine c in running) if (c.owner == owner) c.done = true;
        }

        internal static void Reset() => running.Clear();

        internal static void ResumeAll()
        {
            foreach (Coroutine c in running.ToArray())
            {
                if (!c.done && (c.owner == null || !c.owner.gameObject.activeInHierarchy)) c.done = true;
                if (!c.done && c.Ready()) c.Step();
            }
            running.RemoveAll(c => c.done);
        }

        /// <summary>
        /// A yielded Coroutine is not an AsyncOperation, so the waiting routine resumes on the next
        /// frame, unlike Unity, which waits until that coroutine finishes.
        /// </summary>
        bool Ready() => steppedFrame != Time.frameCount && (!(waitOn is AsyncOperation operation) || operation.isDone);

        void Step()
        {
            steppedFrame = Time.frameCount;
            while (!done && stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                bool moved = false, failed = true;
                StandIn.Engine.Invoke(() => { moved = top.MoveNext(); failed = false; });
                if (failed) break;
                if (!moved)
                {
                    stack.Pop();
                    continue;
                }
                waitOn = top.Current;
                if (waitOn is IEnumerator nested)
                {
                    stack.Push(nested);
                    continue;
                }
                return;
            }
            done = true;
        }
    }
}
