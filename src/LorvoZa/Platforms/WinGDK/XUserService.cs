/*
 * Signs a user in and caches that user's profile in CurrentUser as a chain of Unity coroutines.
 * LoginUser runs LoginUserInternal, which tries a silent default-user add and falls back to UI
 * sign-in or UI issue resolution. FetchUserId then creates CurrentUser, and FetchUserMetaData
 * fills its fields one step after another. The last step registers handlers that re-raise
 * multiplayer notifications as the public events. In the Editor, most steps skip the SDK and read
 * _editorUserConfig or fixed defaults instead. Each metadata step dereferences CurrentUser, so
 * FetchUserId must succeed before FetchUserMetaData runs.
 */
using System;
using System.Collections;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Unity.XGamingRuntime;
using UnityEngine;

namespace LorvoZa.Platforms.WinGDK
{
    public static class XUserService
    {
        /// <summary>
        /// Receives the HRESULT and user handle that AddDefaultUserSilently or AddUserWithUI
        /// produces; callers capture it into a local before reading it.
        /// </summary>
        private delegate void AddUserCallback(XAddUserResult result);

        /// <summary>
        /// Carries a coarse outcome between the login coroutines; callers store it in a nullable
        /// local, so null means the callback never fired.
        /// </summary>
        private delegate void UserCallback(XUserResult result);

        /// <summary>
        /// HRESULT values that the login code compares directly: S_OK and the two sign-in error
        /// codes choose branches in LoginUserInternal and FetchUserId.
        /// </summary>
        private const int S_OK = 0;
        private const int E_INVALIDARG = unchecked((int) 0x80070057);
        private const int E_GAMEUSER_RESOLVE_USER_ISSUE_REQUIRED = unchecked((int) 0x89245102);
        private const int E_GAMEUSER_NO_DEFAULT_USER = unchecked((int) 0x89245106);

        /// <summary>
        /// Set only by PrepareEnvironmentForUserDataFetching in the Editor, and null when no asset
        /// is found; every reader uses ?. so a null config falls back to a default.
        /// </summary>
        private static IEditorUserConfiguration _editorUserConfig;
        
        // EVENT REFERENCES //
        public static event EventHandler MultiplayerConnectionIdChanged;
        /// <summary>
        /// Raised from the SDK handler below with typeof(XUserService) as sender and null args.
        /// </summary>
        public static event EventHandler MultiplayerSessionSubscriptionLost;
        /// <summary>
        /// Raised with the SDK's change args passed through unchanged.
        /// </summary>
        public static event EventHandler<XblMultiplayerSessionChangeEventArgs> MultiplayerSessionChanged;
        
        /// <summary>
        /// Replaced with a new XUser by FetchUserId on each successful id fetch; the metadata
        /// methods and HasPrivilege read it, and most of them don't check it for null.
        /// </summary>
        public static XUser CurrentUser { get; private set; }
        
        /// <summary>
        /// Top-level login coroutine; yielding LoginUserInternal makes the caller wait for the
        /// whole sign-in and metadata sequence, and its result arrives through the closure.
        /// </summary>
        public static IEnumerator LoginUser()
        {
            XUserResult? result = null;
            yield return LoginUserInternal(x => { result = x; });

            // result is nullable, and no case matches null, so a callback that never fired drops
            // through to the quit below just like UnknownError.
            switch (result)
            {
                case XUserResult.UnknownError:
                    break;
                case XUserResult.Success:
                    XConsole.Log<XPlatformService>($"User has been added :: {CurrentUser.Gamertag}");
                    yield break;
                case XUserResult.UnclearedVetoes:
                    XConsole.Log<XPlatformService>("Could not add user :: User has uncleared vetoes");
                    // Starts a fresh login nested inside this one; each further uncleared veto
                    // nests one more level, and no counter limits the retries.
                    yield return LoginUser();
                    yield break; 
            }
                
            // Reached for UnknownError, null, or any other result such as ResolveUserIssueRequired
            // coming back from the resolve path; the application then quits.
            XConsole.Log<XPlatformService>("Could not add user :: Unknown error");
            Application.Quit();
        }

        /// <summary>
        /// Answers from the cached CurrentUser.Privileges dictionary that LoadPrivilege filled,
        /// without calling the SDK; a missing user or a missing entry both count as restricted.
        /// </summary>
        public static bool HasPrivilege(XUserPrivilege privilege)
        {
            if (CurrentUser == null)
            {
                XConsole.LogError(typeof(XUserService),
                                  $"Could not load the users '{privilege}' privilege, because the user is not set. :: Restricting.");
                return false;
            }

            // An entry is missing when privilege loading is off, when the privilege isn't listed
            // in the settings, or when the editor config had no value for it.
            if (!CurrentUser.Privileges.TryGetValue(privilege, out var result))
            {
                XConsole.LogError(typeof(XUserService),
                                  $"Could not load the users '{privilege}' privilege, because the privilege wasn't loaded :: Restricting. Make sure to add it to the Xbox Live Settings if you want it checked.");
                return false;
            }

            XConsole.Log(typeof(XUserService),
                         $"Loaded the users '{privilege}' privilege :: {(result ? "No restrictions" : "Restricted")}.");

            if (result)
            {
                return true;
            }

            return false;
        }
        
