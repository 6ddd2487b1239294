extern alias RestoreData;

using RestoreData::RestoreData.TreeBrowser.Controllers;
using Xunit;
using FileDisplayItem = RestoreData::BackupSettings.TreeBrowser.Controllers.FileDisplayItem;
using NodeType = RestoreData::RestoreData.TreeBrowser.Controllers.DirectoryDisplayItem.NodeType;

namespace BackupSuite.Tests
{
    public class RestoreDataTests
    {
        // A restore takes a checked folder whole and a partly checked one file by file, so one
        // checked file of two leaves the folder and the job above it indeterminate; checking the
        // job again takes the folder whole and drops the single files.
        [Fact]
        public void FilesCheckedOnTheirOwnMakeTheFolderPartlyChecked()
        {
            DirectoryDisplayItem job = new DirectoryDisplayItem(NodeType.DataJob);
            DirectoryDisplayItem folder = new DirectoryDisplayItem(NodeType.Folder) { mParent = job, mDirFiles = 2 };
            job.ChildItems.Clear();
            job.ChildItems.Add(folder);
            folder.ChildItems.Clear();

            folder.mSelectedFiles.Add("a.txt", new FileDisplayItem { Name = "a.txt" });
            folder.VerifyCheckState();
            Assert.Null(folder.IsChecked);
            Assert.Null(job.IsChecked);

            job.IsChecked = true;
            Assert.True(folder.IsChecked);
            Assert.Empty(folder.mSelectedFiles);
        }

        // A backup of C:\Users\Bob\Documents only: checking Documents leaves C, whose files were
        // never listed, partly checked, so the restore walks down to Documents instead of taking
        // C whole. A collapsed node's placeholder has no children, so the restore's walk two
        // levels down (VHD job, host, VHD) finds nothing instead of throwing.
        [Fact]
        public void CheckingTheOnlySubfolderLeavesAnUnlistedFolderPartlyChecked()
        {
            DirectoryDisplayItem drive = new DirectoryDisplayItem(NodeType.Folder) { Path = @"E:\Backups\C" };
            DirectoryDisplayItem documents = new DirectoryDisplayItem(NodeType.Folder) { Path = @"E:\Backups\C\Documents", mParent = drive };
            drive.ChildItems.Clear();
            drive.ChildItems.Add(documents);

            documents.IsChecked = true;
            Assert.Null(drive.IsChecked);

            foreach (DirectoryDisplayItem host in new DirectoryDisplayItem(NodeType.VhdJob).ChildItems)
                Assert.Empty(host.ChildItems);
        }
    }
}
