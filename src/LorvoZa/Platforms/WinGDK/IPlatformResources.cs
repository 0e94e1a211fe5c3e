namespace LorvoZa.Platforms.WinGDK
{
    /// <summary>
    /// Define all required services and resources provided by the platform.
    /// Interface for platform resource implementation.
    /// </summary>
    public interface IPlatformResources : IAsset
    {
        /// <summary>
        /// Single access point for all platform settings assets; members may be null until
        /// assigned. Single root that gathers every settings asset the integration reads.
        /// </summary>
        ISystemLocales SystemLocales { get; }
        IAchievements Achievements { get; }
        IRuntimeSettings RuntimeSettings { get; }
        IStatisticsSettings StatisticsSettings { get; }
        IXboxLiveSettings XboxLiveSettings { get; }
        ILeaderboardsSettings LeaderboardsSettings { get; }
        IMultiplayerSettings MultiplayerSettings { get; }
        /// <summary>
        /// Build settings sit beside the runtime assets and are reached through the same root.
        /// </summary>
        IBuildSettings BuildSettings { get; }
    }
}
