/*
 * Wraps the Xbox Live presence calls as iterator methods that callers step through, with nested
 * operations run by yielding their enumerators. Get asks for the current user's presence record
 * handle, reads its device records, and takes the first title record whose title ID matches the
 * configured one, passing it to the callback as an XRichPresence or null on any failure. Set
 * builds a rich presence ID object from the configured SCID and the given key and sends it. The
 * dictionary overload first writes the statistic values, pushes them if any became dirty, then
 * runs the single-key Set. The static Fetching and Setting flags block overlapping Get or Set runs
 * across all callers.
 */
using Unity.XGamingRuntime;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Action = System.Action;
using Exception = System.Exception;
using static Unity.XGamingRuntime.SDK.XBL;

namespace LorvoZa.Platforms.WinGDK {

    /// <summary>
    /// Wrapper service for accessing the rich presence functionality.
    /// </summary>
    public static class XRichPresenceService {

        /// <summary>
        /// Receives null when no handle, no device records or no record for this title was found,
        /// or when mapping threw.
        /// </summary>
        public delegate void XRichPresenceServiceGetPresenceCallback(XRichPresence presenceRecordHandle);

        /// <summary>
        /// Shared by every caller; true from the start of a Get run until just before its callback
        /// fires.
        /// </summary>
        public static bool Fetching { get; private set; }
        /// <summary>
        /// True while a single-key Set run is in progress; a second Set in that time throws.
        /// </summary>
        public static bool Setting { get; private set; }

        /// <summary>
        /// Retrieves the current rich presence record, if any exists.
        /// </summary>
        /// <param name="callback">The callback to invoke on completion, containing the rich presence record. Note: record may be null.</param>
        public static IEnumerator Get(XRichPresenceServiceGetPresenceCallback callback) {
            // Get is an iterator, so this check and throw happen on the first MoveNext, not when
            // Get is called.
            if (Fetching) {
                throw new InvalidOperationException($"Presence is already being fetched from another code location.");
            }
            Fetching = true;
            XblPresenceRecordHandle xblPresenceRecordHandle = null;
            XConsole.Log(typeof(XRichPresenceService), "Fetching the presence record handle. :: XUID {0} :: TitleID {1} :: SCID {2}", XUserService.CurrentUser?.XUID, XPlatformService.Resources?.XboxLiveSettings?.TitleIdUInt, XPlatformService.Resources?.XboxLiveSettings?.SCID);
            // The completion lambda only sees a success flag, so any failure leaves the handle
            // null and takes the early exit below.
            yield return XAPI.TryExecuteAsync<XblPresenceRecordHandle>((resolve) => {
                XblPresenceGetPresenceAsync(XUserService.CurrentUser.UserContext, XUserService.CurrentUser.XUID, (hr, r) => {
                    resolve.Invoke(hr, r);
                });
            }, (success, result) => {
                xblPresenceRecordHandle = success ? result : null;
            }, $"Unable to get xbox live presence record handle.");

            // Each exit clears Fetching before invoking the callback, so the callback can start
            // another Get without hitting the guard.
            if(xblPresenceRecordHandle == null) {
                Fetching = false;
                callback.Invoke(null);
                yield break;
            }

            XConsole.Log(typeof(XRichPresenceService), "Fetching the device records from presence handle.");
            XblPresenceDeviceRecord[] deviceRecords = null;
            // The handle is already open from here on, so these early exits close it themselves;
            // the try block below has a finally that closes it.
            if(!XAPI.TryExecute(() => XblPresenceRecordGetDeviceRecords(xblPresenceRecordHandle, ref deviceRecords), $"Unable to get device records from presence record handle.")) {
                XblPresenceRecordCloseHandle(xblPresenceRecordHandle);
                Fetching = false;
                callback.Invoke(null);
                yield break;
            }
            if(deviceRecords == null) {
                XConsole.LogWarning(typeof(XRichPresenceService), $"Fetching device records yielded success, but device records are still null.");
                XblPresenceRecordCloseHandle(xblPresenceRecordHandle);
                Fetching = false;
                callback.Invoke(null);
                yield break;
            }
            try {
                // Title records from all devices are flattened in device order. If the title
                // appears on two devices, the record from the first device is used.
                XRichPresence presenceRecord = deviceRecords.SelectMany((x) => x.TitleRecords)
                                                             .Where((x) => x.TitleId == XPlatformService.Resources.XboxLiveSettings.TitleIdUInt)
                                                             .Select((x) => new XRichPresence() {
                                                                 Record = x,
                                                                 CurrentPresence = x.RichPresenceString
                                                             }).FirstOrDefault();
				// Leaving the try with yield break still runs the finally, so the handle is closed
				// on this path too.
				if(presenceRecord == null) {
                    XConsole.LogWarning(typeof(XRichPresenceService), $"No presence record found for the current title.");
                    Fetching = false;
                    callback.Invoke(null);
                    yield break;
                }
                XConsole.Log(typeof(XRichPresenceService), "Found presence record :: {0}", presenceRecord);
                Fetching = false;
                callback.Invoke(presenceRecord);

            } catch(Exception e) {
                XConsole.LogException(typeof(XRichPresenceService), "An error occurred when trying to map the device records to presence records. :: {0}.", e);
                Fetching = false;
                callback.Invoke(null);
            } finally { 
                XConsole.Log(typeof(XRichPresenceService), "Closing the presence record handle.");
                XblPresenceRecordCloseHandle(xblPresenceRecordHandle);
            }
        }

