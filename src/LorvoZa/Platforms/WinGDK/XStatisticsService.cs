/*
 * Sends stat events to Xbox Live, fetches the current user's statistics, and keeps the statistics
 * configured in XPlatformService.Resources.StatisticsSettings in step with the server. Initialize
 * must run first: it reads the Enabled flag, registers change tracking for statistics marked
 * Tracked, and can start a pull sync. Until then, Send and both Fetch overloads return without
 * doing anything. Sync pushes by calling Send on each configured event that holds a dirty
 * statistic, and pulls by fetching every configured name and writing the received values back
 * through SetValue. Server changes to tracked statistics arrive in OnStatisticsChanged, which
 * raises StatisticsAcknowledged and updates the matching configured statistic. ReadValue turns the
 * server's string value into a typed value.
 */
using LorvoZa.Platforms.WinGDK;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using Unity.XGamingRuntime;
using UnityEngine;

namespace LorvoZa.Platforms.WinGDK {
    public static class XStatisticsService {
        /// <summary>
        /// Set only after InitializeInternal returns without throwing, so a failed registration
        /// leaves the service inactive and Initialize can run again.
        /// </summary>
        private static bool Initialized { get; set; }
        /// <summary>
        /// Re-read from configuration on each Initialize call; a missing StatisticsSettings object
        /// counts as disabled.
        /// </summary>
        private static bool Enabled { get; set; }

        /// <summary>
        /// Raised from the Xbox Live statistic-changed callback with the server's latest statistic,
        /// before the configured copy is updated; an exception from a handler is logged and does
        /// not stop that update.
        /// </summary>
        public static event EventHandler<XblStatistic> StatisticsAcknowledged;

        /// <summary>
        /// Enabled is checked before Initialized, so with statistics disabled every call logs and
        /// returns without throwing. Every exception, including the already-initialized one, is
        /// caught and logged here and never reaches the caller.
        /// </summary>
        public static void Initialize() {
            try {
                Enabled = XPlatformService.Resources.StatisticsSettings?.Enabled ?? false;

                if (!Enabled) {
                    XConsole.Log(typeof(XStatisticsService), $"Statistics are disabled.");
                    return;
                }

                if (Initialized)
                    throw new InvalidOperationException($"{nameof(XStatisticsService)} is already initialized.");

                // If this throws, Initialized stays false and auto-synchronization is not started.
                InitializeInternal();
                Initialized = true;

                // Runs after Initialized is set because the pull goes through Fetch, which checks
                // IsActive and would stop at once otherwise.
                StartAutoSynchronization();
            } catch (Exception e) {
                XConsole.LogException(e);
            }
        }

        /// <summary>
        /// The inactive check comes before the argument checks, so null data sent while inactive is
        /// skipped instead of throwing. Dimensions and Measurements reach the service as the
        /// strings their ToString produces.
        /// </summary>
        public static void Send(XStatisticsEventData statEventData) {
            if (!IsActive())
                return;

            if (statEventData == null)
                throw new ArgumentNullException(nameof(statEventData));

            if (string.IsNullOrWhiteSpace(statEventData.EventName))
                throw new ArgumentException("The event property in a stat event cannot be null or empty.", nameof(statEventData));

            XConsole.Log(typeof(XStatisticsService), $"Sending stats event to the Xbox servers :: {statEventData}");
            XAPI.Execute(() => SDK.XBL.XblEventsWriteInGameEvent(
                XUserService.CurrentUser.UserContext,
                statEventData.EventName,
                statEventData.Dimensions.ToString(),
                statEventData.Measurements.ToString()
                ),
                errorMessage: "Unable to send stat event to the xbox servers."
                );
            XConsole.Log(typeof(XStatisticsService), $"Stat event '{statEventData.EventName}' sent.");
        }

