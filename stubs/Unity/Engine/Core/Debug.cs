// Stand-in for UnityEngine.Debug (Unity engine): logs to standard output.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        static readonly object s_lock = new();

        static void Write(string prefix, object message)
        {
            lock (s_lock)
            {
                Console.Out.WriteLine(prefix + (message?.ToString() ?? "Null"));
                Console.Out.Flush();
            }
        }

        public static void Log(object message) => Write("", message);
        public static void LogWarning(object message) => Write("Warning: ", message);
        public static void LogError(object message) => Write("Error: ", message);
        public static void LogException(Exception exception) => Write("Exception: ", exception);
        /// <summary>
        /// The context is ignored here, while Unity links the logged message to that object.
        /// </summary>
        public static void LogException(Exception exception, Object context) => LogException(exception);
    }
}
