/*
 * Loads leaderboard tables as coroutines. Load looks up the named leaderboard configuration in
 * XPlatformService.Resources. CreateQuery merges optional runtime options over that
 * configuration's defaults into an XblLeaderboardQuery. LoadInternal sends the query with the
 * current user's context and waits for it. ProcessLeaderboardResult then wraps the result and its
 * configuration in an XLeaderboardTable for the callback. An unknown name, an exception while
 * preparing or processing, or a null result is each reported as a null callback argument rather
 * than a thrown exception. LoadNext sends a caller-supplied follow-up query and passes back the
 * raw result instead of a table.
 */
using System;
using System.Collections;
using System.Linq;
using Unity.XGamingRuntime;
using static Unity.XGamingRuntime.SDK;

namespace LorvoZa.Platforms.WinGDK
{
    public static class XLeaderboardsService
    {
        /// <summary>
        /// Coroutine entry point; the caller must drive it. The callback receives the table, or
        /// null on any handled failure.
        /// </summary>
        public static IEnumerator Load(string leaderboardName, XLeaderboardOptions options = null, Action<XLeaderboardTable> callback = null)
        {
            // A true return means stop: the callback has already received null, so breaking here
            // avoids a second callback.
            if (PrepareLeaderboardsQuery(leaderboardName, options, callback, out XblLeaderboardQuery query, out ILeaderboard leaderboardConfiguration))
                yield break;

            XConsole.Log(typeof(XLeaderboardsService), $"Sending leaderboard query request to the server.");

            XblLeaderboardResult leaderboard = null;
            // The lambda captures the result into the local. The variable stays null if
            // LoadInternal hands back nothing.
            yield return LoadInternal(query, x => leaderboard = x);

            // A null result is handled inside, so a failed request still reaches the callback.
            ProcessLeaderboardResult(callback, leaderboard, leaderboardConfiguration);
        }

