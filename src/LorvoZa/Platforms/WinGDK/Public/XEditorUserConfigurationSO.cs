using UnityEngine;

namespace LorvoZa.Platforms.WinGDK.Public
{
    /// <summary>
    /// The user that the editor signs in during play mode, in place of the runtime's user.
    /// </summary>
    [CreateAssetMenu(fileName = "XEditorUserConfiguration", menuName = "GDK/XEditorUserConfiguration")]
    public class XEditorUserConfigurationSO : ScriptableObject, IEditorUserConfiguration
    {
        [field: Header("Identity")]
        [field: Tooltip("The gamertag of the editor user, without its suffix.")]
        [field: SerializeField]
        public string Gamertag { get; set; }

        /// <summary>
        /// Needed by every gamertag style but Modern; without it the editor user gets a placeholder
        /// gamertag.
        /// </summary>
        [field: Tooltip("The gamertag suffix, e.g. the digits after '#' of a unique modern gamertag.")]
        [field: SerializeField]
        public string Suffix { get; set; }

        /// <summary>
        /// A value that is not an unsigned number reads as XUID 0.
        /// </summary>
        [field: Tooltip("The XUID of the editor user.")]
        [field: SerializeField]
        public string Xuid { get; set; }

        [field: Header("Permissions")]
        [field: Tooltip("The privileges granted to the editor user.")]
        [field: SerializeField]
        public XEditorUserPrivileges Privileges { get; set; }

        [field: Tooltip("The account type, which gives the editor user's age group.")]
        [field: SerializeField]
        public XEditorUserAccountType AccountType { get; set; }

        [field: Tooltip("The privacy settings of the editor user.")]
        [field: SerializeField]
        public XEditorUserPrivacy Privacy { get; set; }
    }
}
