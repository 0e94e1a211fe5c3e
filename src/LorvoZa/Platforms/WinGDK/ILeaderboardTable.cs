/*
 * Describes a loaded leaderboard result as column and row arrays with a link back to its
 * leaderboard, plus HasNext and MoveNext, whose optional callback receives a bool.
 */
#nullable enable

using System;
using Newtonsoft.Json;

namespace LorvoZa.Platforms.WinGDK
{
    /// <summary>
    /// Interface for leaderboard table implementation.
    /// </summary>
    public interface ILeaderboardTable
    {
        ILeaderboardColumn[] Columns { get; }
        ILeaderboardRow[] Rows { get; }

        ILeaderboard Leaderboard { get; }

        bool HasNext();
        void MoveNext( Action<bool>? callback = null );
    }
}