        /// <summary>
        /// Updates the users rich presence to the given string.
        /// </summary>
        /// <param name="presenceId">Rich presence id string key.</param>
        public static IEnumerator Set(string presenceId) {
            if (Setting) {
                throw new InvalidOperationException($"Presence is already being set by another code location.");
            }
            // A whitespace-only key is rejected too, before the Setting flag is raised, so a bad
            // argument leaves the flag clear.
            if (string.IsNullOrWhiteSpace(presenceId)) {
                throw new ArgumentNullException("presenceId");
            }
            Setting = true;
            XConsole.Log(typeof(XRichPresenceService), "Setting the users presence for user '{1}' to '{0}'.", presenceId, XUserService.CurrentUser.Gamertag);
            // No extra fields are passed with the key. If creation fails the flag is cleared and
            // the run ends quietly, without telling the caller.
            if (!XAPI.HandleHResult(XblPresenceRichPresenceIds.Create(XPlatformService.Resources.XboxLiveSettings.SCID, presenceId, new string[] { }, out XblPresenceRichPresenceIds presenceIds), "Unable to create a rich presence ID object from the parameters given.")) {
                Setting = false;
                yield break;
            }
            // Setting presence returns only a status code, so null is resolved as the result. Both
            // the completion lambda and the line after this clear Setting.
            yield return XAPI.TryExecuteAsync<object>((resolve) => {
                XblPresenceSetPresenceAsync(XUserService.CurrentUser.UserContext, true, presenceIds, (result) => {
                    resolve.Invoke(result, null);
                });
            }, (_, __) => { Setting = false; }, "Unable to set the user's presence.");
            Setting = false;
        }

        /// <summary>
        /// Updates the user's local collection of statistics and syncs them in the same method as setting the user's rich presence.
        /// </summary>
        /// <param name="presenceId">Rich presence id string key.</param>
        /// <param name="statValueDictionary">Dictionary with statistic names and their associated value. Will be synced with the scid in the xbox live settings and user. <see cref="IStatisticsSettings"/></param>
        public static IEnumerator Set(string presenceId, IDictionary<string, object> statValueDictionary) {
            // This overload has no Setting check of its own; an overlapping run is caught only by
            // the inner Set, after the statistics sync.
            if (string.IsNullOrWhiteSpace(presenceId)) {
                throw new ArgumentNullException( "presenceId" );
            }
            XConsole.Log(typeof(XRichPresenceService), $"Preserving the presence statistic variables for user '{{1}}' for rich presence id '{{0}}'. Variables:\n{{2}}", presenceId, XUserService.CurrentUser.Gamertag, string.Join(",\n", statValueDictionary.Select(x => $" - Statistic Name '{x.Key}' = {x.Value}")));
            bool shouldUpload = false;
            // Each entry is handled on its own. An unknown name or a failed SetValue is logged and
            // skipped, and the rest still run.
            foreach (string key in statValueDictionary.Keys) {
                try {
                    IStatistic statistic = XStatisticsService.FindStatistic(key);
                    if(statistic == null) {
                        throw new ArgumentException($"Could not find a statistic with name '{key}'. Make sure it's configured in the IStatisticsSettings scriptable object.");
                    }
                    object value = statValueDictionary[key];
                    // The value is set as a local change. The statistic's Dirty flag then decides
                    // whether a push is needed.
                    statistic.SetValue(value, fromXboxLiveServer: false);
                    if (!shouldUpload && statistic.Dirty) {
                        shouldUpload = true;
                    }
                    continue;
                } catch (Exception e) {
                    XConsole.LogException(typeof(XRichPresenceService), $"An error occurred with one of the variable entries for the rich presence set method.", e);
                }
            }
            // If no statistic reports Dirty after its value is set, the sync is skipped and only
            // the presence is sent.
            if (shouldUpload) {
                yield return XStatisticsService.Sync(XStatisticSyncMethod.Push);
            } else {
                XConsole.Log(typeof(XRichPresenceService), $"Rich presence statistics are already up-to-date. Proceeding with setting the rich presence.");
            }
            // Because the sync enumerator is yielded first, the presence is set only after the
            // push finishes.
            yield return Set(presenceId);
        }

    }

}
