using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace LorvoZa.Platforms.WinGDK
{
    /// <summary>
    /// A static utility class that allows objects to subscribe to and asynchronously emit events,
    /// decoupling the sender from its receiver.
    /// </summary>
    /// <remarks>
    /// XEventEmitter follows an event-driven architecture where:
    /// - Each event type is represented by a class T
    /// - Subscribers register using XEventEmitter.Subscribe&lt;T&gt;
    /// - Events are emitted using XEventEmitter.EmitAsync&lt;T&gt;
    /// - All emissions are thread-safe and asynchronous
    /// - Multiple subscribers per event type are supported
    /// 
    /// Example usage:
    /// <code>
    /// // Define event class
    /// public class PlayerDeathEvent { public string PlayerName; public int Score; }
    /// 
    /// // Subscribe to events
    /// XEventEmitter.Subscribe&lt;PlayerDeathEvent&gt;(async e => 
    /// {
    ///     await LeaderboardService.UpdateScore(e.PlayerName, e.Score);
    /// });
    /// 
    /// // Emit event from anywhere
    /// await XEventEmitter.EmitAsync(new PlayerDeathEvent 
    /// { 
    ///     PlayerName = "Player1", 
    ///     Score = 100 
    /// });
    /// </code>
    /// </remarks>
    public static class XEventEmitter
    {
        /// <summary>
        /// Each value is an XEventHandler&lt;T&gt; keyed by typeof(T), so the cast in each method
        /// always matches its own key.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, object> _handlers = new();
        /// <summary>
        /// One semaphore covers every event type, so only one emission runs at a time across the
        /// whole process, and concurrent Emit calls queue up.
        /// </summary>
        private static readonly SemaphoreSlim _emitLock = new(1, 1);

        /// <summary>
        /// Subscribes to events of type T.
        /// </summary>
        /// <typeparam name="T">The event type to subscribe to</typeparam>
        /// <param name="handler">Function to handle the event</param>
        public static void Subscribe<T>(Action<T> handler)
        {
            if (handler == null)
                throw new ArgumentNullException(nameof(handler));

            // GetOrAdd creates the handler list on the first subscription for a type; the list is
            // never removed, even when it becomes empty.
            var eventHandler = _handlers.GetOrAdd(typeof(T), _ => new XEventHandler<T>());
            if (eventHandler is XEventHandler<T> typedHandler)
            {
                typedHandler.Add(handler);
            }
        }

        /// <summary>
        /// Unsubscribes from events of type T.
        /// </summary>
        /// <typeparam name="T">The event type to unsubscribe from</typeparam>
        /// <param name="handler">Function to remove from event subscribers</param>
        public static void Unsubscribe<T>(Action<T> handler)
        {
            if (handler == null)
                throw new ArgumentNullException(nameof(handler));

            if (_handlers.TryGetValue(typeof(T), out var eventHandler) && 
                eventHandler is XEventHandler<T> typedHandler)
            {
                typedHandler.Remove(handler);
            }
        }

        /// <summary>
        /// Emits an event asynchronously to all registered handlers.
        /// </summary>
        /// <typeparam name="T">The event type to emit</typeparam>
        /// <param name="args">The event data</param>
        /// <returns>A task that completes when all handlers have been invoked</returns>
        public static async Task EmitAsync<T>(T args)
        {
            // A handler that calls EmitAsync synchronously from inside Invoke waits on this same
            // semaphore and never gets it.
            await _emitLock.WaitAsync();
            try
            {
                if (_handlers.TryGetValue(typeof(T), out var handler) &&
                    handler is XEventHandler<T> eventHandler)
                {
                    // Handlers run synchronously while the lock is held, so the returned task
                    // completes only after every handler has returned. Async lambdas passed as
                    // Action<T> are not awaited.
                    eventHandler.Invoke(args);
                }
            }
            finally
            {
                _emitLock.Release();
            }
        }

        /// <summary>
        /// Emits an event to all registered handlers on a background task without waiting.
        /// Wrapper around EmitAsync for fire-and-forget scenarios.
        /// </summary>
        public static void Emit<T>(T args)
        {
            // Fire and forget
            Task.Run(async () => await EmitAsync(args));
        }
    }
}
