/*
 * Serializable set of three account-type booleans: adult, child, tester.
 */
using System;

namespace LorvoZa.Platforms.WinGDK
{
    [Serializable]
    public struct XEditorUserAccountType
    {
        public bool m_IsAdult;
        public bool m_IsChild;
        public bool m_IsTester;
    }
}
