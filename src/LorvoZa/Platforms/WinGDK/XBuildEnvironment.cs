/*
 * Flags for build environments; Development and Production can combine to 3.
 */
namespace LorvoZa.Platforms.WinGDK
{
    [System.Flags]
    public enum XBuildEnvironment
    {
        Development = 1,
        Production = 2
    }
}
