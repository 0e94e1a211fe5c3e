/*
 * Describes one leaderboard column by linking its position to a statistic from the statistics
 * settings; From resolves the Xbox column's stat name by searching the statistics of every
 * configured event.
 */
using System;
using System.Linq;
using JetBrains.Annotations;
using Newtonsoft.Json;
using Unity.XGamingRuntime;

namespace LorvoZa.Platforms.WinGDK
{
    public class XLeaderboardColumn : ILeaderboardColumn
    {
        public XLeaderboardColumn(int index, IStatistic statistic)
        {
            Index     = index;
            Statistic = statistic;
            // Name is copied from the resolved statistic, so its casing follows the configuration
            // rather than the Xbox column's StatName.
            Name      = statistic.Name;
        }

        public int Index { get; }

        /// <summary>
        /// The name of column (or stat).
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// The resolved statistic from the statistic settings with this name <see cref="XblLeaderboardColumn.StatName"/>.
        /// </summary>
        [JsonIgnore]
        public IStatistic Statistic { get; }

        [PublicAPI]
        public static XLeaderboardColumn From(int index, XblLeaderboardColumn column)
        {
            // The first case-insensitive name match across all events wins, and a stat name with
            // no match throws instead of producing a column without a statistic.
            var statistic = XPlatformService
                           .Resources
                           .StatisticsSettings
                           .Events
                           .SelectMany(x => x.Statistics)
                           .FirstOrDefault(x => x.Name.Equals(column.StatName, StringComparison.InvariantCultureIgnoreCase));
            if (statistic == null) throw new Exception($"Unable to process the xbox live leaderboard column. Could not find a statistic with name {column.StatName} in the statistic configuration.");

            return new XLeaderboardColumn(index, statistic);
        }
    }
}
