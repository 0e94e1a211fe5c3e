
/*
 * Names a cached achievement's state; Unknown, zero, is the default value.
 */
namespace LorvoZa.Platforms.WinGDK
{
    public enum XCachedAchievementStatus
    {
        Unknown = 0,
        Unlocked,
        Locked
    }
}
