// Stand-in for Xbox Live: not the real service. An in-memory, one-process copy of the few Xbox Live calls
// that the package makes. This file: initialization, the user's Xbox Live context, the secure device
// address and the privacy (mute and avoid) lists.
namespace Unity.XGamingRuntime
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    /// <summary>A user's Xbox Live context: the user and the multiplayer events raised for that user.</summary>
    public sealed class XblContextHandle
    {
        internal XblContextHandle(XboxUser user) { User = user; }

        internal XboxUser User { get; }
        internal ulong Xuid => User.Xuid;
        internal bool MultiplayerSubscriptionsEnabled;
        internal readonly List<Action<XblStatisticChangeEventArgs>> StatisticChangedHandlers = new List<Action<XblStatisticChangeEventArgs>>();
        internal readonly HashSet<(ulong Xuid, string Name)> TrackedStatistics = new HashSet<(ulong, string)>();

        public event Action<XblMultiplayerSessionChangeEventArgs> XblMultiplayerSessionChanged;
        public event Action XblMultiplayerSessionSubscriptionLost;
        public event Action XblMultiplayerConnectionIdChanged;

        internal void RaiseSessionChanged(XblMultiplayerSessionChangeEventArgs args) => XblMultiplayerSessionChanged?.Invoke(args);

        public override string ToString() => $"XblContext({Xuid})";
    }

    public static partial class SDK
    {
        public static partial class XBL
        {
            /// <summary>Guards all of the stand-in's Xbox Live state.</summary>
            internal static readonly object Gate = new object();
            internal static bool Initialized;
            internal static string Scid;
            internal static readonly List<XblContextHandle> Contexts = new List<XblContextHandle>();

            /// <summary>False while the network is down (the connectivity hint below internet access).</summary>
            internal static bool Online
            {
                get { lock (_registrations) return ConnectivityHint.ConnectivityLevel == XNetworkingConnectivityLevelHint.InternetAccess; }
            }

            /// <summary>Queues a completion on the task queue (run by SDK.XTaskQueueDispatch).</summary>
            internal static void Done(Action completion) => XboxHost.Complete(completion);

            public static int XblInitialize(string scid)
            {
                if (string.IsNullOrEmpty(scid)) return HR.E_INVALIDARG;
                lock (Gate)
                {
                    if (Initialized) return HR.E_XBL_ALREADY_INITIALIZED;
                    Initialized = true;
                    Scid = scid;
                }
                return HR.S_OK;
            }

            public static void XblCleanup(Action<int> completion)
            {
                int hr;
                lock (Gate)
                {
                    hr = Initialized ? HR.S_OK : HR.E_XBL_NOT_INITIALIZED;
                    Initialized = false;
                    Contexts.Clear();
                }
                Done(() => completion?.Invoke(hr));
            }

            public static int XblContextCreateHandle(XUserHandle user, out XblContextHandle context)
            {
                context = null;
                if (user?.User == null) return HR.E_INVALIDARG;
                lock (Gate)
                {
                    if (!Initialized) return HR.E_XBL_NOT_INITIALIZED;
                    context = new XblContextHandle(user.User);
                    Contexts.Add(context);
                }
                return HR.S_OK;
            }

            /// <summary>The stand-in's secure device address: the device id, base64 encoded.</summary>
            public static int XblFormatSecureDeviceAddress(string deviceId, out string secureDeviceAddress)
            {
                secureDeviceAddress = null;
                if (string.IsNullOrEmpty(deviceId)) return HR.E_INVALIDARG;
                secureDeviceAddress = Convert.ToBase64String(Encoding.UTF8.GetBytes(deviceId));
                return HR.S_OK;
            }

            public static void XblPrivacyGetMuteListAsync(XblContextHandle context, Action<int, ulong[]> completion)
            {
                var list = context?.User.MutedXuids?.ToArray();
                Done(() => completion(list == null ? HR.E_INVALIDARG : HR.S_OK, list));
            }

            public static void XblPrivacyGetAvoidListAsync(XblContextHandle context, Action<int, ulong[]> completion)
            {
                var list = context?.User.AvoidedXuids?.ToArray();
                Done(() => completion(list == null ? HR.E_INVALIDARG : HR.S_OK, list));
            }

            /// <summary>Turns the delivery of session change events to this context on or off.</summary>
            public static int XblMultiplayerSetSubscriptionsEnabled(XblContextHandle context, bool enabled)
            {
                if (context == null) return HR.E_INVALIDARG;
                lock (Gate) context.MultiplayerSubscriptionsEnabled = enabled;
                return HR.S_OK;
            }
        }
    }
}
