using System;
using System.Collections;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Unity.XGamingRuntime.Interop;
using UnityEngine;

namespace LorvoZa.Platforms.WinGDK
{
    /// <summary>
    ///     Main class to interact with Xbox Services API, providing various methods and utilities to handle asynchronous
    ///     operations,
    ///     safe coroutine executions, and common error handling in a Unity environment.
    /// </summary>
    public static class XAPI
    {
        /// <summary>
        /// Used whenever a caller passes a null, empty or whitespace-only message, so every thrown
        /// or logged error keeps the "[XAPI]"-style context.
        /// </summary>
        public const string XAPI_DEFAULT_ERROR_MESSAGE = "An error occurred when executing an Xbox API function.";

        /// <summary>
        ///     [Shortcut] Checks if the active platform is WinGDK
        /// </summary>
        public static bool IsActive => XPlatform.IsWinGDKActive;

        /// <summary>
        ///     [Shortcut] Returns whether the current build is an editor build.
        /// </summary>
        public static bool IsEditor => XPlatform.IsEditorActive;

        /// <summary>
        ///     Wrapper method to execute an action and handle its result. The wrapper handles the XAPI result immediately.
        /// </summary>
        /// <param name="action">The function to execute, expected to return an HRESULT integer</param>
        /// <param name="errorMessage">Optional error message to be thrown/logged if the execution fails</param>
        /// <param name="skipInEditor">If true, skips execution when in a Unity Editor environment</param>
        /// <exception cref="XException">If the executed function returns a non-zero HRESULT</exception>
        public static void Execute(Func<int> action, string errorMessage = null, bool skipInEditor = false)
        {
            // Don't execute this action if unity editor is open and we prefer to skip
            if (IsEditor && skipInEditor)
            {
                // Skipping counts as success: nothing is invoked and nothing is thrown.
                return;
            }

            var result = action.Invoke();
            EnsureSuccessfulHResult(result, errorMessage);
        }


        /// <summary>
        ///     Ensures that the given result indicates success, throwing an exception if it fails.
        /// </summary>
        /// <param name="result">The result to check - a non-zero value indicates failure</param>
        /// <param name="errorMessage">Optional custom error message to be used if the operation fails</param>
        /// <exception cref="XException">Thrown when the result indicates a failure</exception>
        public static void EnsureSuccessfulHResult(int result, string errorMessage = null)
        {
            // The message is resolved before the check so that both the throw and the log paths
            // use the same fallback text.
            var exceptionMessage = string.IsNullOrWhiteSpace(errorMessage) ? XAPI_DEFAULT_ERROR_MESSAGE : errorMessage;

            // HR.FAILED tests the sign bit, so any negative HRESULT fails while zero and positive
            // codes such as S_FALSE pass.
            if (HR.FAILED(result))
            {
                // The raw code is kept on the exception so callers can branch on it, for example
                // through HR_ToXSaveResult.
                throw new XException("[XAPI] " + exceptionMessage + $" (HResult {result.HR_ToString()})", result);
            }
        }

        /// <summary>
        ///     Executes a synchronous operation and checks the result code. Logs an error if the operation fails.
        /// </summary>
        /// <param name="result">The result code from the synchronous operation</param>
        /// <param name="errorMessage">Optional custom error message to be used if the operation fails</param>
        /// <returns>True if the result code indicates success, false otherwise</returns>
        public static bool HandleHResult(int result, string errorMessage = null)
        {
            var _errorMessage = string.IsNullOrWhiteSpace(errorMessage) ? XAPI_DEFAULT_ERROR_MESSAGE : errorMessage;
            // Positive non-zero codes count as success here, the same as in
            // EnsureSuccessfulHResult.
            var isSuccess = !HR.FAILED(result);

            if (isSuccess)
            {
                return true;
            }

            XConsole.LogError(typeof(XAPI), _errorMessage + $" (HResult {result.HR_ToString()})");

            return false;
        }

