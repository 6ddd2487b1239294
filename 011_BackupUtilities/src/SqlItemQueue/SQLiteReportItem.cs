/*
 * Carries the figures of one backup run as a mutable record: the set's Guid, start and end dates
 * kept as strings, the backup type, totals of files, bytes and folders, error counts of files and
 * bytes, and a status code. Every property reads and writes its backing field directly, with no
 * checks, and Clone gives a member-wise copy.
 */
using System;
using System.Collections.Generic;

namespace SqlItemQueue
{
    /// <summary>
    /// Under code access security both demands require full trust: InheritanceDemand applies to any
    /// class deriving from this one, and LinkDemand to any caller linking directly to its members.
    /// </summary>
    [System.Security.Permissions.PermissionSetAttribute(System.Security.Permissions.SecurityAction.InheritanceDemand, Name = "FullTrust")]
    [System.Security.Permissions.PermissionSetAttribute(System.Security.Permissions.SecurityAction.LinkDemand, Name = "FullTrust")]
    public class SQLiteReportItem : ICloneable
    {
        /// <summary>
        /// Starts at -1. The data constructor does not set it, so only the RowId setter gives it
        /// another value.
        /// </summary>
        private int mRowId = -1;
        private Guid mSetGuid = Guid.Empty;
        /// <summary>
        /// Dates are held as text, not DateTime, so no format is checked or enforced on assignment.
        /// </summary>
        private string mStartDate = string.Empty;
        private string mEndDate = string.Empty;

        private uint mBackupType = 0;
        private uint mFileTotal = 0;
        private ulong mByteTotal = 0;
        private uint mFolderTotal = 0;

        private uint mFileErrors = 0;
        private ulong mByteErrors = 0;
        private int mBackupStatus = 0;

        // Constructor
        public SQLiteReportItem()
        {
        }

        // Constructor with data
        public SQLiteReportItem(Guid setguid, string startdate, string enddate,
            uint backuptype, uint filetotal, ulong bytetotal, uint foldertotal,
            uint fileerrors, ulong byteerrors, int status)
        {
            // Goes through the property setters, which only store each argument. A null date
            // string is kept as null, replacing the empty-string default.
            SetGuid = setguid;
            StartDate = startdate;
            EndDate = enddate;
            BackupType = backuptype;
            FileTotal = filetotal;
            ByteTotal = bytetotal;
            FolderTotal = foldertotal;
            FileErrors = fileerrors;
            ByteErrors = byteerrors;
            BackupStatus = status;
        }

        #region Queue Item Methods

        public int RowId
        {
            get { return mRowId; }
            set { mRowId = value; }
        }

        public Guid SetGuid
        {
            get { return mSetGuid; }
            set { mSetGuid = value; }
        }

        public string StartDate
        {
            get { return mStartDate; }
            set { mStartDate = value; }
        }

        public string EndDate
        {
            get { return mEndDate; }
            set { mEndDate = value; }
        }

        public uint BackupType
        {
            get { return mBackupType; }
            set { mBackupType = value; }
        }

        public uint FileTotal
        {
            get { return mFileTotal; }
            set { mFileTotal = value; }
        }

        public ulong ByteTotal
        {
            get { return mByteTotal; }
            set { mByteTotal = value; }
        }

        public uint FolderTotal
        {
            get { return mFolderTotal; }
            set { mFolderTotal = value; }
        }

        public uint FileErrors
        {
            get { return mFileErrors; }
            set { mFileErrors = value; }
        }

        public ulong ByteErrors
        {
            get { return mByteErrors; }
            set { mByteErrors = value; }
        }

        public int BackupStatus
        {
            get { return mBackupStatus; }
            set { mBackupStatus = value; }
        }

        // Clone is a Shallow Copy
        public object Clone()
        {
            // Every field is a value type or an immutable string, so the member-wise copy can be
            // changed without affecting the original.
            return this.MemberwiseClone();
        }

        #endregion
    } // SQLiteReportItem
}
