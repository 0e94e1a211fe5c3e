using System;
using UnityEngine;

namespace LorvoZa.Platforms.WinGDK.Public
{
    /// <summary>
    /// Base data class for win gdk xboxlive settings.
    /// </summary>
    public class XXboxLiveSettings : IXboxLiveSettings
    {
        /// <summary>
        /// Hexadecimal value.
        /// </summary>
        public string TitleId { get; set; }
        /// <summary>
        /// Parsed on every read as base 16, so "1A2B" gives 6699. A null TitleId gives 0; text that
        /// is not hex throws FormatException, and a value above FFFFFFFF throws OverflowException.
        /// </summary>
        public uint TitleIdUInt { get => Convert.ToUInt32(TitleId, 16); }
        /// <summary>
        /// RFC 4122 compliant UUID format.
        /// </summary>
        public string SCID { get; set; }
        /// <summary>
        /// Occurs when a network needs to disconnect or has been disconnected.
        /// </summary>
        public bool MonitorDisconnectedState { get; set; }

        /// <summary>
        /// Set the display style of player's name.
        /// </summary>
        public XGamertagStyle GamertagStyle { get; set; }

        /// <summary>
        /// Load XboxLive Age Group :: Occurs while signing in and requires XboxLive Privilege.
        /// </summary>
        public bool LoadAgeGroup { get; set; }

        /// <summary>
        /// Controls whether the multiplayer handling runs.
        /// </summary>
        public bool HandleMultiplayer { get; set; }

        /// <summary>
        /// Load XboxLive Privileges :: Occurs while signing in and requires XboxLive Privilege. :: Depends on Privilege list.
        /// </summary>
        public bool LoadPrivileges { get; set; }

        /// <summary>
        /// Load user's profile picture. :: Occurs while signing in and requires XboxLive Privilege.
        /// </summary>
        public bool LoadProfilePicture { get; set; }

        /// <summary>
        /// Load users mute list. :: Occurs while signing in and requires XboxLive Privilege.
        /// </summary>
        public bool LoadUsersMuteList { get; set; }

        /// <summary>
        /// Load users avoid list. :: Occurs while signing in and requires XboxLive Privilege.
        /// </summary>
        public bool LoadUsersAvoidList { get; set; }

        /// <summary>
        /// List of privileges to check for on signing.
        /// </summary>
        public uint[] Privileges
        {
            // Both accessors always throw on this plain class, so callers working through
            // IXboxLiveSettings must not touch Privileges unless the object is the
            // ScriptableObject variant.
            get => throw new NotSupportedException("This property is not supported to be called outside of Unity's ScriptableObject implementation. Use XXboxLiveSettingsSO instead.");
            set => throw new NotSupportedException("This property is not supported to be called outside of Unity's ScriptableObject implementation. Use XXboxLiveSettingsSO instead.");
        }
    }
}
