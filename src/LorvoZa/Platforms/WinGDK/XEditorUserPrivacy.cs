/*
 * Serializable set of five privacy booleans covering communication, user-generated content,
 * presence and activity feed sharing.
 */
using System;

namespace LorvoZa.Platforms.WinGDK
{
    [Serializable]
    public struct XEditorUserPrivacy
    {
        public bool m_VoiceTextComms;
        public bool m_CrossPlayComms;
        public bool m_SeeUGCContent;
        public bool m_SharePresence;
        public bool m_ShareActivityFeed;
    }
}
