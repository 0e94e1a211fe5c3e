using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unity.XGamingRuntime;
using UnityEngine;
using SDK = Unity.XGamingRuntime.SDK;

namespace LorvoZa.Platforms.WinGDK
{
    /// <summary>
    /// Multiplayer service.
    /// </summary>
    public class XSessionsService
    {
        /// <summary>
        /// One shared lock guards every session operation; Create, Join and Leave throw when it is
        /// already held instead of waiting, and every exit path of those coroutines must release
        /// it.
        /// </summary>
        private static readonly XLock _sessionLock = new XLock(true, 30);
        private static XGameInviteRegistrationToken _gameInviteSubscription;
        /// <summary>
        /// Set only while EnsureNoOngoingSessionExists runs Leave, so Leave can proceed inside the
        /// lock Create already holds and neither takes nor releases it.
        /// </summary>
        private static bool _cancellingOngoingSession;

        /// <summary>
        /// Represents the callback type for the session create request.
        /// </summary>
        /// <param name="session"></param>
        public delegate void XSessionCreatedCallback(XSession session);

        /// <summary>
        /// Represents the callback type for the session query request.
        /// </summary>
        /// <param name="success"></param>
        /// <param name="sessions"></param>
        public delegate void XSessionQueryCallback(bool success, XSession[] sessions);

        /// <summary>
        /// Represents the callback type for session join requests.
        /// </summary>
        /// <param name="result"></param>
        public delegate void XSessionJoinCallback(XSessionJoinResult result);

        /// <summary>
        /// Whether or not the session service can accept more requests.
        /// </summary>
        public static bool Locked => _sessionLock.Locked;

        /// <summary>
        /// Gets invoked when a session join request is received.
        /// </summary>
        public static event EventHandler<XSessionJoinRequest> JoinRequestReceived;

        /// <summary>
        /// Gets invoked when a session join request processing has failed.
        /// </summary>
        public static event EventHandler<XJoinRequestResult> JoinRequestResult;

        /// <summary>
        /// Gets the current session.
        /// </summary>
        public static XSession Session { get; private set; }

        /// <summary>
        /// Gets the current session join request.
        /// </summary>
        public static XSessionJoinRequest JoinRequest { get; private set; }

        /// <summary>
        /// Gets the last session join request result, if any.
        /// </summary>
        public static XJoinRequestResult? LastJoinRequestResult { get; private set; }

