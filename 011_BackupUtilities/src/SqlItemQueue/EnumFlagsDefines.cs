using System;

namespace SqlItemQueue {

    #region enum SqlDatabaseType

    /// <summary>
    /// Each database file has its own bit, so a set of files can be passed as one value.
    /// </summary>
    [Flags]
    public enum SqlDatabaseType : uint {
        /// <summary>
        /// Local: Transaction operation database.
        /// </summary>
        SqlTransaction = 0x1,
        /// <summary>
        /// Main: Holds the schedule configuration.
        /// </summary>
        SqlSchedule = 0x2,
        /// <summary>
        /// Main: History operations database.
        /// </summary>
        SqlHistory = 0x4,
        /// <summary>
        /// Cdp: Cdp backup history operations database.
        /// </summary>
        SqlHistoryCdp = 0x8,
        /// <summary>
        /// Local/Sync: Backup operations database.
        /// </summary>
        SqlBackup = 0x10,
        /// <summary>
        /// Main: Pause operations database.
        /// </summary>
        SqlPause = 0x20,
        /// <summary>
        /// Main: Errors database.
        /// </summary>
        SqlErrors = 0x40,
        /// <summary>
        /// Main: Shadow Errors database.
        /// </summary>
        SqlShadowErrors = 0x80,
        /// <summary>
        /// All the files in the database set;
        /// </summary>
        SqlAllFiles = 0xff,
        /// <summary>
        /// Main: Reports database.
        /// </summary>
        SqlReports = 0x100,
        /// <summary>
        /// Cloud Errors database.
        /// </summary>
        SqlCloudErrors = 0x200,
        /// <summary>
        /// Cloud Directory database.
        /// </summary>
        SqlCloudDir = 0x400
    }

    #endregion

    #region enum CloudBackupDataTypes

    /// <summary>
    /// Bit values can be combined to name several cloud data kinds at once.
    /// </summary>
    [Flags]
    public enum CloudBackupDataTypes : ushort {
        None = 0x00,
        PartitionTable = 0x01,
        MaintenanceBin = 0x02,
        DriveDatabase = 0x04
    }
    #endregion

    #region enum CloudRootDataTypes
    /// <summary>
    /// Full and incremental kinds for system and data each have their own bit, so a set can hold
    /// any mix.
    /// </summary>
    [Flags]
    public enum CloudRootDataTypes : ushort {
        None = 0x00,
        FullSystem = 0x01,
        IncrSystem = 0x02,
        FullData = 0x04,
        IncrData = 0x08
    }
    #endregion

    #region enum CloudDriveDataTypes
    /// <summary>
    /// There is no zero member, so a value with no bits set has no name.
    /// </summary>
    [Flags]
    public enum CloudDriveDataTypes : ushort {
        File = 0x01,
        Folder = 0x02,
        SymLink = 0x04,
        HardLink = 0x08,
        ReparsePt = 0x10
    }
    #endregion
}
