using UnityEngine;

namespace LorvoZa.Platforms.WinGDK.Public
{
    /// <summary>
    /// An achievement definition for the game.
    /// </summary>
    [CreateAssetMenu(fileName = "XAchievement", menuName = "GDK/XAchievement")]
    public class XAchievementSO : ScriptableObject, IAchievement, IAsset
    {
        /// <summary>
        /// Optional: Friendly name for human readability. Removes the chance of typos.
        /// </summary>
        [Tooltip("Optional: Friendly name for human readability. Removes the chance of typos.")]
        [field: SerializeField]
        public string FriendlyName { get; set; }

        /// <summary>
        /// The game's internal id for this achievement.
        /// </summary>
        [Tooltip("The game's internal id for this achievement.")]
        [field: SerializeField]
        public string InternalID { get; set; }

        /// <summary>
        /// The xbox live id for this achievement.
        /// </summary>
        [Tooltip("The xbox live id for this achievement.")]
        [field: SerializeField]
        public string XboxAchievementID { get; set; }

        /// <summary>
        /// The steam id for the achievement which is used in the VDF.
        /// </summary>
        [Tooltip("The steam id for the achievement which is used in the VDF.")]
        [field: SerializeField]
        public string SteamID { get; set; }

        /// <summary>
        /// Optional: The gamerscore to earn this achievement. Used for the Partner Center automation.
        /// </summary>
        [Tooltip("Optional: The gamerscore to earn this achievement. Used for the Partner Center automation.")]
        [field: SerializeField]
        public int Gamerscore { get; set; }

        /// <summary>
        /// Friendly name as it stood when the asset was enabled, used to detect inspector edits.
        /// </summary>
        private string _previousFriendlyName;

        public void OnEnable()
        {
            _previousFriendlyName = FriendlyName;
        }

        /// <summary>
        /// Renames the asset file to follow FriendlyName, then warns about missing or malformed
        /// ids.
        /// </summary>
        public void OnValidate()
        {
            if (_previousFriendlyName != FriendlyName)
            {
                // The first time a name is set on an asset that had none, it is only recorded, and
                // the file is not renamed.
                if (string.IsNullOrEmpty(_previousFriendlyName))
                {
                    _previousFriendlyName = FriendlyName;
                    // Returning here also skips the id warnings for this validation pass.
                    return;
                }
                else
                {
                    // Example: FriendlyName "First Win" gives the file name "XAchievement - First
                    // Win"; a blank name falls back to "XAchievement".
                    var assetName = string.IsNullOrWhiteSpace(FriendlyName) ? "XAchievement" : $"XAchievement - {FriendlyName}";
                    var assetDataService = XServiceProvider.Get<IAssetDatabaseService>();
                    var assetPath = assetDataService.GetAssetPath<XAchievementSO>(this);
                    // Already named correctly, so the rename and the id checks below are skipped.
                    if (System.IO.Path.GetFileNameWithoutExtension(assetPath) == assetName)
                    {
                        return;
                    }

                    // The new name is recorded after the rename, so later passes reach the id checks.
                    assetDataService.RenameAsset(assetPath, assetName);
                    _previousFriendlyName = FriendlyName;
                }
            }


            if (string.IsNullOrWhiteSpace(XboxAchievementID))
            {
                XConsole.LogWarning<XAchievementSO>("XboxAchievementID cannot be empty! :: {0}", name);
            }

            if (string.IsNullOrWhiteSpace(InternalID))
            {
                XConsole.LogWarning<XAchievementSO>("InternalID cannot be empty! :: {0}", name);
            }

            // Also warns when the id is empty, so a blank XboxAchievementID logs two warnings.
            if (!int.TryParse(XboxAchievementID, out _))
            {
                XConsole.LogWarning<XAchievementSO>("XboxAchievementID must be a number! :: {0}", name);
            }
        }

        public XAchievement GetData()
        {
            return new XAchievement
            {
                FriendlyName = FriendlyName,
                InternalID = InternalID,
                XboxAchievementID = XboxAchievementID,
                SteamID = SteamID,
                Gamerscore = Gamerscore,
            };
        }
    }
}
