// Stand-in for the Unity engine (not the engine): Debug, writing each message as one line on standard output.
using System;

namespace UnityEngine
{
    public static partial class Debug
    {
        /// <summary>
        /// Always true here, whereas Unity gives true only in the Editor and in development builds.
        /// </summary>
        public static bool isDebugBuild => true;

        public static void Log(object message) => Write(string.Empty, message);
        /// <summary>
        /// The context is dropped and never written, whereas Unity uses it to point at the object
        /// in the Editor.
        /// </summary>
        public static void Log(object message, Object context) => Write(string.Empty, message);
        public static void LogWarning(object message) => Write("Warning: ", message);
        public static void LogWarning(object message, Object context) => Write("Warning: ", message);
        public static void LogError(object message) => Write("Error: ", message);
        public static void LogError(object message, Object context) => Write("Error: ", message);
        public static void LogException(Exception exception) => Write("Error: ", exception);
        public static void LogException(Exception exception, Object context) => Write("Error: ", exception);

        private static void Write(string prefix, object message)
        {
            string text = message is Exception e ? Describe(e) : message?.ToString() ?? "Null";
            Console.Out.WriteLine(prefix + text.Replace("\r", "").Replace('\n', ' '));
        }

        /// <summary>The exception's type, message and the stack frames of the scripts (not the stand-in's reflection calls).</summary>
        private static string Describe(Exception e)
        {
            var frames = new System.Collections.Generic.List<string>();
            foreach (string line in (e.StackTrace ?? string.Empty).Split('\n'))
            {
                string f = line.Trim();
                if (f.Length > 0 && !f.Contains("System.Reflection.") && !f.Contains("InvokeStub_") && !f.Contains("StandIn.Engine.Call")) frames.Add(f);
            }
            return e.GetType().Name + ": " + e.Message + (frames.Count > 0 ? " | " + string.Join(" | ", frames) : string.Empty);
        }
    }
}