        /// <summary>
        ///     Executes an asynchronous operation and waits until it's completed.
        /// </summary>
        /// <param name="invokerWithHandler">The wrapper performing the XAPI async call given an XGameRuntime result handler</param>
        /// <param name="errorMessage">Optional custom error message to be used if the operation fails</param>
        /// <param name="skipInEditor">If true, skips execution when in a Unity Editor environment</param>
        /// <exception cref="XException">If the async result handler returned a non-zero HRESULT</exception>
        public static IEnumerator ExecuteAsync(
            Action<Action<int>> invokerWithHandler,
            string errorMessage,
            bool skipInEditor = false)
        {
            // Don't execute this action if unity editor is open and we prefer to skip
            if (IsEditor && skipInEditor)
            {
                yield break;
            }

            // The null value means "no callback yet". Any HRESULT, including a failing one, ends
            // the wait below.
            int? asyncResult = null;

            // XGameRuntime may not dispatch events under Unity's main thread, so we need to capture the result
            // into a nullable int to avoid "Fiber Thread is null" errors (it's definitely not XGameRuntime's
            // issue, but if I use Unity's asynchronous methods right within the handler I'm going to have issues).
            invokerWithHandler(
                hresult =>
                {
                    // Only the result is stored here; the check below runs in the coroutine, so its
                    // exception reaches the caller instead of the runtime's dispatch.
                    asyncResult = hresult;
                });

            // The wait polls once per frame on Unity's side. If the handler is never called, this
            // coroutine never ends.
            yield return new WaitUntil(() => asyncResult.HasValue);

            // The check throws an exception if the result is a failed result.
            // This method application must be fail-fast since WinGDK is highly asynchronous.
            EnsureSuccessfulHResult(asyncResult.Value, errorMessage);
        }

        /// <summary>
        ///     Executes an asynchronous operation expecting a (successful) result, and waits until it's completed, calling the
        ///     provided <c>onResult</c> method with the obtained result.
        /// </summary>
        /// <param name="invokerWithHandler">The wrapper performing the XAPI async call given an XGameRuntime result handler</param>
        /// <param name="onResult">The method to call with the obtained result (only called if the result is successful)</param>
        /// <param name="errorMessage">Optional custom error message to be used if the operation fails</param>
        /// <param name="skipInEditor">If true, skips execution when in a Unity Editor environment</param>
        /// <typeparam name="T">The type of the result</typeparam>
        /// <exception cref="XException">If the async result handler returned a non-zero HRESULT</exception>
        public static IEnumerator ExecuteAsync<T>(
            Action<Action<int, T>> invokerWithHandler,
            Action<T> onResult,
            string errorMessage,
            bool skipInEditor = false)
        {
            // Don't execute this action if unity editor is open and we prefer to skip
            if (IsEditor && skipInEditor)
            {
                // In the editor skip path the callback gets default(T), so callers must accept
                // null or zero here.
                onResult?.Invoke(default);
                yield break;
            }

            int? asyncResult = null;

            // XGameRuntime may not dispatch events under Unity's main thread, so we need to capture the result
            // into a nullable int to avoid "Fiber Thread is null" errors (it's definitely not XGameRuntime's
            // issue, but if I use Unity's asynchronous methods right within the handler I'm going to have issues).
            invokerWithHandler(
                (hresult, result) =>
                {
                    // The assignment comes first so that a failing HRESULT still releases the
                    // WaitUntil below, even though onResult is then never reached.
                    asyncResult = hresult;

                    // The check throws an exception if the result is a failed result.
                    // This method application must be fail-fast since WinGDK is highly asynchronous.
                    EnsureSuccessfulHResult(hresult, errorMessage);

                    // Dispatch the result to the provided callback
                    onResult(result);
                });

            yield return new WaitUntil(() => asyncResult.HasValue);
        }

        /// <summary>
        ///     Tries to execute an asynchronous operation and waits until it's completed, handling the result code manually.
        ///     This method does not throw exceptions on failure, instead logging errors and using callbacks for error handling.
        /// </summary>
        /// <param name="invokerWithHandler">The wrapper performing the XAPI async call given an XGameRuntime result handler</param>
        /// <param name="onResult">The method to call with the obtained result (only called if the result is successful)</param>
        /// <param name="errorMessage">Optional custom error message to be logged if the operation fails</param>
        /// <param name="skipInEditor">If true, skips execution when in a Unity Editor environment</param>
        /// <typeparam name="T">The type of the result</typeparam>
        public static IEnumerator TryExecuteAsync<T>(
            Action<Action<int, T>> invokerWithHandler, Action<bool, T> onResult, string errorMessage,
            bool skipInEditor = false)
        {
            // Don't execute this action if unity editor is open and we prefer to skip
            if (IsEditor && skipInEditor)
            {
                // In the editor skip path the callback gets false, the same as on a failed call,
                // so callers cannot tell skipped from failed.
                onResult?.Invoke(false, default);
                yield break;
            }

            int? asyncResult = null;

            // XGameRuntime may not dispatch events under Unity's main thread, so we need to capture the result
            // into a nullable int to avoid "Fiber Thread is null" errors (it's definitely not XGameRuntime's
            // issue, but if I use Unity's asynchronous methods right within the handler I'm going to have issues).
            invokerWithHandler(
                (hresult, result) =>
                {
                    // The value is set before the callbacks run, so an exception thrown from
                    // onResult cannot stall the wait.
                    asyncResult = hresult;

                    // Validate the HRESULT, log the error if needed. When failed, dispatch the result to onResult's false.
                    var status = HandleHResult(hresult, errorMessage);

                    // Dispatch the result to the provided callback
                    if (status)
                    {
                        onResult(true, result);
                        return;
                    }

                    onResult(false, default);
                });

            yield return new WaitUntil(() => asyncResult.HasValue);
        }

