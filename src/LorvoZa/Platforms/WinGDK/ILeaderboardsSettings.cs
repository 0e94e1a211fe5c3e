#nullable enable

namespace LorvoZa.Platforms.WinGDK
{
    /// <summary>
    /// Interface for settings implementation.
    /// </summary>
    public interface ILeaderboardsSettings : IAsset
    {
        /// <summary>
        /// Every leaderboard the title defines, taken from a settings asset.
        /// </summary>
        ILeaderboard[] Leaderboards { get; }
    }
}
