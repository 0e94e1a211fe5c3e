using System;
using System.Text.RegularExpressions;
using JetBrains.Annotations;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LorvoZa.Platforms.WinGDK
{
	/// <summary>
	/// <c>Debug</c> that's compatible with both UnityEngine debug logging and 
	/// <br/>
	/// logs any message to the log file.
	/// </summary>
	public static class XConsole
	{
        private static readonly Regex   _unityLogRegex  = new(@"^(\[\d{3}\] |( )*\[[XxIi].*\]( .*)?)" );
		
		static IRuntimeSettings _settings;

        private static bool _initialized;

        /// <summary>
        /// Set while LogInternal hands an exception to Unity, which reports it as "Type: message"
        /// with no prefix that the pattern could match.
        /// </summary>
        [ThreadStatic] private static bool _sendingException;

        /// <summary>
        /// Only the first call takes effect; later calls keep the first settings object and do not
        /// subscribe to Unity a second time.
        /// </summary>
        public static void Initialize(IRuntimeSettings settings)
        {
	        if (_initialized)
                return;

            _settings = settings;

            // From here on every Unity log message passes through OnUnityLogMessageReceived, so
            // the setting read there must already be assigned.
            Application.logMessageReceived += OnUnityLogMessageReceived;
            _initialized = true;
        }

        /// <summary>
        /// Forwards Unity's own log messages to the log file when their severity is at or above the
        /// configured minimum, prefixed with "[Unity]" and followed by the stack trace when one
        /// exists.
        /// </summary>
        private static void OnUnityLogMessageReceived(string message, string trace, LogType type)
        {
            // cheking the log type due to the debug level
            if (UnityLogTypeToInteger(type) >= UnityLogTypeToInteger(_settings.MinimumLogLevelForUnityLogs)) {
                // Messages produced by LogInternal come back through this hook; skipping them here
                // prevents a second copy in the file.
                if (_sendingException || _unityLogRegex.IsMatch(message)) {
                    return;
                }

                // skipUnityLog is true so the message is written to the file only; sending it back
                // to the Unity console would fire this hook again.
                LogInternal("[Unity] " + message + (string.IsNullOrEmpty(trace) ? string.Empty : Environment.NewLine + trace), null, type, true);
                return;
            }
        }

        /// <summary>
        /// Orders severities as Log 0, Warning 1, Assert 2, Error 3, Exception 4, so that for
        /// example a minimum of Warning lets Warning, Assert, Error and Exception through. Unknown
        /// values map to 255, which passes any minimum.
        /// </summary>
        private static int UnityLogTypeToInteger(LogType logType)
        {
            return logType switch {
                LogType.Log => 0,
                LogType.Warning => 1,
                LogType.Assert => 2,
                LogType.Error => 3,
                LogType.Exception => 4,
                _ => 255
            };
        }

		/// <summary>
		/// Writes one message to the Unity console, unless that is skipped, and always to the log
		/// file. Every line in the file starts with a full timestamp and a severity tag.
		/// </summary>
		static void LogInternal(object message, Object context, LogType logType, bool skipUnityLog = false)
		{
			// Before Initialize runs, _settings is null, so Unity logging is on and logging on
			// other platforms is off unless the WinGDK platform is active.
			var loggingToUnity = _settings?.LoggingToUnity ?? true;
			var skipRequested = skipUnityLog;
			var loggingInOtherPlatforms =
				(_settings?.LoggingInOtherPlatforms ?? false) ||
				(XPlatform.HasInstance && XPlatform.IsWinGDKActive);
			
			// Unity output is suppressed unless both Unity logging and platform logging are
			// enabled.
			if (!loggingToUnity || !loggingInOtherPlatforms)
				skipUnityLog = true;

			// Force Unity logging when running in the editor, unless the caller itself asked to skip it
			if (Application.isEditor && skipUnityLog && !skipRequested)
                skipUnityLog = false;

			switch (logType) {
				case LogType.Log:
					if (!skipUnityLog)
						Debug.Log($"[{DateTime.Now:fff}] {message}", context);
					XLog.AppendLog($"{DateTime.Now:yyyy.MM.dd HH:mm:ss.fff} - [LOG] {message}");
					break;
				case LogType.Warning:
					if (!skipUnityLog)
						Debug.LogWarning($"[{DateTime.Now:fff}] {message}", context);
					XLog.AppendLog($"{DateTime.Now:yyyy.MM.dd HH:mm:ss.fff} - [WRN] {message}");
					break;
				case LogType.Error:
					if (!skipUnityLog)
						Debug.LogError($"[{DateTime.Now:fff}] {message}", context);
					XLog.AppendLog($"{DateTime.Now:yyyy.MM.dd HH:mm:ss.fff} - [ERR] {message}");
					break;
				case LogType.Exception:
					// A real Exception goes to Debug.LogException so that its stack trace is kept;
					// any other object is logged as an error and tagged [ERR] in the file.
					if (message is Exception exception) {
						if (!skipUnityLog) {
							_sendingException = true;
							try { Debug.LogException(exception, context); }
							finally { _sendingException = false; }
						}
						XLog.AppendLog($"{DateTime.Now:yyyy.MM.dd HH:mm:ss.fff} - [ERR] {exception}");
					}
					else {
						if (!skipUnityLog)
							Debug.LogError($"[{DateTime.Now:fff}] {message}", context);
						XLog.AppendLog($"{DateTime.Now:yyyy.MM.dd HH:mm:ss.fff} - [ERR] {message}");
					}
					break;
				// Assert messages use Debug.LogError on the console and the [ERR] tag in the file.
				case LogType.Assert:
					if (!skipUnityLog)
						Debug.LogError($"[{DateTime.Now:fff}] {message}", context);
					XLog.AppendLog($"{DateTime.Now:yyyy.MM.dd HH:mm:ss.fff} - [ERR] {message}");
					break;
				default:
					// The numeric value of the LogType is written as well, so an unmapped value
					// can be identified.
					XLog.AppendLog($"{DateTime.Now:yyyy.MM.dd HH:mm:ss.fff} - [UNK] [{(int)logType}:{logType}] {message}");
					break;
			}
		}

		// *** Without Type Overloads ***

		/// <summary>
		/// Logs message to the Unity Console and
		/// the log file.
		/// </summary>
		public static void Log(object message) => LogInternal(message, null, LogType.Log);

        /// <summary>
        /// Logs message with the generic Type name of T at the start of the message
        /// to the Unity Console and the log file.
        /// <br/>
        /// The message will be formatted like this: $"[{typeof(T).Name}] {message}"
        /// </summary>
        public static void Log<T>(object message) => LogInternal($"[{typeof(T).Name}] {message}", null, LogType.Log);

        /// <summary>
        /// Logs message to the Unity Console and
        /// the log file.
        /// </summary>
        public static void Log(object message, Object context) => LogInternal(message, context, LogType.Log);

        /// <summary>
        /// Logs message with the generic Type name of T at the start of the message
        /// to the Unity Console and the log file.
        /// <br/>
        /// The message will be formatted like this: $"[{typeof(T).Name}] {message}"
        /// </summary>
        public static void Log<T>(object message, Object context) => LogInternal($"[{typeof(T).Name}] {message}", context, LogType.Log);

        /// <summary>
        /// Logs message to the Unity Console and
        /// the log file as a warning.
        /// </summary>
        public static void LogWarning(object message) => LogInternal(message, null, LogType.Warning);

        /// <summary>
        /// Logs message with the generic Type name of T at the start of the message
        /// to the Unity Console and the log file as a warning.
        /// <br/>
        /// The message will be formatted like this: $"[{typeof(T).Name}] {message}"
        /// </summary>
        public static void LogWarning<T>(object message) => LogInternal($"[{typeof(T).Name}] {message}", null, LogType.Warning);

        /// <summary>
        /// Logs message to the Unity Console and
        /// the log file as a warning.
        /// </summary>
        public static void LogWarning(object message, Object context) => LogInternal(message, context, LogType.Warning);

        /// <summary>
        /// Logs message with the generic Type name of T at the start of the message
        /// to the Unity Console and the log file as a warning.
        /// <br/>
        /// The message will be formatted like this: $"[{typeof(T).Name}] {message}"
        /// </summary>
        public static void LogWarning<T>(object message, Object context) => LogInternal($"[{typeof(T).Name}] {message}", context, LogType.Warning);

        /// <summary>
        /// Logs message to the Unity Console and
        /// the log file as an error.
        /// </summary>
        public static void LogError(object message) => LogInternal(message, null, LogType.Error);

        /// <summary>
        /// Logs message with the generic Type name of T at the start of the message
        /// to the Unity Console and the log file as an error.
        /// <br/>
        /// The message will be formatted like this: $"[{typeof(T).Name}] {message}"
        /// </summary>
        public static void LogError<T>(object message) => LogInternal($"[{typeof(T).Name}] {message}", null, LogType.Error);

        /// <summary>
        /// Logs message to the Unity Console and
        /// the log file as an error.
        /// </summary>
        public static void LogError(object message, Object context) => LogInternal(message, context, LogType.Error);

        /// <summary>
        /// Logs message with the generic Type name of T at the start of the message
        /// to the Unity Console and the log file as an error.
        /// <br/>
        /// The message will be formatted like this: $"[{typeof(T).Name}] {message}"
        /// </summary>
        public static void LogError<T>(object message, Object context) => LogInternal($"[{typeof(T).Name}] {message}", context, LogType.Error);

        /// <summary>
        /// Logs message to the Unity Console and
        /// the log file as an error with a stack trace of the exception.
        /// </summary>
        public static void LogException(Exception exception) => LogInternal(exception, null, LogType.Exception);

        /// <summary>
        /// Logs message to the Unity Console and
        /// the log file as an error with a stack trace of the exception.
        /// </summary>
        public static void LogException(Exception exception, Object context) => LogInternal(exception, context, LogType.Exception);

        /// <summary>
        /// Logs message to the Unity Console and
        /// the log file as an error with a stack trace of the exception.
        /// </summary>
        public static void LogException(string   message, Exception exception) => LogInternal(new Exception(message, exception), null, LogType.Exception);

        /// <summary>
        /// Logs message to the Unity Console and
        /// the log file as an error with a stack trace of the exception.
        /// </summary>
        public static void LogException(string message, Exception exception, Object context) => LogInternal(new Exception(message, exception), context, LogType.Exception);

        /// <summary>
        /// Nothing is logged when the condition holds; on failure the message goes out as
        /// LogType.Assert.
        /// </summary>
        public static void LogAssert(bool condition)
        {
	        if (condition)
		        return;

	        LogInternal("Assertion failed", null, LogType.Assert);
        }

        public static void LogAssert<T>(bool condition)
        {
	        if (condition)
		        return;

	        LogInternal($"[{typeof(T).Name}] Assertion failed", null, LogType.Assert);
        }

        public static void LogAssert(bool condition, object message)
        {
	        if (condition)
		        return;

	        LogInternal(message, null, LogType.Assert);
        }

        public static void LogAssert<T>(bool condition, object message)
        {
	        if (condition)
		        return;

	        LogInternal($"[{typeof(T).Name}] {message}", null, LogType.Assert);
        }

        public static void LogAssert(bool condition, object message, Object context)
        {
	        if (condition)
		        return;

	        LogInternal(message, context, LogType.Assert);
        }

        public static void LogAssert<T>(bool condition, object message, Object context)
        {
	        if (condition)
		        return;

	        LogInternal($"[{typeof(T).Name}] {message}", context, LogType.Assert);
        }

        // *** With Actual Type Overloads ***

        /// <summary>
        /// Logs message with the Type name at the start of the message
        /// to the Unity Console and the log file.
        /// <br/>
        /// The message will be formatted like this: $"[{type.Name}] {message}"
        /// </summary>
        public static void Log(Type type, object message) => LogInternal($"[{type.Name}] {message}", null, LogType.Log);

        /// <summary>
        /// Logs message with the Type name at the start of the message
        /// to the Unity Console and the log file.
        /// <br/>
        /// The message will be formatted like this: $"[{type.Name}] {message}"
        /// </summary>
        public static void Log(Type type, object message, Object context) => LogInternal($"[{type.Name}] {message}", context, LogType.Log);

        /// <summary>
        /// Logs message with the Type name at the start of the message
        /// to the Unity Console and the log file as a warning.
        /// <br/>
        /// The message will be formatted like this: $"[{type.Name}] {message}"
        /// </summary>
        public static void LogWarning(Type type, object message) => LogInternal($"[{type.Name}] {message}", null, LogType.Warning);

        /// <summary>
        /// Logs message with the Type name at the start of the message
        /// to the Unity Console and the log file as a warning.
        /// <br/>
        /// The message will be formatted like this: $"[{type.Name}] {message}"
        /// </summary>
        public static void LogWarning(Type type, object message, Object context) => LogInternal($"[{type.Name}] {message}", context, LogType.Warning);

        /// <summary>
        /// Logs message with the Type name at the start of the message
        /// to the Unity Console and the log file as an error.
        /// <br/>
        /// The message will be formatted like this: $"[{type.Name}] {message}"
        /// </summary>
        public static void LogError(Type type, object message) => LogInternal($"[{type.Name}] {message}", null, LogType.Error);

        /// <summary>
        /// Logs message with the Type name at the start of the message
        /// to the Unity Console and the log file as an error.
        /// <br/>
        /// The message will be formatted like this: $"[{type.Name}] {message}"
        /// </summary>
        public static void LogError(Type type, object message, Object context) => LogInternal($"[{type.Name}] {message}", context, LogType.Error);

        /// <summary>
        /// Logs message with the Type name at the start of the message
        /// to the Unity Console and the log file as an error along with a
        /// stack trace of the exception.
        /// </summary>
        public static void LogException(Type      type, Exception exception)                => LogInternal(new Exception($"[{type.Name}] {exception.Message}", exception), null, LogType.Exception);

        /// <summary>
        /// Logs message with the Type name at the start of the message
        /// to the Unity Console and the log file as an error along with a
        /// stack trace of the exception.
        /// </summary>
        public static void LogException(Type      type, Exception exception, Object context) => LogInternal(new Exception($"[{type.Name}] {exception.Message}", exception), context, LogType.Exception);

        /// <summary>
        /// Logs message with the Type name at the start of the message
        /// to the Unity Console and the log file as an error along with a
        /// stack trace of the exception.
        /// </summary>
        public static void LogException(Type      type, string message, Exception exception)                => LogInternal(new Exception($"{type.Name}: {message}", exception), null, LogType.Exception);

        /// <summary>
        /// Logs message with the Type name at the start of the message
        /// to the Unity Console and the log file as an error along with a
        /// stack trace of the exception.
        /// </summary>
        public static void LogException(Type      type, string message, Exception exception, Object context) => LogInternal(new Exception($"{type.Name}: {message}", exception), context, LogType.Exception);

        public static void LogAssert(Type type, bool condition)
        {
	        if (condition)
		        return;

	        LogInternal($"[{type.Name}] Assertion failed", null, LogType.Assert);
        }

        /// <summary>
        /// This overload and the next one use a "Type: message" prefix instead of the "[Type]
        /// message" form used elsewhere.
        /// </summary>
        public static void LogAssert(Type type, bool condition, object message)
        {
	        if (condition)
		        return;

	        LogInternal($"{type.Name}: {message}", null, LogType.Assert);
        }

        public static void LogAssert(Type type, bool condition, object message, Object context)
        {
	        if (condition)
		        return;

	        LogInternal($"{type.Name}: {message}", context, LogType.Assert);
        }

        // *** With Formatting Overloads ***

        /// <summary>
        /// Logs message with formatting to the Unity Console and
        /// the log file.
        /// <br/>
        /// The message will be formatted like this: string.Format(<paramref name="format"/>, <paramref name="args"/>)
        /// </summary>
        [StringFormatMethod("format")]
        public static void Log(string format, params object[] args)
        {
            // With no arguments the format string is logged as it is, so literal braces do not
            // make string.Format throw. With arguments, braces that do not match throw
            // FormatException.
            if (args.Length == 0)
                LogInternal(format, null, LogType.Log);
            else
                LogInternal(string.Format(format, args), null, LogType.Log);
        }

        /// <summary>
        /// Logs message with formatting to the Unity Console and
        /// the log file.
        /// <br/>
        /// The message will be formatted like this: $"[{typeof(T).Name}] " + string.Format(<paramref name="format"/>, <paramref name="args"/>)
        /// </summary>
        [StringFormatMethod("format")]
        public static void Log<T>(string format, params object[] args)
        {
            if (args.Length == 0)
                LogInternal($"[{typeof(T).Name}] " + format, null, LogType.Log);
            else
                LogInternal($"[{typeof(T).Name}] " + string.Format(format, args), null, LogType.Log);
        }

        /// <summary>
        /// Logs message with formatting to the Unity Console and
        /// the log file.
        /// <br/>
        /// The message will be formatted like this: $"[{type.Name}] " + string.Format(<paramref name="format"/>, <paramref name="args"/>)
        /// </summary>
        [StringFormatMethod("format")]
        public static void Log(Type type, string format, params object[] args)
        {
            if (args.Length == 0)
                LogInternal($"[{type.Name}] " + format, null, LogType.Log);
            else
                LogInternal($"[{type.Name}] " + string.Format(format, args), null, LogType.Log);
        }

        /// <summary>
        /// Logs message with formatting to the Unity Console and
        /// the log file as a warning.
        /// <br/>
        /// The message will be formatted like this: string.Format(<paramref name="format"/>, <paramref name="args"/>)
        /// </summary>
        [StringFormatMethod("format")]
        public static void LogWarning(string format, params object[] args)
        {
            if (args.Length == 0)
                LogInternal(format, null, LogType.Warning);
            else
                LogInternal(string.Format(format, args), null, LogType.Warning);
        }

        /// <summary>
        /// Logs message with formatting to the Unity Console and
        /// the log file as a warning.
        /// <br/>
        /// The message will be formatted like this: $"[{typeof(T).Name}] " + string.Format(<paramref name="format"/>, <paramref name="args"/>)
        /// </summary>
        [StringFormatMethod("format")]
        public static void LogWarning<T>(string format, params object[] args)
        {
            if (args.Length == 0)
                LogInternal($"[{typeof(T).Name}] " + format, null, LogType.Warning);
            else
                LogInternal($"[{typeof(T).Name}] " + string.Format(format, args), null, LogType.Warning);
        }

        /// <summary>
        /// Logs message with formatting to the Unity Console and
        /// the log file as a warning.
        /// <br/>
        /// The message will be formatted like this: $"[{type.Name}] " + string.Format(<paramref name="format"/>, <paramref name="args"/>)
        /// </summary>
        [StringFormatMethod("format")]
        public static void LogWarning(Type type, string format, params object[] args)
        {
            if (args.Length == 0)
                LogInternal($"[{type.Name}] " + format, null, LogType.Warning);
            else
                LogInternal($"[{type.Name}] " + string.Format(format, args), null, LogType.Warning);
        }

        /// <summary>
        /// Logs message with formatting to the Unity Console and
        /// the log file as an error.
        /// <br/>
        /// The message will be formatted like this: string.Format(<paramref name="format"/>, <paramref name="args"/>)
        /// </summary>
        [StringFormatMethod("format")]
        public static void LogError(string format, params object[] args)
        {
            if (args.Length == 0)
                LogInternal(format, null, LogType.Error);
            else
                LogInternal(string.Format(format, args), null, LogType.Error);
        }

        /// <summary>
        /// Logs message with formatting to the Unity Console and
        /// the log file as an error.
        /// <br/>
        /// The message will be formatted like this: $"[{typeof(T).Name}] " + string.Format(<paramref name="format"/>, <paramref name="args"/>)
        /// </summary>
        [StringFormatMethod("format")]
        public static void LogError<T>(string format, params object[] args)
        {
            if (args.Length == 0)
                LogInternal($"[{typeof(T).Name}] " + format, null, LogType.Error);
            else
                LogInternal($"[{typeof(T).Name}] " + string.Format(format, args), null, LogType.Error);
        }

        /// <summary>
        /// Logs message with formatting to the Unity Console and
        /// the log file as an error.
        /// <br/>
        /// The message will be formatted like this: $"[{type.Name}] " + string.Format(<paramref name="format"/>, <paramref name="args"/>)
        /// </summary>
        [StringFormatMethod("format")]
        public static void LogError(Type type, string format, params object[] args)
        {
            if (args.Length == 0)
                LogInternal($"[{type.Name}] " + format, null, LogType.Error);
            else
                LogInternal($"[{type.Name}] " + string.Format(format, args), null, LogType.Error);
        }

        /// <summary>
        /// No formatting happens when the condition holds, so the arguments are never formatted in
        /// that case.
        /// </summary>
        [StringFormatMethod("format")]
        public static void LogAssert(bool condition, string format, params object[] args)
        {
            if (condition)
                return;

            if (args.Length == 0)
                LogInternal(format, null, LogType.Assert);
            else
                LogInternal(string.Format(format, args), null, LogType.Assert);
        }

        [StringFormatMethod("format")]
        public static void LogAssert<T>(bool condition, string format, params object[] args)
        {
            if (condition)
                return;

            if (args.Length == 0)
                LogInternal($"[{typeof(T).Name}] " + format, null, LogType.Assert);
            else
                LogInternal($"[{typeof(T).Name}] " + string.Format(format, args), null, LogType.Assert);
        }

        [StringFormatMethod("format")]
        public static void LogAssert(Type type, bool condition, string format, params object[] args)
        {
            if (condition)
                return;

            if (args.Length == 0)
                LogInternal($"[{type.Name}] " + format, null, LogType.Assert);
            else
                LogInternal($"[{type.Name}] " + string.Format(format, args), null, LogType.Assert);
        }
	}
}
