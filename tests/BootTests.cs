#if !UNITY_EDITOR
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using LorvoZa.Platforms.WinGDK;
using Newtonsoft.Json.Linq;
using Unity.XGamingRuntime;
using UnityEngine.SceneManagement;
using Xunit;

namespace WinGDK.Tests
{
    /// <summary>The boot through the player loop, and the user it signs in.</summary>
    [Collection("Player")]
    public sealed class BootTests
    {
        private readonly PlayerFixture _player;

        public BootTests(PlayerFixture player) { _player = player; }

        [Fact]
        public void BootSignsInTheUserAndSwitchesToTheFirstGameScene()
        {
            Assert.True(_player.Booted);
            Assert.True(XPlatformService.SubsystemsInitialized);
            Assert.Equal(XboxHost.SignedInUser.Xuid, XUserService.CurrentUser.XUID);
            // The settings asset asks for the unique modern gamertag.
            Assert.Equal(XboxHost.SignedInUser.UniqueModernGamertag, XUserService.CurrentUser.Gamertag);
            var user = XUserService.CurrentUser;
            Assert.Equal(XboxHost.SignedInUser.IsGuest, user.IsGuest);
            Assert.Equal(XUserAgeGroup.Adult, user.AgeGroup);
            Assert.Equal(XboxHost.SignedInUser.MutedXuids, user.MuteList);
            Assert.Equal(XboxHost.SignedInUser.AvoidedXuids, user.AvoidList);
            Assert.NotEmpty(user.ProfileImageBytes);
            Assert.NotNull(user.ProfileImage);
            Assert.False(string.IsNullOrEmpty(user.SecureDeviceAddress));
            Assert.True(XFileSystem.Initialized);
            Assert.True(XAchievementSystem.AchievementsLoaded);
            Assert.Equal("Game", SceneManager.GetActiveScene().name);
        }

        [Fact]
        public void HasPrivilegeGivesTheRuntimeAnswerForLoadedPrivilegesOnly()
        {
            Assert.True(XUserService.HasPrivilege(XUserPrivilege.Multiplayer));
            Assert.False(XUserService.HasPrivilege(XUserPrivilege.UserGeneratedContent));
            // Not in the settings' list, so not loaded: refused although the runtime would grant it.
            Assert.False(XUserService.HasPrivilege(XUserPrivilege.CrossPlay));
        }
    }

    /// <summary>Network state from the runtime's connectivity hint.</summary>
    [Collection("Player")]
    public sealed class NetworkTests
    {
        private readonly PlayerFixture _player;

        public NetworkTests(PlayerFixture player) { _player = player; }

        [Fact]
        public void ConnectivityChangesRaiseDisconnectedAndConnectedOnce()
        {
            var events = new System.Collections.Generic.List<string>();
            EventHandler disconnected = (_, _) => events.Add("Disconnected");
            EventHandler connected = (_, _) => events.Add("Connected");
            XNetworkService.Disconnected += disconnected;
            XNetworkService.Connected += connected;
            try
            {
                XboxHost.SetConnectivity(false);
                Assert.True(_player.RunUntil(() => XNetworkService.InternetReachableLastTick == false));
                Assert.False(XNetworkService.InternetReachable);
                XboxHost.SetConnectivity(true);
                Assert.True(_player.RunUntil(() => XNetworkService.InternetReachableLastTick == true));

                XNetworkService.Get().EmulateDisconnect();
                Assert.True(_player.RunUntil(() => XNetworkService.InternetReachableLastTick == false));
                XNetworkService.Get().EmulateConnect();
                Assert.True(_player.RunUntil(() => XNetworkService.InternetReachableLastTick == true));
                _player.RunUntil(() => false, 5);
            }
            finally
            {
                XNetworkService.Disconnected -= disconnected;
                XNetworkService.Connected -= connected;
            }

            Assert.Equal(new[] { "Disconnected", "Connected", "Disconnected", "Connected" }, events);
            Assert.True(XNetworkService.InternetReachable);
        }
    }

    /// <summary>Starts of their own: the example as a child process, with its own settings asset.</summary>
    public sealed class ExampleRunTests
    {
        private static string ResourcesWith(Action<JObject> change)
        {
            var folder = PlayerFixture.NewFolder();
            var source = Path.Combine(AppContext.BaseDirectory, "Resources", "Platform Resources (WinGDK).json");
            var asset = JObject.Parse(File.ReadAllText(source));
            change((JObject)asset["m_RuntimeSettings"]);
            File.WriteAllText(Path.Combine(folder, "Platform Resources (WinGDK).json"), asset.ToString());
            return folder;
        }

        [Fact]
        public void ExampleBootsAndRotatesTheLogOfThePreviousRun()
        {
            var data = PlayerFixture.NewFolder();
            var first = PlayerFixture.RunExample(data);
            Assert.Equal(0, first.ExitCode);
            Assert.Contains("Platform 'WinGDK' booted successfully.", first.Output);
            Assert.Contains("Example: booted as 'PlayerOne#1234', scene 'Game' active.", first.Output);
            Assert.Contains("Uninitializing XGamingRuntime", first.Output);
            var logs = Path.Combine(data, "WinGDK", "Logs");
            var firstLog = File.ReadAllText(Path.Combine(logs, "XLog.Latest.log"));

            Assert.Equal(0, PlayerFixture.RunExample(data).ExitCode);

            Assert.Equal(firstLog, File.ReadAllText(Path.Combine(logs, "XLog.Previous.log")));
            Assert.Contains("booted successfully", File.ReadAllText(Path.Combine(logs, "XLog.Latest.log")));
        }

        [Fact]
        public void EncryptedLogLinesDecryptBackToTheLines()
        {
            const string key = "0123456789abcdef0123456789abcdef";
            const string iv = "fedcba9876543210";
            var resources = ResourcesWith(settings =>
            {
                settings["<EncryptContent>k__BackingField"] = true;
                settings["<EncryptionKey>k__BackingField"] = key;
                settings["<InitializationVector>k__BackingField"] = iv;
            });
            var data = PlayerFixture.NewFolder();

            Assert.Equal(0, PlayerFixture.RunExample(data, resources).ExitCode);

            var text = File.ReadAllText(Path.Combine(data, "WinGDK", "Logs", "XLog.Latest.log"));
            var entries = text.Split('.', StringSplitOptions.RemoveEmptyEntries);
            Assert.NotEmpty(entries);
            Assert.DoesNotContain("booted", text);
            using var aes = Aes.Create();
            aes.Key = Encoding.UTF8.GetBytes(key);
            aes.IV = Encoding.UTF8.GetBytes(iv);
            var lines = entries.Select(e => Encoding.UTF8.GetString(
                aes.CreateDecryptor().TransformFinalBlock(Convert.FromBase64String(e), 0, Convert.FromBase64String(e).Length))).ToList();
            Assert.Contains(lines, l => l.Contains("[XPlatformService] Platform 'WinGDK' booted successfully.") && l.EndsWith(Environment.NewLine));
            Assert.Equal(string.Concat(lines), XLog.DecryptFile(Path.Combine(data, "WinGDK", "Logs", "XLog.Latest.log"), aes.Key, aes.IV));
        }
    }
}
#endif
