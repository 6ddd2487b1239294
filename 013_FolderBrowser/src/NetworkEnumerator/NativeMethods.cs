/*
 * Declares the Win32 imports and constants the folder browser uses: the mpr.dll WNet calls that
 * walk network resources, netapi32's share listing with its buffer release, and the user32 pair
 * that reads and writes a window long. The WNet calls go in order: WNetOpenEnum gives a handle,
 * WNetEnumResource is called on it until it returns ERROR_NO_MORE_ITEMS, and WNetCloseEnum
 * releases it.
 */
using System;
using System.Runtime.InteropServices;

namespace FolderBrowser.NetworkEnumerator
{
    /// <summary>
    /// Imports for the network enumeration, the share list and the dialog's window style.
    /// </summary>
    public static class NativeMethods
    {
        public enum ErrorCodes
        {
            NO_ERROR = 0,
            /// <summary>
            /// WNetEnumResource's answer once the enumeration has no entries left.
            /// </summary>
            ERROR_NO_MORE_ITEMS = 259
        }

        public enum ResourceScope
        {
            RESOURCE_GLOBALNET = 2
        }

        public enum ResourceType
        {
            RESOURCETYPE_ANY = 0,
            RESOURCETYPE_DISK = 1
        }

        [Flags]
        public enum ResourceUsage
        {
            RESOURCEUSAGE_CONNECTABLE = 0x1,
            RESOURCEUSAGE_CONTAINER = 0x2,
            RESOURCEUSAGE_ATTACHED = 0x10,
            /// <summary>
            /// Combines to 0x13 (0x1 | 0x2 | 0x10).
            /// </summary>
            RESOURCEUSAGE_ALL = RESOURCEUSAGE_CONNECTABLE | RESOURCEUSAGE_CONTAINER | RESOURCEUSAGE_ATTACHED
        }

        public enum ResourceDisplayType
        {
            RESOURCEDISPLAYTYPE_SERVER = 2
        }

        /// <summary>
        /// A class, not a struct, so Marshal.PtrToStructure can fill an existing instance.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class NETRESOURCE
        {
            /// <summary>
            /// Fields are marshalled in sequence, so their order and types must match the native
            /// NETRESOURCE layout.
            /// </summary>
            public ResourceScope dwScope;
            public ResourceType dwType;
            public ResourceDisplayType dwDisplayType;
            public ResourceUsage dwUsage;
            public string lpLocalName;
            public string lpRemoteName;
            public string lpComment;
            public string lpProvider;
        }

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        public static extern ErrorCodes WNetOpenEnum(ResourceScope dwScope, ResourceType dwType, ResourceUsage dwUsage, NETRESOURCE lpNetResource, out IntPtr lphEnum);

        /// <summary>
        /// lpcCount and lpBufferSize are in and out: the entries and the buffer size asked for,
        /// updated with the entries returned or the size needed.
        /// </summary>
        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        public static extern ErrorCodes WNetEnumResource(IntPtr hEnum, ref uint lpcCount, IntPtr lpBuffer, ref uint lpBufferSize);

        [DllImport("mpr.dll")]
        public static extern ErrorCodes WNetCloseEnum(IntPtr hEnum);

        /// <summary>
        /// A nonzero result is an error code; on success the buffer at bufptr must be released with
        /// NetApiBufferFree.
        /// </summary>
        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        public static extern int NetShareEnum(string servername, int level, out IntPtr bufptr, int prefmaxlen, out int entriesread, out int totalentries, ref int resume_handle);

        [DllImport("netapi32.dll")]
        public static extern int NetApiBufferFree(IntPtr buffer);

        [DllImport("user32.dll")]
        public static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        /// <summary>
        /// Returns the previous value of the field at nIndex.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
    }
}
