/*
 * Describes a statistic: name, field, data type and operator, local and server values typed as
 * object, dirty and fetch state, and a change event carrying original and current values.
 */
#nullable enable

using System;
using Newtonsoft.Json;

namespace LorvoZa.Platforms.WinGDK
{
    /// <summary>
    /// Interface for statistic implementation.
    /// </summary>
    public interface IStatistic
    {
        string Name { get; }

        /// <summary>
        /// JsonIgnore keeps the nullable event reference out of JSON output.
        /// </summary>
        [JsonIgnore]
        IStatisticEvent? Event { get; }
        string Field { get; }
        XStatisticDataType Type { get; }
        XStatisticOperator Operator { get; }
        bool Tracked { get; }

        object? Value { get; }
        object? ServerValue { get; }

        bool Dirty { get; }
        DateTime? LastFetched { get; }
        bool Fetching { get; }

        void SetValue( object? value, bool fromXboxLiveServer = false );
        void Fetch();

        event EventHandler<(object? original, object? current)> ValueChanged;

        void SetLastFetched( DateTime? lastFetched );
    }
}
