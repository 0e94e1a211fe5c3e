namespace LorvoZa.Platforms.WinGDK
{
    /// <summary>
    /// Define all required services and resources provided by the platform.
    /// </summary>
    public interface IPlatformResources : IAsset
    {
        /// <summary>
        /// Single access point for all platform settings assets; members may be null until
        /// assigned.
        /// </summary>
        ISystemLocales SystemLocales { get; set; }
        IAchievements Achievements { get; set; }
        IRuntimeSettings RuntimeSettings { get; set; }
        IStatisticsSettings StatisticsSettings { get; set; }
        IXboxLiveSettings XboxLiveSettings { get; set; }
        ILeaderboardsSettings LeaderboardsSettings { get; set; }
        IMultiplayerSettings MultiplayerSettings { get; set; }
        IBuildSettings BuildSettings { get; set; }
    }
}