        /// <summary>
        ///     Executes an asynchronous operation and waits until it's completed, returning the result.
        /// </summary>
        /// <param name="enumerator">Coroutine method body</param>
        /// <returns>The awaited task</returns>
        public static Task ExecuteEnumeratorAsync(IEnumerator enumerator)
        {
            // The bool payload carries no meaning; the task only signals completion or fault.
            var tcs = new TaskCompletionSource<bool>();

            // Create the coroutine on the Unity main thread
            XPlatformService.RunAsync(ExecuteCoroutineSafe(enumerator, tcs));
            // The task faults with the coroutine's first exception and never completes if the
            // coroutine is stopped externally.
            return tcs.Task;
        }

        /// <summary>
        ///     Tries to execute a coroutine method body setting a provided task completion source.
        /// </summary>
        /// <param name="enumerator">Coroutine method body</param>
        /// <param name="tcs">Task completion source to receive the result</param>
        /// <param name="errorMessage">Optional custom error message to be logged/forwarded if the operation fails</param>
        /// <param name="suppressException">If true, does not rethrow exceptions that occur during the execution to Unity console</param>
        /// <returns>An IEnumerator coroutine</returns>
        public static IEnumerator ExecuteCoroutineSafe(IEnumerator enumerator,
            TaskCompletionSource<bool> tcs,
            string errorMessage = null, bool suppressException = false)
        {
            // Yielding the inner IEnumerator relies on the caller, such as Unity or the stack
            // walker, to run it as a nested coroutine.
            yield return ExecuteCoroutineSafe(enumerator, errorMessage, suppressException, tcs);
        }

        /// <summary>
        ///     Tries to execute a coroutine method body setting a provided task completion source, including a result callback
        ///     method.
        /// </summary>
        /// <param name="enumerator">Coroutine method body</param>
        /// <param name="errorMessage">Optional custom error message to be logged/forwarded if the operation fails</param>
        /// <param name="suppressException">If true, does not rethrow exceptions that occur during the execution to Unity console</param>
        /// <param name="resultCallback">A callback method receiving a boolean result value (true if the execution was successful)</param>
        /// <returns>An IEnumerator coroutine</returns>
        public static IEnumerator ExecuteCoroutineSafe(IEnumerator enumerator, string errorMessage,
            bool suppressException = false, Action<bool> resultCallback = null)
        {
            yield return ExecuteCoroutineSafe(enumerator, errorMessage, suppressException, null, resultCallback);
        }

