/*
 * Plain holder for one backup schedule: name, schedule type, full-backup bit mask and trigger
 * values.
 */
using BackupUtilities;

namespace BackupSettings.Model
{
    public class BackupSchedule
    {
        public string name = null;
        public BackupConfig.JobScheduleType type;
        public ulong fullBackupMask = 0;
        public int triggerCount = 0;
        public int[] triggers = null;
    }
}
