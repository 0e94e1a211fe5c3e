/*
 * Declares the asset holding the editor's test user: gamertag, suffix, Xuid, privileges, account
 * type and privacy.
 */
namespace LorvoZa.Platforms.WinGDK
{
    public interface IEditorUserConfiguration : IAsset
    {
        /// <summary>
        /// Constant menu path string for the configuration tool.
        /// </summary>
        public const string TOOL_MENU_PATH = "GDK/Tools/Configure Editor User";
        string Gamertag { get; set; }
        string Suffix { get; set; }
        string Xuid { get; set; }
        XEditorUserPrivileges Privileges { get; set; }
        XEditorUserAccountType AccountType { get; set; }
        XEditorUserPrivacy Privacy { get; set; }
    }
}
