using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LorvoZa.Platforms.WinGDK;
using LorvoZa.Platforms.WinGDK.Public;
using Unity.XGamingRuntime;
using UnityEngine;
using Xunit;

#if !UNITY_EDITOR
namespace WinGDK.Tests
{
    /// <summary>
    /// Achievements, statistics, leaderboards and rich presence on the stand-in's Xbox Live. The boot is shared:
    /// each test starts from whatever earlier tests left (unlocks, statistics) and picks values relative to it.
    /// </summary>
    [Collection("Player")]
    public sealed class XboxLiveTests : IDisposable
    {
        private readonly PlayerFixture _player;
        private readonly List<string> _log = new List<string>();

        public XboxLiveTests(PlayerFixture player)
        {
            _player = player;
            Application.logMessageReceived += OnLog;
        }

        public void Dispose() => Application.logMessageReceived -= OnLog;

        private void OnLog(string message, string _, LogType __) => _log.Add(message);

        private static XboxUser Me => XboxHost.SignedInUser;
        private static XboxUser Other(int i) => XboxHost.Settings.Users.Where(u => u.Xuid != Me.Xuid).ElementAt(i);
        private static XStatisticSO Stat(string name) => (XStatisticSO)XStatisticsService.FindStatistic(name);
        private static XStatisticEventSO Progress => (XStatisticEventSO)XStatisticsService.FindStatisticEvent("PlayerProgress");
        private static int ServerInt(string name) => int.Parse(XboxHost.GetStatistic(Me.Xuid, name)?.Value ?? "0");
        /// <summary>A number above both the local and the server value of an integer statistic.</summary>
        private static int Above(string name, int by) => Math.Max((int?)Stat(name).Value ?? 0, ServerInt(name)) + by;

        /// <summary>An event sends all its fields: the ones never set get a value, as if read from the server.</summary>
        private static void GiveEveryStatisticAValue()
        {
            foreach (var s in Progress.m_Fields.Where(s => s.Value == null))
                s.SetValue(s.m_Type switch { XStatisticDataType.Boolean => false, XStatisticDataType.String => "", _ => 0 }, true);
        }

        [Fact]
        public void UnlockAchievementUnlocksThroughTheRuntimeOnce()
        {
            Assert.True(_player.RunUntil(() => XAchievementSystem.AchievementsLoaded));
            var changed = 0;
            EventHandler count = (_, _) => changed++;
            XAchievementSystem.AchievementsChanged += count;
            try
            {
                XAchievementSystem.UnlockAchievement("CHAMPION");
                Assert.True(_player.RunUntil(() => changed == 1));
                Assert.True(XAchievementSystem.IsAchievementUnlocked("CHAMPION"));
                Assert.Equal(100u, XboxHost.GetAchievementProgress(Me.Xuid, "3"));

                XAchievementSystem.UnlockAchievement("CHAMPION");
                XAchievementSystem.UnlockAchievement("NO_SUCH_ACHIEVEMENT");
                _player.RunUntil(() => false, 20);
                Assert.Equal(1, changed);
                Assert.Contains(_log, m => m.Contains("Achievement with id NO_SUCH_ACHIEVEMENT could not found."));
            }
            finally { XAchievementSystem.AchievementsChanged -= count; }
        }

