namespace LorvoZa.Platforms.WinGDK
{
    /// <summary>
    /// ScriptableObject for an Xbox platform achievement. :: Should contain platform agnostic Id Mappings for them.
    /// </summary>
    public interface IAchievement : IAsset
    {
        /// <summary>
        /// FriendlyName is for display only; the three ID fields are the keys that map this entry
        /// between the Steam and Xbox stores.
        /// </summary>
        string FriendlyName { get; set; }
        string InternalID { get; set; }
        string XboxAchievementID { get; set; }
        string SteamID { get; set; }
        int Gamerscore { get; set; }
    }
}
