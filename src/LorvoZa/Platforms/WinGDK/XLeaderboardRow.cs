using Unity.XGamingRuntime;

namespace LorvoZa.Platforms.WinGDK
{
    /// <summary>
    /// One leaderboard entry. Index is its position in the fetched list, which is separate from
    /// Rank.
    /// </summary>
    public class XLeaderboardRow : ILeaderboardRow
    {
        public XLeaderboardRow(int index, ulong xuid, string gamertag, uint rank, string[] cells)
        {
            Index    = index;
            Xuid     = xuid;
            Gamertag = gamertag;
            Rank     = rank;
            Cells    = cells;
        }

        public int Index { get; set; }

        /// <summary>
        /// The entry user id of the player.
        /// </summary>
        public ulong Xuid { get; }

        /// <summary>
        /// The entry gamertag of the player.
        /// </summary>
        public string Gamertag { get; }

        /// <summary>
        /// The entry rank of the player.
        /// </summary>
        public uint Rank { get; }

        /// <summary>
        /// The entry cells of the player. These are the column values, which can be mapped to a statistic using the <see cref="XLeaderboardColumn"/>.
        /// </summary>
        public string[] Cells { get; }

        public static XLeaderboardRow From(int index, XblLeaderboardRow row)
        {
            var xuid     = row.XboxUserId;
            var rank     = row.Rank;
            var cells    = row.ColumnValues;

            // Which gamertag field is shown depends on the configured style. Unknown styles fall
            // back to the classic gamertag.
            var gamertag = XPlatformService.Resources.XboxLiveSettings.GamertagStyle switch
                           {
                               XGamertagStyle.Classic        => row.Gamertag,
                               XGamertagStyle.Modern         => row.ModernGamertag,
                               XGamertagStyle.ModernSuffix   => row.ModernGamertagSuffix,
                               XGamertagStyle.UniqueModern   => row.UniqueModernGamertag,
                               _                             => row.Gamertag
                           };

            return new XLeaderboardRow(index, xuid, gamertag, rank, cells);
        }
    }
}
