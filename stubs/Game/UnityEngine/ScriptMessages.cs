// The engine stand-in's own helper (no Unity type): finds and calls a script's message methods (Awake, Update, OnDestroy...) by name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class ScriptMessages
    {
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        private static readonly Dictionary<(Type, string, bool), MethodInfo> cache = new Dictionary<(Type, string, bool), MethodInfo>();

        /// <summary>The most derived method of that name taking no argument (or one, when withArgument).</summary>
        internal static MethodInfo Find(Type type, string name, bool withArgument)
        {
            var key = (type, name, withArgument);
            if (cache.TryGetValue(key, out var found)) return found;
            for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (var m in t.GetMethods(Flags))
                {
                    if (m.Name != name || m.IsGenericMethodDefinition) continue;
                    var count = m.GetParameters().Length;
                    if (count == 0 || (withArgument && count == 1))
                    {
                        if (found == null || (withArgument && count == 1)) found = m;
                    }
                }
                if (found != null) break;
            }
            cache[key] = found;
            return found;
        }

        internal static bool Has(MonoBehaviour mb, string name) => Find(mb.GetType(), name, false) != null;

        /// <summary>Calls the message; exceptions are logged as the engine does, and a returned IEnumerator runs as a coroutine.</summary>
        internal static void Call(MonoBehaviour mb, string name)
        {
            var result = Invoke(mb, name, null, false);
            if (result is IEnumerator routine && !mb.destroyed && mb.gameObject.activeInHierarchy) mb.StartCoroutine(routine);
        }

        internal static void Send(MonoBehaviour mb, string name, object value)
        {
            var result = Invoke(mb, name, value, true);
            if (result is IEnumerator routine && !mb.destroyed && mb.gameObject.activeInHierarchy) mb.StartCoroutine(routine);
        }

        internal static object Invoke(MonoBehaviour mb, string name, object value, bool withArgument)
        {
            var method = Find(mb.GetType(), name, withArgument || value != null);
            if (method == null) return null;
            var args = method.GetParameters().Length == 1 ? new[] { value } : null;
            try
            {
                return method.Invoke(mb, args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
        }
    }
}
