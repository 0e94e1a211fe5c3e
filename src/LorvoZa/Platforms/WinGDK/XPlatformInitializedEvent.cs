/*
 * Data-less event; each construction is appended to its own History.
 */
namespace LorvoZa.Platforms.WinGDK
{
    public class XPlatformInitializedEvent : XEvent<XPlatformInitializedEvent>
    {

    }
}