        /// <summary>
        /// Same case-insensitive lookup as TryLoadLeaderboardConfig, but missing settings give null
        /// instead of an exception, and nothing is logged. With duplicate names, the first entry
        /// wins.
        /// </summary>
        public static ILeaderboard Find(string leaderboardName)
        {
            return XPlatformService.Resources.LeaderboardsSettings?.Leaderboards?.FirstOrDefault(x => x.Name.Equals(leaderboardName, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// The try covers building the XLeaderboardTable, so an exception in its constructor
        /// becomes a logged error and a null callback.
        /// </summary>
        private static void ProcessLeaderboardResult(Action<XLeaderboardTable> callback, XblLeaderboardResult xblLeaderboardResult, ILeaderboard leaderboard)
        {
            try
            {
                if (xblLeaderboardResult is null)
                {
                    XConsole.LogWarning(typeof(XLeaderboardsService), $"The leaderboard table that has been received is null.");
                    callback?.Invoke(null);
                    return;
                }

                XConsole.Log(typeof(XLeaderboardsService), $"Leaderboard table has been received. Processing entries... :: {XUtils.TryJsonSerialize(xblLeaderboardResult)}");

                XLeaderboardTable table = new XLeaderboardTable(xblLeaderboardResult, leaderboard);
                callback?.Invoke(table);
            }
            catch (Exception exception)
            {
                XConsole.LogException(typeof(XLeaderboardsService), "Unable to process the leaderboard result.", exception);
                callback?.Invoke(null);
            }
        }

        /// <summary>
        /// Returns true when the caller must abort; in that case the callback has already been
        /// invoked with null. On a false return, both out values are set.
        /// </summary>
        private static bool PrepareLeaderboardsQuery(string leaderboardName, XLeaderboardOptions options, Action<XLeaderboardTable> callback, out XblLeaderboardQuery query, out ILeaderboard leaderboard)
        {
            // Out parameters must be assigned before the early returns below.
            query = default;
            leaderboard = default;

            try
            {
                XConsole.Log(typeof(XLeaderboardsService), $"Loading leaderboard {leaderboardName}...");

                if (!TryLoadLeaderboardConfig(leaderboardName, out leaderboard))
                {
                    callback?.Invoke(null);
                    return true;
                }

                 // CreateQuery can throw for an unknown leaderboard type. The catch below turns
                 // that into a null callback.
                 query = CreateQuery(options, leaderboard);
            }
            catch (Exception exception)
            {
                XConsole.LogException(typeof(XLeaderboardsService), $"Unable to prepare the leaderboard request.", exception);
                callback?.Invoke(null);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Paging path: it skips the configuration lookup and table wrapping, and only logs the
        /// query before running it.
        /// </summary>
        internal static IEnumerator LoadNext(XblLeaderboardQuery nextQuery, Action<XblLeaderboardResult> callback)
        {
            XConsole.Log(typeof(XLeaderboardsService), $"Loading next entries for leaderboard {nextQuery.LeaderboardName}. :: {XUtils.TryJsonSerialize(nextQuery)}");

            yield return LoadInternal(nextQuery, callback);
        }

        /// <summary>
        /// The user context is read when the coroutine starts. The callback is invoked after the
        /// wait even when no result arrived, so it can receive null.
        /// </summary>
        private static IEnumerator LoadInternal(XblLeaderboardQuery query, Action<XblLeaderboardResult> callback)
        {
            XblContextHandle        context = XUserService.CurrentUser.UserContext;
            XblLeaderboardResult    result = null;

            // The XBL completion's hresult and value are forwarded to resolve. ExecuteAsync
            // decides what reaches the setter and uses the message on failure.
            yield return XAPI.ExecuteAsync<XblLeaderboardResult>(
                (resolve) => XBL.XblLeaderboardGetLeaderboardAsync(context, query, (hr, r) => resolve(hr, r)),
                (x) => result = x,
                $"Unable to fetch the leaderboard."
            );

            callback?.Invoke(result);
        }

        /// <summary>
        /// Unlike Find, LeaderboardsSettings is dereferenced without a null check. Missing settings
        /// therefore throw, and that exception is caught by PrepareLeaderboardsQuery.
        /// </summary>
        private static bool TryLoadLeaderboardConfig(string leaderboardName, out ILeaderboard leaderboardConfig)
        {
            leaderboardConfig = XPlatformService.Resources.LeaderboardsSettings.Leaderboards
                ?.FirstOrDefault(x => x.Name.Equals(leaderboardName, StringComparison.InvariantCultureIgnoreCase));

            if (leaderboardConfig is null)
                XConsole.LogError(typeof(XLeaderboardsService), $"Leaderboard with name {leaderboardName} could not be found.");

            return leaderboardConfig != null;
        }

        private static XblLeaderboardQuery CreateQuery(XLeaderboardOptions runtimeSettings, ILeaderboard leaderboardConfiguration)
        {
            // Each setting uses the runtime option when present and falls back to the configured
            // default otherwise. For example, null options give every default.
            bool aroundUser = runtimeSettings?.AroundUser ?? leaderboardConfiguration.DefaultAroundUser;
            // A XUID of 0 means the query is not centred on the current user.
            ulong xuid = aroundUser ? XUserService.CurrentUser.XUID : 0ul;
            string scid = XPlatformService.Resources.XboxLiveSettings.SCID;
            XLeaderboardType type = runtimeSettings?.Type ?? leaderboardConfiguration.DefaultLeaderboardType;
            XLeaderboardSortOrder sortOrder = runtimeSettings?.Order ?? leaderboardConfiguration.DefaultOrder;
            uint maxItems = runtimeSettings?.MaxItems ?? leaderboardConfiguration.DefaultMaxItems;
            // There is no configured default for another user's XUID, so it falls back to 0
            // (none).
            ulong aroundOtherUserXuid = runtimeSettings?.AroundOtherUserXuid ?? 0;
            int aroundRank = runtimeSettings?.AroundRank ?? leaderboardConfiguration.DefaultAroundRank;
            string[] additionalColumns = runtimeSettings?.AdditionalColumns ?? leaderboardConfiguration.DefaultAdditionalColumns;

            // Maps the leaderboard scope to a social group: global has no group, friends maps to
            // People, favourites to Favorites.
            XblSocialGroupType group = type switch
            {
                XLeaderboardType.Global => XblSocialGroupType.None,
                XLeaderboardType.Friends => XblSocialGroupType.People,
                XLeaderboardType.FavouriteFriends => XblSocialGroupType.Favorites,
                _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
            };

            // The current user takes precedence over another target user, which is cleared.
            if (aroundUser && aroundOtherUserXuid != 0)
            {
                XConsole.LogWarning(typeof(XLeaderboardsService), "Leaderboard Query is configured to display results around the player but a targeted xbox user was provided. The leaderboard can't display the current user as target and other user at the same time. Proceeding with the current user as target.");
                aroundOtherUserXuid = 0;
            }
            // Centring on the user also overrides a requested rank. For example, AroundUser true
            // with AroundRank 5 resets the rank to -1, which is sent as 0.
            if (aroundUser && aroundRank > 0)
            {
                XConsole.LogWarning(typeof(XLeaderboardsService), "Leaderboard Query is configured to display results around the player but a targeted rank was provided. The leaderboard can't display the current user as target and a specific rank at the same time. Proceeding with the current user as target.");
                aroundRank = -1;
            }

            // This anonymous object is only serialized to the log and does not feed the query.
            XConsole.Log(typeof(XLeaderboardsService), "Building leaderboard query. :: Query " + XUtils.TryJsonSerialize(new
            {
                XUID = xuid,
                SCID = scid,
                LeaderboardName = leaderboardConfiguration.Name,
                StatisticName = leaderboardConfiguration.Statistic.Name,
                SortQuery = group,
                SortOrder = sortOrder,
                MaxItems = maxItems,
                AroundOtherUserXuid = aroundOtherUserXuid,
                AroundRank = (uint) (aroundRank == -1 ? 0 : aroundRank),
                SkipResultToAroundRank = additionalColumns,
                QueryType = XblLeaderboardQueryType.StandardLeaderboard,
            }, global::Newtonsoft.Json.Formatting.None));

            XblLeaderboardQuery query = default;

            // Create fills the query through the ref argument. Sort order is converted to the XBL
            // enum, and the -1 sentinel for rank becomes 0.
            XblLeaderboardQuery.Create(xuid, scid, leaderboardConfiguration.Name, leaderboardConfiguration.Statistic.Name, group,
                additionalColumns,
                sortOrder.ToXblLeaderboardSortOrder(),
                maxItems,
                aroundOtherUserXuid,
                (uint) (aroundRank == -1 ? 0 : aroundRank),
                null,
                XblLeaderboardQueryType.StandardLeaderboard,
                ref query);

            return query;
        }
    }
}
