/*
 * Settings asset with an enable switch, statistic events and a start-sync flag.
 */
namespace LorvoZa.Platforms.WinGDK
{
    public interface IStatisticsSettings : IAsset
    {
        bool Enabled { get; }
        IStatisticEvent[] Events { get; }
        bool AutoSyncOnStart { get; }
    }
}
