namespace LorvoZa.Platforms.WinGDK
{
    /// <summary>
    /// Interface for localized achievement implementation.
    /// </summary>
    public interface ILocalizedAchievement
    {
        /// <summary>
        /// Maps the game's own achievement id to its Xbox achievement id.
        /// </summary>
        string InternalAchievementId { get; set; }
        string XboxAchievementId { get; set; }
        IAchievementStrings[] LocalizedStrings { get; set; }

        /// <summary>
        /// Shortcut to the English strings within LocalizedStrings.
        /// </summary>
        IAchievementStrings English { get; }
    }
}
