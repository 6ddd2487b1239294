/*
 * Answers the requests that arrive from the clients. Dispatch maps each message flag to a handler,
 * which parses the argument string with GetArgument and HasSwitch. Most replies go through
 * SendReply on the service pipe, while the restore replies use mRestorePipe. Shared static state
 * links requests to work already running: the backup pause and cancel flags, the volatile restore
 * flags read inside RestoreData's copy loop, and mFormatInProgress, which Form1 checks. Two
 * AutoResetEvents pass client answers (ProgessUpdateResponse, ClientFormatDone) to the code
 * waiting on them. Each message's exceptions are caught and logged in Dispatch, so a case that
 * throws before its SendReply sends no reply.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml;
using Alphaleonis.Win32.Filesystem;
using BackupEngine;
using BackupUtilities;
using Microsoft.Win32;
using SqlItemQueue;
using static BackupServer.MessageText;

namespace BackupServer
{
    /// <summary>
    /// Answers each request the suite's programs send: one case per message, which calls the
    /// server code doing the work and sends the reply the client waits for.
    /// </summary>
    public static partial class BackupServer
    {
        /// <summary>
        /// DeviceChange is sent to the clients only while device watching is on.
        /// </summary>
        public static bool mDeviceWatching = true;

        /// <summary>
        /// Volatile because RestoreData's loop reads these while the cancel, pause and resume cases
        /// write them; the loop must see each change rather than a cached value.
        /// </summary>
        private static volatile bool mRestoreCancelled = false;
        private static volatile bool mRestorePaused = false;
        /// <summary>
        /// Set by the ProgessUpdateResponse case and waited on by FormatProgress; an AutoResetEvent
        /// releases one wait per Set and then resets itself.
        /// </summary>
        private static readonly AutoResetEvent mProgressResponse = new AutoResetEvent(false);
        /// <summary>
        /// ClientFormatDone writes mClientFormatResult before it sets this event, so
        /// MakeFlashDriveActive reads the answer to the format it waited for.
        /// </summary>
        private static readonly AutoResetEvent mClientFormatDone = new AutoResetEvent(false);
        private static string mClientFormatResult = string.Empty;

        /// <summary>
        /// Kept in a field so the native format call's callback is not collected.
        /// </summary>
        private static readonly NativeMethods.PartitionDevicePrgDelegate mFormatProgress = FormatProgress;

        private static void Dispatch(PipeServer.MessageFlag id, string args)
        {
            // The config instance is fetched once; a few cases reread its jobs before using it.
            BackupConfig config = BackupConfig.Instance;
            mServerLog.LogText("MessageReceived=" + id);
            try
            {
                switch (id)
                {
                    case PipeServer.MessageFlag.LaunchBackup:
                        LaunchBackup(args);
                        break;
                    case PipeServer.MessageFlag.PauseBackup:
                        // The engine's flag and the server's flag change together, and the reply
                        // is sent at once, without waiting for a running backup to reach its
                        // pause.
                        BackupData.mBackupPaused = 1;
                        mPauseBackups = true;
                        SendReply(PipeServer.MessageFlag.BackupPaused);
                        break;
                    case PipeServer.MessageFlag.ResumeBackup:
                        BackupData.mBackupPaused = 0;
                        mPauseBackups = false;
                        SendReply(PipeServer.MessageFlag.BackupResumed);
                        break;
                    case PipeServer.MessageFlag.CancelBackup:
                        // Pause is cleared together with the cancel; this case sends no reply.
                        BackupData.mBackupCancelled = 1;
                        BackupData.mBackupPaused = 0;
                        break;
                    case PipeServer.MessageFlag.DefaultPartitions:
                        DefaultPartitions(args);
                        break;
                    case PipeServer.MessageFlag.PartitionAndFormatDevice:
                        PartitionAndFormatDevice(args);
                        break;
                    case PipeServer.MessageFlag.ProgessUpdateResponse:
                        mProgressResponse.Set();
                        break;
                    case PipeServer.MessageFlag.ClientFormatDone:
                        mClientFormatResult = args;
                        mClientFormatDone.Set();
                        break;
                    case PipeServer.MessageFlag.MakeFlashDriveActive:
                        MakeFlashDriveActive(args);
                        break;
                    case PipeServer.MessageFlag.UpdateVhdStatus:
                        UpdateVhdStatus(args);
                        break;
                    case PipeServer.MessageFlag.CreateVhd:
                        // VHDSIZE is parsed as hexadecimal, so "40000000" gives 1073741824. A
                        // missing or malformed GUID makes the Guid constructor throw, which the
                        // catch below logs.
                        new VhdAccess().CreateAndAttachVhd(new Guid(GetArgument(args, "/GUID")), GetArgument(args, "/VHDROOT"), GetArgument(args, "/VHDPATH"), GetArgument(args, "/VHDNAME"),
                            Convert.ToUInt64(GetArgument(args, "/VHDSIZE"), 16), HasSwitch(args, "/GPT"), HasSwitch(args, "/PURGE"), HasSwitch(args, "/TASK"));
                        break;
                    case PipeServer.MessageFlag.PartitionAndFormatVhdHost:
                        // "/TARGET sig": the host disk is formatted as the target, without a job.
                        DeviceList hostList = new DeviceList(true, true, mServerLog);
                        hostList.mDstSignature = GetArgument(args, "/TARGET");
                        // The format result is only logged; VhdHostFormatted is sent whatever the
                        // result.
                        mServerLog.LogText("PartitionAndFormatVhdHost: result=" + new ScheduledBackup().PartitionAndFormatDevice(Guid.Empty, hostList, mFormatProgress, false, false));
                        SendReply(PipeServer.MessageFlag.VhdHostFormatted);
                        break;
                    case PipeServer.MessageFlag.AttachVhd:
                        new VhdAccess().AttachVhd(GetArgument(args, "/VHDPATH"), HasSwitch(args, "/RESTORE"));
                        break;
                    case PipeServer.MessageFlag.DetachVhd:
                        new VhdAccess().DetachVhd(GetArgument(args, "/VHDPATH"), HasSwitch(args, "/DEL"));
                        break;
                    case PipeServer.MessageFlag.EncryptGetDeviceStatus:
                        string letters = EncryptLetters(args), letterStatus = string.Empty;
                        bool autoUnlock = false;
                        // letterStatus and autoUnlock are filled through ref and passed into the
                        // reply together with the returned status.
                        BackupConfig.BitLockerStatus status = new EncryptionEngineAccess().GetDeviceStatus(letters, ref letterStatus, ref autoUnlock);
                        SendReply(PipeServer.MessageFlag.EncryptGetDeviceStatusDone, EncryptStatus(status, autoUnlock, letterStatus));
                        break;
                    case PipeServer.MessageFlag.EncryptUnlockVolumes:
                        SendReply(PipeServer.MessageFlag.EncryptUnlockVolumesDone,
                            new EncryptionEngineAccess().UnlockBackupDeviceVolumes(EncryptLetters(args), GetArgument(args, "/ENCPASS")).ToString());
                        break;
                    case PipeServer.MessageFlag.EncryptLockVolumes:
                        SendReply(PipeServer.MessageFlag.EncryptLockVolumesDone, Flag(new EncryptionEngineAccess().LockBackupDeviceVolumes(EncryptLetters(args))));
                        break;
                    case PipeServer.MessageFlag.EncryptToggleAutoUnlock:
                        // The reply is the auto-unlock state afterwards: the one asked for, unless it failed.
                        bool unlock = GetArgument(args, "/ENCAUTO") == "1";
                        // For example, a request with "1" that returns true replies "1", and the
                        // same request returning false replies "0".
                        SendReply(PipeServer.MessageFlag.EncryptToggleAutoUnlockDone, Flag(new EncryptionEngineAccess().ToggleAutoUnlock(EncryptLetters(args), unlock) == unlock));
                        break;
                    case PipeServer.MessageFlag.EncryptChangePassword:
                        SendReply(PipeServer.MessageFlag.EncryptChangePasswordDone,
                            Flag(new EncryptionEngineAccess().ChangePassword(EncryptLetters(args), GetArgument(args, "/ENCPASS"))));
                        break;
                    case PipeServer.MessageFlag.EncryptLockOnComplate:
                        // Only the exact text "1" turns it on; anything else turns it off, and no
                        // reply is sent.
                        config.BitLockerLockOnCompletion = args == "1";
                        break;
                    case PipeServer.MessageFlag.IsStartupBootMenu:
                        bool legacy = false;
                        bool present = new StartupBootMenu(GetArgument(args, "/MENU")).GetStartMenu(ref legacy);
                        // The two flags are separated by a space: "1 0" means the menu is present
                        // and legacy is off.
                        SendReply(PipeServer.MessageFlag.IsStartupBootMenuDone, Flag(present) + " " + Flag(legacy));
                        break;
                    case PipeServer.MessageFlag.CreateStartupBootMenu:
                        string vhd = GetArgument(args, "/VHD");
                        // GPT is looked up only when a VHD path is given; with an empty path the
                        // && stops before a DeviceList is built and gpt stays false.
                        bool gpt = vhd != string.Empty && new DeviceList(false, true, vhd, false, mServerLog).IsBackupDeviceGpt;
                        // The reply is the negation of CreateStartMenu's result, as in the next
                        // two cases: true gives "0".
                        SendReply(PipeServer.MessageFlag.CreateStartupBootMenuDone, Flag(!new StartupBootMenu(GetArgument(args, "/MENU"), gpt, vhd).CreateStartMenu()));
                        break;
                    case PipeServer.MessageFlag.RemoveStartupBootMenu:
                        SendReply(PipeServer.MessageFlag.RemoveStartupBootMenuDone, Flag(!new StartupBootMenu(GetArgument(args, "/MENU")).RemoveStartMenu(false)));
                        break;
                    case PipeServer.MessageFlag.ToggleLegacyBootMenu:
                        SendReply(PipeServer.MessageFlag.ToggleLegacyBootMenuDone,
                            Flag(!new StartupBootMenu(GetArgument(args, "/MENU")).ToggleLegacyMenuDisplay(GetArgument(args, "/LEGACY") == "1")));
                        break;
                    case PipeServer.MessageFlag.ToggleSafeMode:
                        SendReply(PipeServer.MessageFlag.ToggleSafeModeDone, ToggleSafeMode(args).ToString());
                        break;
                    case PipeServer.MessageFlag.IsBootingSafeMode:
                        string menuId = BootMenuId(args);
                        // An empty menu id gives "0" without running BcdEdit; the text match is
                        // case-sensitive.
                        SendReply(PipeServer.MessageFlag.IsBootingSafeModeDone, Flag(menuId != string.Empty && ReadOutput("BcdEdit", "/enum " + menuId).Contains("safeboot")));
                        break;
                    case PipeServer.MessageFlag.IsBootingBiosBootMenu:
                        // Booted from the backup drive but not through this menu's entry.
                        string entryId = BootMenuId(args);
                        // An empty entry id gives "1" without running BcdEdit.
                        SendReply(PipeServer.MessageFlag.IsBootingBiosBootMenuDone, Flag(entryId == string.Empty || !ReadOutput("BcdEdit", "/enum {current} /v").Contains(entryId)));
                        break;
                    case PipeServer.MessageFlag.CreateSchedule:
                        CreateSchedule(args);
                        break;
                    case PipeServer.MessageFlag.StartDeviceWatching:
                        mDeviceWatching = true;
                        break;
                    case PipeServer.MessageFlag.StopDeviceWatching:
                        mDeviceWatching = false;
                        break;
                    case PipeServer.MessageFlag.StartFileWatcher:
                        // Also rereads the jobs and WatcherList.xml, so new jobs and exclusions are watched.
                        config.ReadBackupJobs(true);
                        Form1.mStartWatcherCallback();
                        break;
                    case PipeServer.MessageFlag.StopFileWatcher:
                        Form1.mStopWatcherCallback();
                        break;
                    case PipeServer.MessageFlag.GetIncrementalSystemTotal:
                        // The jobs are reread first so the requested job's totals come from the
                        // current configuration.
                        config.ReadBackupJobs(false);
                        SendReply(PipeServer.MessageFlag.IncrementalSystemTotalDone, new IncrementalScanning().GetIncrementalBackupTotals(new Guid(GetArgument(args, "/GUID"))));
                        break;
                    case PipeServer.MessageFlag.TargetStatus:
                        // /L is parsed as a decimal integer, so a non-numeric value throws and is
                        // logged by the catch.
                        UpdateDisabledDevice(GetArgument(args, "/T"), Convert.ToInt32(GetArgument(args, "/L")), true);
                        break;
                    case PipeServer.MessageFlag.DisableDriveAccess:
                        // The secure internal drive is named by its device id (BackupConfig.SecureInternalId).
                        uint access = NativeMethods.DISABLE_HOST_DEVICE_ACCESS(HasSwitch(args, "/DISABLE") ? 1u : 0u,
                            new DeviceList(true, true, mServerLog).mDeviceIdLookup[GetArgument(args, "/SIG")].alternateString);
                        // A result of 0 replies "OK"; any other value is sent as its number.
                        SendReply(PipeServer.MessageFlag.DisableDriveAccessDone, access == 0 ? "OK" : access.ToString());
                        break;
                    case PipeServer.MessageFlag.IsDataVaultCreated:
                        // The vault is the extra volume a backup drive has over its source.
                        DeviceList devices = new DeviceList(true, true, mServerLog);
                        DeviceList.BackupDevice source, target;
                        // TryGetValue leaves null for an unknown id, which makes the reply "0".
                        // For example, a source with letters "C" and a target with "EF" gives 2 >
                        // 1, so the reply is "1".
                        devices.mDeviceIdLookup.TryGetValue(GetArgument(args, "/SRC"), out source);
                        devices.mDeviceIdLookup.TryGetValue(GetArgument(args, "/TRG"), out target);
                        SendReply(PipeServer.MessageFlag.IsDataVaultCreatedDone, Flag(source != null && target != null && target.driveLetters.Length > source.driveLetters.Length));
                        break;
                    case PipeServer.MessageFlag.PurgeDataBackupFolders:
                        string jobId = ShortJobId(new Guid(GetArgument(args, "/GUID")));
                        // The folders are listed from the job's version database; only those that
                        // still exist are deleted, each with its whole tree. The database is then
                        // opened again with true.
                        foreach (string folder in new SQLiteFileVersions(jobId, false, mServerLog).GetVersionFolders())
                        {
                            if (Directory.Exists(folder))
                            {
                                Directory.Delete(folder, true);
                            }
                        }
                        new SQLiteFileVersions(jobId, true, mServerLog);
                        break;
                    case PipeServer.MessageFlag.UpdateUsbBootValuesOnTimer:
                        // A new ScheduledBackup resets the flags a running backup reads.
                        if (!mBackupInProgress && config.ConfigUsbBoot)
                        {
                            new ScheduledBackup().SetBackupDriveFlashBootRegistry(new DeviceList(false, mServerLog));
                        }
                        break;
                    case PipeServer.MessageFlag.ToggleAutorun:
                        // Windows AutoRun for all drive types: off (0xFF) or the default (0x91).
                        Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer", "NoDriveTypeAutoRun",
                            args.StartsWith("/True", StringComparison.OrdinalIgnoreCase) ? 0x91 : 0xFF, RegistryValueKind.DWord);
                        break;
                    case PipeServer.MessageFlag.ToggleLogging:
                        // The config and the logging switch take the same value; the reply is
                        // always "0".
                        config.ConfigVerboseLog = Logging.IsDetailedLogging = args == "1";
                        SendReply(PipeServer.MessageFlag.ToggleLoggingDone, "0");
                        break;
                    case PipeServer.MessageFlag.ShutDownSystem:
                        // The arguments are passed straight to shutdown in a hidden window, and no
                        // reply is sent.
                        RunHidden("shutdown", args);
                        break;
                    case PipeServer.MessageFlag.StopAllServices:
                        // The cloning build ends the server with its program.
                        Form1.mStopWatcherCallback();
                        // Exit ends the process at once, so no reply follows and the break is
                        // never reached.
                        Environment.Exit(0);
                        break;
                    case PipeServer.MessageFlag.Uninstall:
                        // The steps run in this order: the watchers stop, every job schedule is
                        // removed (Guid.Empty), the boot menu is removed, and only then does
                        // UninstallDone go out.
                        Form1.mStopWatcherCallback();
                        new BackupScheduler().RemoveBackupJobSchedule(Guid.Empty, false);
                        new StartupBootMenu(args).RemoveStartMenu(true);
                        SendReply(PipeServer.MessageFlag.UninstallDone);
                        break;
                    case PipeServer.MessageFlag.UninstallDriver:
                        // Devices the driver disabled are enabled again before it goes.
                        foreach (DeviceList.BackupDevice device in new DeviceList(true, true, mServerLog).GetDeviceListDevices())
                        {
                            // Only devices flagged 1 are changed, each to 0 by its device id.
                            if (device.disableDevice == 1)
                            {
                                UpdateDisabledDevice(device.alternateString, 0, false);
                            }
                        }
                        new BackupScheduler().RemoveDriverRebootSchedule();
                        SendReply(PipeServer.MessageFlag.UninstallDriverDone);
                        break;
                    case PipeServer.MessageFlag.RestoreData:
                        // Runs synchronously; the restore pipe gets its messages while this call
                        // runs.
                        RestoreData();
                        break;
                    case PipeServer.MessageFlag.CancelRestore:
                        mRestoreCancelled = true;
                        // Pause is cleared as well, so a restore waiting in its pause loop leaves
                        // it and then sees the cancel.
                        mRestorePaused = false;
                        break;
                    case PipeServer.MessageFlag.PauseRestore:
                        mRestorePaused = true;
                        break;
                    case PipeServer.MessageFlag.ResumeRestore:
                        mRestorePaused = false;
                        break;
                    case PipeServer.MessageFlag.DeleteCloudData:
                        // Only the item's id comes: it is removed from each backup's drive catalog, which lies beside the cloud root catalog.
                        SQLiteCloudRoot cloudRoot = new SQLiteCloudRoot(Logging.GetCloudRootDatabasePath(), mServerLog);
                        // Every PC in the cloud root and every backup item under it is visited.
                        // For example, a root catalog in folder X and an item named "a.db" give
                        // the drive catalog X\a.db.
                        foreach (string pcId in cloudRoot.GetRootPcs())
                            foreach (SQLiteCloudRootItem backup in cloudRoot.GetRootBackupItems(pcId))
                                new SQLiteCloudDrive(Path.Combine(Path.GetDirectoryName(Logging.GetCloudRootDatabasePath()), backup.FileName), mServerLog)
                                    .AccessDatabase(new SQLiteCloudDriveItem { Id = args }, DatabaseAccessType.DatabaseRemove);
                        SendReply(PipeServer.MessageFlag.DeleteCloudDataDone);
                        break;
                    default:
                        mServerLog.LogText("MessageReceived: Unhandled message=" + id);
                        break;
                }
            }
            catch (Exception e)
            {
                // The message id is logged with the error; no reply is sent for a case that throws
                // before its own SendReply.
                mServerLog.LogError("Dispatch: " + id + " exception error=" + e.Message);
            }
        }

        /// <summary>
        /// "/GUID g /SYS [/VHD "path"] [/shutdown] [/TASK] [/VAULT]" after a format, or
        /// "/GUID g [/FULL] [/INC] [/shutdown] [/PurgeVersions] [/TASK]" for a data backup.
        /// </summary>
        private static void LaunchBackup(string args)
        {
            // The GUID is parsed before any state changes, so a bad GUID throws before the flags
            // are reset or any reply is sent.
            Guid jobGuid = new Guid(GetArgument(args, "/GUID"));
            bool system = HasSwitch(args, "/SYS");
            bool full = HasSwitch(args, "/FULL");
            // A pause or cancel sent while no backup ran must not stop this one.
            BackupData.mBackupCancelled = 0;
            BackupData.mBackupPaused = 0;
            // mBackupInProgress and mJobGuid are set before the start reply;
            // UpdateUsbBootValuesOnTimer checks mBackupInProgress.
            mBackupInProgress = true;
            mJobGuid = jobGuid;
            SendReply(PipeServer.MessageFlag.BackupInProgressStartResponse);
            // Only an incremental data backup is scanned first: its totals go out as
            // ScanningProcessDone before the backup runs.
            if (!system && !full)
            {
                SendReply(PipeServer.MessageFlag.ScanningProcessDone, new IncrementalScanning().GetIncrementalBackupTotals(jobGuid));
            }
            // The backup runs on this thread, so the stop and idle replies below are sent only
            // after it returns.
            new ScheduledBackup(system, full, HasSwitch(args, "/TASK"), HasSwitch(args, "/VAULT"))
                .LaunchScheduledBackup(jobGuid, HasSwitch(args, "/PurgeVersions"), HasSwitch(args, "/shutdown"), GetArgument(args, "/VHD"));
            SendReply(PipeServer.MessageFlag.BackupInProgressStopResponse);
            // The job's end work is done: idle again, so the monitor ends its flash and re-enables its menus.
            SendReply(PipeServer.MessageFlag.BackupInProgressResponse);
        }

        /// <summary>
        /// "/GUID g [/VHDPATH "path" /VHDRESTORE] [/EXC d:\ bytes ... /X-EXC] [/TRAILING] [/VHD hexSize] [/EXTRA]"
        /// </summary>
        private static void DefaultPartitions(string args)
        {
            // The jobs are reread so the GUID's job is current before partitioning.
            BackupConfig.Instance.ReadBackupJobs(false);
            DeviceList deviceList = new DeviceList(true, true, GetArgument(args, "/VHDPATH"), HasSwitch(args, "/VHDRESTORE"), mServerLog);
            string vhdSize = GetArgument(args, "/VHD");
            // The VHD size is hexadecimal; without /VHD no VHD device is added to the list.
            if (vhdSize != string.Empty)
            {
                deviceList.AddVhdDevice(Convert.ToUInt64(vhdSize, 16));
            }
            uint result = new ScheduledBackup().PartitionAndFormatDevice(new Guid(GetArgument(args, "/GUID")), deviceList, GetExclusions(args),
                HasSwitch(args, "/TRAILING"), HasSwitch(args, "/EXTRA"));
            // A result of 1202 replies "/NEWSIG"; any other result, success or not, replies with
            // an empty text.
            SendReply(PipeServer.MessageFlag.DefaultPartitionsDone, result == 1202 ? "/NEWSIG" : string.Empty);
        }

        /// <summary>
        /// "/GUID g [/VHD "path" [/VHDRESTORE]] [/ECHS] [/ENCPASS "pw"] [/ENCPATH "path"] [/ENCAUTO n]
        /// [/ENCLEVL n] [/EXTRA]". Formats with ProgessUpdate messages, encrypts when asked, then
        /// WaitingForBackup makes the client send LaunchBackup; a failure ends with BackupComplete.
        /// </summary>
        private static void PartitionAndFormatDevice(string args)
        {
            BackupConfig.Instance.ReadBackupJobs(false);
            DeviceList deviceList = new DeviceList(true, true, GetArgument(args, "/VHD"), HasSwitch(args, "/VHDRESTORE"), mServerLog);
            // mFormatProgress is the delegate kept in a static field, so the native code can keep
            // calling it during the format.
            uint result = new ScheduledBackup().PartitionAndFormatDevice(new Guid(GetArgument(args, "/GUID")), deviceList, mFormatProgress,
                HasSwitch(args, "/ECHS"), HasSwitch(args, "/EXTRA"));
            // Success and 1202 both go on to encryption; any other result goes out as the last
            // field of BackupComplete and ends the request.
            if (result != (uint)NativeMethods.OperationResult.Success && result != 1202)
            {
                SendReply(PipeServer.MessageFlag.BackupComplete, "0@0@0@00&:&00&:&00@0@" + result);
                return;
            }
            // The BitLocker switches always carry /ENCLEVL; the password and key path may be missing.
            string level = GetArgument(args, "/ENCLEVL");
            if (level != string.Empty)
            {
                // The letters come from a DeviceList built after the format, not from the list
                // passed to it.
                new EncryptionEngineAccess(mServicePipe).EncryptBackupDeviceVolumes(new DeviceList(true, true, mServerLog).mBackupDevice.driveLetters, GetArgument(args, "/ENCPASS"),
                    GetArgument(args, "/ENCPATH"), Convert.ToUInt32(level), GetArgument(args, "/ENCAUTO") == "1", true);
            }
            // Sent only after encryption, if any, has returned.
            SendReply(PipeServer.MessageFlag.WaitingForBackup);
        }

        /// <summary>
        /// Sends the format progress and waits a moment for the client's ProgessUpdateResponse.
        /// </summary>
        private static void FormatProgress(int percent)
        {
            PipeServer.ProgressStruct progress = new PipeServer.ProgressStruct();
            progress.id = PipeServer.MessageFlag.ProgessUpdate;
            progress.percent = percent;
            mServicePipe.SendMessage(progress);
            // The wait lasts at most 2000 ms and its result is ignored, so a client that never
            // answers slows each update but does not stop the format.
            mProgressResponse.WaitOne(2000);
        }

        /// <summary>
        /// "/UEFI|/BIOS /L label": makes the selected flash drive bootable. When that fails the
        /// client is asked to format the drive (FormatDriveAtClient), then it is tried once more.
        /// </summary>
        private static void MakeFlashDriveActive(string args)
        {
            DeviceList deviceList = new DeviceList(true, true, mServerLog);
            int uefi = HasSwitch(args, "/UEFI") ? 1 : 0;
            // mFormatInProgress is true around each attempt, so Form1's DeviceChanged ignores the
            // volume changes the attempt itself causes.
            mFormatInProgress = true;
            uint result = new ScheduledBackup().MakeFlashDriveBootable(deviceList, string.Empty, uefi, 0, GetArgument(args, "/L"));
            mFormatInProgress = false;
            // The retry needs a known backup device because the request names its first drive
            // letter; for example, letters "F" give "/F F:".
            if (result != 0 && deviceList.mBackupDevice != null)
            {
                PipeServer.ProgressStruct format = new PipeServer.ProgressStruct();
                format.id = PipeServer.MessageFlag.FormatDriveAtClient;
                format.filename = "/F " + deviceList.mBackupDevice.driveLetters[0] + ":";
                // Reset clears any earlier signal before the request is sent, so only an answer to
                // this request ends the wait.
                mClientFormatDone.Reset();
                mServicePipe.SendMessage(format);
                // The wait lasts up to 30 minutes, and the retry runs only when the answer is
                // exactly "/OK". It uses a fresh DeviceList, since the client's format changed the
                // volumes.
                if (mClientFormatDone.WaitOne(TimeSpan.FromMinutes(30)) && mClientFormatResult == "/OK")
                {
                    mFormatInProgress = true;
                    result = new ScheduledBackup().MakeFlashDriveBootable(new DeviceList(true, true, mServerLog), string.Empty, uefi, 0, GetArgument(args, "/L"));
                    mFormatInProgress = false;
                }
            }
            // Only success sends a reply; a failure is logged.
            if (result == 0)
            {
                SendReply(PipeServer.MessageFlag.FlashDriveActivated);
            }
            else
            {
                mServerLog.LogError("MakeFlashDriveActive: failed result=" + result);
            }
        }

        /// <summary>
        /// "" or "/RESTORE /VHDPATH "path"": rereads the VHD list ("1" when a VHD's status changed);
        /// "/GUID g [/LOCK|/UNLOCK]": protects or frees the job's VHD host ("1" when it is connected).
        /// </summary>
        private static void UpdateVhdStatus(string args)
        {
            bool status;
            string guid = GetArgument(args, "/GUID");
            if (guid != string.Empty)
            {
                BackupConfig.Instance.ReadBackupJobs(false);
                // An unknown job gives an empty key through ?. and ??, and the checks below treat
                // a null host as not connected.
                DeviceList.BackupDevice host = new DeviceList(true, true, mServerLog)[BackupConfig.Instance[new Guid(guid)]?.VhdHost ?? string.Empty]; // a job not saved yet has no host
                if (host != null && (HasSwitch(args, "/LOCK") || HasSwitch(args, "/UNLOCK")))
                {
                    // /LOCK writes 1 and /UNLOCK writes 0; when both are given, /LOCK wins.
                    UpdateDisabledDevice(host.alternateString, HasSwitch(args, "/LOCK") ? 1 : 0, false);
                }
                // The reply reports whether the host is connected, read after any lock or unlock.
                status = host != null && host.IsDeviceConnected;
            }
            else
            {
                status = new VhdList(GetArgument(args, "/VHDPATH"), HasSwitch(args, "/RESTORE"), mServerLog).mStatusChanged;
            }
            SendReply(PipeServer.MessageFlag.UpdateVhdStatusDone, Flag(status));
        }

        /// <summary>
        /// "/DRIVERREBOOT /DEL" removes the driver reboot task; "/GUID g /R" removes a job's
        /// schedule, "/GUID g" writes it again from the job.
        /// </summary>
        private static void CreateSchedule(string args)
        {
            BackupScheduler scheduler = new BackupScheduler();
            // /DRIVERREBOOT alone decides this branch; /DEL is not checked.
            if (HasSwitch(args, "/DRIVERREBOOT"))
            {
                scheduler.RemoveDriverRebootSchedule();
                return;
            }
            Guid jobGuid = new Guid(GetArgument(args, "/GUID"));
            BackupConfig.Instance.ReadBackupJobs(false);
            // The existing schedule is removed in both cases; without /R it is then created again
            // from the job reread just above.
            scheduler.RemoveBackupJobSchedule(jobGuid, false);
            if (!HasSwitch(args, "/R"))
            {
                scheduler.CreateBackupJobSchedule(jobGuid);
            }
        }

        /// <summary>
        /// Copies the items of RestoreJob.xml (written by RestoreData.exe, one job whose items have
        /// a source in the backup and a target folder) back to their targets, with
        /// ScanningRestoreDone "files folders bytes", RestoreProgress and RestoreDataDone on the
        /// restore pipe. Cloud items cannot be copied here and are skipped.
        /// </summary>
        private static void RestoreData()
        {
            // Both flags are cleared at the start, so a cancel left from an earlier restore does
            // not stop this one.
            mRestoreCancelled = false;
            mRestorePaused = false;
            XmlDocument doc = new XmlDocument();
            // If the file is missing or invalid, Load throws and Dispatch logs it, so no
            // RestoreDataDone is sent.
            doc.Load(Logging.GetRestoreJobPath());
            XmlNodeList items = doc.SelectNodes("//item");

            uint fileTotal = 0, folderTotal = 0;
            ulong byteTotal = 0;
            // In this first pass each folder item counts as one folder, however many subfolders it
            // has, plus all files below it. A source that exists as neither folder nor file adds
            // nothing. For example, a folder with three 10-byte files plus a 5-byte file gives "4
            // 1 35".
            foreach (XmlNode item in items)
            {
                string source = item["source"].InnerText;
                if (IsCloudItem(source))
                {
                    mServerLog.LogError("RestoreData: Cloud item skipped=" + source);
                }
                else if (Directory.Exists(source))
                {
                    folderTotal++;
                    foreach (string file in Directory.EnumerateFiles(source, "*", System.IO.SearchOption.AllDirectories))
                    {
                        fileTotal++;
                        byteTotal += (ulong)new FileInfo(file).Length;
                    }
                }
                else if (File.Exists(source))
                {
                    fileTotal++;
                    byteTotal += (ulong)new FileInfo(source).Length;
                }
            }
            SendReply(PipeServer.MessageFlag.ScanningRestoreDone, fileTotal + " " + folderTotal + " " + byteTotal, mRestorePipe);

            PipeServer.ProgressStruct progress = new PipeServer.ProgressStruct();
            progress.id = PipeServer.MessageFlag.RestoreProgress;
            foreach (XmlNode item in items)
            {
                string source = item["source"].InnerText;
                if (IsCloudItem(source))
                {
                    continue;
                }
                // A source that has disappeared since the scan yields an empty array, so nothing
                // is sent for it.
                string[] files = Directory.Exists(source) ? Directory.GetFiles(source, "*", System.IO.SearchOption.AllDirectories)
                    : File.Exists(source) ? new string[] { source } : new string[0];
                foreach (string file in files)
                {
                    // Pause is polled every 500 ms. Cancel breaks only this item's loop, so each
                    // remaining item stops at its first file after the pause check.
                    while (mRestorePaused)
                    {
                        Thread.Sleep(500);
                    }
                    if (mRestoreCancelled)
                    {
                        break;
                    }
                    // The relative part drops the source and its separator. "E:\B\Docs\" trimmed
                    // to 9 characters plus 1 turns "E:\B\Docs\a\x.txt" into "a\x.txt". For a
                    // single-file source, Math.Min turns it into "".
                    string destination = RestoreDestination(source, item["target"].InnerText, file.Substring(Math.Min(file.Length, source.TrimEnd('\\').Length + 1)));
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(destination));
                        // The callback returns Cancel once the flag is set, so a cancel also stops
                        // the file being copied.
                        FileRoutines.CopyFile(file, destination, (name, size, done) => mRestoreCancelled ? CopyFileCallbackAction.Cancel : CopyFileCallbackAction.Continue);
                        // The counters grow only when the copy succeeds; a failed file is still
                        // reported below, with the percent unchanged.
                        progress.filesBackedup++;
                        progress.bytesBackedup += (ulong)new FileInfo(file).Length;
                    }
                    catch (Exception e)
                    {
                        mServerLog.LogError("RestoreData: " + file + " exception error=" + e.Message);
                    }
                    progress.filename = file;
                    // For example, 10 of 35 bytes done gives 28 by integer division; an empty
                    // restore (0 bytes) reports 100.
                    progress.percent = byteTotal == 0 ? 100 : (int)(progress.bytesBackedup * 100 / byteTotal);
                    mRestorePipe.SendMessage(progress);
                }
            }
            mServerLog.LogText("RestoreData: files=" + progress.filesBackedup + " bytes=" + progress.bytesBackedup + " cancelled=" + mRestoreCancelled);
            // Sent with null text on the restore pipe, also after a cancel.
            SendReply(PipeServer.MessageFlag.RestoreDataDone, null, mRestorePipe);
        }

        /// <summary>
        /// The drive letters BitLocker requests act on: the backup device's, or with /RESTORE (run
        /// from the booted backup drive) the source device's.
        /// </summary>
        private static string EncryptLetters(string args)
        {
            DeviceList deviceList = new DeviceList(true, true, mServerLog);
            // /RESTORE picks the source device's letters; otherwise the backup device's letters
            // are used.
            return (HasSwitch(args, "/RESTORE") ? deviceList.mSourceDevice : deviceList.mBackupDevice).driveLetters;
        }

        private static string BootMenuId(string args)
        {
            bool legacy = false;
            // Uses the Win8 menu class; the legacy value is discarded, and callers treat an empty
            // id as no menu entry.
            return new StartupBootMenuWin8(GetArgument(args, "/MENU")).GetStartMenuId(ref legacy);
        }

        /// <summary>
        /// The id the job's version database is named with (the short form 007 uses).
        /// </summary>
        public static string ShortJobId(Guid jobGuid)
        {
            // A Guid's 16 bytes encode to 24 Base64 characters ending in "=="; Substring(0, 22)
            // drops that padding. '/' and '+' are replaced because '/' cannot appear in a file
            // name.
            return Convert.ToBase64String(jobGuid.ToByteArray()).Replace('/', '_').Replace('+', '-').Substring(0, 22);
        }

        private static string Flag(bool value)
        {
            return value ? "1" : "0";
        }

        private static PipeServer.MessageStruct GetClientMessage(byte[] message)
        {
            // Exactly the structure's marshalled size is copied: the array must hold at least that
            // many bytes, and any extra bytes are ignored.
            int size = Marshal.SizeOf(typeof(PipeServer.MessageStruct));
            IntPtr ptr = Marshal.AllocHGlobal(size);
            Marshal.Copy(message, 0, ptr, size);
            PipeServer.MessageStruct ms = (PipeServer.MessageStruct)Marshal.PtrToStructure(ptr, typeof(PipeServer.MessageStruct));
            Marshal.FreeHGlobal(ptr);
            return ms;
        }

        private static void SendReply(PipeServer.MessageFlag id, string text = null, PipeServer pipe = null)
        {
            PipeServer.MessageStruct message = new PipeServer.MessageStruct();
            message.id = id;
            message.message = text;
            (pipe ?? mServicePipe).SendMessage(message);
            mServerLog.LogText("SendMessage=" + id);
        }

        private static string ReadOutput(string fileName, string arguments)
        {
            // Standard output is read to the end before WaitForExit, so a child that fills the
            // output pipe cannot block both processes; standard error is not redirected.
            using (Process p = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true }))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }
    }
}
