/*
 * Handles the main window's button clicks and builds the request that asks the background service
 * to partition and format the backup device. LaunchServerPartitionProcess puts the UI into the
 * format-in-progress state. It then gathers switches from the current job, the configuration and
 * the optional VHD, encryption and extra drive pages into one argument string, and sends it over
 * mServicePipe with the PartitionAndFormatDevice flag. The other handlers exit, reboot through the
 * service, start helper processes for flash drive setup, help, about and licence activation, and
 * update trial-related controls after activation. FindVisualChild serves the about popup by
 * searching its visual tree for a named TextBlock.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Threading;
using System.Security.Principal;
using System.ServiceProcess;
using Alphaleonis.Win32.Filesystem;
using BackupUtilities;
using System.Windows.Media;
using System.Timers;
using System.Diagnostics;
using System.Media;
using Shared;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using BackupSettings.Resources;
using System.Threading;
using System.Reflection;
using System.IO;

namespace BackupSettings
{
    /// <summary>
    /// https://stackoverflow.com/questions/19148503/accessing-all-controls-in-mainwindow-from-other-class
    /// </summary>
    public partial class MainWindow : IComponentConnector
    {
        /// <summary>
        /// This function will send a message to the service to setup the disk partitions
        /// </summary>
        /// <param name="isVhd"></param>
        public void LaunchServerPartitionProcess(bool isVhd)
        {
            // Runs only when a confirm page exists or a job is selected; otherwise the call does
            // nothing, with no UI change and no message sent.
            if (mConfirmPage != null || mJobs.mCurrentJobGuid != Guid.Empty)
            {
                MainWindowBindingSettings.Instance.IsFormattingStarted = true; // required to display the unknown partition icon on image to restore listview control
                mFormatterPage.TurnSourceDeviceTooltipsOff();
                mFormatterPage.RemoveSplitterBars();

                // The target layout is checked only when the user edited partitions on the
                // formatter page; an untouched default layout skips the check.
                if (mFormatterPage.mUserChangesMade)
                {
                    mFormatterPage.VerifyTargetPartitionConfiguration();
                }

                GetHelpMessage(HelpStatePages.FormatInProcessPage);
                this.TabItem5Formatter.IsSelected = true;    // Set display state to the final tab. We this because we are going to shutdown the service manager.

                // The IsGarnovoUi layout shows the title through a flashing text binding, while
                // other layouts write the same string straight into the caption TextBlock.
                if (mBackupConfig.IsGarnovoUi)
                {
                    mFormatterPage.mFlashingTextBinding.FlashingText = AppStrings.Page4_tbTitle3;
                }
                else
                {
                    mFormatterPage.FormatterSubCaption.Text = AppStrings.Page4_tbTitle3;    // Change the title from "Preparing to backup" to "Configuring the backup device")
                }
                // The default partition panel and both navigation buttons are hidden, so the user
                // cannot move back or forward once the format request is under way.
                mFormatterPage.stackDefaultParts.Visibility = System.Windows.Visibility.Collapsed;
                this.btnNext.Visibility = System.Windows.Visibility.Collapsed;
                this.btnBack.Visibility = System.Windows.Visibility.Collapsed;

                // Mouse.OverrideCursor sets the wait cursor for the whole application, and nothing
                // in this method resets it.
                Mouse.OverrideCursor = Cursors.Wait;

                // The title prefix follows a priority: cloning software comes first, then a booted
                // backup drive, and the plain backup title is the fallback.
                if (mBackupConfig.ConfigCloningSoftware)
                {
                    this.Title = AppStrings.App_Transfer + ": " + AppStrings.App_Configure;
                }
                else if (mBackupConfig.IsBackupDriveBooted)
                {
                    this.Title = AppStrings.App_Restore + ": " + AppStrings.App_Configure;
                }
                else 
                {
                    this.Title = AppStrings.App_Backup + ": " + AppStrings.App_Configure;
                }

                // Arguments are slash switches, each followed by a space; for example a real-time
                // job with USB boot and no cloning gives "/GUID <guid> /USBboot /CDP ".
                PipeServer.MessageStruct message = new PipeServer.MessageStruct();
                message.id = PipeServer.MessageFlag.PartitionAndFormatDevice;
                message.message = "/GUID " + mJobs.mCurrentJobGuid + " ";
                // USB boot is requested only outside cloning mode, even when ConfigUsbBoot is set.
                if (mBackupConfig.ConfigUsbBoot && !mBackupConfig.ConfigCloningSoftware)
                {
                    message.message += "/USBboot ";
                }
                if (mJobs.mCurrentJob.IsRealTimeBackup)
                {
                    message.message += "/CDP ";
                }
                // The VHD path is wrapped in quotes so a path with spaces stays one argument;
                // /VHDRESTORE is added only in VHD mode and only when the VHD restore page exists.
                if (isVhd)
                {
                    message.message += "/VHD \"" + CtrlVhdManager.mVhdPath + "\" ";
                    if (mVhdRestorePage != null) // When mVhdRestorePage has a value we are in the restore a .VHD mode
                    {
                        message.message += "/VHDRESTORE ";
                    }
                }
                // /ECHS is sent only for a restore run whose SourceDriveTranslation setting equals
                // 2.
                if (ArgsIsRestoreProcess && mBackupConfig.SourceDriveTranslation == 2)
                {
                    message.message += "/ECHS ";
                }

                // Holds the exact password switch text so the log line below can mask it; it stays
                // empty when no password is given.
                string passwordArgument = string.Empty;

                // bitlocker messages
                if (isVhd == false && mEncryptionPage != null) // BitLocker is not available with dynamic VHD
                {
                    // Every encryption switch depends on the BitLocker toggle; IsChecked is a
                    // nullable bool, so comparing it with true treats null as off.
                    if (mEncryptionPage.toggleBitLocker.IsChecked == true)
                    {
                        if (mEncryptionPage.editBrowsePath.Text != string.Empty)
                        {
                            try
                            {
                                // Any existing key file is deleted first so AppendText starts a
                                // fresh file, which then gets a header with creation time,
                                // machine, user, OS, product and a recovery ID label.
                                String fileName = mEncryptionPage.editBrowsePath.Text + "\\BitLocker Recovery Key.txt";
                                if (Alphaleonis.Win32.Filesystem.File.Exists(fileName))
                                {
                                    Alphaleonis.Win32.Filesystem.File.Delete(fileName);
                                }
                                using (StreamWriter sw = Alphaleonis.Win32.Filesystem.File.AppendText(fileName))
                                {
                                    // Each row uses a left-aligned 15-character label column and a
                                    // 50-character value column, so the labels line up.
                                    sw.WriteLine("{0,-15}{1,-50}", AppStrings.App_DateCreated + ":", DateTime.Now.ToString("G", System.Threading.Thread.CurrentThread.CurrentUICulture));
                                    sw.WriteLine("{0,-15}{1,-50}", AppStrings.App_PcName + ":", System.Environment.MachineName);
                                    sw.WriteLine("{0,-15}{1,-50}", AppStrings.App_UserName + ":", System.Environment.UserName);
                                    sw.WriteLine("{0,-15}{1,-50}", AppStrings.App_OsVersion + ":", OSVersionInfo.Name + " " + OSVersionInfo.Edition);
                                    sw.WriteLine("{0,-15}{1,-50}", AppStrings.App_Product + ":", SkinSettingsAccess.ProductFullName);
                                    sw.WriteLine("");
                                    sw.WriteLine(AppStrings.Encrypt_RecoveryIdHeader + ":");
                                }
                            }
                            catch (Exception e)
                            {
                                // A failure writing the file is only logged; the password, path
                                // and level switches below are still added.
                                mAppLog.LogError("LaunchServerPartitionProcess: Exception error=" + e.Message);
                            }
                        }
                        if (mEncryptionPage.pbPassword.Password != string.Empty)
                        {
                            // The password is wrapped in double quotes, and a quote inside it is
                            // doubled, which the service reads back as one quote.
                            passwordArgument = "/ENCPASS \"" + mEncryptionPage.pbPassword.Password.Replace("\"", "\"\"") + "\" ";
                            message.message += passwordArgument;
                        }
                        if (mEncryptionPage.editBrowsePath.Text != string.Empty)
                        {
                            message.message += "/ENCPATH \"" + mEncryptionPage.editBrowsePath.Text + "\" ";
                        }
                        // Auto-unlock becomes 1 when checked and 0 otherwise, and the level toggle
                        // becomes 4 when checked and 3 otherwise.
                        message.message += "/ENCAUTO " + (mEncryptionPage.toggleAutoUnlock.IsChecked == true ? 1 : 0) + " ";
                        message.message += "/ENCLEVL " + (mEncryptionPage.toggleLevel.IsChecked == true ? 4 : 3) + " ";
                    }
                }

                // extra drive
                if (this.mSysDataBackupPage != null && this.mSysDataBackupPage.mDataVaultExists == true)
                {
                    // /EXTRA is added only when a data vault exists and the create data drive
                    // toggle is checked; it is written with a leading space and no trailing one,
                    // unlike the other switches.
                    if (mSysDataBackupPage.toggleCreateDataDrive.IsChecked == true)
                    {
                        message.message += " " + "/EXTRA";
                        mAppLog.LogText("LaunchServerPartitionProcess: Adding extra drive support");    
                    }
                }

                // Both password boxes are cleared once their value has been copied into the
                // message, except in cloning mode, where they keep their contents.
                if (!mBackupConfig.ConfigCloningSoftware && mEncryptionPage != null) // clear the password fields
                {
                    mEncryptionPage.pbPassword.Password = "";
                    mEncryptionPage.pbVerify.Password = "";
                }

                // Only the log copy is masked: for example /ENCPASS "abc" appears as /ENCPASS
                // "****", while the message sent to the service keeps the real password.
                string parametersForLog = passwordArgument.Length > 0 ? message.message.Replace(passwordArgument, "/ENCPASS \"****\" ") : message.message;
                mAppLog.LogText("LaunchServerPartitionProcess: Parameters = " + parametersForLog);
                mServicePipe.SendMessage(message);
                mAppLog.LogText("LaunchServerPartitionProcess: SendMessage=PartitionAndFormatDevice");
                CloseAutoPlay.StartClosePopupThread();
            }
        }

        /// <summary>
        /// mShutdownStatus is reset to false and set to true only under WinPE before the window
        /// closes.
        /// </summary>
        public void btnTabItem1Exit_Click(object sender, RoutedEventArgs e)
        {
            mShutdownStatus = false;
            if (mBackupConfig.ConfigWinPE)
            {
                mShutdownStatus = true;
            }
            this.Close();
        }

        public void btnTabItem1CD_Click(object sender, RoutedEventArgs e)
        {
            // A confirmed prompt sends ShutDownSystem with "/r /t 5", which in shutdown command
            // syntax means restart after five seconds.
            Dialogs.PopupDialog prompt = new Dialogs.PopupDialog(SkinSettingsAccess.ProductName, AppStrings.Page1_msgRebootWarning, true);
            bool? result = prompt.ShowDialog();
            if(result == true)
            {
                 // Send ShoutDownSystem to the service
                PipeServer.MessageStruct message = new PipeServer.MessageStruct();
                message.id = PipeServer.MessageFlag.ShutDownSystem;
                message.message = "/r /t 5";
                mAppLog.LogText("btnTabItem1CD_Click: SendMessage=ShutDownSystem");
                mServicePipe.SendMessage(message);
            }
            else if (ArgsIsCreateFlashDriveNow) // if the user is create a WinPE ISO or flash drive, it makes no sense to create a ISO if the user doesn not want to access WinPE.
            {
                mAppLog.LogText("btnTabItem1CD_Click: User chose to cancel WinPE access.");
                this.Close();
            }
            else if(mBackupConfig.ConfigCloningSoftware)
            {
                // In cloning mode a declined reboot shows the device list again, hides the flash
                // progress grid and re-enables Next before returning to the install page.
                btnNext.IsEnabled = true;
                this.mBootTargetPage.listView1.Visibility = System.Windows.Visibility.Visible;
                this.mBootTargetPage.lblPage2DeviceList.Visibility = System.Windows.Visibility.Visible;
                this.mBootTargetPage.gridFlashProgress.Visibility = System.Windows.Visibility.Collapsed;

                DisplayUiPage(UiPage.InstallPage);
            }
        }

        public void btnTabItem1Usb_Click(object sender, RoutedEventArgs e)
        {
            // Same reboot confirmation as the CD button; here a declined prompt does nothing.
            Dialogs.PopupDialog prompt = new Dialogs.PopupDialog(SkinSettingsAccess.ProductName, AppStrings.Page1_msgRebootWarning, true);
            bool? result = prompt.ShowDialog();
            if (result == true)
            {
                // When the WinPE ISO folder already exists, the window moves to the flash device
                // list itself; otherwise the separate FlashDriveInstaller.exe handles the whole
                // job.
                if (Logging.GetWinPeIsoPath() != String.Empty && Alphaleonis.Win32.Filesystem.Directory.Exists(Logging.GetWinPeIsoPath()) == true)
                {
                    mBootTargetPage.stackFlashDriveFormatType.Visibility = Visibility.Visible;
                    btnNext.Visibility = Visibility.Visible;
                    btnBack.Visibility = Visibility.Visible;
                    btnNext.IsEnabled = true;
                    btnBack.IsEnabled = true;

                    mBootTargetPage.ConfigureDeviceScreen(DeviceListDisplay.ShowFlashDevice);
                    GetHelpMessage(HelpStatePages.FlashDrivePage);
                    this.TabItem3Destination.IsSelected = true;    // Advance to the dest tab.
                }
                else
                {
                    // The main window is hidden and this UI thread blocks in WaitForExit until the
                    // installer ends, so the window does not respond in the meantime.
                    Hide();
                    var process = new Process
                    {
                        StartInfo = new ProcessStartInfo
                        {
                            FileName = "FlashDriveInstaller.exe",
                        }
                    };
                    process.Start();
                    process.WaitForExit();
                    if(process.ExitCode == 99) // User clicked Cancel through the Flash Drive Installer GUI. So, they want to cancel the program.
                    {
                        Show();
                    }
                    else
                    {
                        // Any exit code other than 99 ends this program by killing its own
                        // process, which skips normal window closing.
                        Process.GetCurrentProcess().Kill();
                    }
                }
            }
        }

        private void btnHelp_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // GetHelpPath may return a web address or a file path; only a value starting with
                // http or naming an existing file is opened, and any other value is ignored
                // without logging.
                string url = GetHelpPath();
                if (url != string.Empty)
                {
                    if (url.StartsWith("http") || System.IO.File.Exists(url))
                    {
                        // With a URL or document path, Process.Start opens it through the shell's
                        // default handler.
                        Process.Start(url);
                    }
                }
            }
            catch (Exception ex)
            {
                mAppLog.LogError("btnHelp_Click: Exception error=" + ex.Message);
            }
        }

        private void btnAbout_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The about box process is started only for the Garnovo UI. Other UIs do nothing
                // here.
                if (mBackupConfig.IsGarnovoUi)
                {
                    Process aboutBox = new Process();
                    aboutBox.StartInfo.FileName = "AboutBox";
                    // A start failure, such as the AboutBox executable not being found, lands in
                    // the catch and is logged.
                    aboutBox.Start();
                }
            }
            catch (Exception ex)
            {
                mAppLog.LogError("btnAbout_Click: Exception error=" + ex.Message);
            }
        }

        private void btnUpgrade_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// If this isn't a supporter's version of our software this function:
        /// 
        /// Launches the LicenseAgreement.exe which will disorder the "Cancel" button
        /// so the user is forced to enter product's trial code or license key. 
        ///
        /// Close the tooltip that is prominately displayed in main screen cover window.
        /// This is enabled when the software is placed in demo mode.
        /// 
        /// Sets the Trial mode settings to those that represent a full version of the software.
        /// 
        /// Also, a dialog box displayed telling the user their software has been activated
        /// 
        /// If this is a supporter's version of our software the Supported link in the About box
        /// is instead launched.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnActivate_Click(object sender, RoutedEventArgs e)
        {
          
            // A non-trial copy only opens the web link stored in the skin resource map under
            // StringAboutBoxWebLink, then returns.
            if (!SoftwareTrial.IsTrial)
            {
                System.Diagnostics.Process.Start(SkinSettingsAccess.resourceMap["StringAboutBoxWebLink"]);
                return;
            }

            // The activation popup's height is saved and set to 0 to hide it during activation;
            // EnableTooltipPopup later restores the saved height.
            popupHeight = ActivatePopup.Height;
            ActivatePopup.Height = 0;
            // The work is queued at ApplicationIdle priority, so the click completes and the
            // collapsed popup is drawn before the UI thread blocks in WaitForExit on the licence
            // process.
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle,
                                           new ThreadStart(delegate
                {
                    Process process = new Process()
                    {
                        StartInfo = {
                                        FileName = "LicenseAgreement",
                                        WindowStyle = ProcessWindowStyle.Normal,
                                        Arguments = "/ACTIVATETRIAL"
                                    }
                    };

                    process.Start();
                    process.WaitForExit();
                    // A one-second DispatcherTimer brings the popup back after the licence process
                    // exits; EnableTooltipPopup stops it on the first tick.
                    _dispatcherTimer = new DispatcherTimer();
                    _dispatcherTimer.Interval = new TimeSpan(0, 0, 1);
                    _dispatcherTimer.Tick += EnableTooltipPopup;
                    _dispatcherTimer.Start();

                    try
                    { 
                        // The trial code is reloaded after the licence process ends, so IsTrial
                        // reflects any key the user entered; if it is still a trial, nothing else
                        // changes.
                        SoftwareTrial.TrialCode = SoftwareTrial.AccessTrialCode;
                        if (!SoftwareTrial.IsTrial)
                        {
                            try
                            {
                                // Each page is updated only if it has already been created; a page
                                // that is still null is skipped.
                                this.Title = GetTitle();
                                gridActivate.Visibility = System.Windows.Visibility.Collapsed;
                                if (mSystemOrVhdPage != null)
                                {
                                    mSystemOrVhdPage.tbTrialOptions.Visibility = System.Windows.Visibility.Collapsed;
                                    mSystemOrVhdPage.gridVhd.IsEnabled = true;
                                }
                                if (mLaunchOptionsPage != null)
                                {
                                    // On the launch options page, clearing IsTrialSoftware and
                                    // enabling the schedule and ransomware controls unlocks
                                    // options that are held back in trial mode.
                                    mLaunchOptionsPage.IsTrialSoftware = false;
                                    mLaunchOptionsPage.stackSchedule.IsEnabled = true;
                                    mLaunchOptionsPage.stackRansom.IsEnabled = true;
                                    mLaunchOptionsPage.imgSchedule.IsEnabled = true;
                                    mLaunchOptionsPage.stackRansomImg.IsEnabled = true;
                                    mLaunchOptionsPage.tbTrialOptions.Visibility = System.Windows.Visibility.Collapsed;
                                }
                                if (mEncryptionPage != null)
                                {
                                    mEncryptionPage.tbTrialOptions.Visibility = System.Windows.Visibility.Collapsed;
                                    mEncryptionPage.toggleBitLocker.IsEnabled = true;
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failure in these UI updates is logged, but the activated
                                // message is still shown.
                                mAppLog.LogError("btnActivate_Click: Inner exception error=" + ex.Message);
                            }

                            Dialogs.PopupDialog prompt = new Dialogs.PopupDialog(SkinSettingsAccess.ProductName, "Your software is now activated!", false);
                            bool? result = prompt.ShowDialog();
                        }
                    }
                    catch (Exception ex)
                    {
                        mAppLog.LogError("btnActivate_Click: Exception error=" + ex.Message);
                    }
            }));
            e.Handled = true;
        }

        private void EnableTooltipPopup(object sender, object e)
        {
            // The timer is stopped before the height is restored, so each activation click
            // restores the popup once.
            _dispatcherTimer.Stop();
            ActivatePopup.Height = this.popupHeight;
        }

        private void AboutPopup_Opened(object sender, EventArgs e)
        {
            try
            {
                // The App_AboutContent TextBlock is found again each time the popup opens, so the
                // text shows the current trial state.
                TextBlock tbAboutContent = FindVisualChild<TextBlock>(AboutPopup.Child, "App_AboutContent");
                string copyRight = ((AssemblyCopyrightAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyCopyrightAttribute), false)).Copyright;
                tbAboutContent.Text = SoftwareTrial.IsTrial ? SkinSettingsAccess.ProductName + "\r\n" + AppStrings.App_Version + ": " + Assembly.GetEntryAssembly().GetName().Version.ToString() + "\r\n" + AppStrings.Trial_Tooltip_Header.Replace("@", SoftwareTrial.TrialDaysRemaining.ToString()) + "\r\n\r\n" + copyRight : SkinSettingsAccess.ProductName + "\r\n" + AppStrings.App_Version + ": " + Assembly.GetEntryAssembly().GetName().Version.ToString() + "\r\n\r\n" + copyRight;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Depth-first search: each child is tested before its own descendants, and the first match
        /// found is returned, or null if none matches. A match must be of type T and also a
        /// TextBlock with the given Name, so only T equal to TextBlock or one of its base types can
        /// ever match.
        /// </summary>
        private T FindVisualChild<T>(Visual visual, string name) where T : Visual
        {
            for (int i = 0, count = VisualTreeHelper.GetChildrenCount(visual); i < count; i++)
            {
                // GetChild returns a DependencyObject; the as cast skips children that are not
                // Visual, such as 3D visuals.
                Visual child = VisualTreeHelper.GetChild(visual, i) as Visual;
                if (child != null)
                {
                    T correctlyTyped = child as T;
                    if (correctlyTyped != null && child is TextBlock && ((TextBlock)child).Name == name)
                    {
                        return correctlyTyped;
                    }
                    // The search goes down through every child, including ones that did not match,
                    // before moving on to the next sibling.
                    T descendent = FindVisualChild<T>(child, name);
                    if (descendent != null)
                    {
                        return descendent;
                    }
                }
            }
            return null;
        }
    }
}
