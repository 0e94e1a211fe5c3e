using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using LorvoZa.Platforms.WinGDK;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WinGDK.Tests
{
    /// <summary>
    /// One boot of the package per test run, through the player loop, as the engine starts it.
    /// </summary>
    public sealed class PlayerFixture
    {
        public PlayerFixture()
        {
            PersistentDataPath = NewFolder();
            UnityPlayer.PersistentDataPath = PersistentDataPath;
            UnityPlayer.DataPath = AppContext.BaseDirectory;
            // The sc.exe stand-in that XServiceObserver runs, copied beside the tests.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(AppContext.BaseDirectory, "ScExe") + Path.PathSeparator +
                                                       Environment.GetEnvironmentVariable("PATH"));
            UnityPlayer.AddScene("Boot");
            UnityPlayer.AddScene("Game");
            UnityPlayer.Start(typeof(XPlatformService).Assembly);
            Booted = UnityPlayer.RunUntil(() => XPlatformService.SubsystemsInitialized &&
                                                SceneManager.GetActiveScene().buildIndex == 1);
        }

        public string PersistentDataPath { get; }
        public bool Booted { get; }

        public static string NewFolder()
        {
            var path = Path.Combine(Path.GetTempPath(), "WinGDK.Tests." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>Reads a file that the package may still be writing; empty when it is not there.</summary>
        public static string ReadShared(string path)
        {
            if (!File.Exists(path)) return "";
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return new StreamReader(stream).ReadToEnd();
        }

        /// <summary>Runs frames until the condition holds, within a frame budget.</summary>
        public bool RunUntil(Func<bool> condition, int maxFrames = 2000) => UnityPlayer.RunUntil(condition, maxFrames);

        /// <summary>Runs a coroutine of the package on the player loop until it ends.</summary>
        public void Run(IEnumerator coroutine, int maxFrames = 2000)
        {
            var done = false;
            XPlatformService.RunAsync(Then(coroutine, () => done = true));
            Assert.True(RunUntil(() => done, maxFrames), "The coroutine did not end within the frame budget.");
        }

        private static IEnumerator Then(IEnumerator coroutine, Action after)
        {
            yield return coroutine;
            after();
        }

        /// <summary>Runs the example as a child process with its own settings and data folder.</summary>
        public static (int ExitCode, string Output) RunExample(string persistentDataPath, string resourcesPath = null)
        {
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
            start.ArgumentList.Add("--persistent-data-path");
            start.ArgumentList.Add(persistentDataPath);
            if (resourcesPath != null)
            {
                start.ArgumentList.Add("--resources");
                start.ArgumentList.Add(resourcesPath);
            }

            using var process = Process.Start(start);
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output + error.Result);
        }
    }

    [CollectionDefinition("Player")]
    public sealed class PlayerCollection : ICollectionFixture<PlayerFixture>
    {
    }
}
