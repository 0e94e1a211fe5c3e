/*
 * Sync direction flags; Pull and Push combine to 3, None is 0.
 */
namespace LorvoZa.Platforms.WinGDK
{
    [System.Flags]
    public enum XStatisticSyncMethod
    {
        None = 0,
        Pull = 1,
        Push = 2
    }
}
