#nullable enable

using Unity.Microsoft.GDK.Tools;

namespace LorvoZa.Platforms.WinGDK
{
    /// <summary>
    /// Interface for system locale implementation.
    /// </summary>
    public interface ISystemLocale
    {
        XSystemLanguage SystemLanguage { get; set; }
        /// <summary>
        /// Short and long IETF tags, plus an alternative long form for matching.
        /// </summary>
        string ShortIETFTag { get; set; }
        string LongIETFTag { get; set; }
        string LongIETFTagAlternative { get; set; }

        /// <summary>
        /// Read GDKLanguagePair only when HasGDKLanguagePair is true.
        /// </summary>
        public bool HasGDKLanguagePair { get; set; }

        public GameConfigLanguages GDKLanguagePair { get; set; }

        /// <summary>
        /// Optional extra terms used for matching; may be null.
        /// </summary>
        public string[]? Terms { get; set; }
    }
}
