/*
 * Keeps blobs on the local disk when running inside the Unity editor, storing each one as
 * blobName.blob in the single folder persistentDataPath/WinGDK/Storage/Default. The containerName
 * arguments are only logged, so all containers share that folder, while ExistsContainer looks for
 * sibling folders under Storage. Initialize has to run before any other method, since they all use
 * the folder it sets.
 */
using System.IO;
using System.Linq;
using JetBrains.Annotations;
using Unity.XGamingRuntime;
using UnityEngine;

namespace LorvoZa.Platforms.WinGDK
{
    public static class XFileSystemEditor
    {
        [PublicAPI]
        public const string DEFAULT_EDITOR_CONTAINER = "Default";

        [PublicAPI]
        public const string STORAGE_FOLDER_NAME = "Storage";

        /// <summary>
        /// Null until Initialize runs; every other method dereferences it.
        /// </summary>
        private static DirectoryInfo _defaultContainer;

        public static void Initialize()
        {
            _defaultContainer = new DirectoryInfo(Path.Combine(Application.persistentDataPath, "WinGDK", STORAGE_FOLDER_NAME, DEFAULT_EDITOR_CONTAINER));
            if (!_defaultContainer.Exists) _defaultContainer.Create();

            XConsole.Log(typeof(XFileSystemEditor), $"Using GDK Editor Storage :: {_defaultContainer}");
        }

        public static XGameSaveBlobInfo[] GetBlobs(string containerName)
        {
            XConsole.Log(typeof(XFileSystemEditor), "Enumerating blobs :: Container " + containerName);

            // The extension is stripped, so listed names match the blobName that ExistsBlob,
            // LoadBlob and DeleteBlob append .blob to.
            var result = _defaultContainer.GetFiles()
                                          .Select(x => new XGameSaveBlobInfo { Name = Path.GetFileNameWithoutExtension(x.Name), Size = (uint)x.Length })
                                          .ToArray();

            XConsole.Log(typeof(XFileSystemEditor), $"Found {result.Length} blobs");

            return result;
        }

        public static bool ExistsBlob(string containerName, string blobName)
        {
            XConsole.Log(typeof(XFileSystemEditor), "ExistsBlob :: Container " + containerName + " :: Blob " + blobName);

            var result = _defaultContainer.GetFiles(blobName + ".blob").Any();
            XConsole.Log(typeof(XFileSystemEditor), $"ExistsBlob Result :: {result}");
            return result;
        }

        public static byte[] LoadBlob(string containerName, string blobName)
        {
            XConsole.Log(typeof(XFileSystemEditor), "Loading game :: Blob " + blobName + " :: Container " + containerName);

            // First throws when no matching file exists, so a missing blob surfaces as an
            // exception rather than null.
            return File.ReadAllBytes(_defaultContainer.GetFiles(blobName + ".blob").First().FullName);
        }

        public static void SaveBlob(string containerName, string blobName, byte[] data)
        {
            XConsole.Log(typeof(XFileSystemEditor), $"Saving blob :: Container {containerName} :: Blob {blobName} :: Data {data.Length} bytes");
            var file = new FileInfo(Path.Combine(_defaultContainer.FullName, blobName + ".blob"));
            // WriteAllBytes replaces any existing file with the same name.
            File.WriteAllBytes(file.FullName, data);
        }

        public static bool DeleteBlob(string containerName, string blobName)
        {
            XConsole.Log(typeof(XFileSystemEditor), "Delete Blob :: Container " + containerName + " :: Blob " + blobName);

            var blob = new FileInfo(Path.Combine(_defaultContainer.FullName, blobName + ".blob"));
            if (!blob.Exists)
                return false;

            blob.Delete();
            return true;
        }

        public static bool ExistsContainer(string containerName)
        {
            // Looks among the folders next to Default, so Default itself counts as an existing
            // container once Initialize has run.
            var result = _defaultContainer.Parent!.GetDirectories(containerName).Any();
            XConsole.Log(typeof(XFileSystemEditor), $"ExistsContainer :: Container {containerName} :: Result {result}");
            return result;
        }
    }
}
