/*
 * Settable multiplayer options implementing IMultiplayerSettings. There is no validation and there
 * are no defaults, so flags start false, the template null and the burst delay zero.
 */
namespace LorvoZa.Platforms.WinGDK
{
    public class XMultiplayerSettings : IMultiplayerSettings
    {
        public bool HandleMultiplayer { get; set; }
        public string MPMSessionTemplate { get; set; }
        public bool UseMultiplayerBurstPrevention { get; set; }
        public bool AutoSetActivity { get; set; }
        public float MultiplayerBurstDelay { get; set; }
        public bool AutoLeaveOnSessionClosure { get; set; }

        public bool AutoLoadSessionsOnJoinRequest { get; set; }
    }
}
