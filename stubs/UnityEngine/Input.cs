// Stand-in for the Unity engine (not the real engine): keyboard input. There is no keyboard; the
// host presses keys with UnityPlayer.PressKey, and a pressed key is down for the next frame only.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None,
        Backspace,
        Escape,
        F7,
        F8,
        F9,
        F10,
        F11,
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();

        /// <summary>True during the frame after the host pressed the key.</summary>
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);

        internal static void Press(KeyCode key)
        {
            lock (Pressed) Pressed.Add(key);
        }

        internal static void BeginFrame()
        {
            lock (Pressed)
            {
                Down.UnionWith(Pressed);
                Pressed.Clear();
            }
        }

        internal static void EndFrame() => Down.Clear();
    }
}
