/*
 * Outcomes of joining a session: Success is zero; the rest name failure reasons.
 */
#nullable enable

namespace LorvoZa.Platforms.WinGDK
{
    public enum XSessionJoinResult
    {
        Success,
        Full,
        AlreadyJoined,
        AccountRestricted,
        NotFound,
        Forbidden,
        UnableToJoin,
        UnknownError
    }
}