        // Internal method used by the wrapper public ones
        static IEnumerator ExecuteCoroutineSafe(IEnumerator enumerator, string errorMessage, bool suppressException,
            TaskCompletionSource<bool> tcs, Action<bool> resultCallback = null)
        {
            // Stack to simulate recursive coroutine execution without actual recursion
            var stack = new System.Collections.Generic.Stack<IEnumerator>();
            // Nested IEnumerators are walked here instead of being yielded to Unity, so an
            // exception at any depth reaches the single catch below.
            stack.Push(enumerator);

            while (stack.Count > 0)
            {
                var currentEnumerator = stack.Peek();
                object current;

                try
                {
                    // Only MoveNext and Current are inside the try, because C# forbids yield
                    // return inside a try that has a catch.
                    if (!currentEnumerator.MoveNext())
                    {
                        // A finished inner enumerator resumes its parent on the same frame, with
                        // no extra yield in between.
                        stack.Pop();
                        continue;
                    }

                    current = currentEnumerator.Current;
                }
                catch (Exception ex)
                {
                    // Log the error if needed
                    if (!suppressException)
                    {
                        if (!string.IsNullOrWhiteSpace(errorMessage))
                        {
                            XConsole.LogException(typeof(XAPI), errorMessage, ex);
                        }
                        else
                        {
                            XConsole.LogException(typeof(XAPI), ex);
                        }
                    }

                    // tcs and resultCallback are each signalled once, on either this path or the
                    // success path at the end.
                    tcs?.SetException(ex);
                    resultCallback?.Invoke(false);
                    yield break;
                }

                // If there's another coroutine yielded, push it onto the stack
                if (current is IEnumerator nestedCoroutine)
                {
                    // A nested coroutine is started immediately, not on the next frame, matching
                    // Unity's own nested-coroutine timing.
                    stack.Push(nestedCoroutine);
                }
                else
                {
                    // Values that are not IEnumerators, such as WaitForSeconds or null, are handed
                    // to Unity to schedule.
                    yield return current; // Continue with other yield actions
                }
            }

            // SetResult throws if the TaskCompletionSource was already completed elsewhere.
            tcs?.SetResult(true);
            resultCallback?.Invoke(true);
        }

        /// <summary>
        ///     Waits for a task to complete within a coroutine in a blocking manner, with a timeout.
        /// </summary>
        /// <param name="tcs">The task completion source of the task</param>
        /// <param name="timeout">Timeout in milliseconds</param>
        /// <param name="finally">
        ///     Optional action to be executed after the wait operation completes (must be executed even on
        ///     failure)
        /// </param>
        /// <param name="timeoutStrategy">Specifies how to handle a timeout</param>
        /// <param name="customErrorMessage">Optional custom error message to be thrown if the operation times out</param>
        /// <typeparam name="T">The type of the task result</typeparam>
        /// <returns>An IEnumerator usable as a Unity coroutine</returns>
        public static IEnumerator WaitForEnumerator<T>(TaskCompletionSource<T> tcs, int timeout = -1,
            [CanBeNull] Action @finally = null,
            XTimeoutStrategy timeoutStrategy = XTimeoutStrategy.ThrowCancelledException,
            string customErrorMessage = null)
        {
            // timeout == -1 means wait forever. Any other negative value or zero times out on the
            // first check.
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            // The exception is built up front so its stack trace captures the caller of the wait,
            // not the timeout point.
            var exception = new
                XTimeoutException("[XAPI] " + (customErrorMessage ?? "Timeout waiting for task to complete."),
                    Environment.StackTrace);

            // This is polled once per frame, so the real timeout precision is one frame. For
            // example, a 100 ms timeout at 30 fps ends after about 4 frames.
            while (!tcs.Task.IsCompleted && (stopwatch.ElapsedMilliseconds < timeout || timeout == -1))
            {
                yield return null;
            }

            stopwatch.Stop();

            if (tcs.Task.IsCompleted)
            {
                // @finally runs exactly once on every path, including the throwing one.
                @finally?.Invoke();
                yield break;
            }

            // Handle timeout as per the specified strategy
            switch (timeoutStrategy)
            {
                case XTimeoutStrategy.SetTaskCompleted:
                    // The Try* setters do nothing if the task completed between the loop check and
                    // this point.
                    tcs.TrySetResult(default); // Optional timeout result

                    // This is not considered a failure as it's "by design".
                    break;

                case XTimeoutStrategy.SetTaskCancelled:
                    tcs.TrySetCanceled();
                    break;

                case XTimeoutStrategy.SetTaskException:
                    tcs.TrySetException(exception);
                    break;

                case XTimeoutStrategy.ThrowCancelledException:
                // Unknown strategy values fall through to the throwing behaviour.
                default:
                    tcs.TrySetException(exception);

                    // Rethrow the exception, this works also when awaiting and calls the @finally clause
                    @finally?.Invoke();
                    // The exception leaves the coroutine, which Unity logs and stops. Code
                    // awaiting the task sees it through TrySetException.
                    throw exception;
            }

            // This runs only after the non-throwing strategies.
            @finally?.Invoke();
        }

        /// <summary>
        ///     Waits for a task to complete within a coroutine in a blocking manner, with a timeout.
        /// </summary>
        /// <param name="tcs">The task completion source of the task</param>
        /// <param name="timeout">Timeout in milliseconds</param>
        /// <returns>The task completion source result</returns>
        public static T WaitFor<T>(TaskCompletionSource<T> tcs, int timeout = -1)
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            while (!tcs.Task.IsCompleted && (stopwatch.ElapsedMilliseconds < timeout || timeout == -1))
            {
                // This blocks the calling thread. If the task is completed by a coroutine on the
                // main thread, calling this from the main thread never returns until the timeout.
                System.Threading.Thread.Sleep(1);
            }

