using System.Linq;

namespace LorvoZa.Platforms.WinGDK.Public
{
    /// <summary>
    /// Used to store all achievements for the platform.
    /// </summary>
    public class XAchievements : IAchievements
    {
        public XAchievement[] Data { get; set; }
        public bool AllowEmpty { get; set; }

        /// <summary>
        /// Builds a new array on every read, and throws when Data is null.
        /// </summary>
        IAchievement[] IAchievements.Data => Data.Cast<IAchievement>().ToArray();
    }
}
