namespace LorvoZa.Platforms.WinGDK
{
    /// <summary>
    /// Interface for leaderboard column implementation.
    /// </summary>
    public interface ILeaderboardColumn
    {
        /// <summary>
        /// Index gives the column's position, matching the order of cells in each row.
        /// </summary>
        int Index { get; }
        string Name { get; }
        IStatistic Statistic { get; }
    }
}
