// Stand-in for the Xbox PC runtime (GDK): not the real runtime. The host side of the runtime part: what the
// system or another player does (the network drops, an invite or a protocol activation arrives, another device
// writes a save, the player signs in with another account), for tests and the example.
namespace Unity.XGamingRuntime
{
    using System;
    using System.Collections.Generic;

    /// <summary>An invite that the player sent from the invite screen.</summary>
    public sealed class XboxSentInvite
    {
        internal XboxSentInvite(ulong fromXuid, string scid, string sessionTemplate, string sessionId,
            string invitationText, string customActivationContext)
        {
            FromXuid = fromXuid;
            Scid = scid;
            SessionTemplate = sessionTemplate;
            SessionId = sessionId;
            InvitationText = invitationText;
            CustomActivationContext = customActivationContext;
        }

        public ulong FromXuid { get; }
        public string Scid { get; }
        public string SessionTemplate { get; }
        public string SessionId { get; }
        public string InvitationText { get; }
        public string CustomActivationContext { get; }
    }

    public static partial class XboxHost
    {
        private static readonly List<XboxSentInvite> _sentInvites = new List<XboxSentInvite>();

        /// <summary>The invites sent through the invite screen, oldest first.</summary>
        public static IReadOnlyList<XboxSentInvite> SentInvites
        {
            get { lock (_sentInvites) return _sentInvites.ToArray(); }
        }

        internal static void RecordSentInvite(XboxSentInvite invite)
        {
            lock (_sentInvites) _sentInvites.Add(invite);
        }

        /// <summary>
        /// The network comes up (InternetAccess) or drops (None). A change raises the registered connectivity
        /// handlers on the next task queue dispatch. While it is down, reading the title's achievements fails.
        /// </summary>
        public static void SetConnectivity(bool connected) =>
            SDK.ChangeConnectivity(connected ? XNetworkingConnectivityLevelHint.InternetAccess : XNetworkingConnectivityLevelHint.None);

        /// <summary>A game invite is accepted: the registered invite handlers get the URI on the next dispatch.</summary>
        public static void SendInvite(string uri)
        {
            if (string.IsNullOrEmpty(uri)) throw new ArgumentException("An invite needs its URI.", nameof(uri));
            SDK.RaiseInvite(uri);
        }

        /// <summary>The title is activated through its protocol: the registered handlers get the URI on the next dispatch.</summary>
        public static void ActivateProtocol(string uri)
        {
            if (string.IsNullOrEmpty(uri)) throw new ArgumentException("An activation needs its URI.", nameof(uri));
            SDK.RaiseProtocolActivation(uri);
        }

        /// <summary>The player is signed in on the device with this account (one of the settings' users).</summary>
        public static void SignIn(ulong xuid)
        {
            if (FindUser(xuid) == null) throw new ArgumentException($"No user with XUID {xuid} in the settings.", nameof(xuid));
            Settings.SignedInXuid = xuid;
        }

        /// <summary>No account is signed in on the device: a silent sign-in finds no default user.</summary>
        public static void SignOut() => Settings.SignedInXuid = 0;

        /// <summary>A saved blob of a user as stored, or null when it is not there.</summary>
        public static byte[] ReadSaveBlob(ulong xuid, string scid, string containerName, string blobName)
        {
            var space = SDK.GetSaveSpace(xuid, scid);
            lock (SDK.SaveLock)
            {
                return space.Containers.TryGetValue(containerName, out var container) &&
                       container.Blobs.TryGetValue(blobName, out var data)
                    ? (byte[])data.Clone()
                    : null;
            }
        }

        /// <summary>Another device of the user writes a blob (null data deletes it).</summary>
        public static void WriteSaveBlob(ulong xuid, string scid, string containerName, string blobName, byte[] data)
        {
            if (!SDK.IsValidContainerName(containerName)) throw new ArgumentException("Invalid container name.", nameof(containerName));
            if (!SDK.IsValidBlobName(blobName)) throw new ArgumentException("Invalid blob name.", nameof(blobName));
            var space = SDK.GetSaveSpace(xuid, scid);
            lock (SDK.SaveLock)
            {
                if (!space.Containers.TryGetValue(containerName, out var container))
                {
                    if (data == null) return;
                    space.Containers[containerName] = container = new XboxSaveSpace.Container { DisplayName = containerName };
                }

                if (data != null) container.Blobs[blobName] = (byte[])data.Clone();
                else container.Blobs.Remove(blobName);
                container.LastModified = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Forgets the runtime part's state: queued completions, saves, registered handlers, sent invites, the
        /// connectivity (back to InternetAccess) and the settings (read again from the file on next use).
        /// </summary>
        public static void ResetRuntimeState()
        {
            lock (_completions) _completions.Clear();
            lock (_sentInvites) _sentInvites.Clear();
            SDK.ClearSaveSpaces();
            SDK.ResetRegistrations();
            _settings = null;
        }
    }

    public static partial class SDK
    {
        internal static void ResetRegistrations()
        {
            lock (_registrations)
            {
                _protocolHandlers.Clear();
                _inviteHandlers.Clear();
                _connectivityHandlers.Clear();
                ConnectivityHint.ConnectivityLevel = XNetworkingConnectivityLevelHint.InternetAccess;
            }

            _processQueue = null;
            RuntimeInitialized = false;
        }
    }
}
