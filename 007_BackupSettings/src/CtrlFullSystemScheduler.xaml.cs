/*
 * Drives the full-system scheduler page. The page shows the VHD host drive as a bar split into
 * space used by other files, space taken by existing VHDs and space left for the host, and the
 * user drags a splitter to choose the host capacity. The constructor sends an unlock status
 * message for the current job and shows a wait cursor. Initialize then waits until the dispatcher
 * is idle and layout widths exist, reads the host device and its drive, sizes the bar and labels,
 * and clears the cursor. Splitter drags update mHostCapacity, and UpdateHostCapacity writes that
 * value back to the device and the device store.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using FolderBrowser;
using BackupUtilities;
using BackupSettings.Model;
using BackupSettings.DataAccess;
using System.Windows.Input;
using Alphaleonis.Win32.Filesystem;
using BackupSettings.Shared;
using Shared;

namespace BackupSettings
{
    /// <summary>
    /// Interaction logic for main-fullsystemscheduler.xaml
    /// </summary>
    public partial class CtrlFullSystemScheduler : UserControl
    {
        // ===========================================================================
        // Public Members
        // ===========================================================================

        public static readonly DependencyProperty DoesOsAllowBootingVhdsProperty = DependencyProperty.Register("DoesOsAllowBootingVhds", typeof(bool), typeof(CtrlFullSystemScheduler), new PropertyMetadata(false));
        /// <summary>
        /// Wrapper over the registered dependency property so bindings and code share one value;
        /// the default is false.
        /// </summary>
        public bool DoesOsAllowBootingVhds
        {
            get { return (bool)GetValue(DoesOsAllowBootingVhdsProperty); }
            set { SetValue(DoesOsAllowBootingVhdsProperty, value); }
        }

        // ===========================================================================
        // Private Members
        // ===========================================================================

        private static MainWindow mMainWin = Application.Current.MainWindow as MainWindow;
        /// <summary>
        /// Host device looked up by the current job's VhdHost signature in Initialize; GetVhdSize
        /// and UpdateHostCapacity read it, so Initialize's queued work must have run first.
        /// </summary>
        BackupSettings.Model.Devices mVhdHost;
        /// <summary>
        /// Host capacity in bytes, seeded from the device in Initialize, changed by splitter drags
        /// and committed by UpdateHostCapacity.
        /// </summary>
        double mHostCapacity;
        /// <summary>
        /// Drive total in bytes; its ratio to mTotalWidth maps splitter pixels to bytes.
        /// </summary>
        double mTotalSize;
        /// <summary>
        /// Pixel width of the bar's two areas, excluding the splitter.
        /// </summary>
        double mTotalWidth;
        private double mSplitterWidth;
        private double usedWidth;
        /// <summary>
        /// Makes the first preview mouse move only record a baseline width instead of recomputing
        /// capacity.
        /// </summary>
        private bool firstTime = true;

        /// <summary>
        /// Asks the service over the pipe to unlock VHD status for the current job's GUID; the wait
        /// cursor set here is cleared at the end of Initialize's queued work.
        /// </summary>
        public CtrlFullSystemScheduler()
        {
            InitializeComponent();
            Cursor = Cursors.Wait;
            PipeServer.MessageStruct message = new PipeServer.MessageStruct();
            message.id = PipeServer.MessageFlag.UpdateVhdStatus;
            message.message = "/GUID " + MainWindow.mJobs.mCurrentJob.JobId + " /UNLOCK";
            MainWindow.mServicePipe.SendMessage(message);
            MainWindow.mAppLog.LogText("CtrlFullSystemScheduler: SendMessage=UpdateVhdStatus");
        }

        // ===========================================================================
        // InitializePageDefaults
        // ===========================================================================
        // Frontend UI

        public void Initialize()
        {
            try
            {
                // Queued at ApplicationIdle so layout has run and the ActualWidth values of the
                // grids and splitter are real, which all the width math below depends on.
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new ThreadStart(delegate ()              
                {
                    // The page is filled in only when the job's VhdHost signature is a known
                    // device; otherwise only the cursor is reset.
                    if(mMainWin.devices.mDeviceSigLookup.ContainsKey(MainWindow.mJobs.mCurrentJob.VhdHost))
                    {
                        VhdRepository.Instance.LoadVhds();
                        mMainWin.devices.LoadDevices(false, true);
                        mTotalWidth = this.gridUsed.ActualWidth + gridFree.ActualWidth - splitVhd.ActualWidth;
                        mVhdHost = mMainWin.devices.mDeviceSigLookup[MainWindow.mJobs.mCurrentJob.VhdHost];

                        if (mVhdHost.DriveLetterDisplay ==null)
                        {
                            return;
                        }

                        this.tbHostModel.Text = mVhdHost.DeviceModel;
                        this.tbHostCapacity.Text = mVhdHost.DeviceCapacityStr;
                        mSplitterWidth = this.splitVhd.ActualWidth;
                        // Picks the drive root: when the display string is longer than three
                        // characters and a VHD path is set, the first three characters of that
                        // path (for example "D:\") are used, otherwise the first three of the
                        // display string.
                        DriveInfo drive = new DriveInfo(mVhdHost.DriveLetterDisplay.Length > 3 && CtrlVhdManager.mVhdPath != string.Empty ? CtrlVhdManager.mVhdPath.Substring(0, 3) : mVhdHost.DriveLetterDisplay.Substring(0, 3));
                        mTotalSize = drive.TotalSize;
                        // A zero drive total cannot be mapped to widths, so the slider is greyed
                        // out instead of dividing by it.
                        if (mTotalSize != 0)
                        {
                            // Space used by other files: a 1000 GB drive with 400 GB free and 200
                            // GB of VHDs gives 400 GB; a negative result is clamped to 0.
                            double usedSpace = mTotalSize - drive.AvailableFreeSpace - VhdRepository.Instance.AllVhdCapacity;
                            usedSpace = usedSpace < 0? 0: usedSpace;

                            // VHD and Used Space

                            this.tbUsed.Text = (((ulong)usedSpace).ToFileSize(true) + " " + BackupSettings.Resources.AppStrings.Page2_tbUsedSpace);
                            this.tbVhd.Text = VhdRepository.Instance.AllVhdCapacity.ToFileSize(true);

                            // Widths are proportional to the drive: in that example the VHD
                            // rectangle takes 0.2 of mTotalWidth and the used rectangle 0.4, and
                            // the column minimums stop the splitter from entering those areas.
                            this.rectFree.Width = ((double)VhdRepository.Instance.AllVhdCapacity / (double)drive.TotalSize) * mTotalWidth;
                            this.colVhd.MinWidth = this.rectFree.Width; ;
                            double percentUsed = usedSpace / drive.TotalSize;
                            this.rectUsed.Width = percentUsed * mTotalWidth;
                            this.colUsed.MinWidth = mTotalWidth * percentUsed + mSplitterWidth;


                            // make sure there is no partial capacty allocated in the settings. this allows volume wide allocation to get back on track
                            if (mVhdHost.VhdHostCapacity == 0)
                            {
                                // A zero capacity is reset to all space not used by other files,
                                // 600 GB in the example above.
                                mVhdHost.VhdHostCapacity = (ulong)(mTotalSize - usedSpace);
                            }

                            //  Host and Free Space
                            mHostCapacity = mVhdHost.VhdHostCapacity;
                            this.tbCap.Text = ((ulong)mHostCapacity).ToFileSize(true);
                            this.tbFree.Text = ((ulong)drive.TotalSize - (ulong)mHostCapacity).ToFileSize(true);
                            this.tbVhdTotal.Text = this.tbCap.Text;

                            try
                            {
                                // Star widths only matter as a ratio, so the total is taken as
                                // twice the used column's current width; with 600 GB of capacity
                                // on a 1000 GB drive, hostBar gets 0.4 of it and the VHD column
                                // 0.6.
                                double available = this.colUsed.ActualWidth * 2;
                                double hostBar = ((1 - ((double)mVhdHost.VhdHostCapacity / (double)drive.TotalSize)) * available);

                                this.colUsed.Width = new GridLength(hostBar, GridUnitType.Star);
                                this.colVhd.Width = new GridLength(available - hostBar, GridUnitType.Star);
                                // Baseline for GridSplitter_PreviewMouseMove, measured without the
                                // splitter.
                                usedWidth = hostBar - mSplitterWidth;
                            }
                            catch (Exception)
                            {
                                // If the width math throws, the used column collapses to zero
                                // stars.
                                this.colUsed.Width = new GridLength(0, GridUnitType.Star);
                            }
                        }
                        else
                        {
                            this.gridHostSlider.IsEnabled = false;
                            this.gridHostSlider.Opacity = 0.5;
                            this.tbVhdTotal.Text = "0";
                        }

                        // The toggle mirrors the job's purge flag, and Next and Back are enabled
                        // only once a host has been loaded.
                        this.toggleKeepVhd.IsChecked = MainWindow.mJobs.mCurrentJob.IsPurgeVhds;
                        mMainWin.btnNext.IsEnabled = true;
                        mMainWin.btnBack.IsEnabled = true;
                    }
                    this.Cursor = null;
                }));
            }
            catch (Exception ex)
            {
                // Only failures while queuing the work land here; the delegate runs later on the
                // dispatcher, so exceptions inside it are not caught by this block.
                MainWindow.mAppLog.LogError("UserControl_Loaded: Exception=" + ex.Message);
            }

        }

        // ===========================================================================
        // UpdateHostCapacity
        // ===========================================================================

        public ulong GetVhdSize()
        {
            DriveInfo di = new DriveInfo(mVhdHost.DeviceLetters.Trim()[0] + ":");
            var  fp = di.AvailableFreeSpace;

            BackupUtilities.PartitionList partitions = new BackupUtilities.PartitionList(mMainWin.devices.mSourceDevicePtr.DeviceSignature, MainWindow.mAppLog);
            // Total data on the source device's partitions, as reported by the data-exclusion
            // scan.
            ulong fsTotal = ScanningForDataExclusion.Inst.GetSourceDataTotal(partitions);

            ulong suggestCapacity = 0;
            if (fsTotal > BrowserViewModel._MinCapacity)
            {
                // Above the minimum, the suggestion is the total in whole GiB plus 5, with 1 more
                // added above 250 and another above 500: 300 GiB gives 306 and 600 GiB gives 607.
                suggestCapacity = (fsTotal / (1024 * 1024 * 1024)) + 5;

                if (suggestCapacity > 250)
                {
                    suggestCapacity += 1;
                }

                if (suggestCapacity > 500)
                {
                    suggestCapacity += 1;
                }
            }
            else
            {
                // At or below the minimum, the minimum itself is returned.
                suggestCapacity = BrowserViewModel._MinCapacity;
            }

            return suggestCapacity;
        }

        // ===========================================================================

        public bool UpdateHostCapacity()
        {
            // Commits the splitter's choice to the model and to the device store; the result is
            // always true.
            mVhdHost.VhdHostCapacity = (ulong)mHostCapacity;
            mMainWin.devices.SetVhdHostCapacity(mVhdHost.DeviceSignature, (ulong)mHostCapacity);
            return true;
        }

        // ===========================================================================
        // Event Handling
        // ===========================================================================

        private void chkPurgeVhds_Checked(object sender, RoutedEventArgs e)
        {
            MainWindow.mJobs.mCurrentJob.IsPurgeVhds = true;
        }

        private void chkPurgeVhds_Unchecked(object sender, RoutedEventArgs e)
        {
            MainWindow.mJobs.mCurrentJob.IsPurgeVhds = false;
        }

        // ===========================================================================

        private void GridSplitter_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // While the splitter is held, the free label gives way to the used and VHD breakdown;
            // releasing the button restores it.
            tbFree.Visibility = Visibility.Hidden;
            rectUsed.Visibility = Visibility.Visible;
            tbUsed.Visibility = Visibility.Visible;
            rectFree.Visibility = Visibility.Visible;
            tbVhd.Visibility = Visibility.Visible;
            tbVhdHd.Visibility = Visibility.Visible;

        }

        private void GridSplitter_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            tbFree.Visibility = Visibility.Visible;
            rectUsed.Visibility = Visibility.Hidden;
            tbUsed.Visibility = Visibility.Hidden;
            rectFree.Visibility = Visibility.Hidden;
            tbVhd.Visibility = Visibility.Hidden;
            tbVhdHd.Visibility = Visibility.Hidden;
        }

        private void GridSplitter_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // The first move, or a move with no width change, only refreshes the baseline. A
            // changed width maps pixels to bytes: with usedWidth 300 of an mTotalWidth of 600 on a
            // 1000 GB drive, proposed is 500 GB, shown as free, and mHostCapacity is the other 500
            // GB.
            if (this.usedWidth != (this.colUsed.ActualWidth - mSplitterWidth) && !firstTime)
            {
                this.usedWidth = this.colUsed.ActualWidth - mSplitterWidth;

                double remainingPercentage = 1 - (this.usedWidth / mTotalWidth);
                double proposed = mTotalSize * (1 - remainingPercentage);

                this.tbFree.Text = ((ulong)proposed).ToFileSize(true);
                mHostCapacity = mTotalSize - proposed;
                this.tbCap.Text = ((ulong)mHostCapacity).ToFileSize(true);
                this.tbVhdTotal.Text = this.tbCap.Text;
            }
            else
            {
                this.firstTime = false;
                this.usedWidth = this.colUsed.ActualWidth - mSplitterWidth;
            }
        }

        /// <summary>
        /// Hovering over the used area shows its size in place of the free label.
        /// </summary>
        private void gridUsed_MouseEnter(object sender, MouseEventArgs e)
        {
            tbFree.Visibility = Visibility.Hidden;
            rectUsed.Visibility = Visibility.Visible;
            tbUsed.Visibility = Visibility.Visible;
        }

        private void gridUsed_MouseLeave(object sender, MouseEventArgs e)
        {
            tbFree.Visibility = Visibility.Visible;
            rectUsed.Visibility = Visibility.Hidden;
            tbUsed.Visibility = Visibility.Hidden;
        }
    }
}
