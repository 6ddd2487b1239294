using BackupSettings.Model;
using Xunit;

namespace BackupSuite.Tests
{
    public class BackupSettingsTests
    {
        private static BackupJobs JobWithTargets(params string[] targets)
        {
            BackupJobs job = new BackupJobs();
            foreach (string target in targets)
            {
                job.JobItems.Add(BackupJobItem.CreateJobItem(@"C:\Data\*.*", target, 0, 0));
            }
            return job;
        }

        [Fact]
        public void EachJobBrowserTabIsATargetWithoutTheSourceLetterFolder()
        {
            BackupJobs job = JobWithTargets(@"E:\Backups\240101-1200@~1\C", @"E:\Backups\240101-1200@~1\D", @"F:\C");

            Assert.Equal(new[] { @"E:\Backups\240101-1200@~1", @"F:\" }, job.mUniqueTargets);
        }

        [Fact]
        public void ClearingTheInitialBackupMakesTheNextBackupFull()
        {
            BackupJobs job = new BackupJobs { LastBackupDate = "2024-01-01 12:00:00" };
            Assert.True(job.IsInitialBackupComplete);

            job.IsInitialBackupComplete = false;

            Assert.False(job.IsInitialBackupComplete);
            Assert.Equal(string.Empty, job.LastBackupDate);
        }

        [Fact]
        public void RemovingTheScheduleClearsEveryTrigger()
        {
            BackupJobs job = new BackupJobs();
            job.Schedule.triggers[0] = (2 << 8) | 30;
            job.Schedule.triggerCount = 1;

            job.RemoveSchedule();

            Assert.Equal(0, job.Schedule.triggerCount);
            Assert.All(job.Schedule.triggers, trigger => Assert.Equal(0, trigger));
        }
    }
}
