#nullable enable

namespace LorvoZa.Platforms.WinGDK
{
    /// <summary>
    /// Interface for leaderboard row implementation.
    /// </summary>
    public interface ILeaderboardRow
    {
        /// <summary>
        /// Index is settable so rows can be renumbered when pages are combined.
        /// </summary>
        int Index { get; set; }
        ulong Xuid { get; }
        string Gamertag { get; }
        uint Rank { get; }
        /// <summary>
        /// Cells line up with the table's Columns by index.
        /// </summary>
        string[] Cells { get; }
    }
}
