/*
 * Wraps one Xbox Live multiplayer session. It either builds a new session locally from creation
 * options, using a fresh GUID as the session name and the current user as initiator, or restores
 * one from saved data. It then keeps a local handle, cached properties, constants and a member
 * list. Local edits such as the closed flag, join and read restrictions, keywords, host token,
 * joining and leaving only change the local handle until the Sync coroutine writes it; Sync then
 * swaps in the returned handle and snapshots the properties so Dirty can compare against them.
 * Once joined, member-list change notifications for this session name are queued as coroutines
 * that fetch the latest session, compare it with the current handle, swap and refresh when they
 * differ, raise MembersChanged, and may leave when the session turns out closed. Search handles,
 * activity and recent players are separate service calls, mostly driven by coroutines queued
 * through XPlatformService.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using Newtonsoft.Json;
using Unity.XGamingRuntime;
using UnityEngine;

namespace LorvoZa.Platforms.WinGDK
{
    /// <summary>
    /// Dispose closes the session handle and any search handle and drops the change subscription,
    /// but does not leave the session. Leave and everything else that uses Handle.Value must run
    /// before Dispose, because Dispose sets Handle to null.
    /// </summary>
    public class XSession : IDisposable
    {
        #region Fields

        /// <summary>
        /// Snapshot of Properties taken after the last successful Sync, and the baseline HasChanges
        /// compares against. It stays null until the first successful Sync, so Dirty reports true
        /// until then.
        /// </summary>
        private XblMultiplayerSessionProperties _serverProperties;
        /// <summary>
        /// Selects CreateNew or UpdateExisting in Sync. The restoring constructor sets it, and each
        /// successful Sync sets it to the negation of Closed.
        /// </summary>
        private bool _sessionCreated;
        /// <summary>
        /// Set by Leave. Afterwards RefreshProperties and RefreshMembers keep their old or empty
        /// values, and unsubscribing no longer calls the service.
        /// </summary>
        private bool _sessionLeft;
        /// <summary>
        /// Set by Join and Leave and cleared only by a successful Sync. Membership is not part of
        /// the property comparison in HasChanges, so this flag is what makes a join or leave count
        /// as dirty.
        /// </summary>
        private bool _memberChangePending;
        /// <summary>
        /// Guards SetActivity and ClearActivity. It flips before the service operation finishes, so
        /// it records that a call was made, not that it succeeded.
        /// </summary>
        private bool _hasActivity;
        /// <summary>
        /// Highest change number that OnSessionChanged has accepted. Events with an equal or lower
        /// number are dropped.
        /// </summary>
        private ulong _lastChangeNumber;
        /// <summary>
        /// True only for sessions built by the creating constructor. Leave then closes the session
        /// before leaving.
        /// </summary>
        private bool _isOwner;

        /// <summary>
        /// Search tags that CreateSearchHandle bakes into the search handle. AddTag refuses new
        /// tags once a search handle exists.
        /// </summary>
        public readonly List<string> _tags = new List<string>();
        /// <summary>
        /// Local keyword list. AddKeyword sends the whole list to the handle every time, rather
        /// than only the new entry.
        /// </summary>
        public readonly List<string> _keywords = new List<string>();
        /// <summary>
        /// Every member RefreshMembers has seen during this object's life, unique by Xuid. Entries
        /// are never removed, so players who have left still count for recent players.
        /// </summary>
        private readonly List<XblMultiplayerSessionMember> _allTimeMembers = new List<XblMultiplayerSessionMember>();
        /// <summary>
        /// Xuids already reported as recent players. They are added only after a flush succeeds.
        /// </summary>
        private readonly List<ulong> _syncedMemberXuids = new List<ulong>();

        /// <summary>
        /// Taken at the start of SyncRecentPlayers. It is released on the early returns or when the
        /// flush callback reports success.
        /// </summary>
        private readonly XLock _recentPlayersLock = new(true, 30);

        #endregion

        #region Public Constructors

        /// <summary>
        /// Builds a brand-new session locally; nothing reaches the service until Sync, which uses
        /// CreateNew because _sessionCreated is still false. The properties read here come from the
        /// local handle, not the service.
        /// </summary>
        public XSession(XSessionCreationOptions creationOptions)
        {
            // Only the template is validated; MaxUsers is passed to the init args unchecked.
            if (string.IsNullOrWhiteSpace(creationOptions.SessionTemplate))
            {
                throw new ArgumentException(
                    "The template in the creation parameters cannot be null or whitespace.",
                    nameof(creationOptions)
                );
            }

            // Id.ToString() becomes the session name in Reference. OnMultiplayerSessionChanged and
            // HandleExternalSessionClosure match sessions by this string.
            Id = Guid.NewGuid();
            Template = creationOptions.SessionTemplate;

            XConsole.Log<XSession>("Creating new session. :: {0} :: {1}", Id, Template);

            // Must run before RefreshProperties, which returns early while Handle is null.
            CreateXblSession(creationOptions);

            RefreshProperties();

            XConsole.Log<XSession>("Local session object has been created.");
        }

        /// <summary>
        /// Rebuilds the object around an existing session handle from saved data and treats the
        /// session as already present on the service. _isOwner stays false, so Leave will not close
        /// the session.
        /// </summary>
        public XSession(XSessionData existingSession)
        {
            Template = existingSession.Template;
            Handle = new XSessionHandle(existingSession.Handle);
            Reference = existingSession.Reference;
            Id = existingSession.Id;

            // Set before the reads so that the next Sync uses UpdateExisting.
            _sessionCreated = true;
            RefreshProperties();
            // Warnings are suppressed because the restored session may be closed, left or
            // unreadable. In those cases the result is false and Members is empty.
            var membershipResult = RefreshMembers(true);

            // Subscribing to changes and restoring host status only happen when the read succeeded
            // and the current user is listed. Otherwise the object holds state but receives no
            // change events.
            if (membershipResult && Members.Any(x => x.IsCurrentUser))
            {
                SubscribeToChangeEvents();

                // Host status is derived by comparing device tokens. The current user is host when
                // their member token equals the non-null host device token in the properties, so a
                // missing host token always leaves IsHost false.
                var userDeviceToken = Members.First(x => x.IsCurrentUser).DeviceToken?.Value;
                var hostDeviceToken = Properties.HostDeviceToken?.Value;

                if (hostDeviceToken != null && userDeviceToken == hostDeviceToken)
                {
                    // Restore the host status even though the event for this is missed unfortunately
                    IsHost = true;
                }

                XConsole.Log<XSession>(
                    "Current user is already a member of this session among {1} user(s) in total. :: IsHost: {0}",
                    IsHost,
                    Members.Length
                );
            }

            // The serialized text covers the public properties, including Members,
            // MembersSessionLifetime and Dirty.
            XConsole.Log<XSession>(
                "Existing session has been restored. :: " + XUtils.TryJsonSerialize(this)
            );
        }

        #endregion

        #region Public Events

        /// <summary>
        /// Raised from the change-event coroutine when the comparison includes MemberListChange. It
        /// passes Members after they were refreshed from the new handle, and exceptions thrown by
        /// handlers are caught and logged.
        /// </summary>
        public event EventHandler<XblMultiplayerSessionMember[]> MembersChanged;

        #endregion

        #region Public Properties

        /// <summary>
        /// Setting Id does not rebuild Reference, so the reference keeps the session name it was
        /// created with.
        /// </summary>
        public Guid Id { get; set; }
        public string Template { get; set; }
        /// <summary>
        /// Set to true by TrySetCurrentUserAsHost or by the restoring constructor; no shown code
        /// sets it back to false.
        /// </summary>
        public bool IsHost { get; private set; }
        public bool Dirty => HasChanges();

        public XblMultiplayerSessionProperties Properties { get; private set; }
        public XblMultiplayerSessionMember[] Members { get; private set; }
        /// <summary>
        /// Returns a copy, so callers cannot change the lifetime list through it.
        /// </summary>
        public XblMultiplayerSessionMember[] MembersSessionLifetime => _allTimeMembers.ToArray();
        public XblMultiplayerSessionConstants Constants { get; private set; }
        public XSessionHandle Handle { get; private set; }
        public XblMultiplayerSearchHandle SearchHandle { get; private set; }
        public XblMultiplayerSessionReference Reference { get; private set; }

        /// <summary>
        /// Reading is immediate, but writing only queues a coroutine, so reading right after
        /// setting still returns the old value until the create or delete has finished.
        /// </summary>
        public bool Searchable
        {
            get => SearchHandle != null;
            set => XPlatformService.EnqueueCoroutine(SetSearchability(value));
        }

        /// <summary>
        /// Reads the cached properties and returns false before any properties were read. Setting
        /// it edits the local handle; the change reaches the service on the next Sync.
        /// </summary>
        public bool Closed
        {
            get => Properties?.Closed ?? false;
            set => SetClosed(value);
        }

        public XblMultiplayerSessionRestriction Joinability
        {
            // Unknown here means the properties have not been read yet.
            get => Properties?.JoinRestriction ?? XblMultiplayerSessionRestriction.Unknown;
            set => SetJoinability(value);
        }

        public XblMultiplayerSessionRestriction Readability
        {
            get => Properties?.ReadRestriction ?? XblMultiplayerSessionRestriction.Unknown;
            set => SetReadability(value);
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Reads properties from the local handle, so unsynced local edits are included. Constants
        /// are read once on the first successful call. Errors are logged, not thrown, and after
        /// leaving or with a null or disposed handle the previous values stay.
        /// </summary>
        public void RefreshProperties()
        {
            try
            {
                if (_sessionLeft)
                {
                    return;
                }

                // A null handle counts as disposed.
                if (Handle?.Disposed ?? true)
                {
                    return;
                }

                Properties = SDK.XBL.XblMultiplayerSessionSessionProperties(Handle.Value);
                XConsole.Log<XSession>("Session properties refreshed. :: " + XUtils.TryJsonSerialize(Properties));

                if (Constants == null)
                {
                    Constants = SDK.XBL.XblMultiplayerSessionSessionConstants(Handle.Value);
                    XConsole.Log<XSession>("Session constants fetched. :: " + XUtils.TryJsonSerialize(Constants));
                }
            }
            catch (Exception ex)
            {
                XConsole.LogException(typeof(XSession), "An error occurred when fetching the session properties or constants.", ex);
            }
        }

        /// <summary>
        /// Returns true only when the members were actually read. The three guard cases set Members
        /// to an empty array before returning false, while a failed read returns false and leaves
        /// Members as it was.
        /// </summary>
        public bool RefreshMembers(bool suppressWarnings = false)
        {
            // Checked first, so a closed session reports no members even while its handle is still
            // valid.
            if (Closed)
            {
                Members = Array.Empty<XblMultiplayerSessionMember>();

                if (!suppressWarnings)
                {
                    XConsole.LogWarning<XSession>(
                        "Unable to refresh session members, because the session is closed."
                    );
                }

                return false;
            }

            if (_sessionLeft)
            {
                Members = Array.Empty<XblMultiplayerSessionMember>();

                if (!suppressWarnings)
                {
                    XConsole.LogWarning<XSession>(
                        "Unable to refresh session members, because the user is not a member of this session anymore."
                    );
                }

                return false;
            }

            if (Handle?.Disposed ?? true)
            {
                Members = Array.Empty<XblMultiplayerSessionMember>();

                if (!suppressWarnings)
                {
                    XConsole.LogWarning<XSession>(
                        "Unable to refresh session members, because the handle has already been disposed."
                    );
                }

                return false;
            }

            XblMultiplayerSessionMember[] members = null;

            if (XAPI.TryExecute(
                () => SDK.XBL.XblMultiplayerSessionMembers(Handle.Value, ref members),
                "Unable to read the session members.",
                false,
                suppressWarnings)
            )
            {
                Members = members;

                XConsole.Log<XSession>("Session members refreshed. :: {0}", (Members?.Length ?? 0) > 0 ? string.Join(", ", Members.Select(x => x?.Gamertag)) : "None");

                // A successful read can still leave members null. This is reported as success with
                // an empty member list and nothing added.
                if (Members == null)
                {
                    Members = Array.Empty<XblMultiplayerSessionMember>();
                    return true;
                }

                // Adds only Xuids not already recorded. For example, reading A,B and later A,C
                // leaves the lifetime list as A,B,C.
                foreach (var member in Members)
                {
                    if (_allTimeMembers.Any(x => x.Xuid == member.Xuid))
                    {
                        continue;
                    }

                    _allTimeMembers.Add(member);
                    XConsole.Log<XSession>("Session member has been added to the sessions' lifetime members. :: " + member.Gamertag);
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Joins on the local handle; Sync must run afterwards to publish the join. The pending
        /// flag is set before the call, so Dirty is true even when the join call fails, and the
        /// callback receives whether the join call itself succeeded.
        /// </summary>
        public void Join([CanBeNull] Action<bool> callback = null)
        {
            _memberChangePending = true;

            if (!XAPI.TryExecute(
                    () => SDK.XBL.XblMultiplayerSessionJoin(Handle.Value, null, true, true),
                    "Unable to join the session."
                )
            )
            {
                callback?.Invoke(false);
                return;
            }

            XConsole.Log<XSession>("Current user joined the session.");

            // Runs after the join so that the current user exists as a member on the handle; the
            // change subscription is set up afterwards on the same handle.
            SetSecureDeviceAddress();
            SubscribeToChangeEvents();

            callback?.Invoke(true);
        }

        /// <summary>
        /// Opens the system invite UI for this session's template and name under the title's SCID.
        /// The completion result is ignored whether the dialog was dismissed or an invite was sent.
        /// </summary>
        public void Invite()
        {
            var user = XUserService.CurrentUser.Handle;
            var scid = XPlatformService.Resources.XboxLiveSettings.SCID;

            XPlatformService.EnqueueCoroutine(XAPI.TryExecuteAsync<object>(
                resolve =>
                {
                    SDK.XGameUiShowSendGameInviteAsync(user, scid, Template, Id.ToString(), null, null,
                        hr =>
                        {
                            resolve(hr, null);
                        }
                    );
                },
                (_, _) =>
                {
                    // Called when the dialog either got closed by the user or an invite was sent.
                    // We do not care. 
                },
                "Unable to invite friends to the session."
            ));
        }

        /// <summary>
        /// Whitespace-only input throws ArgumentNullException, not only null. A duplicate returns
        /// before the pattern check, and the pattern check uses XUtils.Regex_SessionName.
        /// </summary>
        public void AddKeyword([NotNull] string keyword)
        {
            if (string.IsNullOrWhiteSpace(keyword))
            {
                throw new ArgumentNullException(nameof(keyword));
            }

            if (_keywords.Contains(keyword))
            {
                return;
            }

            if (!XUtils.Regex_SessionName.IsMatch(keyword))
            {
                throw new ArgumentException(
                    "The keyword is not matching the session name pattern. :: ^[a-zA-Z0-9\\-_]{0,100}$",
                    nameof(keyword)
                );
            }

            // The full list is resent, so after a successful call the handle's keywords match
            // _keywords. Like other property edits it stays local until Sync.
            _keywords.Add(keyword);

            XAPI.Execute(
                () => SDK.XBL.XblMultiplayerSessionPropertiesSetKeywords(Handle.Value, _keywords.ToArray()),
                "Unable to set the session's keywords. :: " + (_keywords != null ? string.Join(", ", _keywords) : "null")
            );

            XConsole.Log<XSession>("Attached the session tag (custom name) as a keyword. :: {0}", keyword);
        }

        /// <summary>
        /// Tags only matter when CreateSearchHandle runs, so once a search handle exists a new tag
        /// is logged as an error and ignored instead of throwing. Invalid input still throws.
        /// </summary>
        public void AddTag([NotNull] string tag)
        {
            if (Searchable)
            {
                XConsole.LogError<XSession>("Cannot attach a search tag after the search handle was already created. :: {0}", tag);
                return;
            }

            if (string.IsNullOrWhiteSpace(tag))
            {
                throw new ArgumentNullException(nameof(tag));
            }

            if (_tags.Contains(tag))
            {
                return;
            }

            if (!XUtils.Regex_Alphanumeric.IsMatch(tag))
            {
                throw new ArgumentException("The tag is not alphanumeric. :: ^[a-zA-Z0-9]+$", nameof(tag));
            }

            _tags.Add(tag);
            XConsole.Log<XSession>("Attached a search tag for the search handle creation. :: {0}", tag);
        }

        /// <summary>
        /// Coroutine that clears the current user's activity under the title's SCID. The flag is
        /// cleared before the service call, so a second call during the operation is skipped.
        /// </summary>
        public IEnumerator ClearActivity()
        {
            if (!_hasActivity)
            {
                XConsole.LogWarning<XSession>("Skipped clearing the activity, because it has not been set yet for this session.");
                yield break;
            }

            _hasActivity = false;

            var context = XUserService.CurrentUser.UserContext;
            var scid = XPlatformService.Resources.XboxLiveSettings.SCID;

            yield return XAPI.ExecuteAsync(
                resolve =>
                {
                    SDK.XBL.XblMultiplayerClearActivityAsync(
                        context,
                        scid,
                        hr =>
                        {
                            resolve(hr);
                        }
                    );
                },
                "Unable to clear the activity."
            );

            XConsole.Log<XSession>("The user's activity has been cleared.");
        }

        /// <summary>
        /// The order matters: the owner first marks the session closed on the local handle, then
        /// the change subscription is removed while the user is still a member, then the user
        /// leaves. A later Sync is needed to publish all of this.
        /// </summary>
        public void Leave()
        {
            if (_isOwner)
            {
                XConsole.Log<XSession>("Leaving the session as the creator. :: Closing the session.");
                Closed = true;
            }

            // Must come before the leave call, because UnsubscribeFromChangeEvents skips the
            // service call once _sessionLeft is set.
            UnsubscribeFromChangeEvents();

            XAPI.TryExecute(() => SDK.XBL.XblMultiplayerSessionLeave(Handle.Value), "Unable to leave the session.");

            // Both flags are set even when the leave call failed. Refreshes stop and Dirty becomes
            // true.
            _sessionLeft = true;
            _memberChangePending = true;

            XConsole.Log<XSession>("Current user left the session.");
        }

        public void Dispose()
        {
            try
            {
                // Passing true only changes logging: the event handler is removed and the service
                // subscription is cleared unless the user already left.
                UnsubscribeFromChangeEvents(true);

                if (Handle != null)
                {
                    SDK.XBL.XblMultiplayerSessionCloseHandle(Handle.Value);
                    XConsole.Log<XSession>("Disposed the session handle.");
                    Handle = null;
                }

                if (SearchHandle != null)
                {
                    SDK.XBL.XblMultiplayerSearchHandleCloseHandle(SearchHandle);
                    XConsole.Log<XSession>("Disposed the sessions' search handle.");
                    SearchHandle = null;
                }
            }
            catch (Exception ex)
            {
                XConsole.LogException(typeof(XSession), "An error occurred when disposing the session.", ex);
            }
        }

        /// <summary>
        /// Builds the set-activity operation for this session's Reference and queues it. The flag
        /// is set before the coroutine runs and does not depend on its outcome.
        /// </summary>
        public void SetActivity()
        {
            if (_hasActivity)
            {
                XConsole.LogWarning<XSession>("Skipped creating the activity, because it has already been set.");
                return;
            }

            XConsole.Log<XSession>("Creating an activity from the game session.");

            var context = XUserService.CurrentUser.UserContext;

            var operation = XAPI.ExecuteAsync(
                resolve =>
                {
                    SDK.XBL.XblMultiplayerSetActivityAsync(
                        context,
                        Reference,
                        hr =>
                        {
                            resolve(hr);
                        }
                    );
                },
                "Unable to set the activity."
            );

            _hasActivity = true;

            XPlatformService.EnqueueCoroutine(operation);
        }

        /// <summary>
        /// Looks for the current user in the cached Members, so RefreshMembers should have run
        /// after joining. The device token is set as host on the local handle, and IsHost becomes
        /// true immediately, before any Sync publishes it.
        /// </summary>
        public bool TrySetCurrentUserAsHost()
        {
            var user = Members.FirstOrDefault(x => x.Xuid == XUserService.CurrentUser.XUID);

            if (user == null)
            {
                XConsole.LogWarning<XSession>($"Unable to find the user with XUID {XUserService.CurrentUser.XUID} in the member list.");
                return false;
            }

            if (user.DeviceToken == null)
            {
                XConsole.LogWarning<XSession>("The user " + user.Gamertag + " doesn't have a device token.");
                return false;
            }

            SDK.XBL.XblMultiplayerSessionSetHostDeviceToken(Handle.Value, user.DeviceToken);

            XConsole.Log<XSession>("The user " + user.Gamertag + " is set as a host.");
            IsHost = true;

            return true;
        }

        /// <summary>
        /// Reads the keywords from the handle rather than from _keywords. It returns an empty array
        /// when the handle is null or disposed, or when the properties carry no keywords.
        /// </summary>
        public string[] ReadKeywords()
        {
            if (Handle?.Disposed ?? true)
            {
                return Array.Empty<string>();
            }

            return SDK.XBL.XblMultiplayerSessionSessionProperties(Handle.Value)?.Keywords ?? Array.Empty<string>();
        }

        /// <summary>
        /// Does a fresh read of the members without touching Members or the lifetime list. It
        /// returns null when nothing was read, and with includeSelf false the current user is
        /// filtered out.
        /// </summary>
        public XblMultiplayerSessionMember[] GetMembers(bool includeSelf = true)
        {
            XConsole.Log<XSession>("Reading the member list for obtaining a device token.");
            XblMultiplayerSessionMember[] sessionMembers = null;
            XAPI.TryExecute(() => SDK.XBL.XblMultiplayerSessionMembers(Handle.Value, ref sessionMembers), "Unable to read the session members.");

            return sessionMembers
                ?.Where(x => includeSelf || x.Xuid != XUserService.CurrentUser.XUID)
                .ToArray();
        }

        /// <summary>
        /// Adds session members to the GTS RecentPlayer structure if they were part of a session with our user.
        /// This ensures when you are a member of a game session, any other players in that session are now
        /// "recent players" of yours and will appear in their recent players list.
        ///
        /// NOTE: If a game has implemented brokering/matchmaking, this API can be used by the brokering
        /// service to report recent players once the service completes brokering them into a session.
        /// </summary>
        public void SyncRecentPlayers([CanBeNull] Func<XblMultiplayerSessionMember, XblMultiplayerActivityEncounterType> encounterSelector = null)
        {
            _recentPlayersLock.Lock();

            // Retrieve up-to-date information about the members of this session, to ensure all members of the complete session's lifetime have been validated for presence
            RefreshMembers();

            // Pending means lifetime members that are not yet synced and are not the current user.
            // For example, with lifetime A,B,C, B already synced and A being the current user,
            // only C is sent.
            var pendingSyncMembers = MembersSessionLifetime
                .Where(x => _syncedMemberXuids.All(y => y != x.Xuid))
                .Where(x => x.Xuid != XUserService.CurrentUser.XUID)
                .Select(x => new XblMultiplayerActivityRecentPlayerUpdate
                {
                    Xuid = x.Xuid,
                    EncounterType = encounterSelector?.Invoke(x) ?? XblMultiplayerActivityEncounterType.Default
                })
                .ToArray();

            if (pendingSyncMembers.Length == 0)
            {
                XConsole.Log<XSession>("Recent players are up-to-date. No users were found, that were not synced yet.");
                _recentPlayersLock.Unlock();
                return;
            }

            // The update call only queues the players; the flush below is what sends them to the
            // service.
            if (!XAPI.TryExecute(
                    () => SDK.XBL.XblMultiplayerActivityUpdateRecentPlayers(XUserService.CurrentUser.UserContext, pendingSyncMembers),
                    "Unable to update the recent players."
                )
            )
            {
                _recentPlayersLock.Unlock();
                return;
            }

            XConsole.Log<XSession>("Recent players have been updated. Flushing... :: " + string.Join(", ", pendingSyncMembers.Select(x => x.Xuid)));

            XPlatformService.EnqueueCoroutine(XAPI.TryExecuteAsync<object>(
                resolve =>
                {
                    SDK.XBL.XblMultiplayerActivityFlushRecentPlayersAsync(
                        XUserService.CurrentUser.UserContext,
                        hr => resolve(hr, null)
                    );
                },
                (success, _) =>
                {
                    if (!success)
                    {
                        return;
                    }

                    // Xuids are recorded only after a successful flush, so members from a failed
                    // flush are still pending on the next call.
                    _syncedMemberXuids.AddRange(pendingSyncMembers.Select(x => x.Xuid));
                    XConsole.Log<XSession>("Flushed the recent players to the server.");
                    _recentPlayersLock.Unlock();
                },
                "Unable to flush the recent players to the server."
            ));
        }

        /// <summary>
        /// Coroutine that writes the local handle to the service. It creates or updates depending
        /// on _sessionCreated. On success the handle returned by the service replaces the current
        /// one, state is refreshed and a new baseline is taken; on failure onFail receives the
        /// HRESULT and nothing else changes.
        /// </summary>
        [JetBrains.Annotations.ItemCanBeNull]
        public IEnumerator Sync([CanBeNull] Action<int> onFail = null)
        {
            XConsole.Log<XSession>("Synchronizing the session with the server...");

            var updateMode = _sessionCreated
                ? XblMultiplayerSessionWriteMode.UpdateExisting
                : XblMultiplayerSessionWriteMode.CreateNew;

            // Kept so it can be disposed once the replacement handle is in place.
            var originalHandle = Handle;

            bool? success = null;
            XblMultiplayerSessionHandle newHandle = null;
            var hresult = 0;

            yield return XAPI.TryExecuteAsync<XblMultiplayerSessionHandle>(
                resolve =>
                {
                    SDK.XBL.XblMultiplayerWriteSessionAsync(
                        XUserService.CurrentUser.UserContext,
                        originalHandle.Value,
                        updateMode,
                        (hr, r) =>
                        {
                            // Captures the HRESULT for onFail while also passing it on to resolve.
                            resolve(hresult = hr, r);
                        });
                },
                (x, y) =>
                {
                    success = x;
                    newHandle = y;
                },
                "Unable to write the session."
            );

            // A null result, where the callback never reported, counts as failure.
            if (!success.GetValueOrDefault())
            {
                onFail?.Invoke(hresult);
                yield break;
            }

            _memberChangePending = false;
            // Writing a closed session leaves _sessionCreated false, so a later Sync would use
            // CreateNew.
            _sessionCreated = !Closed;
            Handle = new XSessionHandle(newHandle);
            RefreshProperties();

            // Members are skipped for a closed session; RefreshMembers would only empty them and
            // log a warning.
            if (!Closed)
            {
                RefreshMembers();
            }

            // The baseline is taken after refreshing from the new handle, so Dirty becomes false
            // until the next local edit.
            _serverProperties = Properties;

            XConsole.Log<XSession>("Session has been updated.");
            // The old handle is disposed last, after nothing refers to it any more.
            originalHandle.Dispose();
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Edits only the local handle and then re-reads the properties, so Closed shows the new
        /// value right away.
        /// </summary>
        private void SetClosed(bool value)
        {
            SDK.XBL.XblMultiplayerSessionSetClosed(Handle.Value, value);
            XConsole.Log<XSession>("Session flagged as closed.");
            RefreshProperties();
        }

        private void InvokeMembersChangedEvent()
        {
            try
            {
                MembersChanged?.Invoke(this, Members);
                XConsole.Log<XSession>("The session member change event has been invoked.");
            }
            catch (Exception ex)
            {
                XConsole.LogException(typeof(XSession), "An error occurred when invoking the members changed event.", ex);
            }
        }

        /// <summary>
        /// Checks run from cheapest to most specific and stop at the first difference. Before the
        /// first successful Sync, or while a join or leave is pending, the result is always true;
        /// after that only the closed flag, host token, restrictions and keywords are compared.
        /// </summary>
        private bool HasChanges()
        {
            if (!_sessionCreated)
            {
                return true;
            }

            if (_serverProperties == null)
            {
                return true;
            }

            if (_memberChangePending)
            {
                return true;
            }

            // Closed
            if (_serverProperties.Closed != Properties.Closed)
            {
                return true;
            }

            // Host Device Token
            if (_serverProperties.HostDeviceToken?.Value != Properties.HostDeviceToken?.Value)
            {
                return true;
            }

            // Joinability
            if (_serverProperties.JoinRestriction != Properties.JoinRestriction)
            {
                return true;
            }

            // Readability
            if (_serverProperties.ReadRestriction != Properties.ReadRestriction)
            {
                return true;
            }

            // Keywords
            if (_serverProperties.Keywords?.Length != Properties.Keywords?.Length)
            {
                return true;
            }

            // For equal lengths the order matters, so a,b against b,a counts as a change.
            if (_serverProperties.Keywords != null &&
                Properties.Keywords != null &&
                !_serverProperties.Keywords.SequenceEqual(Properties.Keywords)
            )
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sets the secure device address read from XUserService for the current user on the local
        /// handle, so it is published with the next Sync. A failed call is logged by TryExecute and
        /// otherwise ignored.
        /// </summary>
        private void SetSecureDeviceAddress()
        {
            var secureDeviceAddress = XUserService.ReadSecureDeviceAddress();

            var result = XAPI.TryExecute(
                () => SDK.XBL.XblMultiplayerSessionCurrentUserSetSecureDeviceAddressBase64(Handle.Value, secureDeviceAddress),
                "Unable to set the sessions secure device address. (" + secureDeviceAddress + ")"
            );

            if (result)
            {
                XConsole.Log<XSession>("Set the sessions secure device address.");
            }
        }

        /// <summary>
        /// Acts only on a real transition. Setting true when a search handle exists, or false when
        /// none exists, does nothing beyond logging.
        /// </summary>
        private IEnumerator SetSearchability(bool searchability)
        {
            XConsole.Log<XSession>($"Setting searchability :: {SearchHandle != null} -> {searchability}.");

            if (searchability && SearchHandle == null)
            {
                yield return CreateSearchHandle();
            }

            if (!searchability && SearchHandle != null)
            {
                yield return CloseSearchHandle();
            }
        }

        /// <summary>
        /// Creates a search handle for Reference carrying the collected tags and no number or
        /// string attributes. SearchHandle is assigned only on success, which is what makes
        /// Searchable report true.
        /// </summary>
        private IEnumerator CreateSearchHandle()
        {
            var tags = _tags.Select(x => new XblMultiplayerSessionTag(x)).ToArray();
            var nums = Array.Empty<XblMultiplayerSessionNumberAttribute>();
            var strings = Array.Empty<XblMultiplayerSessionStringAttribute>();
            var userContext = XUserService.CurrentUser.UserContext;
            bool searchHandleSuccess = false;
            XblMultiplayerSearchHandle searchHandle = null;

            yield return XAPI.TryExecuteAsync<XblMultiplayerSearchHandle>(
                resolve =>
                {
                    SDK.XBL.XblMultiplayerCreateSearchHandleAsync(
                        userContext,
                        Reference,
                        tags,
                        nums,
                        strings,
                        (hr, r) =>
                        {
                            resolve(hr, r);
                        }
                    );
                },
                (x, y) =>
                {
                    searchHandle = y;
                    searchHandleSuccess = x;
                },
                "Unable to create a search handle."
            );

            if (!searchHandleSuccess)
            {
                yield break;
            }

            SearchHandle = searchHandle;
            XConsole.Log<XSession>("Search handle created.");
        }

        /// <summary>
        /// Deleting needs the search handle's ID, so a failure to read it ends the coroutine with
        /// SearchHandle unchanged. SearchHandle is cleared only after the service confirms the
        /// delete.
        /// </summary>
        private IEnumerator CloseSearchHandle()
        {
            if (SearchHandle == null)
            {
                yield break;
            }

            if (!GetSearchHandleId(out var searchHandleId))
            {
                yield break;
            }

            var userContext = XUserService.CurrentUser.UserContext;
            bool searchHandleSuccess = false;

            XConsole.Log<XSession>("Received the search handle Id {0} :: Deleting it.", searchHandleId);

            yield return XAPI.TryExecuteAsync<object>(
                resolve =>
                {
                    SDK.XBL.XblMultiplayerDeleteSearchHandleAsync(
                        userContext,
                        searchHandleId,
                        hr =>
                        {
                            resolve(hr, null);
                        }
                    );
                },
                (x, _) =>
                {
                    searchHandleSuccess = x;
                },
                "Unable to close the search handle."
            );

            if (searchHandleSuccess)
            {
                XConsole.Log<XSession>("Search handle deleted.");
                SearchHandle = null;
            }
        }

        /// <summary>
        /// Returns false with a null ID when the ID could not be read.
        /// </summary>
        private bool GetSearchHandleId(out string searchHandleId)
        {
            searchHandleId = null;
            string id = null;

            if (!XAPI.TryExecute(() => SDK.XBL.XblMultiplayerSearchHandleGetId(SearchHandle, out id), "Unable to get the search handle id."))
            {
                return false;
            }

            searchHandleId = id;
            return true;
        }

        /// <summary>
        /// The local event handler is always removed. The service-side subscription is only cleared
        /// while the user is still a member, since after leaving the handle no longer represents a
        /// member of the session.
        /// </summary>
        private void UnsubscribeFromChangeEvents(bool disposing = false)
        {
            XUserService.MultiplayerSessionChanged -= OnMultiplayerSessionChanged;

            if (disposing)
            {
                XConsole.Log<XSession>("Disposed the multiplayer session changed event.");
            }

            if (_sessionLeft)
            {
                if (!disposing)
                {
                    XConsole.LogWarning<XSession>(
                        "Skipped unsubscribing from the session change events, because the user already left the session. Be sure to call this method before leaving. (xbox constraint)"
                    );
                }

                return;
            }

            var result = XAPI.TryExecute(
                () => SDK.XBL.XblMultiplayerSessionSetSessionChangeSubscription(
                    Handle.Value,
                    XblMultiplayerSessionChangeTypes.None
                ),
                "Unable to unsubscribe from session changes."
            );

            if (result)
            {
                XConsole.Log<XSession>("Unregistered from session change events.");
            }
        }

        /// <summary>
        /// Adds the event handler and asks the service for member-list change notifications only.
        /// </summary>
        private void SubscribeToChangeEvents()
        {
            XUserService.MultiplayerSessionChanged += OnMultiplayerSessionChanged;

            var result = XAPI.TryExecute(
                () =>
                    SDK.XBL.XblMultiplayerSessionSetSessionChangeSubscription(
                        Handle.Value,
                        XblMultiplayerSessionChangeTypes.MemberListChange
                    ),
                "Unable to subscribe to session changes."
            );

            if (result)
            {
                XConsole.Log<XSession>("Subscribed to session change events.");
            }
        }

        /// <summary>
        /// Notifications arrive for any session, so only those whose session name equals Id are
        /// handled. Processing is queued as a coroutine so that the fetch and compare can wait.
        /// </summary>
        private void OnMultiplayerSessionChanged(object sender, XblMultiplayerSessionChangeEventArgs eventArgs)
        {
            if (eventArgs.SessionReference.SessionName != Id.ToString())
            {
                return;
            }

            XPlatformService.EnqueueCoroutine(OnSessionChanged(eventArgs));
        }

        /// <summary>
        /// The reference is built from the title's SCID, the template and Id. The handle is created
        /// locally with the current user as the only initiator, the given member limit and open
        /// visibility, and the object is marked as owner. Nothing is sent to the service here.
        /// </summary>
        private void CreateXblSession(XSessionCreationOptions creationOptions)
        {
            var owner = XUserService.CurrentUser.XUID;
            var scid = XPlatformService.Resources.XboxLiveSettings.SCID;

            Reference = SDK.XBL.XblMultiplayerSessionReferenceCreate(
                scid,
                Template,
                Id.ToString()
            );

            XConsole.Log<XSession>("Session reference created.");

            var initArgs = new XblMultiplayerSessionInitArgs
            {
                InitiatorXuids = new[] { owner },
                MaxMembersInSession = creationOptions.MaxUsers,
                Visibility = XblMultiplayerSessionVisibility.Open
            };

            Handle = new XSessionHandle(
                SDK.XBL.XblMultiplayerSessionCreateHandle(
                    owner,
                    Reference,
                    initArgs
                )
            );

            XConsole.Log<XSession>("Session handle created.");

            _isOwner = true;
        }

        /// <summary>
        /// Drops the event when the session is closed, the number is stale or the handle is gone.
        /// Otherwise it fetches the latest session, waits for burst prevention, and compares it
        /// with the current handle. Only a real difference swaps handles, refreshes state and may
        /// raise MembersChanged or trigger the closure handling.
        /// </summary>
        private IEnumerator OnSessionChanged([NotNull] XblMultiplayerSessionChangeEventArgs eventArgs)
        {
            if (Closed)
            {
                XConsole.LogWarning<XSession>("Session change event ignored, because the session is closed.");
                yield break;
            }

            // Change numbers must increase. _lastChangeNumber starts at 0, so the first event with a
            // number of 1 or more is processed. Repeats or older events, such as 5 arriving after
            // 7, are dropped.
            if (eventArgs.ChangeNumber <= _lastChangeNumber)
            {
                XConsole.LogWarning<XSession>(
                    $"Session change event ignored, because the change number is lower then the last update. :: Current Number {_lastChangeNumber} :: Event's Change Number {eventArgs.ChangeNumber}"
                );

                yield break;
            }

            if (Handle?.Disposed ?? true)
            {
                XConsole.LogWarning<XSession>(
                    "Session change event ignored, because the session handle has already been disposed."
                );

                yield break;
            }

            XConsole.Log<XSession>(
                $"Session changed event :: Branch {eventArgs.Branch} :: ChangeNumber {eventArgs.ChangeNumber} :: Name {eventArgs.SessionReference?.SessionName} :: Template {eventArgs.SessionReference?.SessionTemplateName}"
            );

            // Recorded before the fetch, so a failed fetch still uses up this change number.
            _lastChangeNumber = eventArgs.ChangeNumber;

            var userContext = XUserService.CurrentUser.UserContext;
            bool success = false;
            XblMultiplayerSessionHandle sessionHandle = null;

            yield return XAPI.TryExecuteAsync<XblMultiplayerSessionHandle>(
                resolve =>
                {
                    SDK.XBL.XblMultiplayerGetSessionAsync(
                        userContext,
                        eventArgs.SessionReference,
                        (hr, r) =>
                        {
                            resolve(hr, r);
                        }
                    );
                },
                (x, y) =>
                {
                    success = x;
                    sessionHandle = y;
                },
                "Unable to fetch the session referenced in the change event."
            );

            if (!success)
            {
                yield break;
            }

            if (sessionHandle == null)
            {
                XConsole.LogWarning<XSession>(
                    "Session change event ignored, because the session handle that has been fetched was null, despite indicating success."
                );

                yield break;
            }

            XConsole.Log<XSession>($"The session from the change event has been fetched. :: 0x{sessionHandle}");

            // The handle can be disposed during this wait, which is why it is checked again right
            // after.
            yield return XSessionsService.ApplyBurstPrevention();

            if (Handle?.Disposed ?? true)
            {
                XConsole.LogWarning<XSession>(
                    "Session change event ignored, because the session handle has been disposed while processing this change event."
                );

                yield break;
            }

            var comparison = SDK.XBL.XblMultiplayerSessionCompare(
                Handle.Value,
                sessionHandle
            );

            // A change number with no actual difference keeps the current handle. The fetched
            // handle is closed unused.
            if (comparison == XblMultiplayerSessionChangeTypes.None)
            {
                SDK.XBL.XblMultiplayerSessionCloseHandle(sessionHandle);
                XConsole.Log<XSession>("Session comparision yielded that no changes were made.");
                yield break;
            }

            // The old native handle is closed before the wrapper is replaced, so exactly one
            // handle stays open.
            SDK.XBL.XblMultiplayerSessionCloseHandle(Handle.Value);
            Handle = new XSessionHandle(sessionHandle);

            XConsole.Log<XSession>("Session handle updated.");

            RefreshProperties();
            // Warnings are suppressed because a closed session simply empties Members here.
            RefreshMembers(true);
            ProcessSessionChanges(comparison);

            XConsole.Log<XSession>("Session change event has been processed. :: Comparision Result {0} :: Properties {1}", comparison, XUtils.TryJsonSerialize(Properties));

            // Closed is read from the refreshed properties, so this reflects a closure published
            // by another member, such as the owner leaving and syncing.
            if (Closed)
            {
                // Avoid burst requests created by these async callback functions
                yield return XSessionsService.ApplyBurstPrevention();
                yield return HandleExternalSessionClosure();
            }
        }

        /// <summary>
        /// Leaves only when the settings enable automatic leaving and the closed session is either
        /// the current session or no session is current. It waits for the sessions service lock
        /// before leaving.
        /// </summary>
        private IEnumerator HandleExternalSessionClosure()
        {
            if (!XPlatformService.Resources.MultiplayerSettings.AutoLeaveOnSessionClosure)
            {
                XConsole.Log<XSession>("Detected that the session has been closed by the creator.");
                yield break;
            }

            // With no current session the check is skipped and the leave still goes ahead.
            if (XSessionsService.Session != null)
            {
                if (XSessionsService.Session.Reference.SessionName != Id.ToString())
                {
                    XConsole.LogWarning<XSession>(
                        $"Detected that the session has been closed by the creator, but it's not the current session. :: Current Session {XSessionsService.Session.Reference.SessionName} :: Session to leave {Id}"
                    );

                    yield break;
                }
            }

            XConsole.Log<XSession>("Detected that the session has been closed by the creator. Leaving it now.");

            if (XSessionsService.Locked)
            {
                XConsole.LogWarning<XSession>("Session service is currently locked due to internal operations, waiting for the lock to be released.");
                yield return new WaitUntil(() => !XSessionsService.Locked);
            }

            yield return XSessionsService.Leave();
        }

        /// <summary>
        /// Of all the comparison flags only MemberListChange is acted on; other changes are already
        /// covered by the refresh before this call.
        /// </summary>
        private void ProcessSessionChanges(XblMultiplayerSessionChangeTypes comparison)
        {
            // Tested as a bit flag, so a comparison with MemberListChange plus other flags still
            // raises the event.
            if ((comparison & XblMultiplayerSessionChangeTypes.MemberListChange) == XblMultiplayerSessionChangeTypes.MemberListChange)
            {
                InvokeMembersChangedEvent();
            }
        }

        /// <summary>
        /// Edits only the local handle and re-reads the properties; the change reaches the service
        /// on the next Sync.
        /// </summary>
        private void SetJoinability(XblMultiplayerSessionRestriction joinability)
        {
            SDK.XBL.XblMultiplayerSessionPropertiesSetJoinRestriction(
                Handle.Value,
                joinability
            );

            XConsole.Log<XSession>("Joinability updated. :: {0}", joinability);
            RefreshProperties();
        }

        /// <summary>
        /// Like SetJoinability, this is local until Sync, and the refresh makes Readability return
        /// the new value right away.
        /// </summary>
        private void SetReadability(XblMultiplayerSessionRestriction readability)
        {
            SDK.XBL.XblMultiplayerSessionPropertiesSetReadRestriction(
                Handle.Value,
                readability
            );

            XConsole.Log<XSession>("Readability updated. :: {0}", readability);
            RefreshProperties();
        }

        #endregion
    }
}
