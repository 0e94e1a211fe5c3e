/*
 * A named event holding a nullable statistic array, a last-pushed time and Send.
 */
#nullable enable

using System;

namespace LorvoZa.Platforms.WinGDK
{
    public interface IStatisticEvent
    {
        string EventName { get; }
        IStatistic[]? Statistics { get; }

        DateTime? LastPushed { get; }

        void Send();
    }
}
