/*
 * Routes save-data operations either to the Xbox game save provider or, inside the Unity editor,
 * to XFileSystemEditor's local folder, and does nothing (returning null, false or InvalidPlatform)
 * when XAPI is not active. Initialize has to finish first, because it stores the provider handle
 * in the shared static field that the non-editor operations reuse and check through
 * EnsureProviderHandleExists. Each blob operation opens a container with XContainer.GetOrCreate,
 * disposes it at the end of a using block, and applies writes or deletes inside container.Update.
 * Export, Import and Purge are bulk tools built on GetBlobs, LoadBlob, SaveBlob and DeleteBlob,
 * mapping containers to folders under persistentDataPath/WinGDK/Storage.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using JetBrains.Annotations;
using Newtonsoft.Json;
using Unity.XGamingRuntime;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace LorvoZa.Platforms.WinGDK
{
    public static class XFileSystem
    {
        /// <summary>
        /// Set once by Initialize; while it is null EnsureProviderHandleExists throws, and
        /// TrySaveBlob checks it directly to return MissingProviderHandle instead.
        /// </summary>
        private static XGameSaveProviderHandle _providerHandle;
        /// <summary>
        /// Arms the two-step confirmation in Purge: the first confirmed call only sets it, and the
        /// next confirmed call purges and clears it. Calls without confirmation neither read nor
        /// change it.
        /// </summary>
        private static bool                    PurgeConfirmation;

        [PublicAPI]
        public const string DEFAULT_SAVES_CONTAINER_NAME = "GameSaves";

        /// <summary>
        /// Set only after a handle has been stored or the editor store prepared; nothing in this
        /// class clears it, so a second Initialize throws.
        /// </summary>
        public static bool Initialized { get; private set; }

        /// <summary>
        /// The caller must run this coroutine to completion before using the other methods, because
        /// Initialized and the provider handle are only set at its end. A failed provider request
        /// quits the application instead of throwing.
        /// </summary>
        public static IEnumerator Initialize(XUserHandle userHandle, string scid)
        {
            // Returning before the Initialized check leaves an inactive platform silently
            // uninitialized, so repeated calls there never throw.
            if (!XAPI.IsActive) yield break;

            if (Initialized) throw new InvalidOperationException("[XFileSystem] Unable to initialize FileSystem :: Already initialized.");

            if (Application.isEditor)
            {
                XConsole.Log(typeof(XFileSystem), "Initializing FileSystem :: Skipped in Editor.");
                // A non-null handle around a zero pointer lets EnsureProviderHandleExists pass in
                // the editor even though no provider was requested.
                _providerHandle = new XGameSaveProviderHandle(IntPtr.Zero);
                XFileSystemEditor.Initialize();
                Initialized = true;
                yield break;
            }

            // These handle checks run only outside the editor, so the editor path accepts any
            // userHandle, including null.
            if (userHandle == null) throw new ArgumentNullException(nameof(userHandle));
            if (userHandle.IsInvalid) throw new InvalidOperationException("[XFileSystem] Unable to initialize FileSystem :: Invalid user handle.");
            if (userHandle.IsClosed) throw new InvalidOperationException("[XFileSystem] Unable to initialize FileSystem :: Closed user handle.");

            // SyncOnDemand is read from the runtime settings and passed straight to the provider
            // request.
            var syncOnDemand = XPlatformService.Resources.RuntimeSettings.SyncOnDemand;
            XConsole.Log(typeof(XFileSystem),
                         $"Initializing the xbox file system :: User 0x{(long)userHandle.Handle:x8} :: SCID {scid} :: SyncOnDemand {syncOnDemand}");

            var success = false;
            XGameSaveProviderHandle handle = null;
            // TryExecuteAsync drives the SDK call: the SDK callback forwards its two arguments to
            // resolve, and the second lambda copies the outcome into the locals, because an
            // iterator cannot have out parameters to return them.
            yield return XAPI.TryExecuteAsync<XGameSaveProviderHandle>(resolve =>
                                                                           SDK.XGameSaveInitializeProviderAsync(userHandle,
                                                                            scid,
                                                                            syncOnDemand,
                                                                            (x, y) =>
                                                                            {
                                                                                resolve(x, y);
                                                                            }),
                                                                       (x, y) =>
                                                                       {
                                                                           success = x;
                                                                           handle = y;
                                                                       },
                                                                       "Unable to initialize the game save provider.");

            // Both failure branches call Application.Quit and leave Initialized false and
            // _providerHandle unchanged.
            if (!success)
            {
                XConsole.LogError(typeof(XFileSystem), "Cannot proceed with the game startup, because the game save provider was not fetched successfully.");
                Application.Quit();
                yield break;
            }

            if (handle == null)
            {
                XConsole.LogError(typeof(XFileSystem), "Cannot proceed with the game startup, because the game save provider is null despite indicating success.");
                Application.Quit();
                yield break;
            }

            XConsole.Log(typeof(XFileSystem), "Successfully acquired a game save provider handle for the xbox file system.");
            // Only reached when the request reported success and also returned a non-null handle.
            _providerHandle = handle;
            Initialized     = true;
        }

        public static XGameSaveBlobInfo[] GetBlobs(string containerName)
        {
            if (!XAPI.IsActive) return null;

            if (Application.isEditor) return XFileSystemEditor.GetBlobs(containerName);

            XConsole.Log(typeof(XFileSystem), "Enumerating blobs :: Container " + containerName);

            EnsureProviderHandleExists();

            // The container is disposed at the end of the using block, so each call opens and
            // releases its own container.
            using (var container = XContainer.GetOrCreate(containerName, _providerHandle))
            {
                // A null blob list becomes an empty array, so Export and Purge can loop over the
                // result directly; null from this method only means an inactive platform.
                var result = container.GetBlobs() ?? Array.Empty<XGameSaveBlobInfo>();

                XConsole.Log(typeof(XFileSystem), $"Found {result.Length} blobs");

                return result;
            }
        }

        public static bool ExistsBlob(string containerName, string blobName)
        {
            if (!XAPI.IsActive) return false;

            if (Application.isEditor) return XFileSystemEditor.ExistsBlob(containerName, blobName);

            XConsole.Log(typeof(XFileSystem), "ExistsBlob :: Container " + containerName + " :: Blob " + blobName);

            EnsureProviderHandleExists();

            using (var container = XContainer.GetOrCreate(containerName, _providerHandle))
            {
                // SearchInContainer yields null for a missing blob, which is what makes this a
                // plain existence test.
                var result = XBlob.SearchInContainer(container, blobName) != null;
                XConsole.Log(typeof(XFileSystem), $"ExistsBlob Result :: {result}");
                return result;
            }
        }

        public static byte[] LoadBlob(string containerName, string blobName)
        {
            if (!XAPI.IsActive) return null;

            if (Application.isEditor) return XFileSystemEditor.LoadBlob(containerName, blobName);

            XConsole.Log(typeof(XFileSystem), "Loading game :: Blob " + blobName + " :: Container " + containerName);

            EnsureProviderHandleExists();

            using (var container = XContainer.GetOrCreate(containerName, _providerHandle))
            {
                var blob = XBlob.GetInContainer(container, blobName);
                return blob.Read();
            }
        }

        /// <summary>
        /// On both the editor and the Xbox path, null data throws at the data.Length log before
        /// anything is written. An existing blob is overwritten through its Write, otherwise a new
        /// one is created, each inside one container.Update.
        /// </summary>
        public static void SaveBlob(string containerName, string blobName, byte[] data)
        {
            if (!XAPI.IsActive) return;

            if (Application.isEditor)
            {
                XFileSystemEditor.SaveBlob(containerName, blobName, data);
                return;
            }

            XConsole.Log(typeof(XFileSystem), $"Saving blob :: Container {containerName} :: Blob {blobName} :: Data {data.Length} bytes");

            EnsureProviderHandleExists();

            using (var container = XContainer.GetOrCreate(containerName, _providerHandle))
            {
                var existingBlob = XBlob.SearchInContainer(container, blobName);
                if (existingBlob != null) container.Update(updateHandle => { existingBlob.Write(updateHandle, data); });
                else container.Update(updateHandle => { XBlob.Create(updateHandle, blobName, data); });
            }
        }

        /// <summary>
        /// Performs the same write as SaveBlob, but reports every failure as an XSaveResult instead
        /// of throwing.
        /// </summary>
        [PublicAPI]
        public static XSaveResult TrySaveBlob(string containerName, string blobName, byte[] data)
        {
            if (!XAPI.IsActive) { return XSaveResult.InvalidPlatform; }

            if (Application.isEditor)
            {
                try
                {
                    XFileSystemEditor.SaveBlob(containerName, blobName, data);
                    return XSaveResult.Success;
                }
                catch (Exception e)
                {
                    XConsole.LogException(typeof(XFileSystem), $"Unable to save the blob to the editor file system.", e);
                    return XSaveResult.UnknownError;
                }
            }

            try
            {
                XConsole.Log(typeof(XFileSystem), $"Try Saving blob :: Container {containerName} :: Blob {blobName} :: Data {data.Length} bytes");
                // Returns MissingProviderHandle here instead of throwing as EnsureProviderHandleExists
                // would. The data.Length log above still throws on null data, and that lands in
                // the generic catch as UnknownError.
                if (_providerHandle == null) return XSaveResult.MissingProviderHandle;

                using (var container = XContainer.GetOrCreate(containerName, _providerHandle))
                {
                    var existingBlob = XBlob.SearchInContainer(container, blobName);
                    if (existingBlob != null) container.Update(updateHandle => { existingBlob.Write(updateHandle, data); });
                    else container.Update(updateHandle => { XBlob.Create(updateHandle, blobName, data); });
                    return XSaveResult.Success;
                }
            }
            catch (XException e)
            {
                // XException carries an HResult that HR_ToXSaveResult maps to a specific result;
                // any other exception falls through to UnknownError below.
                var saveResult = XAPI.HR_ToXSaveResult(e.HResult);
                XConsole.LogException(typeof(XFileSystem), $"[E::{saveResult}] Unable to save the blob to the file system.", e);
                return saveResult;
            }
            catch (Exception e)
            {
                XConsole.LogException(typeof(XFileSystem), $"[E::{XSaveResult.UnknownError}] Unable to save the blob to the file system.", e);
                return XSaveResult.UnknownError;
            }
        }

        public static bool DeleteContainer(string containerName)
        {
            if (!XAPI.IsActive) return false;

            // The editor store has no container deletion, so this reports false there without
            // touching any files.
            if (Application.isEditor)
            {
                XConsole.LogWarning(typeof(XFileSystem), "Cannot delete a container in-editor.");
                return false;
            }

            XConsole.Log(typeof(XFileSystem), "Delete Container :: " + containerName);

            EnsureProviderHandleExists();

            // Checking existence first turns a missing container into a false result instead of a
            // Delete call.
            if (!XContainer.Exists(containerName, _providerHandle))
            {
                XConsole.Log(typeof(XFileSystem), "Container doesn't exist.");
                return false;
            }

            return XContainer.Delete(containerName, _providerHandle);
        }

        public static bool DeleteBlob(string containerName, string blobName)
        {
            if (!XAPI.IsActive) return false;

            if (Application.isEditor)
                return XFileSystemEditor.DeleteBlob(containerName, blobName);

            XConsole.Log(typeof(XFileSystem), "Delete Blob :: Container " + containerName + " :: Blob " + blobName);

            EnsureProviderHandleExists();

            using (var container = XContainer.GetOrCreate(containerName, _providerHandle))
            {
                var blob = XBlob.SearchInContainer(container, blobName);
                if (blob == null)
                    return false;

                // blob.Delete is passed as the update action, so the removal is applied within the
                // container update.
                container.Update(blob.Delete);
                return true;
            }
        }

        public static bool ExistsContainer(string containerName)
        {
            if (!XAPI.IsActive) return false;

            if (Application.isEditor) return XFileSystemEditor.ExistsContainer(containerName);

            EnsureProviderHandleExists();

            var result = XContainer.Exists(containerName, _providerHandle);
            XConsole.Log(typeof(XFileSystem), $"ExistsContainer :: Container {containerName} :: Result {result}");
            return result;
        }

        /// <summary>
        /// The file's parent folder name becomes the container, and the file name, extension
        /// included, becomes the blob. Example: C:/Data/Game/Profile/slot1.sav gives container
        /// Profile and blob slot1.sav; a file directly in persistentDataPath (folder Game) gives
        /// Game, which is replaced by GameSaves. On an inactive platform both outputs stay null.
        /// </summary>
        public static void GetContainerAndBlobNameFromPath(string path, out string container, out string blob)
        {
            container = blob = null;
            if (!XAPI.IsActive) return;

            container = Path.GetFileName(Path.GetDirectoryName(path));
            container = Path.GetFileName(Application.persistentDataPath) == container ? DEFAULT_SAVES_CONTAINER_NAME : container;
            blob      = Path.GetFileName(path);
        }

        /// <summary>
        /// Writes every blob of every container to Storage/Export: the GameSaves container, matched
        /// case-insensitively, goes to the export root and any other container to a subfolder named
        /// after it, the same layout Import reads back.
        /// </summary>
        public static void Export()
        {
            if (!XAPI.IsActive) return;

            var exportFolder = new DirectoryInfo(Path.Combine(Application.persistentDataPath, "WinGDK", "Storage", "Export"));
            // The recursive delete removes earlier exports, so the folder only holds this run's
            // output.
            if (exportFolder.Exists) exportFolder.Delete(true);
            exportFolder.Create();
            XConsole.Log(typeof(XFileSystem), "Export folder has been created. :: " + exportFolder.FullName);

            EnsureProviderHandleExists();

            var containers = XContainer.GetAll(_providerHandle);
            XConsole.Log(typeof(XFileSystem), "Received all containers :: " + XUtils.TryJsonSerialize(containers, Formatting.None));

            var total = 0;
            foreach (var container in containers)
            {
                var folder = new DirectoryInfo(Path.Combine(exportFolder.FullName, container.Name));
                if (container.Name.Equals(DEFAULT_SAVES_CONTAINER_NAME, StringComparison.InvariantCultureIgnoreCase)) folder = new DirectoryInfo(exportFolder.FullName);
                if (!folder.Exists)
                {
                    XConsole.Log(typeof(XFileSystem), $"Folder created :: {folder}");
                    folder.Create();
                }

                foreach (var blob in GetBlobs(container.Name))
                {
                    // A failing blob is logged and skipped, so total counts only written files and
                    // can be lower than the number of blobs.
                    try
                    {
                        var data     = LoadBlob(container.Name, blob.Name);
                        var filename = Path.GetFullPath(Path.Combine(folder.FullName, blob.Name));
                        // A null read is written out as an empty file.
                        File.WriteAllBytes(filename, data ?? Array.Empty<byte>());
                        XConsole.Log(typeof(XFileSystem), "Exported '" + container.Name + "/" + blob.Name + "' to " + filename);
                        total++;
                    }
                    catch (Exception e)
                    {
                        XConsole.LogException(typeof(XFileSystem), "Failed to export '" + container.Name + "/" + blob.Name + "'", e);
                    }
                }
            }

            XConsole.Log(typeof(XFileSystem), $"Exported {total} blob(s) from {containers.Length} container(s).");
        }

        /// <summary>
        /// Reads Storage/Import: files directly inside go to GameSaves, and files one folder down
        /// go to a container named after that folder; deeper folders are not scanned.
        /// </summary>
        public static void Import()
        {
            if (!XAPI.IsActive) return;

            // Get the source file system directory
            var root         = Path.GetFullPath(Path.Combine(Application.persistentDataPath, "WinGDK", "Storage", "Import"));
            var importFolder = new DirectoryInfo(root);
            if (!importFolder.Exists)
            {
                importFolder.Create();
                // A missing import folder is created and then reported with an exception, so a
                // call against a missing folder throws after creating it.
                throw new DirectoryNotFoundException("Import folder was not found at " + root + " :: Created it, but make sure you store all windows-style save files there, that you like to import.");
            }

            var allFilePaths = importFolder.EnumerateDirectories().SelectMany(x => x.EnumerateFiles().Select(y => y.FullName))
                                           .Concat(importFolder.EnumerateFiles().Select(x => x.FullName))
                                           .ToArray();
            XConsole.Log(typeof(XFileSystem), $"Found {allFilePaths.Length} file(s) to import.");

            EnsureProviderHandleExists();

            var total = 0;
            foreach (var filePath in allFilePaths)
            {
                try
                {
                    GetContainerAndBlobNameFromPath(filePath, out var container, out var blob);
                    // Top-level files have Import as their parent folder name, which
                    // GetContainerAndBlobNameFromPath keeps, so it is mapped to the default
                    // container here.
                    if (container == "Import") container = DEFAULT_SAVES_CONTAINER_NAME;
                    XConsole.Log(typeof(XFileSystem), "Importing file '" + filePath + "'... :: Filepath has been parsed :: Container " + container + " :: Blob " + blob);
                    var bytes = File.ReadAllBytes(filePath);
                    // SaveBlob overwrites any blob with the same name; a failure for one file is
                    // logged and the loop moves on to the next.
                    SaveBlob(container, blob, bytes);
                    XConsole.Log(typeof(XFileSystem), "File '" + Path.GetFileName(filePath) + "' has been imported. Container " + container + " :: Blob " + blob);
                    total++;
                }
                catch (Exception e) { XConsole.Log(typeof(XFileSystem), "Unable to import file " + filePath, e); }
            }

            XConsole.Log(typeof(XFileSystem), $"Imported {total} blob(s) from {allFilePaths.Length} windows file(s) in total.");
        }

        /// <summary>
        /// With useConfirmation, the first call only warns and arms PurgeConfirmation, and the
        /// second performs the purge and disarms it; without it the purge runs at once.
        /// </summary>
        public static void Purge(bool useConfirmation = false)
        {
            if (!XAPI.IsActive) return;

            if (useConfirmation && PurgeConfirmation == false)
            {
                XConsole.LogWarning(typeof(XFileSystem), "You're about to purge the whole xbox live file system. Are you sure you want to do that? If yes, repeat this action again.");
                PurgeConfirmation = true;
                return;
            }

            EnsureProviderHandleExists();

            var containers = XContainer.GetAll(_providerHandle);
            XConsole.Log(typeof(XFileSystem), "Received all containers :: " + XUtils.TryJsonSerialize(containers, Formatting.None));

            var total     = 0;
            var blobCount = 0;
            foreach (var container in containers)
            {
                foreach (var blob in GetBlobs(container.Name))
                {
                    try
                    {
                        // blobCount counts every attempted blob and total only successful deletes,
                        // so the final log shows how many were left behind.
                        blobCount++;
                        if (DeleteBlob(container.Name, blob.Name)) { XConsole.Log(typeof(XFileSystem), "Blob '" + container.Name + "/" + blob.Name + "' has been deleted."); total++; }
                        else { XConsole.LogWarning(typeof(XFileSystem), "Blob '" + container.Name + "/" + blob.Name + "' could not be deleted."); }
                    }
                    catch (Exception e) { XConsole.LogException(typeof(XFileSystem), "Failed to delete '" + container.Name + "/" + blob.Name + "'", e); }
                }

                // Each container is removed after its blobs; the result of DeleteContainer is not
                // counted or checked.
                DeleteContainer(container.Name);
            }

            XConsole.Log(typeof(XFileSystem), $"Purged {total} blob(s) from in total {blobCount} existing blob(s).");

            if (useConfirmation) PurgeConfirmation = false;
        }

        /// <summary>
        /// Throwing rather than returning makes any operation that calls this stop before touching
        /// a container when Initialize has not stored a handle.
        /// </summary>
        private static void EnsureProviderHandleExists()
        {
            if (_providerHandle == null) throw new NullReferenceException("[XFileSystem] Cannot perform this action, because the provider handle is null.");
        }
    }
}
