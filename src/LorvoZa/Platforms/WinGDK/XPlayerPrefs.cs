/*
 * Keeps string preferences as one JSON dictionary stored in a single XPlayerPrefs blob of the
 * default saves container through XFileSystem. Every read loads and parses the whole blob, and
 * every write reloads, changes and resaves it; a missing blob stands for an empty store. Failures
 * are logged and swallowed: TryGetValue reports false, while SetValue and Clear give the caller no
 * signal.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;

namespace LorvoZa.Platforms.WinGDK
{
    public static class XPlayerPrefs
    {
        /// <summary>
        /// Data has only a getter; Json.NET fills the dictionary the property already holds when
        /// deserializing, and the initializer used on first save adds into it the same way.
        /// </summary>
        private class XPlayerPrefsData
        {
            public Dictionary<string, string> Data { get; } = new();
        }

        public static bool TryGetValue(string name, out string value)
        {
            try
            {
                // Assigned first so the out value is null on the early return when no blob exists.
                value = null;

                if (!XFileSystem.ExistsBlob(XFileSystem.DEFAULT_SAVES_CONTAINER_NAME, "XPlayerPrefs"))
                {
                    return false;
                }

                XConsole.Log(typeof(XPlayerPrefs), "Reading a value :: {0}", name);

                var bytes = XFileSystem.LoadBlob(XFileSystem.DEFAULT_SAVES_CONTAINER_NAME, "XPlayerPrefs");
                // A missing key makes TryGetValue return false and leaves value null.
                var result = JsonConvert.DeserializeObject<XPlayerPrefsData>(Encoding.UTF8.GetString(bytes)).Data
                    .TryGetValue(name, out value);

                XConsole.Log(typeof(XPlayerPrefs), "Reading Value Completed :: Result {2} :: {0}: {1}", name, value, result);

                return result;
            }
            catch (Exception error)
            {
                XConsole.LogError(typeof(XPlayerPrefs), "Unable to read player prefs: {0}", error);
                value = null;
                return false;
            }
        }

        public static void Clear()
        {
            try
            {
                XConsole.Log(typeof(XPlayerPrefs), "Clearing PlayerPrefs");
                // Removes every key at once; later reads return false until SetValue creates a new
                // blob.
                XFileSystem.DeleteBlob(XFileSystem.DEFAULT_SAVES_CONTAINER_NAME, "XPlayerPrefs");
            }
            catch (Exception error)
            {
                XConsole.LogError(typeof(XPlayerPrefs), "Unable to clear player prefs: {0}", error);
            }
        }

        public static void SetValue(string name, string value)
        {
            try
            {
                byte[] bytes;

                if (!XFileSystem.ExistsBlob(XFileSystem.DEFAULT_SAVES_CONTAINER_NAME, "XPlayerPrefs"))
                {
                    XConsole.Log(typeof(XPlayerPrefs), "Setting a value :: {0}: {1} :: No data found, creating new blob.", name,
                        value);

                    var data = new XPlayerPrefsData { Data = { [name] = value } };
                    var json = JsonConvert.SerializeObject(data);
                    bytes = Encoding.UTF8.GetBytes(json);
                    XFileSystem.SaveBlob(XFileSystem.DEFAULT_SAVES_CONTAINER_NAME, "XPlayerPrefs", bytes);
                }
                else
                {
                    XConsole.Log(typeof(XPlayerPrefs), "Setting a value :: {0}: {1} :: Updating XPlayerPrefs", name,
                        value);

                    // Read, modify, write: the indexer overwrites an existing key or adds a new
                    // one, and the whole dictionary is written back.
                    bytes = XFileSystem.LoadBlob(XFileSystem.DEFAULT_SAVES_CONTAINER_NAME, "XPlayerPrefs");
                    var json = Encoding.UTF8.GetString(bytes);
                    var data = JsonConvert.DeserializeObject<XPlayerPrefsData>(json);
                    data.Data[name] = value;
                    json = JsonConvert.SerializeObject(data);
                    bytes = Encoding.UTF8.GetBytes(json);
                    XFileSystem.SaveBlob(XFileSystem.DEFAULT_SAVES_CONTAINER_NAME, "XPlayerPrefs", bytes);
                }

                // Counts the UTF-8 bytes of the JSON; a single entry a=b serializes to
                // {"Data":{"a":"b"}}, which is 18 bytes.
                XConsole.Log(typeof(XPlayerPrefs), "PlayerPrefs saved updated. {0} byte(s) written", bytes.Length);
            }
            catch (Exception error)
            {
                XConsole.LogError(typeof(XPlayerPrefs), "Unable to save player prefs: {0}", error);
            }
        }
    }
}
