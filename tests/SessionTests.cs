using System;
using System.Collections.Generic;
using System.Linq;
using LorvoZa.Platforms.WinGDK;
using Unity.XGamingRuntime;
using Xunit;

#if !UNITY_EDITOR
namespace WinGDK.Tests
{
    /// <summary>Multiplayer sessions and join requests on the stand-in's session directory.</summary>
    [Collection("Player")]
    public sealed class SessionTests
    {
        private const ulong Two = 2533274790000002, Four = 2533274790000004;
        private readonly PlayerFixture _player;

        public SessionTests(PlayerFixture player) { _player = player; }

        private static ulong Me => XUserService.CurrentUser.XUID;

        private XSession Create(XSessionCreationOptions options)
        {
            XSession session = null;
            _player.Run(XSessionsService.Create(options, s => session = s));
            return session;
        }

        private static XblMultiplayerSessionMember[] Members(XblMultiplayerSessionHandle handle)
        {
            XblMultiplayerSessionMember[] members = null;
            SDK.XBL.XblMultiplayerSessionMembers(handle, ref members);
            return members;
        }

        [Fact]
        public void CreateMakesTheSessionInTheDirectoryAndLeaveTakesItDown()
        {
            var session = Create(new XSessionCreationOptions("GameSession")
            {
                Joinability = XblMultiplayerSessionRestriction.Local, MaxUsers = 4, Searchable = true,
                Keywords = new[] { "raid-1" }, Tags = new[] { "coop" },
            });
            Assert.NotNull(session);
            Assert.Same(session, XSessionsService.Session);
            var name = session.Id.ToString();
            Assert.True(_player.RunUntil(() => XboxHost.FindSearchHandleId(name) != null && XboxHost.GetActivity(Me) != null));

            var stored = XboxHost.GetSessionHandle(Two, name);
            var properties = SDK.XBL.XblMultiplayerSessionSessionProperties(stored);
            Assert.Equal("GameSession", SDK.XBL.XblMultiplayerSessionSessionReference(stored).SessionTemplateName);
            Assert.Equal(new[] { "raid-1" }, properties.Keywords);
            Assert.Equal(XblMultiplayerSessionRestriction.Local, properties.JoinRestriction);
            Assert.Equal(XblMultiplayerSessionRestriction.Followed, properties.ReadRestriction);
            Assert.Equal(4u, SDK.XBL.XblMultiplayerSessionSessionConstants(stored).MaxMembersInSession);
            var member = Assert.Single(Members(stored));
            Assert.Equal(Me, member.Xuid);
            Assert.Equal(member.DeviceToken.Value, properties.HostDeviceToken.Value);
            Assert.True(session.IsHost);
            Assert.Equal(name, XboxHost.GetActivity(Me).SessionName);

            // Another player joins and leaves: the session-changed event and MembersChanged.
            var changes = 0;
            XblMultiplayerSessionMember[] seen = null;
            EventHandler<XblMultiplayerSessionChangeEventArgs> changed = (_, e) => changes += e.SessionReference.SessionName == name ? 1 : 0;
            XUserService.MultiplayerSessionChanged += changed;
            session.MembersChanged += (_, m) => seen = m;
            try
            {
                Assert.Equal(0, XboxHost.JoinSession(Two, name));
                Assert.True(_player.RunUntil(() => seen?.Length == 2));
                Assert.Equal(0, XboxHost.LeaveSession(Two, name));
                Assert.True(_player.RunUntil(() => seen?.Length == 1));
                Assert.Equal(2, changes);
            }
            finally { XUserService.MultiplayerSessionChanged -= changed; }

            Assert.Equal(0, XboxHost.JoinSession(Two, name));
            _player.Run(XSessionsService.Leave());
            Assert.Null(XSessionsService.Session);
            Assert.Null(XboxHost.GetActivity(Me));
            Assert.Null(XboxHost.FindSearchHandleId(name));
            stored = XboxHost.GetSessionHandle(Two, name);
            Assert.True(SDK.XBL.XblMultiplayerSessionSessionProperties(stored).Closed);
            Assert.Equal(Two, Assert.Single(Members(stored)).Xuid);
            Assert.Equal(0, XboxHost.LeaveSession(Two, name));
        }

