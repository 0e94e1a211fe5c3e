/*
 * Holds the Xbox Live configuration for the title: its identifiers, network monitoring, and which
 * user data gets loaded (age group, privileges, profile picture, mute and avoid lists, multiplayer
 * registration). The privileges to check are stored as XUserPrivilege values and exposed as plain
 * unsigned integers through Privileges.
 */
using System;
using System.Linq;
using Unity.XGamingRuntime;
using UnityEngine;

namespace LorvoZa.Platforms.WinGDK.Public
{
    [CreateAssetMenu(fileName = "XXboxLiveSettings", menuName = "GDK/XXboxLiveSettings")]
    public class XXboxLiveSettingsSO : ScriptableObject, IXboxLiveSettings, IAsset
    {
        [field: Header("Essentials")]
        
        [field: Tooltip("The game title ID provided by Xbox")]
        [field: SerializeField]
        public string TitleId { get; set; }

        /// <summary>
        /// Parses TitleId as hexadecimal on each read; for example, "1A2B" gives 6699. Base-16
        /// Convert.ToUInt32 accepts a leading 0x and returns 0 for null. It throws FormatException
        /// for non-hex characters and OverflowException beyond eight hex digits.
        /// </summary>
        public uint TitleIdUInt => Convert.ToUInt32(TitleId, 16);

        [field: Tooltip("The Service Configuration ID provided by Xbox")] 
        [field: SerializeField]
        public string SCID { get; set; }
        
        [field: Header("Behaviour")]

        [field: Tooltip("Whether the network monitoring service should monitor the current network state or not.")]
        [field: SerializeField]
        public bool MonitorDisconnectedState { get; set; }

        [field: Header("User Data")]
        
        [field: Tooltip("Defines the preferred display style for Xbox Live gamertags.")]
        [field: SerializeField]
        public XGamertagStyle GamertagStyle { get; set; }
        
        [field: Tooltip("Indicates whether the user's age group information should be loaded from the Xbox Live service.")]
        [field: SerializeField]
        public bool LoadAgeGroup { get; set; }
        
        [field: Tooltip("Indicates whether the multiplayer subsystems will register themselves on the user context.")]
        [field: SerializeField]
        public bool HandleMultiplayer { get; set; }
        
        [field: Tooltip("Determines whether the necessary Xbox Live privileges should be loaded for the current session.")]
        [field: SerializeField]
        public bool LoadPrivileges { get; set; }

        [Tooltip("Needed if load privileges is enabled. These are the privileges that will be checked.")] 
        [SerializeField]
        public XUserPrivilege[] m_Privileges;

        /// <summary>
        /// Each get builds a new array, so editing the returned array leaves the asset unchanged;
        /// assign a whole array to change it. Null stays null in both directions, and the cast back
        /// does not check that a number names a defined privilege.
        /// </summary>
        public uint[] Privileges
        {
            get => m_Privileges?.Select(x => (uint) x).ToArray();
            set => m_Privileges = value?.Select(x => (XUserPrivilege) x).ToArray();        
        }

        [field: Tooltip("Indicates whether the profile picture of the user should be loaded or not.")]
        [field: SerializeField]
        public bool LoadProfilePicture { get; set; }

        [field: Tooltip("Indicates whether the user's mute list should be loaded as part of the Xbox Live settings initialization.")]
        [field: SerializeField]
        public bool LoadUsersMuteList { get; set; }
        
        [field: Tooltip("Indicates whether the avoid list of users should be loaded for the current Xbox Live session.")]
        [field: SerializeField]
        public bool LoadUsersAvoidList { get; set; }

        /// <summary>
        /// Privileges is not copied (the plain class does not hold them), so the privileges are read
        /// only through this asset's Privileges property.
        /// </summary>
        public XXboxLiveSettings GetData() => new XXboxLiveSettings
        {
            TitleId = TitleId,
            SCID = SCID,
            MonitorDisconnectedState = MonitorDisconnectedState,
            GamertagStyle = GamertagStyle,
            LoadAgeGroup = LoadAgeGroup,
            HandleMultiplayer = HandleMultiplayer,
            LoadPrivileges = LoadPrivileges,
            LoadProfilePicture = LoadProfilePicture,
            LoadUsersMuteList = LoadUsersMuteList,
            LoadUsersAvoidList = LoadUsersAvoidList,
        };
    }
}
