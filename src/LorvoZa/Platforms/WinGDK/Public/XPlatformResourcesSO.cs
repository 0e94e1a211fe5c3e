/*
 * Bundles the eight WinGDK settings assets into one asset that can be created from the GDK asset
 * menu. The serialized fields hold the concrete asset references set in the Inspector. The
 * read-only properties hand out those same objects through their interfaces. GetData copies the
 * references into a plain XPlatformResources object.
 */
using UnityEngine;

namespace LorvoZa.Platforms.WinGDK.Public
{
    [CreateAssetMenu(fileName = "XPlatformResources", menuName = "GDK/XPlatformResources")]
    public class XPlatformResourcesSO : ScriptableObject, IPlatformResources, IAsset
    {
        /// <summary>
        /// Each field is assigned in the Inspector and returned unchanged by its property, so an
        /// unassigned one comes back as null through its interface.
        /// </summary>
        [Header("Platform Settings")] 
        public XSystemLocalesSO m_SystemLocales;
        public XAchievementsSO m_Achievements;
        public XRuntimeSettingsSO m_RuntimeSettings;
        public XStatisticsSettingsSO m_StatisticsSettings;
        public XXboxLiveSettingsSO m_XboxLiveSettings;
        public XLeaderboardSettingsSO m_LeaderboardSettings;
        public XMultiplayerSettingsSO m_MultiplayerSettings;
        public XBuildSettingsSO m_BuildSettings;

        // outer interfaces
        public ISystemLocales SystemLocales => m_SystemLocales;
        public IAchievements Achievements => m_Achievements;
        public IRuntimeSettings RuntimeSettings => m_RuntimeSettings;
        public IStatisticsSettings StatisticsSettings => m_StatisticsSettings;
        public IXboxLiveSettings XboxLiveSettings => m_XboxLiveSettings;
        public ILeaderboardsSettings LeaderboardsSettings => m_LeaderboardSettings;
        public IMultiplayerSettings MultiplayerSettings => m_MultiplayerSettings;
        public IBuildSettings BuildSettings => m_BuildSettings;
        
        /// <summary>
        /// GetData copies references, not asset contents, so the returned object points at the same
        /// assets and sees their later edits; empty fields arrive as null.
        /// </summary>
        public XPlatformResources GetData() => new XPlatformResources
        {
            SystemLocales = m_SystemLocales,
            Achievements = m_Achievements,
            RuntimeSettings = m_RuntimeSettings,
            StatisticsSettings = m_StatisticsSettings,
            XboxLiveSettings = m_XboxLiveSettings,
            LeaderboardsSettings = m_LeaderboardSettings,
            BuildSettings = m_BuildSettings,
            MultiplayerSettings = m_MultiplayerSettings,
        };
    }
}