        [Fact]
        public void AnActivityClearThatFailsFaultsItsTask()
        {
            var session = Create(new XSessionCreationOptions("GameSession"));
            try
            {
                Assert.True(_player.RunUntil(() => XboxHost.GetActivity(Me) != null));
                XboxHost.SetConnectivity(false);
                var task = XAPI.ExecuteEnumeratorAsync(session.ClearActivity());
                Assert.True(_player.RunUntil(() => task.IsCompleted));
                Assert.IsType<XException>(task.Exception?.InnerException);
            }
            finally
            {
                XboxHost.SetConnectivity(true);
                _player.Run(XSessionsService.Leave());
                SDK.XBL.XblMultiplayerClearActivityAsync(XUserService.CurrentUser.UserContext, XPlatformService.Resources.XboxLiveSettings.SCID, _ => { });
            }
        }

        private XSession[] Query(Action<XSessionQueryBuilder> configure)
        {
            XSession[] found = null;
            _player.Run(XSessionsService.Query(configure, (ok, sessions) => found = ok ? sessions : null));
            return found;
        }

        private XSessionJoinResult Join(XSession session)
        {
            XSessionJoinResult? result = null;
            _player.Run(XSessionsService.Join(session, r => result = r));
            return result.Value;
        }

        [Fact]
        public void QueryFindsOthersSessionsAndJoinFollowsThemUntilTheHostClosesIt()
        {
            var coop = XboxHost.CreateSession(Two, "GameSession", searchable: true, tags: new[] { "coop" });
            var versus = XboxHost.CreateSession(Four, "GameSession", searchable: true, tags: new[] { "versus" });
            var other = XboxHost.CreateSession(Four, "Lobby", searchable: true, tags: new[] { "coop" });
            try
            {
                var found = Query(b => b.WithTag("Coop"));
                Assert.Equal(new[] { coop }, found.Select(s => s.Id.ToString()));
                var all = Query(b => { }).Select(s => s.Id.ToString()).ToArray();
                Assert.Contains(versus, all);
                Assert.DoesNotContain(other, all);
                Assert.Single(Query(b => b.WithMaxEntries(1)));

                var session = found[0];
                Assert.Equal(XSessionJoinResult.Success, Join(session));
                Assert.Same(session, XSessionsService.Session);
                Assert.Contains(Members(XboxHost.GetSessionHandle(Two, coop)), m => m.Xuid == Me);
                Assert.True(_player.RunUntil(() => XboxHost.GetActivity(Me)?.SessionName == coop));

                XblMultiplayerSessionMember[] seen = null;
                session.MembersChanged += (_, m) => seen = m;
                Assert.Equal(0, XboxHost.JoinSession(Four, coop));
                Assert.True(_player.RunUntil(() => seen?.Length == 3));

                // The host closes it and leaves (as the package's host does): the user leaves on their own
                // (AutoLeaveOnSessionClosure).
                Assert.Equal(0, XboxHost.CloseSession(Two, coop));
                Assert.Equal(0, XboxHost.LeaveSession(Two, coop));
                Assert.True(_player.RunUntil(() => XSessionsService.Session == null));
                Assert.Equal(Four, Assert.Single(Members(XboxHost.GetSessionHandle(Four, coop))).Xuid);
                Assert.Null(XboxHost.GetActivity(Me));
            }
            finally
            {
                XboxHost.LeaveSession(Four, coop);
                XboxHost.LeaveSession(Four, versus);
                XboxHost.LeaveSession(Four, other);
            }
        }
    

        [Fact]
        public void JoinGivesTheResultOfAFullJoinedGoneOrClosedSession()
        {
            var full = XboxHost.CreateSession(Two, "GameSession", maxMembers: 1, searchable: true, tags: new[] { "full" });
            var open = XboxHost.CreateSession(Two, "GameSession", searchable: true, tags: new[] { "open" });
            var gone = XboxHost.CreateSession(Four, "GameSession", searchable: true, tags: new[] { "gone" });
            var closed = XboxHost.CreateSession(Four, "GameSession", searchable: true, tags: new[] { "closed" });
            try
            {
                Assert.Equal(XSessionJoinResult.Full, Join(Query(b => b.WithTag("full")).Single()));
                var goneSession = Query(b => b.WithTag("gone")).Single();
                XboxHost.LeaveSession(Four, gone);
                Assert.Equal(XSessionJoinResult.NotFound, Join(goneSession));
                var closedSession = Query(b => b.WithTag("closed")).Single();
                XboxHost.CloseSession(Four, closed);
                Assert.Equal(XSessionJoinResult.Forbidden, Join(closedSession));
                Assert.Null(XSessionsService.Session);

                var session = Query(b => b.WithTag("open")).Single();
                Assert.Equal(XSessionJoinResult.Success, Join(session));
                Assert.Equal(XSessionJoinResult.AlreadyJoined, Join(session));
                _player.Run(XSessionsService.Leave());
                Assert.Equal(Two, Assert.Single(Members(XboxHost.GetSessionHandle(Two, open))).Xuid);
            }
            finally
            {
                XboxHost.LeaveSession(Two, full);
                XboxHost.LeaveSession(Two, open);
                XboxHost.LeaveSession(Four, closed);
            }
        }

