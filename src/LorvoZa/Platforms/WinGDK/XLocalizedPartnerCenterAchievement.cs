/*
 * Output of MapToLocalizationFile: the source achievement plus its en-US name and both
 * descriptions.
 */
namespace LorvoZa.Platforms.WinGDK
{
    public class XLocalizedPartnerCenterAchievement
    {
        public XPartnerCenterAchievement PartnerCenterAchievement { get; set; }
        public string AchievementName { get; set; }
        public string UnlockedDescription { get; set; }
        public string LockedDescription { get; set; }
    }
}
