using BackupSettings.Model;

namespace BackupSettings.DataAccess
{
    /// <summary>
    /// The part of DeviceRepository for the programs that read the backup jobs (007, 017).
    /// </summary>
    public partial class DeviceRepository
    {
        /// <summary>
        /// Gives the job items stored by partition signature ("0x1234ABCD-1\Backups") the drive
        /// letter the partition has now ("E:\Backups"); the letter is lower case while the device is
        /// not connected. Drive-letter and network targets stay as they are.
        /// </summary>
        public void ConvertJobItemsFromStringsToLetters()
        {
            foreach (BackupJobs job in BackupJobRepository.Instance.mJobs)
            {
                if (job.IsCloudBackup)
                {
                    continue;
                }

                foreach (BackupJobItem item in job.JobItems)
                {
                    if (string.IsNullOrEmpty(item.TargetPath) || item.IsTargetNormalized)
                    {
                        continue;
                    }

                    int slash = item.TargetPath.IndexOf('\\');
                    string partition = slash == -1 ? item.TargetPath : item.TargetPath.Substring(0, slash);
                    if (!mDriveLetterLookup.ContainsKey(partition))
                    {
                        mAppLog.LogError("ConvertJobItemsFromStringsToLetters: Can't find -> " + item.TargetPath);
                        continue;
                    }

                    string deviceSig = partition.Substring(0, partition.LastIndexOf('-'));
                    bool connected = mAllDeviceSigLookup.ContainsKey(deviceSig) && mAllDeviceSigLookup[deviceSig].IsDeviceConnected;
                    char letter = connected ? mDriveLetterLookup[partition] : char.ToLower(mDriveLetterLookup[partition]);
                    item.TargetPath = letter + ":" + (slash == -1 ? "\\" : item.TargetPath.Substring(slash));
                }
            }
        }
    }
}
