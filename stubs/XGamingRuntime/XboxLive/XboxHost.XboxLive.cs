// Stand-in for Xbox Live: not the real service. The host side of the Xbox Live part: what another player
// does (writes a statistic, makes, joins, leaves or closes a session, makes an invite handle), and reads of
// the stand-in's state, for tests and the example.
namespace Unity.XGamingRuntime
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Newtonsoft.Json.Linq;

    public static partial class XboxHost
    {
        private static XblMultiplayerSessionReference FindSessionReference(string sessionName)
        {
            lock (SDK.XBL.Gate)
                return SDK.XBL.Sessions.Values.FirstOrDefault(s => string.Equals(s.Reference.SessionName, sessionName, StringComparison.OrdinalIgnoreCase))
                    ?.Reference.Copy() ?? throw new ArgumentException($"No session named '{sessionName}'.", nameof(sessionName));
        }

        private static XboxUser RequireUser(ulong xuid) =>
            FindUser(xuid) ?? throw new ArgumentException($"No user with XUID {xuid} in the settings.", nameof(xuid));

        /// <summary>
        /// A user's statistic is written (by another player's game, or another device): a number, text or true/false.
        /// Tracked statistics raise the change handlers on the next task queue dispatch.
        /// </summary>
        public static void SetStatistic(ulong xuid, string name, object value)
        {
            RequireUser(xuid);
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("A statistic needs a name.", nameof(name));
            if (!SDK.XBL.WriteStatistic(xuid, name, value == null ? null : JToken.FromObject(value)))
                throw new ArgumentException("A statistic holds a number, a text or true/false.", nameof(value));
        }

        /// <summary>A user's statistic as Xbox Live keeps it, or null.</summary>
        public static XblStatistic GetStatistic(ulong xuid, string name) => SDK.XBL.FindStatistic(xuid, name);

        /// <summary>A user's progress (0 to 100) of one of the title's achievements.</summary>
        public static uint GetAchievementProgress(ulong xuid, string achievementId)
        {
            lock (SDK.XBL.Gate)
                return SDK.XBL.AchievementProgress.TryGetValue((xuid, achievementId), out var p) ? p.Progress : 0;
        }

        /// <summary>Another device of the user raises an achievement's progress (100 unlocks).</summary>
        public static void SetAchievementProgress(ulong xuid, string achievementId, uint percentComplete)
        {
            var hr = SDK.XBL.UpdateAchievement(RequireUser(xuid).Xuid, achievementId, percentComplete);
            if (hr != HR.S_OK) throw new ArgumentException($"Cannot set achievement '{achievementId}' (0x{hr:x8}).");
        }

        /// <summary>The presence id the user set last, or null.</summary>
        public static string GetPresence(ulong xuid)
        {
            lock (SDK.XBL.Gate) return SDK.XBL.Presence.TryGetValue(xuid, out var p) ? p.PresenceId : null;
        }

        /// <summary>
        /// Another player makes a session and joins it: the session's name (a new GUID when none is given). The SCID
        /// defaults to the one Xbox Live was initialized with. With searchable, the session gets a search handle with
        /// the tags; use FindSearchHandleId for its id.
        /// </summary>
        public static string CreateSession(ulong xuid, string template, string sessionName = null, uint maxMembers = 8,
            string[] keywords = null, bool searchable = false, string[] tags = null, string scid = null)
        {
            RequireUser(xuid);
            scid ??= SDK.XBL.Scid ?? throw new InvalidOperationException("Xbox Live is not initialized: give the SCID.");
            sessionName ??= Guid.NewGuid().ToString();
            var handle = SDK.XBL.XblMultiplayerSessionCreateHandle(xuid,
                SDK.XBL.XblMultiplayerSessionReferenceCreate(scid, template, sessionName),
                new XblMultiplayerSessionInitArgs { MaxMembersInSession = maxMembers, Visibility = XblMultiplayerSessionVisibility.Open, InitiatorXuids = new[] { xuid } });
            SDK.XBL.XblMultiplayerSessionJoin(handle, null, true, true);
            SDK.XBL.XblMultiplayerSessionCurrentUserSetSecureDeviceAddressBase64(handle, Convert.ToBase64String(BitConverter.GetBytes(xuid)));
            if (keywords != null) SDK.XBL.XblMultiplayerSessionPropertiesSetKeywords(handle, keywords);
            Check(SDK.XBL.WriteSession(xuid, handle, XblMultiplayerSessionWriteMode.CreateNew, out var written, new List<Action>()), "create the session");
            if (searchable)
                Check(SDK.XBL.CreateSearchHandle(xuid, written.State.Reference, tags, null, null, out _), "make the search handle");
            return sessionName;
        }

        /// <summary>Another player joins a session: S_OK, or the write's failure (403 closed or full, 404 missing).</summary>
        public static int JoinSession(ulong xuid, string sessionName) =>
            ChangeSession(xuid, sessionName, h =>
            {
                SDK.XBL.XblMultiplayerSessionJoin(h, null, true, true);
                SDK.XBL.XblMultiplayerSessionCurrentUserSetSecureDeviceAddressBase64(h, Convert.ToBase64String(BitConverter.GetBytes(xuid)));
            });

        /// <summary>Another player leaves a session (the directory drops it when nobody is left).</summary>
        public static int LeaveSession(ulong xuid, string sessionName) =>
            ChangeSession(xuid, sessionName, h => SDK.XBL.XblMultiplayerSessionLeave(h));

        /// <summary>The session's host closes it (or opens it again): nobody can join while it is closed.</summary>
        public static int CloseSession(ulong xuid, string sessionName, bool closed = true) =>
            ChangeSession(xuid, sessionName, h => SDK.XBL.XblMultiplayerSessionSetClosed(h, closed));

        private static int ChangeSession(ulong xuid, string sessionName, Action<XblMultiplayerSessionHandle> change)
        {
            RequireUser(xuid);
            var handle = GetSessionHandle(xuid, sessionName);
            change(handle);
            var notifications = new List<Action>();
            var hr = SDK.XBL.WriteSession(xuid, handle, XblMultiplayerSessionWriteMode.UpdateExisting, out _, notifications);
            notifications.ForEach(Complete);
            return hr;
        }

        /// <summary>A copy of a session as the user sees it, to read with the SDK.XBL accessors.</summary>
        public static XblMultiplayerSessionHandle GetSessionHandle(ulong xuid, string sessionName)
        {
            var reference = FindSessionReference(sessionName);
            lock (SDK.XBL.Gate) return SDK.XBL.Snapshot(SDK.XBL.FindSession(reference), xuid);
        }

        /// <summary>
        /// A session handle id for an invite to the session: an invite URI carries it as "handle=&lt;id&gt;", and the
        /// game loads the session with XblMultiplayerGetSessionByHandleAsync.
        /// </summary>
        public static string CreateInviteHandle(string sessionName)
        {
            var reference = FindSessionReference(sessionName);
            var id = Guid.NewGuid().ToString();
            lock (SDK.XBL.Gate) SDK.XBL.SessionHandleIds[id] = reference;
            return id;
        }

        /// <summary>The id of the session's search handle, or null when it has none.</summary>
        public static string FindSearchHandleId(string sessionName)
        {
            lock (SDK.XBL.Gate)
                return SDK.XBL.SearchHandles.FirstOrDefault(h => string.Equals(h.Reference.SessionName, sessionName, StringComparison.OrdinalIgnoreCase))?.Id;
        }

        /// <summary>The session set as the user's activity, or null.</summary>
        public static XblMultiplayerSessionReference GetActivity(ulong xuid)
        {
            lock (SDK.XBL.Gate) return SDK.XBL.Activities.TryGetValue(xuid, out var r) ? r.Copy() : null;
        }

        /// <summary>The user's recent players as flushed, oldest first.</summary>
        public static IReadOnlyList<XblMultiplayerActivityRecentPlayerUpdate> GetRecentPlayers(ulong xuid)
        {
            lock (SDK.XBL.Gate)
                return SDK.XBL.RecentPlayers.TryGetValue(xuid, out var list) ? list.ToArray() : new XblMultiplayerActivityRecentPlayerUpdate[0];
        }

        private static void Check(int hr, string what)
        {
            if (hr != HR.S_OK) throw new InvalidOperationException($"Could not {what} (0x{hr:x8}).");
        }
    }
}
