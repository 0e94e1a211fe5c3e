/*
 * Save outcomes: Success is zero, followed by platform, handle, storage, sync, lookup, access and
 * unknown failures.
 */
#nullable enable

namespace LorvoZa.Platforms.WinGDK
{
    public enum XSaveResult
    {
        Success,
        InvalidPlatform,
        MissingProviderHandle,
        StorageFull,
        LocalStorageFull,
        SyncFailed,
        NotInSync,
        NotFound,
        InvalidContainerName,
        NoAccess,
        HandleExpired,
        UnknownError
    }
}
