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
        /// handlers on the next task queue dispatch. While it is down, reading the title's achievements or a user's
        /// statistics and clearing the user's activity fail.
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
    }
}
