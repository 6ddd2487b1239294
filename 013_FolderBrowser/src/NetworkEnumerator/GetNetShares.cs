using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace FolderBrowser.NetworkEnumerator
{
    /// <summary>
    /// Lists the shares of a network computer.
    /// </summary>
    public class GetNetShares
    {
        private const int MAX_PREFERRED_LENGTH = -1;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SHARE_INFO_1
        {
            public string shi1_netname;
            public uint shi1_type;
            public string shi1_remark;
        }

        /// <summary>
        /// Returns the level-1 share entries of the server ("\\NAME"); a failed enumeration throws,
        /// so callers keep what they showed before.
        /// </summary>
        public List<SHARE_INFO_1> EnumNetShares(string server)
        {
            List<SHARE_INFO_1> shares = new List<SHARE_INFO_1>();
            int resumeHandle = 0;
            int result = NativeMethods.NetShareEnum(server, 1, out IntPtr buffer, MAX_PREFERRED_LENGTH, out int entriesRead, out int totalEntries, ref resumeHandle);
            if (result != 0)
            {
                throw new Win32Exception(result);
            }

            try
            {
                int size = Marshal.SizeOf(typeof(SHARE_INFO_1));
                for (int i = 0; i < entriesRead; i++)
                {
                    shares.Add((SHARE_INFO_1)Marshal.PtrToStructure(new IntPtr(buffer.ToInt64() + i * size), typeof(SHARE_INFO_1)));
                }
            }
            finally
            {
                NativeMethods.NetApiBufferFree(buffer);
            }

            return shares;
        }
    }
}
