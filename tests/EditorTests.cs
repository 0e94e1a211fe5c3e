#if UNITY_EDITOR
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using LorvoZa.Platforms.WinGDK;
using LorvoZa.Platforms.WinGDK.Public;
using Newtonsoft.Json.Linq;
using Unity.XGamingRuntime;
using UnityEngine;
using Xunit;

namespace WinGDK.Tests
{
    /// <summary>The boot inside the editor (play mode): editor user, editor storage, offline achievements, asset renaming.</summary>
    [Collection("Player")]
    public sealed class EditorTests
    {
        private readonly PlayerFixture _player;

        public EditorTests(PlayerFixture player) { _player = player; }

        private static List<string> Logged(Action action)
        {
            var messages = new List<string>();
            Application.LogCallback hook = (message, _, _) => messages.Add(message);
            Application.logMessageReceived += hook;
            try { action(); }
            finally { Application.logMessageReceived -= hook; }
            return messages;
        }

        [Fact]
        public void EditorBootSignsInTheConfiguredEditorUser()
        {
            Assert.True(_player.Booted);
            Assert.True(XPlatformService.SubsystemsInitialized);
            // Editor User Configuration (WinGDK): EditorPlayer, suffix 0815; the settings ask for UniqueModern.
            Assert.Equal("EditorPlayer#0815", XUserService.CurrentUser.Gamertag);
            // A real-length XUID of 16 digits; the stand-in mute and avoid lists are still made.
            Assert.Equal(2533274790395904UL, XUserService.CurrentUser.XUID);
            Assert.Equal(3, XUserService.CurrentUser.MuteList.Length);
            Assert.Equal(3, XUserService.CurrentUser.AvoidList.Length);
            Assert.Equal(XUserAgeGroup.Adult, XUserService.CurrentUser.AgeGroup);
            Assert.Null(XUserService.CurrentUser.Handle);
            var logs = Path.Combine(_player.PersistentDataPath, "WinGDK", "Logs");
            Assert.True(File.Exists(Path.Combine(logs, "XEditorLog.Latest.log")));
            Assert.False(File.Exists(Path.Combine(logs, "XLog.Latest.log")));
        }

        [Fact]
        public void EditorUserPrivilegesComeFromTheConfiguration()
        {
            Assert.True(XUserService.HasPrivilege(XUserPrivilege.Multiplayer));
            // Privacy: sees user generated content, but no voice and text communications.
            Assert.True(XUserService.HasPrivilege(XUserPrivilege.UserGeneratedContent));
            Assert.False(XUserService.HasPrivilege(XUserPrivilege.Communications));
            // Granted by the configuration, but not in the settings' list, so not loaded.
            Assert.False(XUserService.HasPrivilege(XUserPrivilege.CrossPlay));
        }

        [Fact]
        public void EngineLogIsNotSentBackToTheConsoleByTheFileCopy()
        {
            var marker = "editor-engine-" + Guid.NewGuid();
            var messages = Logged(() => Debug.LogWarning(marker));

            Assert.Single(messages, m => m.Contains(marker));
        }

        [Fact]
        public void SavesAreFilesInTheEditorStorage()
        {
            var blob = "editor-" + Guid.NewGuid().ToString("N");
            var data = Encoding.UTF8.GetBytes("level 3");
            var file = Path.Combine(_player.PersistentDataPath, "WinGDK", "Storage", "Default", blob + ".blob");

            Assert.Equal(XSaveResult.Success, XFileSystem.TrySaveBlob(XFileSystem.DEFAULT_SAVES_CONTAINER_NAME, blob, data));
            Assert.Equal(data, File.ReadAllBytes(file));
            Assert.True(XFileSystem.ExistsBlob(XFileSystem.DEFAULT_SAVES_CONTAINER_NAME, blob));
            Assert.Equal(data, XFileSystem.LoadBlob(XFileSystem.DEFAULT_SAVES_CONTAINER_NAME, blob));
            Assert.Contains(XFileSystem.GetBlobs(XFileSystem.DEFAULT_SAVES_CONTAINER_NAME), b => b.Name == blob && b.Size == data.Length);
            Assert.True(XFileSystem.DeleteBlob(XFileSystem.DEFAULT_SAVES_CONTAINER_NAME, blob));
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void OfflineMappingCountsAsLoadedAndRaisesTheChange()
        {
            var changed = 0;
            EventHandler count = (_, _) => changed++;
            XAchievementSystem.AchievementsChanged += count;
            try { _player.Run(XAchievementSystem.Load()); }
            finally { XAchievementSystem.AchievementsChanged -= count; }
            Assert.Equal((true, 1), (XAchievementSystem.AchievementsLoaded, changed));
        }

        [Fact]
        public void AchievementsAreMappedOfflineAndAnUnlockMakesNoServiceCall()
        {
            Assert.True(_player.RunUntil(() => Logged(() => XAchievementSystem.IsAchievementUnlocked("CHAMPION")).Count == 0));
            var unlock = Logged(() => XAchievementSystem.UnlockAchievement("CHAMPION"));

            Assert.Contains(unlock, m => m.Contains("Internal ID CHAMPION :: Xbox Live ID 3"));
            Assert.True(XAchievementSystem.IsAchievementUnlocked("CHAMPION"));
            Assert.Contains(Logged(() => XAchievementSystem.UnlockAchievement("NO_SUCH_ACHIEVEMENT")), m => m.Contains("could not found"));
        }

        [Fact]
        public void ValidatingAnAchievementRenamesItsAssetAfterTheFriendlyName()
        {
            var folder = "EditorTests." + Guid.NewGuid().ToString("N");
            var directory = Directory.CreateDirectory(Path.Combine(Application.dataPath, folder));
            try
            {
                var assets = XServiceProvider.Get<IAssetDatabaseService>();
                var achievement = assets.CreateInstance<IAchievement>() as XAchievementSO;
                achievement.FriendlyName = "First Steps";
                achievement.InternalID = "FIRST_STEPS";
                achievement.XboxAchievementID = "1";
                achievement.OnValidate();
                assets.CreateAsset(achievement, $"Assets/{folder}/XAchievement.asset");

                achievement.FriendlyName = "First Win";
                achievement.OnValidate();

                Assert.Equal($"Assets/{folder}/XAchievement - First Win.asset", assets.GetAssetPath(achievement));
                Assert.Equal(new[] { "XAchievement - First Win.asset" }, directory.GetFiles().Select(f => f.Name));
                var saved = JObject.Parse(File.ReadAllText(directory.GetFiles()[0].FullName));
                Assert.Equal("FIRST_STEPS", (string)saved["<InternalID>k__BackingField"]);

                // Already named after its friendly name: validating again leaves the file.
                achievement.OnValidate();
                Assert.Single(directory.GetFiles());
            }
            finally
            {
                directory.Delete(true);
            }
        }
    }
}
#endif
