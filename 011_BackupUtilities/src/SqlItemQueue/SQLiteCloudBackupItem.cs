/*
 * A plain data holder for one row of the backup message_queue table, with one property per column
 * that maps one to one onto a private field. The unsigned numeric fields default to zero and the
 * two strings default to empty. Clone returns a shallow member-wise copy.
 */
#region Using Directives
using System;
using System.Security.Permissions;
#endregion

namespace SqlItemQueue
{
    /// <summary>
    /// Code access security demands: any subclass and any direct caller must hold full trust.
    /// </summary>
    [PermissionSet(SecurityAction.InheritanceDemand, Name = "FullTrust")]
    [PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
    public class SQLiteCloudBackupItem : ICloneable
    {
        private String mId = String.Empty;
        private String mFileName = String.Empty;

        private ushort mType;
        private ulong mSize;
        private ulong mStartTime;
        private ulong mEndTime;
        private uint mFileCount;
        private uint mFolderCount;
        /// <summary>
        /// Holds the bytes column, read and written through TotalBytes.
        /// </summary>
        private ulong mTotalBytes; // used for bytes copied or transferred

        // Properties
        public String Id { set { mId = value; } get { return mId; } }
        public String FileName
        {
            set { mFileName = value; }
            get { return mFileName; }
        }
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
        public SQLiteCloudBackupItem()
        {
        }

        // Parameterized constructor for object construction
        public SQLiteCloudBackupItem(String id, String filename,
            ushort type, ulong size, ulong startTime, ulong endTime, uint fileCount, uint folderCount, ulong totalBytes)
        {
            // Arguments are stored in the order given, with no checks, so a null id or file name
            // is kept as null.
            mId = id;
            mFileName = filename;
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
            // MemberwiseClone copies every field; the only reference fields are strings, and since
            // strings cannot be changed, the copy behaves independently of the original.
            return this.MemberwiseClone();
        }
    }

}
