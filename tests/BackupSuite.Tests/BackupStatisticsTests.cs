/*
 * Checks that BackupReport.ResultText turns a result code into the word a report shows, with no
 * files backed up read as Incomplete and access denied as Failed.
 */
using BackupStatistics;
using BackupUtilities;
using Xunit;

namespace BackupSuite.Tests
{
    public class BackupStatisticsTests
    {
        [Theory]
        [InlineData(ErrorCodes.ERROR_SUCCESS, "Success")]
        [InlineData(ErrorCodes.ERROR_CANCELLED, "Cancelled")]
        [InlineData(ErrorCodes.NO_FILES_BACKED_UP_ERROR, "Incomplete")]
        [InlineData(ErrorCodes.ERROR_ACCESS_DENIED, "Failed")]
        public void ReportResultCodeIsShownAsItsText(ErrorCodes status, string text)
        {
            Assert.Equal(text, BackupReport.ResultText((int)status));
        }
    }
}
