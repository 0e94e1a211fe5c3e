#nullable enable
using System;
using System.Collections.Generic;

namespace LorvoZa.Platforms.WinGDK
{
    /// <summary>
    /// A thread-safe event handler that allows subscribing and invoking multiple handlers.
    /// Handlers are invoked in the order they were added, and exceptions in one handler
    /// do not prevent others from being invoked.
    /// </summary>
    /// <typeparam name="T">Type of the event argument passed to handlers</typeparam>
    public class XEventHandler<T>
    {
        /// <summary>
        /// Handlers are kept in insertion order and duplicates are allowed, so adding the same
        /// delegate twice makes it run twice per Invoke.
        /// </summary>
        private readonly List<Action<T>> _handlerList = new();
        private readonly object _lock = new();

        /// <summary>
        /// Registers a handler to be invoked when the event is triggered.
        /// </summary>
        public void Add(Action<T> handler)
        {
            if (handler == null)
                throw new ArgumentNullException(nameof(handler));

            lock (_lock)
            {
                _handlerList.Add(handler);
            }
        }

        /// <summary>
        /// Unregisters a previously added handler.
        /// </summary>
        public void Remove(Action<T> handler)
        {
            if (handler == null)
                throw new ArgumentNullException(nameof(handler));

            lock (_lock)
            {
                // List.Remove drops only the first matching delegate, so a handler added twice
                // needs two Remove calls; removing an absent handler does nothing.
                _handlerList.Remove(handler);
            }
        }

        /// <summary>
        /// Synchronously invokes all registered handlers with the given event argument.
        /// Handler exceptions are logged and do not stop other handlers from being invoked.
        /// </summary>
        public void Invoke(T args)
        {
            List<Action<T>> snapshot;
            lock (_lock)
            {
                // Copying under the lock lets handlers add or remove subscriptions while Invoke
                // runs without changing the list being iterated; such changes apply from the next
                // Invoke.
                snapshot = new List<Action<T>>(_handlerList);
            }

            // Invoke all handlers, catching any exceptions to prevent one failure from stopping others
            foreach (var handler in snapshot)
            {
                try
                {
                    handler(args);
                }
                catch (Exception ex)
                {
                    // The exception is logged and swallowed, so the caller of Invoke never sees a
                    // handler failure.
                    UnityEngine.Debug.LogException(ex);
                }
            }
        }
    }
}
