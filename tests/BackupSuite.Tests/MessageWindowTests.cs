/*
 * Checks that AppArguments.GetMode reads its mode from a switch after the program path, and falls
 * back to Monitor when no switch follows.
 */
using MessageWindow;
using Xunit;

namespace BackupSuite.Tests
{
    public class MessageWindowTests
    {
        [Fact]
        public void SwitchSelectsItsScreenAndNoneSelectsTheMonitorIntroduction()
        {
            Assert.Equal(MessageMode.TrialExpired, AppArguments.GetMode(new[] { @"C:\App\MessageWindow.exe", "/trialexpired" }));
            Assert.Equal(MessageMode.Monitor, AppArguments.GetMode(new[] { @"C:\App\MessageWindow.exe" }));
        }
    }
}
