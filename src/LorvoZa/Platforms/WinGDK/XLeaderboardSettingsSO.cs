using System.Linq;
using UnityEngine;

namespace LorvoZa.Platforms.WinGDK
{
    /// <summary>
    /// A scriptable object that contains a list of all leaderboards for a game.
    /// </summary>
    [CreateAssetMenu(fileName = "XLeaderboardSettings", menuName = "GDK/XLeaderboardSettings")]
    public class XLeaderboardSettingsSO : ScriptableObject, ILeaderboardsSettings, IAsset
    {
        /// <summary>
        /// Assigned in the inspector; a null array makes the interface getter below throw rather
        /// than return empty.
        /// </summary>
        public XLeaderboardSO[] m_Leaderboards;

        /// <summary>
        /// Returns a new array on each call, so callers cannot reorder or replace entries in the
        /// serialized field.
        /// </summary>
        ILeaderboard[] ILeaderboardsSettings.Leaderboards => m_Leaderboards.ToArray<ILeaderboard>();
    }
}
