/*
 * Turns a multiplayer session handle into a record holding the handle, its session reference, the
 * template name and a GUID id. TryProcessHandle accepts a handle only when the session's SCID
 * equals the title's configured SCID and its session name parses as a GUID. Otherwise, or if
 * reading the reference throws, it logs and returns false.
 */
using System;
using Unity.XGamingRuntime;
using static Unity.XGamingRuntime.SDK;

namespace LorvoZa.Platforms.WinGDK
{
    public class XSessionData
    {
        /// -------------------------------------------------------------------
        /// Properties.

        public string                           Template { get; set; }
        public Guid                             Id { get; set; }
        public XblMultiplayerSessionReference   Reference { get; set; }
        public XblMultiplayerSessionHandle      Handle { get; set; }

        /// -------------------------------------------------------------------
        /// Processing

        public static bool TryProcessHandle(XblMultiplayerSessionHandle handle, out XSessionData sessionData)
        {
            // The out value is set even when false is returned, and may then be partly filled.
            // Callers must check the return value before using it.
            sessionData = new XSessionData();

            try
            {
                // The handle is stored as given; nothing here closes it.
                sessionData.Handle = handle;
                sessionData.Reference = XBL.XblMultiplayerSessionSessionReference(sessionData.Handle);

                // This is an exact string comparison against the title's SCID from the resources.
                if (sessionData.Reference.Scid != XPlatformService.Resources.XboxLiveSettings.SCID)
                {
                    XConsole.LogWarning<XSessionData>($"Refusing to process session handle 0x{sessionData.Handle}, because the SCID does not match the current titles SCID. :: Received {sessionData.Reference.Scid} :: Expected {XPlatformService.Resources.XboxLiveSettings.SCID}");
                    return false;
                }

                sessionData.Template = sessionData.Reference.SessionTemplateName;

                // Session names must be GUID strings to be accepted.
                if (!Guid.TryParse(sessionData.Reference.SessionName, out Guid sessionId))
                {
                    XConsole.LogWarning<XSessionData>($"Unable to process session name '{sessionData.Reference.SessionName}', because it is not a GUID. This scenario can only happen if the session was not created by the XSessionsService, but externally.");
                    return false;
                }

                sessionData.Id = sessionId;
                return true;
            }
            catch (Exception exception)
            {
                // Exceptions from the XBL reference lookup are logged and reported as false.
                XConsole.LogException(typeof(XSessionData), $"Unable to process session handle 0x{handle}.", exception);
                return false;
            }
        }
    }
}
