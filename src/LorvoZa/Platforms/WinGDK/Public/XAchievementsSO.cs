using System.Linq;
using UnityEngine;

namespace LorvoZa.Platforms.WinGDK.Public
{
    /// <summary>
    /// A container for all achievements available in the game.
    /// </summary>
    [CreateAssetMenu(fileName = "XAchievementMap", menuName = "GDK/XAchievementMap")]
    public class XAchievementsSO : ScriptableObject, IAchievements, IAsset
    {
        /// <summary>
        /// Entries are assumed non-null; a null slot throws in GetData.
        /// </summary>
        public XAchievementSO[] m_Data;

        /// <summary>
        /// Null when m_Data is null; an empty array stays empty.
        /// </summary>
        public IAchievement[] Data => m_Data?.ToArray<IAchievement>();

        /// <summary>
        /// Allows achievements to be empty - useful for testing.
        /// </summary>
        [field: Header("Behaviour")]
        [field: SerializeField]
        [field: Tooltip("Allows achievements to be empty - useful for testing.")]
        public bool AllowEmpty { get; set; }

        /// <summary>
        /// Copies each achievement into a plain data object, so the result does not depend on the
        /// assets.
        /// </summary>
        public XAchievements GetData()
        {
            return new XAchievements
            {
                AllowEmpty = AllowEmpty,
                Data = m_Data?.Select(x => x.GetData()).ToArray(),
            };
        }
    }
}
