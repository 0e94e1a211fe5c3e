/*
 * Wraps an open save container handle together with the name it was opened under. Changes go
 * through Update, which hands the caller an update handle to queue blob writes and deletes on,
 * then submits them as one batch. GetBlobs lists blob infos for XBlob lookups. The static members
 * act on the provider handle directly, to open or create, list, check and delete containers, and
 * disposing closes the wrapped handle.
 */
namespace LorvoZa.Platforms.WinGDK
{
    using System;
    using System.Linq;

    using Unity.XGamingRuntime;

    public class XContainer : IDisposable
    {
        public XGameSaveContainerHandle Handle { get; }

        private readonly string _name;

        internal XContainer(string containerName, XGameSaveProviderHandle providerHandle, XGameSaveContainerHandle handle)
        {
            _name = containerName ?? throw new ArgumentNullException(nameof(containerName));
            Handle = handle ?? throw new ArgumentNullException(nameof(handle));
            // The provider handle is checked for null but not kept.
            _ = providerHandle ?? throw new ArgumentNullException(nameof(providerHandle));
        }

        internal void Update(Action<XGameSaveUpdateHandle> update)
        {
            XGameSaveUpdateHandle updateHandle = null;
            XAPI.Execute(() => SDK.XGameSaveCreateUpdate(Handle, _name, out updateHandle), $"Could not create an update handle for the container '{_name}'.");

            // The finally closes the update handle whether the callback or the submit throws; if
            // the callback throws, the submit never runs and the queued changes are dropped.
            try
            {
                update(updateHandle);
                XAPI.Execute(() => SDK.XGameSaveSubmitUpdate(updateHandle), $"Could not submit the file system changes after updating the container '{_name}'.");
            }
            finally
            {
                SDK.XGameSaveCloseUpdate(updateHandle);
            }
        }

        internal XGameSaveBlobInfo[] GetBlobs()
        {
            XGameSaveBlobInfo[] blobInfos = null;
            // An enumeration failure returns null instead of throwing, which SearchInContainer
            // treats as no match.
            if (!XAPI.TryExecute(() => SDK.XGameSaveEnumerateBlobInfo(Handle, out blobInfos), "Could not enumerate blob infos."))
            {
                return null;
            }

            XConsole.Log<XContainer>($"GetBlobs :: Container {_name} :: Blobs {(blobInfos is null ? "null" : string.Join(", ", blobInfos.Select(x => x.Name)))}");

            return blobInfos;
        }

        public void Dispose()
        {
            // Closes only the container handle; the provider handle is left alone.
            SDK.XGameSaveCloseContainer(Handle);
        }

        internal static XContainer GetOrCreate(string containerName, XGameSaveProviderHandle providerHandle)
        {
            XConsole.Log<XContainer>("Getting or creating container :: {0}", containerName);

            XGameSaveContainerHandle handle = null;
            // The same call opens an existing container with this name or creates a new one, and
            // it wraps the resulting handle.
            XAPI.Execute(() => SDK.XGameSaveCreateContainer(providerHandle, containerName, out handle), "Could not create a container handle from provider.");

            return new XContainer(containerName, providerHandle, handle);
        }

        internal static XGameSaveContainerInfo[] GetAll(XGameSaveProviderHandle providerHandle)
        {
            XGameSaveContainerInfo[] containerInfos = null;
            XAPI.Execute(() => SDK.XGameSaveEnumerateContainerInfo(providerHandle, out containerInfos), "Could not enumerate containers.");

            return containerInfos;
        }

        internal static bool Exists(string containerName, XGameSaveProviderHandle providerHandle)
        {
            XGameSaveContainerInfo[] containerInfos = null;
            XAPI.Execute(() => SDK.XGameSaveEnumerateContainerInfoByName(providerHandle, containerName, out containerInfos), $"Could not enumerate containers by their name.");

            // The runtime matches the name as a prefix, so the container is present only when an
            // entry bears its whole name.
            return containerInfos.Any(x => x.Name == containerName);
        }

        public override string ToString()
        {
            return _name;
        }

        public static bool Delete(string containerName, XGameSaveProviderHandle providerHandle)
        {
            // A failure is reported as false instead of an exception.
            return XAPI.TryExecute(() => SDK.XGameSaveDeleteContainer(providerHandle, containerName), $"Unable to delete container '{containerName}'.");
        }
    }
}
