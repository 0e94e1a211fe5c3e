/*
 * Plain data holder for one locale mapping; it does no lookup or validation of its tags.
 */
using Unity.Microsoft.GDK.Tools;
using UnityEngine;

namespace LorvoZa.Platforms.WinGDK.Public
{
    /// <summary>
    /// Defines a single locale mapping.
    /// </summary>
    public class XSystemLocale : ISystemLocale
    {
        public XSystemLanguage SystemLanguage { get; set; }
        public string ShortIETFTag { get; set; }
        public string LongIETFTag { get; set; }
        public string LongIETFTagAlternative { get; set; }
        /// <summary>
        /// GDKLanguagePair always holds some enum value, so this flag says whether that value
        /// applies.
        /// </summary>
        public bool HasGDKLanguagePair { get; set; }
        public GameConfigLanguages GDKLanguagePair { get; set; }
        public string[] Terms { get; set; }
    }
}
