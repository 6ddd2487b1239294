using System;

namespace FlashDriveInstaller
{
    /// <summary>
    /// Options passed to the program on start.
    /// </summary>
    [Flags]
    public enum AppArgumentType
    {
        /// <summary>
        /// The values are single bits, so several options can be combined with '|' and tested with
        /// HasFlag.
        /// </summary>
        None = 0,
        LicenseOk = 1,
        JobGuid = 2,
        ScheduledBackup = 4,
        FullDataBackup = 8,
        MonthlyFullSys = 16,
        PerformRestore = 32,
        LoadVhdPage = 64,
        LoadJobEditor = 128,
        SetShutdownOpt = 256,
        WinPeAccess = 512,
        FullSysBackupWithEdit = 1024,
        DelayedScheduledBackup = 2048,
        /// <summary>
        /// MaxAll has the low 16 bits set, so it covers every option defined above as well as four
        /// bits that no option uses.
        /// </summary>
        MaxAll = 65535,
    }

    /// <summary>
    /// Which devices a device list shows.
    /// </summary>
    public enum DeviceListDisplay
    {
        /// <summary>
        /// The numeric values are explicit, so code that stores or compares these as integers
        /// depends on them staying fixed.
        /// </summary>
        ShowSourceDevice = 0,
        ShowTargetDevice = 1,
        ShowFlashDevice = 2,
    }

    /// <summary>
    /// Pages of the installer.
    /// </summary>
    public enum UiPage
    {
        /// <summary>
        /// The values follow the order in which the pages appear.
        /// </summary>
        InstallPage = 0,
        FlashDrivePage = 1,
        ProgressPage = 2,
        ResultsPage = 3,
    }
}
