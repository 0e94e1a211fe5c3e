/*
 * Builds one statistics event from a name and two XJsonWrapper objects, each created once per
 * instance. ToString wraps their Object values as properties and measurements next to the name in
 * a fresh JObject.
 */
using Newtonsoft.Json.Linq;

#nullable enable
namespace LorvoZa.Platforms.WinGDK
{
    public class XStatisticsEventData
    {
        public string? EventName { get; set; }

        /// <summary>
        /// The JSON is rebuilt on every call, so it always reflects the wrappers' current contents.
        /// </summary>
        public override string? ToString()
        {
            return new JObject()
            {
                ["name"] = this.EventName,
                ["properties"] = this.Dimensions.Object,
                ["measurements"] = this.Measurements.Object,
            }.ToString();
        }

        public XJsonWrapper Dimensions { get; } = new();
        public XJsonWrapper Measurements { get; } = new();
     
        public XStatisticsEventData()
        {
        }
        
        public XStatisticsEventData(string eventName)
        {
            this.EventName = eventName;
        }
    }
}
