// Stand-in for the Xbox PC runtime (GDK): not the real runtime. Runtime start and stop, the task queue,
// the store context, protocol activation, game invites, the invite screen and the network connectivity hint.
// Events from the system side (XboxHost.ActivateProtocol, SendInvite, SetConnectivity) reach the registered
// handlers through the task queue, like every completion.
namespace Unity.XGamingRuntime
{
    using System;
    using System.Collections.Generic;

    public sealed class XTaskQueueHandle
    {
        internal XTaskQueueHandle() { }
    }

    public sealed class XStoreContextHandle
    {
        internal XStoreContextHandle(XUserHandle user) { User = user; }
        internal XUserHandle User { get; }
    }

    public delegate void XGameProtocolActivationCallback(IntPtr context, string protocolUri);

    public delegate void XGameInviteEventCallback(IntPtr context, string inviteUri);

    public delegate void XGameUiShowSendGameInviteCompleted(int hresult);

    public delegate void XNetworkingConnectivityHintChangedCallback(IntPtr context, XNetworkingConnectivityHint connectivityHint);

    public sealed class XGameProtocolActivationToken
    {
        internal XGameProtocolActivationToken(XGameProtocolActivationCallback callback, IntPtr context)
        {
            Callback = callback;
            Context = context;
        }

        internal XGameProtocolActivationCallback Callback { get; }
        internal IntPtr Context { get; }
    }

    public sealed class XGameInviteRegistrationToken
    {
        internal XGameInviteRegistrationToken(XGameInviteEventCallback callback) { Callback = callback; }
        internal XGameInviteEventCallback Callback { get; }
    }

    public enum XNetworkingConnectivityLevelHint : uint
    {
        Unknown = 0,
        None = 1,
        LocalAccess = 2,
        InternetAccess = 3,
        ConstrainedInternetAccess = 4,
    }

    /// <summary>What the system knows of the network.</summary>
    public sealed class XNetworkingConnectivityHint
    {
        /// <summary>
        /// Only the level and the initialized flag are held. The runtime's hint also carries cost,
        /// roaming, data-limit and interface-type fields.
        /// </summary>
        public XNetworkingConnectivityLevelHint ConnectivityLevel;
        public bool NetworkInitialized;

        internal XNetworkingConnectivityHint Copy() =>
            new XNetworkingConnectivityHint { ConnectivityLevel = ConnectivityLevel, NetworkInitialized = NetworkInitialized };
    }

    public sealed class XNetworkingRegisterConnectivityHintChangedCallbackToken
    {
        internal XNetworkingRegisterConnectivityHintChangedCallbackToken(XNetworkingConnectivityHintChangedCallback callback)
        {
            Callback = callback;
        }

        internal XNetworkingConnectivityHintChangedCallback Callback { get; }

        public bool IsValid => SDK.IsRegistered(this);

        /// <summary>Removes the registration; the handler is not called afterwards.</summary>
        public void Unregister(bool wait) => SDK.Unregister(this);
    }

    public static partial class SDK
    {
        private static readonly object _registrations = new object();
        private static readonly List<XGameProtocolActivationToken> _protocolHandlers = new List<XGameProtocolActivationToken>();
        private static readonly List<XGameInviteRegistrationToken> _inviteHandlers = new List<XGameInviteRegistrationToken>();
        private static readonly List<XNetworkingRegisterConnectivityHintChangedCallbackToken> _connectivityHandlers =
            new List<XNetworkingRegisterConnectivityHintChangedCallbackToken>();

        private static XTaskQueueHandle _processQueue;

        internal static bool RuntimeInitialized { get; private set; }

        /// <summary>
        /// The hint starts at internet access with the network already initialized. The runtime can
        /// report NetworkInitialized as false early on, until its change callback reports
        /// otherwise.
        /// </summary>
        internal static XNetworkingConnectivityHint ConnectivityHint { get; } = new XNetworkingConnectivityHint
        {
            ConnectivityLevel = XNetworkingConnectivityLevelHint.InternetAccess,
            NetworkInitialized = true,
        };

        // --- runtime and task queue ---

        public static int XGameRuntimeInitialize()
        {
            // This always succeeds and loads nothing. The runtime's call can fail, for instance
            // with E_GAMERUNTIME_DLL_NOT_FOUND when the runtime is not installed.
            RuntimeInitialized = true;
            return HR.S_OK;
        }

        public static void XGameRuntimeUninitialize()
        {
            RuntimeInitialized = false;
        }

        /// <summary>Makes the process task queue whose completions XTaskQueueDispatch runs.</summary>
        public static int CreateDefaultTaskQueue()
        {
            if (!RuntimeInitialized) return HR.E_GAMERUNTIME_NOT_INITIALIZED;
            _processQueue ??= new XTaskQueueHandle();
            return HR.S_OK;
        }

        public static void CloseDefaultXTaskQueue()
        {
            _processQueue = null;
        }

        public static bool XTaskQueueGetCurrentProcessTaskQueue(out XTaskQueueHandle queue)
        {
            queue = _processQueue;
            return queue != null;
        }

        /// <summary>Runs the queued completions on the calling thread; the stand-in never waits for more.</summary>
        public static bool XTaskQueueDispatch(uint timeoutInMs = 0)
        {
            // The timeout is ignored, and true comes back even when nothing was queued. The
            // runtime's XTaskQueueDispatch returns false when it dispatched no callback.
            XboxHost.DispatchCompletions();
            return true;
        }

