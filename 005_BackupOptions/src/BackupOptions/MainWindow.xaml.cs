/*
 * Initialize sets up the panel for each opening. It opens the service pipe once and reconnects it
 * later, fills the VHD list, resets the switches and sends the boot menu query. Each click handler
 * disables its own section and sends one request through mServicePipe, so Initialize must run
 * before any click. Replies come in on the pipe's thread in MessageReceived, which drops unrelated
 * ids, decodes the struct and posts HandleReply to the UI dispatcher. HandleReply keeps or reverts
 * the state the click set and re-enables the section.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using BackupUtilities;
using BackupOptions.Resources;
using Shared;

namespace BackupOptions
{
    /// <summary>
    /// The options panel the monitor shows over its menu: the startup boot menu (for the backup
    /// drive or a VHD backup), logging and the backup drive's encryption password. Each change is
    /// asked of the service on its pipe; the switches follow the service's replies.
    /// </summary>
    public partial class MainWindow : UserControl
    {
        /// <summary>
        /// Shared configuration singleton; the panel reads the boot menu device, the system job
        /// guid, the BitLocker state and the verbose log setting from it.
        /// </summary>
        private static BackupConfig mBackupConfig = BackupConfig.Instance;
        private Logging mOptsLog = new Logging(Logging.LogFile.BackupOptions);
        /// <summary>
        /// Stays null until the first Initialize; the click handlers and SendServerMessage send
        /// through it, so they depend on Initialize having run.
        /// </summary>
        private PipeClient mServicePipe = null;

        /// <summary>
        /// Formatted size text the panel binds to; it is set to empty when counting the logs folder
        /// fails.
        /// </summary>
        public string LogTotal { get; set; }

        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Called by the monitor each time the panel is opened: connects to the service, reads
        /// the VHD list, asks whether the boot menu exists and refreshes logging and encryption.
        /// </summary>
        public void Initialize()
        {
            try
            {
                // Only the first opening creates the client and subscribes, so MessageReceived is
                // attached once; later openings only reconnect a dropped pipe.
                if (mServicePipe == null)
                {
                    mServicePipe = new PipeClient(PipeAccess.Service, Logging.LogFile.BackupOptions);
                    mServicePipe.MessageFromServer += MessageReceived;
                }
                else if (!mServicePipe.Connected)
                {
                    mServicePipe.Connect();
                }

                // A name typed earlier is kept across openings; the product name fills it only
                // while the box is empty.
                if (tbDisplayName.Text == string.Empty)
                    tbDisplayName.Text = SkinSettingsAccess.ProductName;

                lbVhds.Items.Clear();
                VhdList vhdList = new VhdList(Logging.GetVhdListPath(), false, mOptsLog);
                foreach (VhdList.Vhd vhd in vhdList.EnumerateVhds())
                {
                    lbVhds.Items.Add(vhd.vhdPath);
                }
                // Restores the configured device only if it is still in the list; a null selection
                // means the menu targets the backup drive.
                lbVhds.SelectedItem = lbVhds.Items.Contains(mBackupConfig.StartupBootMenuDevice) ? mBackupConfig.StartupBootMenuDevice : null;

                // The boot menu needs the service, and a system backup or a VHD backup to boot.
                stackBootMenu.IsEnabled = false;
                // Both switches start off and the section stays disabled until the
                // IsStartupBootMenuDone reply sets them and HandleReply re-enables it; without a
                // server or a bootable backup no query is sent, so it stays disabled.
                tsBootMenu.IsChecked = false;
                tsLegacyMenu.IsChecked = false;
                stackBootMenuType.IsEnabled = false;
                if (!mServicePipe.Connected)
                {
                    stackBootMenu.ToolTip = BackupOptionsStrings.Tooltip_BootMenuNoServer;
                }
                else if (mBackupConfig.mSysJobGuid == Guid.Empty && lbVhds.Items.Count == 0)
                {
                    stackBootMenu.ToolTip = BackupOptionsStrings.Tooltip_BootMenuNoDrive;
                }
                else
                {
                    stackBootMenu.ToolTip = BackupOptionsStrings.Tooltip_BootMenu;
                    SendServerMessage(PipeServer.MessageFlag.IsStartupBootMenu, MenuArgument());
                }

                // Another program (the about box, the service) may have changed it since start.
                tsLogging.IsChecked = mBackupConfig.ReadConfigSetting(Logging.GetSoftwareSettingsPath(), "verboselog") == "1";
                // Toggling needs the service, which writes the setting and answers
                // ToggleLoggingDone.
                tsLogging.IsEnabled = mServicePipe.Connected;
                UpdateLogTotal();

                pbPassword.Clear();
                pbVerify.Clear();
                stackEncrypt.Visibility = mBackupConfig.BitLockerEnabled ? Visibility.Visible : Visibility.Collapsed;
                stackEncrypt.IsEnabled = mServicePipe.Connected;
            }
            catch (Exception ex)
            {
                mOptsLog.LogError("Initialize: Exception error=" + ex.Message);
            }
        }

        /// <summary>
        /// The boot menu is found, made and removed by its display name: /MENU "name".
        /// </summary>
        private string MenuArgument()
        {
            // Quotes are stripped so the name stays one quoted argument, e.g. a name of My "PC"
            // gives /MENU "My PC".
            return "/MENU \"" + tbDisplayName.Text.Replace("\"", string.Empty) + "\"";
        }

        private void SendServerMessage(PipeServer.MessageFlag id, string text)
        {
            PipeServer.MessageStruct message = new PipeServer.MessageStruct();
            message.id = id;
            message.message = text;
            mServicePipe.SendMessage(message);
            mOptsLog.LogText("SendServerMessage: SendMessage=" + id);
        }

        /// <summary>
        /// Waits for the service's reply to a boot menu request with the section disabled.
        /// </summary>
        private void WaitForBootMenuReply()
        {
            stackBootMenu.IsEnabled = false;
            Cursor = Cursors.Wait;
        }

        private void UpdateLogTotal()
        {
            try
            {
                // The logs folder is taken as the folder that holds this panel's own log file.
                LogTotal = LogFolderTotal.GetTotal(System.IO.Path.GetDirectoryName(Logging.GetBackupOptionsLogPath())).ToFileSize();
            }
            catch (Exception ex)
            {
                LogTotal = string.Empty;
                mOptsLog.LogError("UpdateLogTotal: Exception error=" + ex.Message);
            }
            // Setting DataContext to null and back makes the bindings read LogTotal again; the
            // class raises no change notification for it.
            DataContext = null;
            DataContext = this;
        }

        #region Events

        private void btnExit_Click(object sender, RoutedEventArgs e)
        {
            // Only hides the panel; the next opening calls Initialize again, which refreshes all
            // of its state.
            Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// On: the menu is made for the selected VHD backup, or for the backup drive when none is
        /// selected (asked first when there are VHD backups). Off: the menu is removed.
        /// </summary>
        private void tsBootMenu_Click(object sender, RoutedEventArgs e)
        {
            // The click has already flipped IsChecked, so this is the state the user asked for.
            bool add = tsBootMenu.IsChecked == true;
            // Example: switching on while VHDs are listed but none is selected asks whether to use
            // the backup drive or a VHD, not the plain add question.
            string question = !add ? BackupOptionsStrings.Msg_BootMenuRemove
                : (lbVhds.SelectedItem == null && lbVhds.Items.Count > 0) ? BackupOptionsStrings.Msg_BootMenuCloneOrVhd
                : BackupOptionsStrings.Msg_BootMenuAdd;

            if (new PopupDialog(BackupOptionsStrings.Title, question, true).ShowDialog() != true)
            {
                // On a declined prompt the switch goes back to its old state and nothing is sent.
                tsBootMenu.IsChecked = !add;
                return;
            }

            WaitForBootMenuReply();
            if (add)
            {
                // Sends /MENU "name" alone for the backup drive, or /MENU "name" /VHD "path" for
                // the selected VHD.
                SendServerMessage(PipeServer.MessageFlag.CreateStartupBootMenu,
                    MenuArgument() + (lbVhds.SelectedItem == null ? string.Empty : " /VHD \"" + lbVhds.SelectedItem + "\""));
            }
            else
            {
                SendServerMessage(PipeServer.MessageFlag.RemoveStartupBootMenu, MenuArgument());
            }
        }

        private void tsLegacyMenu_Click(object sender, RoutedEventArgs e)
        {
            WaitForBootMenuReply();
            // The new switch state goes as 1 or 0; a failure reply flips the switch back.
            SendServerMessage(PipeServer.MessageFlag.ToggleLegacyBootMenu, MenuArgument() + " /LEGACY " + (tsLegacyMenu.IsChecked == true ? "1" : "0"));
        }

        private void tsLogging_Click(object sender, RoutedEventArgs e)
        {
            // Stays disabled until ToggleLoggingDone turns it back on, so a second toggle cannot
            // be sent while one is pending.
            tsLogging.IsEnabled = false;
            SendServerMessage(PipeServer.MessageFlag.ToggleLogging, tsLogging.IsChecked == true ? "1" : "0");
        }

        private void btnPurgeLogs_Click(object sender, RoutedEventArgs e)
        {
            if (new PopupDialog(BackupOptionsStrings.Title, BackupOptionsStrings.Msg_LoggingPurge, true).ShowDialog() != true)
                return;

            mOptsLog.PurgeLogs(true);
            UpdateLogTotal();
        }

        private void pbPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Hidden rather than Collapsed keeps the layout still; the match mark shows only for
            // non-empty, equal entries.
            stackPasswordMatch.Visibility = pbPassword.Password.Length > 0 && pbPassword.Password == pbVerify.Password
                ? Visibility.Visible : Visibility.Hidden;
        }

        private void btnChangePassword_Click(object sender, RoutedEventArgs e)
        {
            stackEncrypt.IsEnabled = false;
            // Inner quotes are doubled so the password stays one quoted value, e.g. a"b is sent as
            // "a""b".
            SendServerMessage(PipeServer.MessageFlag.EncryptChangePassword, "/ENCPASS \"" + pbPassword.Password.Replace("\"", "\"\"") + "\"");
        }

        #endregion

        #region Service replies

        private PipeServer.MessageStruct GetServerMessage(byte[] message)
        {
            // Copies the first struct-sized bytes into unmanaged memory and marshals them back as
            // the struct; a shorter buffer makes Marshal.Copy throw, which MessageReceived catches
            // and logs.
            int size = Marshal.SizeOf(typeof(PipeServer.MessageStruct));
            IntPtr i = Marshal.AllocHGlobal(size);
            Marshal.Copy(message, 0, i, size);
            PipeServer.MessageStruct msgFromServer = (PipeServer.MessageStruct)Marshal.PtrToStructure(i, typeof(PipeServer.MessageStruct));
            Marshal.FreeHGlobal(i);
            return msgFromServer;
        }

        /// <summary>
        /// Replies: IsStartupBootMenuDone "present legacy" (each 1 or 0); Create/Remove/
        /// ToggleLegacy...Done and ToggleLoggingDone "0" on success; EncryptChangePasswordDone "1"
        /// on success. The pipe reuses its buffer, so the reply is decoded before dispatching.
        /// </summary>
        private void MessageReceived(byte[] message)
        {
            try
            {
                // The first byte is the message id; it is checked before the full decode, so
                // replies meant for other listeners return at once.
                PipeServer.MessageFlag id = (PipeServer.MessageFlag)message[0];
                if (id != PipeServer.MessageFlag.IsStartupBootMenuDone && id != PipeServer.MessageFlag.CreateStartupBootMenuDone
                    && id != PipeServer.MessageFlag.RemoveStartupBootMenuDone && id != PipeServer.MessageFlag.ToggleLegacyBootMenuDone
                    && id != PipeServer.MessageFlag.ToggleLoggingDone && id != PipeServer.MessageFlag.EncryptChangePasswordDone)
                    return;

                string text = GetServerMessage(message).message ?? string.Empty;
                mOptsLog.LogText("MessageReceived=" + id + " " + text);
                // Controls can be touched only on the UI thread; id and text are captured as
                // values, so the posted call does not read the pipe's buffer later.
                Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, (ThreadStart)delegate
                {
                    HandleReply(id, text);
                });
            }
            catch (Exception ex)
            {
                mOptsLog.LogError("MessageReceived: Exception error=" + ex.Message);
            }
        }

        private void HandleReply(PipeServer.MessageFlag id, string text)
        {
            // The "0" prefix marks success for the create, remove, legacy and logging replies; the
            // status query and the password reply are read differently.
            bool success = text.StartsWith("0");
            switch (id)
            {
                case PipeServer.MessageFlag.IsStartupBootMenuDone:
                    // Example: "1 0" sets the menu on and legacy off; a lone "1" leaves legacy
                    // off.
                    string[] status = text.Split(' ');
                    tsBootMenu.IsChecked = status[0] == "1";
                    tsLegacyMenu.IsChecked = status.Length > 1 && status[1] == "1";
                    break;

                case PipeServer.MessageFlag.CreateStartupBootMenuDone:
                case PipeServer.MessageFlag.RemoveStartupBootMenuDone:
                    bool added = id == PipeServer.MessageFlag.CreateStartupBootMenuDone;
                    // Create succeeding or Remove failing leaves the switch on; Create failing or
                    // Remove succeeding leaves it off.
                    tsBootMenu.IsChecked = success == added;
                    if (!success)
                        new PopupDialog(BackupOptionsStrings.Title, added ? BackupOptionsStrings.Error_BootMenuAdd : BackupOptionsStrings.Error_BootMenuRemove, false).ShowDialog();
                    break;

                case PipeServer.MessageFlag.ToggleLegacyBootMenuDone:
                    if (!success)
                    {
                        // Undoes the flip the click made, since the service kept the old display
                        // type.
                        tsLegacyMenu.IsChecked = !tsLegacyMenu.IsChecked;
                        new PopupDialog(BackupOptionsStrings.Title, BackupOptionsStrings.Errors_Generic, false).ShowDialog();
                    }
                    break;

                case PipeServer.MessageFlag.ToggleLoggingDone:
                    if (success)
                        Logging.IsDetailedLogging = tsLogging.IsChecked == true;
                    else
                    {
                        tsLogging.IsChecked = !tsLogging.IsChecked;
                        new PopupDialog(BackupOptionsStrings.Title, BackupOptionsStrings.Errors_Generic, false).ShowDialog();
                    }
                    tsLogging.IsEnabled = true;
                    UpdateLogTotal();
                    // Returns before the boot menu tail, so a logging reply does not enable the
                    // boot menu section or reset the cursor while a boot menu request is pending.
                    return;

                case PipeServer.MessageFlag.EncryptChangePasswordDone:
                    stackEncrypt.IsEnabled = true;
                    // This reply uses "1" for success, unlike the others; the fields are cleared
                    // only then so the user can retry after a failure.
                    if (text.StartsWith("1"))
                    {
                        pbPassword.Clear();
                        pbVerify.Clear();
                    }
                    else
                        new PopupDialog(BackupOptionsStrings.Title, BackupOptionsStrings.Errors_Generic, false).ShowDialog();
                    return;
            }

            // Boot menu replies end the wait; the display type applies only to an existing menu.
            stackBootMenu.IsEnabled = true;
            // The display type switch works only while a menu exists, and the cleared cursor ends
            // the wait that WaitForBootMenuReply started.
            stackBootMenuType.IsEnabled = tsBootMenu.IsChecked == true;
            Cursor = null;
        }

        #endregion
    }
}