        /// <summary>
        /// Creates a new session and triggers the callback when completed.
        /// </summary>
        /// <param name="options"></param>
        /// <param name="callback"></param>
        /// <returns></returns>
        public static IEnumerator Create(XSessionCreationOptions options, XSessionCreatedCallback callback = null)
        {
            if (options == null)
            {
                throw new ArgumentException("The template creation options cannot be null.", nameof(options));
            }

            if (string.IsNullOrWhiteSpace(options.SessionTemplate))
            {
                throw new ArgumentException("The session template in the creation options cannot be null.", nameof(options));
            }

            if (!XUserService.HasPrivilege(XUserPrivilege.Multiplayer))
            {
                XConsole.LogWarning<XSessionsService>("Unable to create the session because the user doesn't have the 'Multiplayer' privilege.");
                callback?.Invoke(null);
                yield break;
            }

            if (_sessionLock.Locked)
            {
                throw new InvalidOperationException("A different code location is currently doing xbox live session API operations.");
            }

            // The lock is taken only after the argument and privilege checks, so those early exits
            // have nothing to release.
            _sessionLock.Lock();

            bool proceed = false;
            // Any session still held is left first, so Session never refers to two sessions at
            // once; if leaving fails, Create stops with a null session.
            yield return EnsureNoOngoingSessionExists((x) => proceed = x);
            if (!proceed)
            {
                _sessionLock.Unlock();
                callback?.Invoke(null);
                yield break;
            }

            // An exception while building the session would otherwise leave the lock held forever;
            // the catch releases it, reports null and rethrows.
            try
            {
                // Initialize the new session object.
                Session = new XSession(options);
                Session.Joinability = options.Joinability;
                Session.Readability = options.Readability;

                // Add the current user to the session.
                Session.Join(null);

                // Add the custom keywords to the session.
                if (options.Keywords != null)
                {
                    // Blank or whitespace keywords are skipped rather than sent to the service.
                    foreach (string keyword in options.Keywords.Where(x => !string.IsNullOrWhiteSpace(x)))
                    {
                        Session.AddKeyword(keyword);
                    }
                }

                // Add the tags to the session.
                if (options.Tags != null)
                {
                    foreach (string tag in options.Tags.Where(x => !string.IsNullOrWhiteSpace(x)))
                    {
                        Session.AddTag(tag);
                    }
                }
            }
            catch
            {
                _sessionLock.Unlock();
                callback?.Invoke(null);
                throw;
            }

            // Send the request for resource creation for the session.
            bool success = true;
            // The failure handler runs only when the sync fails; it disposes the half-built
            // session and clears Session, so later steps must check success before touching
            // Session.
            yield return Session.Sync(hr =>
            {
                success = false;
                Session.Dispose();
                Session = null;
            });

            if (!success)
            {
                _sessionLock.Unlock();
                callback?.Invoke(null);
                yield break;
            }

            // One pause is inserted after the creating sync whenever another write follows it, so
            // the next request is not sent straight after the first.
            if (options.SetCurrentUserAsHost || options.Searchable || XPlatformService.Resources.MultiplayerSettings.AutoSetActivity)
            {
                yield return ApplyBurstPrevention();
            }

            // Set the current user as the host.
            if (options.SetCurrentUserAsHost && Session.TrySetCurrentUserAsHost())
            {
                // A failed host sync is logged and swallowed; the session stays created and the
                // callback still receives it.
                yield return XAPI.ExecuteCoroutineSafe(Session.Sync(),
                                                       "Unable to sync the session after setting the host.",
                                                       false);
            }

            // Set the activity of the current user in the session if the setting is on.
            if (XPlatformService.Resources.MultiplayerSettings.AutoSetActivity)
            {
                // SetActivity is not awaited here, so a non-searchable session returns right after
                // it is started.
                Session.SetActivity();
            }

            // If the searchable flag is false, 
            // Create callback and exit early.
            if (!options.Searchable)
            {
                // Non-searchable sessions finish here without a second pause or a Searchable
                // write.
                _sessionLock.Unlock();
                callback?.Invoke(Session);
                yield break;
            }

            // Wait for the servers to take a break.
            yield return ApplyBurstPrevention();

            // Set the searchable flag.
            Session.Searchable = options.Searchable;

            // Release the lock before exiting out of the method.
            _sessionLock.Unlock();

            // Invoke the callback to let the game know the session create request has finished.
            callback?.Invoke(Session);
        }

