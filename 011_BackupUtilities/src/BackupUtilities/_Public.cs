using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace BackupUtilities {
    #region enum ErrorCodes
    /// <summary>
    /// <para>
    /// The error codes used by the backup tools.
    /// </para>
    /// </summary>
    public enum ErrorCodes {
        /// <summary>
        /// These values line up with Win32 system error codes, except the last one, which is
        /// specific to the backup tools.
        /// </summary>
        ERROR_SUCCESS = 0,
        ERROR_PATH_NOT_FOUND = 3,
        ERROR_ACCESS_DENIED = 5,
        ERROR_BAD_ENVIRONMENT = 10,
        ERROR_INVALID_DATA = 13,
        ERROR_SHARING_VIOLATION = 32,
        ERROR_DEV_NOT_EXIST = 55,
        ERROR_INVALID_PASSWORD = 86,
        ERROR_DISK_FULL = 112,
        ERROR_PNP_REBOOT_REQUIRED = 638,
        ERROR_PROCESS_NOT_IN_JOB = 759,
        ERROR_INVALID_MESSAGE = 1002,
        ERROR_UNRECOGNIZED_VOLUME = 1005,
        ERROR_NO_TOKEN = 1008,
        ERROR_PROCESS_ABORTED = 1067,
        ERROR_PARTITION_FAILURE = 1105,
        ERROR_DEVICE_NOT_CONNECTED = 1167,
        ERROR_CONNECTION_UNAVAIL = 1201,
        ERROR_DEVICE_ALREADY_REMEMBERED = 1202,
        ERROR_CANCELLED = 1223,
        ERROR_INCORRECT_SIZE = 1462,
        ERROR_CANT_ACCESS_FILE = 1920,
        ERROR_MEDIA_UNAVAILABLE = 4308,
        ERROR_GENERIC_COMMAND_FAILED = 14109,
        ERROR_SHADOWCOPY = 271106,
        NO_FILES_BACKED_UP_ERROR = 271107,
        REG_BACKUP_ERROR = 271108
    }
    #endregion

    #region enum LauncherExitCodeOptions
    /// <summary>
    /// <para>
    /// The return codes from the launcher process.
    /// </para>
    /// </summary>
    [Flags]
    public enum LauncherExitCodeOptions {
        /// <summary>
        /// User clicked Cancel, resume not possible.
        /// </summary>
        Cancel = 0x00,
        /// <summary>
        /// Exit normally and shutdown is not enabled.
        /// Only used with GUI launch.
        /// </summary>
        Normal = 0x01,
        /// <summary>
        /// Full backup requested.
        /// Only used with backup agent.
        /// </summary>
        FullBackup = 0x02,
        /// <summary>
        /// Exit normal and shutdown when requested, see code 8.
        /// At a GUI launch, this code is completely optional.
        /// Only used when in user mode. NEVER used in OS mode.
        /// In OS mode, the launcher does a warm reboot (reset).
        /// </summary>
        Shutdown = 0x04,
        /// <summary>
        /// Exit normal and go to boot menu, see code 4.
        /// At a GUI launch, this code is completely optional,
        /// when code 4 is requested - the time must run out anyway.
        /// Only used when in user mode. NEVER used in OS mode.
        /// Gives back control to startup.nsh prolog code.
        /// </summary>
        BootMenu = 0x08,
        /// <summary>
        /// Purge version/history now requested.
        /// Only used with Backup Agent.
        /// </summary>
        PurgeVersions = 0x10
    }
    #endregion
}