        [Fact]
        public void OfflineLoadMapsTheSettingsAndLoadsAgainOnReconnect()
        {
            Assert.True(_player.RunUntil(() => XAchievementSystem.AchievementsLoaded));
            // Another device of the player unlocks First Steps.
            XboxHost.SetAchievementProgress(Me.Xuid, "1", 100);
            var changed = 0;
            EventHandler count = (_, _) => changed++;
            XAchievementSystem.AchievementsChanged += count;
            try
            {
                XboxHost.SetConnectivity(false);
                Assert.True(_player.RunUntil(() => XNetworkService.InternetReachableLastTick == false));
                _player.Run(XAchievementSystem.Load());

                Assert.True(XAchievementSystem.UseOfflineAchievements);
                Assert.Equal(1, changed);
                // Every id of the settings is mapped, with no online data: none counts as unlocked.
                Assert.All(new[] { "FIRST_STEPS", "MONSTER_HUNTER", "CHAMPION" }, id => Assert.False(XAchievementSystem.IsAchievementUnlocked(id)));
                Assert.DoesNotContain(_log, m => m.Contains("could not found"));

                XboxHost.SetConnectivity(true);
                Assert.True(_player.RunUntil(() => changed == 2));
                Assert.False(XAchievementSystem.UseOfflineAchievements);
                Assert.True(XAchievementSystem.IsAchievementUnlocked("FIRST_STEPS"));
            }
            finally
            {
                XboxHost.SetConnectivity(true);
                XAchievementSystem.AchievementsChanged -= count;
            }
        }

        [Fact]
        public void SentStatisticEventIsFetchedBackFromTheServer()
        {
            GiveEveryStatisticAValue();
            var level = Stat("Level");
            var value = Above("Level", 1);
            level.SetValue(value);
            Assert.True(level.Dirty);

            Progress.Send();

            Assert.False(level.Dirty);
            XblStatistic fetched = null;
            _player.Run(XStatisticsService.Fetch("Level", s => fetched = s));
            Assert.Equal(value, fetched.ReadValue());
        }

        [Fact]
        public void ServerNumbersReadTheSameUnderACommaCulture()
        {
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try { Assert.Equal(1.5, new XblStatistic { StatisticName = "Rule", StatisticType = "Double", Value = "1.5" }.ReadValue()); }
            finally { CultureInfo.CurrentCulture = culture; }
        }

        [Fact]
        public void FetchWhileTheNetworkIsDownEndsWithoutAStatistic()
        {
            var called = false;
            XboxHost.SetConnectivity(false);
            try { _player.Run(XStatisticsService.Fetch("Level", _ => called = true)); }
            finally { XboxHost.SetConnectivity(true); }
            Assert.False(called);
        }

        [Fact]
        public void PullWhileTheNetworkIsDownKeepsTheLocalValues()
        {
            GiveEveryStatisticAValue();
            var level = Stat("Level").Value;
            XboxHost.SetConnectivity(false);
            try { _player.Run(XStatisticsService.Sync(XStatisticSyncMethod.Pull)); }
            finally { XboxHost.SetConnectivity(true); }
            Assert.Equal(level, Stat("Level").Value);
            Assert.Contains(_log, m => m.Contains("The xbox live server didn't send a statistic result for the statistic 'Level'."));
        }

        [Fact]
        public void OperatorsMergeNumbersAndRefuseBooleansAndTexts()
        {
            XStatisticSO New(XStatisticDataType type, XStatisticOperator op, object start)
            {
                var s = ScriptableObject.CreateInstance<XStatisticSO>();
                s.m_StatisticName = "Rule";
                s.m_Type = type;
                s.m_Operator = op;
                s.SetValue(start, true);
                return s;
            }

            var replace = New(XStatisticDataType.Integer, XStatisticOperator.Replace, 10);
            replace.SetValue(3);
            Assert.Equal(3, replace.Value);
            Assert.True(replace.Dirty);

            var sum = New(XStatisticDataType.Integer, XStatisticOperator.Sum, 10);
            sum.SetValue(2);
            Assert.Equal(12, sum.Value);

            var max = New(XStatisticDataType.Integer, XStatisticOperator.Max, 10);
            max.SetValue(2);
            Assert.Equal(10, max.Value);
            max.SetValue(12);
            Assert.Equal(12, max.Value);
            // With no value yet the current one counts as 0: -5 is dropped.
            var first = New(XStatisticDataType.Integer, XStatisticOperator.Max, null);
            first.SetValue(-5);
            Assert.Null(first.Value);

            // With no value yet Min takes the first one, then keeps the lower.
            var min = New(XStatisticDataType.Double, XStatisticOperator.Min, null);
            min.SetValue(42.0);
            Assert.Equal(42.0, min.Value);
            Assert.True(min.Dirty);
            min.SetValue(50.0);
            Assert.Equal(42.0, min.Value);
            min.SetValue(2.5);
            Assert.Equal(2.5, min.Value);

            var flag = New(XStatisticDataType.Boolean, XStatisticOperator.Sum, true);
            flag.SetValue(false);
            Assert.Equal(true, flag.Value);
            var text = New(XStatisticDataType.String, XStatisticOperator.Max, "a");
            text.SetValue("b");
            Assert.Equal("a", text.Value);
        }

