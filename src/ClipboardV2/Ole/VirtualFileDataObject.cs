/*
 * Exposes the files of one remote offer to the OLE clipboard as virtual files, without holding any
 * of their bytes. It offers two formats: a descriptor built from the offer's item list, and, for
 * each item index the caller names, a new RemoteItemStream. Each stream reaches the remote side
 * only through the three delegates given to the constructor: open turns an item index into a
 * handle, read fills a buffer from an offset under that handle, and close releases it. The offer
 * and the delegates are shared by every stream; the handle and the position belong to one stream.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using System.Threading.Tasks;

namespace CALVEDEX.ClipboardV2.Ole
{
    /// <summary>
    /// Puts the files of a remote offer on the clipboard as virtual files: FileGroupDescriptorW
    /// lists them, FileContents gives one IStream per item, and nothing is downloaded until the
    /// target application reads a stream.
    /// </summary>
    internal sealed class VirtualFileDataObject : IDataObject
    {
        /// <summary>
        /// The aspect of a FORMATETC is compared as an int against this value, so every other
        /// aspect is refused in QueryGetData.
        /// </summary>
        private const int DVASPECT_CONTENT = 1;

        private readonly RemoteFileOfferMeta _offer;
        /// <summary>
        /// Takes an item index and yields the remote handle Guid that the read and close delegates
        /// then use.
        /// </summary>
        private readonly Func<int, CancellationToken, Task<Guid>> _open;
        /// <summary>
        /// Takes the handle, the item offset, the buffer, the offset into the buffer and the count,
        /// and yields the bytes read; RemoteItemStream treats a result of 0 or less as the end of
        /// the item.
        /// </summary>
        private readonly Func<Guid, long, byte[], int, int, CancellationToken, Task<int>> _read;
        private readonly Func<Guid, Task> _close;
        /// <summary>
        /// Format ids are kept as short so they compare directly with FORMATETC.cfFormat in
        /// QueryGetData and GetData.
        /// </summary>
        private readonly short _cfDescriptor;
        private readonly short _cfContents;

        public VirtualFileDataObject(
            RemoteFileOfferMeta offer,
            Func<int, CancellationToken, Task<Guid>> open,
            Func<Guid, long, byte[], int, int, CancellationToken, Task<int>> read,
            Func<Guid, Task> close)
        {
            _offer = offer ?? throw new ArgumentNullException(nameof(offer));
            _open = open ?? throw new ArgumentNullException(nameof(open));
            _read = read ?? throw new ArgumentNullException(nameof(read));
            _close = close ?? throw new ArgumentNullException(nameof(close));
            // Registered ids lie in 0xC000..0xFFFF, which FORMATETC keeps as a signed short.
            _cfDescriptor = unchecked((short)Native.RegisterClipboardFormat("FileGroupDescriptorW"));
            _cfContents = unchecked((short)Native.RegisterClipboardFormat("FileContents"));
        }

        /// <summary>
        /// Both entries use lindex -1 and are returned only through EnumFormatEtc; they list what
        /// QueryGetData accepts.
        /// </summary>
        private FORMATETC[] Formats()
        {
            return new[]
            {
                new FORMATETC { cfFormat = _cfDescriptor, dwAspect = DVASPECT.DVASPECT_CONTENT, lindex = -1, ptd = IntPtr.Zero, tymed = TYMED.TYMED_HGLOBAL },
                new FORMATETC { cfFormat = _cfContents, dwAspect = DVASPECT.DVASPECT_CONTENT, lindex = -1, ptd = IntPtr.Zero, tymed = TYMED.TYMED_ISTREAM }
            };
        }

        /// <summary>
        /// tymed is tested as a bit mask, so a request for TYMED_HGLOBAL | TYMED_ISTREAM on the
        /// descriptor passes because its HGLOBAL bit is set; lindex is not checked here but in
        /// GetData.
        /// </summary>
        public int QueryGetData(ref FORMATETC format)
        {
            if ((int)format.dwAspect != DVASPECT_CONTENT) return Native.DV_E_FORMATETC;
            if (format.cfFormat == _cfDescriptor && (format.tymed & TYMED.TYMED_HGLOBAL) != 0) return Native.S_OK;
            if (format.cfFormat == _cfContents && (format.tymed & TYMED.TYMED_ISTREAM) != 0) return Native.S_OK;
            return Native.DV_E_FORMATETC;
        }

        /// <summary>
        /// QueryGetData gates the request, so both branches below can assume a supported format and
        /// medium.
        /// </summary>
        public void GetData(ref FORMATETC format, out STGMEDIUM medium)
        {
            medium = default(STGMEDIUM);
            if (QueryGetData(ref format) != Native.S_OK)
                throw new COMException("Format not offered", Native.DV_E_FORMATETC);

            if (format.cfFormat == _cfDescriptor)
            {
                // The descriptor is rebuilt from the item list on every call, so nothing is cached
                // between requests.
                medium = Native.BuildFileGroupDescriptorW(_offer.Items);
                return;
            }

            // The shell asks FileContents once per item, naming it by lindex.
            int index = format.lindex;
            // With 3 items only lindex 0, 1 and 2 pass; -1, which the descriptor request carries,
            // is refused for FileContents.
            if (index < 0 || index >= _offer.Items.Count)
                throw new COMException("Bad lindex " + index, Native.DV_E_FORMATETC);

            ClipV2Log.Info("FileContents requested index=" + index.ToString());
            // Each call makes a fresh stream, so two requests for the same index get separate
            // handles and separate positions.
            medium = Native.BuildIStreamMedium(new RemoteItemStream(this, index));
        }

        public void GetDataHere(ref FORMATETC format, ref STGMEDIUM medium)
        {
            throw new COMException("GetDataHere", Native.E_NOTIMPL);
        }

        public int GetCanonicalFormatEtc(ref FORMATETC formatIn, out FORMATETC formatOut)
        {
            // The input format is echoed back with ptd cleared, while E_NOTIMPL tells the caller
            // that no canonical form is given.
            formatOut = formatIn;
            formatOut.ptd = IntPtr.Zero;
            return Native.E_NOTIMPL;
        }

        public void SetData(ref FORMATETC formatIn, ref STGMEDIUM medium, bool release)
        {
            throw new COMException("SetData", Native.E_NOTIMPL);
        }

        public IEnumFORMATETC EnumFormatEtc(DATADIR direction)
        {
            // Only the formats that can be fetched are listed; asking for the settable formats
            // fails.
            if (direction != DATADIR.DATADIR_GET)
                throw new COMException("EnumFormatEtc", Native.E_NOTIMPL);
            return new FormatEtcEnumerator(Formats());
        }

        /// <summary>
        /// None of the three advise methods keeps connections; the out values are set to 0 or null
        /// before the error is returned.
        /// </summary>
        public int DAdvise(ref FORMATETC pFormatetc, ADVF advf, IAdviseSink adviseSink, out int connection)
        {
            connection = 0;
            return Native.OLE_E_ADVISENOTSUPPORTED;
        }

        public void DUnadvise(int connection)
        {
            throw new COMException("DUnadvise", Native.OLE_E_ADVISENOTSUPPORTED);
        }

        public int EnumDAdvise(out IEnumSTATDATA enumAdvise)
        {
            enumAdvise = null;
            return Native.OLE_E_ADVISENOTSUPPORTED;
        }

        /// <summary>
        /// Read-only stream over one remote item. The remote handle is opened on the first Read
        /// and closed once: at the end of the item, or when the shell releases the stream and it
        /// is collected, whichever comes first. A Read after that opens the item again.
        /// </summary>
        private sealed class RemoteItemStream : IStream
        {
            private const int STGTY_STREAM = 2;
            private const int STATFLAG_NONAME = 1;

            /// <summary>
            /// The owner gives the stream its offer and its open, read and close delegates.
            /// </summary>
            private readonly VirtualFileDataObject _owner;
            private readonly int _index;
            private readonly object _lock = new object();
            /// <summary>
            /// Null means no remote handle is open; Read opens one and CloseHandle returns it to
            /// null.
            /// </summary>
            private Guid? _handle;
            /// <summary>
            /// Next offset to read in the item, moved by both Read and Seek.
            /// </summary>
            private long _position;

            public RemoteItemStream(VirtualFileDataObject owner, int index)
            {
                _owner = owner;
                _index = index;
            }

            /// <summary>
            /// Looked up on each access from the owner's offer by the fixed index.
            /// </summary>
            private RemoteFileItem Item => _owner._offer.Items[_index];

            ~RemoteItemStream()
            {
                // Closes a handle still open when the stream is collected without having reached
                // the end of the item.
                CloseHandle();
            }

            /// <summary>
            /// Blocks the calling COM thread on each remote call through GetResult, and holds the
            /// lock so two Reads cannot interleave their offsets on one handle.
            /// </summary>
            public void Read(byte[] pv, int cb, IntPtr pcbRead)
            {
                int total = 0;
                lock (_lock)
                {
                    if (_handle == null)
                        _handle = _owner._open(_index, CancellationToken.None).GetAwaiter().GetResult();

                    // One remote read gives at most 64 KiB, so the request is filled in a loop.
                    while (total < cb)
                    {
                        // With cb = 200000 and 64 KiB per reply the loop reads 65536, 65536, 65536
                        // and 3392 bytes, and _position moves by the same 200000.
                        int n = _owner._read(_handle.Value, _position, pv, total, cb - total, CancellationToken.None).GetAwaiter().GetResult();
                        // A result of 0 or less ends the loop and leaves a short read.
                        if (n <= 0) break;
                        total += n;
                        _position += n;
                    }
                }

                // The handle is closed on a short read, or once the position reaches a known Size:
                // with Size 100000, a Read that brings _position to 100000 closes it even though
                // cb was filled; with Size 0 only a short read closes it.
                if (total < cb || (Item.Size > 0 && _position >= Item.Size))
                    CloseHandle();

                // pcbRead may be null under IStream, so the count is written only when a pointer
                // is given.
                if (pcbRead != IntPtr.Zero) Marshal.WriteInt32(pcbRead, total);
            }

            /// <summary>
            /// The handle is swapped to null under the lock, so when the finalizer and a Read get
            /// here together only one of them sees the value and closes it.
            /// </summary>
            private void CloseHandle()
            {
                Guid? handle;
                lock (_lock)
                {
                    handle = _handle;
                    _handle = null;
                }
                if (handle == null) return;
                GC.SuppressFinalize(this);
                // The close is started without waiting for its task; an exception thrown while
                // starting it is logged instead of being passed to the shell.
                try { _owner._close(handle.Value); } catch (Exception ex) { ClipV2Log.Error("close remote item failed", ex); }
            }

            /// <summary>
            /// dwOrigin 0, 1 and 2 map onto SeekOrigin Begin, Current and End; no remote call is
            /// made, and the next Read asks from the new offset.
            /// </summary>
            public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
            {
                long basePos;
                switch ((SeekOrigin)dwOrigin)
                {
                    case SeekOrigin.Begin: basePos = 0; break;
                    case SeekOrigin.Current: basePos = _position; break;
                    // With Size 1000, End and -10 give position 990.
                    case SeekOrigin.End: basePos = Item.Size; break;
                    default: throw new COMException("Bad seek origin", unchecked((int)0x80030001)); // STG_E_INVALIDFUNCTION
                }

                long pos = basePos + dlibMove;
                // A target past the end is accepted; only a negative one fails.
                if (pos < 0) throw new COMException("Seek before start", unchecked((int)0x80030019)); // STG_E_SEEKERROR
                _position = pos;
                if (plibNewPosition != IntPtr.Zero) Marshal.WriteInt64(plibNewPosition, _position);
            }

            public void Stat(out STATSTG pstatstg, int grfStatFlag)
            {
                var item = Item;
                // The FILETIME value is split into its low and high 32 bits, and the same time
                // fills the modify, create and access fields.
                long ft = item.MTimeUtc.ToFileTimeUtc();
                var time = new System.Runtime.InteropServices.ComTypes.FILETIME
                {
                    dwLowDateTime = unchecked((int)(ft & 0xffffffffL)),
                    dwHighDateTime = unchecked((int)(ft >> 32))
                };
                pstatstg = new STATSTG
                {
                    pwcsName = (grfStatFlag & STATFLAG_NONAME) != 0 ? null : Path.GetFileName(item.RelativePath.Replace('\\', '/')),
                    type = STGTY_STREAM,
                    cbSize = item.Size,
                    mtime = time,
                    ctime = time,
                    atime = time
                };
            }

            public void Write(byte[] pv, int cb, IntPtr pcbWritten)
            {
                // Write and SetSize both refuse with access denied.
                throw new COMException("Read-only stream", Native.STG_E_ACCESSDENIED);
            }

            public void SetSize(long libNewSize)
            {
                throw new COMException("Read-only stream", Native.STG_E_ACCESSDENIED);
            }

            public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten)
            {
                throw new COMException("CopyTo", Native.E_NOTIMPL);
            }

            /// <summary>
            /// Nothing is ever written, so there is nothing to commit and the call succeeds.
            /// </summary>
            public void Commit(int grfCommitFlags)
            {
            }

            public void Revert()
            {
                throw new COMException("Revert", Native.E_NOTIMPL);
            }

            public void LockRegion(long libOffset, long cb, int dwLockType)
            {
                throw new COMException("LockRegion", Native.E_NOTIMPL);
            }

            public void UnlockRegion(long libOffset, long cb, int dwLockType)
            {
                throw new COMException("UnlockRegion", Native.E_NOTIMPL);
            }

            public void Clone(out IStream ppstm)
            {
                throw new COMException("Clone", Native.E_NOTIMPL);
            }
        }
    }
}
