/*
 * Chooses the system locale mapping once, when the singleton initializes, and stores it in the
 * static Value. The lookup tries four sources in order, and the first that has a configured entry
 * wins. They are Unity's system language, the current culture's IETF tag, that culture's parent
 * tag, and finally the configured default. If XAPI is inactive or language mapping is turned off,
 * no lookup runs and Value keeps its previous content.
 */
using System;
using System.Globalization;
using System.Linq;

namespace LorvoZa.Platforms.WinGDK
{
    /// <summary>
    /// Value is static, so it is shared by every user of the service.
    /// </summary>
    public class XLocalizationService : XSingleton<XLocalizationService>
    {
        /// <summary>
        ///     The current system locale.
        /// </summary>
        public static   ISystemLocale   Value;

        /// -------------------------------------------------------------------
        ///     Singleton implementation.

        protected override void Initialize()
        {
            // Without an active XAPI, Initialize does nothing, including logging.
            if (!XAPI.IsActive) return;
            // When this setting is false, the lookup is skipped and Value is left unset.
            if (!XPlatformService.Resources.RuntimeSettings.LanguageMapping)
            {
                XConsole.Log<XLocalizationService>($"Localization service has been disabled.");
                return;
            }

            XConsole.Log<XLocalizationService>($"Loading System Language");

            // This is the only place Value is assigned.
            Value = GetSystemLocale();
        }

        /// <summary>
        ///     Attempts to load a valid system locale for the running xbox platform.
        /// </summary>
        private static ISystemLocale GetSystemLocale()
        {
            // Repeats the activity guard so a direct call returns null instead of searching.
            if (!XAPI.IsActive) return null;

            // The first entry whose SystemLanguage matches Unity's language wins. Duplicate
            // mappings after it are ignored.
            ISystemLocale locale = XPlatformService.Resources.SystemLocales.Data.FirstOrDefault(x => x.SystemLanguage.IsEqualTo(UnityEngine.Application.systemLanguage));

            if (locale != null)
            {
                XConsole.Log<XLocalizationService>($"Found a language mapping for system language {UnityEngine.Application.systemLanguage}. :: {locale.Terms.FirstOrDefault()}");
                return locale;
            }

            XConsole.LogWarning<XLocalizationService>($"Could not find a language mapping for unity system application {UnityEngine.Application.systemLanguage}. :: Falling back on system culture {CultureInfo.CurrentCulture.IetfLanguageTag}.");

            // Resort to the current culture tag.
            locale = XPlatformService.Resources.SystemLocales.Data.FirstOrDefault(x => x.ShortIETFTag == CultureInfo.CurrentCulture.IetfLanguageTag);

            // For example, with culture pt-BR and no pt-BR entry, the next step tries the parent
            // culture pt.
            if (locale != null)
            {
                XConsole.Log<XLocalizationService>($"Found a language mapping for system culture {CultureInfo.CurrentCulture.IetfLanguageTag}. :: {locale.Terms.FirstOrDefault()}");
                return locale;
            }

            XConsole.LogWarning<XLocalizationService>($"Could not find a language mapping for culture {CultureInfo.CurrentCulture.IetfLanguageTag}. :: Falling back on culture parent {CultureInfo.CurrentCulture.Parent.IetfLanguageTag}.");

            // Resort to the parent culture tag.
            locale = XPlatformService.Resources.SystemLocales.Data.FirstOrDefault(x => x.ShortIETFTag == CultureInfo.CurrentCulture.Parent.IetfLanguageTag);

            if (locale != null)
            {
                XConsole.Log<XLocalizationService>($"Found a language mapping for system culture parent {CultureInfo.CurrentCulture.Parent.IetfLanguageTag}. :: {locale.Terms.FirstOrDefault()}");
                return locale;
            }

            // Resort to default as final attempt.
            XConsole.LogWarning<XLocalizationService>($"Could not find a language mapping. Falling back to default :: {XPlatformService.Resources.SystemLocales.Default.Terms.FirstOrDefault()}.");

            // The default is returned without checking it, so Value holds whatever the resources
            // configure.
            return XPlatformService.Resources.SystemLocales.Default;
        }
    }
}