        /// <summary>
        /// Attempts to join a session and triggers the callback when completed.
        /// </summary>
        /// <param name="session"></param>
        /// <param name="callback"></param>
        /// <returns></returns>
        public static IEnumerator Join(XSession session, XSessionJoinCallback callback)
        {
            if (session == null)
            {
                throw new ArgumentNullException(nameof(session));
            }

            // Unlike ConfirmJoinRequest, Join does not wait for the lock; a caller that is already
            // busy gets an exception.
            if (_sessionLock.Locked)
            {
                throw new InvalidOperationException("A different code location is currently doing xbox live session API operations.");
            }

            if (!XUserService.HasPrivilege(XUserPrivilege.Multiplayer))
            {
                XConsole.LogWarning<XSessionsService>("Unable to join the session because the user doesn't have the 'Multiplayer' privilege.");
                callback(XSessionJoinResult.AccountRestricted);
                yield break;
            }

            // Membership and capacity are checked against the member list held locally, which may
            // be older than the service's view; the sync below can still fail for the same
            // reasons.
            if (session.Members.Any(x => x.IsCurrentUser))
            {
                XConsole.LogWarning<XSessionsService>("Unable to join the session because the user is already a member.");
                callback(XSessionJoinResult.AlreadyJoined);
                yield break;
            }

            // For example, with MaxMembersInSession of 4 and 4 members listed, the join is refused
            // before the lock is taken.
            if (session.Members.Length >= session.Constants.MaxMembersInSession)
            {
                XConsole.LogWarning<XSessionsService>("Unable to join the session because the session is full.");
                callback(XSessionJoinResult.Full);
                yield break;
            }

            // Lock the session service before continuing.
            _sessionLock.Lock();

            // Check join ability before continuing.
            bool success = false;
            // This returns false if the join ability is invalid. 
            // For instance if the session is locked, it will result in failure and the callback is invoked.
            session.Join(x => success = x);
            // The join callback is treated as having run synchronously; if it has not set success
            // by now, the join is reported as UnableToJoin.
            if (!success)
            {
                callback(XSessionJoinResult.UnableToJoin);
                _sessionLock.Unlock();
                yield break;
            }

            // Join the session.
            yield return XAPI.ExecuteCoroutineSafe(
                session.Sync((hr) =>
                {
                    // On a failed sync this handler reports the mapped result and releases the
                    // lock itself, so the early return below must not release it a second time.
                    success = false;
                    callback(ParseSessionJoinResultFromHR(hr));
                    _sessionLock.Unlock();
                }), "Unable to sync the session after joining.", false);

            // If the yield wasn't successful, return early.
            if (!success)
            {
                yield break;
            }

            // Session is assigned only after a successful sync, so a failed join never replaces
            // the current session reference.
            Session = session;
            XConsole.Log<XSessionsService>("Session joined.");

            // Wait for the servers to take a break.
            yield return ApplyBurstPrevention();

            // Set the activity of the current user in the session if the setting is on.
            if (XPlatformService.Resources.MultiplayerSettings.AutoSetActivity)
            {
                Session.SetActivity();
                // The extra pause after SetActivity keeps the lock held until the activity write
                // has had time to go out.
                yield return ApplyBurstPrevention();
            }

            // Unlock the session service.
            _sessionLock.Unlock();

            // Invoke the callback to let any caller handle the result.
            callback(XSessionJoinResult.Success);
        }

