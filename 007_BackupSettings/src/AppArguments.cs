using System;
using System.Windows;

using static BackupUtilities.NativeMethods;
using Microsoft.Win32;
using Shared;

namespace BackupSettings
{
    //---- Enumerators --------------------------------------------------------------
    /// <summary>Enumerators that specify which set of Pages to display in the DeviceListPopup</summary>
    public enum DeviceListDisplay
    {
        /// <summary>Display removable devices for Backup operations</summary>
        ShowSourceDevice,
        /// <summary>Display removable devices for Restore operations</summary>
        ShowTargetDevice,
        /// <summary>Display removable Flash drives for BCD Operations</summary>
        ShowFlashDevice,
        /// <summary>The source drive stays out of the list (targets only)</summary>
        ExcludeSource = ShowTargetDevice,
        /// <summary>The source drive is listed too</summary>
        IncludeSource = ShowSourceDevice,
    }

    /// <summary>
    /// Bit values that can be combined. 0x4000 and 0x8000 are unassigned. MaxAll sets every bit.
    /// </summary>
    [FlagsAttribute]
    public enum AppArgumentType : uint
    {
        None = 0x00,
        LicenseOk = 0x01,
        JobGuid = 0x02,
        ScheduledBackup = 0x04,
        // ignore the changes page and do a full data backup
        FullDataBackup = 0x08,
        MonthlyFullSys = 0x10,
        PerformRestore = 0x20,
        LoadVhdPage = 0x40,
        VhdRestore = 0x80,
        LoadJobEditor = 0x100,
        // set the shutdown options for the scheduled backup job
        SetShutdownOpt = 0x200,
        /// <summary>
        /// 1024 determines if we are in winre context
        /// </summary>
        WinPeAccess = 0x400,
        FullSysBackup = 0x800,
        // performs a scheduled backup after a delay
        DelayedScheduledBackup = 0x1000,
        // sets the driver reboot option
        DriverReboot = 0x2000,
        /// <summary>
        /// Breaks the run of consecutive bits, so code must not assume the flags are contiguous.
        /// </summary>
        PurgeVersionsOpt = 0x10000,
        MaxAll = 0xFFFFFFFF
    }

    //---- Enumeration ---------------------------------------------------------------
    /// <summary>Holds enumerations that represent the page type to be displayed in the Shell</summary>
    public enum UiPage
    {
        /// <summary>
        /// Nothing in the enum fixes any values. A member's number follows from its position, so
        /// inserting or reordering members changes the numbers of those after it.
        /// </summary>
        InstallPage,
        IntroductionPage,
        SystemOrVhdPage,
        BootTargetPage,
        VhdManagerPage,
        VhdRestorePage,
        LaunchOptionsPage,
        SchedulerPage,
        FormatterPage,
        CloudResultsPage,
        ConfirmPage,
        BackupInProgressPage,
        BackupResultsPage,
        ReduceTransferPage,
        BackupJobListPage,
        EncryptionPage,
        FullSystemSchedulerPage,
        SysDataBackupPage,
        DriveSelectPage = BootTargetPage
    }

}
