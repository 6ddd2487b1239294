using System;

namespace BackupSettings
{
    /// <summary>
    /// The values of MainWindowBindingSettings.IsDoneButton, i.e. what the Next button does.
    /// </summary>
    public enum DoneButtonType
    {
        /// <summary>Next: the normal route of the wizard.</summary>
        ReturnToProduct = 0,
        /// <summary>Done: back to the job list.</summary>
        DoneButton = 1,
        /// <summary>Done on the results page: closes the program.</summary>
        CloseButton = 2,
        /// <summary>Done while editing a job: skips the schedule and returns to the job list.</summary>
        ViewScheduleButton = 3
    }

    /// <summary>
    /// The AOS skin's workflow steps (see ChangeAOSTabConfiguration).
    /// </summary>
    public enum WorkFlowAOS
    {
        BootTarget = 1,
        Confirm = 2
    }

    /// <summary>
    /// MainWindow.mFullBackup; 0 while no backup was launched.
    /// </summary>
    public enum BackupMode
    {
        BackupFull = 1,
        BackupDifferential = 2
    }

    /// <summary>
    /// BackupJobs.BackupCreationStatus: 1 for a job just created or edited.
    /// </summary>
    public enum BackupCreationStatus
    {
        OnGoing = 1,
        DelayedBackup = 2
    }

    /// <summary>
    /// The scheduler's backup type; FullBackup jobs always run full, so the time selector hides
    /// the full/incremental choice, and DataBackup labels the full choice "Full-Data Backup".
    /// </summary>
    public enum BackupType
    {
        SystemBackup = 0,
        FullBackup = 1,
        DataBackup = 2
    }

    /// <summary>
    /// The 22-character URL-safe base64 form of a Guid.
    /// </summary>
    public struct ShortGuid
    {
        private readonly string mValue;

        public ShortGuid(Guid guid)
        {
            mValue = Convert.ToBase64String(guid.ToByteArray()).Replace("/", "_").Replace("+", "-").Substring(0, 22);
        }

        public static implicit operator ShortGuid(Guid guid)
        {
            return new ShortGuid(guid);
        }

        public override string ToString()
        {
            return mValue;
        }
    }
}