        [Fact]
        public void SyncPushesDirtyStatisticsAndPullsServerValues()
        {
            GiveEveryStatisticAValue();
            var kingdom = Stat("Kingdom");
            var name = "Kingdom-" + Guid.NewGuid().ToString("N");
            kingdom.SetValue(name);

            _player.Run(XStatisticsService.Sync(XStatisticSyncMethod.Push));

            Assert.False(kingdom.Dirty);
            Assert.Equal(name, XboxHost.GetStatistic(Me.Xuid, "Kingdom").Value);

            // Another device writes the server; a local change not pushed yet gives way to the pull.
            var level = Stat("Level");
            var server = Above("Level", 5);
            XboxHost.SetStatistic(Me.Xuid, "Level", server);
            XboxHost.SetStatistic(Me.Xuid, "Hardcore", !(bool)Stat("Hardcore").Value);
            var hardcore = XboxHost.GetStatistic(Me.Xuid, "Hardcore").Value == "true";
            level.SetValue(server + 1);

            _player.Run(XStatisticsService.Sync(XStatisticSyncMethod.Pull));

            Assert.Equal(server, level.Value);
            Assert.Equal(hardcore, Stat("Hardcore").Value);
            Assert.All(Progress.m_Fields, s => Assert.False(s.Dirty));
        }

        [Fact]
        public void TrackedStatisticWrittenElsewhereArrivesAsAServerValue()
        {
            var score = Stat("Score");
            var high = Above("Score", 100);
            score.SetValue(high);
            Assert.Equal(high, score.Value);
            (object original, object current)? seen = null;
            EventHandler<(object, object)> hook = (_, change) => seen = change;
            score.ValueChanged += hook;
            try
            {
                // Lower than the local value, which Max would refuse from the game, but the server's word wins.
                XboxHost.SetStatistic(Me.Xuid, "Score", high - 1);
                Assert.True(_player.RunUntil(() => seen != null));
            }
            finally { score.ValueChanged -= hook; }

            Assert.Equal(((object)high, (object)(high - 1)), seen.Value);
            Assert.Equal(high - 1, score.Value);
            Assert.False(score.Dirty);
        }

        [Fact]
        public void UpdateScoreThenLoadRanksTheUsersPageByPage()
        {
            GiveEveryStatisticAValue();
            var board = (XLeaderboardSO)XLeaderboardsService.Find("HighScores");
            var top = Above("Score", 1000);
            XboxHost.SetStatistic(Other(0).Xuid, "Score", top + 30);
            XboxHost.SetStatistic(Other(1).Xuid, "Score", top + 10);
            XboxHost.SetStatistic(Other(2).Xuid, "Score", top + 25);
            board.UpdateScore(top + 20);
            Assert.Equal(top + 20, ServerInt("Score"));

            board.Clear();
            board.Load();
            Assert.True(_player.RunUntil(() => board.Data != null));
            var table = board.Data;
            Assert.Equal(new[] { "Score", "Kills" }, table.Columns.Select(c => c.Name));
            Assert.Same(Stat("Kills"), table.Columns[1].Statistic);
            Assert.Equal(2, table.Rows.Length);
            Assert.True(table.HasNext());

            bool? moved = null;
            table.MoveNext(r => moved = r);
            Assert.True(_player.RunUntil(() => moved != null));

            Assert.True(moved);
            Assert.False(table.HasNext());
            Assert.Equal(new[] { Other(0), Other(2), Me, Other(1) }.Select(u => u.UniqueModernGamertag), table.Rows.Select(r => r.Gamertag));
            Assert.Equal(new uint[] { 1, 2, 3, 4 }, table.Rows.Select(r => r.Rank));
            Assert.Equal(new[] { 0, 1, 2, 3 }, table.Rows.Select(r => r.Index));
            Assert.Equal(new[] { (top + 20).ToString(), Stat("Kills").Value.ToString() }, table.Rows[2].Cells);

            // At the end, MoveNext loads nothing more.
            moved = null;
            table.MoveNext(r => moved = r);
            Assert.True(_player.RunUntil(() => moved != null));
            Assert.False(moved);
            Assert.Equal(4, table.Rows.Length);
        }

