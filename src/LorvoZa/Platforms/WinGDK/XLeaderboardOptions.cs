/*
 * Options for a leaderboard query. Every value-type setting is nullable, so each can be left null.
 * AdditionalColumns is annotated as possibly null, and nothing here validates combinations.
 */
using JetBrains.Annotations;

namespace LorvoZa.Platforms.WinGDK
{
    public class XLeaderboardOptions
    {
        public XLeaderboardType? Type { get; set; }
        public bool? AroundUser { get; set; }
        public ulong? AroundOtherUserXuid { get; set; }
        public int? AroundRank { get; set; }
        public XLeaderboardSortOrder? Order { get; set; }
        public uint? MaxItems { get; set; }
        
        [CanBeNull]
        public string[] AdditionalColumns { get; set; }
    }
}