        /// <summary>
        /// Queries sessions by the given session query and triggers the callback when completed.
        /// </summary>
        /// <param name="configure"></param>
        /// <param name="callback"></param>
        /// <returns></returns>
        public static IEnumerator Query(Action<XSessionQueryBuilder> configure, XSessionQueryCallback callback)
        {
            if (configure == null)
            {
                throw new ArgumentNullException(nameof(configure));
            }

            if (callback == null)
            {
                throw new ArgumentNullException(nameof(callback));
            }

            // If the user doesn't have the 'Multiplayer' privilege, invoke the callback and return early.
            if (!XUserService.HasPrivilege(XUserPrivilege.Multiplayer))
            {
                XConsole.LogWarning<XSessionsService>("Unable to query any multiplayer sessions because the user doesn't have the 'Multiplayer' privilege.");
                callback.Invoke(false, null);
                yield break;
            }

            // Create the query builder.
            XSessionQueryBuilder builder = new XSessionQueryBuilder();
            // Set the default template to configured multiplayer template.
            builder = builder.WithTemplateParameter(XPlatformService.Resources.MultiplayerSettings.MPMSessionTemplate);
            // Invoke the configure method.
            configure(builder);
            // Build the query object.
            XSessionQuery query = builder.Build();
            XConsole.Log<XSessionsService>("Session query has been build. :: {0}", query.TryJsonSerialize(Formatting.None));

            // Query for the server for search handles.
            bool success = false;
            XblMultiplayerSearchHandle[] searchHandles = null;
            yield return QuerySessionsInternal(query, (x) =>
            {
                success = x.Item1;
                searchHandles = x.Item2;
            });

            // Invoke the callback and return early if the query fails.
            if (!success)
            {
                callback.Invoke(false, null);
                yield break;
            }

            // searchHandles is used without a null check here, so this relies on a successful
            // query always returning an array, even an empty one.
            XConsole.Log<XSessionsService>($"Session query yielded {searchHandles.Length} result(s).");

            // Wait for the servers to take a break.
            yield return ApplyBurstPrevention();

            // Pack the search handles into session handle metadata.
            List<XSessionHandleMetadata> sessionHandleMetadatas = ProcessSearchHandles(searchHandles);

            // Initialize a sessions list to store the sessions that could be initialized.
            List<XSession> sessions = new List<XSession>();
            // Handles are loaded one at a time with a pause after each, so a query with N results
            // takes at least N burst delays when the delay is on.
            foreach (XSessionHandleMetadata sessionHandleMetadata in sessionHandleMetadatas)
            {
                // Load the session handle.
                yield return sessionHandleMetadata.LoadSessionHandle();

                // Wait for the servers to take a break.
                yield return ApplyBurstPrevention();

                // Parse session data and add to the sessions list.
                if (sessionHandleMetadata.SessionHandle != null)
                {
                    // Handles that fail to load or parse are dropped without notice, so the result
                    // can be shorter than the search count.
                    if (XSessionData.TryProcessHandle(sessionHandleMetadata.SessionHandle, out XSessionData sessionData))
                    {
                        XConsole.Log<XSessionsService>("Session handle has been processed and data has been parsed. :: {0}", sessionData.TryJsonSerialize(Formatting.None));

                        XSession session = new XSession(sessionData);
                        sessions.Add(session);
                    }
                }
            }

            // Invoke the callback.
            callback.Invoke(true, sessions.ToArray());
        }

        /// <summary>
        /// Leaves the current session the current user joined.
        /// </summary>
        /// <returns></returns>
        public static IEnumerator Leave()
        {
            // During a cancelling leave, Create already holds the lock, so the check is skipped in
            // that case.
            if (_sessionLock.Locked && !_cancellingOngoingSession)
            {
                throw new InvalidOperationException("A different code location is currently doing xbox live session API operations.");
            }

            // Ensure that there is a session to leave.
            if (Session == null)
            {
                // With no session, Leave returns before locking, so nothing needs unlocking.
                yield break;
            }

            // Lock and start leaving the session.
            if (!_cancellingOngoingSession)
            {
                _sessionLock.Lock();
            }

            // If the session was searcheable, prevent it from appearing in future queries.
            if (Session.Searchable)
            {
                Session.Searchable = false;
                yield return ApplyBurstPrevention();
            }

            // Close the session if the current user is the host.
            if (Session.IsHost)
            {
                // Only the host closes the session; other members just leave it, and it stays open
                // for the rest.
                Session.Closed = true;
            }

            // Clear the presence.
            yield return XAPI.ExecuteCoroutineSafe(Session.ClearActivity(), "Unable to clear the activity of the session.", false);

            // Wait for the servers to take a break.
            yield return ApplyBurstPrevention();

            // Finally, call the leave on the multiplayer session object.
            // Note that the errors resulting from invalid state change requests will be swallowed by the class and will not result in any exceptions.
            Session.Leave();

            // Sync with the multiplayer service.
            yield return XAPI.ExecuteCoroutineSafe(Session.Sync(),
                                                   "Unable to sync the session after leaving. Proceeding to dispose the session anyways, but the user might still be a member of this session.",
                                                   false);

            // Dispose the local session and set the local reference to null.
            Session.Dispose();
            Session = null;

            // Unlock and finish leaving the session.
            if (!_cancellingOngoingSession)
            {
                _sessionLock.Unlock();
            }
        }

