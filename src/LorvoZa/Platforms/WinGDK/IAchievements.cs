namespace LorvoZa.Platforms.WinGDK
{
    /// <summary>
    /// Interface used to store all achievements for the platform.
    /// </summary>
    public interface IAchievements : IAsset
    {
        /// <summary>
        /// Read-only here; implementations may return a fresh array on each read.
        /// </summary>
        IAchievement[] Data { get; }
        bool AllowEmpty { get; set; }
    }
}
