/*
 * Serializable per-language package resource holding a title and a description string.
 */
using System;
using Unity.Microsoft.GDK.Tools;

namespace LorvoZa.Platforms.WinGDK
{
    [Serializable]
    public struct XPackageResource
    {
        public GameConfigLanguages m_Language;
        public string m_Title;
        public string m_Description;
    }
}
