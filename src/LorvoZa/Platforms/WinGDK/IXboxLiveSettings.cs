/*
 * Describes an asset of Xbox Live settings: title ID as a string with a read-only uint form, SCID,
 * gamertag style, privilege codes, and switches choosing which user data to load.
 */
#nullable enable

using static LorvoZa.Platforms.WinGDK.XConstants;

namespace LorvoZa.Platforms.WinGDK
{
    /// <summary>
    /// Interface for settings implementation.
    /// </summary>
    public interface IXboxLiveSettings : IAsset
    {
        bool MonitorDisconnectedState { get; set; }

        string TitleId { get; set; }
        uint TitleIdUInt { get; }

        string SCID { get; set; }

        XGamertagStyle GamertagStyle { get; set; }

        bool LoadPrivileges { get; set; }
        uint[] Privileges { get; set; }

        bool LoadProfilePicture { get; set; }
        bool LoadUsersMuteList { get; set; }
        bool LoadUsersAvoidList { get; set; }

        bool LoadAgeGroup { get; set; }
    }
}
