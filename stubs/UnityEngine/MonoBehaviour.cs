// Stand-in for UnityEngine.MonoBehaviour (Unity engine core): messages, coroutines and Invoke.
using System.Collections;
using UnityEngine.StandIn;

namespace UnityEngine
{
    /// <summary>Script component: gets Unity's messages from the player loop.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        /// <summary>Starts a coroutine; it runs at once up to its first yield.</summary>
        public Coroutine StartCoroutine(IEnumerator routine) => PlayerLoop.StartRoutine(this, routine);

        /// <summary>Stops a coroutine started by this behaviour.</summary>
        public void StopCoroutine(Coroutine routine) => PlayerLoop.StopRoutine(routine);

        /// <summary>Stops all coroutines of this behaviour.</summary>
        public void StopAllCoroutines() => PlayerLoop.StopRoutines(this);

        /// <summary>Calls the named method after time seconds.</summary>
        public void Invoke(string methodName, float time) => PlayerLoop.AddInvoke(this, methodName, time, -1f);

        /// <summary>Calls the named method after time seconds, then every repeatRate seconds.</summary>
        public void InvokeRepeating(string methodName, float time, float repeatRate) => PlayerLoop.AddInvoke(this, methodName, time, repeatRate);

        /// <summary>Cancels all pending invokes of this behaviour.</summary>
        public void CancelInvoke() => PlayerLoop.CancelInvokes(this, null);

        /// <summary>Cancels the pending invokes of the named method.</summary>
        public void CancelInvoke(string methodName) => PlayerLoop.CancelInvokes(this, methodName);

        internal override void Lifecycle(string message)
        {
            if (message == "Start")
            {
                if (PlayerLoop.CallMethod(this, "Start") is IEnumerator routine)
                {
                    StartCoroutine(routine);
                }
                return;
            }
            PlayerLoop.CallMethod(this, message);
        }
    }
}
