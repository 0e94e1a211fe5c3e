/*
 * Serializable pair of a GDK language value and a title string.
 */
using System;
using Unity.Microsoft.GDK.Tools;

namespace LorvoZa.Platforms.WinGDK
{
    [Serializable]
    public struct XGameTitle
    {
        public GameConfigLanguages m_Language;
        public string m_Title;
    }
}
