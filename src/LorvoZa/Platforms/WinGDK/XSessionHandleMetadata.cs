/*
 * Resolves a session handle metadata string into a session handle using the current user's
 * context, and caches the handle. The metadata is fixed at construction. LoadSessionHandle fetches
 * or refreshes the cached handle, and Dispose closes it.
 */
using System;
using System.Collections;
using Unity.XGamingRuntime;
using static Unity.XGamingRuntime.SDK;

namespace LorvoZa.Platforms.WinGDK
{
    public class XSessionHandleMetadata : IDisposable
    {
        public XSessionHandleMetadata(string sessionHandleMetadata) => SessionHandleMetadata = sessionHandleMetadata;

        /// -------------------------------------------------------------------
        /// Properties.

        public string                           SessionHandleMetadata { get; }
        public XblMultiplayerSessionHandle      SessionHandle { get; private set; }

        /// -------------------------------------------------------------------
        /// Instructions.

        public IEnumerator LoadSessionHandle(bool forceReload = false, Action<int> callback = null)
        {
            // A loaded handle is reused unless forceReload is set. A forced reload closes the old
            // handle once the new one is loaded.
            if (SessionHandle is not null && !forceReload)
                yield break;

            // The resolve lambda assigns hresult, so the platform error code is available for the
            // failure callback.
            bool                                success = false;
            int                                 hresult = 0;
            XblMultiplayerSessionHandle         sessionHandle = null;

            // TryExecuteAsync reports a success flag together with the result, and that flag
            // decides the outcome below.
            yield return XAPI.TryExecuteAsync<XblMultiplayerSessionHandle>(
                (resolve) => XBL.XblMultiplayerGetSessionByHandleAsync(XUserService.CurrentUser.UserContext, this.SessionHandleMetadata,
                    (hr, result) => resolve(hresult = hr, result)),
                (x, result) =>
                {
                    sessionHandle = result;
                    success = x;
                },
                $"Unable to fetch the session by the session handle metadata. :: {this.SessionHandleMetadata}'"
            );

            // On failure, any previously loaded handle is kept and the callback receives the
            // hresult. The callback is invoked only on this path.
            if (!success)
            {
                callback?.Invoke(hresult);
                yield break;
            };

            if (this.SessionHandle is not null)
                XBL.XblMultiplayerSessionCloseHandle(this.SessionHandle);

            this.SessionHandle = sessionHandle;
            XConsole.Log<XSessionsService>($"Loaded the session by the session handle metadata.");
        }

        /// <summary>
        /// Closes the cached handle if one was loaded.
        /// </summary>
        public void Dispose()
        {
            if (this.SessionHandle is not null)
                XBL.XblMultiplayerSessionCloseHandle(this.SessionHandle);
        }
    }
}
