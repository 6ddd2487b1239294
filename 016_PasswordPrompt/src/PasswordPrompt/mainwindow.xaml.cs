/*
 * Shows a password window that talks to a backup service over a pipe client to lock or unlock
 * encrypted volumes and to change the auto-unlock and lock-on-completion settings. The constructor
 * reads the command line and keeps the window hidden. Only when "/LockStatus" is given does it ask
 * the service for the device status on a worker thread; otherwise the process exits. Replies reach
 * MessageReceived, where the first byte picks the handler, the body is marshalled into a message
 * struct, and UI work is invoked on the dispatcher. Button and toggle handlers disable controls
 * and send a request, and the matching reply handler enables them again. Closing stops the popup
 * thread, disposes the pipe and ends the process with the current exit code.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Input;
using BackupUtilities;

namespace PasswordPrompt
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created at field initialisation, so the constructor can test Connected before it builds
        /// any UI.
        /// </summary>
        private PipeClient mServicePipe = new PipeClient(PipeAccess.Service, Logging.LogFile.PasswordPrompt);

        /// <summary>
        /// Static, and built by the constructor from every argument, each followed by a space.
        /// Switches are found with Contains, so a switch matches as a substring anywhere on the
        /// line.
        /// </summary>
        private static string mArgumentList = String.Empty;
        private static Logging mLog = new Logging(Logging.LogFile.PasswordPrompt);

        /// <summary>
        /// Set by "/NoOptions". It hides Continue, and it makes a status reply of Unlocked trigger
        /// the lock request without user input.
        /// </summary>
        private bool mNoOptions;
        /// <summary>
        /// This flag and the next one stay true until the worker thread has sent the status
        /// request. As a result, toggle events raised while the constructor sets IsChecked send
        /// nothing to the service.
        /// </summary>
        private bool mIgnoreLock = true;
        private bool mIgnoreUnlock = true;
        /// <summary>
        /// Set by "/ForceUnlock". It shows the window even when the volume is not locked, and it
        /// keeps the window collapsed after a successful unlock.
        /// </summary>
        private static bool mForceUnlock = false;

        /// <summary>
        /// Defaults to false. The constructor sets it to true and makes the window the grid's
        /// DataContext so the XAML can bind to it. A successful unlock clears it again.
        /// </summary>
        public static readonly DependencyProperty IsCollapsedProperty = DependencyProperty.Register("IsCollapsed", typeof(bool), typeof(MainWindow), new PropertyMetadata(false));
        public bool IsCollapsed
        {
            get { return (bool)this.GetValue(IsCollapsedProperty); }
            set { this.SetValue(IsCollapsedProperty, value); }
        }
        public enum UiType
        {
            None,
            Next, Back, Help,
            GridHelp, GridDevCap,
            TrnMain, TrnFlyover,
            MainCaption, SmallCaption, Header, HeaderDark,
            Normal, NormalSmall, NormalVerySmall, NormalTiny, NormalLarge
        };

        /// <summary>
        /// In the Aos UI, ten kinds each map to their own style resource. Otherwise eight kinds
        /// share "GlassButton2". Every other kind, including Help and TrnFlyover outside the Aos
        /// UI, falls through to null.
        /// </summary>
        public Style GetButtonStyle(UiType type)
        {
            if (Shared.SkinSettingsAccess.IsAosUi)
            {
                switch (type)
                {
                    case UiType.Next:
                        return FindResource("NormalButtonNext") as Style;
                    case UiType.Back:
                        return FindResource("NormalButtonBack") as Style;
                    case UiType.Help:
                        return FindResource("NormalHelp") as Style;
                    case UiType.TrnMain:
                        return FindResource("NormalMainTrn") as Style;
                    case UiType.TrnFlyover:
                        return FindResource("NormalMainTrnFlyover") as Style;

                    case UiType.Normal:
                        return FindResource("NormalButton") as Style;
                    case UiType.NormalSmall:
                        return FindResource("NormalButtonSmall") as Style;
                    case UiType.NormalVerySmall:
                        return FindResource("NormalButtonVerySmall") as Style;
                    case UiType.NormalTiny:
                        return FindResource("NormalButtonTiny") as Style;
                    case UiType.NormalLarge:
                        return FindResource("NormalButtonLarge") as Style;
                }
            }
            else
            {
                switch (type)
                {
                    case UiType.Next:
                    case UiType.Back:

                    case UiType.TrnMain:

                    case UiType.Normal:
                    case UiType.NormalSmall:
                    case UiType.NormalVerySmall:
                    case UiType.NormalTiny:
                    case UiType.NormalLarge:
                        return FindResource("GlassButton2") as Style;
                }
            }

            return null;
        }
        public MainWindow()
        {
            try
            {
                // The first argument is the executable path, so it is also part of the string.
                foreach (string s in Environment.GetCommandLineArgs())
                    mArgumentList += s + " ";

                // Close here does not stop the constructor, so setup returns at once when the pipe
                // is not connected.
                if (!mServicePipe.Connected)
                {
                    Close();
                    return;
                }

                // Stays hidden until the status reply decides whether the prompt is needed at all.
                Visibility = Visibility.Hidden;
                InitializeComponent();

                // Started here and stopped in OnClosing.
                CloseAutoPlay.StartClosePopupThread();

                Shared.SkinSettingsAccess.ReadSettings();

                IsCollapsed = true;
                gridMain.DataContext = this;

                if (mArgumentList.Contains("/NoOptions"))
                {
                    mNoOptions = true;
                    btnContinue.Visibility = Visibility.Hidden;
                    btnCancel.HorizontalAlignment = HorizontalAlignment.Center;
                }

                tbStatus.Foreground = new SolidColorBrush(Colors.Red);
                FocusManager.SetFocusedElement(this, pbPassword);

                // Lock-on-completion is enabled and checked only while auto-unlock is off, which
                // keeps the two options exclusive. The Checked events these lines raise are
                // ignored because both ignore flags are still true.
                toggleAutoUnlock.IsChecked = mBackupConfig.BitLockerAutoUnlock;
                toggleLock.IsEnabled = toggleAutoUnlock.IsChecked == false;
                toggleLock.IsChecked = mBackupConfig.BitLockerLockOnCompletion &&
                                       toggleAutoUnlock.IsChecked == false;
                mForceUnlock = mArgumentList.Contains("/ForceUnlock");

                if (mArgumentList.Contains("/LockStatus"))
                {
                    Topmost = true;
                    // Subscribed before the request is sent, so the reply cannot arrive without a
                    // handler.
                    mServicePipe.MessageFromServer += new PipeClient.MessageReceivedFromServer(MessageReceived);
                    // Sends the status request off the UI thread. Only after sending does it clear
                    // the ignore flags, so toggle changes made after that point reach the service.
                    Thread workerThread = new Thread(() =>
                    {
                        PipeServer.MessageStruct message = new PipeServer.MessageStruct();
                        message.id = PipeServer.MessageFlag.EncryptGetDeviceStatus;
                        mServicePipe.SendMessage(message);
                        mLog.LogText("chkRemoveBootMenu: SendMessage=EncryptGetDeviceStatus");

                        mIgnoreLock = false;
                        mIgnoreUnlock = false;
                    });
                    workerThread.Start();
                }
                else
                {
                    // Without "/LockStatus" the process ends at once with code 0. Exceptions in
                    // this constructor are only logged.
                    Environment.Exit(0);
                }
            }
            catch (Exception ex)
            { 
                mLog.LogError("MainWindow: Exception error=" + ex.Message);
            }
        }

        /// <summary>
        /// Chooses unlock or lock by comparing the button caption with the localised unlock string.
        /// It disables the buttons until the Done reply arrives. Quotes in the password are
        /// doubled, so ab"c becomes /ENCPASS "ab""c". "/RESTORE " is prefixed when the backup drive
        /// is booted. MessageReceived also calls this with null arguments.
        /// </summary>
        private void btnUnlock_Click(object sender, RoutedEventArgs e)
        {
            Cursor = Cursors.Wait;
            btnUnlock.IsEnabled = false;
            btnCancel.IsEnabled = false;
            btnContinue.IsEnabled = false;

            PipeServer.MessageStruct message = new PipeServer.MessageStruct();
            message.id = btnUnlock.Content.ToString() == PasswordPrompt.Resources.PasswordPromptStrings.btnUnlock ? PipeServer.MessageFlag.EncryptUnlockVolumes : PipeServer.MessageFlag.EncryptLockVolumes;
            message.message = (mBackupConfig.IsBackupDriveBooted ? "/RESTORE " : String.Empty) + "/ENCPASS \"" + pbPassword.Password.Replace("\"", "\"\"") + "\"";
            mServicePipe.SendMessage(message);
            mLog.LogText("chkRemoveBootMenu: SendMessage=" + (btnUnlock.Content.ToString() == PasswordPrompt.Resources.PasswordPromptStrings.btnUnlock ? "EncryptUnlockVolumes" : "EncryptLockVolumes"));

            // Clearing the box raises PasswordChanged, which disables Unlock again because the
            // length is now 0.
            pbPassword.Password = "";
        }

        /// <summary>
        /// Sends "/ENCAUTO 1" and disables both option panels and the buttons until
        /// EncryptToggleAutoUnlockDone arrives. Unchecking the lock toggle here raises
        /// toggleLock_Unchecked, which also sends the lock-off message once the ignore flags are
        /// clear.
        /// </summary>
        private void toggleAutoUnlock_Checked(object sender, RoutedEventArgs e)
        {
            if (!mIgnoreUnlock)
            {
                mIgnoreUnlock = false;
                Cursor = Cursors.Wait;
                btnUnlock.IsEnabled = false;
                btnCancel.IsEnabled = false;
                btnContinue.IsEnabled = false;
                stackAutoUnlock.IsEnabled = false;
                stackLock.IsEnabled = false;

                PipeServer.MessageStruct message = new PipeServer.MessageStruct();
                message.id = PipeServer.MessageFlag.EncryptToggleAutoUnlock;
                message.message = "/ENCAUTO 1";
                mServicePipe.SendMessage(message);
                mLog.LogText("toggleAutoUnlock_Checked: SendMessage=EncryptToggleAutoUnlock");

                if (toggleLock.IsChecked == true)
                    toggleLock.IsChecked = false;
            }
        }

        /// <summary>
        /// Sends "/ENCAUTO 0". The lock panel is enabled right away, because lock-on-completion is
        /// allowed again once auto-unlock is off.
        /// </summary>
        private void toggleAutoUnlock_Unchecked(object sender, RoutedEventArgs e)
        {
            if (!mIgnoreUnlock)
            {
                mIgnoreUnlock = false;
                Cursor = Cursors.Wait;
                btnUnlock.IsEnabled = false;
                btnCancel.IsEnabled = false;
                btnContinue.IsEnabled = false;
                stackAutoUnlock.IsEnabled = false;
                stackLock.IsEnabled = true;

                PipeServer.MessageStruct message = new PipeServer.MessageStruct();
                message.id = PipeServer.MessageFlag.EncryptToggleAutoUnlock;
                message.message = "/ENCAUTO 0";
                mServicePipe.SendMessage(message);
                mLog.LogText("toggleAutoUnlock_Unchecked: SendMessage=EncryptToggleAutoUnlock");
            }
        }

        /// <summary>
        /// Updates the shared config locally and sends "1". No reply is awaited, so the controls
        /// stay enabled.
        /// </summary>
        private void toggleLock_Checked(object sender, RoutedEventArgs e)
        {
            if (!mIgnoreLock)
            {
                mIgnoreLock = false;
                mBackupConfig.BitLockerLockOnCompletion = true;
                
                PipeServer.MessageStruct message = new PipeServer.MessageStruct();
                message.id = PipeServer.MessageFlag.EncryptLockOnComplate;
                message.message = "1";
                mLog.LogText("CtrlEncryption: SendMessage=EncryptLockOnComplate -> ON");
                mServicePipe.SendMessage(message);

                mLog.LogText("toggleLock_Checked: Lock on backup completion turned ON");
            }
        }

        /// <summary>
        /// Mirrors toggleLock_Checked: it stores false and sends "0".
        /// </summary>
        private void toggleLock_Unchecked(object sender, RoutedEventArgs e)
        {
            if (!mIgnoreLock)
            {
                mIgnoreLock = false;
                mBackupConfig.BitLockerLockOnCompletion = false;

                PipeServer.MessageStruct message = new PipeServer.MessageStruct();
                message.id = PipeServer.MessageFlag.EncryptLockOnComplate;
                message.message = "0";
                mLog.LogText("CtrlEncryption: SendMessage=EncryptLockOnComplate -> OFF");
                mServicePipe.SendMessage(message);

                mLog.LogText("toggleLock_Unchecked: Lock on backup completion turned OFF");
            }
        }

        /// <summary>
        /// Exit code 1 tells the caller to go on. An unlocked volume with "/NoOptions" and a
        /// skipped prompt also produce this code.
        /// </summary>
        private void btnContinue_Click(object sender, RoutedEventArgs e)
        {
            Environment.ExitCode = 1;
            Close();
        }
        /// <summary>
        /// Shared singleton config: read in the constructor and updated by the toggle and reply
        /// handlers.
        /// </summary>
        public static BackupConfig mBackupConfig = BackupConfig.Instance;
        /// <summary>
        /// Calls OnClosing with null arguments, so base.OnClosed is skipped. The process exits with
        /// the current ExitCode, which is 0 unless something set it earlier.
        /// </summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            OnClosing(null, null);
        }

        private void pbPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Unlock is enabled only for passwords of at least 8 characters.
            btnUnlock.IsEnabled = pbPassword.SecurePassword.Length >= 8;
        }

        private void border_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Builds a rectangle geometry of the new size with 8-pixel corner radii.
            RectangleGeometry rectGeometry = new RectangleGeometry();
            Rect rect = new Rect(0, 0, e.NewSize.Width, e.NewSize.Height);

            rectGeometry.RadiusX = rectGeometry.RadiusY = 8;
            rectGeometry.Rect = rect;
        }

        /// <summary>
        /// Stops the popup thread and logs any failure. The finally block always disposes the pipe
        /// and ends the process after a 200 ms pause. When Cancel calls this, e is null and
        /// OnClosed is not raised.
        /// </summary>
        private void OnClosing(object sender, CancelEventArgs e)
        {
            try
            {
                CloseAutoPlay.StopClosePopupThread();
            }
            catch (Exception ex)
            {
                mLog.LogError("OnClosing: Exception error=" + ex.Message);
            }
            finally
            {
                mServicePipe.Dispose();

                if (e != null)
                    base.OnClosed(e);

                System.Threading.Thread.Sleep(200);
                Environment.Exit(Environment.ExitCode);
            }
        }

        /// <summary>
        /// Copies the first SizeOf(MessageStruct) bytes into unmanaged memory and marshals them
        /// back into the struct. Marshal.Copy throws when the array is shorter than that size;
        /// MessageReceived logs that exception.
        /// </summary>
        private PipeServer.MessageStruct GetServerMessage(byte[] message)
        {
            int size = Marshal.SizeOf(typeof(PipeServer.MessageStruct));
            IntPtr ptr = Marshal.AllocHGlobal(size);
            Marshal.Copy(message, 0, ptr, size);
            PipeServer.MessageStruct outMessage = (PipeServer.MessageStruct)Marshal.PtrToStructure(ptr, typeof(PipeServer.MessageStruct));
            Marshal.FreeHGlobal(ptr);

            return outMessage;
        }

        /// <summary>
        /// Handles replies from the pipe client. The first byte is the message id, ids without a
        /// branch are ignored, and any exception is logged.
        /// </summary>
        public void MessageReceived(byte[] message)
        {
            try
            {
                if (message[0] == (byte)PipeServer.MessageFlag.EncryptGetDeviceStatusDone)              // Check if volumes are encryptd
                {
                    mLog.LogText("MessageReceived=EncryptGetDeviceStatusDone");

                    // Waits on the dispatcher at ApplicationIdle priority, because the handler
                    // touches controls and the window.
                    Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new ThreadStart(() =>
                    {
                        PipeServer.MessageStruct pMessage = GetServerMessage(message);
                        // The first character of the body is the status code, and the third
                        // character is '1' when auto-unlock is on. The second character is not
                        // read.
                        BackupConfig.BitLockerStatus status = (BackupConfig.BitLockerStatus)Convert.ToInt32(pMessage.message.Substring(0, 1));
                        switch (status)
                        {
                            case BackupConfig.BitLockerStatus.Unlocked:
                                mBackupConfig.BitLockerEnabled = true;
                                break;
                            case BackupConfig.BitLockerStatus.Locked:
                                mBackupConfig.BitLockerLocked = true;
                                break;
                        }

                        bool autoUnlock = Convert.ToInt32(pMessage.message.Substring(2, 1)) == 1;
                        mBackupConfig.BitLockerAutoUnlock = autoUnlock;

                        // Status is Unlocked in this branch, so the ternary always yields "Lock"
                        // and btnUnlock_Click sends EncryptLockVolumes.
                        if (status == BackupConfig.BitLockerStatus.Unlocked && mNoOptions)
                        {
                            btnUnlock.Content = (status == BackupConfig.BitLockerStatus.Locked) ? PasswordPrompt.Resources.PasswordPromptStrings.btnUnlock : "Lock";
                            btnUnlock_Click(null, null);
                        }
                        else if (status == BackupConfig.BitLockerStatus.Locked || mForceUnlock)
                        {            // If Disk is unlocked, there is no reason to show PasswordPrompt GUI
                            // The toggle is set after the ignore flags were cleared, so a change
                            // here is sent to the service.
                            Visibility = Visibility.Visible;
                            toggleAutoUnlock.IsChecked = autoUnlock;
                            if (mNoOptions)
                            {
                                tbStatus.Text = (status == BackupConfig.BitLockerStatus.Locked) ? PasswordPrompt.Resources.PasswordPromptStrings.BitLockerStatusLocked : PasswordPrompt.Resources.PasswordPromptStrings.BitLockerStatusUnlocked;
                                btnUnlock.Content = (status == BackupConfig.BitLockerStatus.Locked) ? PasswordPrompt.Resources.PasswordPromptStrings.btnUnlock : "Lock";
                            }
                        }
                        else
                        {
                            // Already unlocked and not forced: exits with code 1 without showing
                            // the window.
                            Environment.ExitCode = 1;
                            Close();
                        }
                    }));
                }
                else if (message[0] == (byte)PipeServer.MessageFlag.EncryptUnlockVolumesDone ||              // Check if encrypted volumes unlock or lock
                         message[0] == (byte)PipeServer.MessageFlag.EncryptLockVolumesDone)
                {
                    // Lock and unlock replies share one handler, and the body is an integer in
                    // which 1 means success.
                    bool locking = message[0] == (byte)PipeServer.MessageFlag.EncryptLockVolumesDone;

                    mLog.LogText(locking ? "MessageReceived=EncryptLockVolumesDone" : "MessageReceived=EncryptUnlockVolumesDone");

                    PipeServer.MessageStruct outMessage = GetServerMessage(message);
                    int status = Convert.ToInt32(outMessage.message);

                    Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new ThreadStart(() =>
                    {
                        Cursor = null;
  
                        // With "/NoOptions", success closes straight away with exit code 1.
                        if (status == 1 && mArgumentList.Contains("/NoOptions"))
                        {                               // If /NoOptions is set directly exit protection application
                            Environment.ExitCode = 1;
                            Close();
                        }
                        else
                        {

                            btnCancel.IsEnabled = true;                             // Logic that handle visibillity or status
                            stackAutoUnlock.IsEnabled = true;
                            stackLock.IsEnabled = true;
                            // Both lock and unlock successes take this path and show the unlocked
                            // status text.
                            if (status == 1)
                            {                                           // 1 = Successfull
                                mBackupConfig.BitLockerLocked = false;

                                tbStatus.Foreground = new SolidColorBrush(Colors.Black);
                                tbStatus.Text = PasswordPrompt.Resources.PasswordPromptStrings.BitLockerStatusUnlocked;
                                btnContinue.IsEnabled = true;
                                btnUnlock.IsEnabled = false;
                                pbPassword.IsEnabled = false;
                                tbPrompt.IsEnabled = false;

                                // Unless "/ForceUnlock" was given, clearing IsCollapsed lets the
                                // bound layout expand, and the height is raised to 402.
                                if (!mForceUnlock)
                                {
                                    IsCollapsed = false;
                                    this.UpdateLayout();
                                    this.Height = 402;
                                    this.MinHeight = 402;
                                }
                            }
                            else
                            {
                                // On failure the error text turns red and focus returns to the
                                // password box. Unlock stays disabled until a new password of 8 or
                                // more characters is typed.
                                tbStatus.Foreground = new SolidColorBrush(Colors.Red);
                                tbStatus.Text = PasswordPrompt.Resources.PasswordPromptStrings.BitLockerStatusError;
                                FocusManager.SetFocusedElement(this, pbPassword);
                            }
                        }
                    }));
                }
                else if (message[0] == (byte)PipeServer.MessageFlag.EncryptToggleAutoUnlockDone)
                {
                    mLog.LogText("MessageReceived=EncryptToggleAutoUnlockDone");

                    PipeServer.MessageStruct outMessage = GetServerMessage(message);
                    int autoUnlock = Convert.ToInt32(outMessage.message);

                    Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new ThreadStart(() =>
                    {
                        Cursor = null;
                        btnCancel.IsEnabled = true;
                        stackAutoUnlock.IsEnabled = true;
                        // The lock panel is enabled only while auto-unlock is off, and the config
                        // takes its value from the toggle rather than from the reply.
                        stackLock.IsEnabled = toggleAutoUnlock.IsChecked == false;
                        mBackupConfig.BitLockerAutoUnlock = toggleAutoUnlock.IsChecked == true;
                        // Re-enables whichever action fits the current stage: Unlock while the
                        // password can still be entered, or Continue once the volume is unlocked.
                        if (pbPassword.IsEnabled)
                            btnUnlock.IsEnabled = true;
                        else
                            btnContinue.IsEnabled = true;
                    }));
                }
            }
            catch (Exception ex)
            {
                mLog.LogError("MessageReceived: Exception=" + ex.Message);
            }
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Left-button drag on the window moves it.
            base.OnMouseLeftButtonDown(e);
            DragMove();
        }
    }
}
