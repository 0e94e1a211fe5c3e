using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using LorvoZa.Platforms.WinGDK;
using UnityEngine;
using Xunit;

namespace WinGDK.Tests
{
#if !UNITY_EDITOR
    /// <summary>Logging through XConsole and XLog, on the booted package.</summary>
    [Collection("Player")]
    public sealed class LoggingTests
    {
        private readonly PlayerFixture _player;

        public LoggingTests(PlayerFixture player) { _player = player; }

        private string LogFile => Path.Combine(_player.PersistentDataPath, "WinGDK", "Logs", "XLog.Latest.log");

        private string WaitForLogLine(string marker)
        {
            for (var i = 0; i < 200; i++)
            {
                var text = ReadLog();
                if (text.Contains(marker)) return text;
                Thread.Sleep(10);
            }

            return ReadLog();
        }

        private string ReadLog() => PlayerFixture.ReadShared(LogFile);

        [Fact]
        public void XConsoleMessageReachesTheEngineConsoleAndTheLogFile()
        {
            var marker = "console-" + Guid.NewGuid();
            var received = new List<string>();
            Application.LogCallback hook = (message, _, _) => received.Add(message);
            Application.logMessageReceived += hook;
            try { XConsole.Log<LoggingTests>(marker); }
            finally { Application.logMessageReceived -= hook; }

            Assert.Contains(received, m => m.Contains(marker));
            Assert.Contains($"[LOG] [LoggingTests] {marker}", WaitForLogLine(marker));
        }

        [Fact]
        public void EngineLogsAreCopiedFromTheMinimumLevelOn()
        {
            var below = "below-" + Guid.NewGuid();
            var atMinimum = "at-minimum-" + Guid.NewGuid();
            Debug.Log(below);
            Debug.LogWarning(atMinimum);

            var text = WaitForLogLine(atMinimum);
            Assert.Contains("[WRN] [Unity] " + atMinimum, text);
            Assert.DoesNotContain(below, text);
        }

        [Fact]
        public void XConsoleWarningIsWrittenToTheFileOnce()
        {
            var marker = "warning-" + Guid.NewGuid();
            XConsole.LogWarning(marker);
            XConsole.Log("after-" + marker);

            var text = WaitForLogLine("after-" + marker);
            Assert.Single(Regex.Matches(text, "\\] " + Regex.Escape(marker)));
        }

        [Fact]
        public void XConsoleExceptionIsWrittenToTheFileOnce()
        {
            var marker = "exception-" + Guid.NewGuid();
            XConsole.LogException(new InvalidOperationException(marker));
            XConsole.Log("after-" + marker);

            var text = WaitForLogLine("after-" + marker);
            Assert.Single(Regex.Matches(text, "Exception: " + Regex.Escape(marker)));
        }
    }
#endif

    /// <summary>XEventEmitter and XEvent history.</summary>
    public sealed class EventTests
    {
        private sealed class Ping : XEvent<Ping>
        {
            public int Value;
        }

        [Fact]
        public async System.Threading.Tasks.Task EmitReachesEachSubscriberUntilUnsubscribedDespiteAThrowingHandler()
        {
            var first = new List<int>();
            var second = new List<int>();
            Action<Ping> throwing = _ => throw new InvalidOperationException("handler failure");
            Action<Ping> a = p => first.Add(p.Value);
            Action<Ping> b = p => second.Add(p.Value);
            XEventEmitter.Subscribe(throwing);
            XEventEmitter.Subscribe(a);
            XEventEmitter.Subscribe(b);

            await XEventEmitter.EmitAsync(new Ping { Value = 1 });
            XEventEmitter.Unsubscribe(a);
            await XEventEmitter.EmitAsync(new Ping { Value = 2 });
            XEventEmitter.Unsubscribe(b);
            XEventEmitter.Unsubscribe(throwing);

            Assert.Equal(new[] { 1 }, first);
            Assert.Equal(new[] { 1, 2 }, second);
        }

        [Fact]
        public void HistoryHoldsEveryEventCreated()
        {
            var before = XEvent<Ping>.History.Length;
            var ping = new Ping();

            Assert.Equal(before + 1, XEvent<Ping>.History.Length);
            Assert.Same(ping, XEvent<Ping>.History.Last());
            Assert.Equal(before, ping.EventIndex);
        }
    }
}
