// The Jotunn stand-in's own helper (no Jotunn type): raises an event handler by handler, so one failing handler doesn't stop the rest.
using System;

namespace Jotunn
{
    internal static class EventRaiser
    {
        public static void Raise(Delegate handlers, string eventName, params object[] args)
        {
            if (handlers == null) return;
            foreach (var handler in handlers.GetInvocationList())
            {
                try
                {
                    handler.DynamicInvoke(args);
                }
                catch (System.Reflection.TargetInvocationException e)
                {
                    Logger.LogWarning("Exception thrown at event " + eventName + " in " + handler.Method.DeclaringType?.FullName +
                                      "." + handler.Method.Name + ":\n" + e.InnerException);
                }
            }
        }
    }
}
