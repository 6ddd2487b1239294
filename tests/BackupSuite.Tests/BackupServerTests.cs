/*
 * Checks MessageText with fixed inputs: reading switch values and the exclusion span from one
 * request string, and building a restored file's destination path.
 */
using BackupServer;
using Xunit;

namespace BackupSuite.Tests
{
    public class BackupServerTests
    {
        [Fact]
        public void RequestSwitchesGiveQuotedAndPlainValuesAndTheExclusionSpan()
        {
            // The string packs several edge cases: a quoted value with spaces, a closing quote
            // glued to the next switch, a double space, and /EXTRA glued to a value.
            string request = "/GUID g /VHDPATH \"F:\\VHD Backups\\a.vhd\"/VHDRESTORE /EXC C:\\ 1024 /EXC D:\\ 99 /X-EXC  /TRAILING /VHD 1A2B/EXTRA";
            Assert.Equal("F:\\VHD Backups\\a.vhd", MessageText.GetArgument(request, "/VHDPATH"));
            // "/VHD" is a prefix of "/VHDPATH" and "/VHDRESTORE"; its value ends at the next switch.
            Assert.Equal("1A2B", MessageText.GetArgument(request, "/VHD"));
            Assert.Equal(string.Empty, MessageText.GetArgument(request, "/MENU"));
            Assert.True(MessageText.HasSwitch(request, "/EXTRA"));
            // Only whole switch names match, so /TASKSCHEDULER does not count as /TASK.
            Assert.False(MessageText.HasSwitch("/GUID g /TASKSCHEDULER", "/TASK"));
            // The span runs from the first /EXC through /X-EXC, without the trailing spaces; with
            // no /EXC the result is null.
            Assert.Equal("/EXC C:\\ 1024 /EXC D:\\ 99 /X-EXC", MessageText.GetExclusions(request));
            Assert.Null(MessageText.GetExclusions("/GUID g /TRAILING"));
            // A quote in a password comes doubled; switch names inside the quotes are no switches.
            string unlock = "/ENCPASS \"a\"\" /RESTORE /ENCAUTO 0\" /ENCAUTO 1";
            Assert.Equal("a\" /RESTORE /ENCAUTO 0", MessageText.GetArgument(unlock, "/ENCPASS"));
            Assert.False(MessageText.HasSwitch(unlock, "/RESTORE"));
            Assert.Equal("1", MessageText.GetArgument(unlock, "/ENCAUTO"));
        }

        [Fact]
        public void RestoredFilesLoseTheVersionFolder()
        {
            // The version folder and the drive folder after it are dropped from the source; in the
            // next case C is part of the file name and stays.
            Assert.Equal("D:\\Restore\\Users\\a\\b.doc",
                MessageText.RestoreDestination("E:\\Backups\\240131-0915@~$AAECAwQFBgcICQoLDA0ODw\\C\\Users\\", "D:\\Restore\\", "a\\b.doc"));
            Assert.Equal("D:\\R\\C\\x.txt", MessageText.RestoreDestination("E:\\Backups\\240131-0915@~$AAEC\\", "D:\\R", "C\\x.txt"));
            Assert.Equal("D:\\R\\x.txt", MessageText.RestoreDestination("E:\\B\\240131-0915@~#AAEC\\C\\x.txt", "D:\\R", string.Empty));
            // Without a version folder, the drive letter becomes a folder under the target, and a
            // separator is added after a target with no trailing backslash.
            Assert.Equal("D:\\R\\F\\x.txt", MessageText.RestoreDestination("F:\\", "D:\\R", "x.txt"));
            Assert.True(MessageText.IsCloudItem("\\4711\\Docs"));
            Assert.False(MessageText.IsCloudItem("\\\\server\\share\\Docs"));
        }
    }
}
