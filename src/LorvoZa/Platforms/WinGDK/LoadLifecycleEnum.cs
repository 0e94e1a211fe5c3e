/*
 * Choices for the point of loading: three lifecycle callbacks or manual.
 */
#nullable enable

namespace LorvoZa.Platforms.WinGDK
{
    public enum LoadLifecycleEnum
    {
        OnAwake,
        OnEnable,
        Start,
        Manual
    }
}
