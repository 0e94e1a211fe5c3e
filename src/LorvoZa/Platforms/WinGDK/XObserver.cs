using UnityEngine;
using UnityEngine.SceneManagement;

namespace LorvoZa.Platforms.WinGDK
{
    /// <summary>
    /// The XObserver class is a [LoadLifecycle(LoadLifecycleEnum.Manual)] singleton class in the Unity3D game development engine designed to monitor and respond to scene management events.
    /// It automatically registers itself during the initialization phase, as indicated by the [RuntimeInitializeOnLoadMethod] attribute.
    /// This observer subscribes to three key Unity scene events: when a scene is loaded, when a scene is unloaded, and when the active scene changes.
    /// Each of these events triggers a log message with relevant information, providing insights into the scene transition process.
    /// This allows developers to easily track when scenes are being loaded, unloaded, or switched, which can be helpful for debugging and monitoring scene management flows in their games.
    /// </summary>
    [LoadLifecycle(LoadLifecycleEnum.Manual)]
    public class XObserver : XSingleton<XObserver>
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        public static void Register()
        {
            // Creates the singleton before the first scene loads, so that scene's sceneLoaded
            // event is also logged.
            StartLifecycleManually();
        }

        protected override void Initialize()
        {
            // The handlers are anonymous and never removed. A second Initialize would subscribe
            // them again and log every event twice.
            SceneManager.sceneLoaded += (scene, mode) => { XConsole.Log<XObserver>($"Scene loaded: {scene.name}, Mode: {mode}"); };
            SceneManager.sceneUnloaded += (scene) => { XConsole.Log<XObserver>($"Scene unloaded: {scene.name}"); };
            SceneManager.activeSceneChanged += (oldScene, newScene) => { XConsole.Log<XObserver>($"Active scene changed from: {oldScene.name} to: {newScene.name}"); };
        }
    }
}
