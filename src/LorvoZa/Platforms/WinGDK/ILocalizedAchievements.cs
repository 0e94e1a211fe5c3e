namespace LorvoZa.Platforms.WinGDK
{
    /// <summary>
    /// Interface for localized achievements implementation.
    /// </summary>
    public interface ILocalizedAchievements : IAsset
    {
        /// <summary>
        /// One entry for each achievement, each with its own localized strings.
        /// </summary>
        ILocalizedAchievement[] Achievements { get; set; }
    }
}
