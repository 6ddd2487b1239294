/*
 * Runs one backup job end to end against the device pair the job names, and also drives the native
 * partition, format, flash-boot and registry routines for a source and target device.
 * LaunchScheduledBackup resolves the devices from the job configuration, then either scans every
 * folder or drains the queued change list. It takes a shadow copy when one is needed, writes a
 * report row and updates the database queues. It calls the native registry routine for system jobs
 * and finally sends a completion message over the service pipe. The backup-kind flags live in one
 * static bit field shared by every instance, and the logger, configuration and engine references
 * are static as well. The partition routines marshal device objects into unmanaged buffers, call
 * native code, and rewrite the device list, partition list and job XML files when a device
 * signature changes.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Alphaleonis.Win32.Filesystem;
using BackupEngine;
using BackupUtilities;
using BackupUtilities.Shared;

namespace BackupServer
{
    /// <summary>
    /// Each instance carries only the scheduled and initial data vault flags and the VHD path. The
    /// kind flags, logger and callbacks are static, so two instances in one process see and change
    /// the same values.
    /// </summary>
    class ScheduledBackup
    {
        #region Attributes

        /// <summary>
        /// Singleton references are taken once when the type is initialized. Every method below
        /// reads job settings through mBackupConfig, indexed by job Guid.
        /// </summary>
        public static BackupConfig mBackupConfig = BackupConfig.Instance;

        /// <summary>
        /// The engine holds the running file, byte and folder counters that LaunchScheduledBackup
        /// zeroes before a run and reads afterwards for the report and the completion message.
        /// </summary>
        public static BackupObject mBackupEngine = BackupObject.Instance;

        #endregion

        /// <summary>
        ///     Static reference to Write Cache callback function
        /// </summary>
        public static ChangeWriteCacheDelegate mWriteCacheCallback = null;

        /// <summary>
        ///     Static reference to Change Watcher callback function
        /// </summary>
        public static StartWatcherDelegate mStartWatcherCallback = null;

        #region Data Members

        /// <summary>
        ///     backup log access object
        /// </summary>
        public static Logging mBackupLog = null;

        /// <summary>
        /// Passed through to the error report written when the target device is not connected.
        /// </summary>
        private bool IsScheduledBackup;
        /// <summary>
        /// When set, a run that ends with a nonzero result removes the data vault partition from
        /// the backup device in the finally block of LaunchScheduledBackup.
        /// </summary>
        private bool IsInitialDataVault;

        /// <summary>
        /// Bit values combine in mBackupAttrib, and each property below tests or changes one bit
        /// without touching the others. Example: System | Incremental gives 0x09.
        /// </summary>
        [Flags]
        public enum BackupAttributes : uint
        {
            None        = 0,
            System      = 0x00000001,
            Data        = 0x00000002,
            Full        = 0x00000004,
            Incremental = 0x00000008,
            Vhd         = 0x00000010,
            Shutdown    = 0x00000020,
        };

        /// <summary>
        /// The field is static, so the flag state outlives an instance and is shared by all of
        /// them. The constructors and the four-argument launch overwrite only the bits they set.
        /// </summary>
        private static BackupAttributes mBackupAttrib = BackupAttributes.None;

        /// <summary>
        /// The getter masks out the System bit. The setter ORs it in, or clears it with the
        /// complement mask, leaving the other bits unchanged.
        /// </summary>
        public bool IsFullSystemBackup
        {
            get {
                return ((mBackupAttrib & BackupAttributes.System) == BackupAttributes.System);
            }
            set {
                if (value)
                    mBackupAttrib |= BackupAttributes.System;
                else
                    mBackupAttrib &= ~BackupAttributes.System;
            }
        }

        /// <summary>
        /// Same pattern on the Full bit. The report stores a run as full (1) when this bit or the
        /// System bit is set.
        /// </summary>
        public bool IsFullDataBackup        {
            get {
                return ((mBackupAttrib & BackupAttributes.Full) == BackupAttributes.Full);
            }
            set {
                if (value)
                    mBackupAttrib |= BackupAttributes.Full;
                else
                    mBackupAttrib &= ~BackupAttributes.Full;
            }
        }

        /// <summary>
        /// The four-argument constructor sets this exactly when neither full flag is set. It
        /// chooses between the full folder scan and the queued change list in
        /// LaunchScheduledBackup.
        /// </summary>
        public bool IsIncrementalBackup {
            get {
                return ((mBackupAttrib & BackupAttributes.Incremental) == BackupAttributes.Incremental);
            }
            set {
                if (value)
                    mBackupAttrib |= BackupAttributes.Incremental;
                else
                    mBackupAttrib &= ~BackupAttributes.Incremental;
            }
        }

        /// <summary>
        /// Set only by the four-argument launch overload, from whether a VHD path was given. The
        /// two-argument overload reuses whatever value the static field already holds.
        /// </summary>
        public bool IsVhdBackup {
            get {
                return ((mBackupAttrib & BackupAttributes.Vhd) == BackupAttributes.Vhd);
            }
            set {
                if (value)
                    mBackupAttrib |= BackupAttributes.Vhd;
                else
                    mBackupAttrib &= ~BackupAttributes.Vhd;
            }
        }

        /// <summary>
        /// Stored from the shutdown argument of the four-argument launch overload.
        /// </summary>
        public bool IsShutdownOption {
            get {
                return ((mBackupAttrib & BackupAttributes.Shutdown) == BackupAttributes.Shutdown);
            }
            set {
                if (value)
                    mBackupAttrib |= BackupAttributes.Shutdown;
                else
                    mBackupAttrib &= ~BackupAttributes.Shutdown;
            }
        }

        /// <summary>
        /// Full path to VhdFile - if empty than not backing to VhdFile
        /// </summary>
        private string mVhdPath = string.Empty;

        #endregion

        #region Construction/Destruction

        /// <summary>
        /// Clears the System, Full and Incremental bits and both instance flags. The Vhd and
        /// Shutdown bits in the shared field keep any earlier value. The new logger replaces the
        /// static one for all instances.
        /// </summary>
        public ScheduledBackup()
        {
            IsFullSystemBackup = false;
            IsFullDataBackup = false;
            IsIncrementalBackup = false;
            IsScheduledBackup = false;
            IsInitialDataVault = false;
            mBackupLog = new Logging(Logging.LogFile.Backup);
       }

        public ScheduledBackup(bool fullSystemBackup, bool fullBackup, bool isScheduled, bool isInitialDataVault)
        {
            IsFullSystemBackup = fullSystemBackup;
            IsFullDataBackup = fullBackup;
            // Incremental is derived rather than passed. With fullSystemBackup=false and
            // fullBackup=false it becomes true; if either is true it becomes false, so a full run
            // never also carries the Incremental bit.
            IsIncrementalBackup = (!IsFullDataBackup && !IsFullSystemBackup)? true : false;
            IsScheduledBackup = isScheduled;
            IsInitialDataVault = isInitialDataVault;
            mBackupLog = new Logging(Logging.LogFile.Backup);
        }
        #endregion

        /// <summary>
        /// Launch a system backup of all devices specified in the device lists
        /// using the provided objects.
        /// </summary>

        public void LaunchScheduledBackup(Guid jobGuid, bool isVersionPurge, bool shutdown, string vhdPath)
        {
            // Records the shutdown and VHD options in the shared flags before delegating. An empty
            // vhdPath clears the Vhd bit and leaves mVhdPath untouched. A non-empty path sets the
            // bit and stores the path used for the device list, boot menu and detach steps. A null
            // path compares unequal to string.Empty, so it sets the bit with a null path.
            IsShutdownOption = shutdown;

            IsVhdBackup = vhdPath == string.Empty ? false : true;

            if (IsVhdBackup)
                mVhdPath = vhdPath;

            LaunchScheduledBackup(jobGuid, isVersionPurge);
        }

        /// <summary>
        /// Runs the job identified by jobGuid from device lookup to the completion message. The
        /// main work sits in a try whose finally runs cleanup, version purge, boot menu, shadow
        /// copy release and the BackupComplete message, even after the early returns. The log copy
        /// and watcher restart that follow the try are skipped by those returns.
        /// </summary>
        public void LaunchScheduledBackup(Guid jobGuid, bool isVersionPurge)
        {
            // Both times keep the DateTime default until they are set. An early return therefore
            // reports a zero span and a time string of 00&:&00&:&00.
            DateTime startTime = new DateTime();
            DateTime endTime = new DateTime();
            ShadowCopy mShadowCopy = null;
            bool isShadowCopyActive = false;
            bool isVssInitialized = false;
            // Zero means success throughout. Any step that sets a nonzero code stops the later
            // success-only steps, while the report and the completion message still go out.
            int backupResult = 0;

            mBackupLog.LogText("LaunchScheduledBackup -> Job Guid=" + jobGuid);

            /* create the device object based on the current device and set w/ values */
            DeviceList deviceList = null;

            try
            {
                // A VHD run builds the device list around mVhdPath; other runs use the
                // three-argument constructor.
                if (IsVhdBackup)
                    deviceList = new DeviceList(false, true, mVhdPath, false, mBackupLog);
                else
                    deviceList = new DeviceList(true, true, mBackupLog);

                // Job definitions are reloaded before the device names in them are mapped to
                // current drive letters, so the lookups below see the latest configuration.
                mBackupConfig.ReadBackupJobs(false);

                deviceList.ConvertBackupJobItemsFromStringsToLetters();

                // When no source device was detected, the job's stored source signature is copied
                // onto the list. A null signature aborts only a full system backup; data and
                // incremental runs carry on without it.
                if (deviceList.mSourceDevice == null)
                {
                    deviceList.mSrcSignature = mBackupConfig[jobGuid].sourceSigniture;

                    if (deviceList.mSrcSignature != null)
                        mBackupLog.LogText("LaunchScheduledBackup: Source device not set -> recovered");
                    else
                    {
                        mBackupLog.LogText("LaunchScheduledBackup: Source device not set -> recovery failed");

                        // These branches reset the running, cancelled and paused flags themselves,
                        // because the return skips the trailing block that normally resets them.
                        // The finally block still runs and sends the error code to the client.
                        if (IsFullSystemBackup)
                        {
                            BackupServer.mBackupInProgress = false;
                            BackupData.mBackupCancelled = 0;
                            BackupData.mBackupPaused = 0;
                            backupResult = (int)ErrorCodes.ERROR_DEVICE_NOT_CONNECTED;
                            return;
                        }
                    }
                }

                // A VHD run always takes the target signature from the job, even when a backup
                // device was found. Otherwise the same recovery and abort rule as for the source
                // applies.
                if ((deviceList.mBackupDevice == null) || IsVhdBackup)
                {
                    deviceList.mDstSignature = mBackupConfig[jobGuid].targetSigniture;

                    if (deviceList.mDstSignature != null)
                        mBackupLog.LogText("LaunchScheduledBackup: Backup device not set -> recovered");
                    else
                    {
                        mBackupLog.LogText("LaunchScheduledBackup: Backup device not set -> recovery failed");

                        if (IsFullSystemBackup)
                        {
                            BackupServer.mBackupInProgress = false;
                            BackupData.mBackupCancelled = 0;
                            BackupData.mBackupPaused = 0;
                            backupResult = (int)ErrorCodes.ERROR_DEVICE_NOT_CONNECTED;
                            return;
                        }
                    }
                }

                // Check for a missing backup device
                if ((mBackupConfig[jobGuid] != null) &&
                     (mBackupConfig[jobGuid].targetSigniture != "0") &&
                     (mBackupConfig[jobGuid].targetSigniture != "0x87654321") &&
                     (deviceList[mBackupConfig[jobGuid].targetSigniture] != null) &&
                     !deviceList[mBackupConfig[jobGuid].targetSigniture].IsDeviceConnected)
                {
                    // create an error report
                    BackupUtil.CreateErrorReport(ErrorCodes.ERROR_DEVICE_NOT_CONNECTED,
                                                 jobGuid,
                                                 IsIncrementalBackup,
                                                 IsScheduledBackup,
                                                 mBackupLog);
                    // This point is reached only when the job's target signature is in the device
                    // list, is neither "0" nor the other literal, and that device reports itself
                    // not connected. Unlike the recovery branches above, this check aborts data
                    // runs too.
                    BackupServer.mBackupInProgress = false;
                    BackupData.mBackupCancelled = 0;
                    BackupData.mBackupPaused = 0;
                    backupResult = (int)ErrorCodes.ERROR_DEVICE_NOT_CONNECTED;
                    mBackupLog.LogText("LaunchScheduledBackup: No " +
                                              "Device Connected backup report successfully created");
                    return;
                }

                // USB boot is switched on for this run if either the job asks for it or secure
                // boot software is configured. The value is stored on the shared configuration,
                // not on the job.
                mBackupConfig.ConfigUsbBoot = (mBackupConfig[jobGuid].Schedule.IsUsbBoot | mBackupConfig.ConfigSecureBootSoftware) ? true : false;
                mBackupLog.LogText("LaunchScheduledBackup: USB Boot setting=" + mBackupConfig.ConfigUsbBoot.ToString());

                /* disable sleep during backup job */
                NativeMethods.EXECUTION_STATE mOldEsFlags =
                    NativeMethods.SetThreadExecutionState(NativeMethods.EXECUTION_STATE.ES_SYSTEM_REQUIRED |
                                                          NativeMethods.EXECUTION_STATE.ES_CONTINUOUS);

                // ES_SYSTEM_REQUIRED with ES_CONTINUOUS keeps the machine from sleeping until the
                // finally block sets ES_CONTINUOUS alone. The start time is taken after the device
                // checks, so the reported duration covers the copy work only.
                startTime = DateTime.Now;

                // The engine and shadow copy calls fill these skip and error totals through ref
                // parameters. errorTotal and shadowErrorTotal go into the report as separate
                // columns.
                uint filesSkippedTotal = 0;
                ulong filesSkippedSizeTotal = 0;
                uint errorTotal = 0;
                uint shadowFilesSkipped = 0;
                ulong shadowFilesSkippedSize = 0;
                uint shadowErrorTotal = 0;
                ulong errorFilesSize = 0;

                // init the number of files to 0
                mBackupEngine.mFilesBackedUp = 0;
                // The engine counters persist across runs, so they are zeroed here. The report,
                // the rate and the completion message all read them after the copy phase.
                mBackupEngine.mBytesBackedUp = 0;
                mBackupEngine.mFolderTotal = 0;

                /* update all folders and their contents */
                if (!IsIncrementalBackup)
                {
                    // Full data and full system runs walk every folder of the job. This path is
                    // taken whenever the Incremental bit is clear.
                    backupResult = mBackupEngine.BackupFolderFullScan(jobGuid,
                                                                      ref filesSkippedTotal,
                                                                      ref filesSkippedSizeTotal,
                                                                      ref errorTotal);
                    mBackupLog.LogText("LaunchScheduledBackup -> BackupFolderFullScan completed");
                }
                else
                {
                    // Incremental runs copy only what is queued in the schedule database for the
                    // job. The tray notification is skipped for cloning and secure boot builds.
                    if (!mBackupConfig.ConfigCloningSoftware &&
                        !mBackupConfig.ConfigSecureBootSoftware)
                        BackupUtil.SendBackupMonitorBubbleMessage("A backup has been initiated.");

                    uint errorsCopyingDatabaseFiles = 0;
                    ulong errorsCopyingDatabaseFilesSize = 0;

                    // then check any database update files
                    backupResult = mBackupEngine.BackupSqlList(SqlItemQueue.SqlDatabaseType.SqlSchedule,
                                                               jobGuid,
                                                               true,
                                                               ref filesSkippedTotal,
                                                               ref filesSkippedSizeTotal,
                                                               ref errorTotal,
                                                               ref errorsCopyingDatabaseFiles,
                                                               ref errorsCopyingDatabaseFilesSize);
                    mBackupLog.LogText("LaunchScheduledBackup -> BackupSqlList completed");
                }

                // Only a result of 0 goes on to the special folder check and the shadow copy. A
                // cancel is logged, and every later success-only step is skipped because the code
                // stays nonzero.
                if (backupResult == (int)ErrorCodes.ERROR_CANCELLED)
                    mBackupLog.LogError("LaunchScheduledBackup -> Backup cancelled by user");
                else if (backupResult == 0)
                {
                    if (IsFullSystemBackup)
                        mBackupEngine.CheckSpecialFolders(jobGuid);

                    /* get a new shadow copy if needed */
                    if (!mBackupConfig.ConfigWinPE)
                    {
                        // Outside WinPE, a shadow copy is taken when the job is a system backup or
                        // the shadow copy object reports one is needed. isShadowCopyActive later
                        // decides whether DisposeShadowCopy is called, even if initialization
                        // failed.
                        mShadowCopy = new ShadowCopy(jobGuid);
                        isShadowCopyActive = (mBackupConfig[jobGuid].Schedule.IsSystemBackup ||
                                              mShadowCopy.IsShadowCopyNeeded()) ? true : false;

                        if (isShadowCopyActive)
                        {
                            // Both services are started, and the client receives
                            // PreparingShadowCopy, before initialization begins.
                            BackupServer.StartService("swprv", 3);
                            BackupServer.StartService("VSS", 3);

                            PipeServer.MessageStruct message = new PipeServer.MessageStruct();
                            message.id = PipeServer.MessageFlag.PreparingShadowCopy;
                            BackupServer.mServicePipe.SendMessage(message);
                            mBackupLog.LogText("SendMessage=PreparingShadowCopy");


                            // The assignment inside the condition records the outcome in
                            // isVssInitialized. That flag later gates the shadow error list, the
                            // OneDrive step and the watcher item step.
                            if ((isVssInitialized = mShadowCopy.InitializeShadowCopy(jobGuid, false)) == true)
                                mBackupLog.LogText("LaunchScheduledBackup -> InitializeShadowCopy successful");
                            else
                            {
                                mBackupLog.LogText("LaunchScheduledBackup -> InitializeShadowCopy failed");

                                // Only full system backups retry: after a 10 second wait,
                                // InitializeShadowCopy is called again with its second argument
                                // true. If neither attempt succeeds, the run result becomes
                                // ERROR_SHADOWCOPY, which blocks the success-only steps that
                                // follow.
                                if (IsFullSystemBackup)
                                {
                                    Thread.Sleep(10000);

                                    if ((isVssInitialized = mShadowCopy.InitializeShadowCopy(jobGuid, true)) == true)
                                        mBackupLog.LogText("LaunchScheduledBackup -> InitializeShadowCopy OS only retry successful");
                                    else
                                        mBackupLog.LogText("LaunchScheduledBackup -> InitializeShadowCopy OS only retry failed");
                                }

                                if (!isVssInitialized)
                                    backupResult = (int)ErrorCodes.ERROR_SHADOWCOPY;
                            }
                        }
                    }
                }

                /* get any list of files that were not backed up.  only
                    * look for shadow copy errors if one was used */
                if (!mBackupConfig.ConfigWinPE &&
                                  (backupResult == 0) &&
                                  isVssInitialized)
                {
                    // The shadow totals are reset before the error list is gathered, so a skipped
                    // list leaves zeros in the report.
                    shadowFilesSkipped = 0;
                    shadowFilesSkippedSize = 0;
                    shadowErrorTotal = 0;
                    errorFilesSize = 0;

                    // The second argument is true only for an incremental run of a system-backup
                    // job. A nonzero return is logged and does not change backupResult.
                    if (mBackupConfig[jobGuid].isShadowCopyNeeded)
                    {
                        if (mShadowCopy.ShadowCopyErrorList(jobGuid,
                            (IsIncrementalBackup && mBackupConfig[jobGuid].Schedule.IsSystemBackup) ? true : false,
                                           ref shadowFilesSkipped,
                                           ref shadowFilesSkippedSize,
                                           ref shadowErrorTotal,
                                           ref errorFilesSize) != 0)
                            mBackupLog.LogError("LaunchScheduledBackup: ShadowCopyErrorList failed");
                        else
                            mBackupLog.LogText("LaunchScheduledBackup: ShadowCopyErrorList successful");


                        // check if backing up OneDrive
                        try
                        {
                            // The OneDrive folder is copied when the professional build is
                            // configured, or when the job's exclusion lookup on that folder path,
                            // with a trailing backslash added, returns true. Any exception here is
                            // logged and the run continues.
                            if (mBackupConfig.ConfigProfessionalSoftware || mBackupConfig[jobGuid].Exclusions.LookupExclusion("", GetSpecialFolderPath.GetSkyDriveFolder(mBackupLog) + "\\", false, true))
                                mBackupEngine.BackupOneDriveFolder(jobGuid);
                        }
                        catch (Exception ex)
                        {
                            mBackupLog.LogError("LaunchScheduledBackup -> Error checking OneDrive folder" + jobGuid +
                                " - ThreadProc Exception: " + ex.Message);
                        }
                    }
                }

                if (!mBackupConfig.ConfigWinPE &&
                                  (backupResult == 0) &&
                                  isVssInitialized &&
                                  IsIncrementalBackup &&mBackupConfig[jobGuid].Schedule.IsSystemBackup)
                {
                    // This step is limited to incremental runs of system-backup jobs that reached
                    // this point outside WinPE, with result 0 and an initialized shadow copy.
                    mBackupEngine.BackupExcludedWatcherItems(jobGuid);
                }


                /* put the targeted job log update into the backup report for the job */
                try
                {
                    // Two nested handlers surround the report. Either catch only logs, and the run
                    // continues to the database steps.
                    try
                    {
                        // An empty run counts as failed only when list or shadow errors occurred.
                        // Zero files, zero bytes and mListFileErrors=3 gives
                        // NO_FILES_BACKED_UP_ERROR, while zero files with no errors keeps result
                        // 0.
                        if ((mBackupEngine.mBytesBackedUp == 0) && (mBackupEngine.mFilesBackedUp == 0))
                        {
                            if ((mBackupEngine.mListFileErrors != 0) || (shadowErrorTotal != 0))
                                backupResult = (int)ErrorCodes.NO_FILES_BACKED_UP_ERROR;
                        }

                        // The end time is taken here, before the database bookkeeping, registry
                        // call and boot menu work, so those steps are not part of the reported
                        // duration or rate.
                        endTime = DateTime.Now;

                        // The full column is 1 when either full bit is set, else 0. The row stores
                        // the result code as it stands now, so a later registry failure does not
                        // appear in the stored report.
                        SqlItemQueue.SQLiteReportItem report =
                            new SqlItemQueue.SQLiteReportItem(jobGuid,
                                               startTime.ToShortDateString() + " " + startTime.ToLongTimeString(),
                                               endTime.ToShortDateString() + " " + endTime.ToLongTimeString(),
                                               (uint)((IsFullSystemBackup || IsFullDataBackup) ? 1 : 0),
                                               mBackupEngine.mFilesBackedUp,
                                               mBackupEngine.mBytesBackedUp,
                                               errorTotal,
                                               shadowErrorTotal,
                                               errorFilesSize,
                                               backupResult);

                        // Each report is added as a new row in the reports database, through a new
                        // access object.
                        new SqlItemQueue.SQLiteReports(SqlItemQueue.SqlDatabaseType.SqlReports, mBackupLog)
                            .AccessDatabase(report, SqlItemQueue.DatabaseAccessType.DatabaseAdd, 0);

                        mBackupLog.LogText("LaunchScheduledBackup -> Backup report successfully created");
                    }
                    catch (Exception ex)
                    {
                        mBackupLog.LogError("LaunchScheduledBackup -> error finalizing backup report for guid#" + jobGuid +
                            " - ThreadProc Exception: " + ex.Message);
                    }
                }
                catch (Exception ex)
                {
                    mBackupLog.LogError("LaunchScheduledBackup -> error finalizing realtime job report - ThreadProc Exception: " + ex.Message);
                }

                /* update the data table items for the whole table, then delete the
                 * after sucessful transfer to the backup media */
                if (!mBackupConfig.ConfigCloningSoftware && backupResult == 0)
                {
                    // Database bookkeeping runs only on success and outside cloning builds. Full
                    // runs purge the job's schedule queue. Incremental runs first move backup
                    // database entries into the history database (the CDP history for real-time
                    // jobs) and then purge the queue, so a failed transfer leaves the queue in
                    // place.
                    if (IsFullSystemBackup || IsFullDataBackup)
                    {
                        try
                        {
                            new SqlItemQueue.SQLiteFiles(false, mBackupLog).PurgeSqlItemsInJob(jobGuid, SqlItemQueue.SqlDatabaseType.SqlSchedule);
                        }
                        catch (Exception ex)
                        {
                            mBackupLog.LogError("LaunchScheduledBackup: Error purging databases for full backup=" + ex.Message);
                        }
                    }
                    else
                    {
                        try
                        {
                            if (mBackupConfig[jobGuid].Schedule.IsRealTimeBackup)
                                new SqlItemQueue.SQLiteFiles(SqlItemQueue.SqlDatabaseType.SqlBackup, mBackupLog)
                                    .TransferDatebaseItems(jobGuid, SqlItemQueue.SqlDatabaseType.SqlHistoryCdp);
                            else
                                new SqlItemQueue.SQLiteFiles(SqlItemQueue.SqlDatabaseType.SqlBackup, mBackupLog)
                                    .TransferDatebaseItems(jobGuid, SqlItemQueue.SqlDatabaseType.SqlHistory);

                            new SqlItemQueue.SQLiteFiles(false, mBackupLog).PurgeSqlItemsInJob(jobGuid,
                                                                            SqlItemQueue.SqlDatabaseType.SqlSchedule);
                        }
                        catch (Exception ex)
                        {
                            mBackupLog.LogError("LaunchScheduledBackup: Error processing history list=" + ex.Message);
                        }
                    }
                }

                /* perform a backup of the registry for system backups */
                if ((backupResult == 0) && mBackupConfig[jobGuid].Schedule.IsSystemBackup)
                {
                    // System-backup jobs still at result 0 notify the client and then hand both
                    // devices to the native registry routine.
                    PipeServer.MessageStruct message = new PipeServer.MessageStruct();
                    message.id = PipeServer.MessageFlag.PerformingRegistryBackup;
                    BackupServer.mServicePipe.SendMessage(message);
                    mBackupLog.LogText("SendMessage=PerformingRegistryBackup");
                    
                    // Marshal the structures in order to access outside the class
                    IntPtr srcDevice = IntPtr.Zero;
                    IntPtr bkpDevice = IntPtr.Zero;

                    try
                    {
                        // access members outside the class
                        DeviceList.BackupDevice srcName = deviceList.mSourceDevice;
                        // Each device object is copied into a native buffer 400 bytes larger than
                        // its marshalled size, and both buffers are freed in the finally below. A
                        // null device object throws in Marshal.SizeOf, and the run result becomes
                        // REG_BACKUP_ERROR.
                        srcDevice = Marshal.AllocHGlobal(Marshal.SizeOf(srcName) + 400);
                        Marshal.StructureToPtr(srcName, srcDevice, false);

                        // access members outside the class
                        DeviceList.BackupDevice bkpName = deviceList.mBackupDevice;
                        bkpDevice = Marshal.AllocHGlobal(Marshal.SizeOf(bkpName) + 400);
                        Marshal.StructureToPtr(bkpName, bkpDevice, false);

                        uint setting = mBackupConfig.ConfigSettings;

                        if (!mBackupConfig.ConfigCloningSoftware)
                        {
                            // Bit 0x8000 is added to a local copy of the configured settings on
                            // Vista and on 32-bit Windows 8, except in cloning builds. The
                            // configuration value itself does not change.
                            if (OSVersionInfo.IsWinVista || (OSVersionInfo.IsWin8 && !OSVersionInfo.Is64Bit))
                                setting |= 0x8000;
                        }

                        // TPM is passed as on only when BitLocker is enabled and TPM support is
                        // also reported.
                        bool isTpm = mBackupConfig.BitLockerEnabled && mBackupConfig.BitLockerTpmSupport;
                        mBackupLog.LogText("LaunchScheduledBackup -> BitLocker Enabled=" + (mBackupConfig.BitLockerEnabled ? "YES" : "NO"));
                        mBackupLog.LogText("LaunchScheduledBackup -> Auto TPM Setting=" + (isTpm ? "ON" : "OFF"));
 
                        // A space is passed to the native call when no usable drive letter is
                        // found.
                        char bootMenuDriveLetter = ' ';
 
                        if (IsVhdBackup)
                        {
                            try
                            {
                                // For VHD runs, the letter comes from the drive letter lookup
                                // keyed by the VHD signature of the job at mSysVhdJobGuid.
                                // Anything outside C to Z, in either case, is replaced by a space,
                                // and a failed lookup keeps the space and is only logged.
                                bootMenuDriveLetter = deviceList.mDriveLetterLookup[mBackupConfig[(mBackupConfig.mSysVhdJobGuid)].vhdSigniture];

                                if (((bootMenuDriveLetter >= 'C') && (bootMenuDriveLetter <= 'Z')) ||
                                    ((bootMenuDriveLetter >= 'c') && (bootMenuDriveLetter <= 'z')))
                                    mBackupLog.LogText("LaunchScheduledBackup -> VHD host pagefile drive=" + bootMenuDriveLetter);
                                else
                                    bootMenuDriveLetter = ' ';
                            }
                            catch (Exception ex2)
                            {
                                mBackupLog.LogError("LaunchScheduledBackup -> vhdHost exception error " + ex2.Message +
                                                          " for guid#" + jobGuid + " executing BACKUP_REGISTRY");
                            }
                        }

                        // The native call receives both marshalled devices, the boot menu item id
                        // from the configuration, the adjusted settings and the chosen letter. The
                        // third argument is always false here.
                        NativeMethods.BACKUP_REGISTRY(srcDevice,
                                                           bkpDevice,
                                                           false,
                                                           isTpm,
                                                           mBackupConfig.StartupBootMenuItemId,
                                                           setting,
                                                           bootMenuDriveLetter);                            
                        mBackupLog.LogText("LaunchScheduledBackup -> BACKUP_REGISTRY completed");

                        // After the native call, drive letters are removed from the maintenance
                        // partitions of the backup device, identified by its signature and access
                        // string.
                        new PartitionList(bkpName.deviceSignature, mBackupLog).RemoveLettersFromMaintPartitions(bkpName.accessString);
                    }
                    catch (Exception ex)
                    {
                        // Any exception in this block marks the run REG_BACKUP_ERROR, which stops
                        // the version purge and boot menu steps in the finally block.
                        backupResult = (int)ErrorCodes.REG_BACKUP_ERROR;
                        mBackupLog.LogError("LaunchScheduledBackup -> BACKUP_REGISTRY exception error " + ex.Message +
                                                  " for guid#" + jobGuid + " executing BACKUP_REGISTRY");
                    }
                    finally
                    {
                        // Each buffer is freed only if it was allocated, so an exception before
                        // either allocation frees nothing.
                        if (bkpDevice != IntPtr.Zero)
                            Marshal.FreeHGlobal(bkpDevice);

                        if (srcDevice != IntPtr.Zero)
                            Marshal.FreeHGlobal(srcDevice);

                        mBackupLog.LogText("LaunchScheduledBackup -> BACKUP_REGISTRY device memory released");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception escaping the main body sets REG_BACKUP_ERROR, whichever step
                // failed.
                backupResult = (int) ErrorCodes.REG_BACKUP_ERROR;
                mBackupLog.LogError("LaunchScheduledBackup -> error for guid#" + jobGuid +
                    " - ThreadProc Exception: " + ex.Message);
            }
            finally
            {
                // A failed first backup onto a new data vault removes the data vault partition
                // again, but only when a backup device object exists.
                if ((backupResult != 0) && IsInitialDataVault &&
                    (deviceList != null) && (deviceList.mBackupDevice != null))
                {
                    DeviceList.BackupDevice dev = deviceList.mBackupDevice;
                    PartitionList backupDevicePartitions = new PartitionList(dev.deviceSignature, mBackupLog);
                    backupDevicePartitions.RemoveDataVaultPartition(dev.accessString);
                }

                /* now purge all job version above the limit */
                try
                {
                    // The caller requests the version purge, and it runs only on success. The
                    // client is told before PurgePreviousJobVersions starts.
                    if (isVersionPurge && backupResult == 0)
                    {
                        PipeServer.MessageStruct message = new PipeServer.MessageStruct();
                        message.id = PipeServer.MessageFlag.PurgingVersions;
                        BackupServer.mServicePipe.SendMessage(message);
                        mBackupLog.LogText("SendMessage=PurgingVersions");

                        mBackupConfig[jobGuid].PurgePreviousJobVersions();
                    }
                }
                catch (Exception ex)
                {
                    mBackupLog.LogError("LaunchScheduledBackup: Purge versions exception error=" + ex.Message);
                }

                /* now create the bootmenu */
                try
                {
                    // Boot menu work needs a successful full system backup outside cloning builds.
                    // A VHD run first builds the host start menu for the VHD path and logs the
                    // outcome.
                    if (IsFullSystemBackup && (backupResult == 0) && !mBackupConfig.ConfigCloningSoftware)
                    {
                        if (IsVhdBackup)
                        {
                            StartupBootMenu menu = new StartupBootMenu(deviceList.IsBackupDeviceGpt, mVhdPath);
                            mBackupLog.LogError("LaunchScheduledBackup -> Create boot menu -> " + (IsVhdBackup ? mVhdPath : deviceList.mBackupDevice.deviceModel));

                            if (menu.CreateVhdHostStartMenu(true))
                                mBackupLog.LogText("LaunchScheduledBackup -> Host boot menu succesfully created");
                            else
                                mBackupLog.LogText("LaunchScheduledBackup -> Host boot menu creation failed");
                        }

                        // manually init this name
                        string productName = string.Empty;

                        // The product name comes from the executing assembly's
                        // AssemblyProductAttribute. It is read once and shared with the safe mode
                        // step below when both options are set.
                        if (mBackupConfig[jobGuid].Schedule.IsCreateBootMenu)
                        {
                            productName = ((AssemblyProductAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyProductAttribute), false)).Product;

                            // A VHD run passes the GPT flag of the backup device and the VHD path;
                            // other runs pass only the product name.
                            StartupBootMenu menu = IsVhdBackup ? new StartupBootMenu(productName, deviceList.IsBackupDeviceGpt, mVhdPath) : new StartupBootMenu(productName);

                            mBackupLog.LogText("LaunchScheduledBackup -> Create boot menu -> " + (IsVhdBackup ? mVhdPath : deviceList.mBackupDevice.deviceModel));

                            if (menu.CreateStartMenu())
                                mBackupLog.LogText("LaunchScheduledBackup -> Boot menu succesfully created");
                            else
                                mBackupLog.LogText("LaunchScheduledBackup -> Boot menu creation failed");
                        }

                        if (mBackupConfig[jobGuid].Schedule.IsBootSafeMode)
                        {
                            if (productName == string.Empty)
                            {
                                // The name is read here only when the boot menu step above did not
                                // already load it.
                                productName = ((AssemblyProductAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyProductAttribute), false)).Product;
                            }

                            // Arguments are built as /Y /MENU, the product name, /TARGET and the
                            // job's target signature. For example, product Backup and signature
                            // 1a2b give "/Y /MENU Backup /TARGET 1a2b".
                            BackupServer.ToggleSafeMode("/Y /MENU " + productName + " /TARGET " + mBackupConfig[jobGuid].targetSigniture);
                        }
                    }

                    // A full system VHD run detaches the disk afterwards: all attached VHDs when
                    // ransomware protection is on, otherwise only mVhdPath. Errors are logged
                    // only.
                    if (IsFullSystemBackup && IsVhdBackup)
                    {
                        try
                        {
                            if (mBackupConfig[jobGuid].Schedule.IsRansomwareProtection)
                                (new VhdAccess()).DetachAllVhds();
                            else
                                (new VhdAccess()).DetachVhd(mVhdPath, false);
                        }
                        catch (Exception ex)
                        {
                            mBackupLog.LogError("LaunchScheduledBackup: DetachVhd Exception=" + ex.Message);
                        }
                    }

                    try
                    {
                        // Ransomware protection is applied for every run of such a job, whatever
                        // the result or backup kind. After a one second wait, the alternate device
                        // string of the VHD host (VHD runs) or of the target device is passed to
                        // UpdateDisabledDevice with 1 and false.
                        if (mBackupConfig[jobGuid].Schedule.IsRansomwareProtection)
                        {
                            Thread.Sleep(1000);
                            string deviceString = IsVhdBackup ? deviceList[mBackupConfig[jobGuid].VhdHost].alternateString :
                                                         deviceList[mBackupConfig[jobGuid].targetSigniture].alternateString;
                            BackupServer.UpdateDisabledDevice(deviceString, 1, false);
                            mBackupLog.LogText("LaunchScheduledBackup Set ransomware protection -> " + deviceString);
                        }
                    }
                    catch (Exception ex)
                    {
                        mBackupLog.LogError("LaunchScheduledBackup: DISABLE_HOST_DEVICE_ACCESS Exception=" + ex.Message);
                    }

                }
                catch (Exception ex)
                {
                    mBackupLog.LogError("LaunchScheduledBackup: Create boot menu exception error=" + ex.Message);
                }

                try
                {
                    // Secure boot builds remove every scheduled job (Guid.Empty with false). They
                    // then delete the product folder under Program Files, built from the
                    // assembly's company and product attributes as Program Files\company\product.
                    if (mBackupConfig.ConfigSecureBootSoftware)
                    {
                        BackupScheduler schedule = new BackupScheduler();

                        schedule.RemoveBackupJobSchedule(Guid.Empty, false);

                        string company = ((AssemblyCompanyAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyCompanyAttribute), false)).Company;
                        string product = ((AssemblyProductAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyProductAttribute), false)).Product;
                        string folder = GetSpecialFolderPath.GetProgramFilesFolder() + "\\" + company + "\\" + product;

                        if (Alphaleonis.Win32.Filesystem.Directory.Exists(folder))
                            BackupUtil.DelTree(folder);
                    }
                }
                catch (Exception ex)
                {
                    mBackupLog.LogError("LaunchScheduledBackup: Remove secure drive folder and scheduled tasks=" + ex.Message);
                }

                try
                {
                    // When running from the backup drive after a full system backup, the original
                    // drive lettering is restored from the first character of the Windows folder
                    // path and the letters of both devices. The null-conditional guards a device
                    // list that was never built.
                    if (mBackupConfig.IsBackupDriveBooted && IsFullSystemBackup &&
                        (deviceList?.mSourceDevice != null) && (deviceList.mBackupDevice != null))
                    {
                        mBackupConfig.ResetOriginalDrive(true,
                                                         GetSpecialFolderPath.GetWindowsFolder()[0], 
                                                         deviceList.mSourceDevice.driveLetters,
                                                         deviceList.mBackupDevice.driveLetters);
                    }

                    TimeSpan span;
                    string timeSpent;
                    int minSpent = 0;
                    int sizeSpent = 0;
                    string rateString = string.Empty;

                    /* release the Shadow copy if needed */
                    if (isShadowCopyActive)
                    {
                        try
                        {
                            // Disposed whenever a shadow copy was considered active, including
                            // when its initialization failed.
                            mShadowCopy.DisposeShadowCopy();
                        }
                        catch (Exception ex)
                        {
                            mBackupLog.LogError("LaunchScheduledBackup: DisposeShadowCopy Exception=" + ex.Message);
                        }
                    }

                    /* get the backup time for the job */
                    span = endTime.Subtract(startTime);
                    // Hours, minutes and seconds are each padded to two digits and joined by &:&.
                    // For example, 1 h 5 min 9 s gives 01&:&05&:&09; days in the span are not
                    // included.
                    timeSpent = string.Format("{0:D2}&:&{1:D2}&:&{2:D2}",
                                              Math.Abs(span.Hours),
                                              Math.Abs(span.Minutes),
                                              Math.Abs(span.Seconds));
                    // With at least one minute, the rate is whole MB divided by whole minutes:
                    // 3000 MB over 15 minutes gives 200. Under a minute, fewer than 1024 bytes
                    // gives 1. Otherwise it is whole KB divided by seconds: 5,120,000 bytes in 40
                    // seconds gives 5000 / 40 = 125. Zero seconds divides by 1.
                    minSpent = (span.Hours * 60) + span.Minutes;
                    // Megabytes are whole units after integer division, so 1,572,864 bytes counts
                    // as 1.
                    sizeSpent = (int)(mBackupEngine.mBytesBackedUp / (1024 * 1024));

                    /* get the backup rate */
                    if (minSpent == 0)
                    {
                        if (mBackupEngine.mBytesBackedUp < 1024)
                            rateString = "1";
                        else if (span.Seconds == 0)
                            rateString = ((int)(mBackupEngine.mBytesBackedUp / 1024) / 1).ToString();
                        else
                            rateString = ((int)(mBackupEngine.mBytesBackedUp / 1024) / span.Seconds).ToString();

                    }
                    else
                    {
                        // A negative quotient is replaced by a rate of 1, by setting the size
                        // equal to the minutes.
                        if ((sizeSpent / minSpent) < 0)
                            sizeSpent = minSpent;

                        rateString = ((int)(sizeSpent / minSpent)).ToString();
                    }

                    // When no bytes were copied, the rate is always 0, overriding the
                    // under-a-minute value of 1.
                    if (mBackupEngine.mBytesBackedUp == 0)
                        rateString = "0";

                    mBackupLog.LogText("LaunchScheduledBackup: Backup time and rate determined");

                    // Any run that copied bytes and was not cancelled marks the initial backup as
                    // done and stamps the job's last backup date, even if it ended with another
                    // error code.
                    if (backupResult != (int)ErrorCodes.ERROR_CANCELLED && (mBackupEngine.mBytesBackedUp != 0))
                    {
                        mBackupConfig.IsInitialBackupCompleted = true;
                        mBackupConfig[jobGuid].SetLastBackupDate();
                    }

                    Thread.Sleep(1000);
                    // now signal the last message to the client, after the service is
                    // reset to respond to a client message
                    PipeServer.MessageStruct message = new PipeServer.MessageStruct();
                    message.id = PipeServer.MessageFlag.BackupComplete;
                    string info = string.Empty;

                    // The /GPT prefix is added only for full system runs whose backup device uses
                    // GPT.
                    if (IsFullSystemBackup)
                        if ((deviceList != null) && deviceList.IsBackupDeviceGpt)
                            info = "/GPT ";

                    // The payload is fields joined by @: files and folders with the current
                    // culture's group separators, raw bytes, the time string, the rate and the
                    // result code. Example for a GPT full system run: /GPT
                    // 1,234@56@10485760@00&:&02&:&30@5@0.
                    info += mBackupEngine.mFilesBackedUp.ToString("n0") + "@" + mBackupEngine.mFolderTotal.ToString("n0") + "@" +
                            mBackupEngine.mBytesBackedUp.ToString() + "@" +
                            timeSpent + "@" + rateString +
                            "@" + backupResult.ToString();

                    message.message = info;
                    // BackupComplete goes out twice, two seconds apart, with the same payload.
                    BackupServer.mServicePipe.SendMessage(message);
                    Thread.Sleep(2000);
                    BackupServer.mServicePipe.SendMessage(message);
                    mBackupLog.LogText("SendMessage=BackupComplete");

                    // restore sleep on backup completion
                    NativeMethods.SetThreadExecutionState(NativeMethods.EXECUTION_STATE.ES_CONTINUOUS);

                    mBackupLog.LogText("LaunchScheduledBackup: System Transfer Complete");

                    mBackupLog.LogText("LaunchScheduledBackup: Backup Total -> Files   = " + mBackupEngine.mFilesBackedUp.ToString("n0"));
                    mBackupLog.LogText("LaunchScheduledBackup: Backup Total -> Folders = " + mBackupEngine.mFolderTotal.ToString("n0"));
                    mBackupLog.LogText("LaunchScheduledBackup: Backup Total -> Bytes   = " + mBackupEngine.mBytesBackedUp.ToString("n0") +
                        " (" + BackupUtilities.ExtensionMethods.ToFileSize(mBackupEngine.mBytesBackedUp, 2) + ")");
                    // The log shows the time with each & replaced by a space, so 01&:&05&:&09 is
                    // written as 01 : 05 : 09.
                    mBackupLog.LogText("LaunchScheduledBackup: Backup Total -> Time    = " + BackupUtil.ReplaceAll(timeSpent, "&", " "));
                    mBackupLog.LogText("LaunchScheduledBackup: Backup Total -> Rate    = " + rateString + " MB / Minute");
                    mBackupLog.LogText("LaunchScheduledBackup: Backup Total -> Status  = " + backupResult.ToString());
                }
                catch (Exception ex)
                {
                    mBackupLog.LogError("LaunchScheduledBackup: Finally exception error=" + ex.Message);
                }
            }

            /* move the backup log to the win8 drive so it can be seen after a restart */
            try
            {
                // Copies settings, job XML, database files and logs out of the application folder.
                // In WinPE they go to a product-named folder on the Windows drive root; in cloning
                // builds they go to a fresh product folder on the desktop. Only the x64 platform
                // also copies the settings folder found under GetAppPath(true).
                string win8SystemRoot = null;

                if (mBackupConfig.ConfigWinPE)
                {
                    try
                    {
                        // The root is the drive letter of the Windows folder plus a colon and
                        // backslash, for example D:\.
                        win8SystemRoot = GetSpecialFolderPath.GetWindowsFolder()[0].ToString() + ":\\";
                        // The folder name comes from the entry assembly's product attribute, while
                        // the boot menu and secure boot steps above read the executing assembly.
                        string folderName = ((AssemblyProductAttribute)Attribute.GetCustomAttribute(Assembly.GetEntryAssembly(), typeof(AssemblyProductAttribute), false)).Product;

                        // copy down the self service settings
                        if (Logging.GetPlatform() == Logging.Platform.X64)
                        {
                            FileRoutines.CopyFolder(Path.GetFullPath(Logging.GetAppPath(true)) + "\\" +
                                                    Logging.mSoftwareSettingsName,
                                                              win8SystemRoot + folderName + "\\",
                                                              null,
                                                              mBackupLog);
                        }

                        // Copies use wildcards: *.xml and *.db3 from the application folder into
                        // the product folder, and Logs\*.* into its Logs subfolder.
                        FileRoutines.CopyFolder(Path.GetFullPath(Logging.GetAppPath(false)) +
                                                "\\*.xml",
                                                          win8SystemRoot + folderName + "\\",
                                                          null,
                                                          mBackupLog);

                        FileRoutines.CopyFolder(Path.GetFullPath(Logging.GetAppPath(false)) +
                                                "\\*.db3",
                                                          win8SystemRoot + folderName + "\\",
                                                          null,
                                                          mBackupLog);

                        FileRoutines.CopyFolder(Path.GetFullPath(Logging.GetAppPath(false)) +
                                                "\\Logs\\*.*",
                                                          win8SystemRoot + folderName + "\\Logs\\",
                                                          null,
                                                          mBackupLog);
                    }
                    catch (Exception ex)
                    {
                        mBackupLog.LogError("LaunchScheduledBackup: Move log folder -> " +
                                                  win8SystemRoot + ":\\exception error=" + ex.Message);
                    }
                }
                else if (mBackupConfig.ConfigCloningSoftware)
                {
                    win8SystemRoot = GetSpecialFolderPath.GetDesktopFolder() + "\\";
                    string folderName = ((AssemblyProductAttribute)Attribute.GetCustomAttribute(Assembly.GetEntryAssembly(), typeof(AssemblyProductAttribute), false)).Product;

                    /* first delete the existing tree */
                    try
                    {
                        // The existing desktop copy is deleted first. A failed delete is logged
                        // and copying still goes ahead; a failed copy in this branch falls to the
                        // trailing catch.
                        if (Directory.Exists(win8SystemRoot + folderName))
                        {
                            Directory.Delete(win8SystemRoot + folderName, true);
                        }
                    }
                    catch (Exception ex)
                    {
                        mBackupLog.LogError("LaunchScheduledBackup: Delete log folder exception error=" + ex.Message);
                    }

                    // copy down the self service settings
                    if (Logging.GetPlatform() == Logging.Platform.X64)
                    {
                        FileRoutines.CopyFolder(Path.GetFullPath(Logging.GetAppPath(true)) + "\\" +
                                                Logging.mSoftwareSettingsName,
                                                          win8SystemRoot + folderName + "\\",
                                                          null,
                                                          mBackupLog);
                    }

                    FileRoutines.CopyFolder(Path.GetFullPath(Logging.GetAppPath(false)) +
                                            "\\*.xml",
                                                      win8SystemRoot + folderName + "\\",
                                                      null,
                                                      mBackupLog);

                    FileRoutines.CopyFolder(Path.GetFullPath(Logging.GetAppPath(false)) +
                                            "\\*.db3",
                                                    win8SystemRoot + folderName + "\\",
                                                    null,
                                                    mBackupLog);

                    FileRoutines.CopyFolder(Path.GetFullPath(Logging.GetAppPath(false)) +
                                            "\\Logs\\*.*",
                                                      win8SystemRoot + folderName + "\\Logs\\",
                                                      null,
                                                      mBackupLog);
                }

                // Runs only when this is not a cloning build and the system was not booted from
                // the backup drive. It may lock the backup device's BitLocker volumes, then
                // reloads the jobs, remaps drive letters and restarts the file watchers through
                // the static callback. A null callback is logged instead.
                if (!mBackupConfig.ConfigCloningSoftware && !mBackupConfig.IsBackupDriveBooted)
                {
                    try
                    {
                        // Volumes are locked only when BitLocker is enabled, lock-on-completion is
                        // set and a backup device exists. A failure is logged, and the reload
                        // still follows.
                        if (mBackupConfig.BitLockerEnabled && mBackupConfig.BitLockerLockOnCompletion && deviceList.mBackupDevice != null)
                            new EncryptionEngineAccess().LockBackupDeviceVolumes(deviceList.mBackupDevice.driveLetters);
                    }
                    catch (Exception ex)
                    {
                        mBackupLog.LogError("LaunchScheduledBackup: LockBackupDeviceVolumes exception error=" + ex.Message);
                    }
                    
                    // Jobs are reloaded with true here, unlike the false at the start, and device
                    // names are mapped to letters again before the watchers restart.
                    mBackupConfig.ReadBackupJobs(true);
                    deviceList.ConvertBackupJobItemsFromStringsToLetters();

                    // Restart the FSW watcher group
                    if (mStartWatcherCallback != null)
                        mStartWatcherCallback();
                    else
                        mBackupLog.LogError("LaunchScheduledBackup: Watcher not restarted on completion of backup! (mStartWatcherCallback = null)");
                 }
            }
            catch(Exception ex)
            {
                mBackupLog.LogError("LaunchScheduledBackup: Trailing exception error=" + ex.Message);
            }
            finally
            {
                mBackupLog.LogText("LaunchScheduledBackup: Exit");
  
                // When the read queue is enabled and debugging is not active, the process restarts
                // itself. After four seconds, a new BackupServer.exe /RESTART is started unless a
                // BackupSettings process is running, and the current process is killed. The flag
                // resets below never run on that path.
                if (mBackupConfig.ConfigBackupReadQueueEnabled && !Logging.IsDebuggingActive)
                {
                    Thread.Sleep(4000);
                    mBackupLog.LogText("LaunchScheduledBackup: Restarting server for garbage collection");

                    if (!BackupUtil.IsProcessRunning("BackupSettings"))
                        Process.Start("BackupServer.exe", "/RESTART");
                    Process.GetCurrentProcess().Kill();
                }

                // On the normal path, the shared run state is cleared so the next job can start.
                // The early-return branches reset some of these flags themselves.
                BackupServer.mBackupInProgress = false;
                BackupServer.mPauseBackups = false;
                BackupData.mBackupCancelled = 0;
                BackupData.mBackupPaused = 0;
                BackupServer.mJobGuid = Guid.Empty;
            }
        }

        /// <summary>
        /// Partition the specified backup device and reformat it for the current device
        /// and also maintanance partitions are create.
        /// </summary>
        public uint PartitionAndFormatDevice(Guid jobGuid,
                                                  DeviceList deviceList,
                                                  string driveExclusions,
                                                  bool excMaint,
                                                  bool isDataVault)
        {
            // Insert-time variant: asks the native code for the default partition structure
            // (getPartitionList true) with the given exclusions and maintenance option. It passes
            // no progress delegate and isEchs false.
            return PartitionAndFormatDevice(jobGuid,
                                            deviceList,
                                            true,
                                            null,
                                            driveExclusions,
                                            excMaint,
                                            false,
                                            isDataVault);
        }

        /// <summary>
        /// ReSet config settings or use the jobGuid to partition and reformat the backup target device.
        /// </summary>
        public uint PartitionAndFormatDevice(Guid jobGuid,
                                                 DeviceList deviceList,
                                                 NativeMethods.PartitionDevicePrgDelegate del,
                                                 bool isEchs,
                                                 bool isDataVault)
        {
            // Format variant: partitions and formats through the native routine with a progress
            // delegate. It passes no drive exclusions and no maintenance exclusion.
            return PartitionAndFormatDevice(jobGuid,
                                            deviceList,
                                            false,
                                            del,
                                            null,
                                            false,
                                            isEchs,
                                            isDataVault);
        }

        /// <summary>
        /// Partition and format a device.  if a getPartitionList partition list file should be
        /// pulled on the insert of a device then set to false.  After backups are started
        /// createion of new getPartitionList lists will be created via separate menu option.
        /// </summary>
        public uint PartitionAndFormatDevice(Guid jobGuid,
                                                  DeviceList deviceList,
                                                  bool getPartitionList,
                                                  NativeMethods.PartitionDevicePrgDelegate del,
                                                  string driveExclusions,
                                                  bool excMaint,
                                                  bool isEchs,
                                                  bool isDataVault)
        {
            // Marshal the structures in order to access outside the class
            IntPtr srcDevice = IntPtr.Zero;
            // Chooses the device pair, marshals it, adds option bits to the configured settings
            // and calls one of two native routines. Returns the native result. 1202 comes back
            // when reading the default structure produced a new target signature, and any result
            // other than Success or 1202 deletes the target's partition list file for a non-empty
            // job.
            IntPtr bkpDevice = IntPtr.Zero;
            // Failure is the default, returned when a step throws before a native result is
            // assigned.
            uint opResult = (uint)NativeMethods.OperationResult.Failure;

            try
            {
                // access members outside the class
                DeviceList.BackupDevice srcName, bkpName;

                // If either device was detected, both come from the list, and one of them may be
                // null. Otherwise the job's source and target signatures are looked up. If the job
                // Guid is empty or the source signature is "0", ERROR_DEVICE_NOT_CONNECTED is
                // returned at once, skipping the result switch and the job Guid reset at the end.
                if ((deviceList.mSourceDevice != null) ||
                        (deviceList.mBackupDevice != null))
                {
                    srcName = deviceList.mSourceDevice;
                    bkpName = deviceList.mBackupDevice;
                }
                else if ((jobGuid != Guid.Empty) && (mBackupConfig[jobGuid].sourceSigniture != "0"))
                {
                    srcName = deviceList[mBackupConfig[jobGuid].sourceSigniture];
                    bkpName = deviceList[mBackupConfig[jobGuid].targetSigniture];
                }
                else
                {
                    mBackupLog.LogText("PartitionAndFormatDevice: No devices found");
                    return ((uint)ErrorCodes.ERROR_DEVICE_NOT_CONNECTED);
                }

                // Marshal the structures in order to access outside the class
                srcDevice = Marshal.AllocHGlobal(Marshal.SizeOf(srcName) + 400);
                // A null source object throws in Marshal.SizeOf above and lands in the catch with
                // the result still Failure. A null backup object is allowed and passes a zero
                // pointer.
                Marshal.StructureToPtr(srcName, srcDevice, false);

                // access members outside the class
                if (bkpName != null)
                {
                    bkpDevice = Marshal.AllocHGlobal(Marshal.SizeOf(bkpName) + 400);
                    Marshal.StructureToPtr(bkpName, bkpDevice, false);
                }

                uint setting = mBackupConfig.ConfigSettings;
                // The buffer starts with a fixed placeholder text and room for 256 characters. The
                // native call may write a signature into it, and any text other than the
                // placeholder afterwards counts as a new signature.
                StringBuilder newSig = new StringBuilder("00000000-0000-0000-0000-000000000000", 256);

                // Example: configured settings 0x1, with excMaint, isEchs and a booted backup
                // drive, become 0x1 | 0x4000 | 0x80 | 0x40000 = 0x44081.
                if (excMaint)
                    setting |= 0x4000;

                if (isEchs)
                    setting |= 0x80;

                if (mBackupConfig.IsBackupDriveBooted)
                   setting |= 0x40000;

                /* see if there is an existing partition list for the job */
                if (getPartitionList)
                {
                    // When booted from the backup drive, the isDataVault argument is logged and
                    // then replaced by the job's IsExtraDataDrive setting.
                    if (mBackupConfig.IsBackupDriveBooted)
                    {
                        mBackupLog.LogText("LaunchScheduledBackup: jobGuid=" + jobGuid);
                        mBackupLog.LogText("LaunchScheduledBackup: IsSystemBackup=" + mBackupConfig[jobGuid].Schedule.IsSystemBackup.ToString());
                        mBackupLog.LogText("LaunchScheduledBackup: Data Vault exists=" + (isDataVault ? "TRUE" : "FALSE"));

                        isDataVault = mBackupConfig[jobGuid].Schedule.IsExtraDataDrive;
                    }

                    // DiskConvert is cleared before the native call and set only when a new
                    // signature comes back.
                    BackupServer.DiskConvert = false;

                    // Marshal the structures in order to access outside the class
                    opResult = NativeMethods.GET_DEFAULT_PARTITION_STRUCTURE(srcDevice,
                                                                                  bkpDevice,
                                                                                  newSig,
                                                                                  driveExclusions,
                                                                                  isDataVault,
                                                                                  setting);
                    // EncryptionEngineAccess.GetStatus is called after every default-structure
                    // request, whatever the request returned.
                    new EncryptionEngineAccess().GetStatus();

                    if (!newSig.ToString().Equals("00000000-0000-0000-0000-000000000000"))
                    {
                        // A new signature is lower-cased and written to the device list and
                        // partition lists for the current backup device. The result is then forced
                        // to 1202, which the switch below treats like Success.
                        BackupServer.DiskConvert = true;

                        newSig = new StringBuilder(newSig.ToString().ToLower());
                        mBackupLog.LogText("LaunchScheduledBackup: GET_DEFAULT_PARTITION_STRUCTURE -> New signature=" + newSig.ToString().ToLower());
                        UpdateTargetDeviceSignature(deviceList.mBackupDevice, newSig.ToString());
                    opResult = 1202;
                    }
                }
                else
                {
                    bool wipeDrive;

                    try
                    {
                        // A data vault target is not wiped; any other target is. mFormatInProgress
                        // stays true only while the native call runs, including when it throws.
                        wipeDrive = !isDataVault;
                        mBackupLog.LogText("LaunchScheduledBackup: Wipe drive=" + (wipeDrive ? "TRUE" : "FALSE"));

                        BackupServer.mFormatInProgress = true;
                        
                        // Marshal the structures in order to access outside the class
                        opResult = NativeMethods.PARTITION_AND_FORMAT_DEVICE(srcDevice,
                                                                                 bkpDevice,
                                                                                 jobGuid.ToString(),
                                                                                 newSig,
                                                                                 setting,
                                                                                 wipeDrive,
                                                                                 mBackupConfig.ConfigRealtimeMinVolSize,
                                                                                 del);
                    }
                    catch (Exception ex)
                    {
                        mBackupLog.LogError("PartitionAndFormatDevice: Exception error deleting partition list=" + ex.Message);
                    }
                    finally
                    {
                        BackupServer.mFormatInProgress = false;
                    }

                    // After formatting, a new signature updates the device list, the partition
                    // files and the backup device object, so CheckBackupJob below writes it into
                    // the job.
                    if (!newSig.ToString().Equals("00000000-0000-0000-0000-000000000000"))
                    {
                        mBackupLog.LogText("LaunchScheduledBackup: PARTITION_AND_FORMAT_DEVICE -> New signature=" + newSig.ToString().ToLower());
                        UpdateTargetDeviceSignature(deviceList.mBackupDevice, newSig.ToString());
                        bkpName.deviceSignature = newSig.ToString();
                    }

                    // Rewrites the job's item count and both signatures in the jobs file. This
                    // runs after every format call that did not throw, whatever result it
                    // returned.
                    CheckBackupJob(jobGuid.ToString(), srcName.deviceSignature, bkpName.deviceSignature);
                }

                mBackupLog.LogText("PartitionAndFormatDevice: PARTITION_AND_FORMAT_DEVICE completed");
            }
            catch (Exception ex)
            {
                mBackupLog.LogError("PartitionAndFormatDevice: Exception error \"" + ex.Message + "\" for guid#" + jobGuid);
            }
            finally
            {
                // The backup buffer is freed first, then the source buffer, each only if it was
                // allocated.
                if (bkpDevice != IntPtr.Zero)
                    Marshal.FreeHGlobal(bkpDevice);

                if (srcDevice != IntPtr.Zero)
                    Marshal.FreeHGlobal(srcDevice);

                mBackupLog.LogText("PartitionAndFormatDevice: Source & Target device memory released");
            }

            // Success and 1202 keep the partition list. Any other value, including the Failure
            // default left by an exception, deletes the partition list file named by the job's
            // target signature. For the empty job Guid no file is deleted.
            switch (opResult)
            {
                case (int)NativeMethods.OperationResult.Success:
                case 1202:
                    break;
                default:
                    try
                    {
                        if (jobGuid.ToString() != "00000000-0000-0000-0000-000000000000")
                            File.Delete(Logging.GetPartitionListPath(mBackupConfig[jobGuid].targetSigniture));
                    }
                    catch (Exception ex)
                    {
                        mBackupLog.LogError("PartitionAndFormatDevice: Exception error deleting partition list=" + ex.Message);
                    }
                    break;
            }

            // Clears the shared job Guid on every path that reaches the end of the method.
            BackupServer.mJobGuid = Guid.Empty;
            return (opResult);
        }

        /// <summary>
        /// Renames a device everywhere it is recorded. The device list entry whose deviceid matches
        /// the access string gets the new signature and backup set to 1. The matching partition
        /// list files are then rewritten and renamed after newTargetSig. Errors in either half are
        /// logged and do not stop the other half.
        /// </summary>
        public void UpdateTargetDeviceSignature(DeviceList.BackupDevice targetDevice, string newTargetSig)
        {
            /* update device list */
            XmlDocument deviceDoc = null;
            bool updated = false;

            try
            {
                deviceDoc = new XmlDocument();
                deviceDoc.Load(Logging.GetDeviceListPath());

                // The walk starts at the first device child of the root and follows siblings.
                XmlNode deviceNode = deviceDoc.DocumentElement["device"];

                while (deviceNode != null)
                {
                    // The first matching node is updated. A second match is removed and the walk
                    // stops, so at most one duplicate is dropped per call.
                    if (deviceNode["deviceid"].InnerText.Equals(targetDevice.accessString))
                    {
                        if (updated)
                        {
                            deviceNode.ParentNode.RemoveChild(deviceNode);
                            break;
                        }
                        else
                        {
                            deviceNode["signature"].InnerText = newTargetSig;
                            deviceNode["backup"].InnerText = "1";
                            mBackupLog.LogText("UpdateTargetDeviceSignature: New target device=" + newTargetSig);
                            updated = true;
                        }
                    }

                    deviceNode = deviceNode.NextSibling;
                }
            }
            catch (Exception ex)
            {
                mBackupLog.LogText("UpdateTargetDeviceSignature: Exception error updating device list=" + ex.Message);
            }
            finally
            {
                // The file is saved only if a node was updated, and also when an exception
                // occurred after that update.
                if (updated && deviceDoc != null)
                {
                    deviceDoc.Save(Logging.GetDeviceListPath());
                }
            }

            /* now update the partition list for this device if there is one */
            try
            {
                // Candidate old names are tried in this order: the device's current signature for
                // a VHD device, or the new signature otherwise; then the two fixed placeholder
                // names; then the current signature. If none of these files exists, nothing more
                // is done.
                string oldSig = targetDevice.IsVhdDevice ? targetDevice.deviceSignature : newTargetSig;
                string listPath = Logging.GetPartitionListPath(oldSig);

                if (!File.Exists(listPath))
                {
                    oldSig = "0x00000000";
                    listPath = Logging.GetPartitionListPath(oldSig);

                    if (!File.Exists(listPath))
                    {
                        oldSig = "00000000-0000-0000-0000-000000000000";
                        listPath = Logging.GetPartitionListPath(oldSig);

                        if (!File.Exists(listPath))
                        {
                            oldSig = targetDevice.deviceSignature;
                            listPath = Logging.GetPartitionListPath(oldSig);

                            if (!File.Exists(listPath))
                            {
                                return;
                            }
                        }
                    }
                }

                // The found file gets the new signature inside it before it is moved to the name
                // for newTargetSig. The user partition list with the same old name follows if it
                // exists.
                UpdatepartitionListSignature(listPath, newTargetSig, null);
                File.Move(listPath, Logging.GetPartitionListPath(newTargetSig));

                listPath = Logging.GetUserPartitionListPath(oldSig);

                if (File.Exists(listPath))
                {
                    UpdatepartitionListSignature(listPath, newTargetSig, null);
                    File.Move(listPath, Logging.GetUserPartitionListPath(newTargetSig));
                }
            }
            catch (Exception ex)
            {
                mBackupLog.LogText("UpdateTargetDeviceSignature: Exception error updating partition lists=" + ex.Message);
            }

        }

        /// <summary>
        /// Rewrites the signature and devicestring elements under the root of a partition list
        /// file. A null argument leaves its element as it is, and an element that is not present is
        /// skipped. The document is saved in the finally block.
        /// </summary>
        public void UpdatepartitionListSignature(string path, string newTargetSig, string newAccessString)
        {
            XmlDocument partitionDoc = null;

            try
            {
                partitionDoc = new XmlDocument();
                partitionDoc.Load(path);

                XmlElement device = partitionDoc.DocumentElement;

                if (newTargetSig != null)
                {
                    XmlNode signatureNode = device["signature"];

                    if (signatureNode != null)
                    {
                        signatureNode.InnerText = newTargetSig;
                    }
                }

                if (newAccessString != null)
                {
                    XmlNode accessNode = device["devicestring"];

                    if (accessNode != null)
                    {
                        accessNode.InnerText = newAccessString;
                    }
                }
            }
            catch (Exception ex)
            {
                mBackupLog.LogText("UpdatepartitionListSignature: Exception error=" + ex.Message);
            }
            finally
            {
                if (partitionDoc != null)
                {
                    partitionDoc.Save(path);
                }
            }
        }


        /// <summary>
        /// Marshals the source device and a target chosen by isVhd. The value 1 picks the backup
        /// device for the first character of letter; any other value picks the detected backup
        /// device. It then calls the native bootable routine with the configured settings and
        /// returns that result, or Failure if anything threw. An empty letter with isVhd 1 throws
        /// and returns Failure.
        /// </summary>
        public uint MakeFlashDriveBootable(DeviceList deviceList,
                                              string letter,
                                              int isUefi,
                                              int isVhd,
                                              string label)
        {
            // Marshal the structures in order to access outside the class
            IntPtr srcDevice = IntPtr.Zero;
            IntPtr bkpDevice = IntPtr.Zero;
            uint result = (uint)NativeMethods.OperationResult.Failure;

            try
            {
                // access members outside the class
                DeviceList.BackupDevice srcName = deviceList.mSourceDevice;
                srcDevice = Marshal.AllocHGlobal(Marshal.SizeOf(srcName) + 400);
                Marshal.StructureToPtr(srcName, srcDevice, false);

                // access members outside the class
                DeviceList.BackupDevice bkpName = (isVhd == 1) ?
                    deviceList.BackupDeviceFromDriveLetter(letter[0]) : deviceList.mBackupDevice;

                // Like the source, the target buffer is 400 bytes larger than its marshalled size,
                // and both are freed in the finally block.
                bkpDevice = Marshal.AllocHGlobal(Marshal.SizeOf(bkpName) + 400);
                Marshal.StructureToPtr(bkpName, bkpDevice, false);

                // Marshal the structures in order to access outside the class
                result = NativeMethods.MAKE_FLASH_DRIVE_BOOTABLE(srcDevice,
                                                                  bkpDevice,
                                                                  isUefi,
                                                                  isVhd,
                                                                  label,
                                                                  mBackupConfig.ConfigSettings);
                mBackupLog.LogText("MakeFlashDriveBootable -> Successful");
            }
            catch (Exception ex)
            {
                mBackupLog.LogError("MakeFlashDriveBootable -> exception error " + ex.Message);
            }
            finally
            {
                if (srcDevice != IntPtr.Zero)
                    Marshal.FreeHGlobal(srcDevice);

                if (bkpDevice != IntPtr.Zero)
                    Marshal.FreeHGlobal(bkpDevice);

                mBackupLog.LogText("MakeFlashDriveBootable -> Target device memory released");
            }

            return (result);
        }


        /// <summary>
        /// If the job signatures are not correct in the job xml file it will crash when
        /// it trys to access the kernel drivers.  So skip all that if the AddNewDevice is
        /// used - and correct the defective items instead.
        /// </summary>

        private void CheckBackupJob(string jobGuid, string srcSig, string trgSig)
        {
            // Holds the named global instance while the jobs file is loaded, edited and saved.
            // Finds the job whose id matches, counts its item children, and rewrites itemcount,
            // sourcesignature and targetsignature where they differ. If no job matches, the null
            // node throws, and the error is only logged with the file unchanged.
            using (new SingleGlobalInstance("BackupJobs", 7000))
            {
                try
                {
                    XmlDocument backupJobDoc = new XmlDocument();
                    backupJobDoc.Load(Logging.GetBackupJobsPath());

                    XmlNode backupJob = backupJobDoc.DocumentElement["job"];

                    while (backupJob != null)
                    {
                        // Ids are compared as exact strings, so the stored id must match the
                        // lower-case hyphenated form that Guid.ToString produces.
                        if (backupJob["id"].InnerText == jobGuid)
                            break;

                        backupJob = backupJob.NextSibling;
                    }

                    int cnt = 0;
                    // Counting starts at the first item and walks all later siblings, counting
                    // only those named item. For example, three item nodes with an itemcount of 2
                    // rewrite itemcount to 3.
                    XmlNode jobItem = backupJob["item"];

                    while (jobItem != null)
                    {
                        if (jobItem.Name == "item")
                            ++cnt;

                        jobItem = jobItem.NextSibling;
                    }

                    mBackupLog.LogText("CheckBackupJob: XML Job count   =" + backupJob["itemcount"].InnerText);
                    mBackupLog.LogText("CheckBackupJob: Actual Job count=" + cnt.ToString());

                    // Convert.ToInt32 throws on non-numeric text, which sends the whole update to
                    // the catch with nothing saved.
                    if (Convert.ToInt32(backupJob["itemcount"].InnerText) != cnt)
                        backupJob["itemcount"].InnerText = cnt.ToString();

                    // Each signature is replaced only when it differs, and the file is saved
                    // either way.
                    if (backupJob["sourcesignature"].InnerText != srcSig)
                        backupJob["sourcesignature"].InnerText = srcSig;

                    if (backupJob["targetsignature"].InnerText != trgSig)
                        backupJob["targetsignature"].InnerText = trgSig;

                    backupJobDoc.Save(Logging.GetBackupJobsPath());
                }
                catch (Exception ex)
                {
                    mBackupLog.LogError("CheckBackupJob: Exception error deleting partition list=" + ex.Message);
                }
            }
        }

        /// <summary>
        /// Runs only on systems that are neither Windows 8 nor Windows 10, and outside cloning
        /// builds. It marshals both detected devices and passes them, with the configured settings,
        /// to the native flash boot registry routine. Failures are logged, and nothing is returned.
        /// </summary>
        public void SetBackupDriveFlashBootRegistry(DeviceList deviceList)
        {
            if (!OSVersionInfo.IsWin8 && !OSVersionInfo.IsWin10 && !mBackupConfig.ConfigCloningSoftware)
            {
                IntPtr srcDevice = IntPtr.Zero;
                IntPtr bkpDevice = IntPtr.Zero;

                try
                {
                    // access members outside the class
                    DeviceList.BackupDevice srcName = deviceList.mSourceDevice;
                    srcDevice = Marshal.AllocHGlobal(Marshal.SizeOf(srcName) + 400);
                    Marshal.StructureToPtr(srcName, srcDevice, false);

                    // access members outside the class
                    DeviceList.BackupDevice bkpName = deviceList.mBackupDevice;
                    bkpDevice = Marshal.AllocHGlobal(Marshal.SizeOf(bkpName) + 400);
                    Marshal.StructureToPtr(bkpName, bkpDevice, false);

                    // Marshal the structures in order to access outside the class
                    NativeMethods.SET_BACKUPDRIVE_FLASHBOOT_REG(srcDevice, bkpDevice, mBackupConfig.ConfigSettings);
                    mBackupLog.LogText("SetBackupDriveFlashBootRegistry: SET_BACKUPDRIVE_FLASHBOOT_REG completed");
                }
                catch (Exception ex)
                {
                    mBackupLog.LogError("SetBackupDriveFlashBootRegistry: Exception error=" + ex.Message);
                }
                finally
                {
                    if (bkpDevice != IntPtr.Zero)
                        Marshal.FreeHGlobal(bkpDevice);

                    if (srcDevice != IntPtr.Zero)
                        Marshal.FreeHGlobal(srcDevice);

                    mBackupLog.LogText("SetBackupDriveFlashBootRegistry: device memory released");
                }
            }
        }

        #region Delegate Definitions
        /// <summary>
        /// Callback shape taking a device list and a setting value; mWriteCacheCallback holds one.
        /// </summary>
        public delegate void ChangeWriteCacheDelegate(DeviceList deviceList, uint setting);
        /// <summary>
        /// Callback shape for restarting the file watchers. LaunchScheduledBackup calls it through
        /// mStartWatcherCallback and ignores the returned value.
        /// </summary>
        public delegate bool StartWatcherDelegate();
        #endregion

    }
}
