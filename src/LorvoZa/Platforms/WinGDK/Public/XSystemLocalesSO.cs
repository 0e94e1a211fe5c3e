/*
 * Lists the available system locale assets plus a default one. The interface returns them directly
 * or as a new array, and GetData converts each one into plain data.
 */
using System.Linq;
using UnityEngine;

namespace LorvoZa.Platforms.WinGDK.Public
{
    [CreateAssetMenu(fileName = "XSystemLocales", menuName = "GDK/XSystemLocales")]
    public class XSystemLocalesSO : ScriptableObject, ISystemLocales, IAsset
    {
        [SerializeField] public XSystemLocaleSO m_Default;
        [SerializeField] public XSystemLocaleSO[] m_Data;

        // Implement interface

        public ISystemLocale Default => m_Default;
        /// <summary>
        /// An unassigned list yields null here rather than an empty array.
        /// </summary>
        public ISystemLocale[] Data => m_Data?.ToArray();
        
        // Get raw data
        
        public XSystemLocales GetData() => new XSystemLocales
        {
            Data = m_Data.Select(x => x.GetData()).ToArray(),
            Default = m_Default.GetData(),
        };
    }
}
