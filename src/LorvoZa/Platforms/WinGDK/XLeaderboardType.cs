#nullable enable

namespace LorvoZa.Platforms.WinGDK
{
    /// <summary>
    /// Enumeration used in leaderboard definition.
    /// </summary>
    public enum XLeaderboardType
    {
        /// <summary>
        /// Global ranks all players; the others rank only the user's friends.
        /// </summary>
        Global,
        Friends,
        FavouriteFriends
    }
}
