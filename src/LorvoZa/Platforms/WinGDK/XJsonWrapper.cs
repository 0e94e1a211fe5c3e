/*
 * Wraps one mutable Newtonsoft JObject, forwarding adds and removes to it and returning its JSON
 * text from ToString.
 */
using Newtonsoft.Json.Linq;

namespace LorvoZa.Platforms.WinGDK
{
    public sealed class XJsonWrapper
    {
        public JObject Object { get; set; } = new JObject();

        public void Add(string key, JToken value)
        {
            Object.Add(key, value);
        }
        
        public void Add(object obj)
        {
            Object.Add(obj);
        }

        public void Remove(string key)
        {
            Object.Remove(key);
        }

        /// <summary>
        /// Replaces the whole object instead of merging; invalid JSON throws from JObject.Parse
        /// before the assignment, so the old object stays in place.
        /// </summary>
        public void Set(string json)
        {
            Object = JObject.Parse(json);
        }

        public override string ToString()
        {
            return Object.ToString();
        }
    }
}
