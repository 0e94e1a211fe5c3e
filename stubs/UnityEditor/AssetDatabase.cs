// Stand-in for the Unity editor (not the real editor): the asset database, present only in the Editor
// build. An asset path is "Assets/<path>", the file <path> under Application.dataPath. An asset is a JSON
// file (".asset", or ".json" like the Resources assets) whose root names its class in "$type" (full or
// short name of a concrete ScriptableObject class); its fields are read and written by the rules of
// Resources.Load, and its name is the file's name. A GUID is given to each asset path when it is first
// found and follows the asset when it is renamed. A loaded or created asset is one object per path until
// it is destroyed; changes reach the file when it is created, or on SaveAssets once it is set dirty.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UnityEditor
{
    public static class AssetDatabase
    {
        private static readonly Dictionary<string, string> Paths = new Dictionary<string, string>();
        private static readonly Dictionary<string, Object> Loaded = new Dictionary<string, Object>();
        private static readonly HashSet<Object> Dirty = new HashSet<Object>();

        /// <summary>
        /// GUIDs of the assets that match every word of the filter: "t:Class" matches assets of that class
        /// or a class derived from it (any of several "t:" words), any other word a part of the file name.
        /// </summary>
        public static string[] FindAssets(string filter)
        {
            var words = (filter ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var types = words.Where(w => w.StartsWith("t:")).Select(w => w.Substring(2)).ToArray();
            var names = words.Where(w => !w.StartsWith("t:")).ToArray();
            var root = Application.dataPath;
            if (!Directory.Exists(root)) return Array.Empty<string>();

            return Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
                .Where(f => f.EndsWith(".asset") || f.EndsWith(".json"))
                .OrderBy(f => f, StringComparer.Ordinal)
                .Where(f => names.All(n => Path.GetFileNameWithoutExtension(f).Contains(n, StringComparison.OrdinalIgnoreCase)))
                .Select(f => (File: f, Type: RecordedType(f)))
                .Where(a => a.Type != null && (types.Length == 0 || types.Any(t => IsOrDerivesFrom(a.Type, t))))
                .Select(a => GuidOf(ToAssetPath(a.File)))
                .ToArray();
        }

        public static string GUIDToAssetPath(string guid) => guid != null && Paths.TryGetValue(guid, out var path) ? path : "";

        public static T LoadAssetAtPath<T>(string assetPath) where T : Object => LoadAssetAtPath(assetPath, typeof(T)) as T;

        /// <summary>The asset at the path if it is of the type, else null.</summary>
        public static Object LoadAssetAtPath(string assetPath, Type type)
        {
            if (Loaded.TryGetValue(assetPath ?? "", out var loaded) && loaded != null)
                return type.IsInstanceOfType(loaded) ? loaded : null;

            var file = ToFile(assetPath);
            var recorded = file == null ? null : RecordedType(file);
            if (recorded == null || !type.IsAssignableFrom(recorded)) return null;
            var asset = Resources.Read(file, recorded);
            if (asset != null) Loaded[assetPath] = asset;
            return asset;
        }

        /// <summary>Writes the object as a new asset at the path (replacing a file there); its folder must exist.</summary>
        public static void CreateAsset(Object asset, string path)
        {
            if (asset == null) throw new ArgumentNullException(nameof(asset));
            var file = ToFile(path);
            if (GetAssetPath(asset) != "")
            {
                Debug.LogError($"Couldn't create asset at '{path}': the object is already an asset.");
                return;
            }

            if (file == null || !Directory.Exists(Path.GetDirectoryName(file)))
            {
                Debug.LogError($"Couldn't create asset at '{path}': the folder does not exist under Assets.");
                return;
            }

            asset.name = Path.GetFileNameWithoutExtension(file);
            Loaded[path] = asset;
            Write(asset, file);
        }

        /// <summary>The asset path of an asset, or "" for an object that is not one.</summary>
        public static string GetAssetPath(Object assetObject) =>
            Loaded.FirstOrDefault(entry => !(assetObject is null) && ReferenceEquals(entry.Value, assetObject)).Key ?? "";

        /// <summary>Renames the asset's file, keeping its folder and extension; "" on success, else the error.</summary>
        public static string RenameAsset(string pathName, string newName)
        {
            var file = ToFile(pathName);
            if (file == null || !File.Exists(file)) return $"Asset '{pathName}' does not exist.";
            if (string.IsNullOrWhiteSpace(newName) || newName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                return $"'{newName}' is not a valid asset name.";

            var newFile = Path.Combine(Path.GetDirectoryName(file), newName + Path.GetExtension(file));
            if (File.Exists(newFile)) return $"An asset named '{newName}' already exists beside '{pathName}'.";
            File.Move(file, newFile);

            var newPath = ToAssetPath(newFile);
            foreach (var guid in Paths.Where(entry => entry.Value == pathName).Select(entry => entry.Key).ToArray())
                Paths[guid] = newPath;
            if (Loaded.Remove(pathName, out var asset))
            {
                Loaded[newPath] = asset;
                asset.name = newName;
            }

            return "";
        }

        /// <summary>Writes the assets set dirty to their files.</summary>
        public static void SaveAssets()
        {
            foreach (var asset in Dirty.ToArray())
            {
                var path = GetAssetPath(asset);
                if (asset != null && path != "") Write(asset, ToFile(path));
            }

            Dirty.Clear();
        }

        internal static void SetDirty(Object target)
        {
            if (!(target is null)) Dirty.Add(target);
        }

        private static void Write(Object asset, string file)
        {
            var resolver = new Resources.AssetContractResolver();
            var serializer = JsonSerializer.Create(new JsonSerializerSettings
            {
                ContractResolver = resolver,
                SerializationBinder = resolver,
                TypeNameHandling = TypeNameHandling.Auto,
                Formatting = Formatting.Indented,
                Converters = { new StringEnumConverter() },
            });
            using var writer = new StreamWriter(file);
            serializer.Serialize(writer, asset, typeof(ScriptableObject));
        }

        /// <summary>The class named by the file's root "$type", or null when the file is no asset.</summary>
        private static Type RecordedType(string file)
        {
            try
            {
                using var reader = new JsonTextReader(File.OpenText(file));
                var name = (JToken.ReadFrom(reader) as JObject)?["$type"]?.ToString();
                return name == null ? null : new Resources.AssetContractResolver().BindToType(null, name);
            }
            catch (Exception e) when (e is JsonException || e is IOException)
            {
                return null;
            }
        }

        private static bool IsOrDerivesFrom(Type type, string name)
        {
            for (; type != null; type = type.BaseType)
                if (type.Name == name || type.FullName == name) return true;
            return false;
        }

        private static string GuidOf(string path)
        {
            var guid = Paths.FirstOrDefault(entry => entry.Value == path).Key;
            if (guid != null) return guid;
            guid = Guid.NewGuid().ToString("N");
            Paths[guid] = path;
            return guid;
        }

        /// <summary>"Assets/a/b.asset" to the file under Application.dataPath; null for other paths.</summary>
        private static string ToFile(string assetPath)
        {
            if (assetPath == null || !assetPath.StartsWith("Assets/")) return null;
            return Path.Combine(Application.dataPath, assetPath.Substring("Assets/".Length).Replace('/', Path.DirectorySeparatorChar));
        }

        private static string ToAssetPath(string file) =>
            "Assets/" + Path.GetRelativePath(Application.dataPath, file).Replace(Path.DirectorySeparatorChar, '/');
    }
}
