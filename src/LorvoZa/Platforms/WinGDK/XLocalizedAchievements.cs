/*
 * Asset holding an ILocalizedAchievement array, which starts null.
 */
namespace LorvoZa.Platforms.WinGDK
{
    public class XLocalizedAchievements : ILocalizedAchievements, IAsset
    {
        public ILocalizedAchievement[] Achievements { get; set; }
    }
}
