using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using DefaultNamespace;
using LorvoZa.Platforms.WinGDK;
using LorvoZa.Platforms.WinGDK.Public;
using SuperFantasyKingdom.Plugins.GDK.Scripts;
using UnityEngine;
using UnityEngine.UI;
using WinGDK.Example;
using Xunit;
using static LorvoZa.Platforms.WinGDK.Public.XPlatformBehaviour.XPlatformBehaviours;
using Object = UnityEngine.Object;

#if !UNITY_EDITOR
namespace WinGDK.Tests
{
    /// <summary>The components that a game's scenes hold, made in the active scene of the booted package.</summary>
    [Collection("Player")]
    public sealed class ComponentTests
    {
        private readonly PlayerFixture _player;

        public ComponentTests(PlayerFixture player) { _player = player; }

        private string Logs => Path.Combine(_player.PersistentDataPath, "WinGDK", "Logs");

        /// <summary>The key is down during the next frame, which runs.</summary>
        private static void Press(KeyCode key)
        {
            UnityPlayer.PressKey(key);
            UnityPlayer.Frame();
        }

        /// <summary>The overlay as the boot scene holds it; hidden and destroyed after the test.</summary>
        private static void WithOverlay(Action<XOverlay> test)
        {
            var overlay = BootScene.CreateOverlay();
            try { test(overlay); }
            finally
            {
                if (overlay && overlay.Opened) Press(KeyCode.Escape);
                Object.DestroyImmediate(overlay.gameObject);
            }
        }

        [Fact]
        public void OverlayShowsFiguresAndVersionsAndWritesTheProfilerLogWhileShown()
        {
            WithOverlay(overlay =>
            {
                Assert.False(overlay.Opened);
                Assert.Equal("1.2.3.4", overlay.m_ReleaseVersionLabel.text);
                Assert.Equal("1.2.3.0", overlay.m_StoreVersionLabel.text);
                Assert.Equal(Application.version, overlay.m_GameVersionLabel.text);
                Assert.Equal("Unknown", overlay.m_GdkVersionLabel.text); // not in the settings asset
                Assert.True(_player.RunUntil(() => overlay.m_FrameAverageLabel.text != ""));
                Assert.Matches(@"^\d+\.\d\d$", overlay.m_FrameDeltaLabel.text);
                Assert.Matches(@"^\d+\.\d$", overlay.m_FrameRateLabel.text);
                Assert.Matches(@"^\d+\.\d\d / \d+\.\d$", overlay.m_FrameAverageLabel.text);
                Assert.Matches(@"^\d+\.00 MB$", overlay.m_ReservedMemoryLabel.text);
                Assert.Equal("Unknown", overlay.m_GpuMemoryLabel.text); // nothing is drawn: no graphics memory

                var slider = overlay.GetComponentInChildren<XTransparencySlider>();
                slider.m_Slider.value = 0.25f;
                Assert.Equal(0.25f, slider.m_Background.color.a);

                var latest = Path.Combine(Logs, "XProfiler.Latest.log");
                Press(KeyCode.F11);
                Assert.True(overlay.Opened);
                Assert.True(_player.RunUntil(() => PlayerFixture.ReadShared(latest).Contains("FPS:"), 5000));
                Press(KeyCode.F11);
                Assert.False(overlay.Opened);
                Assert.Contains("XProfiler Log Ended", PlayerFixture.ReadShared(latest));
            });
        }

        [Fact]
        public void EscapeHidesTheOverlayAShowKeepsTheLastLogAndSaveKeysWaitUntilShown()
        {
            var export = Path.Combine(_player.PersistentDataPath, "WinGDK", "Storage", "Export");
            if (Directory.Exists(export)) Directory.Delete(export, true);
            WithOverlay(overlay =>
            {
                Press(KeyCode.F8);
                Assert.False(Directory.Exists(export));
                Press(KeyCode.F11);
                Press(KeyCode.Escape);
                Assert.False(overlay.Opened);
                var last = PlayerFixture.ReadShared(Path.Combine(Logs, "XProfiler.Latest.log"));
                Assert.Contains("XProfiler Log Ended", last);
                Press(KeyCode.F11);
                Assert.True(overlay.Opened);
                Assert.Equal(last, PlayerFixture.ReadShared(Path.Combine(Logs, "XProfiler.Previous.log")));
            });
        }

