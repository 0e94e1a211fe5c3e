/*
 * Sort direction for leaderboards; Ascending is the default zero value.
 */
#nullable enable

namespace LorvoZa.Platforms.WinGDK
{
    public enum XLeaderboardSortOrder
    {
        Ascending,
        Descending
    }
}
