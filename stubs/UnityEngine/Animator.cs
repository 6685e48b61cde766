// Stand-in for UnityEngine.Animator (Unity engine core): records triggers and fires the animation events the start declares.
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    /// <summary>Plays animations: triggers are recorded; declared animation events are sent to the GameObject at their time.</summary>
    public class Animator : Behaviour
    {
        private readonly List<(string state, float time, string function)> events = new List<(string, float, string)>();
        private readonly List<string> triggers = new List<string>();

        /// <summary>The triggers set so far, in order.</summary>
        public IReadOnlyList<string> Triggers => triggers;

        /// <summary>Declares an animation event: after time seconds of the state (null: the default state, played on enable; else a trigger's name) the function is called on the GameObject.</summary>
        public void AddEvent(string state, float time, string function) => events.Add((state, time, function));

        /// <summary>Sets a trigger: recorded, and the trigger's events are played.</summary>
        public void SetTrigger(string name)
        {
            triggers.Add(name);
            if (isActiveAndEnabled)
            {
                Play(name);
            }
        }

        internal override void Lifecycle(string message)
        {
            if (message == "OnEnable")
            {
                Play(null);
            }
            else if (message == "OnDisable")
            {
                PlayerLoop.CancelTimers(this);
            }
        }

        private void Play(string state)
        {
            foreach ((string s, float time, string function) in events)
            {
                if (s == state)
                {
                    PlayerLoop.AddTimer(this, null, time, -1f, () => gameObject.SendMessage(function));
                }
            }
        }
    }
}
