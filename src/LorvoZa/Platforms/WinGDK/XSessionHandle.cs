/*
 * Wraps a session handle so that it is closed only once. Dispose closes it through XBL and marks
 * the wrapper disposed, and later Dispose calls return immediately. After disposal, reading Value
 * throws InvalidOperationException instead of returning the cleared handle.
 */
using System;
using Unity.XGamingRuntime;

namespace LorvoZa.Platforms.WinGDK
{
    public class XSessionHandle : IDisposable
    {
        private XblMultiplayerSessionHandle _handle;

        public XSessionHandle(XblMultiplayerSessionHandle handle)
        {
            _handle = handle;
        }

        public XblMultiplayerSessionHandle Value
        {
            get
            {
                if (Disposed)
                    throw new InvalidOperationException($"The session handle has been already disposed.");

                return _handle;
            }
        }

        public bool Disposed { get; private set; }

        public void Dispose()
        {
            if (Disposed)
                return;

            // The flag is set before the close call, so a throwing close is not retried by a later
            // Dispose.
            Disposed = true;

            Unity.XGamingRuntime.SDK.XBL.XblMultiplayerSessionCloseHandle(_handle);
            _handle = null;
        }
    }
}
