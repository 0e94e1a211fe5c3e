/*
 * Scene loading choices: none, automatic sync or async, or game-event driven.
 */
namespace LorvoZa.Platforms.WinGDK
{
    public enum XSceneLoadingStrategy
    {
        None,
        AutoSyncLoading,
        AutoAsyncLoading,
        GameEventLoading
    }
}
