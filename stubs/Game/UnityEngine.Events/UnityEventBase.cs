// Stand-in for UnityEngine.Events.UnityEventBase: the listener list every UnityEvent keeps.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public abstract class UnityEventBase
    {
        internal readonly List<Delegate> listeners = new List<Delegate>();

        public void RemoveAllListeners() => listeners.Clear();

        public int GetPersistentEventCount() => 0;

        internal void Add(Delegate call)
        {
            if (call != null) listeners.Add(call);
        }

        internal void Remove(Delegate call) => listeners.Remove(call);

        /// <summary>A copy, so a listener may add or remove listeners while the event runs.</summary>
        internal Delegate[] Snapshot() => listeners.ToArray();
    }
}
