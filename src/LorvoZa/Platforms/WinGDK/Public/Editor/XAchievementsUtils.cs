/*
 * Editor helpers that import achievement strings from a single Steam .vdf localization file into a
 * map of XLocalizedAchievement keyed by Steam ID, then check the result.
 * GetSteamAchievementsLocalizations reads the raw text. ProcessSteamAchievementLocale takes the
 * parsed JObject, resolves each language to an ISystemLocale and hands its Tokens to
 * ProcessSteamAchievementTokens. That method splits each key into a Steam ID and a kind, finds the
 * IAchievement with that SteamID, gets or creates the map entry and the locale's strings, and
 * writes the value. ValidateAchievementLocalizations then logs problems and a total without
 * changing the map.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace LorvoZa.Platforms.WinGDK.Public.Editor
{
    public abstract class XAchievementsUtils
    {
        public static void ValidateAchievementLocalizations(Dictionary<string, XLocalizedAchievement> achievementMap)
        {
            // Max over an empty map throws InvalidOperationException, so at least one achievement
            // is needed. For example, string counts of 5, 5 and 3 give a maximum of 5, and only
            // the third entry is warned with "Expected 5, got 3".
            var maximumLanguageMappingCount = achievementMap.Max(x => x.Value.LocalizedStrings.Length);
            int problems = 0;

            foreach (var achievement in achievementMap)
            {
                if (achievement.Value.LocalizedStrings.Length < maximumLanguageMappingCount)
                {
                    XConsole.LogWarning<XAchievementsUtils>($"Post-Validation :: Achievement '{achievement.Key}' has less localized strings than others. (Expected {maximumLanguageMappingCount}, got {achievement.Value.LocalizedStrings.Length})");
                    problems++;
                }

                // The count runs over the whole map for each entry, so two entries sharing an ID
                // each log an error and add two to problems. The Xbox ID check below works the
                // same way.
                var countInternalAchievementIdOccurrences = achievementMap.Count(x => x.Value.InternalAchievementId == achievement.Value.InternalAchievementId);
                if (countInternalAchievementIdOccurrences > 1)
                {
                    XConsole.LogError<XAchievementsUtils>($"Post-Validation :: Achievement '{achievement.Key}' has multiple entries in the achievement map. :: Detected the internal id '{achievement.Value.InternalAchievementId}' {countInternalAchievementIdOccurrences} times.");
                    problems++;
                }

                var countXboxAchievementIdOccurrences = achievementMap.Count(x => x.Value.XboxAchievementId == achievement.Value.XboxAchievementId);
                if (countXboxAchievementIdOccurrences > 1)
                {
                    XConsole.LogError<XAchievementsUtils>($"Post-Validation :: Achievement '{achievement.Key}' has multiple entries in the achievement map. :: Detected the xbox id '{achievement.Value.XboxAchievementId}' {countXboxAchievementIdOccurrences} times.");
                    problems++;
                }

                // English is the first entry whose locale pair is default_. This message and those
                // below use the first element of each locale's Terms, so Terms must be non-empty.
                if (achievement.Value.English is null)
                {
                    XConsole.LogWarning<XAchievementsUtils>($"Post-Validation :: Achievement '{achievement.Key}' has no english localization. No default fallback can be applied if this locale is missing. :: Detected locales: {string.Join(", ", achievement.Value.LocalizedStrings.Select(x => x.Locale.Terms.First()))}");
                    problems++;
                }

                foreach (var achievementLocalization in achievement.Value.LocalizedStrings)
                {
                    // A null, empty or whitespace value in any of the three strings counts as
                    // incomplete. Each check in this loop is independent, so one entry can add
                    // several problems.
                    if (string.IsNullOrWhiteSpace(achievementLocalization.LockedDescription) ||
                    string.IsNullOrWhiteSpace(achievementLocalization.Name) ||
                    string.IsNullOrWhiteSpace(achievementLocalization.UnlockDescription))
                    {
                        XConsole.LogWarning<XAchievementsUtils>($"Post-Validation :: Achievement '{achievement.Key}' has incomplete localization strings in language '{achievementLocalization.Locale.Terms.First()}'. :: Removing it.");
                        problems++;
                    }

                    // Names may have at most 44 characters and descriptions at most 100; a
                    // 45-character name adds one problem.
                    if (!string.IsNullOrWhiteSpace(achievementLocalization.Name) && achievementLocalization.Name.Length > 44)
                    {
                        XConsole.LogWarning<XAchievementsUtils>($"Post-Validation :: Achievement '{achievement.Key}' has a name longer than 44 characters in language '{achievementLocalization.Locale.Terms.First()}'. :: Value {achievementLocalization.Name} :: Length {achievementLocalization.Name.Length}/44 characters");
                        problems++;
                    }

                    // Any of these three characters anywhere in the name is flagged.
                    char[] nameBlackList = new char[] { '&', '>', '<', };
                    if (!string.IsNullOrWhiteSpace(achievementLocalization.Name) && nameBlackList.Any(x => achievementLocalization.Name.Contains(x)))
                    {
                        XConsole.LogWarning<XAchievementsUtils>($"Post-Validation :: Achievement '{achievement.Key}' has a name containing blacklisted special characters. :: Value {achievementLocalization.Name} :: Blacklist {string.Join(", ", nameBlackList.Select(x => $"'{x}'"))}");
                        problems++;
                    }

                    if (!string.IsNullOrWhiteSpace(achievementLocalization.LockedDescription) && achievementLocalization.LockedDescription.Length > 100)
                    {
                        XConsole.LogWarning<XAchievementsUtils>($"Post-Validation :: Achievement '{achievement.Key}' has a locked description longer than 100 characters in language '{achievementLocalization.Locale.Terms.First()}'. :: Value {achievementLocalization.LockedDescription} :: Length {achievementLocalization.LockedDescription.Length}/100 characters");
                        problems++;
                    }

                    if (!string.IsNullOrWhiteSpace(achievementLocalization.UnlockDescription) && achievementLocalization.UnlockDescription.Length > 100)
                    {
                        XConsole.LogWarning<XAchievementsUtils>($"Post-Validation :: Achievement '{achievement.Key}' has an unlock description longer than 100 characters in language '{achievementLocalization.Locale.Terms.First()}'. :: Value {achievementLocalization.UnlockDescription} :: Length {achievementLocalization.UnlockDescription.Length}/100 characters");
                        problems++;
                    }
                }
            }

            // The method only logs the total; nothing is thrown or returned, even when problems is
            // non-zero.
            XConsole.Log<XAchievementsUtils>("Post-Validation yielded {0} issue(s).", problems);
        }

        public static void ProcessSteamAchievementLocale(JObject achievementsLocalization, ISystemLocales systemLocales, IAchievements xAchievements, Dictionary<string, XLocalizedAchievement> achievementMap)
        {
            // Expects a "lang" object whose property names are Steam language names and whose
            // values each hold a Tokens object.
            foreach (var langProp in (JObject)achievementsLocalization["lang"])
            {
                // An unknown language is logged and skipped, and the loop continues with the next
                // one.
                if (!systemLocales.TryGetLocaleMappingByString(langProp.Key, out var systemLocale, false, true))
                {
                    XConsole.LogError<XAchievementsUtils>($"Unable to process the locale '{langProp.Key}' because it cannot be found in the {nameof(ISystemLocales)}.");
                    continue;
                }

                var tokens = langProp.Value["Tokens"] as JObject;
                if (tokens is null)
                {
                    // A missing Tokens object stops the whole import with an exception, and any
                    // locales processed earlier stay in the map.
                    throw new XException("VDF format malformed. This is not steams official format. :: Unable to find the 'Tokens' property.");
                }

                // The suffixes are lowercase because AnalyzeSteamLocalizationToken compares them
                // against the lowercased key.
                ProcessSteamAchievementTokens(xAchievements, achievementMap, tokens, "_name", "_desc", systemLocale);
                // Counts entries in the whole map that hold strings for this locale, not only the
                // tokens read in this pass.
                var processedAchievements = achievementMap.Values.Count(x => x.LocalizedStrings.Any(l => l.Locale == systemLocale));
                XConsole.Log<XAchievementsUtils>($"Processed {processedAchievements} achievement(s) in steam locale '{langProp.Key}'.");
            }
        }

        public static void ProcessSteamAchievementTokens(IAchievements xAchievements, Dictionary<string, XLocalizedAchievement> achievementMap, JObject tokens, string STEAM_ACHIEVEMENT_NAME_SUFFIX, string STEAM_ACHIEVEMENT_DESCRIPTION_SUFFIX, ISystemLocale locale)
        {
            foreach (var token in tokens.Properties())
            {
                // A key with neither suffix throws XException and stops the import.
                AnalyzeSteamLocalizationToken(token.Name, STEAM_ACHIEVEMENT_NAME_SUFFIX, STEAM_ACHIEVEMENT_DESCRIPTION_SUFFIX, out string steamId, out bool isName, out bool isDescription);
                // A token with no achievement of that SteamID is logged by
                // FindAchievementBySteamId and skipped.
                if (FindAchievementBySteamId(xAchievements, steamId, out var xAchievement))
                {
                    var achievement = GetOrCreateLocalizedAchievement(achievementMap, steamId, xAchievement);
                    // Works on a list copy because EnsureLocaleExists may append a new entry, and
                    // the array is rebuilt from the list afterwards. Existing entries are the same
                    // objects, so edits to them land directly.
                    var achievementLocalizations = achievement.LocalizedStrings.ToList();

                    // Get or create the locale's achievement localization mapping.
                    var localization = EnsureLocaleExists(achievementLocalizations, locale);

                    // Update the name and description of the achievement :: Cannot be an else-if because sometimes the name is empty and the description is not.
                    if (isName) localization.Name = token.Value.ToString();
                    // A description token fills both the locked and the unlock description with
                    // the same text. For example, keys "ACH_WIN_name" and "ACH_WIN_desc" both map
                    // to Steam ID "ACH_WIN" and fill the same strings entry.
                    if (isDescription) localization.LockedDescription = localization.UnlockDescription = token.Value.ToString();

                    // Update the array of localized achievements.
                    achievement.LocalizedStrings = achievementLocalizations.ToArray();
                }
            }
        }

        /// <summary>
        /// Matches by reference on Locale, so two distinct locale objects with equal tags get
        /// separate entries. A new entry is added to the passed list in place.
        /// </summary>
        public static XAchievementStrings EnsureLocaleExists(List<XAchievementStrings> localizedList, ISystemLocale locale)
        {
            var localization = localizedList.FirstOrDefault(x => x.Locale == locale);
            if (localization is null)
            {
                // Ensure the locale is added to the achievement before we can proceed.
                localization = new XAchievementStrings { Locale = locale };

                // Add the achievement to the localized list.
                localizedList.Add(localization);
            }
            return localization;
        }

        public static XLocalizedAchievement GetOrCreateLocalizedAchievement(Dictionary<string, XLocalizedAchievement> achievementMap, string steamId, IAchievement xAchievement)
        {
            // The map key is the Steam ID. The IDs copied here come from the IAchievement given
            // when the entry is first created, and later calls do not update them.
            if (!achievementMap.TryGetValue(steamId, out var achievement))
            {
                // If the locale dictionaries does not we will create a brand new localization mapping for it :: Also contains the Xbox Achievement ID.
                achievement = achievementMap[steamId] = new XLocalizedAchievement
                {
                    InternalAchievementId = xAchievement.InternalID,
                    XboxAchievementId = xAchievement.XboxAchievementID,
                    LocalizedStrings = Array.Empty<XAchievementStrings>(),
                };
            }
            return achievement;
        }

        public static bool FindAchievementBySteamId(IAchievements xAchievements, string steamId, out IAchievement achievement)
        {
            // Returns the first achievement whose SteamID matches exactly, including case; later
            // duplicates are ignored.
            achievement = xAchievements.Data.FirstOrDefault(x => x.SteamID == steamId);
            if (achievement is null)
            {
                XConsole.LogError<XAchievementsUtils>($"Unable to process the token '{steamId}'. XAchievement with matching SteamID cannot be found.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Analyzes the localization token and returns the steamId, and whether it is a name or a description.
        /// </summary>
        /// <exception cref="XException"></exception>
        public static void AnalyzeSteamLocalizationToken(string fullKey, string STEAM_ACHIEVEMENT_NAME_SUFFIX, string STEAM_ACHIEVEMENT_DESCRIPTION_SUFFIX, out string steamId, out bool isName, out bool isDescription)
        {
            // The key is lowercased only for the suffix test, while the Steam ID is cut from the
            // original key. So "ACH_WIN_NAME" gives isName true and Steam ID "ACH_WIN" in its
            // original case. The suffixes must already be lowercase to match.
            isName = fullKey.ToLower().EndsWith(STEAM_ACHIEVEMENT_NAME_SUFFIX);
            isDescription = fullKey.ToLower().EndsWith(STEAM_ACHIEVEMENT_DESCRIPTION_SUFFIX);

            if (isName)
            {
                steamId = fullKey[..^STEAM_ACHIEVEMENT_NAME_SUFFIX.Length];
            }
            else if (isDescription)
            {
                steamId = fullKey[..^STEAM_ACHIEVEMENT_DESCRIPTION_SUFFIX.Length];
            }
            else
            {
                throw new XException("VDF format malformed. This is not steams official format. :: Not a standard achievement id.");
            }
        }

        /// <summary>
        /// As per 2023 April, valve made all strings localization FORMAT the same.
        /// </summary>
        public static string GetSteamAchievementsLocalizations()
        {
            // Application.dataPath is the project's Assets folder in the editor, and exactly one
            // .vdf file must exist here. None gives FileNotFoundException and several give
            // XException; the file text is returned unparsed.
            var localizationSourceFiles = Directory.GetFiles(Path.Combine(Application.dataPath, "Plugins/GDK/Localization/Source"), "*.vdf");
            if (localizationSourceFiles.Length == 0) throw new FileNotFoundException("Unable to find the localization source file. :: Make sure you store the localization source file (.vfd) in the Plugins/GDK/Localization/Source directory.");
            if (localizationSourceFiles.Length > 1) throw new XException($"Found more than one localization source file. :: {string.Join(", ", localizationSourceFiles)}");
            return File.ReadAllText(localizationSourceFiles[0]);
        }
    }
}
