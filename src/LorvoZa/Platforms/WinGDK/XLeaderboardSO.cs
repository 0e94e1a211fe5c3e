/*
 * Wraps one leaderboard as a Unity asset: it holds the name, the statistic and default query
 * settings, caches the last loaded table in Data and raises DataUpdated when a new one arrives.
 * Load and Refresh both start the same asynchronous XLeaderboardsService.Load call through
 * XPlatformService.RunAsync with OnDataLoaded as the callback; each hands off to the other
 * depending on whether Data is already set. Clear empties the cache so the next call takes the
 * load path again.
 */
using System;
using LorvoZa.Platforms.WinGDK.Public;
using Newtonsoft.Json;
using UnityEngine;

namespace LorvoZa.Platforms.WinGDK
{
    [CreateAssetMenu(fileName = "XLeaderboard", menuName = "GDK/XLeaderboard")]
    public class XLeaderboardSO : ScriptableObject, ILeaderboard
    {
        [Header("Leaderboard Settings")]
        public string m_LeaderboardName;
        public XStatisticSO m_Statistic;

        [Header("Default Query Settings")]
        public XLeaderboardType m_LeaderboardType;
        public bool m_AroundUser;
        public int m_AroundRank = -1;
        public XLeaderboardSortOrder m_Order = XLeaderboardSortOrder.Descending;
        public string[] m_AdditionalColumns;
        public uint m_MaxItems = 10;

        #region ILeaderboard

        string ILeaderboard.Name => m_LeaderboardName;
        IStatistic ILeaderboard.Statistic => m_Statistic;
        XLeaderboardType ILeaderboard.DefaultLeaderboardType => m_LeaderboardType;
        bool ILeaderboard.DefaultAroundUser => m_AroundUser;
        int ILeaderboard.DefaultAroundRank => m_AroundRank;
        XLeaderboardSortOrder ILeaderboard.DefaultOrder => m_Order;
        string[] ILeaderboard.DefaultAdditionalColumns => m_AdditionalColumns;
        uint ILeaderboard.DefaultMaxItems => m_MaxItems;

        /// <summary>
        /// Gets the Leaderboard data.
        /// </summary>
        [JsonIgnore]
        public ILeaderboardTable Data { get; set; }

        /// <summary>
        /// The last datetime the leaderboard was updated.
        /// </summary>
        public DateTime? LastUpdated { get; set; }

        public event EventHandler<ILeaderboardTable> DataUpdated;

        /// <summary>
        /// Explicit interface member that forwards to UpdateScore, so callers holding ILeaderboard
        /// and callers holding the asset share one path.
        /// </summary>
        void ILeaderboard.Update(object score)
        {
            UpdateScore(score);
        }
        #endregion

        public void UpdateScore(object score)
        {
            // Reads m_Statistic.Value for the log before SetValue runs, so the message shows the
            // old score next to the new one; m_Statistic must be assigned or this line throws.
            XConsole.Log<XLeaderboardSO>("Updating the users leaderboard score. :: Leaderboard {0} :: Old Score {1} :: New Score {2}", m_LeaderboardName, m_Statistic.Value, score);
            
            m_Statistic.SetValue(score, false);
            m_Statistic.m_Event.Send();
        }

        public void Load()
        {
            Load(null);
        }

        public void Load(XLeaderboardOptions options)
        {
            // There is no call loop: Refresh calls back here only when Data is null, and this
            // calls Refresh only when Data is set.
            if (Data != null)
            {
                Refresh(options);
                return;
            }

            XConsole.Log<XLeaderboardSO>("Loading the leaderboard data. :: {0}", m_LeaderboardName);

            XPlatformService.RunAsync(XLeaderboardsService.Load(m_LeaderboardName, options, OnDataLoaded));
        }

        private void OnDataLoaded(XLeaderboardTable table)
        {
            XConsole.Log<XLeaderboardSO>("The leaderboard data has been updated. :: {0}", XUtils.TryJsonSerialize(table, Formatting.None));

            // DataUpdated fires before LastUpdated is set, so handlers still read the previous
            // timestamp, or null on the first load and after Clear.
            Data = table;
            DataUpdated?.Invoke(this, Data);
            LastUpdated = DateTime.Now;
        }

        public void Refresh()
        {
            Refresh(null);
        }

        public void Refresh(XLeaderboardOptions options)
        {
            if (Data == null)
            {
                Load(options);
                return;
            }

            XConsole.Log<XLeaderboardSO>("Refreshing the leaderboard data. :: {0}", m_LeaderboardName);

            XPlatformService.RunAsync(XLeaderboardsService.Load(m_LeaderboardName, options, OnDataLoaded));
        }

        public void Clear()
        {
            // Clearing does not raise DataUpdated, so subscribers keep any table they were already
            // given.
            Data = null;
            LastUpdated = null;
            XConsole.Log<XLeaderboardSO>("Cached leaderboard has been cleared. :: {0}", m_LeaderboardName);
        }
    }
}
