namespace LorvoZa.Platforms.WinGDK.Public
{
    /// <summary>
    /// Pool for all scriptable object instances. :: Used to store all platform resources.
    /// </summary>
    public class XPlatformResources : IPlatformResources
    {
        /// <summary>
        /// Plain data holder; every reference is assigned from outside and may be null until then.
        /// </summary>
        public ISystemLocales SystemLocales { get; set; }
        public IAchievements Achievements { get; set; }
        public IRuntimeSettings RuntimeSettings { get; set; }
        public IStatisticsSettings StatisticsSettings { get; set; }
        public IXboxLiveSettings XboxLiveSettings { get; set; }
        public ILeaderboardsSettings LeaderboardsSettings { get; set; }
        public IMultiplayerSettings MultiplayerSettings { get; set; }
        /// <summary>
        /// Same set of members as IPlatformResources, kept one-to-one with that interface.
        /// </summary>
        public IBuildSettings BuildSettings { get; set; }
    }
}
