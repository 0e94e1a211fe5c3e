// Stand-in for the Unity engine (not the real engine): the player, i.e. the host's side. The host
// (the example, the tests) sets the player's settings, lists the scenes, starts the player over
// the game's assemblies and runs its frames.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class UnityPlayer
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        private static readonly List<(Object Target, float Due)> Destroys = new List<(Object, float)>();
        private static bool _started;
        private static bool _quitRequested;

        /// <summary>Application.persistentDataPath (default: PersistentData beside the entry assembly).</summary>
        public static string PersistentDataPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "PersistentData");

        /// <summary>Application.dataPath (default: the entry assembly's folder).</summary>
        public static string DataPath { get; set; } = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);

        /// <summary>Application.version.</summary>
        public static string Version { get; set; } = "1.0.0";

        /// <summary>Application.systemLanguage.</summary>
        public static SystemLanguage SystemLanguage { get; set; } = SystemLanguage.English;

        /// <summary>Where Resources.Load reads assets (default: Resources beside the entry assembly).</summary>
        public static string ResourcesPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "Resources");

        /// <summary>True once Application.Quit has been carried out.</summary>
        public static bool HasQuit { get; private set; }

        /// <summary>Adds a scene at the next build index; populate creates its objects when it loads.</summary>
        public static void AddScene(string name, Action<Scene> populate = null) => SceneManager.AddToBuild(name, populate);

        /// <summary>Input.GetKeyDown(key) is true during the next frame only.</summary>
        public static void PressKey(KeyCode key) => Input.Press(key);

        /// <summary>
        /// Calls the [RuntimeInitializeOnLoadMethod] methods of the assemblies by load type
        /// (SubsystemRegistration, AfterAssembliesLoaded, BeforeSplashScreen, BeforeSceneLoad),
        /// loads scene 0, then calls the AfterSceneLoad ones.
        /// </summary>
        public static void Start(params Assembly[] assemblies)
        {
            if (_started) throw new InvalidOperationException("The player has already started.");
            _started = true;

            var methods = assemblies.SelectMany(TypesOf)
                .Where(type => !type.ContainsGenericParameters)
                .SelectMany(type => type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Select(method => (Method: method, Attribute: method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
                .Where(found => found.Attribute != null && found.Method.GetParameters().Length == 0)
                .ToList();

            void CallAll(RuntimeInitializeLoadType loadType)
            {
                foreach (var (method, _) in methods.Where(found => found.Attribute.loadType == loadType)) Invoke(method, null);
            }

            CallAll(RuntimeInitializeLoadType.SubsystemRegistration);
            CallAll(RuntimeInitializeLoadType.AfterAssembliesLoaded);
            CallAll(RuntimeInitializeLoadType.BeforeSplashScreen);
            CallAll(RuntimeInitializeLoadType.BeforeSceneLoad);
            if (SceneManager.sceneCountInBuildSettings > 0) SceneManager.Load(0, LoadSceneMode.Single);
            else Debug.LogError("No scene to load: add scenes with UnityPlayer.AddScene before UnityPlayer.Start.");
            CallAll(RuntimeInitializeLoadType.AfterSceneLoad);
            QuitIfAsked();
        }

        /// <summary>
        /// One frame: Start (before a component's first Update), FixedUpdate, Update, coroutines,
        /// LateUpdate; then the deferred Destroy calls, the scene loads and a quit asked for.
        /// </summary>
        public static void Frame()
        {
            if (!_started) throw new InvalidOperationException("Start the player before running frames.");
            if (HasQuit) return;

            Time.BeginFrame();
            Input.BeginFrame();
            var scripts = GameObject.All.ToArray().SelectMany(o => o.Components.OfType<MonoBehaviour>()).ToArray();
            foreach (var script in scripts)
            {
                if (!script.IsRunning || script.Started) continue;
                script.Started = true;
                Send(script, "Start");
            }

            SendToStarted(scripts, "FixedUpdate");
            SendToStarted(scripts, "Update");
            Coroutine.StepAll();
            SendToStarted(scripts, "LateUpdate");

            var due = Destroys.Where(entry => entry.Due <= Time.time).ToArray();
            Destroys.RemoveAll(entry => entry.Due <= Time.time);
            foreach (var (target, _) in due) Object.DestroyImmediate(target);

            SceneManager.PerformPendingLoads();
            QuitIfAsked();
            Input.EndFrame();
            Thread.Sleep(1);
        }

        /// <summary>
        /// Runs frames until the condition holds (checked before each frame), the application quit
        /// or maxFrames ran; returns the condition.
        /// </summary>
        public static bool RunUntil(Func<bool> condition, int maxFrames = 20000)
        {
            for (var frame = 0; frame < maxFrames && !HasQuit; frame++)
            {
                if (condition()) return true;
                Frame();
            }

            return condition();
        }

        /// <summary>Runs frames until the application quit or a budget ran out; true if it quit.</summary>
        public static bool Run(int maxFrames, TimeSpan budget)
        {
            var clock = Stopwatch.StartNew();
            for (var frame = 0; frame < maxFrames && clock.Elapsed < budget && !HasQuit; frame++) Frame();
            return HasQuit;
        }

        internal static void RequestQuit() => _quitRequested = true;

        internal static void ScheduleDestroy(Object target, float delay) => Destroys.Add((target, Time.time + delay));

        /// <summary>Calls the parameterless instance method of that name, public or not, if the object has one.</summary>
        internal static void Send(Object target, string method)
        {
            var type = target.GetType();
            if (!Messages.TryGetValue((type, method), out var found))
            {
                for (var t = type; found == null && t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                {
                    found = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                                                BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }

                Messages[(type, method)] = found;
            }

            if (found != null) Invoke(found, target);
        }

        /// <summary>Runs a host callback; an exception is logged, as the engine does, and not thrown on.</summary>
        internal static void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        internal static IEnumerable<Type> TypesOf(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(type => type != null);
            }
        }

        private static void Invoke(MethodInfo method, object target) =>
            Guard(() => method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null));

        private static void SendToStarted(IEnumerable<MonoBehaviour> scripts, string method)
        {
            foreach (var script in scripts)
            {
                if (script.IsRunning && script.Started) Send(script, method);
            }
        }

        /// <summary>Carries out Application.Quit: quitting, then OnApplicationQuit on live scripts.</summary>
        private static void QuitIfAsked()
        {
            if (!_quitRequested || HasQuit) return;
            Guard(Application.RaiseQuitting);
            foreach (var script in GameObject.All.ToArray().SelectMany(o => o.Components.OfType<MonoBehaviour>()).ToArray())
            {
                if (!script.IsDestroyed) Send(script, "OnApplicationQuit");
            }

            HasQuit = true;
        }
    }
}
