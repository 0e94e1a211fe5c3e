namespace LorvoZa.Platforms.WinGDK
{
    /// <summary>
    /// Mapping for IAchievements structure containing all localizations for that object.
    /// Interface for localized achievement implementation.
    /// </summary>
    public interface ILocalizedAchievement : IAsset
    {
        /// <summary>
        /// Maps the game's own achievement id to its Xbox achievement id.
        /// </summary>
        string InternalAchievementId { get; set; }
        string XboxAchievementId { get; set; }
        IAchievementStrings[] LocalizedStrings { get; set; }
        /// <summary>
        /// Read-only; derived from LocalizedStrings and null when no English entry exists.
        /// Shortcut to the English strings within LocalizedStrings.
        /// </summary>
        IAchievementStrings English { get; }
    }
}
