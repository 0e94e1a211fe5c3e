// Stand-in for the Unity engine (not the real engine): scenes. Scenes are not files: the host lists
// them with UnityPlayer.AddScene (name, and a callback that creates the scene's objects). A load
// asked for during a frame happens at the end of that frame (LoadScene) or of the next one
// (LoadSceneAsync). Loading in Single mode destroys the objects of the loaded scenes (all but those
// kept with DontDestroyOnLoad) and raises sceneUnloaded for each, then creates the new scene's
// objects and raises sceneLoaded and activeSceneChanged.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single,
        Additive,
    }

    /// <summary>A loaded scene. An unloaded one keeps its name but is no longer valid; so is the default value.</summary>
    public struct Scene
    {
        internal Scene(int handle) => Handle = handle;

        internal int Handle { get; }

        public string name => SceneManager.InfoOf(this)?.Name;

        public int buildIndex => SceneManager.InfoOf(this)?.BuildIndex ?? -1;

        public bool isLoaded => SceneManager.InfoOf(this)?.Loaded ?? false;

        public bool IsValid() => isLoaded;
    }

    public static class SceneManager
    {
        private static readonly List<(string Name, Action<Scene> Populate)> Build = new List<(string, Action<Scene>)>();
        private static readonly Dictionary<int, SceneInfo> Scenes = new Dictionary<int, SceneInfo>();
        private static readonly List<PendingLoad> Pending = new List<PendingLoad>();
        private static int _lastHandle;
        private static Scene _active;
        private static Scene? _populating;

        static SceneManager()
        {
            DontDestroyOnLoadScene = new Scene(-1);
            Scenes[-1] = new SceneInfo("DontDestroyOnLoad", -1) { Loaded = true };
        }

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        public static int sceneCountInBuildSettings => Build.Count;

        /// <summary>Where the objects kept with Object.DontDestroyOnLoad live.</summary>
        internal static Scene DontDestroyOnLoadScene { get; }

        /// <summary>The scene a new GameObject goes to: the one being populated, else the active one.</summary>
        internal static Scene CreationScene => _populating ?? _active;

        public static Scene GetActiveScene() => _active;

        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode = LoadSceneMode.Single) =>
            Request(sceneBuildIndex, mode, null);

        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) =>
            Request(IndexOf(sceneName), mode, null);

        /// <summary>Null (and an error logged) when no scene has that build index.</summary>
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode = LoadSceneMode.Single) =>
            Request(sceneBuildIndex, mode, new AsyncOperation());

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) =>
            Request(IndexOf(sceneName), mode, new AsyncOperation());

        internal static SceneInfo InfoOf(Scene scene) => Scenes.TryGetValue(scene.Handle, out var info) ? info : null;

        internal static void AddToBuild(string name, Action<Scene> populate) => Build.Add((name, populate));

        private static int IndexOf(string sceneName) => Build.FindIndex(entry => entry.Name == sceneName);

        private static AsyncOperation Request(int buildIndex, LoadSceneMode mode, AsyncOperation operation)
        {
            if (buildIndex < 0 || buildIndex >= Build.Count)
            {
                Debug.LogError($"The scene (build index {buildIndex}) can't be loaded: it is not in the build's scene list.");
                return null;
            }

            Pending.Add(new PendingLoad(buildIndex, mode, operation));
            return operation;
        }

        /// <summary>
        /// End of frame: performs the loads asked for, in order. An async load reaches progress 0.9 at
        /// the first frame end after it was asked for, and is done at a later one once
        /// allowSceneActivation is true.
        /// </summary>
        internal static void PerformPendingLoads()
        {
            while (Pending.Count > 0)
            {
                var load = Pending[0];
                if (load.Operation != null && (load.Operation.progress < 0.9f || !load.Operation.allowSceneActivation))
                {
                    load.Operation.progress = 0.9f;
                    return;
                }

                Pending.RemoveAt(0);
                Load(load.BuildIndex, load.Mode);
                load.Operation?.Complete();
            }
        }

        internal static void Load(int buildIndex, LoadSceneMode mode)
        {
            var scene = new Scene(++_lastHandle);
            var previous = _active;
            if (mode == LoadSceneMode.Single)
            {
                foreach (var handle in Scenes.Keys.Where(h => h > 0 && Scenes[h].Loaded).ToArray()) Unload(new Scene(handle));
            }

            Scenes[scene.Handle] = new SceneInfo(Build[buildIndex].Name, buildIndex) { Loaded = true };
            if (mode == LoadSceneMode.Single)
            {
                _active = scene;
                // Objects made before the first scene (e.g. by BeforeSceneLoad methods) join it.
                foreach (var gameObject in GameObject.All.Where(o => o.SceneValue.Handle == 0)) gameObject.SceneValue = scene;
            }

            _populating = scene;
            UnityPlayer.Guard(() => Build[buildIndex].Populate?.Invoke(scene));
            _populating = null;
            UnityPlayer.Guard(() => sceneLoaded?.Invoke(scene, mode));
            if (mode == LoadSceneMode.Single) UnityPlayer.Guard(() => activeSceneChanged?.Invoke(previous, scene));
        }

        private static void Unload(Scene scene)
        {
            foreach (var gameObject in GameObject.All.ToArray())
            {
                if (gameObject.transform.parent is null && gameObject.SceneValue.Handle == scene.Handle)
                    Object.DestroyImmediate(gameObject);
            }

            Scenes[scene.Handle].Loaded = false;
            UnityPlayer.Guard(() => sceneUnloaded?.Invoke(scene));
        }

        internal sealed class SceneInfo
        {
            public SceneInfo(string name, int buildIndex)
            {
                Name = name;
                BuildIndex = buildIndex;
            }

            public string Name { get; }
            public int BuildIndex { get; }
            public bool Loaded { get; set; }
        }

        private sealed class PendingLoad
        {
            public PendingLoad(int buildIndex, LoadSceneMode mode, AsyncOperation operation)
            {
                BuildIndex = buildIndex;
                Mode = mode;
                Operation = operation;
            }

            public int BuildIndex { get; }
            public LoadSceneMode Mode { get; }
            public AsyncOperation Operation { get; }
        }
    }
}
