
/*
 * Four choices with implicit values 0 to 3 in declaration order.
 */
namespace LorvoZa.Platforms.WinGDK
{
    public enum XTimeoutStrategy
    {
        ThrowCancelledException,
        SetTaskException,
        SetTaskCompleted,
        SetTaskCancelled
    }
}