        /// <summary>
        /// Because this is an iterator, the argument check runs only when the coroutine is first
        /// advanced, not when Fetch is called; an empty array also throws ArgumentNullException. On
        /// success onResult receives the statistics for the configured SCID, flattened into one
        /// array.
        /// </summary>
        public static IEnumerator Fetch(string[] statNames, Action<XblStatistic[]> onResult) {
            if (statNames == null || statNames.Length == 0)
                throw new ArgumentNullException(nameof(statNames));

            XConsole.Log(typeof(XStatisticsService), "Getting the user statistic :: " + string.Join(", ", statNames));

            // The request is logged before this check, so the message appears even when the
            // service is inactive.
            if (!IsActive())
                yield break;

            XblUserStatisticsResult result = null;
            yield return XAPI.ExecuteAsync<XblUserStatisticsResult>(resolve => 
                SDK.XBL.XblUserStatisticsGetSingleUserStatisticsAsync(XUserService.CurrentUser.UserContext, XUserService.CurrentUser.XUID, XPlatformService.Resources.XboxLiveSettings.SCID, statNames, (r, x) => resolve(r, x)),
                x => result = x,
                errorMessage: "Unable to get the user statistics."
                );

            // A failed call never assigns result; onResult is then not called, as when inactive.
            if (result == null)
                yield break;

            // These checks throw inside the coroutine, so the exception surfaces wherever the
            // enumerator is being advanced, and onResult is not called.
            if (XUserService.CurrentUser.XUID != result.XboxUserId)
                throw new InvalidDataException("Received a statistic for a different user than the current user.");

            if ((result.ServiceConfigStatistics?.Length ?? 0) == 0)
                throw new InvalidDataException("Received an empty service config statistic.");

            // Only entries for the configured SCID are kept; for example, if the response holds
            // two service configuration entries and one matches, only that entry's statistics are
            // returned.
            var serviceConfigStatistics = result.ServiceConfigStatistics.Where(x => x.ServiceConfigurationId == XPlatformService.Resources.XboxLiveSettings.SCID).ToArray();

            if (serviceConfigStatistics.Length == 0)
                throw new InvalidDataException("Received no statistic for the current service configuration. (Configured in xbox live settings)");

            var fetchedStats = serviceConfigStatistics.SelectMany(x => x.Statistics).ToArray();

            XConsole.Log(typeof(XStatisticsService), "User statistics fetched :: " + JsonConvert.SerializeObject(fetchedStats));
            onResult(fetchedStats);
        }

        /// <summary>
        /// Same flow as the array overload, except statName is not checked for null or empty before
        /// the request is made.
        /// </summary>
        public static IEnumerator Fetch(string statName, Action<XblStatistic> onResult) {
            XConsole.Log(typeof(XStatisticsService), "Getting the user statistic :: " + statName);

            if (!IsActive())
                yield break;

            XblUserStatisticsResult result = null;
            yield return XAPI.ExecuteAsync<XblUserStatisticsResult>(resolve => 
                SDK.XBL.XblUserStatisticsGetSingleUserStatisticAsync(XUserService.CurrentUser.UserContext, XUserService.CurrentUser.XUID, XPlatformService.Resources.XboxLiveSettings.SCID, statName, (r, x) => resolve(r, x)),
                x => result = x,
                errorMessage: "Unable to get the user statistic."
                );
            
            // As in the array overload, result stays null after a failed call, so the coroutine
            // ends without calling onResult.
            if (result == null)
                yield break;

            if (XUserService.CurrentUser.XUID != result.XboxUserId)
                throw new InvalidDataException("Received a statistic for a different user than the current user.");

            if ((result.ServiceConfigStatistics?.Length ?? 0) == 0)
                throw new InvalidDataException("Received an empty service config statistic.");

            var serviceConfigStatistics = result.ServiceConfigStatistics
                .Where(x => x.ServiceConfigurationId == XPlatformService.Resources.XboxLiveSettings.SCID)
                .ToArray();

            if (serviceConfigStatistics.Length == 0)
                throw new InvalidDataException("Received no statistic for the current service configuration. (Configured in xbox live settings)");

            var fetchedStats = serviceConfigStatistics
                .SelectMany(x => x.Statistics)
                .ToArray();

            // More than one match only produces a warning; the first statistic is used.
            if (fetchedStats.Length > 1)
                XConsole.LogWarning(typeof(XStatisticsService), $"Received multiple statistics for the same stat name. :: {statName} :: {fetchedStats.Length} stat(s) :: Data\n{Newtonsoft.Json.JsonConvert.SerializeObject(fetchedStats)}");

            // Can be null when the matching entries carry no statistics, and onResult is then
            // called with null.
            var fetchedStat = fetchedStats.FirstOrDefault();
            XConsole.Log(typeof(XStatisticsService), "User statistic fetched :: " + (fetchedStat != null ? Newtonsoft.Json.JsonConvert.SerializeObject(fetchedStat) : "none"));
            onResult(fetchedStat);
        }