        [Fact]
        public void SaveKeysExportImportAndPurgeTheSavesAndF10ClearsTheConsole()
        {
            var storage = Path.Combine(_player.PersistentDataPath, "WinGDK", "Storage");
            XFileSystem.SaveBlob("Overlay", "kept", Encoding.UTF8.GetBytes("kept"));
            Directory.CreateDirectory(Path.Combine(storage, "Import", "Overlay"));
            File.WriteAllText(Path.Combine(storage, "Import", "Overlay", "imported"), "imported");
            WithOverlay(overlay =>
            {
                Press(KeyCode.F11);
                Press(KeyCode.F8);
                Assert.Equal("kept", File.ReadAllText(Path.Combine(storage, "Export", "Overlay", "kept")));
                Press(KeyCode.F7);
                Assert.Equal("imported", Encoding.UTF8.GetString(XFileSystem.LoadBlob("Overlay", "imported")));
                Press(KeyCode.F9); // asks first
                Assert.True(XFileSystem.ExistsBlob("Overlay", "kept"));
                Press(KeyCode.F9);
                Assert.False(XFileSystem.ExistsContainer("Overlay"));

                var console = overlay.m_ConsoleOutput.m_ConsoleOutput;
                var marker = "before-clear-" + Guid.NewGuid();
                XConsole.Log<ComponentTests>(marker);
                Assert.True(_player.RunUntil(() => console.text.Contains(marker)));
                Press(KeyCode.F10);
                Assert.DoesNotContain(marker, console.text);
            });
        }

        [Fact]
        public void OverlayNotAllowedRemovesItselfAndTheConsoleHook()
        {
            var settings = XPlatformService.Resources.RuntimeSettings;
            try
            {
                settings.AllowOverlay = false;
                var refused = BootScene.CreateOverlay();
                settings.AllowOverlay = true;
                UnityPlayer.Frame();
                Assert.True(refused == null);

                WithOverlay(overlay =>
                {
                    var console = overlay.m_ConsoleOutput.m_ConsoleOutput;
                    var unhooked = "unhooked-" + Guid.NewGuid();
                    XConsole.Log<ComponentTests>(unhooked);
                    XConsole.Log<ComponentTests>("after-" + unhooked);
                    // Once the line after it is in the file, the log has raised its event for the first.
                    Assert.True(_player.RunUntil(() => PlayerFixture.ReadShared(Path.Combine(Logs, "XLog.Latest.log")).Contains("after-" + unhooked)));
                    UnityPlayer.Frame();
                    Assert.DoesNotContain(unhooked, console.text);

                    XConsoleOutput.RegisterEarly(); // as the next start does
                    var hooked = "hooked-" + Guid.NewGuid();
                    XConsole.Log<ComponentTests>(hooked);
                    Assert.True(_player.RunUntil(() => console.text.Contains(hooked)));
                });
            }
            finally
            {
                settings.AllowOverlay = true;
                XConsoleOutput.Unregister();
                XConsoleOutput.RegisterEarly();
            }
        }

        [Fact]
        public void ConsoleOutputColoursTheLevelsAndKeepsUnder30000Characters()
        {
            WithOverlay(overlay =>
            {
                var console = overlay.m_ConsoleOutput.m_ConsoleOutput;
                var id = Guid.NewGuid().ToString("N");
                for (var i = 0; i < 40; i++) XConsole.Log<ComponentTests>($"line-{i:D2}-{id} {new string('x', 1000)}");
                XConsole.LogWarning<ComponentTests>("warning-" + id);
                Assert.True(_player.RunUntil(() => console.text.Contains("warning-" + id)));

                var text = console.text;
                Assert.StartsWith("<MSPACE=9>", text);
                Assert.InRange(text.Length - "<MSPACE=9></MSPACE>".Length, 28000, 30000);
                Assert.DoesNotContain($"line-00-{id}", text);
                var lines = text.Split('\n');
                Assert.Contains(lines, l => l.Contains("<COLOR=#cccccc>[LOG]</COLOR>") && l.Contains($"line-39-{id}"));
                Assert.Contains(lines, l => l.Contains("<COLOR=#d9bb26>[WRN]</COLOR>") && l.Contains($"warning-{id}"));
            });
        }

