using BackupServer;
using Xunit;

namespace BackupSuite.Tests
{
    public class BackupServerTests
    {
        [Fact]
        public void LaunchBackupRequestGivesItsJobVhdAndOptions()
        {
            string request = "/GUID 0f8fad5b-d9cb-469f-a165-70867728950e /SYS /VHD \"E:\\VHD Backups\\sys.vhdx\" /shutdown /TASK";
            Assert.Equal("0f8fad5b-d9cb-469f-a165-70867728950e", MessageText.GetArgument(request, "/GUID"));
            Assert.Equal("E:\\VHD Backups\\sys.vhdx", MessageText.GetArgument(request, "/VHD"));
            Assert.True(MessageText.HasSwitch(request, "/shutdown"));
            Assert.False(MessageText.HasSwitch(request, "/FULL"));
            Assert.False(MessageText.HasSwitch("/GUID g /TASKSCHEDULER", "/TASK"));
        }

        [Fact]
        public void DefaultPartitionsRequestKeepsVhdPathSizeAndExclusionsApart()
        {
            string request = "/GUID g /VHDPATH \"F:\\a.vhd\"/VHDRESTORE /EXC C:\\ 1024 /EXC D:\\ 99 /X-EXC  /TRAILING /VHD 1A2B/EXTRA";
            Assert.Equal("F:\\a.vhd", MessageText.GetArgument(request, "/VHDPATH"));
            Assert.Equal("1A2B", MessageText.GetArgument(request, "/VHD"));
            Assert.True(MessageText.HasSwitch(request, "/VHDRESTORE"));
            Assert.True(MessageText.HasSwitch(request, "/EXTRA"));
            Assert.Equal("/EXC C:\\ 1024 /EXC D:\\ 99 /X-EXC", MessageText.GetExclusions(request));
            Assert.Null(MessageText.GetExclusions("/GUID g /TRAILING"));
        }

        [Fact]
        public void TargetStatusAndBootMenuRequestsGiveTheirValues()
        {
            Assert.Equal("0", MessageText.GetArgument("/L 0 /T USBSTOR\\DISK&VEN_WD&PROD_X\\123&0", "/L"));
            Assert.Equal("USBSTOR\\DISK&VEN_WD&PROD_X\\123&0", MessageText.GetArgument("/L 0 /T USBSTOR\\DISK&VEN_WD&PROD_X\\123&0", "/T"));
            Assert.Equal("My Backup", MessageText.GetArgument("/W /R /N /MENU My Backup /TARGET 0x1234", "/MENU"));
            Assert.Equal("My Backup", MessageText.GetArgument("/MENU \"My Backup\" /LEGACY 1", "/MENU"));
            Assert.False(MessageText.HasSwitch("/RESTORE /VHDPATH \"E:\\a.vhd\"", "/R"));
            Assert.Equal(string.Empty, MessageText.GetArgument("/RESTORE", "/GUID"));
        }

        [Fact]
        public void RestoredFilesLoseTheVersionFolder()
        {
            Assert.Equal("D:\\Restore\\Users\\a\\b.doc",
                MessageText.RestoreDestination("E:\\Backups\\240131-0915@~$AAECAwQFBgcICQoLDA0ODw\\C\\Users\\", "D:\\Restore\\", "a\\b.doc"));
            Assert.Equal("D:\\R\\C\\x.txt", MessageText.RestoreDestination("E:\\Backups\\240131-0915@~$AAEC\\", "D:\\R", "C\\x.txt"));
            Assert.Equal("D:\\R\\x.txt", MessageText.RestoreDestination("E:\\B\\240131-0915@~#AAEC\\C\\x.txt", "D:\\R", string.Empty));
            Assert.Equal("D:\\R\\F\\x.txt", MessageText.RestoreDestination("F:\\", "D:\\R", "x.txt"));
            Assert.True(MessageText.IsCloudItem("\\4711\\Docs"));
            Assert.False(MessageText.IsCloudItem("\\\\server\\share\\Docs"));
        }
    }
}
