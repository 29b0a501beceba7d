// Stand-in for UnityEngine.Coroutine: a running IEnumerator owned by a MonoBehaviour, stepped by HostLoop.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Coroutine : YieldInstruction
    {
        internal enum Phase { Start, Fixed, Update, EndOfFrame }

        private enum Wait { None, Frame, Seconds, RealSeconds, Fixed, EndOfFrame, Routine }

        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator root;
        internal readonly string methodName;
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        private Wait wait = Wait.None;
        private int waitFrame;
        private long waitFixedStep;
        private double resumeAt;
        private Coroutine waitingFor;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            root = routine;
            methodName = NameOf(routine);
            stack.Push(routine);
        }

        private static string NameOf(IEnumerator routine)
        {
            // Compiler iterator classes are named "<Method>d__N".
            var n = routine.GetType().Name;
            if (n.StartsWith("<", StringComparison.Ordinal))
            {
                var end = n.IndexOf('>');
                if (end > 1) return n.Substring(1, end - 1);
            }
            return n;
        }

        internal void Stop()
        {
            done = true;
            stack.Clear();
        }

        private bool CanResume(Phase phase)
        {
            switch (wait)
            {
                case Wait.None: return true;
                case Wait.Frame: return phase == Phase.Update && Time.frameCount > waitFrame;
                case Wait.Seconds: return phase == Phase.Update && Time.frameCount > waitFrame && Time.timeAsDouble >= resumeAt - 1E-6;
                case Wait.RealSeconds: return phase == Phase.Update && Time.frameCount > waitFrame && Time.unscaledTimeAsDouble >= resumeAt - 1E-6;
                case Wait.Fixed: return phase == Phase.Fixed && HostLoop.FixedStepCount > waitFixedStep;
                case Wait.EndOfFrame: return phase == Phase.EndOfFrame;
                case Wait.Routine: return waitingFor == null || waitingFor.done;
                default: return true;
            }
        }

        internal void Step(Phase phase)
        {
            while (!done)
            {
                if (!CanResume(phase)) return;
                var top = stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Stop();
                    return;
                }
                if (done) return;
                if (!moved)
                {
                    stack.Pop();
                    if (stack.Count == 0)
                    {
                        done = true;
                        return;
                    }
                    wait = Wait.None;
                    continue;
                }
                var current = top.Current;
                waitFrame = Time.frameCount;
                switch (current)
                {
                    case null:
                        wait = Wait.Frame;
                        return;
                    case WaitForSeconds seconds:
                        wait = Wait.Seconds;
                        resumeAt = Time.timeAsDouble + seconds.seconds;
                        return;
                    case WaitForSecondsRealtime realtime:
                        wait = Wait.RealSeconds;
                        resumeAt = Time.unscaledTimeAsDouble + realtime.waitTime;
                        return;
                    case WaitForFixedUpdate _:
                        wait = Wait.Fixed;
                        waitFixedStep = HostLoop.FixedStepCount;
                        return;
                    case WaitForEndOfFrame _:
                        wait = Wait.EndOfFrame;
                        return;
                    case Coroutine other:
                        wait = Wait.Routine;
                        waitingFor = other;
                        if (!other.done) return;
                        continue;
                    case IEnumerator nested:
                        stack.Push(nested);
                        wait = Wait.None;
                        continue;
                    default:
                        wait = Wait.Frame;
                        return;
                }
            }
        }
    }
}
