// Stand-in for the Xbox PC runtime (GDK): not the real runtime. Game saves: containers of named blobs, kept in
// memory per user and service configuration (SCID). Changes to a container are gathered on an update and
// written together when the update is submitted; a container comes into being with its first submitted update.
namespace Unity.XGamingRuntime
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public delegate void XGameSaveInitializeProviderCompleted(int hresult, XGameSaveProviderHandle provider);

    public sealed class XGameSaveProviderHandle
    {
        public XGameSaveProviderHandle(IntPtr handle) { Handle = handle; }

        internal XGameSaveProviderHandle(XboxSaveSpace space, IntPtr handle) : this(handle) { Space = space; }

        public IntPtr Handle { get; }

        /// <summary>Null for a handle that the runtime did not give out.</summary>
        internal XboxSaveSpace Space { get; }
    }

    public sealed class XGameSaveContainerHandle
    {
        internal XGameSaveContainerHandle(XboxSaveSpace space, string name) { Space = space; Name = name; }
        internal XboxSaveSpace Space { get; }
        internal string Name { get; }
        internal bool Closed { get; set; }
    }

    public sealed class XGameSaveUpdateHandle
    {
        internal XGameSaveUpdateHandle(XGameSaveContainerHandle container, string displayName)
        {
            Container = container;
            DisplayName = displayName;
        }

        internal XGameSaveContainerHandle Container { get; }
        internal string DisplayName { get; }

        /// <summary>Blob name to new data, or to null for a delete, in the order they were asked.</summary>
        internal List<KeyValuePair<string, byte[]>> Changes { get; } = new List<KeyValuePair<string, byte[]>>();

        internal bool Closed { get; set; }
    }

    public sealed class XGameSaveContainerInfo
    {
        public string Name;
        public string DisplayName;
        public uint BlobCount;
        public ulong TotalSize;
        public DateTime LastModifiedTime;
        public bool NeedsSync;
    }

    public sealed class XGameSaveBlobInfo
    {
        public string Name;
        public uint Size;
    }

    public sealed class XGameSaveBlob
    {
        public XGameSaveBlobInfo Info;
        public byte[] Data;
    }

    /// <summary>The saves of one user under one SCID.</summary>
    internal sealed class XboxSaveSpace
    {
        internal sealed class Container
        {
            public string DisplayName;
            public DateTime LastModified;
            public readonly SortedDictionary<string, byte[]> Blobs = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
            public ulong Size => (ulong)Blobs.Values.Sum(b => (long)b.Length);
        }

        public XboxSaveSpace(ulong xuid, string scid) { Xuid = xuid; Scid = scid; }

        public ulong Xuid { get; }
        public string Scid { get; }
        public readonly SortedDictionary<string, Container> Containers = new SortedDictionary<string, Container>(StringComparer.Ordinal);
        public ulong Size => (ulong)Containers.Values.Sum(c => (long)c.Size);
    }

    public static partial class SDK
    {
        /// <summary>The storage a user has under one SCID.</summary>
        internal const ulong GameSaveQuota = 256UL * 1024 * 1024;

        /// <summary>The most data one update may write.</summary>
        internal const ulong GameSaveMaxUpdateSize = 16UL * 1024 * 1024;

        internal const int ContainerNameMaxLength = 255;
        internal const int BlobNameMaxLength = 64;

        internal static readonly object SaveLock = new object();
        /// <summary>
        /// Saves live only in this dictionary for the life of the process, so nothing survives a
        /// restart. The runtime keeps them in local storage and syncs them with the cloud.
        /// </summary>
        private static readonly Dictionary<string, XboxSaveSpace> _saveSpaces = new Dictionary<string, XboxSaveSpace>();
        private static long _nextProviderHandle;

        internal static XboxSaveSpace GetSaveSpace(ulong xuid, string scid)
        {
            var key = xuid + "/" + scid.ToLowerInvariant();
            lock (SaveLock)
            {
                if (!_saveSpaces.TryGetValue(key, out var space))
                    _saveSpaces[key] = space = new XboxSaveSpace(xuid, scid.ToLowerInvariant());
                return space;
            }
        }

        /// <summary>
        /// A container name: 1-255 characters of letters, digits, '_', '.', '-' and '/', the '/' only between
        /// non-empty segments.
        /// </summary>
        internal static bool IsValidContainerName(string name)
        {
            if (string.IsNullOrEmpty(name) || name.Length > ContainerNameMaxLength) return false;
            if (name.Split('/').Any(segment => segment.Length == 0)) return false;
            return name.All(c => IsNameCharacter(c) || c == '/');
        }

        /// <summary>
        /// A blob name: 1-64 characters, none of them a control character or one that a file name may not hold
        /// (blobs are written out as files and files read in as blobs).
        /// </summary>
        internal static bool IsValidBlobName(string name) =>
            !string.IsNullOrEmpty(name) && name.Length <= BlobNameMaxLength && name.All(c => !char.IsControl(c) && "\\/:*?\"<>|".IndexOf(c) < 0);

        private static bool IsNameCharacter(char c) =>
            c < 128 && (char.IsLetterOrDigit(c) || c == '_' || c == '.' || c == '-');

        private static bool IsOpen(XGameSaveProviderHandle provider) => provider?.Space != null;

        private static bool IsOpen(XGameSaveContainerHandle container) => container != null && !container.Closed;

        private static bool IsOpen(XGameSaveUpdateHandle update) => update != null && !update.Closed && IsOpen(update.Container);

        public static int XGameSaveInitializeProviderAsync(XUserHandle requestingUser, string configurationId,
            bool syncOnDemand, XGameSaveInitializeProviderCompleted completionRoutine)
        {
            // syncOnDemand is ignored, and every container is ready at once. In the runtime,
            // setting it makes a container sync only when it is first opened, rather than all of
            // them during initialization.
            if (!IsValid(requestingUser) || completionRoutine == null || string.IsNullOrEmpty(configurationId))
                return HR.E_INVALIDARG;

            // Any well-formed GUID passes as a configured SCID. The runtime gives
            // E_GS_NO_SERVICE_CONFIGURATION only when the title has no game-save configuration for
            // that SCID.
            var hr = Guid.TryParse(configurationId, out _) ? HR.S_OK : HR.E_GS_NO_SERVICE_CONFIGURATION;
            var provider = hr == HR.S_OK
                ? new XGameSaveProviderHandle(GetSaveSpace(requestingUser.User.Xuid, configurationId),
                    new IntPtr(0x2000 + System.Threading.Interlocked.Increment(ref _nextProviderHandle)))
                : null;
            XboxHost.Complete(() => completionRoutine(hr, provider));
            return HR.S_OK;
        }

        /// <summary>Opens a container by name; it is written to storage by the first submitted update.</summary>
        public static int XGameSaveCreateContainer(XGameSaveProviderHandle provider, string containerName,
            out XGameSaveContainerHandle containerContext)
        {
            containerContext = null;
            if (!IsOpen(provider) || containerName == null) return HR.E_INVALIDARG;
            containerContext = new XGameSaveContainerHandle(provider.Space, containerName);
            return HR.S_OK;
        }

        public static void XGameSaveCloseContainer(XGameSaveContainerHandle context)
        {
            if (context != null) context.Closed = true;
        }

        public static int XGameSaveCreateUpdate(XGameSaveContainerHandle context, string containerDisplayName,
            out XGameSaveUpdateHandle updateContext)
        {
            updateContext = null;
            if (!IsOpen(context)) return HR.E_INVALIDARG;
            updateContext = new XGameSaveUpdateHandle(context, containerDisplayName);
            return HR.S_OK;
        }

        public static int XGameSaveSubmitBlobWrite(XGameSaveUpdateHandle updateContext, string blobName, byte[] data)
        {
            if (!IsOpen(updateContext) || data == null || !IsValidBlobName(blobName)) return HR.E_INVALIDARG;
            updateContext.Changes.Add(new KeyValuePair<string, byte[]>(blobName, (byte[])data.Clone()));
            return HR.S_OK;
        }

        public static int XGameSaveSubmitBlobDelete(XGameSaveUpdateHandle updateContext, string blobName)
        {
            if (!IsOpen(updateContext) || !IsValidBlobName(blobName)) return HR.E_INVALIDARG;
            updateContext.Changes.Add(new KeyValuePair<string, byte[]>(blobName, null));
            return HR.S_OK;
        }

        /// <summary>Writes the update's changes to the container all together, or none of them.</summary>
        public static int XGameSaveSubmitUpdate(XGameSaveUpdateHandle updateContext)
        {
            if (!IsOpen(updateContext)) return HR.E_INVALIDARG;
            var name = updateContext.Container.Name;
            if (!IsValidContainerName(name)) return HR.E_GS_INVALID_CONTAINER_NAME;

            var written = updateContext.Changes.Where(c => c.Value != null).Sum(c => (long)c.Value.Length);
            if ((ulong)written > GameSaveMaxUpdateSize) return HR.E_GS_UPDATE_TOO_BIG;

            var space = updateContext.Container.Space;
            lock (SaveLock)
            {
                space.Containers.TryGetValue(name, out var existing);
                var blobs = existing != null
                    ? new SortedDictionary<string, byte[]>(existing.Blobs, StringComparer.Ordinal)
                    : new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
                foreach (var change in updateContext.Changes)
                {
                    if (change.Value != null) blobs[change.Key] = change.Value;
                    else blobs.Remove(change.Key);
                }

                var newSize = space.Size - (existing?.Size ?? 0) + (ulong)blobs.Values.Sum(b => (long)b.Length);
                if (newSize > GameSaveQuota) return HR.E_GS_QUOTA_EXCEEDED;

                var container = existing ?? new XboxSaveSpace.Container();
                container.Blobs.Clear();
                foreach (var blob in blobs) container.Blobs.Add(blob.Key, blob.Value);
                if (!string.IsNullOrEmpty(updateContext.DisplayName) || container.DisplayName == null)
                    container.DisplayName = updateContext.DisplayName ?? name;
                container.LastModified = DateTime.UtcNow;
                space.Containers[name] = container;
            }

            updateContext.Changes.Clear();
            return HR.S_OK;
        }

        public static void XGameSaveCloseUpdate(XGameSaveUpdateHandle context)
        {
            if (context != null) context.Closed = true;
        }

        /// <summary>Reads the named blobs; E_GS_BLOB_NOT_FOUND when one of them is not in the container.</summary>
        public static int XGameSaveReadBlobData(XGameSaveContainerHandle context, XGameSaveBlobInfo[] blobInfos,
            out XGameSaveBlob[] blobs)
        {
            blobs = null;
            if (!IsOpen(context) || blobInfos == null || blobInfos.Any(b => b?.Name == null)) return HR.E_INVALIDARG;

            lock (SaveLock)
            {
                if (!context.Space.Containers.TryGetValue(context.Name, out var container))
                    return HR.E_GS_BLOB_NOT_FOUND;

                var read = new XGameSaveBlob[blobInfos.Length];
                for (var i = 0; i < blobInfos.Length; i++)
                {
                    if (!container.Blobs.TryGetValue(blobInfos[i].Name, out var data)) return HR.E_GS_BLOB_NOT_FOUND;
                    read[i] = new XGameSaveBlob
                    {
                        Info = new XGameSaveBlobInfo { Name = blobInfos[i].Name, Size = (uint)data.Length },
                        Data = (byte[])data.Clone(),
                    };
                }

                blobs = read;
            }

            return HR.S_OK;
        }

        public static int XGameSaveEnumerateContainerInfo(XGameSaveProviderHandle provider, out XGameSaveContainerInfo[] containerInfos) =>
            XGameSaveEnumerateContainerInfoByName(provider, null, out containerInfos);

        /// <summary>The containers whose names begin with the prefix (all of them for a null or empty one).</summary>
        public static int XGameSaveEnumerateContainerInfoByName(XGameSaveProviderHandle provider, string containerNamePrefix,
            out XGameSaveContainerInfo[] containerInfos)
        {
            containerInfos = null;
            if (!IsOpen(provider)) return HR.E_INVALIDARG;
            lock (SaveLock)
            {
                // NeedsSync is always false here because nothing is kept in the cloud. In the
                // runtime, it is true for a container not yet synced under sync-on-demand.
                containerInfos = provider.Space.Containers
                    .Where(c => string.IsNullOrEmpty(containerNamePrefix) || c.Key.StartsWith(containerNamePrefix, StringComparison.Ordinal))
                    .Select(c => new XGameSaveContainerInfo
                    {
                        Name = c.Key,
                        DisplayName = c.Value.DisplayName,
                        BlobCount = (uint)c.Value.Blobs.Count,
                        TotalSize = c.Value.Size,
                        LastModifiedTime = c.Value.LastModified,
                        NeedsSync = false,
                    })
                    .ToArray();
            }

            return HR.S_OK;
        }

        /// <summary>The blobs of the container (none when it has not been written yet).</summary>
        public static int XGameSaveEnumerateBlobInfo(XGameSaveContainerHandle container, out XGameSaveBlobInfo[] blobInfos)
        {
            blobInfos = null;
            if (!IsOpen(container)) return HR.E_INVALIDARG;
            lock (SaveLock)
            {
                blobInfos = container.Space.Containers.TryGetValue(container.Name, out var stored)
                    ? stored.Blobs.Select(b => new XGameSaveBlobInfo { Name = b.Key, Size = (uint)b.Value.Length }).ToArray()
                    : new XGameSaveBlobInfo[0];
            }

            return HR.S_OK;
        }

        /// <summary>Deletes the container and its blobs; deleting one that is not there changes nothing.</summary>
        public static int XGameSaveDeleteContainer(XGameSaveProviderHandle provider, string containerName)
        {
            if (!IsOpen(provider)) return HR.E_INVALIDARG;
            if (!IsValidContainerName(containerName)) return HR.E_GS_INVALID_CONTAINER_NAME;
            lock (SaveLock) provider.Space.Containers.Remove(containerName);
            return HR.S_OK;
        }
    }
}
