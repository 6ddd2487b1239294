/*
 * Adds a boot menu button to the data job's panel. The button offers create or remove, depending
 * on whether the configuration names a boot menu device. A click sends the matching request with
 * the product name and locks the panel until StartMenuCreated reports the result. That reply flips
 * mHasBootMenu only on success and sets the label from it.
 */
namespace RestoreData.TreeBrowser.Views
{
    #region using...

    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Media;
    using BackupUtilities;

    #endregion

    /// <summary>
    /// The system backup job: the data job's panel (StatusData.xaml) with the ransomware
    /// protection of its backup drive, plus its boot menu entry.
    /// </summary>
    public class StatusSystem : StatusData
    {
        private bool mHasBootMenu;

        public StatusSystem(BackupJobs job) : base(job)
        {
            // Any non-empty StartupBootMenuDevice counts as an existing boot menu. After this, the
            // panel tracks the state in mHasBootMenu and does not read the configuration again.
            mHasBootMenu = BackupConfig.Instance.StartupBootMenuDevice != string.Empty;
            btnBootMenu.Content = mHasBootMenu ? "Remove Boot Menu" : "Create Boot Menu";
            btnBootMenu.Visibility = Visibility.Visible;
            btnBootMenu.Click += btnBootMenu_Click;
        }

        private void btnBootMenu_Click(object sender, RoutedEventArgs e)
        {
            Mouse.OverrideCursor = Cursors.Wait;
            IsEnabled = false;

            PipeServer.MessageStruct message = new PipeServer.MessageStruct();
            message.id = mHasBootMenu ? PipeServer.MessageFlag.RemoveStartupBootMenu : PipeServer.MessageFlag.CreateStartupBootMenu;
            // Create and remove send the same "/MENU" text; only the message id differs.
            message.message = "/MENU " + Shared.SkinSettingsAccess.ProductName;
            MainWindow.Instance.mServicePipe.SendMessage(message);
            MainWindow.Instance.mAppLog.LogText("btnBootMenu_Click: SendMessage=" + message.id);
        }

        /// <summary>
        /// The reply to a boot menu change.
        /// </summary>
        public void StartMenuCreated(bool error)
        {
            Mouse.OverrideCursor = null;
            IsEnabled = true;
            tbStatus.Foreground = error ? new SolidColorBrush(Colors.Maroon) : new SolidColorBrush(Colors.Green);
            tbStatus.Text = error ? "Boot menu change failed!" : "Boot menu changed.";
            if (!error)
                mHasBootMenu = !mHasBootMenu;
            // The label is set again even after an error, so it always matches mHasBootMenu.
            btnBootMenu.Content = mHasBootMenu ? "Remove Boot Menu" : "Create Boot Menu";
        }
    }
}