        private static string InviteUri(string sessionName) =>
            "ms-xbl-multiplayer://inviteHandleAccept/?handle=" + XboxHost.CreateInviteHandle(sessionName) + "&senderXuid=" + Two;

        [Fact]
        public void WithoutTheMultiplayerPrivilegeSessionsAndJoinRequestsAreRefused()
        {
            var name = XboxHost.CreateSession(Two, "GameSession", searchable: true, tags: new[] { "denied" });
            var session = Query(b => b.WithTag("denied")).Single();
            var results = new List<XJoinRequestResult>();
            EventHandler<XJoinRequestResult> onResult = (_, r) => results.Add(r);
            XSessionsService.JoinRequestResult += onResult;
            // The package reads the privileges it cached at sign-in.
            XUserService.CurrentUser.Privileges[XUserPrivilege.Multiplayer] = false;
            try
            {
                Assert.Null(Create(new XSessionCreationOptions("GameSession")));
                Assert.Equal(XSessionJoinResult.AccountRestricted, Join(session));
                var queried = true;
                _player.Run(XSessionsService.Query(b => { }, (ok, _) => queried = ok));
                Assert.False(queried);
                XboxHost.SendInvite(InviteUri(name));
                Assert.True(_player.RunUntil(() => results.Count == 1));
                Assert.Equal(XJoinRequestResult.Fail_AccountRestrictions, results[0]);
                Assert.Equal(XJoinRequestResult.Fail_AccountRestrictions, XSessionsService.LastJoinRequestResult);
                Assert.Null(XSessionsService.Session);
            }
            finally
            {
                XUserService.CurrentUser.Privileges[XUserPrivilege.Multiplayer] = true;
                XSessionsService.JoinRequestResult -= onResult;
                XboxHost.LeaveSession(Two, name);
            }
        }

        [Fact]
        public void AnInviteOrAnActivationRaisesAJoinRequestThatConfirmJoinsAndCancelDrops()
        {
            var name = XboxHost.CreateSession(Two, "GameSession");
            XSessionJoinRequest received = null;
            EventHandler<XSessionJoinRequest> onRequest = (_, r) => received = r;
            XSessionsService.JoinRequestReceived += onRequest;
            try
            {
                XboxHost.SendInvite(InviteUri(name));
                Assert.True(_player.RunUntil(() => received != null));
                // AutoLoadSessionsOnJoinRequest: the session is loaded before the event.
                Assert.Equal(name, received.Session.Id.ToString());
                Assert.Same(received, XSessionsService.JoinRequest);
                XSessionJoinResult? result = null;
                _player.Run(XSessionsService.ConfirmJoinRequest(received, r => result = r));
                Assert.Equal(XSessionJoinResult.Success, result);
                Assert.Equal(name, XSessionsService.Session.Id.ToString());
                Assert.True(received.IsConfirmed);
                Assert.Null(XSessionsService.JoinRequest);
                _player.Run(XSessionsService.Leave());

                received = null;
                XboxHost.ActivateProtocol("ms-xbl-1a2b3c4d://activityHandleJoin/?handle=" + XboxHost.CreateInviteHandle(name));
                Assert.True(_player.RunUntil(() => received != null));
                Assert.Equal(name, received.Session.Id.ToString());
                XSessionsService.CancelJoinRequest(received);
                Assert.False(received.IsConfirmed);
                Assert.Null(XSessionsService.JoinRequest);
                Assert.Null(XSessionsService.Session);
                Assert.Equal(Two, Assert.Single(Members(XboxHost.GetSessionHandle(Two, name))).Xuid);
            }
            finally
            {
                XSessionsService.JoinRequestReceived -= onRequest;
                XboxHost.LeaveSession(Two, name);
            }
        }

