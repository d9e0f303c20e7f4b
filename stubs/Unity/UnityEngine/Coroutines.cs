// Stand-in for Unity's coroutines and yield instructions: only the members this project calls.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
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

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => predicate();
    }

    /// <summary>Anything a coroutine can wait on until it reports done (web requests, scene loads).</summary>
    public class AsyncOperation : YieldInstruction
    {
        public virtual bool isDone { get; internal set; }
        public float progress => isDone ? 1f : 0f;
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal enum Phase { AfterUpdate, EndOfFrame }

        static readonly List<Coroutine> running = new List<Coroutine>();
        internal readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        object waitOn;
        float resumeAt;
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

        internal bool Runs(IEnumerator routine) => stack.Contains(routine);
        internal void Stop() => done = true;

        internal static void StopWhere(Predicate<Coroutine> match)
        {
            foreach (Coroutine c in running) if (match(c)) c.done = true;
        }

        internal static void Reset() => running.Clear();

        internal static void ResumeAll(Phase phase)
        {
            foreach (Coroutine c in running.ToArray())
            {
                if (!c.done && (c.owner == null || !c.owner.gameObject.activeInHierarchy)) c.done = true;
                if (!c.done && c.Ready(phase)) c.Step();
            }
            running.RemoveAll(c => c.done);
        }

        bool Ready(Phase phase)
        {
            if (waitOn is WaitForEndOfFrame) return phase == Phase.EndOfFrame;
            if (phase != Phase.AfterUpdate || steppedFrame == Time.frameCount) return false;
            switch (waitOn)
            {
                case WaitForSeconds _: return Time.time >= resumeAt;
                case Coroutine other: return other.done;
                case AsyncOperation operation: return operation.isDone;
                default: return true;
            }
        }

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
                if (waitOn is WaitForSeconds wait) resumeAt = Time.time + wait.seconds;
                return;
            }
            done = true;
        }
    }
}