            stopwatch.Stop();

            if (!tcs.Task.IsCompleted)
            {
                throw new TimeoutException("[XAPI] Timeout waiting for task to complete.");
            }

            // Result rethrows a faulted task's error wrapped in an AggregateException, and a
            // cancelled one as well.
            return tcs.Task.Result;
        }

        /// <summary>
        ///     Converts a HRESULT integer to its corresponding full name, including the Xbox Service & GDK error code names.
        /// </summary>
        /// <param name="hr">The HRESULT integer to convert</param>
        /// <returns>The full name of the HRESULT code</returns>
        public static string HR_ToString(this int hr)
        {
            var _name = FindXboxErrorName(hr);

            if (_name == null)
            {
                // The name is left out only when the reflection lookup itself failed. An unmatched
                // code still gets "E_XAPI_UNKNOWN".
                return $"0x{hr:x8}";
            }

            return $"0x{hr:x8} {_name}";
        }

        /// <summary>
        ///     Converts a HRESULT integer to its corresponding full name, including the Xbox Service & GDK error code names.
        /// </summary>
        /// <param name="hr">The HRESULT integer to convert</param>
        /// <returns>The full name of the HRESULT code</returns>
        public static string HR_ToString(this uint hr)
        {
            // The uint overload searches the uint table first, then the int table through a
            // bit-preserving cast. For example, 0x80004005u matches int -2147467259.
            var _name = FindXboxErrorName(hr);

            if (_name == null)
            {
                return $"0x{hr:x8}";
            }

            return $"0x{hr:x8} {_name}";
        }

        /// <summary>
        ///     Converts a HRESULT integer to its corresponding XSaveResult enum value.
        /// </summary>
        /// <param name="hr">The HRESULT integer to convert</param>
        /// <returns>The corresponding XSaveResult enum value</returns>
        public static XSaveResult HR_ToXSaveResult(this int hr) =>
            hr switch
            {
                0 => XSaveResult.Success,
                unchecked((int)0x80830006) => XSaveResult.StorageFull,
                unchecked((int)0x80830003) => XSaveResult.LocalStorageFull,
                unchecked((int)0x8083000B) => XSaveResult.SyncFailed,
                unchecked((int)0x8083000A) => XSaveResult.NotInSync,
                unchecked((int)0x80830008) => XSaveResult.NotFound,
                unchecked((int)0x80830001) => XSaveResult.InvalidContainerName,
                unchecked((int)0x80830002) => XSaveResult.NoAccess,
                unchecked((int)0x8083000D) => XSaveResult.HandleExpired,
                _ => XSaveResult.UnknownError
            };

        /// <summary>
        ///     Finds the common XAPI error name corresponding to the given HRESULT code.
        /// </summary>
        /// <param name="hr">The HRESULT integer to search for</param>
        /// <returns>The first error info or default if not found</returns>
        static string FindXboxErrorName(int hr)
        {
            try
            {
                var allErrors = ReflectAllXboxErrors();
                // The first match wins, so when two constants share a code the name comes from the
                // earliest table: top-level HR, then the interop base, then XHRConstants.
                var errorInfo = allErrors.FirstOrDefault(x => x.CodeInt32 is { } && x.CodeInt32.Value == hr);
                var name = errorInfo?.Name;

                if (name == null)
                {
                    // The unchecked-style cast matches uint constants whose high bit is set
                    // against the negative int form of the same bits.
                    name = allErrors.FirstOrDefault(x => x.CodeUInt32 is { } && (int)x.CodeUInt32.Value == hr)?.Name ??
                           "E_XAPI_UNKNOWN";
                }

                return name;
            }
            catch (Exception e)
            {
                XConsole.LogError(typeof(XAPI),
                    $"An error occurred when trying to read the handle result's name using reflection.");
                XConsole.LogException(e);
            }

            return null;
        }