        /// <summary>
        /// Confirms a session join request.
        /// </summary>
        /// <param name="request"></param>
        /// <param name="joinCallback"></param>
        /// <returns></returns>
        public static IEnumerator ConfirmJoinRequest(XSessionJoinRequest request, XSessionJoinCallback joinCallback)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            if (joinCallback == null)
            {
                throw new ArgumentNullException(nameof(joinCallback));
            }

            // A request is single-use: null means pending, true confirmed, false cancelled; once
            // it has a value, it is ignored.
            if (request.IsConfirmed.HasValue)
            {
                XConsole.LogWarning<XSessionsService>("Session join request {0} has already been {1}.", request.Id, request.IsConfirmed.Value ? "confirmed" : "cancelled");
                yield break;
            }

            XConsole.Log<XSessionsService>($"Session join request {request.Id} has been confirmed. Processing the join request.");

            // Load the session into the request object.
            if (request.Session == null)
            {
                // Load session.
                bool success = false;
                // On failure, LoadSessionFromJoinRequest has already set LastJoinRequestResult and
                // raised JoinRequestResult, so this method just stops; the request then stays
                // pending and its metadata is not disposed.
                yield return LoadSessionFromJoinRequest(request, (x) =>
                {
                    success = x;
                });

                // Exit early if failed.
                if (!success)
                {
                    yield break;
                }

                // Wait for the servers to take a break.
                yield return ApplyBurstPrevention();
            }
            else
            {
                XConsole.Log<XSessionsService>("Session is already loaded. Skipping the session load process.");
            }

            // If the session service is busy doing things like leaving a locked session,
            // wait for it to clear before joining the session.
            if (Locked)
            {
                XConsole.LogWarning<XSessionsService>("Session service is busy right now. Waiting for the lock to clear before joining the session.");
                // This waits for the lock to clear, but another operation can take it again before
                // Join runs, in which case Join throws.
                yield return new WaitUntil(() => !Locked);
            }

            // Join the session.
            yield return Join(request.Session, joinCallback);

            // Dispose the metadata to free up the memory.
            request.SessionHandleMetadata.Dispose();

            // Set the final results.
            request.IsConfirmed = true;
            // The current JoinRequest is cleared only when it is this request, so handling an
            // older request leaves a newer pending one in place.
            if (request.Id == JoinRequest?.Id)
            {
                JoinRequest = null;
            }

            XConsole.Log<XSessionsService>($"Session join request {request.Id} has been accepted and joined.");
        }

        /// <summary>
        /// Cancels a session join request.
        /// </summary>
        /// <param name="request"></param>
        public static void CancelJoinRequest(XSessionJoinRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            if (request.IsConfirmed.HasValue)
            {
                XConsole.LogWarning<XSessionsService>("Session join request {0} has already been {1}.", request.Id, request.IsConfirmed.Value ? "confirmed" : "cancelled");
                return;
            }

            // Dispose the session handle metadata to free up the memory.
            request.SessionHandleMetadata.Dispose();

            // Set the final results.
            request.IsConfirmed = false;
            if (request.Id == JoinRequest?.Id)
            {
                JoinRequest = null;
            }

            XConsole.Log<XSessionsService>($"Session join request {request.Id} cancelled and cleaned up.");
        }

        internal static void Initialize()
        {
            // In the editor or without the runtime, neither protocol activation nor invites are
            // hooked up.
            if (!XAPI.IsActive || XAPI.IsEditor)
            {
                return;
            }

            if (!XPlatformService.Resources.MultiplayerSettings.HandleMultiplayer)
            {
                return;
            }

            XConsole.Log<XSessionsService>("Initializing");

            // Register the multiplayer service for the protocol activation event.
            XPlatformService.ProtocolActivation += OnProtocolActivation;
            XConsole.Log<XSessionsService>("Registered for protocol activation.");

            // Register the multiplayer service for game invites.
            if (XAPI.TryExecute(() => SDK.XGameInviteRegisterForEvent(OnJoinRequestInitiated, out _gameInviteSubscription),
                                "Unable to register for game invites.",
                                false))
            {
                XConsole.Log<XSessionsService>("Registered for game invites.");
            }
        }

