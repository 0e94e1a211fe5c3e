/*
 * Represents a session join request created from an invite URI. The constructor extracts the
 * session handle metadata from the first group of XUtils.Regex_InviteUri. If there is no match, it
 * throws ArgumentException. Confirm queues XSessionsService.ConfirmJoinRequest as a coroutine, and
 * Cancel hands the request to XSessionsService.CancelJoinRequest.
 */
using System;
using System.Text.RegularExpressions;
using JetBrains.Annotations;

namespace LorvoZa.Platforms.WinGDK
{
    public class XSessionJoinRequest
    {
        /// -------------------------------------------------------------------
        /// Properties.

        public Guid                             Id { get; } = Guid.NewGuid();

        public XSessionJoinRequest(string inviteUri, IntPtr context = default)
        {
            InviteUri = inviteUri;
            Context = context;

            // A null inviteUri makes Regex.Match throw ArgumentNullException before the format
            // check.
            Match match = XUtils.Regex_InviteUri.Match(inviteUri);

            if (!match.Success)
                throw new ArgumentException($"Invalid session invite URI. The uri does not contain a session metadata handle. :: {inviteUri} :: handle=([\\w-]+)&?", nameof(inviteUri));

            this.SessionHandleMetadata = new XSessionHandleMetadata(match.Groups[1].Value);

            XConsole.Log<XSessionJoinRequest>($"New session join request {Id} created and invite uri parsed to session metadata handle. :: {SessionHandleMetadata.SessionHandleMetadata}");
        }

        public XSessionHandleMetadata           SessionHandleMetadata { get; }
        public IntPtr                           Context { get; set; }
        public string                           InviteUri { get; set; }
        /// <summary>
        /// Nullable so that "not yet decided" differs from false. Nothing here sets it.
        /// </summary>
        public bool?                            IsConfirmed { get; set; }

        [CanBeNull]
        public XSession                         Session { get; internal set; }

        /// -------------------------------------------------------------------
        /// Member functions.

        public void Confirm(XSessionsService.XSessionJoinCallback joinCallback)
        {
            // Returns immediately; the confirmation runs later on the coroutine queue.
            XPlatformService.EnqueueCoroutine(XSessionsService.ConfirmJoinRequest(this, joinCallback));
        }

        public void Cancel()
        {
            XSessionsService.CancelJoinRequest(this);
        }
    }
}
