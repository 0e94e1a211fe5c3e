/*
 * Serializable set of three privilege booleans: cross-play, multiplayer, sessions.
 */
using System;

namespace LorvoZa.Platforms.WinGDK
{
    [Serializable]
    public struct XEditorUserPrivileges
    {
        public bool m_CrossPlay;
        public bool m_Multiplayer;
        public bool m_Sessions;
    }
}