        internal static void Uninitialize()
        {
            if (!XAPI.IsActive)
            {
                return;
            }

            XPlatformService.ProtocolActivation -= OnProtocolActivation;

            // A null token means registration never happened, so there is nothing to unregister.
            if (_gameInviteSubscription == null)
            {
                return;
            }

            SDK.XGameInviteUnregisterForEvent(_gameInviteSubscription);
        }

        internal static IEnumerator ApplyBurstPrevention()
        {
            if (XPlatformService.Resources.MultiplayerSettings.UseMultiplayerBurstPrevention)
            {
                // Real-time seconds are used, so the pause still runs when Time.timeScale is zero.
                yield return new WaitForSecondsRealtime(XPlatformService.Resources.MultiplayerSettings.MultiplayerBurstDelay);
            }
        }

        private static IEnumerator LoadSessionFromJoinRequest(XSessionJoinRequest joinRequest, Action<bool> callback)
        {
            int hr = 0;

            XConsole.Log<XSessionsService>(
                string.Format("Loading the session handle from the join request '{0}'.",
                              joinRequest.Id));

            // Load the session handle for this metadata.
            yield return joinRequest.SessionHandleMetadata.LoadSessionHandle(false, (x) => hr = x);

            // Ensure the session handle is valid.
            if (joinRequest.SessionHandleMetadata.SessionHandle == null)
            {
                // Both listed HRESULTs are reported as not found; every other failure code becomes
                // an unknown error.
                LastJoinRequestResult = (uint)hr switch
                {
                    0x80070714 => XJoinRequestResult.Fail_NotFound,
                    XHRConstants.HTTP_E_STATUS_NOT_FOUND => XJoinRequestResult.Fail_NotFound,
                    _ => XJoinRequestResult.Fail_UnknownError,
                };

                XConsole.LogError<XSessionsService>(
                    string.Format("Unable to load the session handle from the metadata. Failing with result '{0}'.",
                                  LastJoinRequestResult.Value));

                JoinRequestResult?.Invoke(typeof(XSessionsService), LastJoinRequestResult.Value);

                // Exit early.
                callback.Invoke(false);
                yield break;
            }

            // Process the handle and create session data object.
            if (!XSessionData.TryProcessHandle(joinRequest.SessionHandleMetadata.SessionHandle, out XSessionData sessionData))
            {
                LastJoinRequestResult = XJoinRequestResult.Fail_UnknownError;
                XConsole.LogError<XSessionsService>(
                    string.Format("Session handle couldn't be processed. Failing with result '{0}'.",
                                  LastJoinRequestResult.Value));

                JoinRequestResult?.Invoke(typeof(XSessionsService), LastJoinRequestResult.Value);

                // Exit early.
                callback.Invoke(false);
                yield break;
            }

            XConsole.Log<XSessionsService>("Processed the session invite's session handle. :: " + sessionData.TryJsonSerialize(Formatting.None));

            // Create the session object from the session data object, and assign it to the join request.
            try
            {
                // The session object is built from parsed data without contacting the service; the
                // capacity check below uses that snapshot.
                joinRequest.Session = new XSession(sessionData);

                if (joinRequest.Session.Members.Length >= joinRequest.Session.Constants.MaxMembersInSession)
                {
                    LastJoinRequestResult = XJoinRequestResult.Fail_Full;
                    XConsole.LogWarning<XSessionsService>("Unable to join the session because the session is full.");
                    // The callback runs before the event here, while the other failure paths raise
                    // the event first.
                    callback.Invoke(false);
                    JoinRequestResult?.Invoke(typeof(XSessionsService), LastJoinRequestResult.Value);
                    yield break;
                }

                LastJoinRequestResult = XJoinRequestResult.Success;
                XConsole.Log<XSessionsService>("Loaded the XSession into the session join request.");
                callback.Invoke(true);
            }
            catch (Exception ex)
            {
                LastJoinRequestResult = XJoinRequestResult.Fail_UnknownError;
                XConsole.LogException(typeof(XSessionsService),
                                      string.Format("Unable to recover the XSession from the session data. Failing with result '{0}'.",
                                                    LastJoinRequestResult.Value),
                                      ex);
                JoinRequestResult?.Invoke(typeof(XSessionsService), LastJoinRequestResult.Value);
                callback.Invoke(false);
            }
        }

