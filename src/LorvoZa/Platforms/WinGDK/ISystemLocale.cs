using Unity.Microsoft.GDK.Tools;

namespace LorvoZa.Platforms.WinGDK
{
    /// <summary>
    /// ETF Containerr.
    /// Interface for system locale implementation.
    /// </summary>
    public interface ISystemLocale
    {
        /// <summary>
        /// https://learn.microsoft.com/en-us/gaming/gdk/_content/gc/system/overviews/international/supplementalized-scripts-and-languages
        /// First, GDK supported languages are detected falling back to default_ when nothing else works.
        /// Then, we superimpose our content mapping based on windows languages.
        /// This is necessary for games to be built properly across hardware.
        /// Note, scarlett encryption keys are shared across all GDK supported languages.
        /// This means, per title, all languages use the same encryption key.
        /// </summary>
        XSystemLanguage SystemLanguage { get; set; }

        /// <summary>
        /// IETF "Language" Designation :: which can include many languages, or a language and country: en-US, zh-Hans, fr-CA, and so on
        /// </summary>
        string ShortIETFTag { get; set; }

        /// <summary>
        /// The full IANA tag :: Note IANA language subtags are short tags used to identify languages within IETF language tags.
        /// </summary>
        string LongIETFTag { get; set; }

        /// <summary>
        /// The full IANA tag :: Note IANA language subtags are short tags used to identify languages within IETF language tags.
        /// </summary>
        string LongIETFTagAlternative { get; set; }

        /// <summary>
        /// Indicates wether the current system locale has a GDK language pair.
        /// Read GDKLanguagePair only when HasGDKLanguagePair is true.
        /// </summary>
        bool HasGDKLanguagePair { get; set; }

        /// <summary>
        /// GDK SDK lanugage mapping enum.
        /// </summary>
        GameConfigLanguages GDKLanguagePair { get; set; }

        /// <summary>
        /// Special mapping for translations.
        /// Optional extra terms used for matching; may be null.
        /// </summary>
        string[] Terms { get; set; }
    }
}
