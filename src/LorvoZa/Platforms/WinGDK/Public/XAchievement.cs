namespace LorvoZa.Platforms.WinGDK.Public
{
    /// <summary>
    /// Data for an Xbox achievement. :: Should contain understandable Id Mappings for Steam and Xbox.
    /// </summary>
    public class XAchievement : IAchievement
    {
        /// <summary>
        /// Readable name for editors and logs; lookups go through the ID fields below.
        /// </summary>
        public string FriendlyName { get; set; }
        public string InternalID { get; set; }
        public string XboxAchievementID { get; set; }
        /// <summary>
        /// Matched exactly by FindAchievementBySteamId when importing Steam localization.
        /// </summary>
        public string SteamID { get; set; }
        public int Gamerscore { get; set; }
    }
}
