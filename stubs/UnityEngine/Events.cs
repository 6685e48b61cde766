// Stand-in for UnityEngine.Events (Unity engine core): UnityAction delegates and UnityEvent.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    /// <summary>Base of UnityEvents: a list of runtime listeners (not copied by Instantiate).</summary>
    [Serializable]
    public abstract class UnityEventBase
    {
        private readonly List<Delegate> listeners = new List<Delegate>();

        /// <summary>Removes every runtime listener.</summary>
        public void RemoveAllListeners() => listeners.Clear();

        internal void Add(Delegate d) => listeners.Add(d);

        /// <summary>
        /// Only the last matching listener is removed, so a delegate added twice still runs once
        /// afterwards; Unity's RemoveListener drops every matching runtime listener.
        /// </summary>
        internal void Remove(Delegate d)
        {
            int i = listeners.FindLastIndex(l => l.Equals(d));
            if (i >= 0)
            {
                listeners.RemoveAt(i);
            }
        }

        internal Delegate[] Snapshot() => listeners.ToArray();
    }

    /// <summary>Event without arguments.</summary>
    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);
        public void RemoveListener(UnityAction call) => Remove(call);

        public void Invoke()
        {
            foreach (Delegate d in Snapshot())
            {
                ((UnityAction)d)();
            }
        }
    }

    /// <summary>Event with one argument.</summary>
    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);
        public void RemoveListener(UnityAction<T0> call) => Remove(call);

        public void Invoke(T0 arg0)
        {
            foreach (Delegate d in Snapshot())
            {
                ((UnityAction<T0>)d)(arg0);
            }
        }
    }
}
