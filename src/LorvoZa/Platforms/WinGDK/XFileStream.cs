/*
 * Presents a save blob as an in-memory stream. The constructor loads the blob's bytes according to
 * the FileMode, writes and length changes mark the buffer dirty, and Flush or Dispose saves the
 * whole buffer back through XFileSystem. Nothing reaches the blob until one of those runs.
 */
namespace LorvoZa.Platforms.WinGDK
{
    using System;
    using System.IO;

    public class XFileStream : MemoryStream
    {
        private readonly string _containerName;
        private readonly string _blobName;
        private readonly FileAccess _access;

        /// <summary>
        /// Set by writes, length changes, and by Create or Truncate at open; cleared after each
        /// save.
        /// </summary>
        private bool _isDirty;

        public XFileStream(string container, string blob, FileMode mode, FileAccess access = FileAccess.ReadWrite)
        {
            _containerName = container ?? throw new ArgumentNullException(nameof(container));
            _blobName = blob ?? throw new ArgumentNullException(nameof(blob));
            _access = access;

            InitializeStream(mode);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (_access == FileAccess.Read)
            {
                throw new NotSupportedException("Stream was opened as Read-Only.");
            }

            base.Write(buffer, offset, count);
            _isDirty = true;
        }

        public override void WriteByte(byte value)
        {
            if (_access == FileAccess.Read)
            {
                throw new NotSupportedException("Stream was opened as Read-Only.");
            }

            base.WriteByte(value);
            _isDirty = true;
        }

        /// <summary>
        /// Not checked against read access, but Flush never saves a read-only stream, so this mark
        /// has no effect there.
        /// </summary>
        public override void SetLength(long value)
        {
            base.SetLength(value);
            _isDirty = true;
        }

        public override void Flush()
        {
            base.Flush();

            // We only care about flushing changes, not new created streams data.
            if (_isDirty && _access != FileAccess.Read)
            {
                // The whole buffer is saved each time, not just the changed bytes.
                XFileSystem.SaveBlob(_containerName, _blobName, ToArray());
                _isDirty = false;
            }
        }

        private void InitializeStream(FileMode mode)
        {
            var blobExists = XFileSystem.ExistsBlob(_containerName, _blobName);

            switch (mode)
            {
                case FileMode.Open:
                    if (!blobExists)
                    {
                        throw new FileNotFoundException("The blob " + _blobName + " was not found in container " + _containerName + ".");
                    }

                    // Open and CreateNew run their existence checks, then share the branch below;
                    // CreateNew loads nothing there because the blob is absent.
                    goto case FileMode.Create;
                case FileMode.CreateNew:
                    if (blobExists)
                    {
                        throw new IOException("The blob " + _blobName + " already exists in container " + _containerName + ".");
                    }

                    goto case FileMode.Create;
                case FileMode.Create:
                case FileMode.OpenOrCreate:
                case FileMode.Truncate:
                case FileMode.Append:
                    // Create and Truncate start empty even when the blob exists, and Truncate does
                    // not require it to exist. Open, OpenOrCreate and Append load the stored
                    // bytes, with Append moving the position to the end, for example to 10 for a
                    // 10-byte blob.
                    if (blobExists && (mode != FileMode.Create && mode != FileMode.Truncate))
                    {
                        var data = XFileSystem.LoadBlob(_containerName, _blobName);
                        if (data != null && data.Length > 0)
                        {
                            // base.Write skips the overridden Write, so loading neither marks the
                            // buffer dirty nor fails on a read-only stream.
                            base.Write(data, 0, data.Length);
                            Position = mode == FileMode.Append ? data.Length : 0;
                        }
                    }

                    // Create and Truncate start dirty, so even an empty stream replaces the stored
                    // blob on the first flush.
                    _isDirty = mode == FileMode.Create || mode == FileMode.Truncate;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(mode), mode, null);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Saves only on explicit disposal, and does so before the base stream is released.
                Flush();
            }

            base.Dispose(disposing);
        }
    }
}
