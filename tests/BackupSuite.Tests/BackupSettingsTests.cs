/*
 * Checks how a backup job turns its item targets into browser tabs, and how Mediator's static
 * table list tracks the current table.
 */
using BackupSettings.Model;
using BackupSettings.TreeBrowser;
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

            // Dropping the last folder of each target merges both E targets into one entry, and
            // F:\C becomes the drive root F:\.
            Assert.Equal(new[] { @"E:\Backups\240101-1200@~1", @"F:\" }, job.mUniqueTargets);
        }

        [Fact]
        public void ATabAddedWhileAnEarlierTabIsCurrentGetsTheNewTable()
        {
            // Mediator keeps its lists in static fields, so Clean empties them before the count of
            // three is built.
            Mediator.Clean();
            new Mediator().AddInstance();
            new Mediator().AddInstance();
            Mediator.SetCurrentInstance(0);
            new Mediator().AddInstance();

            Assert.Same(Mediator.mMasterList[2], Mediator.mCurrentList);
        }
    }
}
