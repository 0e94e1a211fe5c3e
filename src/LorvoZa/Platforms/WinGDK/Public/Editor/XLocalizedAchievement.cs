/*
 * Groups every locale's strings for one achievement under its internal and Xbox IDs. It exposes
 * the concrete array to editor code and a cast copy through the interface.
 */
using System;
using System.Linq;
using Unity.Microsoft.GDK.Tools;

namespace LorvoZa.Platforms.WinGDK.Public.Editor
{
    /// <summary>
    /// Mapping for IAchievements structure containing all localizations for that object.
    /// </summary>
    [Serializable] public class XLocalizedAchievement : ILocalizedAchievement
    {
        public string InternalAchievementId { get; set; }
        public string XboxAchievementId { get; set; }
        public XAchievementStrings[] LocalizedStrings { get; set; }

        /// <summary>
        /// Returns the first entry whose locale pair is default_, or null when there is none.
        /// </summary>
        public XAchievementStrings English { get => LocalizedStrings.FirstOrDefault(x => x.Locale.GDKLanguagePair == GameConfigLanguages.default_); }
        IAchievementStrings ILocalizedAchievement.English { get => English; }

        IAchievementStrings[] ILocalizedAchievement.LocalizedStrings {
            // Each get builds a new array, and a set throws InvalidCastException if any element is
            // not an XAchievementStrings.
            get => LocalizedStrings.Cast<IAchievementStrings>().ToArray();
            set => LocalizedStrings = value.Cast<XAchievementStrings>().ToArray();
        }
    }
}