        /// <summary>
        ///     Finds the common XAPI error name corresponding to the given HRESULT code.
        /// </summary>
        /// <param name="hr">The HRESULT integer to search for</param>
        /// <returns>The first error info or default if not found</returns>
        static string FindXboxErrorName(uint hr)
        {
            try
            {
                var allErrors = ReflectAllXboxErrors();
                var errorInfo = allErrors.FirstOrDefault(x => x.CodeUInt32 is { } && x.CodeUInt32.Value == hr);
                var name = errorInfo?.Name;

                if (name == null)
                {
                    name = allErrors.FirstOrDefault(x =>
                               x.CodeInt32 is { } && x.CodeInt32.Value == (int)hr)?.Name ??
                           "E_XAPI_UNKNOWN";
                }

                return name;
            }
            catch (Exception e)
            {
                XConsole.LogError(typeof(XAPI),
                    $"An error occurred when trying to read the handle result's name using reflection.");
                XConsole.LogException(e);
            }

            return null;
        }

        /// <summary>
        /// This is filled lazily and never invalidated. Two threads could both build it, which only
        /// costs the duplicated work.
        /// </summary>
        static XSAPIErrorInfo[] _xboxErrorCache;

        /// <summary>
        ///     Internal method to deeply reflect all custom XSAPI errors and provide a converted XSAPIErrorInfo array with the
        ///     name of the error and its associated code in either: int or uint.
        /// </summary>
        /// <returns>An XSAPIErrorInfo[] containing information about every known XAPI error</returns>
        static XSAPIErrorInfo[] ReflectAllXboxErrors()
        {
            if (_xboxErrorCache is not null)
            {
                return _xboxErrorCache;
            }

            var topLevelHRInstance = new Unity.XGamingRuntime.HR();
            // The base type of HR is instantiated through reflection because it is not directly
            // reachable by name here. It must have a public parameterless constructor.
            var interopLevelHRInstance = Activator.CreateInstance(typeof(Unity.XGamingRuntime.HR).BaseType);
            var hrConstsInstance = new XHRConstants();

            // GetFields returns only public fields. A field whose value is not a boxed int makes
            // the cast throw, which FindXboxErrorName catches and reports.
            var topLevelHRErrors = topLevelHRInstance.GetType().GetFields().Select(x => new XSAPIErrorInfo
                { Name = x.Name, CodeInt32 = (int)x.GetValue(topLevelHRInstance) });

            var interopLevelHRErrors = interopLevelHRInstance.GetType().GetFields().Select(x => new XSAPIErrorInfo
                { Name = x.Name, CodeInt32 = (int)x.GetValue(interopLevelHRInstance) });

            // XHRConstants is read as uint, so every public field of that type must be a uint.
            var hrConstsErrors = hrConstsInstance.GetType().GetFields().Select(x => new XSAPIErrorInfo
                { Name = x.Name, CodeUInt32 = (uint)x.GetValue(hrConstsInstance) });

            return _xboxErrorCache = topLevelHRErrors.Concat(interopLevelHRErrors).Concat(hrConstsErrors).ToArray();
        }

        /// <summary>
        ///     Tries to execute an action and handle its result. Logs an error message and suppresses exceptions on failure,
        ///     returning
        ///     true/false based on execution success or exception occurrence.
        /// </summary>
        /// <param name="action">The function to execute, expected to return an HRESULT integer</param>
        /// <param name="errorMessage">Optional error message to be logged if the execution fails</param>
        /// <param name="skipInEditor">If true, skips execution when in a Unity Editor environment</param>
        /// <param name="suppressError">If true, the error will not be escalated to Unity's console</param>
        /// <returns>True if execution is successful with a 0 HRESULT; false otherwise</returns>
        public static bool TryExecute(Func<int> action, string errorMessage = null, bool skipInEditor = false,
            bool suppressError = false)
        {
            // Don't execute this action if unity editor is open and we prefer to skip
            if (IsEditor && skipInEditor)
            {
                return false;
            }

            try
            {
                // skipInEditor is not passed on because the editor check above has already handled
                // it.
                Execute(action, errorMessage);
                return true;
            }
            catch (XException e)
            {
                if (!suppressError)
                {
                    // For XException only the message is logged, since it already carries the
                    // formatted HRESULT. Other exceptions are logged whole.
                    XConsole.LogError(typeof(XAPI), e.Message);
                }
            }
            catch (Exception e)
            {
                if (!suppressError)
                {
                    XConsole.LogError(typeof(XAPI), e);
                }
            }

            return false;
        }
    }

    public class XSAPIErrorInfo
    {
        public string Name { get; set; }
        public uint? CodeUInt32 { get; set; }
        public int? CodeInt32 { get; set; }
    }
}
