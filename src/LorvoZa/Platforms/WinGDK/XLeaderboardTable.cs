/*
 * Wraps an Xbox Live leaderboard query result as a table of columns and rows, and pages through
 * further results. The constructor converts each server column and row along with its position and
 * rejects duplicate ranks. MoveNext blocks overlapping loads with a flag and runs MoveNextInternal
 * through XPlatformService.RunAsync. That coroutine loads the stored next query, checks the new
 * page's columns against the loaded ones by index, appends its rows with shifted indexes, and only
 * then replaces Rows and the stored query. The callback gets true when rows were appended, and
 * false at the end of the table or on any error.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Unity.XGamingRuntime;

namespace LorvoZa.Platforms.WinGDK
{
    

    public class XLeaderboardTable : ILeaderboardTable
    {
        /// <summary>
        /// The newest server result; its HasNext and NextQuery drive paging, and it is replaced
        /// only after a page has been merged.
        /// </summary>
        private XblLeaderboardResult _lastQuery;
        /// <summary>
        /// Set by MoveNext and cleared in its completion wrapper, so a second MoveNext before the
        /// callback runs throws.
        /// </summary>
        private bool _loading;


        public XLeaderboardTable(XblLeaderboardResult xblLeaderboard, ILeaderboard leaderboard)
        {
            _lastQuery = xblLeaderboard;
            Leaderboard = leaderboard;
            Columns = xblLeaderboard.Columns.Select((x, i) => XLeaderboardColumn.From(i, x)).ToArray();
            Rows = xblLeaderboard.Rows.Select((x, i) => XLeaderboardRow.From(i, x)).ToArray();
            EnsureRowsDataIntegrity(Rows);
        }


        private static void EnsureRowsDataIntegrity(ILeaderboardRow[] rows)
        {
            // Example: ranks 1, 2, 2 give 2 distinct values for 3 rows, so this throws.
            var distinctRankCount = rows.Select(x => x.Rank).Distinct().Count();
            if (distinctRankCount != rows.Length) throw new Exception("The xbox live server sent non unique ranks in the leaderboard rows. :: Rows Received " + $"{rows.Length} :: Distinct Rank Values {distinctRankCount}");
        }
        public ILeaderboardColumn[] Columns { get; }
        public ILeaderboardRow[] Rows { get; private set; }
        public ILeaderboard Leaderboard { get; }



  
        public bool HasNext()
        {
            return _lastQuery.HasNext;
        }

        public void MoveNext(Action<bool> callback = null)
        {
            if (_loading) throw new InvalidOperationException("The leaderboard table is already loading the next rows.");
            _loading = true;
            XPlatformService.RunAsync(MoveNextInternal(result =>
            {
                try
                {
                    // Cleared before the user callback, so the callback can itself call MoveNext
                    // again.
                    _loading = false;
                    callback?.Invoke(result);
                }
                catch (Exception ex) { XConsole.LogException(typeof(XLeaderboardTable), "An error occurred when executing the callback handler for loading the next leaderboard rows.", ex); }
            }));
        }

        private IEnumerator MoveNextInternal(Action<bool> callback)
        {
            if (!HasNext())
            {
                XConsole.Log(typeof(XLeaderboardTable), "Skipping loading of new rows. The leaderboards table is already loaded to the end.");
                callback?.Invoke(false);
                yield break;
            }
            yield return XLeaderboardsService.LoadNext(_lastQuery.NextQuery, result =>
            {
                try
                {
                    // Building a table from the page alone also rejects duplicate ranks within
                    // that page.
                    var nextPage = new XLeaderboardTable(result, Leaderboard);
                    foreach (var newColumn in nextPage.Columns)
                    {
                        // A page with more columns than the loaded table throws here, and the
                        // catch below reports it as false.
                        var previousColumn = Columns[newColumn.Index];
                        if (!newColumn.Name.Equals(previousColumn.Name, StringComparison.InvariantCultureIgnoreCase)) throw new Exception(
                            "While requesting the next leaderboards rows, the xbox live server sent a different column structure then the already loaded table. " +
                            $"The previous table's column at index {previousColumn.Index} had the name '{previousColumn.Name}' but the new table's column at index {newColumn.Index} has the name '{newColumn.Name}'.");
                        if (!newColumn.Statistic.Name.Equals(previousColumn.Statistic.Name)) throw new Exception(
                            "While requesting the next leaderboards rows, the xbox live server sent a different column statistic then the already loaded table. " +
                            $"The previous table's column at index {previousColumn.Index} had the statistic '{previousColumn.Statistic.Name}' but the new table's column at index {newColumn.Index} has the statistic '{newColumn.Statistic.Name}'.");
                    }
                    var rowsOffsetStart = Rows.Length;
                    // Page rows are numbered from 0; with 10 rows loaded, page rows 0 to 4 become
                    // 10 to 14.
                    foreach (var newRow in nextPage.Rows) newRow.Index += rowsOffsetStart;
                    var rows = Rows.Concat(nextPage.Rows).ToArray();
                    // Catches a rank repeated across pages; if this throws, Rows and _lastQuery
                    // stay unchanged, so the same page is requested again next time.
                    EnsureRowsDataIntegrity(rows);
                    Rows = rows;
                    _lastQuery = result;
                    callback?.Invoke(true);
                }
                catch (Exception ex)
                {
                    XConsole.LogException(typeof(XLeaderboardTable), "Unable to process the next queried leaderboard table.", ex);
                    callback?.Invoke(false);
                }
            });
        }
    }
}
