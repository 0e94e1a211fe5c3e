/*
 * Holds the statistic events the statistics service works with, plus an auto-sync flag. Through
 * the interface, statistics count as enabled only when at least one event is listed, and auto-sync
 * also requires that.
 */
using System.Linq;
using UnityEngine;

namespace LorvoZa.Platforms.WinGDK.Public
{
    [CreateAssetMenu(fileName = "XStatisticsSetting", menuName = "GDK/XStatisticsSettings")]
    public class XStatisticsSettingsSO : ScriptableObject, IStatisticsSettings, IAsset
    {
        [Tooltip("If true, the statistics service will automatically fetch the statistics on startup.")]
        public bool m_AutoSyncOnStart;
        
        [Tooltip("The events to be tracked. Required for the callback if they've been acknowledged.")]
        public XStatisticEventSO[] m_Events;

        /// <summary>
        /// Both checks read m_Events.Length, so the array must be assigned.
        /// </summary>
        bool IStatisticsSettings.AutoSyncOnStart => m_Events.Length > 0 && m_AutoSyncOnStart;
        IStatisticEvent[] IStatisticsSettings.Events => m_Events.ToArray();
        bool IStatisticsSettings.Enabled => m_Events.Length > 0;
    }
}
