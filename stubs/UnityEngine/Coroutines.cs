// A plain stand-in of the Unity engine holding only the members this mod calls, so that its code runs;
// not the real Unity engine. This file: coroutines, yield instructions and the Invoke timers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    // Waits as long as keepWaiting is true, checked once a frame.
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float until;
        public WaitForSecondsRealtime(float time) => until = Time.realtimeSinceStartup + time;
        public override bool keepWaiting => Time.realtimeSinceStartup < until;
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal enum Wait { Frame, Seconds, FixedStep, EndOfFrame, Other }

        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal Wait wait;
        internal float until;
        internal int due;
        internal Coroutine other;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }
    }

    internal static class Coroutines
    {
        private static readonly List<Coroutine> running = new List<Coroutine>();
        private static readonly List<(MonoBehaviour owner, string method, float time, float repeat)> invokes = new List<(MonoBehaviour, string, float, float)>();

        // The phase of the frame the host is in, so that a yield made during the end-of-frame pass
        // waits for the next frame's.
        internal static bool inEndOfFrame;

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            if (!owner.gameObject.activeInHierarchy)
            {
                Console.WriteLine($"[Engine] Coroutine couldn't be started because {owner.name} is inactive");
                return null;
            }
            var coroutine = new Coroutine(owner, routine);
            running.Add(coroutine);
            Step(coroutine);
            return coroutine;
        }

        internal static void Stop(Coroutine coroutine)
        {
            if (coroutine == null) return;
            coroutine.done = true;
            running.Remove(coroutine);
        }

        // Runs the coroutine until its next yield, and notes what it waits for.
        private static void Step(Coroutine coroutine)
        {
            while (!coroutine.done)
            {
                IEnumerator top = coroutine.stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception exception)
                {
                    Scene.Report(coroutine.owner.GetType().Name + " coroutine", exception);
                    Stop(coroutine);
                    return;
                }
                if (!more)
                {
                    coroutine.stack.Pop();
                    if (coroutine.stack.Count == 0) Stop(coroutine);
                    continue;
                }
                switch (top.Current)
                {
                    case IEnumerator nested:
                        coroutine.stack.Push(nested);
                        continue;
                    case WaitForSeconds seconds:
                        coroutine.wait = Coroutine.Wait.Seconds;
                        coroutine.until = Time.time + seconds.seconds;
                        coroutine.due = Time.frameCount + 1;
                        return;
                    case WaitForFixedUpdate _:
                        coroutine.wait = Coroutine.Wait.FixedStep;
                        coroutine.due = Physics.steps + 1;
                        return;
                    case WaitForEndOfFrame _:
                        coroutine.wait = Coroutine.Wait.EndOfFrame;
                        coroutine.due = inEndOfFrame ? Time.frameCount + 1 : Time.frameCount;
                        return;
                    case Coroutine other:
                        coroutine.wait = Coroutine.Wait.Other;
                        coroutine.other = other;
                        return;
                    default:
                        coroutine.wait = Coroutine.Wait.Frame;
                        coroutine.due = Time.frameCount + 1;
                        return;
                }
            }
        }

        private static bool Ready(Coroutine coroutine)
        {
            switch (coroutine.wait)
            {
                case Coroutine.Wait.Seconds: return Time.frameCount >= coroutine.due && Time.time >= coroutine.until;
                case Coroutine.Wait.FixedStep: return Physics.steps >= coroutine.due;
                case Coroutine.Wait.Other: return coroutine.other.done;
                default: return Time.frameCount >= coroutine.due;
            }
        }

        // Resumes the coroutines that wait for one of the given kinds and are due. A coroutine whose
        // behaviour was destroyed or whose game object went inactive stops.
        internal static void Resume(params Coroutine.Wait[] kinds)
        {
            foreach (Coroutine coroutine in running.ToArray())
            {
                if (coroutine.done || !kinds.Contains(coroutine.wait)) continue;
                // Unity stops a behaviour's coroutines the moment its game object is deactivated.
                // Here that is only noticed when this pass reaches the coroutine, so a game object
                // switched off and back on between two passes keeps its coroutines running.
                if (!coroutine.owner || !coroutine.owner.gameObject.activeInHierarchy) Stop(coroutine);
                else if (Ready(coroutine)) Step(coroutine);
            }
        }

        /// <summary>
        /// A repeat of zero gives a one-shot call, as in Unity. A negative repeat, which Unity's
        /// InvokeRepeating rejects with an exception, is also one-shot here, since RunInvokes only
        /// reschedules entries whose repeat is above zero.
        /// </summary>
        internal static void Schedule(MonoBehaviour owner, string method, float time, float repeat) =>
            invokes.Add((owner, method, Time.time + time, repeat));

        internal static void Cancel(MonoBehaviour owner, string method) => invokes.RemoveAll(entry => entry.owner == owner && entry.method == method);
        internal static bool IsInvoking(MonoBehaviour owner, string method) => invokes.Any(entry => entry.owner == owner && entry.method == method);

        // Calls the due Invoke timers; a repeating one is scheduled again.
        internal static void RunInvokes()
        {
            invokes.RemoveAll(entry => !entry.owner);
            foreach (var entry in invokes.ToArray())
            {
                if (entry.time > Time.time || !entry.owner.gameObject.activeInHierarchy) continue;
                int index = invokes.IndexOf(entry);
                if (index < 0) continue;
                if (entry.repeat > 0f) invokes[index] = (entry.owner, entry.method, entry.time + entry.repeat, entry.repeat);
                else invokes.RemoveAt(index);
                Scene.Send(entry.owner, entry.method);
            }
        }
    }
}
