/*
 * Tracks whether the GDK reports internet access and turns changes into the static Connected and
 * Disconnected events. Once the platform-initialized event arrives, initialization is queued onto
 * XPlatformService's main-thread runner. It registers a connectivity-hint callback that only
 * updates a static reachability flag and logs, then seeds that flag from the current hint.
 * FixedUpdate compares the flag with the value from the previous tick and raises an event when
 * they differ, so events are always raised on the main thread. When GDK is not active,
 * InternetReachable falls back to Unity's reachability check and FixedUpdate raises nothing.
 */
using System;
using Unity.XGamingRuntime;
using Unity.XGamingRuntime.Interop;
using UnityEngine;

namespace LorvoZa.Platforms.WinGDK
{
    [LoadLifecycle(LoadLifecycleEnum.Manual, OnlyWhenGDKActive = true)]
    public class XNetworkService : XSingleton<XNetworkService>
    {
        public static event EventHandler Disconnected;
        public static event EventHandler Connected;
        private XNetworkingRegisterConnectivityHintChangedCallbackToken _subscriptionToken;
        /// <summary>
        /// Static because the SDK callback is static; it is written there and read by FixedUpdate
        /// and InternetReachable.
        /// </summary>
        private static bool _internetReachable;

        public static bool InternetReachable
        {
            get
            {
                if (XPlatform.IsWinGDKActive)
                {
                    return _internetReachable;
                }

                return Application.internetReachability != NetworkReachability.NotReachable;
            }
        }

        /// <summary>
        /// Stays null until the first GDK FixedUpdate, so that first tick always raises one of the
        /// two events.
        /// </summary>
        public static bool? InternetReachableLastTick { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void LoadInstance()
        {
            StartLifecycleManually();
        }

        protected override void Awake()
        {
            XEventEmitter.Subscribe<XPlatformInitializedEvent>(OnPlatformInitialize);
        }

        public void OnPlatformInitialize(XPlatformInitializedEvent eventArgs)
        {
            XEventEmitter.Unsubscribe<XPlatformInitializedEvent>(OnPlatformInitialize);
            
            XPlatformService.Run(InitializeNetworkService);
        }

        public void InitializeNetworkService()
        {
            XConsole.Log<XNetworkService>("Initializing");

            // When monitoring is off, disabling the component stops Unity from calling
            // FixedUpdate, and no callback is registered.
            enabled = XPlatformService.Resources.XboxLiveSettings.MonitorDisconnectedState;

            if (!enabled)
            {
                XConsole.Log<XNetworkService>("Monitoring is disabled");
                return;
            }

            XAPI.Execute(() => SDK.XNetworkingRegisterConnectivityHintChanged(OnConnectivityChanged, out _subscriptionToken),
                "Failed to register connectivity hint changed callback.");

            // In the editor an invalid token is accepted silently; outside it only an error is
            // logged and initialization continues.
            if (!(_subscriptionToken?.IsValid ?? false) && !XAPI.IsEditor)
            {
                XConsole.LogError<XNetworkService>("Failed to register connectivity hint changed callback. Token is invalid.");
            }

            XConsole.Log<XNetworkService>("Network events registered successfully.");

            XNetworkingConnectivityHint hint = null;

            XAPI.Execute(() => SDK.XNetworkingGetConnectivityHint(out hint), 
                "Failed to get the current connectivity hint.");

            // A null hint outside the editor stops here, leaving the flag at its default of false,
            // so the first tick reports a disconnect.
            if (hint == null && !XAPI.IsEditor)
            {
                XConsole.LogError<XNetworkService>("Failed to get the current connectivity hint. :: Hint is null");
                return;
            }

            // The editor ignores the SDK hint and always starts as connected.
            XNetworkingConnectivityHint editorConnectivityHint = new()
            {
                ConnectivityLevel = XNetworkingConnectivityLevelHint.InternetAccess
            };

            // Called directly with a zero context to seed the flag, since the SDK callback only
            // fires on later changes.
            OnConnectivityChanged(IntPtr.Zero, XAPI.IsEditor ? editorConnectivityHint : hint);
        }

        /// <summary>
        /// The emulation entries only set the flag; the matching event is raised on the next
        /// FixedUpdate, and only under GDK.
        /// </summary>
        [ContextMenu("Emulate Network Disconnection")]
        public void EmulateDisconnect()
        {
            OnConnectivityChanged(IntPtr.Zero, new XNetworkingConnectivityHint
            {
                ConnectivityLevel = XNetworkingConnectivityLevelHint.None
            });
        }

        [ContextMenu("Emulate Network Connect")]
        public void EmulateConnect()
        {
            OnConnectivityChanged(IntPtr.Zero, new XNetworkingConnectivityHint
            {
                ConnectivityLevel = XNetworkingConnectivityLevelHint.InternetAccess
            });
        }

        private void FixedUpdate()
        {
            if (!XPlatform.IsWinGDKActive)
            {
                return;
            }

            bool? lastTick = InternetReachableLastTick;

            // Example: lastTick null and flag false raises Disconnected; the next tick has
            // lastTick false, so nothing fires until the flag becomes true.
            if (!_internetReachable && lastTick != false)
            {
                XConsole.Log<XNetworkService>("Internet disconnected");
                Disconnected?.Invoke(this, EventArgs.Empty);
            }
            else if (_internetReachable && lastTick != true)
            {
                XConsole.Log<XNetworkService>("Internet connected");
                Connected?.Invoke(this, EventArgs.Empty);
            }

            InternetReachableLastTick = _internetReachable;
        }

        private static void OnConnectivityChanged(IntPtr context, XNetworkingConnectivityHint connectivityHint)
        {
            // Only InternetAccess counts as reachable; every other level is treated as
            // disconnected.
            _internetReachable = connectivityHint.ConnectivityLevel == XNetworkingConnectivityLevelHint.InternetAccess;

            XConsole.Log<XNetworkService>(
                $"{nameof(OnConnectivityChanged)} :: Ctx {context.ToInt32():x8} :: Connectivity {connectivityHint.ConnectivityLevel} :: Value {_internetReachable}");
        }

        protected override void OnDestroy()
        {
            // Unregister failures are caught and logged so teardown continues.
            if (!XAPI.IsActive)
            {
                return;
            }

            try
            {
                if (_subscriptionToken != null && _subscriptionToken.IsValid)
                {
                    _subscriptionToken.Unregister(false);
                }
            }
            catch (Exception e)
            {
                XConsole.LogError<XNetworkService>($"Cleanup failed :: {e}");
            }
        }
    }
}
