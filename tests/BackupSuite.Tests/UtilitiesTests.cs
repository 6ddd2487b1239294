using System.Runtime.InteropServices;
using BackupUtilities;
using Xunit;

namespace BackupSuite.Tests
{
    public class UtilitiesTests
    {
        [Fact]
        public void WildcardMatchFollowsStarAndQuestionMarkRules()
        {
            // "*.*" matches a name without a dot; the third argument true ignores case.
            Assert.True(FileRoutines.WildcardMatch("NODOT", "*.*", false));
            Assert.True(FileRoutines.WildcardMatch("Report.DOCX", "*.docx", true));
            Assert.False(FileRoutines.WildcardMatch("Report.DOCX", "*.docx", false));
            // "?" stands for exactly one character.
            Assert.True(FileRoutines.WildcardMatch("file1.tmp", "file?.tmp", false));
            Assert.False(FileRoutines.WildcardMatch("file12.tmp", "file?.tmp", false));
            Assert.True(FileRoutines.WildcardMatch("abcXYZdef", "abc*def", false));
            Assert.False(FileRoutines.WildcardMatch("abcXYZde", "abc*def", false));
        }

        [Fact]
        public void PublisherCodeSplitsItsBitRanges()
        {
            var code = new PublisherCode(0x01002003_00020302UL);
            Assert.Equal("Fabrikam Software Co", code.Publisher);
            Assert.Equal("Flash", code.Edition);
            Assert.Equal("Download", code.Features);
            Assert.Equal("1.2.3", code.Build);
            // LicenseCode is the whole value as 16 hex digits, leading zero kept.
            Assert.Equal("0100200300020302", code.LicenseCode);
            Assert.Equal("None", new PublisherCode(0x0F).Publisher);
        }

        [Fact]
        public void PipeMessagesHaveTheirWireSizes()
        {
            // Both ends of the pipe depend on these sizes, so adding, reordering or resizing a
            // field breaks the messages.
            Assert.Equal(1002, Marshal.SizeOf(typeof(PipeServer.MessageStruct)));
            Assert.Equal(1029, Marshal.SizeOf(typeof(PipeServer.ProgressStruct)));
        }
    }
}
