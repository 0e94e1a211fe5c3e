/*
 * Serializable pair of a GDK language value and a short description string.
 */
using System;
using Unity.Microsoft.GDK.Tools;

namespace LorvoZa.Platforms.WinGDK
{
    [Serializable]
    public struct XShortDescription
    {
        public GameConfigLanguages m_Language;
        public string m_Description;
    }
}
