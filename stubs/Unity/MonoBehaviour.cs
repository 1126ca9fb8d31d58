// Stand-in for Unity's MonoBehaviour, Coroutine and WaitForSeconds: script components with coroutines run by Frame.Step.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        internal List<Coroutine> coroutines = new List<Coroutine>();

        internal override void ResetForClone(GameObject owner)
        {
            base.ResetForClone(owner);
            started = false;
            coroutines = new List<Coroutine>();
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine();
            c.stack.Push(routine);
            // Unity runs a coroutine up to its first yield straight away.
            coroutines.Add(c);
            c.Step(Time.time);
            return c;
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool finished;
        private float resumeAt = float.NegativeInfinity;
        private int lastFrame = -1;

        // Advances until the next yield that waits; nested enumerators run as part of their parent.
        internal void Step(float now)
        {
            // A coroutine resumes at most once a frame, so one started during Update waits for the next frame.
            if (finished || now < resumeAt || lastFrame == Time.frameCount)
            {
                return;
            }
            lastFrame = Time.frameCount;
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                if (!top.MoveNext())
                {
                    stack.Pop();
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested)
                {
                    stack.Push(nested);
                    continue;
                }
                if (current is WaitForSeconds wait)
                {
                    resumeAt = now + wait.seconds;
                }
                else
                {
                    resumeAt = float.NegativeInfinity;
                }
                return;
            }
            finished = true;
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }
}