        /// <summary>
        /// syncMethod is a flag set; when both Push and Pull are set, the push runs first. With
        /// None nothing runs and nothing is logged.
        /// </summary>
        public static IEnumerator Sync(XStatisticSyncMethod syncMethod) {
            if (syncMethod != XStatisticSyncMethod.None)
                XConsole.Log(typeof(XStatisticsService), $"Synchronizing statistics with the Xbox servers.");

            if ((syncMethod & XStatisticSyncMethod.Push) == XStatisticSyncMethod.Push) {
                // Find all dirty stats and sync them with the xbox live servers.
                var dirtyStats = XPlatformService.Resources.StatisticsSettings.Events
                    .SelectMany(x => x.Statistics)
                    .Where(x => x.Dirty)
                    .ToArray();

                if (dirtyStats.Length > 0) {
                    // Grouping by event sends each event once even when several of its statistics
                    // are dirty; for example, three dirty statistics spread over two events give
                    // two sends.
                    var distinctEvents = dirtyStats
                        .GroupBy(x => x.Event)
                        .Select(x => x.Key)
                        .ToArray();

                    XConsole.Log(typeof(XStatisticsService), $"{dirtyStats.Length} dirty stat(s) have been found over {distinctEvents.Length} event(s).");

                    foreach (var @event in distinctEvents)
                        @event.Send();

                    // The total counts every statistic in each pushed event, not only the dirty
                    // ones.
                    XConsole.Log(typeof(XStatisticsService), $"{distinctEvents.Length} event(s) have been pushed with {distinctEvents.Sum(x => x.Statistics.Length)} statistic(s) in total.");
                } else {
                    XConsole.Log(typeof(XStatisticsService), $"All statistics are already up-to-date and no changes had to be pushed.");
                }
            }
            if ((syncMethod & XStatisticSyncMethod.Pull) == XStatisticSyncMethod.Pull) {
                var allConfiguredStats = XPlatformService.Resources.StatisticsSettings.Events.SelectMany(x => x.Statistics).ToArray();
                var allConfiguredStatNames = allConfiguredStats.Select(x => x.Name).ToArray();

                XblStatistic[] allReceivedStats = null;
                var changeCount = 0;
                
                XConsole.Log(typeof(XStatisticsService), $"Fetching {allConfiguredStatNames.Length} statistic(s) from the xbox live server. :: {string.Join(", ", allConfiguredStatNames)}");
                // The nested Fetch coroutine runs to completion before this line resumes. If it
                // exits early, allReceivedStats stays null, the log shows -1, and every configured
                // statistic is reported as missing.
                yield return Fetch(allConfiguredStatNames, stats => allReceivedStats = stats);
                XConsole.Log(typeof(XStatisticsService), $"The xbox live server sent {allReceivedStats?.Length ?? -1} statistic(s) for the burst pull request. :: {(allReceivedStats != null ? string.Join(", ", allReceivedStats.Select(x => x.StatisticName)) : null)}");

                foreach (var stat in allConfiguredStats) {
                    // Names are matched case-insensitively; the first received statistic with a
                    // matching name wins.
                    var result = allReceivedStats?.FirstOrDefault(x => x.StatisticName.Equals(stat.Name, StringComparison.InvariantCultureIgnoreCase));

                    if (result == null) {
                        XConsole.LogWarning(typeof(XStatisticsService), $"The xbox live server didn't send a statistic result for the statistic '{stat.Name}'.");
                        continue;
                    }

                    var value = result.ReadValue();
                    // The fetch time is recorded even when the value turns out to be unchanged.
                    stat.SetLastFetched(DateTime.Now);

                    // The comparison is skipped when either value is null, so the server value is
                    // written in that case. Equals compares the boxed values, so an int 5 and a
                    // double 5 are not equal and the statistic is updated.
                    if (stat.Value != null && value != null) {
                        if (stat.Value.Equals(value)) {
                            XConsole.Log(typeof(XStatisticsService), $"The statistic '{stat.Name}' is already up-to-date. :: Value {value}");
                            continue;
                        }
                    }

                    stat.SetValue(value, fromXboxLiveServer: true);
                    XConsole.Log(typeof(XStatisticsService), $"Updated the statistic '{stat.Name}' to '{value}'.");
                    changeCount++;
                }

                // The up-to-date count is received minus updated; for example, 10 received and 3
                // updated reports 7, and received entries that match no configured name are
                // counted as up-to-date.
                XConsole.Log(typeof(XStatisticsService), $"Synchronization complete. {allConfiguredStatNames.Length} statistic(s) have been pulled. " +
                    $"{allReceivedStats?.Length ?? -1} statistic(s) have been received. " +
                    $"{changeCount} statistic(s) have been updated. " +
                    $"{(allReceivedStats?.Length ?? 0) - changeCount} statistic(s) were already up-to-date.");
            }
        }

