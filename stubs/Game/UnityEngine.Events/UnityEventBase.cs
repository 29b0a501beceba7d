// Stand-in for UnityEngine.Events.UnityEventBase: the listener list every UnityEvent keeps.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public abstract class UnityEventBase
    {
        internal readonly List<Delegate> listeners = new List<Delegate>();

        /// <summary>
        /// The component the event was made for. A copy of the component (Instantiate) first
        /// shares its original's event; seeing another owner, it makes its own, as listeners
        /// added at run time are not copied.
        /// </summary>
        internal object owner;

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
