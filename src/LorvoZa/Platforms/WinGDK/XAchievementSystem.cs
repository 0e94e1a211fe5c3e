/*
 * Loads the signed-in user's achievements for the title from Xbox Live. It keeps a cache that
 * pairs each internal achievement ID with its Xbox ID and status, and unlocks achievements through
 * that cache. Load is a coroutine: it requests the title's achievements and, on success, reads the
 * array out of the result handle, closes the handle and maps each entry. On failure it maps the
 * configured achievement data with no Xbox entry and waits for a network reconnect to try again;
 * in the editor it maps the configured data directly. IsAchievementUnlocked and UnlockAchievement
 * only see what the cache holds, and AchievementsChanged is raised after every remap and unlock.
 */
namespace LorvoZa.Platforms.WinGDK
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;

    using UnityEngine;

    using Unity.XGamingRuntime;

    public static class XAchievementSystem
    {
        /// <summary>
        /// Captured once, when the class is first initialized; it holds the configured pairs of
        /// internal and Xbox achievement IDs that both mapping passes read.
        /// </summary>
        private static readonly IAchievements _achievementsResource = XPlatformService.Resources.Achievements;
        /// <summary>
        /// Each mapping pass clears and refills this list, and lookups by internal ID search it
        /// linearly, taking the first match.
        /// </summary>
        private static readonly List<XAchievementMap> _cache = new List<XAchievementMap>();

        /// <summary>
        /// Set by LoadAchievements only when the online request succeeds; Load then reads it and
        /// closes it, in that order.
        /// </summary>
        private static XblAchievementsResultHandle _achievementsHandle;
        /// <summary>
        /// Filled from the result handle; MapXboxLiveAchievements walks it, and the load logs
        /// report its length and how many entries are null.
        /// </summary>
        private static XblAchievement[] _achievements;

        /// <summary>
        /// Together these request every achievement, locked and unlocked, starting from the first
        /// with none skipped and up to int.MaxValue of them.
        /// </summary>
        private const int MAX_ACHIEVEMENTS = int.MaxValue;
        private const int SKIPPED_ACHIEVEMENTS = 0;
        private const bool LOAD_UNLOCKED_ONLY = false;

        /// <summary>
        /// Set by LoadAchievements: true when the online request failed, false when it succeeded;
        /// Load uses it to choose between the offline and online branches.
        /// </summary>
        public static bool UseOfflineAchievements { get; private set; }
        /// <summary>
        /// Becomes true only after a mapping pass; it stays false on the inactive-runtime and
        /// AllowEmpty early exits.
        /// </summary>
        public static bool AchievementsLoaded { get; private set; }

        public static event EventHandler AchievementsChanged;

        public static IEnumerator Load()
        {
            // With the runtime inactive nothing is loaded, no event is raised and
            // AchievementsLoaded keeps its previous value.
            if (!XAPI.IsActive)
            {
                yield break;
            }

            XConsole.Log(typeof(XAchievementSystem), $"Loading achievements for user {XUserService.CurrentUser.Gamertag} :: Title 0x{XPlatformService.Resources?.XboxLiveSettings?.TitleId}");

            // The editor path skips Xbox Live and the user check, and it fills the cache from the
            // configured data alone.
            if (Application.isEditor)
            {
                XConsole.Log(typeof(XAchievementSystem), "Loading Achievements :: Skipped in Editor :: Mapping Offline Achievements");

                // ReSharper disable once IteratorMethodResultIsIgnored
                MapOfflineAchievements();

                AchievementsChanged?.Invoke(XPlatformService.GetNullable(), EventArgs.Empty);
                AchievementsLoaded = true;
                yield break;
            }

            if (XUserService.CurrentUser == null)
            {
                throw new InvalidOperationException("[XAchievementSystem] Cannot load achievements, because the current user is null.");
            }

            // Missing or empty configuration: with AllowEmpty the coroutine ends quietly, leaving
            // the cache empty and raising no event; otherwise it throws.
            if (_achievementsResource.Data?.Length == 0 || _achievementsResource.Data == null)
            {
                if (XPlatformService.Resources.Achievements.AllowEmpty)
                {
                    yield break;
                }

                throw new NullReferenceException("[XAchievementSystem] Achievements are not set.");
            }

            // Waits for the online request to finish; that request sets UseOfflineAchievements,
            // which picks the branch below.
            yield return LoadAchievements();

            if (UseOfflineAchievements)
            {
                MapOfflineAchievements();

                // Schedules a retry for the next connection; OnReconnect unsubscribes before
                // reloading, and a reload that fails again subscribes once more.
                XNetworkService.Connected += OnReconnect;

                AchievementsChanged?.Invoke(XPlatformService.GetNullable(), EventArgs.Empty);

                XConsole.Log(typeof(XAchievementSystem), "Xbox offline achievements have been mapped." + $" :: {_achievements?.Length ?? -1} found" + $" :: {_achievements?.Count(x => x == null) ?? -1} were null" + $" :: {_cache.Count} mapped.");
            }
            else
            {
                // The array must be read out before the handle is closed; mapping then works from
                // that array.
                LoadAchievementsFromHandle();
                CloseAchievementsHandle();
                MapXboxLiveAchievements();

                AchievementsChanged?.Invoke(XPlatformService.GetNullable(), EventArgs.Empty);

                XConsole.Log(typeof(XAchievementSystem), "Xbox achievements initialized." + $" :: {_achievements?.Length ?? -1} found" + $" :: {_achievements?.Count(x => x == null) ?? -1} were null" + $" :: {_cache.Count} mapped.");
            }

            AchievementsLoaded = true;
        }

        /// <summary>
        /// Runs on a network connection after an offline load and restarts Load as a new coroutine
        /// on the platform service object.
        /// </summary>
        private static void OnReconnect(object sender, EventArgs e)
        {
            if (!XAPI.IsActive)
            {
                return;
            }

            // Unsubscribed before the reload starts, so one connection triggers only one reload.
            XNetworkService.Connected -= OnReconnect;

            // ReSharper disable once StartCoroutineLockedWithLock
            XPlatformService.Get().StartCoroutine(Load());
        }

        public static bool IsAchievementUnlocked(string achievementId)
        {
            if (!XAPI.IsActive)
            {
                return false;
            }

            // An unknown ID, or any ID asked for before Load has mapped the cache, logs a warning
            // and counts as locked.
            var map = _cache.FirstOrDefault(x => x.AchievementID == achievementId);
            if (map == null)
            {
                XConsole.LogWarning(typeof(XAchievementSystem), "Achievement with id " + achievementId + " could not found.");
                return false;
            }

            return map.Status == XCachedAchievementStatus.Unlocked;
        }

        /// <summary>
        /// Pairs each configured internal ID with its Xbox ID and passes null for the Xbox
        /// achievement, because none was fetched.
        /// </summary>
        private static void MapOfflineAchievements()
        {
            XConsole.Log(typeof(XAchievementSystem), "Mapping offline achievements");

            _cache.Clear();

            foreach (var achievement in XPlatformService.Resources.Achievements.Data)
            {
                _cache.Add(new XAchievementMap(achievement.InternalID, achievement.XboxAchievementID, null));
            }

            XConsole.Log(typeof(XAchievementSystem), $"Offline xbox achievements mapped :: {_cache.Count} mapped");
        }

        /// <summary>
        /// Each fetched achievement is paired with the first configured entry that has the same
        /// Xbox ID. Fetched achievements with no such entry are logged and left out, so if 12 are
        /// fetched and 10 have a match, the cache holds 10.
        /// </summary>
        private static void MapXboxLiveAchievements()
        {
            _cache.Clear();

            foreach (var achievement in _achievements)
            {
                var key = _achievementsResource.Data.FirstOrDefault(x => x.XboxAchievementID == achievement.Id);
                if (key == null)
                {
                    XConsole.LogError(typeof(XAchievementSystem), "Could not find a match in the AchievementsDB for the Xbox achievement with id " + achievement.Id + ".");
                    continue;
                }

                _cache.Add(new XAchievementMap(key.InternalID, achievement.Id, achievement));
                XConsole.Log(typeof(XAchievementSystem), $"Xbox Achievement mapped :: Xbox {achievement.Name} :: Internal {key.InternalID} :: ProgressState {achievement.ProgressState}");
            }

            XConsole.Log(typeof(XAchievementSystem), $"Xbox achievements mapped :: {_cache.Count} mapped");
        }

        /// <summary>
        /// Does nothing when the id is not cached or already unlocked; otherwise the online update
        /// runs as a coroutine and the cached status changes only once it succeeds. In the editor
        /// the cached status changes at once, with no online update.
        /// </summary>
        public static void UnlockAchievement(string achievementId)
        {
            if (!XAPI.IsActive)
            {
                return;
            }

            var map = _cache.FirstOrDefault(x => x.AchievementID == achievementId);
            if (map == null)
            {
                XConsole.LogWarning(typeof(XAchievementSystem), "Achievement with id " + achievementId + " could not found.");
                return;
            }

            if (map.Status == XCachedAchievementStatus.Unlocked)
            {
                XConsole.Log(typeof(XAchievementSystem), "Achievement with id " + achievementId + " is already unlocked.");
                return;
            }

            if (Application.isEditor)
            {
                XConsole.Log(typeof(XAchievementSystem), "Achievement unlock triggered successfully :: Skipped Xbox Live interaction in Editor.");
                XConsole.Log(typeof(XAchievementSystem), $"Achievement Data :: Internal ID {map.AchievementID} :: Xbox Live ID {map.XAchievementID}");
                map.Status = XCachedAchievementStatus.Unlocked;
                AchievementsChanged?.Invoke(XPlatformService.GetNullable(), EventArgs.Empty);
                return;
            }

            // The coroutine sets the cached status only after the service call succeeds, so a
            // second call made before then still finds the entry locked and starts another update.
            XPlatformService.Get().StartCoroutine(UnlockXboxAchievementInternal(map));
        }

        /// <summary>
        /// Sends the unlock for one cached entry, waits for its result code, and on success marks
        /// the entry unlocked and raises AchievementsChanged.
        /// </summary>
        private static IEnumerator UnlockXboxAchievementInternal(XAchievementMap xblAchievementMap)
        {
            XConsole.Log(typeof(XAchievementSystem), $"Unlocking achievement :: Internal Achievement ID {xblAchievementMap.AchievementID} :: XBL Achievement ID {xblAchievementMap.XAchievementID} :: User {XUserService.CurrentUser.Gamertag}");

            int? hResult = null;

            // Reports 100 percent progress for the achievement; the callback stores the result
            // code that the wait below polls for.
            SDK.XBL.XblAchievementsUpdateAchievementAsync(XUserService.CurrentUser.UserContext, XUserService.CurrentUser.XUID, xblAchievementMap.XAchievementID, 100, (x) => hResult = x);

            // WaitUntil checks the condition once per frame, so the coroutine resumes on the first
            // frame after the callback has stored a code.
            yield return new WaitUntil(() => hResult != null);

            // On failure the cached status stays locked and no event is raised.
            if (!XAPI.HandleHResult((int)hResult, "An error occurred when unlocking the achievement with id " + xblAchievementMap.AchievementID + "."))
            {
                yield break;
            }

            xblAchievementMap.Status = XCachedAchievementStatus.Unlocked;

            XConsole.Log(typeof(XAchievementSystem), $"Achievement unlocked");

            AchievementsChanged?.Invoke(XPlatformService.GetNullable(), EventArgs.Empty);
        }

        /// <summary>
        /// Copies the achievements out of the stored result handle and throws if the call succeeds
        /// but yields no array.
        /// </summary>
        private static void LoadAchievementsFromHandle()
        {
            XConsole.Log(typeof(XAchievementSystem), "TryLoadAchievementsFromHandle");

            XAPI.Execute(() => SDK.XBL.XblAchievementsResultGetAchievements(_achievementsHandle, out _achievements), "Could not load achievements from handle.");
            if (_achievements == null)
            {
                throw new InvalidOperationException("[XAchievementSystem] Successfully loaded achievements from handle, but XboxLive returned null.");
            }

            XConsole.Log(typeof(XAchievementSystem), $"Achievements loaded :: {_achievements.Length} found");
        }

        private static void CloseAchievementsHandle()
        {
            // Skipped when no handle was ever received.
            if (_achievementsHandle != null)
            {
                SDK.XBL.XblAchievementsResultCloseHandle(_achievementsHandle);
            }
        }

        /// <summary>
        /// Requests all of the title's achievements for the current user, waits for the callback,
        /// then records whether the request failed and keeps the result handle if it succeeded.
        /// </summary>
        private static IEnumerator LoadAchievements()
        {
            int? hResult = null;

            XblAchievementsResultHandle achievementsResult = null;

            SDK.XBL.XblAchievementsGetAchievementsForTitleIdAsync(XUserService.CurrentUser.UserContext, XUserService.CurrentUser.XUID, XPlatformService.Resources.XboxLiveSettings.TitleIdUInt, XblAchievementType.All, LOAD_UNLOCKED_ONLY, XblAchievementOrderBy.DefaultOrder, SKIPPED_ACHIEVEMENTS, MAX_ACHIEVEMENTS, (hr, resultHandle) =>
            {
                achievementsResult = resultHandle;
                hResult = hr;
            });

            yield return new WaitUntil(() => hResult != null);

            // A failed request switches to offline mode and leaves the stored handle as it was.
            if (!XAPI.HandleHResult((int)hResult, "Could not load achievements for current title."))
            {
                UseOfflineAchievements = true;
                yield break;
            }

            UseOfflineAchievements = false;

            _achievementsHandle = achievementsResult;
            XConsole.Log(typeof(XAchievementSystem), $"AchievementHandle received :: 0x{_achievementsHandle}");
        }
    }
}