        private static void OnProtocolActivation(object sender, string launchUri)
        {
            XConsole.Log<XSessionsService>("Protocol activation event has triggered. :: " + launchUri);
            // Launch URIs from protocol activation go through the same path as invites, with a
            // zero context.
            OnJoinRequestInitiated(default, launchUri);
        }

        private static void OnJoinRequestInitiated(IntPtr context, string inviteUri)
        {
            XConsole.Log<XSessionsService>("Join request received from xbox live. :: " + inviteUri);

            // If the user doesn't have the multiplayer privilege, 
            // return early, discarding the join request.
            if (!XUserService.HasPrivilege(XUserPrivilege.Multiplayer))
            {
                XConsole.Log<XSessionsService>("Skipped the processing of the join request, because the user doesn't have the 'Multiplayer' privilege.");
                LastJoinRequestResult = XJoinRequestResult.Fail_AccountRestrictions;
                JoinRequestResult?.Invoke(typeof(XSessionsService), LastJoinRequestResult.Value);
                return;
            }

            // Create a join request object.
            XSessionJoinRequest request = new XSessionJoinRequest(inviteUri, context);

            // If the AutoLoadSessionsOnJoinRequest setting is set to false,
            // initialize a join request and trigger the event from here.
            if (!XPlatformService.Resources.MultiplayerSettings.AutoLoadSessionsOnJoinRequest)
            {
                // Without auto-load, the request is published before any session is loaded, and
                // ConfirmJoinRequest loads it later.
                JoinRequest = request;
                JoinRequestReceived?.Invoke(typeof(XSessionsService), JoinRequest);
                return;
            }

            // Else, load the session handle from the uri 
            // and create the session object and assign it to the join request.
            XConsole.Log<XSessionsService>("Loading the session for the join request as configured in the multiplayer settings.");
            // With auto-load, the event fires only after a successful load; a failure is reported
            // only through JoinRequestResult.
            XPlatformService.EnqueueCoroutine(LoadSessionFromJoinRequest(request, (success) =>
            {
                if (!success)
                {
                    return;
                }

                XConsole.Log<XSessionsService>("Session has been loaded for the join request. Proceeding to distribute the join request event to the game for processing.");
                JoinRequest = request;
                JoinRequestReceived?.Invoke(typeof(XSessionsService), JoinRequest);
            }));
        }

        private static XSessionJoinResult ParseSessionJoinResultFromHR(int hr)
        {
            // A zero HRESULT is never passed here by Join, because the handler runs only on sync
            // failure; the Success case only keeps the mapping complete.
            switch ((uint)hr)
            {
                case 0x0:
                    return XSessionJoinResult.Success;
                case XHRConstants.HTTP_E_STATUS_FORBIDDEN:
                    return XSessionJoinResult.Forbidden;
                case XHRConstants.HTTP_E_STATUS_NOT_FOUND:
                    return XSessionJoinResult.NotFound;
                default:
                    return XSessionJoinResult.UnknownError;
            }
        }

