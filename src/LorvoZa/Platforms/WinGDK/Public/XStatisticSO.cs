/*
 * Represents one statistic: its Partner Center name, event field, data type and operator, plus a
 * local value and the last value known from the server. SetValue applies the operator to local
 * changes and may discard them. Fetch asks the statistics service for the server value and passes
 * it back through SetValue with the server flag, which skips the operators. Dirty compares the two
 * values, ValueChanged reports each accepted change, and ReadAsJsonValue turns the value into the
 * JSON token an event sends.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Unity.XGamingRuntime;
using UnityEngine;

// ReSharper disable CompareOfFloatsByEqualityOperator
// ReSharper disable StringLiteralTypo

namespace LorvoZa.Platforms.WinGDK.Public
{
    [CreateAssetMenu(fileName = "XStatistic", menuName = "GDK/XStatistic")]
    public class XStatisticSO : ScriptableObject, IStatistic
    {
        [Header("Partner Center Configuration")]
        
        [Tooltip("The stat rule in the Partner Center, e.g. Character")]
        public string m_StatisticName;
        
        [Tooltip("The stat event's field for this statistic to be pushed, e.g. CharacterId")]
        public string m_Field;

        [Tooltip("The type of the statistic, e.g. Int, Boolean, String. - Other values are currently not supported.")]
        public XStatisticDataType m_Type;
        
        [Tooltip("The operator of the statistic, e.g. if it's max and the current server value is 10 and you pass in 2, there will be no changes to the value. (Highscores)")]
        public XStatisticOperator m_Operator;

        [JsonIgnore] // This does not get pushed, just being plugged together for retrieval purposes.
        [Tooltip("The owning event, e.g. CharacterChanged")]
        public XStatisticEventSO m_Event;
        
        [Header("Runtime Settings")]
        
        [Tooltip("Whether this statistic should be tracked. If yes, the statistics service will create an RTA subscription to detect server changes.")]
        public bool m_Tracked;
        
        /// <summary>
        /// Holds what SetValue last accepted: for Replace the object as passed, and for Max, Min
        /// and Sum the number after conversion. It is null until a value is set.
        /// </summary>
        public object Value { get; private set; }
        // The actual value returned from the server. Used to see if it's different and act upon it.
        public object ServerValue { get; internal set; }
        /// <summary>
        /// Example: Value 5 and ServerValue 5, both boxed int, are equal, so Dirty is false, while
        /// 5 against null is dirty. Boxed Equals also compares the type, so an int 5 against a long
        /// 5 counts as dirty.
        /// </summary>
        public bool Dirty
        {
            get
            {
                if (Value == null && ServerValue == null)
                    return false;
                
                if (Value == null || ServerValue == null)
                    return true;
                
                return !Value.Equals(ServerValue);
            }
        }

        public DateTime? LastFetched { get; private set; }
        public bool Fetching { get; private set; }

        public event EventHandler<(object original, object current)> ValueChanged;

        #region IStatistic

        string IStatistic.Name => m_StatisticName;
        string IStatistic.Field => m_Field;
        XStatisticDataType IStatistic.Type => m_Type;
        XStatisticOperator IStatistic.Operator => m_Operator;
        IStatisticEvent IStatistic.Event => m_Event;
        bool IStatistic.Tracked => m_Tracked;

        /// <summary>
        /// Unboxes Value to exactly the declared type, so the stored object must already have that
        /// type. A boxed int under Double throws InvalidCastException, and the Enum case expects a
        /// string.
        /// </summary>
        public JToken ReadAsJsonValue() => m_Type switch
        {
            XStatisticDataType.Boolean => (JToken) (bool) Value,
            XStatisticDataType.Decimal => (decimal) Value,
            XStatisticDataType.Double => (double) Value,
            XStatisticDataType.Enum => (string) Value,
            XStatisticDataType.Integer => (int) Value,
            XStatisticDataType.Float => (float) Value,
            XStatisticDataType.String => (string) Value,
            _ => throw new ArgumentOutOfRangeException()
        };

        public void SetValue(object value, bool fromXboxLiveServer = false)
        {
            // Server values skip the operators and overwrite both Value and ServerValue, so Dirty
            // becomes false.
            if (fromXboxLiveServer)
            {
                XConsole.Log<XStatisticSO>(
                    "Statistic value has been synced with the Xbox Live server. :: Original Local {0} :: New Local {1} :: Remote {1}",
                    Value, value);

                // No need to act upon changes, we're just restoring the state of the server.
                InvokeChangeHandler(Value, value);
                
                // Both fields are set after the handlers have run, so a handler reading Value
                // still sees the old value.
                Value = ServerValue = value;
                return;
            }
            
            // The operator may rewrite value before it is logged and stored; for example, a Sum
            // increment becomes the new total.
            ProcessStatOperator(ref value, out var preventUpload);

            if (preventUpload)
            {
                XConsole.Log<XStatisticSO>("Statistic value has not changed due to operators.");
                return;
            }
            
            XConsole.Log<XStatisticSO>(
                "Statistic value has locally changed. :: Original {0} :: New {1} :: Server {2} :: Dirty {3}", Value,
                value, ServerValue, Dirty);

            // ServerValue is left unchanged, so an accepted local change keeps Dirty true until a
            // fetch, or a Send of the owning event, resets it.
            InvokeChangeHandler(Value, value);

            Value = value;
        }

        #endregion

        /// <summary>
        /// Replace keeps the incoming object and always lets it through. The other operators need a
        /// numeric type: for Boolean, String or Enum the change is rejected with a warning.
        /// </summary>
        private void ProcessStatOperator(ref object value, out bool preventUpload)
        {
            preventUpload = false;
            
            if (m_Operator == XStatisticOperator.Replace)
                return;
            
            switch (m_Type)
            {
                // Each converter parses strings with the current culture and otherwise unboxes to
                // exactly that type, so a boxed int passed to a Double statistic throws
                // InvalidCastException.
                case XStatisticDataType.Integer:
                    ProcessNumericOperator(ref value, Value, 
                        x => x is string s ? int.Parse(s) : (int) x, 
                        (a, b) => a + b, 
                        out preventUpload);
                    break;
                case XStatisticDataType.Double:
                    ProcessNumericOperator(ref value, Value, 
                        x => x is string s ? double.Parse(s) : (double) x, 
                        (a, b) => a + b, 
                        out preventUpload);
                    break;
                case XStatisticDataType.Decimal:
                    ProcessNumericOperator(ref value, Value, 
                        x => x is string s ? decimal.Parse(s) : (decimal) x, 
                        (a, b) => a + b, 
                        out preventUpload);
                    break;
                case XStatisticDataType.Float:
                    ProcessNumericOperator(ref value, Value, 
                        x => x is string s ? float.Parse(s) : (float) x, 
                        (a, b) => a + b, 
                        out preventUpload);
                    break;
                default:
                    XConsole.LogWarning<XStatisticSO>($"The operator {m_Operator} is not supported for the statistic type {m_Type}.");
                    preventUpload = true;
                    break;
            }
        }

        /// <summary>
        /// A missing current value counts as zero, so with Max a first value of -5 compared to 0 is
        /// dropped. With Min a missing current value takes the incoming value.
        /// </summary>
        private void ProcessNumericOperator<T>(
            ref object incomingValue, 
            object currentValue, 
            Func<object, T> convert,
            Func<T, T, T> add,
            out bool preventUpload) where T : struct, IComparable<T>
        {
            preventUpload = false; 
            
            // Incoming and current values go through the same converter, so a value stored as a
            // string is also accepted.
            var incoming = convert(incomingValue);
            // default(T) is zero for these numeric types.
            var current = currentValue == null ? default(T) : convert(currentValue);

            switch (m_Operator)
            {
                case XStatisticOperator.Max:
                    // Sets preventUpload when the new value is less than or equal to the
                    // current one, so SetValue discards it and the higher value is kept.
                    if (incoming.CompareTo(current) <= 0)
                        preventUpload = true;

                    // The converted number replaces the incoming object, so the string "7" is
                    // stored as a boxed int 7.
                    incomingValue = incoming;
                    break;
                case XStatisticOperator.Min:
                    // Sets preventUpload when there is a current value and the new value is greater
                    // than or equal to it, so SetValue discards it and the lower value is kept.
                    if (currentValue != null && incoming.CompareTo(current) >= 0)
                        preventUpload = true;
                    
                    incomingValue = incoming;
                    break;
                // Example: current 10 and incoming 3 store 13; with no current value, 3 is stored.
                case XStatisticOperator.Sum:
                    incomingValue = add(current, incoming);
                    break;
                default: 
                    throw new ArgumentOutOfRangeException(); 
            }
        }

        /// <summary>
        /// Exceptions thrown by handlers are logged and swallowed, so a failing subscriber does not
        /// stop SetValue from storing the value.
        /// </summary>
        private void InvokeChangeHandler(object original, object current)
        {
            try
            {
                ValueChanged?.Invoke(this, (original, current));
            }
            catch (Exception e)
            {
                XConsole.LogException(typeof(XStatisticSO), "An error occurred when invoking the value changed handler.", e);
            }
        }

        #region IStatistic::Fetch

        /// <summary>
        /// RunAsync starts the service call, and Fetching is set after it. The callback clears
        /// Fetching, sets LastFetched and stores the result as a server value; a null result sets
        /// both Value and ServerValue to null.
        /// </summary>
        public void Fetch()
        {
            XPlatformService.RunAsync(XStatisticsService.Fetch(m_StatisticName, x =>
            {
                Fetching = false;
                LastFetched = DateTime.Now;
                SetValue(x is null ? null : XStatisticsService.ReadValue(x), true);
            }));

            Fetching = true;
        }

        /// <summary>
        /// Sets the fetch time directly, without fetching or changing Fetching.
        /// </summary>
        public void SetLastFetched(DateTime? lastFetched) => LastFetched = lastFetched;

        #endregion
    }
}
