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
    }
}