        [Fact]
        public void AJoinRequestForAMissingOrFullSessionGivesItsResult()
        {
            var full = XboxHost.CreateSession(Two, "GameSession", maxMembers: 1);
            var received = 0;
            var results = new List<XJoinRequestResult>();
            EventHandler<XSessionJoinRequest> onRequest = (_, r) => received++;
            EventHandler<XJoinRequestResult> onResult = (_, r) => results.Add(r);
            XSessionsService.JoinRequestReceived += onRequest;
            XSessionsService.JoinRequestResult += onResult;
            try
            {
                XboxHost.SendInvite("ms-xbl-multiplayer://inviteHandleAccept/?handle=" + Guid.NewGuid());
                Assert.True(_player.RunUntil(() => results.Count == 1));
                XboxHost.SendInvite(InviteUri(full));
                Assert.True(_player.RunUntil(() => results.Count == 2));
                Assert.Equal(new[] { XJoinRequestResult.Fail_NotFound, XJoinRequestResult.Fail_Full }, results);
                Assert.Equal(XJoinRequestResult.Fail_Full, XSessionsService.LastJoinRequestResult);
                Assert.Equal(0, received);
            }
            finally
            {
                XSessionsService.JoinRequestReceived -= onRequest;
                XSessionsService.JoinRequestResult -= onResult;
                XboxHost.LeaveSession(Two, full);
            }
        }

        [Fact]
        public void KeywordsTagsInviteAndRecentPlayersOfACreatedSession()
        {
            var session = Create(new XSessionCreationOptions("GameSession") { MaxUsers = 4, Searchable = true, Tags = new[] { "coop" } });
            var name = session.Id.ToString();
            try
            {
                Assert.Throws<ArgumentNullException>(() => session.AddKeyword(" "));
                Assert.Throws<ArgumentException>(() => session.AddKeyword("no spaces"));
                session.AddKeyword("map_2-b");
                session.AddKeyword("map_2-b");
                _player.Run(session.Sync());
                Assert.Equal(new[] { "map_2-b" }, SDK.XBL.XblMultiplayerSessionSessionProperties(XboxHost.GetSessionHandle(Two, name)).Keywords);
                // Tags: letters and digits, and only before the search handle is made.
                Assert.True(_player.RunUntil(() => session.Searchable));
                session.AddTag("late");
                Assert.Equal(name, Query(b => b.WithTag("coop")).Single().Id.ToString());
                Assert.Empty(Query(b => b.WithTag("late")));
                var fresh = new XSession(new XSessionCreationOptions("GameSession"));
                Assert.Throws<ArgumentException>(() => fresh.AddTag("co-op"));
                fresh.Dispose();

                session.Invite();
                Assert.True(_player.RunUntil(() => XboxHost.SentInvites.Any(i => i.SessionId == name)));
                var invite = XboxHost.SentInvites.Last();
                Assert.Equal(("GameSession", Me), (invite.SessionTemplate, invite.FromXuid));

                Assert.Equal(0, XboxHost.JoinSession(Two, name));
                Assert.True(_player.RunUntil(() => session.Members.Length == 2));
                session.SyncRecentPlayers(_ => XblMultiplayerActivityEncounterType.Teammate);
                Assert.True(_player.RunUntil(() => XboxHost.GetRecentPlayers(Me).Any(p => p.Xuid == Two)));
                Assert.Equal(XblMultiplayerActivityEncounterType.Teammate, XboxHost.GetRecentPlayers(Me).Single(p => p.Xuid == Two).EncounterType);

                // Creating another session leaves this one first.
                var next = Create(new XSessionCreationOptions("GameSession"));
                Assert.Same(next, XSessionsService.Session);
                Assert.True(SDK.XBL.XblMultiplayerSessionSessionProperties(XboxHost.GetSessionHandle(Two, name)).Closed);
            }
            finally
            {
                _player.Run(XSessionsService.Leave());
                XboxHost.LeaveSession(Two, name);
            }
        }

        [Fact]
        public void BurstPreventionWaitsTheDelayBetweenServerCalls()
        {
            var settings = XPlatformService.Resources.MultiplayerSettings;
            settings.UseMultiplayerBurstPrevention = true;
            try
            {
                // Create: one pause after the first write, one before the search handle.
                var clock = System.Diagnostics.Stopwatch.StartNew();
                Create(new XSessionCreationOptions("GameSession") { Searchable = true });
                Assert.True(clock.Elapsed.TotalSeconds >= 2 * settings.MultiplayerBurstDelay, clock.Elapsed.ToString());
            }
            finally
            {
                settings.UseMultiplayerBurstPrevention = false;
                _player.Run(XSessionsService.Leave());
            }
        }
    }
}
#endif
