using Object = UnityEngine.Object;

namespace LorvoZa.Platforms.WinGDK
{
    /// <summary>
    /// Registered as a service; it groups asset loading, caching and creation behind one interface.
    /// </summary>
    public interface IAssetDatabaseService : IService
    {
        /// <summary>
        /// Opens the asset and stores it in the dictionary so it can be retrieved later.
        /// The asset is cached in the dictionary using the name as key or the search method by type name of T.
        /// </summary>
        /// <typeparam name="T">Type of the asset to open.</typeparam>
        /// <param name="name">Name of the asset to open.</param>
        /// <param name="errorContext">Message that can provide additional information about the error that happens while the asset is being loaded.</param>
        /// <param name="optional">If true, the asset is optional and will not cause an error if it's not found.</param>
        void OpenAsset<T>(string name = null, string errorContext = null, bool optional = false) where T : class, IAsset;

        /// <summary>
        /// Loads the asset with the given type and name, if the asset is not already in the dictionary.
        /// </summary>
        /// <typeparam name="T">Type of the asset to load.</typeparam>
        /// <param name="errorContext">Message that can provide additional information about the error that happens while the asset is being loaded.</param>
        /// <param name="optional">If true, the asset is optional and will not cause an error if it's not found.</param>
        /// <returns>The asset with the given type and name, if the asset is not already in the dictionary.</returns>
        /// <exception cref="InvalidOperationException"></exception>
        T LoadAsset<T>(string errorContext = null, bool optional = false) where T : class, IAsset;

        /// <summary>
        /// Loads the asset from the given path using Resources.
        /// </summary>
        /// <typeparam name="T">Type of the asset to load.</typeparam>
        /// <param name="errorContext">Message that can provide additional information about the error that happens while the asset is being loaded.</param>
        /// <param name="optional">If true, the asset is optional and will not cause an error if it's not found.</param>
        T LoadExternalAsset<T>(string errorContext = null, bool optional = false) where T : class;

        /// <summary>
        /// Loads the asset with the given name from the Resources.
        /// </summary>
        /// <typeparam name="T">Type of the asset to load.</typeparam>
        /// <param name="errorContext">Message that can provide additional information about the error that happens while the asset is being loaded.</param>
        /// <param name="optional">If true, the asset is optional and will not cause an error if it's not found.</param>
        /// <returns>An object with the name specified loaded by the Resources system.</returns>
        T LoadExternalAssetByName<T>(string name, string errorContext = null, bool optional = false) where T : class;

        /// <summary>
        /// Creates an instance of T using Unity's `CreateInstance` method or by using an ObjectFactory ScriptableObject.
        /// </summary>
        /// <typeparam name="T">Type of the asset to create.</typeparam>
        /// <returns>A new instance of the asset.</returns>
        T CreateInstance<T>() where T : class, IAsset;

        /// <summary>
        /// Create an asset by using EditorUtility.CreateAsset method when running the editor.
        /// Otherwise, it will throw a NotSupportedException.
        /// </summary>
        /// <typeparam name="T">Type of the asset to create.</typeparam>
        /// <param name="data">Data to save in the asset.</param>
        void CreateAsset<T>(T data, string path) where T : class;

        /// <summary>
        /// Returns the path of the asset.
        /// </summary>
        /// <typeparam name="T">Type of the asset to get path for.</typeparam>
        /// <param name="asset">T - A registered valid asset.</param>
        /// <returns>The path of the asset asset with the given type and name.</returns>
        string GetAssetPath<T>(T asset) where T : class;

        /// <summary>
        /// Renames the asset but maintains it's extension.
        /// </summary>
        /// <param name="filepath">The filepath of the object you want to rename.</param>
        /// <param name="name">The name to rename the object to.</param>
        void RenameAsset(string filepath, string name);
        /// <summary>
        /// Marks the asset as changed and saves it.
        /// </summary>
        void SetDirtySave<T>(T asset) where T : class;
    }
}
