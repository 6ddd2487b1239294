/*
 * A plain data holder for a root-level record, with computer id, cloud id, file name and computer
 * name next to the type, size, time, count and byte fields of the backup item. Each property reads
 * and writes one private field. Clone returns a shallow member-wise copy.
 */
#region Using Directives
using System;
using System.Security.Permissions;
#endregion

namespace SqlItemQueue
{
    /// <summary>
    /// Code access security demands: derived classes and direct callers must hold full trust.
    /// </summary>
    [PermissionSet(SecurityAction.InheritanceDemand, Name = "FullTrust")]
    [PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
    public class SQLiteCloudRootItem : ICloneable
    {
        /// <summary>
        /// The four strings start as empty rather than null, so an instance made with the
        /// parameterless constructor reads back empty text.
        /// </summary>
        private String mComputerId = String.Empty;
        private String mCloudId = String.Empty;
        private String mFileName = String.Empty;
        private String mPcName = String.Empty;

        /// <summary>
        /// Numeric fields start at zero until they are set.
        /// </summary>
        private ushort mType;
        private ulong mSize;
        private ulong mStartTime;
        private ulong mEndTime;
        private uint mFileCount;
        private uint mFolderCount;
        private ulong mTotalBytes; // used for bytes copied or transferred

        // Properties
        public String ComputerId { set { mComputerId = value; } get { return mComputerId; } }
        public String CloudId { set { mCloudId = value; } get { return mCloudId; } }
        public String FileName
        {
            set { mFileName = value; }
            get { return mFileName; }
        }
        public String PcName { set { mPcName = value; } get { return mPcName; } }
        public ushort Type { set { mType = value; } get { return mType; } }
        public ulong FileSize { set { mSize = value; } get { return mSize; } }
        public ulong StartTime
        {
            set { mStartTime = value; }
            get { return mStartTime; }
        }
        public ulong EndTime
        {
            set { mEndTime = value; }
            get { return mEndTime; }
        }
        public uint FileCount { set { mFileCount = value; } get { return mFileCount; } }
        public uint FolderCount { set { mFolderCount = value; } get { return mFolderCount; } }
        public ulong TotalBytes
        {
            set { mTotalBytes = value; }
            get { return mTotalBytes; }
        }

        // Constructor
        public SQLiteCloudRootItem()
        {
        }

        // Parameterized constructor for object construction
        public SQLiteCloudRootItem(String pcId, String cloudId, String fileName, String pcName,
            ushort type, ulong size, ulong startTime, ulong endTime, uint fileCount, uint folderCount, ulong totalBytes)
        {
            // The pcId argument is stored as ComputerId and pcName as PcName; the remaining
            // arguments map by name, with no checks, so nulls are kept.
            mComputerId = pcId;
            mCloudId = cloudId;
            mFileName = fileName;
            mPcName = pcName;
            mType = type;
            mSize = size;
            mStartTime = startTime;
            mEndTime = endTime;
            mFileCount = fileCount;
            mFolderCount = folderCount;
            mTotalBytes = totalBytes;
        }
        // Clone object
        public object Clone()
        {
            // Copies every field; all the reference fields are strings, which cannot be changed,
            // so the clone can be edited without affecting the original.
            return this.MemberwiseClone();
        }

    }
}
