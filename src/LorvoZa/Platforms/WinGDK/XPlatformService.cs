/*
 * Boots the GDK platform and acts as the main-thread hub for the other platform services.
 * Initialize loads resources and sets up logging, the gaming runtime, the task queue, Xbox Live,
 * an optional store context and a protocol activation handler, then emits
 * XPlatformInitializedEvent. Awake subscribes to that event, so user login, the file system,
 * statistics, sessions and achievements start afterward in a coroutine, and the first game scene
 * is loaded according to the configured strategy. Run lets any thread queue an action under a
 * lock, and Update drains the queue each frame after dispatching the task queue and raising Tick.
 * Cleanup tears down the subsystems, each step in its own try block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using Unity.XGamingRuntime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LorvoZa.Platforms.WinGDK
{
    [LoadLifecycle(LoadLifecycleEnum.Manual)]
    public class XPlatformService : XSingleton<XPlatformService>
    {
        /// <summary>
        /// Shared by every thread that calls Run; all access goes through _lockObject.
        /// </summary>
        private static readonly Queue<Action> _mainThreadActions = new();
        private static readonly object _lockObject = new();

        public static event EventHandler<string> ProtocolActivation;
        public static event EventHandler Tick;

        /// <summary>
        /// Static so other services can read settings from it, for example XNetworkService reads
        /// XboxLiveSettings.
        /// </summary>
        public static IPlatformResources Resources;
        private XGameProtocolActivationToken _protocolActivationSubscriptionToken;
        private float _logTimer;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        public static void BeforeSceneLoad()
        {
            StartLifecycleManually();
        }

        public static bool XGamingRuntimeInitialized { get; private set; }
        /// <summary>
        /// Stays false in the editor, because no default task queue is created there, and it gates
        /// XTaskQueueDispatch in Update.
        /// </summary>
        public static bool XTaskQueueDispatcherStarted { get; private set; }
        public static bool PlatformInitialized { get; private set; }
        public static bool SubsystemsInitialized { get; private set; }

        protected override void Initialize()
        {
            // Without an active XAPI, only resources and the console are set up, and no
            // XPlatformInitializedEvent is emitted, so the handlers waiting on it never start.
            if (!XAPI.IsActive)
            {
                InitializeExternalPlatform();
                return;
            }

            XConsole.Log<XPlatformService>("Initializing platform WinGDK");

            // ReSharper disable once HeapView.ObjectAllocation
            XConsole.Log<XPlatformService>("Loading Resources");
            // The concrete resources type comes from XServiceProvider and is created through its
            // parameterless constructor. It must load before XConsole.Initialize, which needs
            // RuntimeSettings.
            Resources = ((XResourcesServiceBase)Activator.CreateInstance(XServiceProvider.GetType<XResourcesServiceBase>())).Load();

            XConsole.Initialize(Resources.RuntimeSettings);

            XConsole.Log<XPlatformService>("Switching to XLog system");

            XLog.Initialize(Resources.RuntimeSettings);

            XConsole.Log<XPlatformService>($"Loaded Achievements {Resources.Achievements.Data.Length} Entries");
            XConsole.Log<XPlatformService>($"Loaded SystemLocales {Resources.SystemLocales.Data.Length} Entries");
            XConsole.Log<XPlatformService>("Loaded RuntimeSettings " + JsonConvert.SerializeObject(Resources.RuntimeSettings));

            XConsole.Log<XPlatformService>("Initializing XGameRuntime");

            XAPI.Execute(SDK.XGameRuntimeInitialize, "Could not initialize the gaming runtime.");
            // Cleanup reads this flag to decide whether there is anything to tear down.
            XGamingRuntimeInitialized = true;

            XConsole.Log<XPlatformService>("XGameRuntime initialized.");
            
            if (!XAPI.IsEditor)
            {
                XConsole.Log<XPlatformService>("Creating task queue dispatcher thread.");

                XAPI.Execute(SDK.CreateDefaultTaskQueue, "Could not create default task queue.", false);

                XTaskQueueDispatcherStarted = true;
            }

            XConsole.Log<XPlatformService>("Initializing XboxLive :: " + Resources.XboxLiveSettings.SCID);

            XAPI.Execute(() => SDK.XBL.XblInitialize(Resources.XboxLiveSettings.SCID), "Could not initialize XboxLive.");

            XConsole.Log<XPlatformService>("XboxLive initialized.");

            // Login happens later in InitializeSubsystemsAsync, so the user handle passed here can
            // be null. The created context is discarded.
            if (!XAPI.IsEditor && Resources.RuntimeSettings.CreateStoreContext)
            {
                XConsole.Log<XPlatformService>(
                    $"Creating Store Context for user :: 0x{XUserService.CurrentUser?.Handle:x}");

                XAPI.TryExecute(() => SDK.XStoreCreateContext(XUserService.CurrentUser?.Handle, out _),
                    "Could not create a store context.");

                XConsole.Log<XPlatformService>("Creating Store Context :: Completed");
            }

            if (!XAPI.IsEditor && Resources.RuntimeSettings.HandleTitleActivation)
            {
                XConsole.Log<XPlatformService>("Registering a protocol activation handler");

                // The activation callback is registered on the current process task queue, so it
                // is delivered when that queue is dispatched.
                if (SDK.XTaskQueueGetCurrentProcessTaskQueue(out XTaskQueueHandle taskQueueHandle))
                {
                    if (XAPI.TryExecute(
                            () => SDK.XGameProtocolRegisterForActivation(taskQueueHandle, IntPtr.Zero,
                                OnGameProtocolActivation, out _protocolActivationSubscriptionToken),
                            "Unable to subscribe to protocol activation events."))
                    {
                        XConsole.Log<XPlatformService>("Protocol activation event is subscribed.");
                    }
                }
                else
                {
                    XConsole.LogError<XPlatformService>("Could not get the current process task queue.");
                }
            }

            // Cleanup can be reached both from here and from OnApplicationQuit. After the runtime
            // uninitializes successfully, the flag check makes a second call return early.
            Application.quitting += Cleanup;

            PlatformInitialized = true;

            // Subscribers, including InitializeSubsystems and XNetworkService, defer their work
            // through Run, so it executes in a later Update.
            XEventEmitter.Emit(new XPlatformInitializedEvent());

            XConsole.Log<XPlatformService>("Platform 'WinGDK' has initialized successfully.");
        }

        private void InitializeExternalPlatform()
        {
            XConsole.Log<XPlatformService>("Loading Resources");
            Resources = ((XResourcesServiceBase)Activator.CreateInstance(XServiceProvider.GetType<XResourcesServiceBase>())).Load();

            XConsole.Initialize(Resources.RuntimeSettings);

            PlatformInitialized = true;
        }

        /// <summary>
        /// Handler exceptions are caught and logged so they do not propagate back into the SDK
        /// callback.
        /// </summary>
        private void OnGameProtocolActivation(IntPtr context, string protocolUri)
        {
            try
            {
                if (!XAPI.IsActive)
                {
                    return;
                }

                XConsole.Log<XPlatformService>("A protocol activation has been received :: " + protocolUri);

                ProtocolActivation?.Invoke(this, protocolUri);
            }
            catch (Exception e)
            {
                XConsole.LogError<XPlatformService>($"Error invoking protocol activation handler: {e}");
            }
        }

        protected override void Awake()
        {
            XConsole.Log<XPlatformService>("Awake :: Waiting for subsystem initialize event.");
            XEventEmitter.Subscribe<XPlatformInitializedEvent>(InitializeSubsystems);
        }

        private void InitializeSubsystems(XPlatformInitializedEvent eventArgs)
        {
            if (!XAPI.IsActive)
            {
                return;
            }

            // Unsubscribing first prevents a repeated event from starting a second boot.
            XEventEmitter.Unsubscribe<XPlatformInitializedEvent>(InitializeSubsystems);
            
            // Enqueueing defers the coroutine start to the next Update, on the main thread.
            EnqueueCoroutine(InitializeSubsystemsAsync);
        }

        private IEnumerator InitializeSubsystemsAsync()
        {
            XConsole.Log<XPlatformService>("Start loading platform WinGDK subsystems");

            // With AutoAsyncLoading, the next scene starts loading now, while login is still
            // running, so it may finish before the subsystems are ready.
            if (Resources.RuntimeSettings.SceneLoadingStrategy == XSceneLoadingStrategy.AutoAsyncLoading)
            {
                XConsole.Log<XPlatformService>(
                    "Platform has been initialized but still boots up the user :: Switching scene in async mode.");
                
                SwitchToFirstGameScene();
            }

            XConsole.Log<XPlatformService>("Logging in user");

            yield return XUserService.LoginUser();

            XConsole.Log<XPlatformService>("User logged in.");

            XConsole.Log<XPlatformService>("Initializing File System");

            // Needs the logged-in user's handle, so it must come after LoginUser.
            yield return XFileSystem.Initialize(XUserService.CurrentUser.Handle, Resources.XboxLiveSettings.SCID);

            XConsole.Log<XPlatformService>("Initializing File System :: Completed");

            XStatisticsService.Initialize();

            if (Resources.MultiplayerSettings.HandleMultiplayer)
            {
                XSessionsService.Initialize();
            }

            // Achievements load in a separate coroutine that is not awaited, so
            // SubsystemsInitialized and the event below come before that load finishes.
            StartCoroutine(XAchievementSystem.Load());

            SubsystemsInitialized = true;

            XEventEmitter.Emit(new XSubsystemsInitializedEvent());

            XConsole.Log<XPlatformService>("Platform 'WinGDK' booted successfully.");

            HandlePostInitSceneManagement();
        }

        private static void HandlePostInitSceneManagement()
        {
            // GameEventLoading switches immediately if the game has already emitted
            // XGameInitializeEvent (non-empty history); otherwise it waits for that event.
            // AutoSyncLoading switches only at this point, after boot. AutoAsyncLoading was
            // already handled at the start of the coroutine.
            if (Resources.RuntimeSettings.SceneLoadingStrategy ==
                XSceneLoadingStrategy.GameEventLoading)
            {
                if (XEvent<XGameInitializeEvent>.History.Length > 0)
                {
                    XConsole.Log<XPlatformService>(
                        "Platform has been booted :: Game also signalled that it's ready to load the game scene. :: Proceeding");

                    SwitchToFirstGameScene();
                }
                else
                {
                    XEventEmitter.Subscribe<XGameInitializeEvent>(HandleGameInitializeEvent);
                    XConsole.Log<XPlatformService>(
                        "Platform has been booted :: Waiting for the game to signal that it's ready to load the game scene.");
                }
            }

            if (Resources.RuntimeSettings.SceneLoadingStrategy == XSceneLoadingStrategy.AutoSyncLoading)
            {
                XConsole.Log<XPlatformService>(
                    "Platform has been booted :: Switching scene as sync mode.");

                SwitchToFirstGameScene();
            }
        }

        private static void HandleGameInitializeEvent(XGameInitializeEvent eventArgs)
        {
            XConsole.Log<XPlatformService>(
                "Game has signalled that it's ready to load the game scene. :: Proceeding");

            XEventEmitter.Unsubscribe<XGameInitializeEvent>(HandleGameInitializeEvent);

            SwitchToFirstGameScene();
        }

        // ReSharper disable once HeapView.ObjectAllocation
        private static void SwitchToFirstGameScene()
        {
            // The first game scene is the next build index after the active one; for example, a
            // boot scene at index 0 loads index 1.
            int idx = SceneManager.GetActiveScene().buildIndex;
            AsyncOperation operation = SceneManager.LoadSceneAsync(idx + 1);
            // Declared as null first so the lambda can refer to itself and unsubscribe after its
            // single run.
            Action<AsyncOperation> onCompleted = null;
            onCompleted = (_) =>
            {
                operation.completed -= onCompleted;
                XEventEmitter.Emit(new XGDKSwitchSceneEvent());
            };
            operation.completed += onCompleted;
        }

        /// <summary>
        /// Both RunAsync overloads start the coroutine immediately on the singleton, so callers
        /// must already be on the main thread. The EnqueueCoroutine overloads defer the start
        /// through Run instead.
        /// </summary>
        public static Coroutine RunAsync(Func<IEnumerator> asyncFunction)
        {
            return Get().StartCoroutine(asyncFunction());
        }

        public static Coroutine RunAsync(IEnumerator enumerator)
        {
            return Get().StartCoroutine(enumerator);
        }

        public static void EnqueueCoroutine(IEnumerator enumerator)
        {
            Run(() => Get().StartCoroutine(enumerator));
        }

        public static void EnqueueCoroutine(Func<IEnumerator> asyncFunction)
        {
            // The function is invoked only when the queued action runs, so the enumerator is
            // created on the main thread.
            Run(() => Get().StartCoroutine(asyncFunction()));
        }

        public static void Run(Action action)
        {
            // Null actions are dropped rather than queued.
            if (action == null)
            {
                return;
            }

            lock (_lockObject)
            {
                _mainThreadActions.Enqueue(action);
            }
        }

        public void Update()
        {
            if (!XAPI.IsActive)
            {
                return;
            }

            if (XTaskQueueDispatcherStarted)
            {
                // A timeout of 0 processes ready work without blocking the frame.
                SDK.XTaskQueueDispatch(0);
            }

            // Tick subscribers run before queued actions in each frame.
            InvokeTickHandler();
            ExecuteEnqueuedTasks();
        }

        private static void ExecuteEnqueuedTasks()
        {
            lock (_lockObject)
            {
                // The lock stays held while actions run. An action that calls Run on the same
                // thread re-enters the lock, and its action runs in this same loop because Count
                // is rechecked. Other threads block in Run until the queue is empty.
                while (_mainThreadActions.Count > 0)
                {
                    try
                    {
                        // Each action has its own try, so one failure does not discard the rest of
                        // the queue.
                        _mainThreadActions.Dequeue()?.Invoke();
                    }
                    catch (Exception e)
                    {
                        XConsole.LogError<XPlatformService>($"Error executing main thread action: {e}");
                    }
                }
            }
        }

        private void InvokeTickHandler()
        {
            try
            {
                Tick?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception e)
            {
                XConsole.LogError<XPlatformService>($"Error invoking update tick handler: {e}");
            }
        }

        public void OnApplicationQuit()
        {
            if (!XAPI.IsActive)
            {
                return;
            }

            XConsole.Log<XPlatformService>("Destroy signal has been received.");

            Cleanup();
        }

        private void Cleanup()
        {
            if (!XAPI.IsActive)
            {
                return;
            }

            // Skipped if the runtime was never initialized or was already uninitialized.
            if (!XGamingRuntimeInitialized)
            {
                return;
            }

            try
            {
                XConsole.Log<XPlatformService>("Uninitializing Xbox Live Subsystems");
                XSessionsService.Uninitialize();
            }
            catch (Exception e)
            {
                XConsole.LogError<XPlatformService>($"An error occurred when uninitializing Xbox Live Subsystems :: {e}");
            }

            try
            {
                XConsole.Log<XPlatformService>("Stopping X Task Queue Dispatcher Thread");
                SDK.CloseDefaultXTaskQueue();
                // Cleared so Update stops dispatching the closed queue.
                XTaskQueueDispatcherStarted = false;
            }
            catch (Exception e)
            {
                XConsole.LogError<XPlatformService>($"An error occurred when closing the default task queue :: {e}");
            }

            try
            {
                if (_protocolActivationSubscriptionToken != null)
                {
                    SDK.XGameProtocolUnregisterForActivation(_protocolActivationSubscriptionToken, false);
                }
            }
            catch (Exception e)
            {
                XConsole.LogException(e);
            }

            try
            {
                XConsole.Log<XPlatformService>("Cleaning up XboxLive session");

                // Cleanup completes asynchronously; its HRESULT is checked in the callback.
                SDK.XBL.XblCleanup((int result) =>
                {
                    XAPI.HandleHResult(result, "An unexpected error has occured when cleaning up XboxLive.");
                });
            }
            catch (Exception e)
            {
                XConsole.LogError<XPlatformService>($"An error occurred when cleaning up XboxLive :: {e}");
            }

            try
            {
                XConsole.Log<XPlatformService>("Uninitializing XGamingRuntime");
                SDK.XGameRuntimeUninitialize();
                XGamingRuntimeInitialized = false;
            }
            catch (Exception e)
            {
                XConsole.LogError<XPlatformService>($"An error occurred when uninitializing the XGamingRuntime :: {e}");
            }

            // Runs last and outside any try, so the logging from the steps above still goes
            // through XLog.
            XLog.Shutdown();
        }
    }
}
