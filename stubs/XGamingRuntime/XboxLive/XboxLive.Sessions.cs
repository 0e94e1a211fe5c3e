// Stand-in for Xbox Live: not the real service. Multiplayer sessions: a session directory keyed by
// reference (SCID, template, name). A handle is a local copy of a session that the calls change; writing
// it sends its changes (the current user's join or leave, secure device address, properties) to the
// directory, which counts each change, tells the subscribed members, and hands back a fresh copy.
// A write that would join a closed or full session fails with HTTP 403, one that updates a missing
// session with 404, CreateNew of an existing session (or a stale synchronized update) with 412.
// The stand-in has no social graph: join and read restrictions are kept and reported, not enforced.
namespace Unity.XGamingRuntime
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public enum XblMultiplayerSessionRestriction { Unknown, None, Local, Followed }

    public enum XblMultiplayerSessionVisibility { Unknown, Any, PrivateSession, Visible, Full, Open }

    public enum XblMultiplayerSessionWriteMode { CreateNew, UpdateExisting, UpdateOrCreateNew, SynchronizedUpdate }

    /// <summary>What differs between two copies of a session; also what a change subscription asks for.</summary>
    [Flags]
    public enum XblMultiplayerSessionChangeTypes
    {
        None = 0,
        MemberListChange = 1,
        MemberStatusChange = 2,
        HostDeviceTokenChange = 4,
        SessionJoinabilityChange = 8,
        SessionPropertyChange = 16,
    }

    public sealed class XblDeviceToken
    {
        public string Value { get; set; }
    }

    public sealed class XblMultiplayerSessionReference
    {
        public string Scid { get; set; }
        public string SessionTemplateName { get; set; }
        public string SessionName { get; set; }

        internal string Key => $"{Scid}|{SessionTemplateName}|{SessionName}".ToLowerInvariant();
        internal XblMultiplayerSessionReference Copy() => (XblMultiplayerSessionReference)MemberwiseClone();
    }

    public sealed class XblMultiplayerSessionInitArgs
    {
        public uint MaxMembersInSession { get; set; }
        public XblMultiplayerSessionVisibility Visibility { get; set; }
        public ulong[] InitiatorXuids { get; set; }
    }

    public sealed class XblMultiplayerSessionConstants
    {
        public uint MaxMembersInSession { get; set; }
        public XblMultiplayerSessionVisibility Visibility { get; set; }
        public ulong[] InitiatorXuids { get; set; }
    }

    public sealed class XblMultiplayerSessionProperties
    {
        public string[] Keywords { get; set; }
        public XblMultiplayerSessionRestriction JoinRestriction { get; set; }
        public XblMultiplayerSessionRestriction ReadRestriction { get; set; }
        public bool Closed { get; set; }
        public XblDeviceToken HostDeviceToken { get; set; }
    }

    public sealed class XblMultiplayerSessionMember
    {
        public ulong Xuid { get; set; }
        public string Gamertag { get; set; }
        /// <summary>True for the member whose handle this was read from.</summary>
        public bool IsCurrentUser { get; set; }
        public string SecureDeviceAddressBase64 { get; set; }
        /// <summary>The member's device, from its secure device address; null until the address is set.</summary>
        public XblDeviceToken DeviceToken { get; set; }
    }

    public sealed class XblMultiplayerSessionChangeEventArgs
    {
        public XblMultiplayerSessionReference SessionReference { get; set; }
        public string Branch { get; set; }
        public ulong ChangeNumber { get; set; }
    }

    /// <summary>A session query's fields (the package only prints them).</summary>
    public sealed class XblMultiplayerSessionQuery
    {
        public string Scid { get; set; }
        public uint MaxItems { get; set; }
        public bool IncludePrivateSessions { get; set; }
        public bool IncludeReservations { get; set; }
        public bool IncludeInactiveSessions { get; set; }
        public ulong[] XuidFilters { get; set; }
        public string KeywordFilter { get; set; }
        public string SessionTemplateNameFilter { get; set; }
        public XblMultiplayerSessionVisibility VisibilityFilter { get; set; }
        public uint ContractVersionFilter { get; set; }
    }

    /// <summary>A session as the directory keeps it.</summary>
    internal sealed class XblSessionState
    {
        internal XblMultiplayerSessionReference Reference;
        internal List<(ulong Xuid, string Address)> Members = new List<(ulong, string)>();
        internal List<string> Keywords = new List<string>();
        internal XblMultiplayerSessionRestriction JoinRestriction = XblMultiplayerSessionRestriction.None;
        internal XblMultiplayerSessionRestriction ReadRestriction = XblMultiplayerSessionRestriction.None;
        internal bool Closed;
        internal string HostDeviceToken;
        internal uint MaxMembers;
        internal XblMultiplayerSessionVisibility Visibility;
        internal ulong[] Initiators = new ulong[0];
        internal ulong ChangeNumber;
        internal DateTime Created = DateTime.UtcNow;
        internal string Branch = Guid.NewGuid().ToString();
        internal Dictionary<ulong, XblMultiplayerSessionChangeTypes> Subscriptions = new Dictionary<ulong, XblMultiplayerSessionChangeTypes>();

        internal XblSessionState Clone()
        {
            var c = (XblSessionState)MemberwiseClone();
            c.Reference = Reference.Copy();
            c.Members = Members.ToList();
            c.Keywords = Keywords.ToList();
            c.Subscriptions = new Dictionary<ulong, XblMultiplayerSessionChangeTypes>(Subscriptions);
            return c;
        }

        internal bool HasMember(ulong xuid) => Members.Any(m => m.Xuid == xuid);
    }

    /// <summary>A local copy of a session: read it, change it, and write it back.</summary>
    public sealed class XblMultiplayerSessionHandle
    {
        [Flags]
        internal enum Pending { None = 0, Keywords = 1, JoinRestriction = 2, ReadRestriction = 4, Closed = 8, HostDeviceToken = 16, Address = 32, All = 63 }

        internal XblMultiplayerSessionHandle(ulong owner, XblSessionState state) { Owner = owner; State = state; }

        internal ulong Owner { get; }
        internal XblSessionState State { get; }
        internal Pending Changes;
        internal bool JoinPending;
        internal bool LeavePending;
        internal bool IsClosedHandle;

        public override string ToString() => $"XblMultiplayerSessionHandle({State.Reference.SessionName}, #{State.ChangeNumber})";
    }

    public static partial class SDK
    {
        public static partial class XBL
        {
            internal static readonly Dictionary<string, XblSessionState> Sessions = new Dictionary<string, XblSessionState>();

            /// <summary>Session handle ids (search handles and invite handles) to the session they point to.</summary>
            internal static readonly Dictionary<string, XblMultiplayerSessionReference> SessionHandleIds =
                new Dictionary<string, XblMultiplayerSessionReference>(StringComparer.OrdinalIgnoreCase);

            private static bool Usable(XblMultiplayerSessionHandle handle) => handle != null && !handle.IsClosedHandle;

            internal static XblMultiplayerSessionHandle Snapshot(XblSessionState state, ulong owner) =>
                new XblMultiplayerSessionHandle(owner, state.Clone());

            internal static XblSessionState FindSession(XblMultiplayerSessionReference reference)
            {
                lock (Gate) return reference != null && Sessions.TryGetValue(reference.Key, out var s) ? s : null;
            }

            public static XblMultiplayerSessionReference XblMultiplayerSessionReferenceCreate(string scid, string sessionTemplateName, string sessionName) =>
                new XblMultiplayerSessionReference { Scid = scid, SessionTemplateName = sessionTemplateName, SessionName = sessionName };

            /// <summary>A new local session (nothing is in the directory until it is written with CreateNew).</summary>
            public static XblMultiplayerSessionHandle XblMultiplayerSessionCreateHandle(ulong xboxUserId,
                XblMultiplayerSessionReference sessionReference, XblMultiplayerSessionInitArgs initArgs)
            {
                if (sessionReference == null) return null;
                var state = new XblSessionState
                {
                    Reference = sessionReference.Copy(),
                    MaxMembers = initArgs?.MaxMembersInSession ?? 0,
                    Visibility = initArgs?.Visibility ?? XblMultiplayerSessionVisibility.Open,
                    Initiators = initArgs?.InitiatorXuids?.ToArray() ?? new ulong[0],
                };
                return new XblMultiplayerSessionHandle(xboxUserId, state);
            }

            /// <summary>
            /// Closing only marks the handle, so any later call given it returns E_INVALIDARG or
            /// null while its copy of the session stays readable through the object; the GDK call
            /// instead releases the caller's reference to the handle.
            /// </summary>
            public static void XblMultiplayerSessionCloseHandle(XblMultiplayerSessionHandle handle)
            {
                if (handle != null) handle.IsClosedHandle = true;
            }

            public static XblMultiplayerSessionReference XblMultiplayerSessionSessionReference(XblMultiplayerSessionHandle handle) =>
                Usable(handle) ? handle.State.Reference.Copy() : null;

            public static XblMultiplayerSessionProperties XblMultiplayerSessionSessionProperties(XblMultiplayerSessionHandle handle)
            {
                if (!Usable(handle)) return null;
                var s = handle.State;
                return new XblMultiplayerSessionProperties
                {
                    Keywords = s.Keywords.ToArray(),
                    JoinRestriction = s.JoinRestriction,
                    ReadRestriction = s.ReadRestriction,
                    Closed = s.Closed,
                    HostDeviceToken = s.HostDeviceToken == null ? null : new XblDeviceToken { Value = s.HostDeviceToken },
                };
            }

            public static XblMultiplayerSessionConstants XblMultiplayerSessionSessionConstants(XblMultiplayerSessionHandle handle) =>
                !Usable(handle) ? null : new XblMultiplayerSessionConstants
                {
                    MaxMembersInSession = handle.State.MaxMembers,
                    Visibility = handle.State.Visibility,
                    InitiatorXuids = handle.State.Initiators.ToArray(),
                };

            public static int XblMultiplayerSessionMembers(XblMultiplayerSessionHandle handle, ref XblMultiplayerSessionMember[] members)
            {
                if (!Usable(handle)) return HR.E_INVALIDARG;
                members = handle.State.Members.Select(m => new XblMultiplayerSessionMember
                {
                    Xuid = m.Xuid,
                    Gamertag = XboxHost.FindUser(m.Xuid)?.Gamertag,
                    IsCurrentUser = m.Xuid == handle.Owner,
                    SecureDeviceAddressBase64 = m.Address,
                    DeviceToken = m.Address == null ? null : new XblDeviceToken { Value = m.Address },
                }).ToArray();
                return HR.S_OK;
            }

            /// <summary>Adds the handle's user to the local copy; the write decides whether the join is allowed.</summary>
            public static int XblMultiplayerSessionJoin(XblMultiplayerSessionHandle handle, string memberCustomConstantsJson,
                bool initializeRequested, bool joinWithActiveStatus)
            {
                // The custom constants JSON, the initialize request and the active-status flag are
                // all ignored here, so a joined member reads back with none of them; the GDK join
                // records them on the new member for the next write to send.
                if (!Usable(handle)) return HR.E_INVALIDARG;
                if (handle.State.HasMember(handle.Owner)) return HR.E_NOT_VALID_STATE;
                handle.State.Members.Add((handle.Owner, null));
                handle.JoinPending = true;
                handle.LeavePending = false;
                return HR.S_OK;
            }

            public static int XblMultiplayerSessionLeave(XblMultiplayerSessionHandle handle)
            {
                if (!Usable(handle)) return HR.E_INVALIDARG;
                if (!handle.State.HasMember(handle.Owner)) return HR.E_NOT_VALID_STATE;
                handle.State.Members.RemoveAll(m => m.Xuid == handle.Owner);
                handle.LeavePending = !handle.JoinPending;
                handle.JoinPending = false;
                return HR.S_OK;
            }

            public static int XblMultiplayerSessionCurrentUserSetSecureDeviceAddressBase64(XblMultiplayerSessionHandle handle, string value)
            {
                if (!Usable(handle) || string.IsNullOrEmpty(value)) return HR.E_INVALIDARG;
                var i = handle.State.Members.FindIndex(m => m.Xuid == handle.Owner);
                if (i < 0) return HR.E_NOT_VALID_STATE;
                handle.State.Members[i] = (handle.Owner, value);
                handle.Changes |= XblMultiplayerSessionHandle.Pending.Address;
                return HR.S_OK;
            }

            public static int XblMultiplayerSessionSetClosed(XblMultiplayerSessionHandle handle, bool closed)
            {
                if (!Usable(handle)) return HR.E_INVALIDARG;
                handle.State.Closed = closed;
                handle.Changes |= XblMultiplayerSessionHandle.Pending.Closed;
                return HR.S_OK;
            }

            public static int XblMultiplayerSessionSetHostDeviceToken(XblMultiplayerSessionHandle handle, XblDeviceToken hostDeviceToken)
            {
                if (!Usable(handle)) return HR.E_INVALIDARG;
                handle.State.HostDeviceToken = hostDeviceToken?.Value;
                handle.Changes |= XblMultiplayerSessionHandle.Pending.HostDeviceToken;
                return HR.S_OK;
            }

            public static int XblMultiplayerSessionPropertiesSetKeywords(XblMultiplayerSessionHandle handle, string[] keywords)
            {
                if (!Usable(handle)) return HR.E_INVALIDARG;
                handle.State.Keywords = keywords?.ToList() ?? new List<string>();
                handle.Changes |= XblMultiplayerSessionHandle.Pending.Keywords;
                return HR.S_OK;
            }

            public static int XblMultiplayerSessionPropertiesSetJoinRestriction(XblMultiplayerSessionHandle handle, XblMultiplayerSessionRestriction joinRestriction)
            {
                if (!Usable(handle)) return HR.E_INVALIDARG;
                handle.State.JoinRestriction = joinRestriction;
                handle.Changes |= XblMultiplayerSessionHandle.Pending.JoinRestriction;
                return HR.S_OK;
            }

            public static int XblMultiplayerSessionPropertiesSetReadRestriction(XblMultiplayerSessionHandle handle, XblMultiplayerSessionRestriction readRestriction)
            {
                if (!Usable(handle)) return HR.E_INVALIDARG;
                handle.State.ReadRestriction = readRestriction;
                handle.Changes |= XblMultiplayerSessionHandle.Pending.ReadRestriction;
                return HR.S_OK;
            }

            /// <summary>
            /// Asks for change events of this session for the handle's user. Applied to the directory at once when
            /// the user is a member there, else with the next write.
            /// </summary>
            public static int XblMultiplayerSessionSetSessionChangeSubscription(XblMultiplayerSessionHandle handle, XblMultiplayerSessionChangeTypes changeTypes)
            {
                // Unlike the GDK, where a subscription is only a change on the local handle that
                // the next write sends, this also updates the directory's copy at once when the
                // user is already a member there.
                if (!Usable(handle)) return HR.E_INVALIDARG;
                lock (Gate)
                {
                    SetSubscription(handle.State, handle.Owner, changeTypes);
                    if (Sessions.TryGetValue(handle.State.Reference.Key, out var stored) && stored.HasMember(handle.Owner))
                        SetSubscription(stored, handle.Owner, changeTypes);
                }
                return HR.S_OK;
            }

            private static void SetSubscription(XblSessionState state, ulong xuid, XblMultiplayerSessionChangeTypes types)
            {
                if (types == XblMultiplayerSessionChangeTypes.None) state.Subscriptions.Remove(xuid);
                else state.Subscriptions[xuid] = types;
            }

            public static XblMultiplayerSessionChangeTypes XblMultiplayerSessionCompare(XblMultiplayerSessionHandle currentSession, XblMultiplayerSessionHandle oldSession)
            {
                if (!Usable(currentSession) || !Usable(oldSession)) return XblMultiplayerSessionChangeTypes.None;
                return Compare(oldSession.State, currentSession.State);
            }

            internal static XblMultiplayerSessionChangeTypes Compare(XblSessionState a, XblSessionState b)
            {
                var changes = XblMultiplayerSessionChangeTypes.None;
                if (!a.Members.Select(m => m.Xuid).OrderBy(x => x).SequenceEqual(b.Members.Select(m => m.Xuid).OrderBy(x => x)))
                    changes |= XblMultiplayerSessionChangeTypes.MemberListChange;
                else if (!a.Members.OrderBy(m => m.Xuid).SequenceEqual(b.Members.OrderBy(m => m.Xuid)))
                    changes |= XblMultiplayerSessionChangeTypes.MemberStatusChange;
                if (a.HostDeviceToken != b.HostDeviceToken)
                    changes |= XblMultiplayerSessionChangeTypes.HostDeviceTokenChange;
                if (a.Closed != b.Closed || a.JoinRestriction != b.JoinRestriction)
                    changes |= XblMultiplayerSessionChangeTypes.SessionJoinabilityChange;
                if (a.ReadRestriction != b.ReadRestriction || !a.Keywords.SequenceEqual(b.Keywords))
                    changes |= XblMultiplayerSessionChangeTypes.SessionPropertyChange;
                return changes;
            }

            /// <summary>
            /// Sends the handle's changes to the directory as the context's user; the completion gets a fresh copy
            /// of the session as written (also when the last member left and the directory dropped it).
            /// </summary>
            public static void XblMultiplayerWriteSessionAsync(XblContextHandle context, XblMultiplayerSessionHandle multiplayerSession,
                XblMultiplayerSessionWriteMode writeMode, Action<int, XblMultiplayerSessionHandle> completion)
            {
                XblMultiplayerSessionHandle result = null;
                var notifications = new List<Action>();
                int hr = context == null || !Usable(multiplayerSession) ? HR.E_INVALIDARG
                    : WriteSession(context.Xuid, multiplayerSession, writeMode, out result, notifications);
                Done(() => completion(hr, result));
                notifications.ForEach(Done);
            }

            /// <summary>Writes as the user; the change events to raise are added to notifications (queue them after the reply).</summary>
            internal static int WriteSession(ulong xuid, XblMultiplayerSessionHandle handle, XblMultiplayerSessionWriteMode mode,
                out XblMultiplayerSessionHandle result, List<Action> notifications)
            {
                result = null;
                var local = handle.State;
                lock (Gate)
                {
                    Sessions.TryGetValue(local.Reference.Key, out var existing);
                    if (existing != null && mode == XblMultiplayerSessionWriteMode.CreateNew) return HR.HTTP_E_STATUS_PRECOND_FAILED;
                    if (existing == null && mode == XblMultiplayerSessionWriteMode.UpdateExisting) return HR.HTTP_E_STATUS_NOT_FOUND;
                    if (existing != null && mode == XblMultiplayerSessionWriteMode.SynchronizedUpdate && existing.ChangeNumber != local.ChangeNumber)
                        return HR.HTTP_E_STATUS_PRECOND_FAILED;

                    XblSessionState target;
                    var pending = handle.Changes;
                    if (existing == null)
                    {
                        // A new session takes the whole local copy, without its members (joins follow below).
                        target = local.Clone();
                        target.Members.Clear();
                        target.Subscriptions.Clear();
                        target.ChangeNumber = 0;
                        target.Created = DateTime.UtcNow;
                        pending = XblMultiplayerSessionHandle.Pending.All;
                    }
                    else target = existing.Clone();

                    var own = local.Members.FirstOrDefault(m => m.Xuid == xuid);
                    if (handle.JoinPending && !target.HasMember(xuid))
                    {
                        if (target.Closed || target.MaxMembers > 0 && target.Members.Count >= target.MaxMembers)
                            return HR.HTTP_E_STATUS_FORBIDDEN;
                        target.Members.Add((xuid, own.Address));
                    }
                    if (handle.LeavePending)
                    {
                        target.Members.RemoveAll(m => m.Xuid == xuid);
                        target.Subscriptions.Remove(xuid);
                    }

                    var i = target.Members.FindIndex(m => m.Xuid == xuid);
                    if (i >= 0)
                    {
                        if ((pending & XblMultiplayerSessionHandle.Pending.Address) != 0 && own.Address != null) target.Members[i] = (xuid, own.Address);
                        if (local.Subscriptions.TryGetValue(xuid, out var types)) target.Subscriptions[xuid] = types;
                        else target.Subscriptions.Remove(xuid);
                    }
                    if ((pending & XblMultiplayerSessionHandle.Pending.Keywords) != 0) target.Keywords = local.Keywords.ToList();
                    if ((pending & XblMultiplayerSessionHandle.Pending.JoinRestriction) != 0) target.JoinRestriction = local.JoinRestriction;
                    if ((pending & XblMultiplayerSessionHandle.Pending.ReadRestriction) != 0) target.ReadRestriction = local.ReadRestriction;
                    if ((pending & XblMultiplayerSessionHandle.Pending.Closed) != 0) target.Closed = local.Closed;
                    if ((pending & XblMultiplayerSessionHandle.Pending.HostDeviceToken) != 0) target.HostDeviceToken = local.HostDeviceToken;

                    StoreSession(existing, target, notifications);
                    result = Snapshot(target, xuid);
                }
                return HR.S_OK;
            }

            /// <summary>
            /// Puts a changed session into the directory: counts the change and tells the subscribed members. A session
            /// whose last member left is dropped, with its handle ids.
            /// </summary>
            internal static void StoreSession(XblSessionState existing, XblSessionState target, List<Action> notifications)
            {
                var changes = existing == null ? XblMultiplayerSessionChangeTypes.MemberListChange : Compare(existing, target);
                if (existing != null && changes == XblMultiplayerSessionChangeTypes.None) return;

                target.ChangeNumber = (existing?.ChangeNumber ?? 0) + 1;
                var key = target.Reference.Key;
                if (existing != null && target.Members.Count == 0)
                {
                    Sessions.Remove(key);
                    foreach (var id in SessionHandleIds.Where(h => h.Value.Key == key).Select(h => h.Key).ToArray())
                        SessionHandleIds.Remove(id);
                    SearchHandles.RemoveAll(h => h.Reference.Key == key);
                }
                else Sessions[key] = target;

                foreach (var subscription in target.Subscriptions)
                {
                    if ((subscription.Value & changes) == 0) continue;
                    foreach (var context in Contexts.Where(c => c.Xuid == subscription.Key && c.MultiplayerSubscriptionsEnabled))
                    {
                        var args = new XblMultiplayerSessionChangeEventArgs
                        {
                            SessionReference = target.Reference.Copy(), Branch = target.Branch, ChangeNumber = target.ChangeNumber,
                        };
                        notifications.Add(() => context.RaiseSessionChanged(args));
                    }
                }
            }

            public static void XblMultiplayerGetSessionAsync(XblContextHandle context, XblMultiplayerSessionReference sessionReference,
                Action<int, XblMultiplayerSessionHandle> completion)
            {
                XblMultiplayerSessionHandle result = null;
                int hr = HR.E_INVALIDARG;
                if (context != null && sessionReference != null)
                {
                    lock (Gate)
                    {
                        var state = FindSession(sessionReference);
                        hr = state == null ? HR.HTTP_E_STATUS_NOT_FOUND : HR.S_OK;
                        if (state != null) result = Snapshot(state, context.Xuid);
                    }
                }
                Done(() => completion(hr, result));
            }

            /// <summary>The session that a session handle id (of a search handle or an invite) points to.</summary>
            public static void XblMultiplayerGetSessionByHandleAsync(XblContextHandle context, string handleId,
                Action<int, XblMultiplayerSessionHandle> completion)
            {
                XblMultiplayerSessionHandle result = null;
                int hr = HR.E_INVALIDARG;
                if (context != null && !string.IsNullOrEmpty(handleId))
                {
                    lock (Gate)
                    {
                        var state = SessionHandleIds.TryGetValue(handleId, out var reference) ? FindSession(reference) : null;
                        hr = state == null ? HR.HTTP_E_STATUS_NOT_FOUND : HR.S_OK;
                        if (state != null) result = Snapshot(state, context.Xuid);
                    }
                }
                Done(() => completion(hr, result));
            }
        }
    }
}
