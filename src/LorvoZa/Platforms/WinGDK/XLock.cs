/*
 * Provides a non-blocking lock flag: Lock and Unlock only flip Locked under an internal monitor
 * and log the change, so callers must read Locked themselves. With auto-release on, each Lock
 * starts a timer that clears the flag after the timeout, unless Unlock or a newer Lock has
 * replaced the token source first.
 */
using System.Threading;
using System.Threading.Tasks;
using LorvoZa.Platforms.WinGDK;

namespace LorvoZa.Platforms.WinGDK
{
    public class XLock
    {
        public bool Locked { get; private set; }

        private readonly object _lockObject = new();

        private readonly bool _autoReleaseEnabled;
        private readonly int _autoReleaseTimeoutMs;
        private CancellationTokenSource _autoReleaseCts;

        public XLock()
        {
            _autoReleaseEnabled = false;
            _autoReleaseTimeoutMs = 15000;
        }

        public XLock(bool enableAutoRelease, int autoReleaseTimeoutSeconds = 15)
        {
            _autoReleaseEnabled = enableAutoRelease;
            // The timeout is given in seconds but kept in milliseconds, so the default of 15
            // becomes 15000.
            _autoReleaseTimeoutMs = autoReleaseTimeoutSeconds * 1000;
        }

        public void Lock()
        {
            lock (_lockObject)
            {
                // A second Lock does not wait or stack; it only warns and returns, and the
                // existing timer keeps running.
                if (Locked)
                {
                    XConsole.LogWarning<XLock>("Lock already applied.");
                    return;
                }

                if (_autoReleaseEnabled)
                {
                    // An auto-release that has already fired leaves its token source in the field,
                    // so that source is cancelled and disposed here before a fresh one is made.
                    _autoReleaseCts?.Cancel();
                    _autoReleaseCts?.Dispose();
                    _autoReleaseCts = new CancellationTokenSource();
                }

                Locked = true;
                XConsole.Log<XLock>("Lock applied.");

                if (_autoReleaseEnabled)
                {
                    // Captured locally so the continuation can tell whether it still belongs to
                    // the current lock, since a later Lock or Unlock swaps the field.
                    var cts = _autoReleaseCts;
                    Task.Delay(_autoReleaseTimeoutMs, cts.Token).ContinueWith(t =>
                    {
                        if (!t.IsCanceled)
                        {
                            lock (_lockObject)
                            {
                                // Check if the current lock is the one that started this task
                                if (Locked && _autoReleaseCts == cts)
                                {
                                    Locked = false;
                                    XConsole.LogWarning<XLock>(
                                        $"Lock automatically released after {_autoReleaseTimeoutMs / 1000} seconds.");
                                }
                            }
                        }
                    }, cts.Token);
                }
            }
        }

        public void Unlock()
        {
            lock (_lockObject)
            {
                if (!Locked)
                {
                    XConsole.LogWarning<XLock>("Lock already unlocked.");
                    return;
                }

                if (_autoReleaseEnabled)
                {
                    // Cancelling stops the pending timer so it cannot clear a lock taken after
                    // this Unlock.
                    _autoReleaseCts?.Cancel();
                    _autoReleaseCts?.Dispose();
                    _autoReleaseCts = null;
                }

                Locked = false;
                XConsole.Log<XLock>("Lock cleared.");
            }
        }
    }
}
