// The boot scene's objects, made the way the scene holds them: each object is built inactive with its
// components' serialized fields set, then activated, so that Awake sees its fields.
using DefaultNamespace;
using LorvoZa.Platforms.WinGDK;
using SuperFantasyKingdom.Plugins.GDK.Scripts;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace WinGDK.Example
{
    public static class BootScene
    {
        /// <summary>What a game's boot scene holds: the debug overlay, the localization service, a service observer.</summary>
        public static void Populate(Scene scene)
        {
            CreateOverlay();
            Activate(new GameObject("XLocalizationService"), o => o.AddComponent<XLocalizationService>());
            ServiceObserver = Activate(new GameObject("XServiceObserver"), o => o.AddComponent<XServiceObserver>());
        }

        public static XServiceObserver ServiceObserver { get; private set; }

        /// <summary>The overlay with its canvas: background and transparency slider, close button, console output, labels.</summary>
        public static XOverlay CreateOverlay() => Activate(new GameObject("XOverlay"), root =>
        {
            var overlay = root.AddComponent<XOverlay>();
            var canvas = Child(root, "Canvas");
            canvas.AddComponent<RectTransform>();
            overlay.m_Canvas = canvas.AddComponent<Canvas>();
            var background = Child(canvas, "Background").AddComponent<Image>();
            background.color = new Color(0.1f, 0.1f, 0.1f, 0.8f);
            var slider = Child(canvas, "Transparency").AddComponent<XTransparencySlider>();
            slider.m_Slider = slider.gameObject.AddComponent<Slider>();
            slider.m_Background = background;
            overlay.m_CloseButton = Child(canvas, "Close").AddComponent<Button>();
            overlay.m_ConsoleOutput = Child(canvas, "Console").AddComponent<XConsoleOutput>();
            overlay.m_ConsoleOutput.m_ConsoleOutput = overlay.m_ConsoleOutput.gameObject.AddComponent<TextMeshProUGUI>();
            overlay.m_ConsoleOutput.m_ClearButton = Child(overlay.m_ConsoleOutput.gameObject, "Clear").AddComponent<Button>();
            TMP_Text Label(string name) => Child(canvas, name).AddComponent<TextMeshProUGUI>();
            overlay.m_FrameDeltaLabel = Label("Frame Time");
            overlay.m_FrameRateLabel = Label("Frame Rate");
            overlay.m_FrameAverageLabel = Label("Frame Average");
            overlay.m_MemoryUsageLabel = Label("Memory");
            overlay.m_GpuMemoryLabel = Label("GPU Memory");
            overlay.m_ReservedMemoryLabel = Label("Reserved Memory");
            overlay.m_TotalReservedMemoryLabel = Label("Available Memory");
            overlay.m_UnityVersionLabel = Label("Unity Version");
            overlay.m_GameVersionLabel = Label("Game Version");
            overlay.m_StoreVersionLabel = Label("Store Version");
            overlay.m_ReleaseVersionLabel = Label("Release Version");
            overlay.m_GdkVersionLabel = Label("GDK Version");
            overlay.m_GameCommitLabel = Label("Game Commit");
            overlay.m_GdkPackageCommitLabel = Label("Package Commit");
            return overlay;
        });

        /// <summary>Builds the object inactive, then activates it; returns what build made.</summary>
        public static T Activate<T>(GameObject root, System.Func<GameObject, T> build)
        {
            root.SetActive(false);
            var made = build(root);
            root.SetActive(true);
            return made;
        }

        private static GameObject Child(GameObject parent, string name)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent.transform);
            return child;
        }
    }
}