        [Fact]
        public void ConsoleOutputTakesLinesFromTheLogThreadWhileTheGameClearsIt()
        {
            var errors = new List<string>();
            var done = "done-" + Guid.NewGuid();
            var logged = false;
            // The overlay's memory figures need Windows: XInterop's exception about them is not counted.
            Application.LogCallback hook = (message, _, type) => { if (type == LogType.Exception && !message.Contains(nameof(XInterop))) lock (errors) errors.Add(message); };
            EventHandler<string> written = (_, text) => logged |= text.Contains(done);
            Application.logMessageReceived += hook;
            XLog.Log += written;
            try
            {
                WithOverlay(overlay =>
                {
                    for (var i = 0; i < 10000; i++) XConsole.Log<ComponentTests>($"race-{i}");
                    XConsole.Log<ComponentTests>(done);
                    // The log's thread adds the lines while the game clears and copies them.
                    Assert.True(_player.RunUntil(() => { XConsoleOutput.Clear(); return logged; }, 100000));
                    var after = "after-" + Guid.NewGuid();
                    XConsole.Log<ComponentTests>(after);
                    Assert.True(_player.RunUntil(() => overlay.m_ConsoleOutput.m_ConsoleOutput.text.Contains(after)));
                });
            }
            finally
            {
                Application.logMessageReceived -= hook;
                XLog.Log -= written;
            }

            lock (errors) Assert.Empty(errors);
        }