        /// <summary>
        /// Starts the SDK's privilege-resolution UI for CurrentUser, so it needs a signed-in user;
        /// the call is asynchronous, and its callback only logs the HRESULT.
        /// </summary>
        public static void InvokePrivilegeUI(XUserPrivilege privilege)
        {
            XConsole.Log(typeof(XUserService), $"Invoking privilege UI :: {nameof(InvokePrivilegeUI)}");
            SDK.XUserResolvePrivilegeWithUiAsync(CurrentUser.Handle, XUserPrivilegeOptions.AllUsers, privilege, x =>
            {
                XConsole.Log(typeof(XUserService), $"{nameof(InvokePrivilegeUI)} HResult {x:x8}");
            });
            // Logged right after the async call is started, so it can appear before the UI is
            // dismissed.
            XConsole.Log(typeof(XUserService), $"Invoking privilege UI :: {nameof(InvokePrivilegeUI)} :: Complete");
        }
        
        /// <summary>
        /// Converts the current user's device id into a secure device address; it returns whatever
        /// string the SDK wrote to the out parameter, and it doesn't use TryExecute's success flag.
        /// </summary>
        public static string ReadSecureDeviceAddress()
        {
            string deviceAddress = null;
            XAPI.TryExecute(() => { return SDK.XBL.XblFormatSecureDeviceAddress(CurrentUser.DeviceId.ToString(), out deviceAddress); },
                                                                             "Unable to format the device id to a secure device address.");
            XConsole.Log(typeof(XUserService), "Received a secure device address :: '" + deviceAddress + "'");
            return deviceAddress;
        }
        
        /// <summary>
        /// Checks each configured privilege once; it does nothing when the settings turn loading
        /// off, and it warns when the list is null or empty.
        /// </summary>
        private static void LoadPrivileges()
        {
            if (!XPlatformService.Resources.XboxLiveSettings.LoadPrivileges)
            {
                return;
            }
            if ((XPlatformService.Resources.XboxLiveSettings.Privileges?.Length ?? 0) == 0)
            {
                XConsole.LogWarning(typeof(XUserService), "Xbox Live Settings are configured to load privileges, but no privileges have been specified.");
                return;
            }
            
            XConsole.Log(typeof(XUserService), "Fetching all user privileges");
            // Distinct removes repeated entries, so a privilege listed twice is checked with the
            // SDK only once; each entry is cast to XUserPrivilege.
            foreach (var p in XPlatformService.Resources.XboxLiveSettings.Privileges.Distinct())
            {
                LoadPrivilege((XUserPrivilege) p);
            }
        }

        /// <summary>
        /// Runs in this order for a reason. The environment step loads the editor config that the
        /// gamertag, local id, age and privilege readers use. The Live context must exist before
        /// the mute list, the avoid list and the multiplayer subscription read UserContext. The
        /// synchronous reads run first, then each async fetch is yielded in turn.
        /// </summary>
        private static IEnumerator FetchUserMetaData(UserCallback callback)
        {
            PrepareEnvironmentForUserDataFetching();
            CreateXboxLiveContext();
            RetrieveUserGamertag();
            RetrieveUserGuestStatus();
            RetrieveUserLocalId();
            RetrieveUserAgeInformation();

            // Async action calls
            yield return GetUserImageAsync();
            yield return TryGetUserMuteListAsync();
            yield return TryGetUserAvoidListAsync();
            LoadPrivileges();
            
            // Event Registration
            RegisterMultiplayerHooks();

            XConsole.Log(typeof(XUserService), "User loaded :: Finalizing sequence");
            // Success is reported whenever the sequence reaches this line; steps that go through
            // TryExecute only log their failures, but an exception such as the one from
            // CreateXboxLiveContext ends the coroutine before this point.
            callback.Invoke(XUserResult.Success);
        }
        
        /// <summary>
        /// Turns on multiplayer subscriptions on the user's Live context and then attaches the
        /// forwarding handlers; the Editor returns early because CreateXboxLiveContext never sets
        /// UserContext there.
        /// </summary>
        private static void RegisterMultiplayerHooks()
        {
            if (!XPlatformService.Resources.MultiplayerSettings.HandleMultiplayer)
            {
                XConsole.Log(typeof(XUserService), "Multiplayer events are disabled for the user.");
                return;
            }

            if (Application.isEditor)
            {
                // Editor has no multiplayer events.
                return;
            }

            XConsole.Log(typeof(XUserService), "Subscribing to multiplayer events for the user.");
            // Subscriptions are enabled before the handlers are attached below; a failure is only
            // logged, and the handlers are attached anyway.
            XAPI.TryExecute(
            () => { return SDK.XBL.XblMultiplayerSetSubscriptionsEnabled(CurrentUser.UserContext, true); },
            "Unable to enable the multiplayer subscriptions for the user.");
            XConsole.Log(typeof(XUserService), "Multiplayer subscriptions enabled.");
            
            XConsole.Log<XSessionsService>("Subscribing to user context for session changes.");
            
            CurrentUser.UserContext.XblMultiplayerSessionChanged            += XblMultiplayerSessionChanged;
            CurrentUser.UserContext.XblMultiplayerSessionSubscriptionLost   += XblMultiplayerSessionSubscriptionLost;
            CurrentUser.UserContext.XblMultiplayerConnectionIdChanged       += XblMultiplayerConnectionIdChanged;
        }