        /// <summary>
        /// Registered only when at least one statistic is tracked, and before TrackStatistics so
        /// the handler is in place when tracking starts.
        /// </summary>
        private static void RegisterSubscription() {
            XConsole.Log(typeof(XStatisticsService), "Registering a statistics changed handler.");
            XAPI.Execute(() => SDK.XBL.XblUserStatisticsAddStatisticChangedHandler(XUserService.CurrentUser.UserContext, OnStatisticsChanged),
                errorMessage: "Unable to subscribe to the user statistics change event. This will result in RichPresence and Statistics malfunctions."
                );
            XConsole.Log(typeof(XStatisticsService), "Subscribed to stat change events.");
        }

        /// <summary>
        /// Catches everything so that no exception propagates back into the Xbox Live callback.
        /// </summary>
        private static void OnStatisticsChanged(XblStatisticChangeEventArgs statisticChangeEventArgs) {
            try {
                OnStatisticsChangedInternal(statisticChangeEventArgs);
            } catch (Exception e) {
                XConsole.LogException(e);
            }
        }

        private static void OnStatisticsChangedInternal(XblStatisticChangeEventArgs statisticChangeEventArgs) {
            var stat = statisticChangeEventArgs.latestStatistic;
            // The null-conditional accesses let this log line run before the null check below.
            XConsole.Log(typeof(XStatisticsService), "A tracked static value changed. :: " + stat?.StatisticName + " :: Type " + stat?.StatisticType + " :: Value " + stat?.Value);

            if (stat == null) {
                XConsole.LogWarning(typeof(XStatisticsService), "The statistic changed handler received a null statistic.");
                return;
            }

            // Broadcast the stat update to all listeners using the event
            try {
                StatisticsAcknowledged?.Invoke(typeof(XStatisticsService), stat);
            } catch (Exception e) {
                XConsole.LogException(typeof(XStatisticsService), "An error occurred when executing the StatisticsAcknowledged event handler.", e);
            }

            // Takes the first case-insensitive name match across all events, so a name configured
            // in two events updates only the first one found.
            var statInSettings = XPlatformService.Resources.StatisticsSettings.Events.SelectMany(x => x.Statistics).FirstOrDefault(x => x.Name.Equals(stat.StatisticName, StringComparison.InvariantCultureIgnoreCase));

            if (statInSettings == null) {
                XConsole.LogWarning(typeof(XStatisticsService), "The statistic changed handler received statistic which is not currently configured in the configuration. :: Name {0}", stat.StatisticName);
                return;
            }

            // Written with fromXboxLiveServer set, the same way the pull in Sync writes values.
            statInSettings.SetValue(stat.ReadValue(), fromXboxLiveServer: true);
        }

        /// <summary>
        /// Returns the first configured statistic whose name matches case-insensitively, or null
        /// when none does.
        /// </summary>
        public static IStatistic FindStatistic(string statName) => XPlatformService.Resources.StatisticsSettings.Events.SelectMany(x => x.Statistics).FirstOrDefault(x => x.Name.Equals(statName, StringComparison.InvariantCultureIgnoreCase));

        /// <summary>
        /// Returns the first configured event whose name matches case-insensitively, or null.
        /// </summary>
        public static IStatisticEvent FindStatisticEvent(string eventName) => XPlatformService.Resources.StatisticsSettings.Events.FirstOrDefault(x => x.EventName.Equals(eventName, StringComparison.InvariantCultureIgnoreCase));

