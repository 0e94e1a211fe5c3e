/*
 * Platform flags, one bit each; Unknown is zero and All, as -1, sets every bit.
 */
namespace LorvoZa.Platforms.WinGDK
{
    [System.Flags]
    public enum XPlatforms
    {
        Unknown = 0,
        Standalone = 1,
        Editor = 2,
        Win64 = 4,
        WinGDK = 8,
        Steam = 16,
        XSX = 32,
        XboxOne = 64,
        PS5 = 128,
        PS4 = 256,
        Switch = 512,
        All = -1
    }
}
