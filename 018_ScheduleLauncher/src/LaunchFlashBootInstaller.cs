/*
 * Launcher screen with no behaviour of its own; constructing it only runs BaseBackup's main-window
 * subscription.
 */
using System.Windows.Controls;
using System.Windows;

using BackupUtilities;

namespace ScheduleLauncher
{
    public partial class LaunchFlashBootInstaller : BaseBackup
    {
        // Static code 
        private static MainWindow mMainWin = Application.Current.MainWindow as MainWindow;

        public LaunchFlashBootInstaller()
        {
        }
    }
}
