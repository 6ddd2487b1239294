/*
 * Carries one file or folder record: its old and current path, a Dir value, where and when it was
 * backed up, its size, the backup set it belongs to, an item number, a permission-copy flag and a
 * result code. Every property reads and writes its backing field with no checks, so any value,
 * null strings included, is accepted. The full constructor fills all ten values, the empty one
 * leaves the defaults, and Clone produces an independent copy.
 */
using System;

using Alphaleonis.Win32.Filesystem;

using File = System.IO.File;
using Path = System.IO.Path;

namespace SqlItemQueue
{
    /// <summary>
    /// Internal format for path information to be written to database
    /// </summary>
    [System.Security.Permissions.PermissionSetAttribute(System.Security.Permissions.SecurityAction.InheritanceDemand, Name = "FullTrust")]
    [System.Security.Permissions.PermissionSetAttribute(System.Security.Permissions.SecurityAction.LinkDemand, Name = "FullTrust")]
    public class SQLiteFileItem : ICloneable
    {
        private string mOldPath;
        /// <summary>
        /// Unset items keep Guid.Empty as their set, ItemNum 0 and CopyPermissions false; the other
        /// fields take their type defaults, null for strings and zero for numbers.
        /// </summary>
        private Guid mSetGuid = Guid.Empty;
        private string mPath;
        private int mDir;
        private string mBackupPath;
        private string mBackupDate;
        private ulong mSize;
        private int mItemNum = 0;
        private bool mCopyPermissions = false;
        private int mResult;

        #region Public Interface

        public string OldPath
        {
            get { return mOldPath; }
            set { mOldPath = value; }
        }

        public string Path
        {
            get { return mPath; }
            set { mPath = value; }
        }

        public int Dir
        {
            get { return mDir; }
            set { mDir = value; }
        }

        public string BackupPath
        {
            get { return mBackupPath; }
            set { mBackupPath = value; }
        }

        public string BackupDate
        {
            get { return mBackupDate; }
            set { mBackupDate = value; }
        }

        public ulong Size
        {
            get { return mSize; }
            set { mSize = value; }
        }
        public Guid SetGuid
        {
            get { return mSetGuid; }
            set { mSetGuid = value; }
        }
        public int ItemNum
        {
            get { return mItemNum; }
            set { mItemNum = value; }
        }
        public bool CopyPermissions
        {
            get { return mCopyPermissions; }
            set { mCopyPermissions = value; }
        }
        public int Result
        {
            get { return mResult; }
            set { mResult = value; }
        }
        #endregion

        /// <summary>
        /// Leaves every field at its default, so the caller sets the properties afterwards.
        /// </summary>
        public SQLiteFileItem()
        {

        }
        /// <summary>
        /// Assigns through the properties in parameter order, so no value is checked or transformed
        /// on the way in.
        /// </summary>
        public SQLiteFileItem(
            string oldpath,
            string path,
            int dir,
            string backupPath,
            string backupDate,
            ulong size,
            Guid setguid,
            int itemnum,
            bool copyPermissions,
            int result)
        {
            OldPath = oldpath;
            Path = path;
            Dir = dir;
            BackupPath = backupPath;
            BackupDate = backupDate;
            Size = size;
            SetGuid = setguid;
            ItemNum = itemnum;
            CopyPermissions = copyPermissions;
            Result = result;
        }

        /// <summary>
        /// MemberwiseClone makes a shallow copy, which is enough here because every field is a
        /// string, a number, a bool or a Guid, so changing a property on the copy never changes the
        /// original.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }
    }
}
