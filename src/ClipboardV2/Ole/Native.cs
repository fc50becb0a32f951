/*
 * Holds the Win32 and OLE pieces used to hand clipboard data out as STGMEDIUM values: HRESULT
 * constants, clipboard format registration, global memory calls and the native descriptor layouts.
 * BuildIStreamMedium wraps a stream's COM interface pointer. BuildFileGroupDescriptorW writes a
 * block in movable global memory made of a 32-bit item count followed by one FILEDESCRIPTORW per
 * item, using the private structs to fix the marshalled layout.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace CALVEDEX.ClipboardV2.Ole
{
    internal static class Native
    {
        internal const int S_OK = 0;
        internal const int E_NOTIMPL = unchecked((int)0x80004001);
        internal const int DV_E_FORMATETC = unchecked((int)0x80040064);
        internal const int OLE_E_ADVISENOTSUPPORTED = unchecked((int)0x80040003);
        internal const int STG_E_ACCESSDENIED = unchecked((int)0x80030005);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        internal static extern uint RegisterClipboardFormat(string lpszFormat);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GlobalAlloc(uint uFlags, UIntPtr dwBytes);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GlobalLock(IntPtr hMem);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalUnlock(IntPtr hMem);

        private const uint GMEM_MOVEABLE = 0x0002;

        [StructLayout(LayoutKind.Sequential)]
        private struct FILETIME
        {
            public uint dwLowDateTime;
            public uint dwHighDateTime;

            /// <summary>
            /// Splits the 64-bit UTC file time into the two 32-bit halves the native struct stores,
            /// the low word taking the bottom 32 bits and the high word the top 32.
            /// </summary>
            public static FILETIME FromDateTimeUtc(DateTime utc)
            {
                long ft = utc.ToFileTimeUtc();
                return new FILETIME
                {
                    dwLowDateTime = (uint)(ft & 0xffffffffL),
                    dwHighDateTime = (uint)(ft >> 32)
                };
            }
        }

        /// <summary>
        /// Marks which FILEDESCRIPTORW fields hold valid data; BuildFileGroupDescriptorW sets all
        /// three for every item.
        /// </summary>
        [Flags]
        private enum FD : uint
        {
            FD_ATTRIBUTES = 0x00000004,
            FD_FILESIZE = 0x00000040,
            FD_WRITESTIME = 0x00000020,
        }

        /// <summary>
        /// Field order and the Unicode charset decide the marshalled size and offsets the builder
        /// relies on; cFileName is a fixed buffer of 260 UTF-16 characters, so a longer name is
        /// truncated when marshalled.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct FILEDESCRIPTORW
        {
            public uint dwFlags;
            public Guid clsid;
            public int sizelCX;
            public int sizelCY;
            public int pointlX;
            public int pointlY;
            public uint dwFileAttributes;
            public FILETIME ftCreationTime;
            public FILETIME ftLastAccessTime;
            public FILETIME ftLastWriteTime;
            public uint nFileSizeHigh;
            public uint nFileSizeLow;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string cFileName;
        }

        internal static STGMEDIUM BuildIStreamMedium(IStream stream)
        {
            var m = new STGMEDIUM();
            m.tymed = TYMED.TYMED_ISTREAM;
            // GetComInterfaceForObject adds a COM reference, and that reference travels with the
            // medium.
            m.unionmember = Marshal.GetComInterfaceForObject(stream, typeof(IStream));
            m.pUnkForRelease = IntPtr.Zero; // we manage release
            return m;
        }

        internal static STGMEDIUM BuildFileGroupDescriptorW(IReadOnlyList<RemoteFileItem> items)
        {
            int fdSize = Marshal.SizeOf<FILEDESCRIPTORW>();
            int headerSize = sizeof(uint); // cItems
            // A 4-byte count plus one descriptor per item; for example two items take 4 + 2 *
            // fdSize bytes, and an empty list yields a block holding only a zero count.
            int total = headerSize + fdSize * items.Count;

            // Movable memory gives a handle, not an address, so it must be locked to write and
            // unlocked before the handle is handed on.
            IntPtr hGlobal = GlobalAlloc(GMEM_MOVEABLE, (UIntPtr)(uint)total);
            if (hGlobal == IntPtr.Zero)
            {
                throw new OutOfMemoryException();
            }

            IntPtr p = GlobalLock(hGlobal);
            try
            {
                Marshal.WriteInt32(p, items.Count);
                IntPtr arr = IntPtr.Add(p, headerSize);

                for (int i = 0; i < items.Count; i++)
                {
                    var it = items[i];

                    var fd = new FILEDESCRIPTORW();
                    fd.dwFlags = (uint)(FD.FD_ATTRIBUTES | FD.FD_WRITESTIME | FD.FD_FILESIZE);
                    fd.dwFileAttributes = it.Attributes;
                    // The 64-bit size is split across two fields; 5368709120 bytes gives high 1
                    // and low 1073741824.
                    fd.nFileSizeHigh = (uint)(it.Size >> 32);
                    fd.nFileSizeLow = (uint)(it.Size & 0xffffffffL);
                    fd.ftLastWriteTime = FILETIME.FromDateTimeUtc(it.MTimeUtc);

                    fd.cFileName = it.RelativePath;

                    // fDeleteOld is false because the fresh allocation holds no earlier structure
                    // whose string fields would need freeing; arr then steps one descriptor
                    // forward.
                    Marshal.StructureToPtr(fd, arr, fDeleteOld: false);
                    arr = IntPtr.Add(arr, fdSize);
                }
            }
            finally
            {
                // Unlocking in finally keeps the lock count balanced even if marshalling a
                // descriptor throws.
                GlobalUnlock(hGlobal);
            }

            var med = new STGMEDIUM();
            med.tymed = TYMED.TYMED_HGLOBAL;
            // The medium carries the global handle itself, not the pointer GlobalLock returned.
            med.unionmember = hGlobal;
            med.pUnkForRelease = IntPtr.Zero; // we manage release
            return med;
        }
    }
}
