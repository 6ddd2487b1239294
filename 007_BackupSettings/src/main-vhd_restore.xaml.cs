/*
 * Drives the wizard page that lists VHD backup images for restore and sends attach, detach, delete
 * and status requests for them over MainWindow.mServicePipe. The constructor requests a status
 * update, shows a busy overlay and a please-wait dialog, and starts a static 55-second timer. The
 * timer's Elapsed handler in ThreadedLoadVhdRestoreList moves to the UI thread and calls whichever
 * method its static callback holds. That callback starts as LoadVhdRestoreList, which stops the
 * timer, rebinds the list and removes the overlay. The first Next press repoints the callback at
 * VhdRestoreNextHandler, so the next invocation opens the boot target page instead of reloading.
 */
using BackupSettings.DataAccess;
using BackupSettings.Dialogs;
using BackupSettings.Model;
using BackupSettings.Resources;
using BackupUtilities;
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;

namespace BackupSettings
{
    #region VHD Restore User Control (Main-VhdRestore.xaml)

    public partial class CtrlVhdRestore : UserControl
    {
        const Int64 mMinimumSize = 16;
        private string mDefaultCapacity = String.Empty;

        /// <summary>
        /// Bound as the DataContext of the page caption, so setting FlashingText changes the
        /// caption shown.
        /// </summary>
        public FlashingCaption mFlashingTextBinding = new FlashingCaption();
        static BackupConfig mBackupConfig = BackupConfig.Instance;
        public static MainWindow mMainWin = Application.Current.MainWindow as MainWindow;
        /// <summary>
        /// Static, so it is shared by every instance of this control. LoadVhdRestoreList only tries
        /// it without waiting, so a reload that finds it held is skipped rather than queued.
        /// </summary>
        public static Mutex mLock = new Mutex();
        /// <summary>
        /// Static and shared across instances. KillTimer disposes it and sets it to null, and the
        /// constructor rebuilds it when it finds null.
        /// </summary>
        static System.Timers.Timer mStatusTimer = new System.Timers.Timer();

        //-----------------------------------------------------------------------------
        // Overview: Constructor for User Control.  Creates User Interface controls.
        // Parameter(s): None
        // Return: None
        //-----------------------------------------------------------------------------
        public CtrlVhdRestore()
        {
            InitializeComponent();
            // The wait cursor stays until LoadVhdRestoreList or the timer callback sets
            // OverrideCursor back to null.
            Mouse.OverrideCursor = Cursors.Wait;
            mIsSelectedVhdLoaded = false;

            outVhdRestoreCaption.DataContext = mFlashingTextBinding;
            mMainWin.FormatText(ref outVhdRestoreCaption, MainWindow.UiType.MainCaption);

            PipeServer.MessageStruct lMessage = new PipeServer.MessageStruct();
            lMessage.id = PipeServer.MessageFlag.UpdateVhdStatus;
            MainWindow.mServicePipe.SendMessage(lMessage);
            MainWindow.mAppLog.LogText("InitializeVhdPage: SendMessage=UpdateVhdStatus");

            // These static delegates are the only route from the timer thread back into this
            // instance, so the latest constructed control is the one that receives the callbacks.
            ThreadedLoadVhdRestoreList.mLoadVhdRestoreListCallback = new ThreadedLoadVhdRestoreList.LoadVhdRestoreListDelegate(LoadVhdRestoreList);
            ThreadedLoadVhdRestoreList.mKillTimerCallback = new ThreadedLoadVhdRestoreList.KillTimerDelegate(KillTimer);

            if (mStatusTimer == null)
            {
                mStatusTimer = new System.Timers.Timer();
            }
            // AutoReset is left at its default, so the timer would repeat every 55 s.
            // LoadVhdRestoreList stops it on its first run, which makes it act as a one-shot
            // fallback reload.
            mStatusTimer.Interval = 55000;
            mStatusTimer.Elapsed += new System.Timers.ElapsedEventHandler(ThreadedLoadVhdRestoreList.LoadVhdRestoreListCallback);
            mStatusTimer.Enabled = true;

            mMainWin.mAdroner.ExcludeItemParent = mMainWin.MainDock;
            AdornerLayer.GetAdornerLayer(mMainWin.MainDock).Add(mMainWin.mAdroner);
            // Records that the overlay is up, so that LoadVhdRestoreList removes it and closes the
            // please-wait dialog once.
            mIsAdorner = true;

            // Queued at Background priority, so the dialog is created after the current work
            // finishes. mPleaseWait may still be null when other code checks it.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new ThreadStart(() =>
            {
                mPleaseWait = new Dialogs.MessageWindow(AppStrings.App_Calculating);
                mPleaseWait.Owner = mMainWin;
                mPleaseWait.Show();
            }));