        [Fact]
        public void AscendingBoardRefreshesClearsAndUnknownNameGivesNull()
        {
            var board = (XLeaderboardSO)XLeaderboardsService.Find("FastestRuns");
            var users = new[] { Me, Other(0), Other(1), Other(2) };
            for (var i = 0; i < users.Length; i++) XboxHost.SetStatistic(users[i].Xuid, "FastestRun", 400 - i * 100);

            board.Clear();
            board.Load();
            Assert.True(_player.RunUntil(() => board.Data != null));
            var first = board.Data;
            Assert.Equal(Enumerable.Reverse(users).Select(u => u.Xuid), first.Rows.Select(r => r.Xuid));
            Assert.False(first.HasNext());

            XboxHost.SetStatistic(Me.Xuid, "FastestRun", 50);
            board.Refresh();
            Assert.True(_player.RunUntil(() => board.Data != first));
            Assert.Equal(Me.Xuid, board.Data.Rows[0].Xuid);

            board.Clear();
            Assert.Null(board.Data);
            Assert.Null(board.LastUpdated);

            var called = false;
            XLeaderboardTable unknown = null;
            _player.Run(XLeaderboardsService.Load("NoSuchBoard", null, t => (called, unknown) = (true, t)));
            Assert.True(called);
            Assert.Null(unknown);
        }

        [Fact]
        public void LoadAroundAnotherUserStartsAtThatUsersRow()
        {
            var users = new[] { Me, Other(0), Other(1), Other(2) };
            for (var i = 0; i < users.Length; i++) XboxHost.SetStatistic(users[i].Xuid, "FastestRun", 400 - i * 100);

            XLeaderboardTable table = null;
            _player.Run(XLeaderboardsService.Load("FastestRuns",
                new XLeaderboardOptions { AroundUser = false, AroundOtherUserXuid = Other(0).Xuid, MaxItems = 1 }, t => table = t));

            Assert.Equal(Other(0).Xuid, Assert.Single(table.Rows).Xuid);
        }

        [Fact]
        public void SetPresenceThenGetGivesTheTitleRecord()
        {
            var id = "presence-" + Guid.NewGuid().ToString("N");
            _player.Run(XRichPresenceService.Set(id));

            XRichPresence presence = null;
            _player.Run(XRichPresenceService.Get(p => presence = p));

            Assert.Equal(id, presence.CurrentPresence);
            Assert.Equal(XboxHost.Settings.TitleId, presence.Record.TitleId);
        }

        [Fact]
        public void PresenceWithStatisticsPushesThemAndAnEmptyIdIsRefused()
        {
            Assert.Throws<ArgumentNullException>(() => XRichPresenceService.Set("").MoveNext());

            GiveEveryStatisticAValue();
            var level = Above("Level", 1);
            _player.Run(XRichPresenceService.Set("playing", new Dictionary<string, object> { ["Level"] = level }));

            Assert.Equal(level, ServerInt("Level"));
            Assert.False(Stat("Level").Dirty);
            Assert.Equal("playing", XboxHost.GetPresence(Me.Xuid));
        }
    }
}
#endif
