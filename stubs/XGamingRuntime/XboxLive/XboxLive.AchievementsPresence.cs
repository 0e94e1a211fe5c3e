// Stand-in for Xbox Live: not the real service. Achievements (the title's achievements come from the
// stand-in's settings; each user's progress is kept, 100 unlocks; reading them fails while the network is
// down, as XboxHost.SetConnectivity(false) makes it) and rich presence (each user's presence id, reported
// back as the title record's presence string).
namespace Unity.XGamingRuntime
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Achievement progress and presence live in two in-process dictionaries guarded by the shared
    /// Gate lock. Each async call hands its result to Done, so the completion runs only when the
    /// task queue is dispatched. Achievement reads rebuild each entry from the title's settings
    /// plus the stored progress. A presence read builds at most one device record from the stored
    /// presence id.
    /// </summary>
    public enum XblAchievementType { Unknown, All, Persistent, Challenge }

    public enum XblAchievementOrderBy { DefaultOrder, TitleId, UnlockTime }

    public enum XblAchievementProgressState { Unknown, Achieved, NotStarted, InProgress }

    /// <summary>An achievement of the title as a user sees it.</summary>
    public sealed class XblAchievement
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public XblAchievementProgressState ProgressState { get; set; }
        internal DateTime? UnlockTime { get; set; }
    }

    public sealed class XblAchievementsResultHandle
    {
        internal XblAchievementsResultHandle(XblAchievement[] achievements) { Achievements = achievements; }
        internal XblAchievement[] Achievements { get; }
        internal bool Closed;
    }

    /// <summary>The presence ids to set: the title's SCID, the presence string's id and its token ids.</summary>
    public sealed class XblPresenceRichPresenceIds
    {
        public string Scid { get; private set; }
        public string PresenceId { get; private set; }
        public string[] PresenceTokenIds { get; private set; }

        public static int Create(string scid, string presenceId, string[] presenceTokenIds, out XblPresenceRichPresenceIds richPresenceIds)
        {
            richPresenceIds = null;
            if (string.IsNullOrWhiteSpace(scid) || string.IsNullOrWhiteSpace(presenceId)) return HR.E_INVALIDARG;
            richPresenceIds = new XblPresenceRichPresenceIds
            {
                Scid = scid, PresenceId = presenceId, PresenceTokenIds = presenceTokenIds?.ToArray() ?? new string[0],
            };
            return HR.S_OK;
        }
    }

    public sealed class XblPresenceTitleRecord
    {
        public uint TitleId { get; set; }
        public string TitleName { get; set; }
        public bool IsTitleActive { get; set; }
        /// <summary>The stand-in has no presence strings: this is the presence id that was set.</summary>
        public string RichPresenceString { get; set; }
        public DateTime LastModified { get; set; }
    }

    public sealed class XblPresenceDeviceRecord
    {
        public XblPresenceTitleRecord[] TitleRecords { get; set; }
    }

    public sealed class XblPresenceRecordHandle
    {
        internal XblPresenceRecordHandle(ulong xuid, XblPresenceDeviceRecord[] devices) { Xuid = xuid; Devices = devices; }
        internal ulong Xuid { get; }
        internal XblPresenceDeviceRecord[] Devices { get; }
        internal bool Closed;
    }

    public static partial class SDK
    {
        public static partial class XBL
        {
            /// <summary>Each user's progress per achievement id, with the unlock time once at 100.</summary>
            internal static readonly Dictionary<(ulong Xuid, string Id), (uint Progress, DateTime? Unlocked)> AchievementProgress =
                new Dictionary<(ulong, string), (uint, DateTime?)>();

            /// <summary>Each user's presence: the presence id set, and whether the user is active in the title.</summary>
            internal static readonly Dictionary<ulong, (string PresenceId, bool Active, DateTime When)> Presence =
                new Dictionary<ulong, (string, bool, DateTime)>();

            internal static XblAchievement ReadAchievement(ulong xuid, XboxTitleAchievement achievement)
            {
                AchievementProgress.TryGetValue((xuid, achievement.Id), out var p);
                return new XblAchievement
                {
                    Id = achievement.Id,
                    Name = achievement.Name,
                    UnlockTime = p.Unlocked,
                    ProgressState = p.Progress >= 100 ? XblAchievementProgressState.Achieved
                        : p.Progress > 0 ? XblAchievementProgressState.InProgress : XblAchievementProgressState.NotStarted,
                };
            }

            /// <summary>
            /// The titleId and type arguments are ignored here, and XblAchievementOrderBy.TitleId
            /// keeps the settings' order, whereas the real service filters by title and achievement
            /// type; maxItems 0 takes every remaining item.
            /// </summary>
            public static void XblAchievementsGetAchievementsForTitleIdAsync(XblContextHandle context, ulong xboxUserId, uint titleId,
                XblAchievementType type, bool unlockedOnly, XblAchievementOrderBy orderBy, uint skipItems, uint maxItems,
                Action<int, XblAchievementsResultHandle> completion)
            {
                if (context == null || !Online)
                {
                    var failure = context == null ? HR.E_INVALIDARG : HR.E_NETWORK_UNREACHABLE;
                    Done(() => completion(failure, null));
                    return;
                }

                XblAchievement[] list;
                lock (Gate)
                {
                    IEnumerable<XblAchievement> all = XboxHost.Settings.Achievements.Select(a => ReadAchievement(xboxUserId, a));
                    if (unlockedOnly) all = all.Where(a => a.ProgressState == XblAchievementProgressState.Achieved);
                    // Unlocked achievements come first, newest first; ones never unlocked sort as
                    // DateTime.MinValue and fall to the end.
                    if (orderBy == XblAchievementOrderBy.UnlockTime) all = all.OrderByDescending(a => a.UnlockTime ?? DateTime.MinValue);
                    list = all.Skip((int)Math.Min(skipItems, int.MaxValue)).Take((int)Math.Min(maxItems == 0 ? uint.MaxValue : maxItems, int.MaxValue)).ToArray();
                }
                var handle = new XblAchievementsResultHandle(list);
                Done(() => completion(HR.S_OK, handle));
            }

            public static int XblAchievementsResultGetAchievements(XblAchievementsResultHandle handle, out XblAchievement[] achievements)
            {
                achievements = null;
                if (handle == null || handle.Closed) return HR.E_INVALIDARG;
                achievements = handle.Achievements.ToArray();
                return HR.S_OK;
            }

            public static void XblAchievementsResultCloseHandle(XblAchievementsResultHandle handle)
            {
                if (handle != null) handle.Closed = true;
            }

            /// <summary>Raises the user's progress of an achievement (it never goes down); 100 unlocks it.</summary>
            public static void XblAchievementsUpdateAchievementAsync(XblContextHandle context, ulong xboxUserId, string achievementId,
                uint percentComplete, Action<int> completion)
            {
                int hr = UpdateAchievement(context == null ? 0 : xboxUserId, achievementId, percentComplete);
                Done(() => completion(hr));
            }

            internal static int UpdateAchievement(ulong xuid, string achievementId, uint percentComplete)
            {
                if (xuid == 0 || string.IsNullOrEmpty(achievementId) || percentComplete > 100) return HR.E_INVALIDARG;
                lock (Gate)
                {
                    if (XboxHost.Settings.Achievements.All(a => a.Id != achievementId)) return HR.HTTP_E_STATUS_NOT_FOUND;
                    AchievementProgress.TryGetValue((xuid, achievementId), out var p);
                    if (percentComplete > p.Progress)
                        AchievementProgress[(xuid, achievementId)] = (percentComplete, percentComplete == 100 ? DateTime.UtcNow : (DateTime?)null);
                }
                return HR.S_OK;
            }

            public static void XblPresenceSetPresenceAsync(XblContextHandle context, bool isUserActiveInTitle,
                XblPresenceRichPresenceIds richPresenceIds, Action<int> completion)
            {
                int hr = HR.E_INVALIDARG;
                if (context != null)
                {
                    lock (Gate)
                    {
                        Presence.TryGetValue(context.Xuid, out var current);
                        Presence[context.Xuid] = (richPresenceIds?.PresenceId ?? current.PresenceId, isUserActiveInTitle, DateTime.UtcNow);
                    }
                    hr = HR.S_OK;
                }
                Done(() => completion(hr));
            }

            /// <summary>A user's presence: one device with this title's record when the user has set a presence.</summary>
            public static void XblPresenceGetPresenceAsync(XblContextHandle context, ulong xboxUserId, Action<int, XblPresenceRecordHandle> completion)
            {
                if (context == null)
                {
                    Done(() => completion(HR.E_INVALIDARG, null));
                    return;
                }

                XblPresenceDeviceRecord[] devices;
                lock (Gate)
                {
                    devices = Presence.TryGetValue(xboxUserId, out var p) && p.PresenceId != null
                        ? new[]
                        {
                            new XblPresenceDeviceRecord
                            {
                                TitleRecords = new[]
                                {
                                    new XblPresenceTitleRecord
                                    {
                                        TitleId = XboxHost.Settings.TitleId, TitleName = XboxHost.Settings.TitleName,
                                        IsTitleActive = p.Active, RichPresenceString = p.PresenceId, LastModified = p.When,
                                    },
                                },
                            },
                        }
                        : new XblPresenceDeviceRecord[0];
                }
                var handle = new XblPresenceRecordHandle(xboxUserId, devices);
                Done(() => completion(HR.S_OK, handle));
            }

            public static int XblPresenceRecordGetDeviceRecords(XblPresenceRecordHandle handle, ref XblPresenceDeviceRecord[] deviceRecords)
            {
                if (handle == null || handle.Closed) return HR.E_INVALIDARG;
                deviceRecords = handle.Devices.ToArray();
                return HR.S_OK;
            }

            public static void XblPresenceRecordCloseHandle(XblPresenceRecordHandle handle)
            {
                if (handle != null) handle.Closed = true;
            }
        }
    }
}
