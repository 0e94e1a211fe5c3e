// Stand-in for Xbox Live: not the real service. Statistics (kept per user by name; reading them fails while
// the network is down, as XboxHost.SetConnectivity(false) makes it), in-game events (an
// event's dimensions and measurements set the statistics of the same name; the title's stat rules are not
// rebuilt), the tracking of statistics with its change handler, and leaderboards that rank the users'
// values of a statistic.
namespace Unity.XGamingRuntime
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>A statistic of a user: its name, type ("Integer", "Double", "Boolean", "String") and value as text.</summary>
    public sealed class XblStatistic
    {
        public string StatisticName { get; set; }
        public string StatisticType { get; set; }
        public string Value { get; set; }
    }

    public sealed class XblServiceConfigurationStatistic
    {
        public string ServiceConfigurationId { get; set; }
        public XblStatistic[] Statistics { get; set; }
    }

    public sealed class XblUserStatisticsResult
    {
        public ulong XboxUserId { get; set; }
        public XblServiceConfigurationStatistic[] ServiceConfigStatistics { get; set; }
    }

    /// <summary>Raised for a tracked statistic whose value changed.</summary>
    public sealed class XblStatisticChangeEventArgs
    {
        public ulong xboxUserId;
        public string serviceConfigurationId;
        public XblStatistic latestStatistic;
    }

    public enum XblSocialGroupType { None, People, Favorites }

    public enum XblLeaderboardSortOrder { Descending, Ascending }

    public enum XblLeaderboardQueryType { StandardLeaderboard }

    /// <summary>
    /// A leaderboard request. The board ranks the users' values of StatName. The page starts at
    /// ContinuationToken when set (a next page), else at SkipToXboxUserId's row, else at XboxUserId's row
    /// (the package sets XboxUserId only to center the board on the player), else at SkipResultToRank.
    /// </summary>
    public sealed class XblLeaderboardQuery
    {
        public ulong XboxUserId { get; set; }
        public string Scid { get; set; }
        public string LeaderboardName { get; set; }
        public string StatName { get; set; }
        public XblSocialGroupType SocialGroup { get; set; }
        /// <summary>The statistics shown in the columns after the ranked one.</summary>
        public string[] AdditionalColumnleaderboardNames { get; set; }
        public XblLeaderboardSortOrder Order { get; set; }
        /// <summary>Rows per page; 0 gives all rows.</summary>
        public uint MaxItems { get; set; }
        public ulong SkipToXboxUserId { get; set; }
        public uint SkipResultToRank { get; set; }
        public string ContinuationToken { get; set; }
        public XblLeaderboardQueryType QueryType { get; set; }

        public static int Create(ulong xboxUserId, string scid, string leaderboardName, string statName,
            XblSocialGroupType socialGroup, string[] additionalColumnleaderboardNames, XblLeaderboardSortOrder order,
            uint maxItems, ulong skipToXboxUserId, uint skipResultToRank, string continuationToken,
            XblLeaderboardQueryType queryType, ref XblLeaderboardQuery query)
        {
            if (string.IsNullOrEmpty(scid) || (string.IsNullOrEmpty(statName) && string.IsNullOrEmpty(leaderboardName)))
                return HR.E_INVALIDARG;
            query = new XblLeaderboardQuery
            {
                XboxUserId = xboxUserId, Scid = scid, LeaderboardName = leaderboardName, StatName = statName,
                SocialGroup = socialGroup, AdditionalColumnleaderboardNames = additionalColumnleaderboardNames ?? new string[0],
                Order = order, MaxItems = maxItems, SkipToXboxUserId = skipToXboxUserId, SkipResultToRank = skipResultToRank,
                ContinuationToken = continuationToken, QueryType = queryType,
            };
            return HR.S_OK;
        }

        internal XblLeaderboardQuery Next(int start)
        {
            var next = (XblLeaderboardQuery)MemberwiseClone();
            // The token is the zero-based index of the next page's first row, as plain decimal
            // text; the real service hands out an opaque token that the title cannot read or
            // build.
            next.ContinuationToken = start.ToString(CultureInfo.InvariantCulture);
            return next;
        }
    }

    public sealed class XblLeaderboardColumn
    {
        public string StatName { get; set; }
        public string StatType { get; set; }
    }

    public sealed class XblLeaderboardRow
    {
        public string Gamertag { get; set; }
        public string ModernGamertag { get; set; }
        public string ModernGamertagSuffix { get; set; }
        public string UniqueModernGamertag { get; set; }
        public ulong XboxUserId { get; set; }
        public double Percentile { get; set; }
        public uint Rank { get; set; }
        /// <summary>One value per column, in the order of the result's columns (null where the user has none).</summary>
        public string[] ColumnValues { get; set; }
    }

    public sealed class XblLeaderboardResult
    {
        public uint TotalRowCount { get; set; }
        public XblLeaderboardColumn[] Columns { get; set; }
        public XblLeaderboardRow[] Rows { get; set; }
        public bool HasNext { get; set; }
        /// <summary>The query of the next page, or null when this page is the last.</summary>
        public XblLeaderboardQuery NextQuery { get; set; }
    }

    public static partial class SDK
    {
        public static partial class XBL
        {
            /// <summary>The users' statistics: per user, by name (names compared without case).</summary>
            internal static readonly Dictionary<ulong, Dictionary<string, XblStatistic>> Statistics =
                new Dictionary<ulong, Dictionary<string, XblStatistic>>();

            /// <summary>
            /// Each property of the dimensions and measurements JSON objects sets the user's statistic of that
            /// name to its value (numbers, text, true/false; other values are skipped).
            /// </summary>
            public static int XblEventsWriteInGameEvent(XblContextHandle context, string eventName, string dimensionsJson, string measurementsJson)
            {
                if (context == null || string.IsNullOrWhiteSpace(eventName)) return HR.E_INVALIDARG;
                JObject dimensions, measurements;
                try
                {
                    dimensions = ParseObject(dimensionsJson);
                    measurements = ParseObject(measurementsJson);
                }
                catch (JsonException)
                {
                    return HR.E_INVALIDARG;
                }

                // The statistics change at once, before the call returns, whereas the real service
                // updates statistics only after it has processed the uploaded event.
                foreach (var property in dimensions.Properties().Concat(measurements.Properties()))
                    WriteStatistic(context.Xuid, property.Name, property.Value);
                return HR.S_OK;
            }

            private static JObject ParseObject(string json) =>
                string.IsNullOrWhiteSpace(json) ? new JObject() : JObject.Parse(json);

            /// <summary>Sets a user's statistic from a JSON value; raises the change handlers that track it.</summary>
            internal static bool WriteStatistic(ulong xuid, string name, JToken value)
            {
                string type;
                switch (value?.Type)
                {
                    case JTokenType.Integer: type = "Integer"; break;
                    case JTokenType.Float: type = "Double"; break;
                    case JTokenType.Boolean: type = "Boolean"; break;
                    case JTokenType.String: type = "String"; break;
                    default: return false;
                }

                var text = value.Type == JTokenType.Float
                    ? value.Value<double>().ToString("R", CultureInfo.InvariantCulture)
                    : value.Type == JTokenType.Boolean ? (value.Value<bool>() ? "true" : "false") : value.Value<string>();

                List<Action> raise = new List<Action>();
                lock (Gate)
                {
                    if (!Statistics.TryGetValue(xuid, out var stats))
                        Statistics[xuid] = stats = new Dictionary<string, XblStatistic>(StringComparer.OrdinalIgnoreCase);
                    if (stats.TryGetValue(name, out var old) && old.Value == text && old.StatisticType == type) return true;
                    stats[name] = new XblStatistic { StatisticName = name, StatisticType = type, Value = text };

                    foreach (var context in Contexts.Where(c => c.TrackedStatistics.Contains((xuid, name.ToLowerInvariant()))))
                    foreach (var handler in context.StatisticChangedHandlers)
                    {
                        var args = new XblStatisticChangeEventArgs
                        {
                            xboxUserId = xuid, serviceConfigurationId = Scid,
                            latestStatistic = new XblStatistic { StatisticName = name, StatisticType = type, Value = text },
                        };
                        raise.Add(() => handler(args));
                    }
                }

                foreach (var r in raise) Done(r);
                return true;
            }

            internal static XblStatistic FindStatistic(ulong xuid, string name)
            {
                lock (Gate)
                    return Statistics.TryGetValue(xuid, out var stats) && stats.TryGetValue(name, out var s) ? s : null;
            }

            /// <summary>
            /// Statistics are kept per user without a service configuration, so every scid reads
            /// the same values, and the result only echoes the scid asked for; the real service
            /// keeps statistics per service configuration.
            /// </summary>
            private static XblUserStatisticsResult ReadStatistics(ulong xuid, string scid, IEnumerable<string> names)
            {
                var found = names.Select(n => FindStatistic(xuid, n)).Where(s => s != null)
                    .Select(s => new XblStatistic { StatisticName = s.StatisticName, StatisticType = s.StatisticType, Value = s.Value })
                    .ToArray();
                return new XblUserStatisticsResult
                {
                    XboxUserId = xuid,
                    ServiceConfigStatistics = new[] { new XblServiceConfigurationStatistic { ServiceConfigurationId = scid, Statistics = found } },
                };
            }

            public static void XblUserStatisticsGetSingleUserStatisticAsync(XblContextHandle context, ulong xboxUserId, string scid,
                string statisticName, Action<int, XblUserStatisticsResult> completion)
            {
                if (context == null || string.IsNullOrEmpty(scid) || string.IsNullOrEmpty(statisticName))
                {
                    Done(() => completion(HR.E_INVALIDARG, null));
                    return;
                }
                if (!Online)
                {
                    Done(() => completion(HR.E_NETWORK_UNREACHABLE, null));
                    return;
                }
                var result = ReadStatistics(xboxUserId, scid, new[] { statisticName });
                Done(() => completion(HR.S_OK, result));
            }

            public static void XblUserStatisticsGetSingleUserStatisticsAsync(XblContextHandle context, ulong xboxUserId, string scid,
                string[] statisticNames, Action<int, XblUserStatisticsResult> completion)
            {
                if (context == null || string.IsNullOrEmpty(scid) || statisticNames == null || statisticNames.Length == 0)
                {
                    Done(() => completion(HR.E_INVALIDARG, null));
                    return;
                }
                if (!Online)
                {
                    Done(() => completion(HR.E_NETWORK_UNREACHABLE, null));
                    return;
                }
                var result = ReadStatistics(xboxUserId, scid, statisticNames);
                Done(() => completion(HR.S_OK, result));
            }

            /// <summary>From now on a change of one of these users' statistics raises the context's change handlers.</summary>
            public static int XblUserStatisticsTrackStatistics(XblContextHandle context, ulong[] xboxUserIds, string scid, string[] statisticNames)
            {
                // The scid is only checked for being set and is not stored, so tracking here
                // matches user and statistic name alone, whereas the real call subscribes to
                // statistics of that service configuration.
                if (context == null || xboxUserIds == null || statisticNames == null || string.IsNullOrEmpty(scid)) return HR.E_INVALIDARG;
                lock (Gate)
                    foreach (var xuid in xboxUserIds)
                    foreach (var name in statisticNames)
                        context.TrackedStatistics.Add((xuid, name.ToLowerInvariant()));
                return HR.S_OK;
            }

            public static int XblUserStatisticsAddStatisticChangedHandler(XblContextHandle context, Action<XblStatisticChangeEventArgs> handler)
            {
                if (context == null || handler == null) return HR.E_INVALIDARG;
                lock (Gate) context.StatisticChangedHandlers.Add(handler);
                return HR.S_OK;
            }

            public static void XblLeaderboardGetLeaderboardAsync(XblContextHandle context, XblLeaderboardQuery query,
                Action<int, XblLeaderboardResult> completion)
            {
                var statName = string.IsNullOrEmpty(query?.StatName) ? query?.LeaderboardName : query.StatName;
                if (context == null || string.IsNullOrEmpty(statName))
                {
                    Done(() => completion(HR.E_INVALIDARG, null));
                    return;
                }

                int start = 0;
                // A token that is not a plain unsigned decimal number is refused. Any such number
                // is accepted, so a token the title writes itself also works here.
                if (!string.IsNullOrEmpty(query.ContinuationToken) &&
                    !int.TryParse(query.ContinuationToken, NumberStyles.None, CultureInfo.InvariantCulture, out start))
                {
                    Done(() => completion(HR.E_INVALIDARG, null));
                    return;
                }

                var result = RankStatistic(query, statName, start);
                Done(() => completion(HR.S_OK, result));
            }

            private static XblLeaderboardResult RankStatistic(XblLeaderboardQuery query, string statName, int start)
            {
                // The stand-in has no friend lists: every user of the settings is in every social group.
                List<(ulong Xuid, XblStatistic Stat)> entries;
                lock (Gate)
                    entries = Statistics
                        .Where(s => s.Value.ContainsKey(statName))
                        .Where(s => query.SocialGroup == XblSocialGroupType.None || XboxHost.FindUser(s.Key) != null)
                        .Select(s => (s.Key, s.Value[statName]))
                        .ToList();

                bool numeric = entries.All(e => double.TryParse(e.Stat.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out _));
                Comparison<(ulong Xuid, XblStatistic Stat)> byValue = (a, b) => numeric
                    ? double.Parse(a.Stat.Value, CultureInfo.InvariantCulture).CompareTo(double.Parse(b.Stat.Value, CultureInfo.InvariantCulture))
                    : string.CompareOrdinal(a.Stat.Value, b.Stat.Value);
                entries.Sort((a, b) =>
                {
                    var c = query.Order == XblLeaderboardSortOrder.Descending ? byValue(b, a) : byValue(a, b);
                    return c != 0 ? c : a.Xuid.CompareTo(b.Xuid);
                });

                if (string.IsNullOrEmpty(query.ContinuationToken))
                {
                    var center = query.SkipToXboxUserId != 0 ? query.SkipToXboxUserId : query.XboxUserId;
                    if (center != 0) start = Math.Max(0, entries.FindIndex(e => e.Xuid == center));
                    else if (query.SkipResultToRank > 0) start = (int)Math.Min(query.SkipResultToRank - 1, (uint)entries.Count);
                }
                start = Math.Min(start, entries.Count);
                int count = query.MaxItems == 0 ? entries.Count - start : (int)Math.Min(query.MaxItems, (uint)(entries.Count - start));

                var columnNames = new[] { statName }.Concat(query.AdditionalColumnleaderboardNames ?? new string[0]).ToArray();
                var columns = columnNames.Select(n => new XblLeaderboardColumn
                {
                    StatName = n,
                    StatType = entries.Select(e => FindStatistic(e.Xuid, n)?.StatisticType).FirstOrDefault(t => t != null) ?? "Integer",
                }).ToArray();

                var rows = entries.Skip(start).Take(count).Select((e, i) =>
                {
                    var user = XboxHost.FindUser(e.Xuid);
                    var rank = start + i + 1;
                    return new XblLeaderboardRow
                    {
                        XboxUserId = e.Xuid,
                        Gamertag = user?.Gamertag,
                        ModernGamertag = user?.ModernGamertag,
                        ModernGamertagSuffix = user?.ModernGamertagSuffix,
                        UniqueModernGamertag = user?.UniqueModernGamertag,
                        Rank = (uint)rank,
                        Percentile = (double)rank / entries.Count,
                        ColumnValues = columnNames.Select(n => FindStatistic(e.Xuid, n)?.Value).ToArray(),
                    };
                }).ToArray();

                bool hasNext = start + count < entries.Count;
                return new XblLeaderboardResult
                {
                    TotalRowCount = (uint)entries.Count,
                    Columns = columns,
                    Rows = rows,
                    HasNext = hasNext,
                    NextQuery = hasNext ? query.Next(start + count) : null,
                };
            }
        }
    }
}