        private static IEnumerator EnsureNoOngoingSessionExists(Action<bool> callback)
        {
            // If no reference, continue.
            if (Session == null)
            {
                callback(true);
                yield break;
            }

            XConsole.Log<XSessionsService>("Ongoing session detected. Leaving it now.");

            // Make an attempt to leave the ongoing session.
            bool proceed = false;
            _cancellingOngoingSession = true;
            // proceed becomes false if Leave throws; Leave catches its own sync failures, so in
            // the normal case it ends up true.
            yield return XAPI.ExecuteCoroutineSafe(Leave(), "An error occurred when trying to leave the ongoing session.", false, (x) => proceed = x);
            // The flag is cleared before anything else runs, so a later ordinary Leave takes and
            // releases the lock itself.
            _cancellingOngoingSession = false;
            // If failed, return early.
            if (!proceed)
            {
                callback(false);
                yield break;
            }

            // Wait for the servers to take a break.
            yield return ApplyBurstPrevention();

            // Continue
            XConsole.Log<XSessionsService>("No more ongoing session detected. Continuing.");
            callback(true);
        }

        private static List<XSessionHandleMetadata> ProcessSearchHandles(XblMultiplayerSearchHandle[] searchHandles)
        {
            // Initialize a handle ids list and try fill it by resolving the search handles into handle ids.
            List<XSessionHandleMetadata> metadatas = new List<XSessionHandleMetadata>();
            for (int i = 0; i < searchHandles.Length; i++)
            {
                var searchHandle = searchHandles[i];
                string handleId = null;

                // Get the handle id of the search handle.
                if (XAPI.TryExecute(() => SDK.XBL.XblMultiplayerSearchHandleGetId(searchHandle, out handleId),
                                    string.Format("Unable to load the seassion handle from the search handle at index {0}.", i),
                                    false))
                {
                    // A handle whose id cannot be read is skipped but still closed below.
                    metadatas.Add(new XSessionHandleMetadata(handleId));

                    XConsole.Log<XSessionsService>(
                        $"Search handle at index {i} has been resolved to a session handle. {handleId}");

                }

                // We are done here so we can close the search handle.
                SDK.XBL.XblMultiplayerSearchHandleCloseHandle(searchHandle);
            }

            return metadatas;
        }

        private static IEnumerator QuerySessionsInternal(XSessionQuery query, Action<(bool, XblMultiplayerSearchHandle[])> callback)
        {
            XblContextHandle context = XUserService.CurrentUser.UserContext;
            string scid = XPlatformService.Resources.XboxLiveSettings.SCID;
            string socialGroup = string.IsNullOrWhiteSpace(query.SocialGroup) ? null : query.SocialGroup;
            string searchTerm = string.IsNullOrWhiteSpace(query.SearchTerm) ? null : query.SearchTerm;
            // Results are ordered by creation time when no attribute is given.
            string orderByAttribute = string.IsNullOrWhiteSpace(query.OrderByAttribute) ? "createdTime" : query.OrderByAttribute;

            bool success = false;
            XblMultiplayerSearchHandle[] searchHandles = null;
            yield return XAPI.TryExecuteAsync<XblMultiplayerSearchHandle[]>(
                resolve => SDK.XBL.XblMultiplayerGetSearchHandlesAsync(context,
                                                                       scid,
                                                                       query.Template,
                                                                       orderByAttribute,
                                                                       query.OrderAscending,
                                                                       searchTerm,
                                                                       socialGroup,
                                                                       (hr, handles) => resolve(hr, handles)),
                (x, y) =>
                {
                    searchHandles = y;
                    success = x;
                },
                "Unable to query for search handles.");

            // Limit the amount of search handles based on the query max entries limit.
            // The handles cut off are closed here; ProcessSearchHandles closes the ones kept.
            if (query.MaxEntries != 0 && searchHandles != null && searchHandles.Length > query.MaxEntries)
            {
                foreach (var searchHandle in searchHandles.Skip((int)query.MaxEntries))
                {
                    SDK.XBL.XblMultiplayerSearchHandleCloseHandle(searchHandle);
                }

                searchHandles = searchHandles.Take((int)query.MaxEntries).ToArray();
            }

            callback?.Invoke((success, searchHandles));
        }
    }
}
