/*
 * Serializable holder for one locale's achievement name, locked description and unlock
 * description. It is filled by the Steam import in XAchievementsUtils and read by its validation.
 */
using System;
using Unity.Microsoft.GDK.Tools;
using UnityEngine;

namespace LorvoZa.Platforms.WinGDK.Public.Editor
{
    /// <summary>
    /// Achievement structure for localized achievements.
    /// </summary>
    [Serializable] public class XAchievementStrings : IAchievementStrings
    {
        // @ Editor Only
        public ISystemLocale m_Locale;

        /// <summary>
        /// Passes straight through to m_Locale with no checks.
        /// </summary>
        public ISystemLocale Locale
        {
            get => m_Locale;
            set => m_Locale = value;
        }

        [field: SerializeField] public string Name { get; set; }
        [field: SerializeField] public string UnlockDescription { get; set; }
        [field: SerializeField] public string LockedDescription { get; set; }
    }
}
