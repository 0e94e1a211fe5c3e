/*
 * Wraps one save blob, by name, inside a container. Read fetches its bytes straight from the
 * container handle, while Write and Delete only queue changes on an update handle, which
 * XContainer.Update creates and later submits. Instances come from SearchInContainer or
 * GetInContainer, and the static Create queues a write for a blob that has no instance yet.
 */
namespace LorvoZa.Platforms.WinGDK
{
    using System;
    using System.Linq;

    using Unity.XGamingRuntime;

    public class XBlob
    {
        private readonly string _blobName;
        private readonly XGameSaveContainerHandle _containerHandle;
        /// <summary>
        /// Kept in full because Read passes the info itself back to the runtime, not just the name.
        /// </summary>
        private readonly XGameSaveBlobInfo _blobInfo;

        internal XBlob(XGameSaveBlobInfo blobInfo, XGameSaveContainerHandle containerHandle)
        {
            _blobInfo = blobInfo;
            _blobName = blobInfo.Name;
            _containerHandle = containerHandle;
        }

        internal void Delete(XGameSaveUpdateHandle updateHandle)
        {
            XAPI.Execute(() => SDK.XGameSaveSubmitBlobDelete(updateHandle, _blobName), $"Could not delete blob {_blobName}.");
        }

        internal void Write(XGameSaveUpdateHandle updateHandle, byte[] data)
        {
            XAPI.Execute(() => SDK.XGameSaveSubmitBlobWrite(updateHandle, _blobName, data), $"Could not submit data to blob {_blobName}.");
        }

        internal byte[] Read()
        {
            XGameSaveBlob[] blobs = null;
            XAPI.Execute(() => SDK.XGameSaveReadBlobData(_containerHandle, new[] { _blobInfo }, out blobs), "Could not read blob data.");

            // Only one info is requested, so only the first result is used; no result means the
            // blob was gone.
            var blob = blobs.FirstOrDefault();
            if (blob == null)
            {
                throw new NullReferenceException($"[XBlob] Could not find a blob with name {_blobName}. It may have been deleted while the XBlob was present.");
            }

            // An empty or missing payload comes back as null, never as a zero-length array.
            return (blob.Data?.Length ?? 0) > 0 ? blob.Data : null;
        }

        internal static void Create(XGameSaveUpdateHandle updateHandle, string blobName, byte[] data)
        {
            XAPI.Execute(() => SDK.XGameSaveSubmitBlobWrite(updateHandle, blobName, data), $"Could not create blob {blobName}.");
        }

        internal static XBlob GetInContainer(XContainer container, string blobName)
        {
            var match = SearchInContainer(container, blobName);
            // Same search as SearchInContainer, but it throws instead of returning null when
            // nothing matches.
            return match ?? throw new NullReferenceException("[XFileSystem] There is no blob with name " + blobName + ".");
        }

        internal static XBlob SearchInContainer(XContainer container, string blobName)
        {
            XConsole.Log<XBlob>($"Searching in Container for Blob :: Container {container} :: Blob {blobName}");

            // A null container, a failed enumeration or no name match all end in a null result.
            var match = container?.GetBlobs()?.FirstOrDefault(x => x?.Name == blobName);

            if (match == null)
            {
                XConsole.Log<XBlob>($"Search in container {container} yielded no matches.");
            }
            else
            {
                XConsole.Log<XBlob>($"Search in container {container} yielded a match. :: Name {match?.Name ?? "null"} :: Size {match?.Size}");
            }

            return match == null ? null : new XBlob(match, container.Handle);
        }

        public override string ToString()
        {
            return _blobName;
        }
    }
}
