#if UNITY_EDITOR
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEditor;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LorvoZa.Platforms.WinGDK.Public.Editor
{
    /// <summary>
    /// The editor's asset service: finds, loads, caches, creates and renames assets through the editor's
    /// asset database. An interface type is looked up through the asset classes that implement it.
    /// </summary>
    public class XAssetDatabaseService : IAssetDatabaseService
    {
        /// <summary>
        /// Opened assets, by the name they were opened with, or by the type's name when opened by type.
        /// </summary>
        private readonly Dictionary<string, object> _assets = new Dictionary<string, object>();

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads, so the service is registered
        /// before the user service asks for the editor user.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        public static void Register()
        {
            XServiceProvider.Register<IAssetDatabaseService, XAssetDatabaseService>();
        }

        public void OpenAsset<T>(string name = null, string errorContext = null, bool optional = false) where T : class, IAsset
        {
            var asset = FindAsset<T>(name);
            if (asset == null)
            {
                if (!optional)
                {
                    XConsole.LogError<XAssetDatabaseService>($"No asset of type '{typeof(T).Name}'{(name == null ? "" : $" named '{name}'")} was found. {errorContext}");
                }

                return;
            }

            _assets[name ?? typeof(T).Name] = asset;
        }

        public T LoadAsset<T>(string errorContext = null, bool optional = false) where T : class, IAsset
        {
            if (!_assets.ContainsKey(typeof(T).Name))
            {
                OpenAsset<T>(null, errorContext, optional);
            }

            return _assets.TryGetValue(typeof(T).Name, out var asset) ? (T)asset : null;
        }

        public T LoadExternalAsset<T>(string errorContext = null, bool optional = false) where T : class
        {
            var asset = FindAsset<T>(null);
            if (asset == null && !optional)
            {
                XConsole.LogError<XAssetDatabaseService>($"No asset of type '{typeof(T).Name}' was found. {errorContext}");
            }

            return asset;
        }

        public T LoadExternalAssetByName<T>(string name, string errorContext = null, bool optional = false) where T : class
        {
            var asset = AssetTypes<T>().Select(type => Resources.Load(name, type)).OfType<T>().FirstOrDefault();
            if (asset == null && !optional)
            {
                XConsole.LogError<XAssetDatabaseService>($"No resource of type '{typeof(T).Name}' named '{name}' was found. {errorContext}");
            }

            return asset;
        }

        public T CreateInstance<T>() where T : class, IAsset
        {
            var types = AssetTypes<T>();
            if (types.Length != 1)
            {
                throw new InvalidOperationException($"An instance of '{typeof(T).Name}' can't be created :: {types.Length} asset classes implement it.");
            }

            return ScriptableObject.CreateInstance(types[0]) as T;
        }

        public void CreateAsset<T>(T data, string path) where T : class
        {
            AssetDatabase.CreateAsset(data as Object, path);
            AssetDatabase.SaveAssets();
        }

        public string GetAssetPath<T>(T asset) where T : class
        {
            return AssetDatabase.GetAssetPath(asset as Object);
        }

        public void RenameAsset(string filepath, string name)
        {
            var error = AssetDatabase.RenameAsset(filepath, name);
            if (!string.IsNullOrEmpty(error))
            {
                XConsole.LogError<XAssetDatabaseService>($"Unable to rename the asset '{filepath}' to '{name}' :: {error}");
            }
        }

        public void SetDirtySave<T>(T asset) where T : class
        {
            EditorUtility.SetDirty(asset as Object);
            AssetDatabase.SaveAssets();
        }

        /// <summary>
        /// The one asset of type T (with that file name, if given); null when there is none, and
        /// InvalidOperationException when several could be meant.
        /// </summary>
        private static T FindAsset<T>(string name) where T : class
        {
            var found = AssetTypes<T>()
                        .SelectMany(type => AssetDatabase.FindAssets(name == null ? $"t:{type.Name}" : $"{name} t:{type.Name}")
                                                         .Select(AssetDatabase.GUIDToAssetPath)
                                                         .Where(path => name == null || System.IO.Path.GetFileNameWithoutExtension(path) == name)
                                                         .Select(path => AssetDatabase.LoadAssetAtPath(path, type)))
                        .OfType<T>()
                        .Distinct()
                        .ToArray();
            if (found.Length > 1)
            {
                throw new InvalidOperationException($"{found.Length} assets of type '{typeof(T).Name}' were found :: Keep one.");
            }

            return found.FirstOrDefault();
        }

        /// <summary>
        /// The asset classes that T stands for: T itself when it is one, else those that implement it.
        /// </summary>
        private static Type[] AssetTypes<T>()
        {
            return new[] { typeof(T) }.Concat(TypeCache.GetTypesDerivedFrom<T>())
                                      .Where(type => typeof(ScriptableObject).IsAssignableFrom(type) && !type.IsAbstract)
                                      .ToArray();
        }
    }
}
#endif
