/*
 * Collects the remote names of network resources by walking the Windows networking enumeration
 * (WNetOpenEnum and WNetEnumResource) recursively from a starting resource. EnumerateNetworkNodes
 * starts the walk with an empty NETRESOURCE. EnumerateServers opens an enumeration, reads entries
 * one per call, records the names whose display type matches and descends into every container
 * entry. All names go into the single list mData, which Count, GetEnumerator and the return value
 * of EnumerateNetworkNodes all expose.
 */
namespace FolderBrowser.NetworkEnumerator
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;


    /// <summary>
    /// Enumerates the nodes found on the network.
    /// </summary>
    public class NetNodes : IEnumerable
    {
        /// <summary>
        /// Accumulates across every EnumerateNetworkNodes call and is never cleared here, so a
        /// second walk appends its names after the first, repeats included.
        /// </summary>
        private List<string> mData = new List<string>();
        public int Count
        {
            get { return mData.Count; }
        }

        #region Constructor
        public NetNodes()
        { }
        #endregion

        #region Private Methods

        #region EnumerateServers
        /// <summary>
        /// Enumerates the servers.
        /// </summary>
        /// <param name="pRsrc">The resource to start from.</param>
        /// <param name="scope">The scope.</param>
        /// <param name="type">The type.</param>
        /// <param name="usage">The usage.</param>
        /// <param name="displayType">Type of the display.</param>
        private void EnumerateServers(NativeMethods.NETRESOURCE pRsrc,
                                      NativeMethods.ResourceScope scope,
                                      NativeMethods.ResourceType type,
                                      NativeMethods.ResourceUsage usage,
                                      NativeMethods.ResourceDisplayType displayType)
        {
            // One 16 KB unmanaged buffer is reused for every entry at this level, and each
            // recursion level allocates its own buffer and frees it at the end. bufferSize is
            // passed by ref, so the API may rewrite it.
            uint bufferSize = 16384;
            IntPtr enumBuffer = Marshal.AllocHGlobal((int)bufferSize);
            IntPtr handle = IntPtr.Zero;
            // Requests at most one entry per WNetEnumResource call, so a successful call leaves
            // the entry at the very start of enumBuffer, where PtrToStructure reads it.
            uint entryCount = 1;

            // If the enumeration cannot be opened, nothing is added and control skips straight to
            // freeing the buffer; there is no handle to close then.
            NativeMethods.ErrorCodes result = NativeMethods.WNetOpenEnum(scope, type, usage, pRsrc, out handle);

            if (result == NativeMethods.ErrorCodes.NO_ERROR)
            {

                do
                {

                    result = NativeMethods.WNetEnumResource(handle, ref entryCount, enumBuffer, ref bufferSize);

                    if (result == NativeMethods.ErrorCodes.NO_ERROR)
                    {

                        // Copies the entry into the same pRsrc object the caller passed in. That
                        // object is overwritten for every entry and, after a nested call returns,
                        // holds whatever that call read last.
                        Marshal.PtrToStructure(enumBuffer, pRsrc);
                        // Type and scope are reset on the copied entry before it can serve as the
                        // starting point of the nested WNetOpenEnum call.
                        pRsrc.dwType = NativeMethods.ResourceType.RESOURCETYPE_ANY;
                        pRsrc.dwScope = NativeMethods.ResourceScope.RESOURCE_GLOBALNET;

                        // The filter only controls what is recorded: a container is still
                        // descended into even when its display type does not match.
                        if (pRsrc.dwDisplayType == displayType) {

                            mData.Add(pRsrc.lpRemoteName);
                        }

                        if ((pRsrc.dwUsage & NativeMethods.ResourceUsage.RESOURCEUSAGE_CONTAINER) == NativeMethods.ResourceUsage.RESOURCEUSAGE_CONTAINER)
                        {
                            EnumerateServers(pRsrc, scope, type, usage, displayType);
                        }
                    }
                    else if (result != NativeMethods.ErrorCodes.ERROR_NO_MORE_ITEMS)
                    {
                        // Any error other than ERROR_NO_MORE_ITEMS ends this level early; names
                        // already collected stay in mData and the handle is still closed below.
                        break;
                    }

                } while (result != NativeMethods.ErrorCodes.ERROR_NO_MORE_ITEMS);

                NativeMethods.WNetCloseEnum(handle);
            }
            Marshal.FreeHGlobal(enumBuffer);

        }
        #endregion

        #region EnumerateNetwonkNodes
        public List<string> EnumerateNetworkNodes(NativeMethods.ResourceScope scope,
                                    NativeMethods.ResourceType type,
                                    NativeMethods.ResourceUsage usage,
                                    NativeMethods.ResourceDisplayType displayType)
        {
            NativeMethods.NETRESOURCE pRsrc = new NativeMethods.NETRESOURCE();

            EnumerateServers(pRsrc, scope, type, usage, displayType);

            // Returns the live list rather than a copy, so changes the caller makes show up in
            // Count and in enumeration.
            return mData;
        }
        #endregion
        #endregion

        #region IEnumerable Members

        public IEnumerator GetEnumerator()
        {
            return mData.GetEnumerator();
        }

        #endregion

    }
}
