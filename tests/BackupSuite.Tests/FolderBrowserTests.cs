using System.Collections.Generic;
using FolderBrowser;
using Xunit;

namespace BackupSuite.Tests
{
    public class FolderBrowserTests
    {
        [Fact]
        public void EmptySelectedFolderExpandsOnlyTheComputerRoot()
        {
            var browser = new BrowserViewModel(true, new List<DriveItem>());
            browser.SelectedFolder = string.Empty;
            Assert.True(browser.Folders[0].IsExpanded);
            Assert.False(browser.Folders[1].IsExpanded);
        }
    }
}