        // --- store ---

        public static int XStoreCreateContext(XUserHandle user, out XStoreContextHandle storeContextHandle)
        {
            storeContextHandle = null;
            if (!RuntimeInitialized) return HR.E_GAMERUNTIME_NOT_INITIALIZED;
            if (user != null && !IsValid(user)) return HR.E_INVALIDARG;
            storeContextHandle = new XStoreContextHandle(user);
            return HR.S_OK;
        }

        // --- protocol activation ---

        public static int XGameProtocolRegisterForActivation(XTaskQueueHandle queue, IntPtr context,
            XGameProtocolActivationCallback callback, out XGameProtocolActivationToken token)
        {
            // The queue argument is ignored, so handlers run from the single completion queue. The
            // runtime calls them on the queue that the caller passed.
            token = null;
            if (callback == null) return HR.E_INVALIDARG;
            token = new XGameProtocolActivationToken(callback, context);
            lock (_registrations) _protocolHandlers.Add(token);
            return HR.S_OK;
        }

        public static bool XGameProtocolUnregisterForActivation(XGameProtocolActivationToken token, bool wait)
        {
            // wait is ignored here. In the runtime, unregistering with wait set blocks until a
            // callback that is already running has returned.
            lock (_registrations) return token != null && _protocolHandlers.Remove(token);
        }

        // --- game invites ---

        public static int XGameInviteRegisterForEvent(XGameInviteEventCallback callback, out XGameInviteRegistrationToken token)
        {
            token = null;
            if (callback == null) return HR.E_INVALIDARG;
            token = new XGameInviteRegistrationToken(callback);
            lock (_registrations) _inviteHandlers.Add(token);
            return HR.S_OK;
        }

        public static bool XGameInviteUnregisterForEvent(XGameInviteRegistrationToken token)
        {
            lock (_registrations) return token != null && _inviteHandlers.Remove(token);
        }

        /// <summary>
        /// The screen on which the player picks friends to invite to a session. The stand-in records the request
        /// (XboxHost.SentInvites) as if the player sent it.
        /// </summary>
        public static int XGameUiShowSendGameInviteAsync(XUserHandle requestingUser, string serviceConfigurationId,
            string sessionTemplateName, string sessionId, string invitationText, string customActivationContext,
            XGameUiShowSendGameInviteCompleted completionRoutine)
        {
            if (!IsValid(requestingUser) || completionRoutine == null) return HR.E_INVALIDARG;
            if (string.IsNullOrEmpty(serviceConfigurationId) || string.IsNullOrEmpty(sessionTemplateName) ||
                string.IsNullOrEmpty(sessionId))
                return HR.E_INVALIDARG;

            var invite = new XboxSentInvite(requestingUser.User.Xuid, serviceConfigurationId, sessionTemplateName,
                sessionId, invitationText, customActivationContext);
            XboxHost.Complete(() =>
            {
                XboxHost.RecordSentInvite(invite);
                completionRoutine(HR.S_OK);
            });
            return HR.S_OK;
        }

        // --- networking ---

        public static int XNetworkingGetConnectivityHint(out XNetworkingConnectivityHint connectivityHint)
        {
            lock (_registrations) connectivityHint = ConnectivityHint.Copy();
            return HR.S_OK;
        }

        public static int XNetworkingRegisterConnectivityHintChanged(XNetworkingConnectivityHintChangedCallback callback,
            out XNetworkingRegisterConnectivityHintChangedCallbackToken token)
        {
            token = null;
            if (callback == null) return HR.E_INVALIDARG;
            token = new XNetworkingRegisterConnectivityHintChangedCallbackToken(callback);
            lock (_registrations) _connectivityHandlers.Add(token);
            return HR.S_OK;
        }

        internal static bool IsRegistered(XNetworkingRegisterConnectivityHintChangedCallbackToken token)
        {
            lock (_registrations) return _connectivityHandlers.Contains(token);
        }

        internal static void Unregister(XNetworkingRegisterConnectivityHintChangedCallbackToken token)
        {
            lock (_registrations) _connectivityHandlers.Remove(token);
        }

        // --- system side, through XboxHost ---

        internal static void RaiseProtocolActivation(string uri)
        {
            XGameProtocolActivationToken[] handlers;
            lock (_registrations) handlers = _protocolHandlers.ToArray();
            foreach (var h in handlers) XboxHost.Complete(() => h.Callback(h.Context, uri));
        }

        internal static void RaiseInvite(string uri)
        {
            XGameInviteRegistrationToken[] handlers;
            lock (_registrations) handlers = _inviteHandlers.ToArray();
            foreach (var h in handlers) XboxHost.Complete(() => h.Callback(IntPtr.Zero, uri));
        }

        internal static void ChangeConnectivity(XNetworkingConnectivityLevelHint level)
        {
            XNetworkingRegisterConnectivityHintChangedCallbackToken[] handlers;
            XNetworkingConnectivityHint hint;
            lock (_registrations)
            {
                if (ConnectivityHint.ConnectivityLevel == level) return;
                ConnectivityHint.ConnectivityLevel = level;
                hint = ConnectivityHint.Copy();
                handlers = _connectivityHandlers.ToArray();
            }

            foreach (var h in handlers)
                XboxHost.Complete(() =>
                {
                    // A handler unregistered before the dispatch is not called.
                    if (IsRegistered(h)) h.Callback(IntPtr.Zero, hint.Copy());
                });
        }
    }
}
