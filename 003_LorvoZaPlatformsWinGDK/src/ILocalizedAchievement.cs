namespace LorvoZa.Platforms.WinGDK
{
    /// <summary>
    /// Mapping for IAchievements structure containing all localizations for that object.
    /// </summary>
    public interface ILocalizedAchievement : IAsset
    {
        string InternalAchievementId { get; set; }
        string XboxAchievementId { get; set; }
        IAchievementStrings[] LocalizedStrings { get; set; }
        /// <summary>
        /// Read-only; derived from LocalizedStrings and null when no English entry exists.
        /// </summary>
        IAchievementStrings English { get; }
    }
}
