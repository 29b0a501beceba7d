// Stand-in for UnityEngine.Debug: log lines go to standard output; drawing does nothing.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        /// <summary>
        /// This is fixed at true. Unity gives false in non-development player builds.
        /// </summary>
        public static bool isDebugBuild => true;

        /// <summary>
        /// The context object is dropped. Unity uses it to point the Editor Console at the object
        /// that logged.
        /// </summary>
        private static void Write(string level, object message, Object context)
        {
            var text = message == null ? "Null" : message.ToString();
            System.Console.WriteLine(level == null ? text : "[" + level + "] " + text);
        }

        public static void Log(object message) => Write(null, message, null);
        public static void Log(object message, Object context) => Write(null, message, context);
        public static void LogFormat(string format, params object[] args) => Write(null, string.Format(format, args), null);
        public static void LogFormat(Object context, string format, params object[] args) => Write(null, string.Format(format, args), context);
        public static void LogWarning(object message) => Write("Warning", message, null);
        public static void LogWarning(object message, Object context) => Write("Warning", message, context);
        public static void LogWarningFormat(string format, params object[] args) => Write("Warning", string.Format(format, args), null);
        public static void LogWarningFormat(Object context, string format, params object[] args) => Write("Warning", string.Format(format, args), context);
        public static void LogError(object message) => Write("Error", message, null);
        public static void LogError(object message, Object context) => Write("Error", message, context);
        public static void LogErrorFormat(string format, params object[] args) => Write("Error", string.Format(format, args), null);
        public static void LogErrorFormat(Object context, string format, params object[] args) => Write("Error", string.Format(format, args), context);
        public static void LogException(Exception exception) => Write("Exception", exception, null);
        public static void LogException(Exception exception, Object context) => Write("Exception", exception, context);
        public static void LogAssertion(object message) => Write("Assert", message, null);

        public static void Assert(bool condition)
        {
            if (!condition) Write("Assert", "Assertion failed", null);
        }

        public static void Assert(bool condition, object message)
        {
            if (!condition) Write("Assert", message, null);
        }

        public static void Assert(bool condition, string message)
        {
            if (!condition) Write("Assert", message, null);
        }

        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration, bool depthTest) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration, bool depthTest) { }
        /// <summary>
        /// This does nothing here. Unity pauses the Editor at this call.
        /// </summary>
        public static void Break() { }
    }
}
