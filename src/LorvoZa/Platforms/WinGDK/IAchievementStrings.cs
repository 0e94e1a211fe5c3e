namespace LorvoZa.Platforms.WinGDK
{
    /// <summary>
    /// Achievement structure for localized achievements.
    /// </summary>
    public interface IAchievementStrings
    {
        /// <summary>
        /// Editor-only; the locale is used as a matching key by reference during import.
        /// </summary>
        ISystemLocale Locale { get; set; }
        string Name { get; set; }
        string UnlockDescription { get; set; }
        string LockedDescription { get; set; }
    }
}
