// Stand-in for Unity's coroutine types (Coroutine, yield instructions, AsyncOperation) (Unity engine core).
using System;
using System.Collections;
using UnityEngine.StandIn;

namespace UnityEngine
{
    /// <summary>Base of the values a coroutine yields to wait.</summary>
    public class YieldInstruction
    {
    }

    /// <summary>A running coroutine; yield it to wait for it to finish.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour Owner;
        internal IEnumerator Routine;
        internal bool Done;
        internal object WaitFor;
        internal int ReadyFrame;
        internal float ResumeTime = float.NegativeInfinity;
        internal bool EndOfFrame;

        internal Coroutine()
        {
        }
    }

    /// <summary>Waits the given seconds of game time.</summary>
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;

        /// <summary>Waits the given seconds.</summary>
        public WaitForSeconds(float seconds)
        {
            Seconds = seconds;
        }
    }

    /// <summary>Waits until the end of the frame.</summary>
    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    /// <summary>Yield instruction that waits while keepWaiting is true.</summary>
    public abstract class CustomYieldInstruction : IEnumerator
    {
        /// <summary>True while the coroutine should wait.</summary>
        public abstract bool keepWaiting { get; }

        /// <inheritdoc/>
        public object Current => null;

        /// <inheritdoc/>
        public bool MoveNext() => keepWaiting;

        /// <inheritdoc/>
        public virtual void Reset()
        {
        }
    }

    /// <summary>Waits the given seconds of real time.</summary>
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float waitTime;
        private float until = -1f;

        /// <summary>Waits the given seconds of real time.</summary>
        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
        }

        /// <inheritdoc/>
        public override bool keepWaiting
        {
            get
            {
                if (until < 0f)
                {
                    until = Time.realtimeSinceStartup + waitTime;
                }
                bool wait = Time.realtimeSinceStartup < until;
                if (!wait)
                {
                    until = -1f;
                }
                return wait;
            }
        }
    }

    /// <summary>An operation that finishes later; coroutines can yield it.</summary>
    public class AsyncOperation : YieldInstruction
    {
        private Action<AsyncOperation> completedHandlers;

        /// <summary>True once the operation has finished.</summary>
        public bool isDone { get; private set; }

        /// <summary>Progress from 0 to 1.</summary>
        public float progress { get; protected set; }

        /// <summary>Raised on the main thread when the operation finishes (at once if it already has).</summary>
        public event Action<AsyncOperation> completed
        {
            add
            {
                if (isDone)
                {
                    value?.Invoke(this);
                }
                else
                {
                    completedHandlers += value;
                }
            }
            remove => completedHandlers -= value;
        }

        /// <summary>Marks the operation done and raises completed, on the main thread (posted there from other threads).</summary>
        protected void Complete()
        {
            if (PlayerLoop.IsMainThread)
            {
                Finish();
            }
            else
            {
                PlayerLoop.Post(Finish);
            }
        }

        internal void CompleteNow() => Complete();

        private void Finish()
        {
            if (isDone)
            {
                return;
            }
            progress = 1f;
            isDone = true;
            Action<AsyncOperation> handlers = completedHandlers;
            completedHandlers = null;
            handlers?.Invoke(this);
        }
    }
}