        /// <summary>
        /// Forwards the SDK's connection-id notification to the public event; the catch keeps an
        /// exception thrown by a subscriber from propagating back into the SDK callback.
        /// </summary>
        private static void XblMultiplayerConnectionIdChanged()
        {
            XConsole.Log(typeof(XUserService), "XblMultiplayerConnectionIdChanged has triggered. Invoking API Event.");
            try
            {
                MultiplayerConnectionIdChanged?.Invoke(typeof(XUserService), null);
            }
            catch (Exception e)
            {
                XConsole.LogException(e);
            }
        }

        /// <summary>
        /// Same forwarding pattern for a lost session subscription: subscriber exceptions are
        /// logged, not rethrown.
        /// </summary>
        private static void XblMultiplayerSessionSubscriptionLost()
        {
            XConsole.Log(typeof(XUserService), "XblMultiplayerSessionSubscriptionLost has triggered. Invoking API Event.");
            try
            {
                MultiplayerSessionSubscriptionLost?.Invoke(typeof(XUserService), null);
            }
            catch (Exception e)
            {
                XConsole.LogException(e);
            }
        }

        /// <summary>
        /// Passes the SDK's change args straight to subscribers, and catches their exceptions in
        /// the same way.
        /// </summary>
        private static void XblMultiplayerSessionChanged(XblMultiplayerSessionChangeEventArgs args)
        {
            XConsole.Log(typeof(XUserService), "XblMultiplayerSessionChanged has triggered. Invoking API Event.");
            try
            {
                MultiplayerSessionChanged?.Invoke(typeof(XUserService), args);
            }
            catch (Exception e)
            {
                XConsole.LogException(e);
            }
        }

        /// <summary>
        /// Sets CurrentUser.AgeGroup from the SDK on a device, from the editor config in the
        /// Editor, or to Unknown when the settings turn age loading off.
        /// </summary>
        private static void RetrieveUserAgeInformation()
        {
            if (XPlatformService.Resources.XboxLiveSettings.LoadAgeGroup)
            {
                if (!Application.isEditor)
                {
                    XConsole.Log(typeof(XUserService), "Fetching user's age group");
                    XUserAgeGroup ageGroup = XUserAgeGroup.Unknown;
                    // When TryExecute reports failure, AgeGroup is left as it was on the newly
                    // created XUser.
                    if (XAPI.TryExecute(
                                    () => { return SDK.XUserGetAgeGroup(CurrentUser.Handle, out ageGroup); },
                                    "Could not load the users age group."))
                    {
                        CurrentUser.AgeGroup = ageGroup;
                    }
                }
                // Editor
                else
                {
                    // ?? binds tighter than ?:, so each test reads (flag ?? false). Adult is
                    // checked first and wins if both flags are set, and a null config gives false
                    // for both and so Unknown.
                    CurrentUser.AgeGroup =
                            _editorUserConfig?.AccountType.m_IsAdult ?? false ? XUserAgeGroup.Adult :
                            _editorUserConfig?.AccountType.m_IsChild ?? false ? XUserAgeGroup.Child :
                                                                             // Looks like default is the "Age group not found" case.
                                                                             XUserAgeGroup.Unknown;
                }
                XConsole.Log(typeof(XUserService), $"Retrieved User's age group :: {CurrentUser.AgeGroup}");
            }
            else
            {
                XConsole.Log(typeof(XUserService), "Fetching user's age group :: Skipped");
                CurrentUser.AgeGroup = XUserAgeGroup.Unknown;
            }
        }

        /// <summary>
        /// On a device it reads the local id through the SDK and keeps it only on success; in the
        /// Editor it also sets XUID, because the Editor path of FetchUserId creates the user
        /// without one.
        /// </summary>
        private static void RetrieveUserLocalId()
        {
            if (!Application.isEditor)
            {
                XConsole.Log(typeof(XUserService), "Fetching local user id");
                XUserLocalId localId = null;
                if (XAPI.TryExecute(() => { return SDK.XUserGetLocalId(CurrentUser.Handle, out localId); },
                                    "Could not load the users local id."))
                {
                    CurrentUser.LocalId = localId;
                }
            }
            // Editor
            else
            {
                // Editor users always get local id 0; the XUID comes from the config string, so
                // "12345" gives 12345, while "-5" or "abc" give 0.
                CurrentUser.LocalId = new XUserLocalId() {Value = 0 };
                // Any config value that is not a valid unsigned number, or a missing config,
                // yields XUID 0.
                CurrentUser.XUID = UInt64.TryParse(_editorUserConfig?.Xuid ?? "0", out var xuid) ? xuid : 0;
            }
        }

        /// <summary>
        /// Guest status comes from the SDK on a device and is kept only on success; the Editor user
        /// is never a guest.
        /// </summary>
        private static void RetrieveUserGuestStatus()
        {
            if (!Application.isEditor)
            {
                XConsole.Log(typeof(XUserService), "Fetching guest status");
                bool isGuest = false;
                if (XAPI.TryExecute(
                                    () => { return SDK.XUserGetIsGuest(CurrentUser.Handle, out isGuest); },
                                    "Could not load the users guest status"))
                {
                    CurrentUser.IsGuest = isGuest;
                }
            }
            // Editor
            else
            {
                CurrentUser.IsGuest = false;
            }
        }

