// Stand-in for UnityEngine.MonoBehaviour: a script component; HostLoop calls its Awake/OnEnable/Start/Update... and steps its coroutines and Invokes.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool started;
        internal bool onEnableCalled;
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();
        private readonly List<PendingInvoke> invokes = new List<PendingInvoke>();

        public bool useGUILayout { get; set; } = true;

        public bool runInEditMode { get; set; }

        public static void print(object message) => Debug.Log(message);

        // ---- Life cycle (driven by GameObject and HostLoop) ----

        internal void HierarchyActiveChanged(bool active)
        {
            if (active)
            {
                if (!awoken)
                {
                    awoken = true;
                    ScriptMessages.Call(this, "Awake");
                    if (destroyed) return;
                }
                if (enabled && !onEnableCalled && gameObject.activeInHierarchy)
                {
                    onEnableCalled = true;
                    ScriptMessages.Call(this, "OnEnable");
                }
            }
            else
            {
                NotifyDisabled();
            }
        }

        internal void EnabledChanged()
        {
            if (!awoken || destroyed || gameObject == null || !gameObject.activeInHierarchy) return;
            if (enabled && !onEnableCalled)
            {
                onEnableCalled = true;
                ScriptMessages.Call(this, "OnEnable");
            }
            else if (!enabled && onEnableCalled)
            {
                onEnableCalled = false;
                ScriptMessages.Call(this, "OnDisable");
            }
        }

        /// <summary>The GameObject went inactive or is being destroyed: OnDisable, and its coroutines stop.</summary>
        internal void NotifyDisabled()
        {
            if (onEnableCalled)
            {
                onEnableCalled = false;
                ScriptMessages.Call(this, "OnDisable");
            }
            StopAllCoroutines();
        }

        internal void NotifyDestroyed()
        {
            if (awoken) ScriptMessages.Call(this, "OnDestroy");
            StopAllCoroutines();
            invokes.Clear();
        }

        // ---- Coroutines ----

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (destroyed || gameObject == null || !gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var coroutine = new Coroutine(this, routine);
            coroutines.Add(coroutine);
            coroutine.Step(Coroutine.Phase.Start);
            if (coroutine.done) coroutines.Remove(coroutine);
            return coroutine;
        }

        public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);

        public Coroutine StartCoroutine(string methodName, object value)
        {
            var result = ScriptMessages.Invoke(this, methodName, value, false);
            return result is IEnumerator routine ? StartCoroutine(routine) : null;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            routine.Stop();
            coroutines.Remove(routine);
        }

        public void StopCoroutine(IEnumerator routine)
        {
            foreach (var c in coroutines.ToArray())
                if (c.root == routine) StopCoroutine(c);
        }

        public void StopCoroutine(string methodName)
        {
            foreach (var c in coroutines.ToArray())
                if (c.methodName == methodName) StopCoroutine(c);
        }

        public void StopAllCoroutines()
        {
            foreach (var c in coroutines.ToArray()) c.Stop();
            coroutines.Clear();
        }

        internal void StepCoroutines(Coroutine.Phase phase)
        {
            if (coroutines.Count == 0) return;
            foreach (var c in coroutines.ToArray())
            {
                if (destroyed) return;
                c.Step(phase);
            }
            coroutines.RemoveAll(c => c.done);
        }

        // ---- Invoke ----

        public void Invoke(string methodName, float time)
        {
            invokes.Add(new PendingInvoke { methodName = methodName, due = Time.time + Math.Max(0f, time), repeatRate = -1f });
        }

        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            if (repeatRate <= 0f && repeatRate != 0f) throw new UnityException("Invoke repeat rate has to be larger than 0.00001F");
            invokes.Add(new PendingInvoke { methodName = methodName, due = Time.time + Math.Max(0f, time), repeatRate = repeatRate });
        }

        public void CancelInvoke() => invokes.Clear();

        public void CancelInvoke(string methodName) => invokes.RemoveAll(i => i.methodName == methodName);

        public bool IsInvoking() => invokes.Count > 0;

        public bool IsInvoking(string methodName) => invokes.Exists(i => i.methodName == methodName);

        internal void RunInvokes()
        {
            if (invokes.Count == 0) return;
            foreach (var pending in invokes.ToArray())
            {
                if (destroyed) return;
                if (!invokes.Contains(pending) || pending.due > Time.time) continue;
                if (pending.repeatRate > 0f)
                {
                    pending.due += pending.repeatRate;
                    if (pending.due <= Time.time) pending.due = Time.time + pending.repeatRate;
                }
                else
                {
                    invokes.Remove(pending);
                }
                ScriptMessages.Call(this, pending.methodName);
            }
        }

        private sealed class PendingInvoke
        {
            public string methodName;
            public float due;
            public float repeatRate;
        }
    }
}