            mFlashingTextBinding.FlashingText = "Select a VHD to Restore From, then Click Next";

            MainWindow.mJobs.CreateSystemJob();
        }


        /// <summary>
        /// Overview: Kills status timer.  Invoked by call back function ThreadedLoadVhdRestoreList.mKillTimerCallback object in a thread safe manner.
        /// Parameter(s): None
        /// Return: Returns true if successful.
        /// </summary>
        public bool KillTimer()
        {
            try
            {
                if (mStatusTimer != null)
                {
                    mStatusTimer.Close();
                    mStatusTimer.Dispose();
                    mStatusTimer = null;

                    return true;
                }
            }
            catch (Exception e)
            {
                MainWindow.mAppLog.LogError($"KillTimer: Exception={e.Message}");
            }

            return false;
        }


        public void LoadVhdRestoreList()
        {
            try
            {
                // When reached through the timer callback this runs on the UI thread inside
                // Dispatcher.Invoke, so the 2-second pause also holds the dispatcher.
                Thread.Sleep(2000);
                KillTimer();

                // A zero timeout makes this a try-lock. If the mutex is held elsewhere, the whole
                // reload, the overlay removal and the cursor reset are all skipped for this call.
                if (mLock.WaitOne(0))
                {
                    // The DataContext is cleared before LoadVhds so that the list view lets go of
                    // the old collection before it is rebound to the refreshed _vhds.
                    lvVhdView.DataContext = null;
                    VhdRepository.Instance.LoadVhds();
                    lvVhdView.DataContext = VhdRepository.Instance._vhds;
                    ExtGrid.IsEnabled = true;
                    lvVhdView.Focus();
                    // Selecting the first entry raises lvVhdView_SelectionChanged, which sets the
                    // Attach and Detach buttons to match that VHD's status.
                    lvVhdView.SelectedIndex = 0;
                    tbVhdHeader.Text = "VHD Backup List";

                    // With no VHDs there is nothing to restore from, so Next and the list border
                    // are disabled and the empty-list message is shown.
                    if (VhdRepository.Instance._vhds.Count == 0)
                    {
                        mMainWin.btnNext.IsEnabled = false;
                        bdrVhdList.IsEnabled = false;
                        tbNoVhds.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        tbNoVhds.Visibility = Visibility.Hidden;
                    }

                    // Released before the UI cleanup, so the overlay and dialog handling below
                    // runs outside the lock.
                    mLock.ReleaseMutex();

                    if (mIsAdorner == true)
                    {
                        mIsAdorner = false;
                        AdornerLayer.GetAdornerLayer(mMainWin.MainDock).Remove(mMainWin.mAdroner);

                        // The please-wait dialog is created asynchronously, so it can still be
                        // null here, and then there is nothing to close.
                        if (mPleaseWait != null)
                        {
                            mPleaseWait.Close();
                            mPleaseWait = null;
                        }
                    }

                    Mouse.OverrideCursor = null;
                }
            }
            catch (Exception e)
            {
                MainWindow.mAppLog.LogError($"LoadVhdRestoreList: Exception={e.Message}");
            }
        }

        /// <summary>
        /// Created by the constructor's queued dispatcher call and closed by LoadVhdRestoreList.
        /// </summary>
        private Dialogs.MessageWindow mPleaseWait = null;
        /// <summary>
        /// Set by the constructor, btnAttach_Click and btnDetach_Click whenever they add the
        /// overlay. Cleared only when LoadVhdRestoreList removes it.
        /// </summary>
        private bool mIsAdorner = false;
        /// <summary>
        /// Selects between the two phases of VhdRestoreNextHandler: false means the chosen VHD has
        /// not been requested yet, and true means move on to the next page.
        /// </summary>
        public bool mIsSelectedVhdLoaded = false;

        /// <summary>
        /// Click event procedure for VHD Settings Next Wizard button.
        /// </summary>
        public void VhdRestoreNextHandler()
        {
            try
            {
                // First phase: disable Next, mark the VHD as requested, and send the request for
                // the selected VHD. The page does not change until the callback calls this method
                // again.
                if (mIsSelectedVhdLoaded == false)
                {
                    mMainWin.btnNext.IsEnabled = false;
                    mIsSelectedVhdLoaded = true;

                    // From here on, the next ThreadedLoadVhdRestoreList.LoadVhdRestoreListCallback
                    // call runs the else branch below instead of reloading the list.
                    ThreadedLoadVhdRestoreList.mLoadVhdRestoreListCallback = new ThreadedLoadVhdRestoreList.LoadVhdRestoreListDelegate(VhdRestoreNextHandler);

                    PipeServer.MessageStruct lMessage = new PipeServer.MessageStruct();
                    Vhds lVhd = lvVhdView.SelectedItem as Vhds;
                    // An already attached VHD only needs a status refresh. Any other VHD is sent
                    // an attach request.
                    lMessage.id = lVhd.IsVhdAttached == true ? PipeServer.MessageFlag.UpdateVhdStatus : PipeServer.MessageFlag.AttachVhd;
                    // For example, a VhdPath of D:\Backups\sys.vhdx produces /RESTORE /VHDPATH
                    // "D:\Backups\sys.vhdx". The quotes keep paths with spaces intact.
                    lMessage.message = "/RESTORE /VHDPATH \"" + (lvVhdView.SelectedItem as Vhds).VhdPath + "\"";
                    MainWindow.mServicePipe.SendMessage(lMessage);

                    MainWindow.mAppLog.LogText("InitializeVhdPage: SendMessage=UpdateVhdStatus");
                }
                else
                {
                    // Second phase: reload the device list and copy the source device details onto
                    // the boot target page before that page is shown.
                    mMainWin.devices._devices = mMainWin.devices.LoadDevices(false, false, false);
                    mMainWin.mBootTargetPage.lblPage2SourceInterface.Text = mMainWin.devices.mSourceDevicePtr.DeviceInterface;
                    mMainWin.mBootTargetPage.lblPage2SourceModel.Text = mMainWin.devices.mSourceDevicePtr.DeviceModel;
                    mMainWin.mBootTargetPage.lblPage2SourceCapacity.Text = mMainWin.devices.mSourceDevicePtr.DeviceCapacityStr;
                    // DeviceUsedSpace is multiplied by 512 before formatting. For example, 2048
                    // becomes 1,048,576 bytes, which ToFileSize then formats.
                    mMainWin.mBootTargetPage.lblPage2SourceUsed.Text = (mMainWin.devices.mSourceDevicePtr.DeviceUsedSpace * 512).ToFileSize();
                    mMainWin.mBootTargetPage.lblPage2SourceLetters.Text = mMainWin.devices.mSourceDevicePtr.DriveLetterDisplay;

                    mMainWin.DisplayUiPage(UiPage.BootTargetPage);
                }
            }
            catch (Exception e)
            {
                MainWindow.mAppLog.LogError($"VhdRestoreNextHandler: Exception={e.Message}");
            }
        }

        /// <summary>
        /// Handler call back method for Mouse.LeftButtonDown Attach Vhd Image event.
        /// </summary>
        /// <param name="sender">System object that sends the event.</param>
        /// <param name="e">Event arguments.</param>
        private void btnAttach_Click(object sender, RoutedEventArgs e)
        {
            mMainWin.mAdroner.ExcludeItemParent = mMainWin.MainDock;
            AdornerLayer.GetAdornerLayer(mMainWin.MainDock).Add(mMainWin.mAdroner);
            mIsAdorner = true;
            Mouse.OverrideCursor = Cursors.Wait;

            Vhds lVhd = lvVhdView.SelectedItem as Vhds;
            PipeServer.MessageStruct lMessage = new PipeServer.MessageStruct();
            lMessage.message = "/RESTORE /VHDPATH \"" + lVhd.VhdPath + "\"";
            // The VHD is marked Busy before the request is sent, so reselecting it keeps Attach
            // disabled and shows the Detach label until its status changes.
            lVhd.VhdAttachStatus = VhdAttachStatus.Busy;
            btnAttach.IsEnabled = false;
            tbDetach.Text = AppStrings.Vhd_Detach;

            lMessage.id = PipeServer.MessageFlag.AttachVhd;
            MainWindow.mServicePipe.SendMessage(lMessage);
            MainWindow.mAppLog.LogText($"btnAttach_Click: SendMessage=AttachVhd");
        }

        /// <summary>
        /// Handler call back method for Mouse.LeftButtonDown Detach Vhd Image event.
        /// </summary>
        /// <param name="sender">System object that sends the event.</param>
        /// <param name="e">Event arguments.</param>
        private void btnDetach_Click(object sender, RoutedEventArgs e)
        {
            Vhds lVhd = lvVhdView.SelectedItem as Vhds;
            PipeServer.MessageStruct lMessage = new PipeServer.MessageStruct();
            lMessage.message = "/RESTORE /VHDPATH \"" + lVhd.VhdPath + "\"";

            // The dialog gets Attach allowed unless the VHD is Busy, and is told it is a standard
            // backup when the VHD is Attached or Disconnected.
            Boolean lIfAttachEnabled = lVhd.VhdAttachStatus == VhdAttachStatus.Busy ? false : true;
            Boolean lIfStandardBackup = 
                lVhd.VhdAttachStatus == VhdAttachStatus.Attached || lVhd.VhdAttachStatus == VhdAttachStatus.Disconnected ? true : false;

            DetachVhd lDetachVhd = new DetachVhd(lVhd.VhdPath, lIfAttachEnabled, lIfStandardBackup);
            lDetachVhd.Owner = mMainWin;
            // Nothing is sent if the dialog is cancelled.
            if (lDetachVhd.ShowDialog() == true)
            {
                mMainWin.mAdroner.ExcludeItemParent = mMainWin.MainDock;
                AdornerLayer.GetAdornerLayer(mMainWin.MainDock).Add(mMainWin.mAdroner);
                mIsAdorner = true;
                Mouse.OverrideCursor = Cursors.Wait;

                // In a plain detach the VHD is shown as Detached at once, Attach is enabled again,
                // and the button text changes to the Delete label.
                if (lDetachVhd.mDeleteVhd == false)
                {
                    btnAttach.IsEnabled = true;
                    tbDetach.Text = AppStrings.Vhd_Delete;
                    lVhd.VhdAttachStatus = VhdAttachStatus.Detached;
                    MainWindow.mAppLog.LogText($"btnDetach_Click: SendMessage=DetachVhd -> " + lVhd.VhdPath);
                }
                else
                {
                    // lVhd was read before this line, so the delete request and the log still name
                    // the VHD that was selected, not the first row.
                    lvVhdView.SelectedIndex = 0;
                    // The prefix turns the request into, for example, /DEL /RESTORE /VHDPATH
                    // "D:\Backups\sys.vhdx", sent under the same DetachVhd id.
                    lMessage.message = "/DEL " + lMessage.message;
                    MainWindow.mAppLog.LogText($"btnDetach_Click: SendMessage=DetachVhd (Delete) -> " + lVhd.VhdPath);
                }

                lMessage.id = PipeServer.MessageFlag.DetachVhd;
                MainWindow.mServicePipe.SendMessage(lMessage);
            }
        }

        /// <summary>
        /// Handler call back method for Selected Item event for VHD List.
        /// </summary>
        /// <param name="sender">System object that sends the event.</param>
        /// <param name="e">Event arguments.</param>
        private void lvVhdView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Vhds lVhd = lvVhdView.SelectedItem as Vhds;

            if (lVhd != null)
            {
                // Detach stays enabled for the three listed states, and its label reads Detach
                // only while the VHD is Busy. Any other status leaves the buttons as they were.
                switch (lVhd.VhdAttachStatus)
                {
                    case VhdAttachStatus.Attached:
                    case VhdAttachStatus.Disconnected:
                        {
                            btnAttach.IsEnabled = false;
                            btnDetach.IsEnabled = true;
                            tbDetach.Text = AppStrings.Vhd_Delete;
                            break;
                        }
                    case VhdAttachStatus.Detached:
                        {
                            btnAttach.IsEnabled = true;
                            btnDetach.IsEnabled = true;
                            tbDetach.Text = AppStrings.Vhd_Delete;
                            break;
                        }
                    case VhdAttachStatus.Busy:
                        {
                            btnAttach.IsEnabled = false;
                            btnDetach.IsEnabled = true;
                            tbDetach.Text = AppStrings.Vhd_Detach;
                            break;
                        }
                    default: break;
                }
            }
        }
    }
    #endregion

    #region Thread Safe Callback Methods

    /// <summary>
    /// Overview: Thread safe call back methods for object invokes.
    /// </summary>
    public static class ThreadedLoadVhdRestoreList
    {
        /// <summary>
        /// Parameterless delegate type that holds the method run on each timer tick.
        /// VhdRestoreNextHandler also fits it, which is why the callback can be repointed.
        /// </summary>
        public delegate void LoadVhdRestoreListDelegate();
        public static ThreadedLoadVhdRestoreList.LoadVhdRestoreListDelegate mLoadVhdRestoreListCallback;
        public delegate bool KillTimerDelegate();
        public static ThreadedLoadVhdRestoreList.KillTimerDelegate mKillTimerCallback;

        /// <summary>
        /// Elapsed handler for the System.Timers.Timer, so it runs on a thread-pool thread.
        /// </summary>
        public static void LoadVhdRestoreListCallback(Object source, System.Timers.ElapsedEventArgs e)
        {
            // Dispatcher.Invoke with Send priority runs the lambda on the UI thread right away and
            // blocks the timer thread until it returns. This is needed because the callbacks touch
            // WPF controls.
            Application.Current.Dispatcher.Invoke( DispatcherPriority.Send, new ThreadStart(() =>
            {
                Mouse.OverrideCursor = null;
                // The null-conditional call skips the tick if no callback has been registered.
                mLoadVhdRestoreListCallback?.Invoke();
            }));
        }              
    }

    #endregion
}
