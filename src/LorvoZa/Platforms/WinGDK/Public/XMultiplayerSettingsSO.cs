/*
 * Stores the GDK multiplayer options as a Unity asset and hands them out through GetData, which
 * copies all seven properties into a new XMultiplayerSettings. Each auto-property carries [field:
 * SerializeField], so Unity serializes its compiler-generated backing field; that is how these
 * properties show up in the Inspector and persist in the asset.
 */
using UnityEngine;

namespace LorvoZa.Platforms.WinGDK.Public
{
    [CreateAssetMenu(fileName = "XMultiplayerSettings", menuName = "GDK/XMultiplayerSettings")]
    public class XMultiplayerSettingsSO : ScriptableObject, IMultiplayerSettings
    {
        [field: Header("Multiplayer")]
        [field: Tooltip("If the GDK initialize the multiplayer session service and all events.")]
        [field: SerializeField]
        public bool HandleMultiplayer { get; set; }

        [field: Tooltip("The default session template for multiplayer sessions. (Configured in Partner Center)")]
        [field: SerializeField]
        public string MPMSessionTemplate { get; set; }

        /// <summary>
        /// The property initializers give a new asset its defaults: leaving on session closure and
        /// setting activity start true, burst prevention and join-request loading start false, and
        /// the burst delay starts at 2.
        /// </summary>
        [field: Tooltip("Whether the user should automatically leave the session when the session is closed.")]
        [field: SerializeField]
        public bool AutoLeaveOnSessionClosure { get; set; } = true;

        [field: Tooltip("Whether the sessions service should automatically set and clear the session activity.")]
        [field: SerializeField]
        public bool AutoSetActivity { get; set; } = true;

        [field: Tooltip("Slows down the multiplayer server operations to avoid bursting.")]
        [field: SerializeField]
        public bool UseMultiplayerBurstPrevention { get; set; }

        /// <summary>
        /// A plain float with no range check; GetData copies it even when
        /// UseMultiplayerBurstPrevention is off.
        /// </summary>
        [field: Tooltip("The delay between heavy server operations to avoid bursting.")]
        [field: SerializeField]
        public float MultiplayerBurstDelay { get; set; } = 2f;

        [field: Tooltip("If the game needs the XSession object loaded on the Join Request event, tick this value. - Otherwise, only a reference to the session uri will be loaded and the session is loaded after the game confirmed the join.")]
        [field: SerializeField]
        public bool AutoLoadSessionsOnJoinRequest { get; set; }

        public XMultiplayerSettings GetData()
        {
            return new XMultiplayerSettings
            {
                HandleMultiplayer = HandleMultiplayer,
                MPMSessionTemplate = MPMSessionTemplate,
                AutoLeaveOnSessionClosure = AutoLeaveOnSessionClosure,
                AutoSetActivity = AutoSetActivity,
                UseMultiplayerBurstPrevention = UseMultiplayerBurstPrevention,
                MultiplayerBurstDelay = MultiplayerBurstDelay,
                AutoLoadSessionsOnJoinRequest = AutoLoadSessionsOnJoinRequest,
            };
        }
    }
}
