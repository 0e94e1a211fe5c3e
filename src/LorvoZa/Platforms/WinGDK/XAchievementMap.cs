using Newtonsoft.Json;
using Unity.XGamingRuntime;
using JetBrains.Annotations;

namespace LorvoZa.Platforms.WinGDK
{
    /// <summary>
    /// Links a game achievement id to its Xbox id and caches whether it is unlocked.
    /// </summary>
    public class XAchievementMap
    {
        public XAchievementMap(string id, string xboxId, [CanBeNull] XblAchievement achievement)
        {
            AchievementID       =  id;
            XAchievementID      =  xboxId;
            // A missing Xbox achievement, or any progress state other than Achieved, counts as
            // Locked.
            Status              =  achievement == null ? XCachedAchievementStatus.Locked : achievement.ProgressState == XblAchievementProgressState.Achieved ? XCachedAchievementStatus.Unlocked : XCachedAchievementStatus.Locked;
            XblAchievement      =  achievement;
        }
        
        public string AchievementID { get; set; }
        public string XAchievementID { get; set; }
        public XCachedAchievementStatus Status { get; set; }

        /// <summary>
        /// If this is null, the player hasn't unlocked the achievement yet, or the user condition is not met.
        /// </summary>
        [CanBeNull]
        public XblAchievement XblAchievement { get; set; }
    }
}