        /// <summary>A program on PATH that runs until killed: sc.exe says RUNNING, then STOPPED, then no such service once deleted.</summary>
        private static (string Name, string File, Process Process) StartService()
        {
            var folder = PlayerFixture.NewFolder();
            var name = "svc" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var file = Path.Combine(folder, name);
            File.WriteAllText(file, "#!/bin/sh\nread line\n");
            File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            Environment.SetEnvironmentVariable("PATH", folder + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            return (name, file, Process.Start(new ProcessStartInfo(file) { RedirectStandardInput = true }));
        }

        private static XServiceObserver NewObserver(string name, bool autoDisable, List<bool?> reported) =>
            BootScene.Activate(new GameObject("XServiceObserver"), o =>
            {
                var observer = o.AddComponent<XServiceObserver>();
                observer.m_TargetServiceName = name;
                observer.m_PollingInterval = 50;
                observer.m_AutoDisableOnStart = autoDisable;
                observer.ServiceStatusChanged += reported.Add;
                return observer;
            });

        [Fact]
        public void ServiceObserverReportsEachChangeOfTheServiceState()
        {
            var (name, file, service) = StartService();
            using (service)
            {
                var reported = new List<bool?>();
                var observer = NewObserver(name, false, reported);
                try
                {
                    Assert.Equal(new bool?[] { true }, reported); // queried at Awake
                    service.Kill();
                    service.WaitForExit();
                    Assert.True(_player.RunUntil(() => reported.Count == 2));
                    File.Delete(file);
                    Assert.True(_player.RunUntil(() => reported.Count == 3));
                    Assert.Equal(new bool?[] { true, false, null }, reported);
                }
                finally { Object.DestroyImmediate(observer.gameObject); }
            }
        }

        [Fact]
        public void ServiceObserverAutoDisabledQueriesOnceAtAwakeAndANameWithAQuoteIsRefused()
        {
            var (name, _, service) = StartService();
            var reported = new List<bool?>();
            using (service)
            {
                var once = NewObserver(name, true, reported);
                service.Kill();
                service.WaitForExit();
                var until = DateTime.Now.AddMilliseconds(300);
                _player.RunUntil(() => DateTime.Now > until);
                Assert.False(once.enabled);
                Assert.True(once.LastPollResult);
                Assert.Equal(new bool?[] { true }, reported);
            }

            var warnings = new List<string>();
            Application.LogCallback hook = (message, _, type) => { if (type == LogType.Warning) warnings.Add(message); };
            Application.logMessageReceived += hook;
            try { Assert.Null(NewObserver("Diag\"Track", true, reported).LastPollResult); }
            finally { Application.logMessageReceived -= hook; }
            Assert.Contains(warnings, w => w.Contains("[XServiceObserver] Unable to query service status. Invalid service name."));
        }

        private static MonoBehaviour NewComponent() => new GameObject().AddComponent<Button>();

        private static XPlatformBehaviour NewPlatformBehaviour(Action<XPlatformBehaviour> set) =>
            BootScene.Activate(new GameObject("XPlatformBehaviour"), o =>
            {
                var behaviour = o.AddComponent<XPlatformBehaviour>();
                set(behaviour);
                return behaviour;
            });

        [Fact]
        public void PlatformBehaviourAppliesTheOnMatchActionsAtStartOnAMatchingPlatform()
        {
            var (component, target, other, otherObject) = (NewComponent(), new GameObject(), NewComponent(), new GameObject());
            NewPlatformBehaviour(b =>
            {
                (b.m_Platforms, b.m_Lifecycle) = (XPlatforms.WinGDK | XPlatforms.PS5, LoadLifecycleEnum.Start);
                (b.m_TargetComponent, b.m_ComponentBehaviourOnMatch, b.m_ComponentBehaviourOnNoMatch) = (component, Disable, Destroy);
                (b.m_TargetGameObject, b.m_GameObjectBehaviourOnMatch, b.m_GameObjectBehaviourOnNoMatch) = (target, Disable, Destroy);
                (b.m_OtherComponents, b.m_OthersComponentsBehavioursOnMatch) = (new[] { other, null }, Destroy);
                (b.m_OtherGameObjects, b.m_OthersGameObjectsBehavioursOnMatch) = (new[] { otherObject }, Destroy);
            });
            Assert.True(component.enabled && target.activeSelf);
            UnityPlayer.Frame();
            Assert.False(component.enabled);
            Assert.False(target.activeSelf);
            Assert.True(other == null && otherObject == null);
        }

        [Fact]
        public void PlatformBehaviourAppliesTheOnNoMatchActionsAtOnEnableWhenNoPlatformMatches()
        {
            var (component, target) = (NewComponent(), new GameObject());
            component.enabled = false;
            target.SetActive(false);
            NewPlatformBehaviour(b =>
            {
                (b.m_Platforms, b.m_Lifecycle) = (XPlatforms.PS5 | XPlatforms.Switch, LoadLifecycleEnum.OnEnable);
                (b.m_TargetComponent, b.m_ComponentBehaviourOnMatch, b.m_ComponentBehaviourOnNoMatch) = (component, Destroy, Enable);
                (b.m_TargetGameObject, b.m_GameObjectBehaviourOnMatch, b.m_GameObjectBehaviourOnNoMatch) = (target, Destroy, Enable);
            });
            Assert.True(component.enabled);
            Assert.True(target.activeSelf);
        }

        /// <summary>The locale that a new localization service picks for that system language and culture.</summary>
        private static string LocaleFor(SystemLanguage language, string culture)
        {
            var (systemLanguage, currentCulture) = (UnityPlayer.SystemLanguage, CultureInfo.CurrentCulture);
            try
            {
                (UnityPlayer.SystemLanguage, CultureInfo.CurrentCulture) = (language, new CultureInfo(culture));
                var service = BootScene.Activate(new GameObject(), o => o.AddComponent<XLocalizationService>());
                Object.DestroyImmediate(service.gameObject);
                return XLocalizationService.Value.ShortIETFTag;
            }
            finally { (UnityPlayer.SystemLanguage, CultureInfo.CurrentCulture) = (systemLanguage, currentCulture); }
        }

        [Fact]
        public void LocalizationServicePicksTheLocaleOfTheSystemLanguage()
        {
            Assert.Equal("de", LocaleFor(SystemLanguage.German, "fr-FR"));
        }

        [Fact]
        public void LocalizationServiceFallsBackOnTheCultureThenItsParentThenTheDefault()
        {
            Assert.Equal("es", LocaleFor(SystemLanguage.Unknown, "es"));
            Assert.Equal("fr", LocaleFor(SystemLanguage.Unknown, "fr-CA"));
            Assert.Equal("en", LocaleFor(SystemLanguage.Japanese, "ja-JP"));
        }

        [LoadLifecycle(LoadLifecycleEnum.Start)]
        private sealed class StartSingleton : XSingleton<StartSingleton>
        {
        }

        [Fact]
        public void SingletonDestroyedBeforeItsLifecycleRanEndsWithoutAnException()
        {
            var singleton = new GameObject().AddComponent<StartSingleton>();
            var exceptions = new List<string>();
            Application.LogCallback hook = (message, _, type) => { if (type == LogType.Exception) exceptions.Add(message); };
            Application.logMessageReceived += hook;
            try { Object.DestroyImmediate(singleton.gameObject); }
            finally { Application.logMessageReceived -= hook; }

            Assert.Empty(exceptions);
        }

        [Fact]
        public void ObserverLoggedTheSceneChangesOfTheBoot()
        {
            var log = PlayerFixture.ReadShared(Path.Combine(Logs, "XLog.Latest.log"));
            Assert.Contains("[XObserver] Scene loaded: Boot, Mode: Single", log);
            Assert.Contains("[XObserver] Scene unloaded: Boot", log);
            Assert.Contains("[XObserver] Scene loaded: Game, Mode: Single", log);
            Assert.Contains("[XObserver] Active scene changed from: Boot to: Game", log);
        }
    }
}
#endif