        /// <summary>
        /// The type name must match an XStatisticDataType name exactly, including case; an unknown
        /// name falls back to String. A mismatch with expectedDataType only logs a warning, and
        /// parsing still follows the server's type. If parsing fails, the raw string is returned,
        /// so callers can get a string for a numeric statistic. For example, type "Integer" with
        /// value "42" gives a boxed int 42.
        /// </summary>
        public static object ReadValue(this XblStatistic stat, XStatisticDataType? expectedDataType = null) {
            try {
                // Figure out the stats type and parse the string value to a c# value type.
                var strType = Enum.GetNames(typeof(XStatisticDataType)).FirstOrDefault(x => x.Equals(stat.StatisticType));

                if (strType == null || !Enum.TryParse(strType, out XStatisticDataType type)) {
                    XConsole.LogError($"The xbox live server sent a statistic type '{stat.StatisticType}' that couldn't be parsed to the enum 'XStatisticDataType'. Possible values: {string.Join(", ", Enum.GetNames(typeof(XStatisticDataType)))}. :: Reading it as a string now.");
                    type = XStatisticDataType.String;
                }

                if (expectedDataType != null) {
                    if (type != expectedDataType.Value) {
                        XConsole.LogWarning($"The xbox live server sent a different statistic type '{stat.StatisticType}' than expected in the stats configuration. :: Expected {expectedDataType.ToString()} :: Received {type.ToString()}");
                    }
                }

                // The parses use the invariant culture, as the server writes numbers with '.',
                // whatever the player's culture.
                return type switch {
                    XStatisticDataType.Integer => int.Parse(stat.Value, CultureInfo.InvariantCulture),
                    XStatisticDataType.Double => double.Parse(stat.Value, CultureInfo.InvariantCulture),
                    XStatisticDataType.Decimal => decimal.Parse(stat.Value, CultureInfo.InvariantCulture),
                    XStatisticDataType.Float => float.Parse(stat.Value, CultureInfo.InvariantCulture),
                    XStatisticDataType.Boolean => bool.Parse(stat.Value),
                    XStatisticDataType.String => stat.Value,
                    _ => stat.Value
                };
            } catch (Exception e) {
                XConsole.LogException(typeof(XStatisticsService), "Unable to parse the statistics value with the given statistics type.", e);
                return stat.Value;
            }
        }

        private static void InitializeInternal() {
            XConsole.Log(typeof(XStatisticsService), "Initializing Statistics Service.");
            var trackedStatsCount = InitializeStatisticsTracking();
            XConsole.Log(typeof(XStatisticsService), $"Statistics service is initialized. :: Tracking {trackedStatsCount} statistic(s).");
        }

        /// <summary>
        /// Only a pull is started here; dirty local values are not pushed at startup. The coroutine
        /// is handed to XPlatformService.RunAsync, so Initialize returns before the sync finishes.
        /// </summary>
        private static void StartAutoSynchronization() {
            if (!XPlatformService.Resources.StatisticsSettings.AutoSyncOnStart)
                return;

            XConsole.Log(typeof(XStatisticsService), $"Automatically synchronizing statistics with the Xbox servers on startup.");
            XPlatformService.RunAsync(Sync(XStatisticSyncMethod.Pull));
        }

        /// <summary>
        /// Returns the number of tracked statistics. With none tracked, no change handler is
        /// registered and zero is returned.
        /// </summary>
        private static int InitializeStatisticsTracking() {
            var trackedStats = XPlatformService.Resources.StatisticsSettings.Events
                .SelectMany(x => x.Statistics)
                .Where(x => x.Tracked)
                .ToArray();

            if (trackedStats.Length == 0) {
                XConsole.Log(typeof(XStatisticsService), "Statistics service is initialized. :: Skipped statistic change tracking. No statistics were configured to be tracked.");
                return 0;
            }

            RegisterSubscription();

            TrackStatistics(trackedStats
                .Select(x => x.Name)
                .ToArray());

            return trackedStats.Length;
        }

        /// <summary>
        /// Tracks only the current user's XUID under the configured SCID. Unlike the other SDK
        /// calls, this one is not wrapped in XAPI.Execute.
        /// </summary>
        private static void TrackStatistics(string[] stats) {
            XConsole.Log(typeof(XStatisticsService), $"Tracking statistics :: Tracked Stats " + string.Join(", ", stats));
            SDK.XBL.XblUserStatisticsTrackStatistics(XUserService.CurrentUser.UserContext, new[] { XUserService.CurrentUser.XUID }, XPlatformService.Resources.XboxLiveSettings.SCID, stats);
        }

        /// <summary>
        /// Also called by both Fetch overloads, although its messages speak only of sending stat
        /// events. A disabled service is reported as a warning and an uninitialized one as an
        /// error.
        /// </summary>
        private static bool IsActive() {
            if (!Enabled) {
                XConsole.LogWarning(typeof(XStatisticsService), "Trying to send a stat event even though the service is disabled via configuration. Skipping.");
                return false;
            }

            if (!Initialized) {
                XConsole.LogError(typeof(XStatisticsService), "Unable to send a stat event because the service is not initialized.");
                return false;
            }

            return true;
        }
    }
}