        /// <summary>
        /// Reads the gamertag in the component style chosen by GetUserGamertagStyle; in the Editor
        /// it builds one from the config and falls back to a fixed placeholder when that returns
        /// null.
        /// </summary>
        private static void RetrieveUserGamertag()
        {
            if (!Application.isEditor)
            {
                XConsole.Log(typeof(XUserService), "Fetching gamer tag");
                XUserGamertagComponent style = GetUserGamertagStyle();
                string gamertag = null;
                if (XAPI.TryExecute(
                                    () => { return SDK.XUserGetGamertag(CurrentUser.Handle, style, out gamertag); },
                                    "Could not fetch the users gamer tag."))
                {
                    CurrentUser.Gamertag = gamertag;
                }

                // Also reached when TryExecute failed and left Gamertag unset, because a new XUser
                // starts without a gamertag.
                if (CurrentUser.Gamertag == null)
                {
                    XConsole.LogWarning(typeof(XUserService), "Received success status, but gamertag is null.");
                }
            }
            // Editor
            else
            {
                CurrentUser.Gamertag = ReadEditorUserGamertag() ?? "EditorUser#1234";
            }
            XConsole.Log(typeof(XUserService), "Retrieved User's gamertag :: " + CurrentUser.Gamertag);
        }

        /// <summary>
        /// Formats the editor gamertag to match the configured style; the name is trimmed but the
        /// suffix isn't. With name " Player " and suffix "42", Modern gives "Player", UniqueModern
        /// and ModernSuffix give "Player#42", and Classic gives "2Player42".
        /// </summary>
        private static string ReadEditorUserGamertag()
        {
            if (string.IsNullOrWhiteSpace(_editorUserConfig?.Gamertag))
            {
                XConsole.LogWarning(typeof(XUserService), "Editor user configuration gamertag is null or empty");
                return null;
            }

            switch (GetUserGamertagStyle())
            {
                case XUserGamertagComponent.Classic:
                    // Classic and the two suffixed styles need a suffix; without one the method
                    // returns null, and the caller uses its placeholder instead.
                    if (string.IsNullOrWhiteSpace(_editorUserConfig.Suffix))
                    {
                        XConsole.LogWarning(typeof(XUserService), "Editor user configuration suffix is required for Classic gamertag style but is null or empty");
                        return null;
                    }

                    return $"2{_editorUserConfig.Gamertag.Trim()}{_editorUserConfig.Suffix}";
                case XUserGamertagComponent.Modern:
                    return $"{_editorUserConfig.Gamertag.Trim()}";
                case XUserGamertagComponent.UniqueModern:
                case XUserGamertagComponent.ModernSuffix:
                    if (string.IsNullOrWhiteSpace(_editorUserConfig.Suffix))
                    {
                        XConsole.LogWarning(typeof(XUserService), "Editor user configuration suffix is required for UniqueModern/ModernSuffix gamertag style but is null or empty");
                        return null;
                    }

                    return $"{_editorUserConfig.Gamertag.Trim()}#{_editorUserConfig.Suffix}";
                default:
                    // GetUserGamertagStyle only returns the four components handled above, so this
                    // branch isn't reached through that mapping.
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Creates the Live context handle that the mute list, the avoid list and the multiplayer
        /// code need; the Editor skips it, which leaves UserContext unset there.
        /// </summary>
        private static void CreateXboxLiveContext()
        {
            if (!Application.isEditor)
            {
                XConsole.Log(typeof(XUserService), "Creating xbox live context");
                XblContextHandle handle = null;
                XAPI.Execute(() => { return SDK.XBL.XblContextCreateHandle(CurrentUser.Handle, out handle); },
                             "Could not create the xbox live context.");
                CurrentUser.UserContext = handle;
                // A null handle throws InvalidOperationException, which ends the FetchUserMetaData
                // coroutine before any later step or its callback runs.
                if (CurrentUser.UserContext == null)
                {
                    throw new InvalidOperationException("Received success status, but xbox live context handle is null.");
                }
            }
        }

        /// <summary>
        /// In the Editor it loads the editor user asset through the service provider on every
        /// metadata fetch, replacing any earlier config; a missing asset leaves the field null, and
        /// every editor reader then uses its fallback.
        /// </summary>
        private static void PrepareEnvironmentForUserDataFetching()
        {
            if (Application.isEditor)
            {
                _editorUserConfig = XServiceProvider.Get<IAssetDatabaseService>()
                                                           .LoadAsset<IEditorUserConfiguration>();
                XConsole.Log(typeof(XUserService),
                             _editorUserConfig == null
                                 ? "Fetching the user's metadata :: Skipped in Editor. :: You can configure the user in the Editor by running the tool 'GDK/Tools/Configure Editor User' in your menu bar."
                                 : "Fetching the user's metadata :: Loading the Editor User");
            }
            else
            {
                XConsole.Log(typeof(XUserService), "Fetching the user's metadata");
            }
        }
        
        /// <summary>
        /// Maps the project's gamertag style setting to the SDK component; any value not listed
        /// falls back to Modern.
        /// </summary>
        private static XUserGamertagComponent GetUserGamertagStyle()
        {
            return XPlatformService.Resources.XboxLiveSettings.GamertagStyle switch
                   {
                           XGamertagStyle.Classic     => XUserGamertagComponent.Classic,
                           XGamertagStyle.Modern      => XUserGamertagComponent.Modern,
                           XGamertagStyle.UniqueModern => XUserGamertagComponent.UniqueModern,
                           XGamertagStyle.ModernSuffix => XUserGamertagComponent.ModernSuffix,
                           _                          => XUserGamertagComponent.Modern
                   };
        }

        /// <summary>
        /// Tries a silent add first. Success goes on to the user id, then to UI resolution or
        /// metadata. The two listed failure codes fall back to UI sign-in, and every other failure
        /// reports UnknownError. In the Editor the silent add returns S_OK with a null handle, so
        /// that path always runs FetchUserId and then metadata.
        /// </summary>
        private static IEnumerator LoginUserInternal(UserCallback callback)
        {
            XAddUserResult defaultUserAddResult = null;
            yield return AddDefaultUserSilently(x => { defaultUserAddResult = x; });

            if (HR.SUCCEEDED(defaultUserAddResult.HResult))
            {
                // Silent login was successful. 
                // Fetch the user identifier now.
                XConsole.Log(typeof(XUserService), "Adding the default user succeeded. :: Fetching user id.");
                XUserResult? userIdResult = null;
                yield return FetchUserId(defaultUserAddResult.UserHandle, y => { userIdResult = y; });
                XConsole.Log(typeof(XUserService), $"Fetched the User ID :: {userIdResult}");

                // Was the user id fetch successful?
                switch (userIdResult)
                {
                    // NO - Resetting the users data is required prior to retrying, 
                    //      attempt to resolve the issue with UI.
                    case XUserResult.ResolveUserIssueRequired:
                        XUserResult? result = null;
                        
                        // Sequence should wait until the XUserResolveIssueWithUiUtf16Async call is concluded.
                        yield return ResolveSigninIssueWithUI(defaultUserAddResult.UserHandle, y => { result = y; });
                        
                        // A resolve step whose callback never fires is reported as UnknownError.
                        callback(result ?? XUserResult.UnknownError);
                        break;

                    // YES - Continue loading the metadata of the user.
                    case XUserResult.Success:
                        XUserResult? metaDataResult = null;
                        // Sequence should wait until the FetchMetaData call is concluded.
                        yield return FetchUserMetaData(y => { metaDataResult = y; });
                        
                        callback(metaDataResult ?? XUserResult.UnknownError);
                        break;

                    // Only UnknownError reaches this branch from FetchUserId, and it is passed on
                    // unchanged.
                    default:
                        callback(userIdResult ?? XUserResult.UnknownError);
                        break;
                }
            }
            // Initial silent sign in failed.. fallback to visual sign in.
            else if (defaultUserAddResult.HResult == E_INVALIDARG ||
                     defaultUserAddResult.HResult == E_GAMEUSER_NO_DEFAULT_USER)
            {
                XConsole.Log(typeof(XUserService), "Adding the default user failed. :: Logging in with UI.");
                XAddUserResult userAddResult = null;
                yield return AddUserWithUI(y => { userAddResult = y; });
                if (HR.SUCCEEDED(userAddResult.HResult))
                {
                    // Login attempt was successful with visual sign in. Try the login again.
                    XConsole.Log(typeof(XUserService), "Adding user with UI succeeded. :: Fetching user id.");
                    XUserResult? userIdResult = null;
                    yield return FetchUserId(userAddResult.UserHandle, 
                                             y => { userIdResult = y; });
                    
                    XConsole.Log(typeof(XUserService), $"Fetched the user id :: {userIdResult}");

                    // Was the user id fetch successful?
                    switch (userIdResult)
                    {
                        // NO - Resetting the users data is required prior to retrying, 
                        //      attempt to resolve the issue with UI.
                        case XUserResult.ResolveUserIssueRequired:
                            // The UI-added user's handle is the one passed to resolution here.
                            XUserResult? result = null;
                            // Sequence should wait until the XUserResolveIssueWithUiUtf16Async call is concluded.
                            yield return ResolveSigninIssueWithUI(userAddResult.UserHandle, y => { result = y; });
                            callback(result ?? XUserResult.UnknownError);
                            break;
                        // YES - Continue loading the metadata of the user.
                        case XUserResult.Success:
                            XUserResult? metaDataResult = null;
                            // Sequence should wait until the FetchMetaData call is concluded.
                            yield return FetchUserMetaData(y => { metaDataResult = y; });
                            callback(metaDataResult ?? XUserResult.UnknownError);
                            break;
                        default:
                            callback(userIdResult ?? XUserResult.UnknownError);
                            break;
                    }
                }
                else
                {
                    // When UI sign-in fails, resolution is attempted with the handle from the
                    // silent attempt, not from the UI attempt.
                    XConsole.Log(typeof(XUserService), "Adding user with UI failed. :: Try resolving issue with UI.");
                    XUserResult? result = null;
                    yield return ResolveSigninIssueWithUI(defaultUserAddResult.UserHandle, y => { result = y; });
                    
                    callback(result ?? XUserResult.UnknownError);
                }
            }
            else
            {
                callback.Invoke(XUserResult.UnknownError);
            }
        }
        
        /// <summary>
        /// Turns the SDK's callback-based user add into a coroutine. The callback completes a
        /// TaskCompletionSource, and WaitForEnumerator is yielded until it is done; the timeout is
        /// 30 * 1000 = 30000 with the ThrowCancelledException strategy. The Editor returns S_OK and
        /// a null handle at once.
        /// </summary>
        private static IEnumerator AddDefaultUserSilently(AddUserCallback callback)
        {
            XConsole.Log(typeof(XUserService), "Adding default user silently.");
            if (Application.isEditor)
            {
                XConsole.Log(typeof(XUserService), "Adding default user silently. :: Skipped in Editor.");
                callback?.Invoke(new XAddUserResult(S_OK, null));
                yield break;
            }

            var tcs = new TaskCompletionSource<XAddUserResult>();
            XAPI.Execute(() =>
            {
                return SDK.XUserAddAsync(XUserAddOptions.AddDefaultUserSilently,
                                              (hr, userHandle) => { tcs.SetResult(new XAddUserResult(hr, userHandle)); });
            }, "Could not add default user silently.");

            yield return XAPI.WaitForEnumerator(tcs: tcs,
                                            timeout: 30 * 
                                                               1000, 
                                            @finally: null, 
                                            timeoutStrategy: XTimeoutStrategy.ThrowCancelledException,
                                            "Timeout while waiting for the default user to be added.");
            // Task.Result is read only after the wait, when the SDK callback has already set it.
            XConsole.Log(typeof(XUserService), $"Adding default user silently. :: Complete :: 0x{tcs.Task.Result.HResult:x8}");
            callback?.Invoke(tcs.Task.Result);
        }

        /// <summary>
        /// Same callback-to-task pattern with XUserAddOptions.None and a timeout of -1; it has no
        /// Editor branch because in the Editor the silent add always succeeds and this is never
        /// called.
        /// </summary>
        private static IEnumerator AddUserWithUI(AddUserCallback callback)
        {
            XConsole.Log(typeof(XUserService), "Adding user with UI");
            var tcs = new TaskCompletionSource<XAddUserResult>();
            XAPI.Execute(() =>
            {
                return SDK.XUserAddAsync(XUserAddOptions.None,
                                              (hr, userHandle) => { tcs.SetResult(new XAddUserResult(hr, userHandle)); });
            }, "Could not add user with UI.");

            yield return XAPI.WaitForEnumerator(tcs,
                                            -1, 
                                            @finally: null,
                                            timeoutStrategy: XTimeoutStrategy.ThrowCancelledException,
                                            null);
            
            XConsole.Log(typeof(XUserService), $"Adding user with UI :: Complete :: 0x{tcs.Task.Result.HResult:x8}");
            callback.Invoke(tcs.Task.Result);
        }

        /// <summary>
        /// Shows the SDK's issue-resolution UI and waits with XAPI.WaitFor, which isn't yielded. A
        /// failed HRESULT is reported as UnclearedVetoes, which makes LoginUser retry; otherwise
        /// the user id is fetched again, and metadata is loaded only when that succeeds.
        /// </summary>
        private static IEnumerator ResolveSigninIssueWithUI(XUserHandle userHandle, UserCallback callback)
        {
            XConsole.Log(typeof(XUserService), "Resolving sign in issues with UI");
            var tcs = new TaskCompletionSource<int>();
            SDK.XUserResolveIssueWithUiUtf16Async(userHandle, null, r => { tcs.SetResult(r); });
            XAPI.WaitFor(tcs, -1);
            
            XConsole.Log(typeof(XUserService), $"ResolveSigninIssueWithUI :: Callback :: HR {tcs.Task.Result:x8}");
            if (!HR.SUCCEEDED(tcs.Task.Result))
            {
                XConsole.Log(typeof(XUserService), "ResolveSigninIssueWithUI :: Uncleared Vetoes");
                callback?.Invoke(XUserResult.UnclearedVetoes);
                yield break;
            }

            XUserResult? result = null;
            // Sequence should wait until the FetchUserId call is concluded.
            yield return FetchUserId(userHandle, x => { result = x; });

            // A fetch result other than Success, such as ResolveUserIssueRequired or UnknownError,
            // is passed to the caller unchanged.
            if (result != XUserResult.Success)
            {
                XConsole.Log(typeof(XUserService), $"ResolveSigninIssueWithUI :: User added callback result with {result}");
                callback?.Invoke(result ?? XUserResult.UnknownError);
                yield break;
            }
            
            callback?.Invoke(result ?? XUserResult.UnknownError);
            // Sequence should wait until the FetchMetaData call is concluded.
            yield return FetchUserMetaData(x => { result = x; });
        }

        /// <summary>
        /// Loads the large gamer picture when the settings enable it, then decodes the bytes into a
        /// sprite; the Editor only logs a warning.
        /// </summary>
        private static IEnumerator GetUserImageAsync()
        {
            if (!XPlatformService.Resources.XboxLiveSettings.LoadProfilePicture)
            {
                yield break;
            }

            if (Application.isEditor)
            {
                XConsole.LogWarning(typeof(XUserService), "Loading the user's profile picture is not yet implemented in editor environment.");
                yield break;
            }

            XConsole.Log(typeof(XUserService), "Fetching user's profile picture");
            yield return XAPI.ExecuteAsync(invokerWithHandler: handler =>
                                           {
                                               SDK.XUserGetGamerPictureAsync(CurrentUser.Handle,
                                                                                  XUserGamerPictureSize.Large,
                                                                                  (x, y) => { handler.Invoke(x, y); });
                                           },
                                           onResult: (byte[] result) =>
                                                   {
                                                       CurrentUser.ProfileImageBytes = result;
                                                   },
                                           "Could not load the users profile image.");
            // The length log treats null bytes as 0, so a failed fetch still logs without
            // throwing.
            XConsole.Log(typeof(XUserService), $"Retrieved user's profile picture :: {CurrentUser.ProfileImageBytes?.Length ?? 0} byte(s) loaded");

            try
            {
                XConsole.Log(typeof(XUserService), "Creating a sprite from the profile image bytes.");
                // LoadImage resizes the 1x1 texture to the decoded image, so the rect built below
                // covers the whole picture, with its pivot at the center.
                Texture2D profilePicture2D = new Texture2D(1, 1); // Create a temporary texture to load the bytes 'into'.
                ImageConversion.LoadImage(profilePicture2D, CurrentUser.ProfileImageBytes);
                CurrentUser.ProfileImage = Sprite.Create(profilePicture2D,
                                                         new Rect(0.0f,
                                                                  0.0f,
                                                                  profilePicture2D.width,
                                                                  profilePicture2D.height),
                                                         new Vector2(0.5f, 0.5f));
                XConsole.Log(typeof(XUserService), $"Gamer Picture loaded as sprite.");
            }
            catch (Exception e)
            {
               XConsole.LogException(e);
            }
        }
        
        /// <summary>
        /// Maps the SDK's user id lookup to an XUserResult; CurrentUser is replaced only on S_OK.
        /// In the Editor it always succeeds with an empty XUser, and RetrieveUserLocalId sets the
        /// XUID later.
        /// </summary>
        private static IEnumerator FetchUserId(XUserHandle userHandle, UserCallback callback)
        {
            if (Application.isEditor)
            {
                XUserService.CurrentUser = new XUser();
                callback.Invoke(XUserResult.Success);
                XConsole.Log(typeof(XUserService), "Fetching User ID :: Skipped in Editor.");
                yield break;
            }

            int hr = SDK.XUserGetId(userHandle, out var userId);
            XConsole.Log(typeof(XUserService), $"Fetching User ID :: HR {hr:x8} :: {userId}");
            switch (hr)
            {
                case E_GAMEUSER_RESOLVE_USER_ISSUE_REQUIRED:
                    XConsole.Log(typeof(XUserService), "Fetching User ID :: E_GAMEUSER_RESOLVE_USER_ISSUE_REQUIRED");
                    callback.Invoke(XUserResult.ResolveUserIssueRequired);
                    yield break;
                case S_OK:
                    XConsole.Log(typeof(XUserService), "Fetching User ID :: Success");
                    XUserService.CurrentUser = new XUser()
                    {
                        Handle = userHandle,
                        XUID = userId
                    };
                    callback.Invoke(XUserResult.Success);
                    yield break;
            }
            XConsole.Log(typeof(XUserService), "Fetching User ID :: Unknown error");
            callback.Invoke(XUserResult.UnknownError);
        }
        
        /// <summary>
        /// Fills CurrentUser.MuteList when the settings enable it: the Editor gets three random
        /// ids, and a device gets the list from the privacy service through the Live context.
        /// </summary>
        private static IEnumerator TryGetUserMuteListAsync()
        {
            if (!XPlatformService.Resources.XboxLiveSettings.LoadUsersMuteList)
            {
                yield break;
            }

            XConsole.Log(typeof(XUserService), "Fetching user's mute list");
            if (Application.isEditor)
            {
                // Builds an upper bound of as many nines as the XUID has digits, at most nine so it
                // fits an int. For example, a 4-digit XUID gives 9999 and a real-length XUID of 16
                // digits 999999999. With XUID 0 the bound is 9.
                var randomIdBound = int.Parse("".PadRight(Math.Min(CurrentUser.XUID.ToString().Length, 9), '9'));
                // Random.Next(bound) returns values from 0 up to bound - 1, so a 4-digit XUID
                // gives ids from 0 to 9998.
                CurrentUser.MuteList = new[]
                                       {
                                               (ulong) new System.Random().Next(randomIdBound),
                                               (ulong) new System.Random().Next(randomIdBound),
                                               (ulong) new System.Random().Next(randomIdBound)
                                       };
            }
            else
            {
                // On success, onResult stores the array; on failure MuteList keeps its previous
                // value, which may be null, and the log below prints an empty list in that case.
                yield return XAPI.TryExecuteAsync<ulong[]>(invokerWithHandler: handler =>
                                                  {
                                                      SDK.XBL.XblPrivacyGetMuteListAsync(CurrentUser.UserContext,
                                                                                              (x,
                                                                                               y) =>
                                                                                              {
                                                                                                  handler.Invoke(x,
                                                                                                                 y);
                                                                                              });
                                                  },
                                                  onResult: (_, result) =>
                                                          {
                                                              CurrentUser.MuteList = result;
                                                          },
                                                  "Could not load the users mute list.");
            }

            XConsole.Log(typeof(XUserService),
                         "Retrieved user's mute list :: " + string.Join(", ", CurrentUser.MuteList ?? new ulong[0]));
        }

        /// <summary>
        /// Same as the mute list but for AvoidList: random ids in the Editor, and the privacy
        /// service's avoid list through UserContext on a device.
        /// </summary>
        private static IEnumerator TryGetUserAvoidListAsync()
        {
            if (!XPlatformService.Resources.XboxLiveSettings.LoadUsersAvoidList)
            {
                yield break;
            }

            XConsole.Log(typeof(XUserService), "Fetching user's avoid list");
            if (Application.isEditor)
            {
                // Same bound as for the mute list: one nine per XUID digit, at most nine. For example,
                // XUID 123 gives 999.
                var randomIdBound = int.Parse("".PadRight(Math.Min(CurrentUser.XUID.ToString().Length, 9), '9'));
                CurrentUser.AvoidList = new[]
                                        {
                                                (ulong) new System.Random().Next(randomIdBound),
                                                (ulong) new System.Random().Next(randomIdBound),
                                                (ulong) new System.Random().Next(randomIdBound)
                                        };
            }
            else
            {
                // AvoidList is set only when the async call succeeds; a null list is logged as
                // empty.
                yield return XAPI.TryExecuteAsync<ulong[]>(invokerWithHandler: handler =>
                                                  {
                                                      SDK.XBL.XblPrivacyGetAvoidListAsync(CurrentUser.UserContext,
                                                                                               (x,
                                                                                                y) =>
                                                                                               {
                                                                                                   handler.Invoke(x, y);
                                                                                               });
                                                  },
                                                  onResult: (_,
                                                           result) =>
                                                          {
                                                              CurrentUser.AvoidList = result;
                                                          },
                                                  "Could not load the users avoid list.");
            }

            XConsole.Log(typeof(XUserService),
                         "Retrieved user's avoid list :: " + string.Join(", ", CurrentUser.AvoidList ?? new ulong[0]));
        }

        /// <summary>
        /// Stores one privilege result in CurrentUser.Privileges for HasPrivilege to read. On a
        /// device the deny reason is only logged. In the Editor a null from
        /// DetermineEditorUserPrivilege stores nothing, so HasPrivilege later reports that
        /// privilege as restricted.
        /// </summary>
        private static void LoadPrivilege(XUserPrivilege privilege)
        {
            XConsole.Log(typeof(XUserService), $"Fetching user privilege '{privilege}'");
            if (!Application.isEditor)
            {
                bool result = false;
                XUserPrivilegeDenyReason reason = XUserPrivilegeDenyReason.None;
                XAPI.Execute(() =>
                             {
                                 return SDK.XUserCheckPrivilege(CurrentUser.Handle,
                                                                     XUserPrivilegeOptions.AllUsers,
                                                                     privilege,
                                                                     out result,
                                                                     out reason);
                             },
                             "Could not load the users sessions privilege.");
                XConsole.Log(typeof(XUserService), $"Retrieved user privilege '{privilege}' :: Allowed {result} :: Reason {reason}");
                // The indexer overwrites any earlier entry, so a later load of the same privilege
                // replaces it.
                CurrentUser.Privileges[privilege] = result;
            }
            // Editor
            else
            {
                var determined = DetermineEditorUserPrivilege(privilege);
                if (!determined.HasValue)
                {
                    XConsole.LogWarning(typeof(XUserService), $"Unable to retrieve privilege '{privilege}' for editor user. Editor User Config doesn't contain this information.");
                    return;
                }
                XConsole.Log(typeof(XUserService), $"Retrieved user privilege '{privilege}' :: Allowed {determined.Value} :: Reason {(determined.Value ? "None" : "Not Allowed by Editor User Config")}");
                CurrentUser.Privileges[privilege] = determined.Value;
            }
        }

        /// <summary>
        /// Maps each privilege to an editor config flag. Some map to privacy fields, and
        /// MultiplayerParties shares the Multiplayer flag. For mapped privileges a null config
        /// gives null. A fixed group returns true even without a config. Any unlisted privilege
        /// throws, and the exception passes out through LoadPrivileges into FetchUserMetaData.
        /// </summary>
        private static bool? DetermineEditorUserPrivilege(XUserPrivilege privilege)
        {
            switch (privilege)
            {
                case XUserPrivilege.CrossPlay:
                    return _editorUserConfig?.Privileges.m_CrossPlay;
                case XUserPrivilege.Sessions:
                    return _editorUserConfig?.Privileges.m_Sessions;
                case XUserPrivilege.Broadcast:
                    return _editorUserConfig?.Privacy.m_ShareActivityFeed;
                case XUserPrivilege.UserGeneratedContent:
                    return _editorUserConfig?.Privacy.m_SeeUGCContent;
                case XUserPrivilege.Communications:
                    return _editorUserConfig?.Privacy.m_VoiceTextComms;
                case XUserPrivilege.MultiplayerParties:
                case XUserPrivilege.Multiplayer:
                    return _editorUserConfig?.Privileges.m_Multiplayer;
                case XUserPrivilege.Clubs:
                case XUserPrivilege.ManageProfilePrivacy:
                case XUserPrivilege.GameDvr:
                case XUserPrivilege.CloudManageSession:
                case XUserPrivilege.CloudJoinSession:
                case XUserPrivilege.CloudSavedGames:
                case XUserPrivilege.SocialNetworkSharing:
                case XUserPrivilege.AddFriends:
                    return true;
                default:
                    throw new ArgumentOutOfRangeException(nameof(privilege), privilege, null);
            }
        }
    }
}
