/*
 * Describes a leaderboard bound to one statistic, with default query settings, a nullable loaded
 * table and an event that hands subscribers the table, which may be null.
 */
using Newtonsoft.Json;
using System;

namespace LorvoZa.Platforms.WinGDK
{
#nullable enable

    /// <summary>
    /// Interface for leaderboard implementation.
    /// </summary>
    public interface ILeaderboard
    {
        string Name { get; }
        IStatistic Statistic { get; }

        XLeaderboardType DefaultLeaderboardType { get; }
        bool DefaultAroundUser { get; }
        XLeaderboardSortOrder DefaultOrder { get; }
        uint DefaultMaxItems { get; }
        int DefaultAroundRank { get; }
        string[] DefaultAdditionalColumns { get; }
        DateTime? LastUpdated { get; }

        /// <summary>
        /// JsonIgnore keeps the loaded table out of Newtonsoft.Json serialization, so only the
        /// definition and its defaults are written.
        /// </summary>
        [JsonIgnore]
        public ILeaderboardTable? Data { get; set; }

        void Update( object score );
        void Refresh();
        event EventHandler<ILeaderboardTable?> DataUpdated;

        void Load();
        void Clear();

        void Load( XLeaderboardOptions options );
        void Refresh( XLeaderboardOptions options );
    }
#nullable restore
}
