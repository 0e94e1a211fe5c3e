// Stand-in for the Unity engine (not the real engine): the log. Each message is written to the
// process's standard output and raised through Application.logMessageReceived.
using System;

namespace UnityEngine
{
    public enum LogType
    {
        Error,
        Assert,
        Warning,
        Log,
        Exception,
    }

    public static class Debug
    {
        private static readonly object Gate = new object();

        public static void Log(object message) => Write(LogType.Log, message);

        /// <summary>
        /// This and the other overloads that take a context ignore it, unlike Unity, which uses the
        /// context to link the message to that object in the editor Console.
        /// </summary>
        public static void Log(object message, Object context) => Write(LogType.Log, message);

        public static void LogWarning(object message) => Write(LogType.Warning, message);

        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);

        public static void LogError(object message) => Write(LogType.Error, message);

        public static void LogError(object message, Object context) => Write(LogType.Error, message);

        public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args));

        public static void LogFormat(Object context, string format, params object[] args) => LogFormat(format, args);

        public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, string.Format(format, args));

        public static void LogWarningFormat(Object context, string format, params object[] args) => LogWarningFormat(format, args);

        public static void LogErrorFormat(string format, params object[] args) => Write(LogType.Error, string.Format(format, args));

        public static void LogErrorFormat(Object context, string format, params object[] args) => LogErrorFormat(format, args);

        /// <summary>The message is "Type: message"; the stack trace includes the inner exceptions.</summary>
        public static void LogException(Exception exception) => LogException(exception, null);

        public static void LogException(Exception exception, Object context)
        {
            if (exception == null) throw new ArgumentNullException(nameof(exception));
            var stackTrace = exception.StackTrace ?? "";
            if (exception.InnerException != null)
                stackTrace += Environment.NewLine + "Inner exception: " + exception.InnerException;
            Write(LogType.Exception, $"{exception.GetType().Name}: {exception.Message}", stackTrace);
        }

        private static void Write(LogType type, object message, string stackTrace = "")
        {
            var condition = message?.ToString() ?? "Null";
            lock (Gate)
            {
                Console.Out.WriteLine(stackTrace.Length == 0 ? condition : condition + Environment.NewLine + stackTrace);
            }

            // This runs on the thread that logged, unlike Unity, which raises logMessageReceived
            // only on the main thread.
            Application.RaiseLogMessage(condition, stackTrace, type);
        }
    }
}
