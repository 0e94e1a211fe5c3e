namespace LorvoZa.Platforms.WinGDK
{
    /// <summary>
    /// Interface for platform resource implementation.
    /// </summary>
    public interface IPlatformResources : IAsset
    {
        /// <summary>
        /// Single root that gathers every settings asset the integration reads.
        /// </summary>
        IAchievements Achievements { get; }
        ISystemLocales SystemLocales { get; }
        IRuntimeSettings RuntimeSettings { get; }
        IXboxLiveSettings XboxLiveSettings { get; }
        IStatisticsSettings StatisticsSettings { get; }
        ILeaderboardsSettings LeaderboardsSettings { get; }
        IMultiplayerSettings MultiplayerSettings { get; }
        /// <summary>
        /// Build settings sit beside the runtime assets and are reached through the same root.
        /// </summary>
        IBuildSettings BuildSettings { get; }
    }
}
