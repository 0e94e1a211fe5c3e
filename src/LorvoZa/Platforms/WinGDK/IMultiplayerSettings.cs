/*
 * Holds read-write multiplayer options: a handling switch, a session template name, burst
 * prevention with a float delay, and automatic activity, leave and load switches.
 */
namespace LorvoZa.Platforms.WinGDK
{
    public interface IMultiplayerSettings
    {
        bool HandleMultiplayer { get; set; }
        string MPMSessionTemplate { get; set; }
        bool UseMultiplayerBurstPrevention { get; set; }
        bool AutoSetActivity { get; set; }
        float MultiplayerBurstDelay { get; set; }
        bool AutoLeaveOnSessionClosure { get; set; }
        bool AutoLoadSessionsOnJoinRequest { get; set; }
    }
}
