using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Alphaleonis.Win32.Filesystem;
using BackupSettings.DataAccess;
using BackupSettings.Dialogs;
using BackupSettings.Model;
using BackupSettings.Resources;
using BackupUtilities;
using Shared;

namespace BackupSettings
{
    /// <summary>
    /// Interaction logic for CtrlVhdManager.xaml: the folder on a host drive that gets a new VHD
    /// for each VHD system backup, and the VHDs already there (VhdRepository). The VHD is
    /// created by the server (CreateVhd) once the backup is confirmed; its reply calls
    /// VhdInitialized, which starts the partitioning of the VHD.
    /// </summary>
    public partial class CtrlVhdManager : UserControl
    {
        /// <summary>
        /// Signature of the VHD device (DeviceList.AddVhdDevice).
        /// </summary>
        private const string mVhdSignature = "0x12345678";

        /// <summary>
        /// The VHD the backup goes to, set when the host folder is accepted.
        /// </summary>
        public static string mVhdPath = string.Empty;

        private static MainWindow mMainWin = Application.Current.MainWindow as MainWindow;
        private static bool mVhdCreating;

        public FlashingCaption mFlashingTextBinding = new FlashingCaption();

        /// <summary>
        /// The VHD list is read again (UpdateVhdStatus) the next time the page is initialized.
        /// </summary>
        public bool mRescanVhdList = true;

        private string mHostFolder = string.Empty;
        private FolderBrowser.FolderBrowserDialog mBrowser;

        public CtrlVhdManager() : this(true)
        {
        }

        /// <summary>
        /// Without the page (a scheduled full backup confirmed) the VHD is created at once.
        /// </summary>
        public CtrlVhdManager(bool showPage)
        {
            if (!showPage)
            {
                VhdManagerCreateVhd();
                return;
            }

            InitializeComponent();
            VhdCaption.DataContext = mFlashingTextBinding;
            mMainWin.FormatText(ref VhdCaption, MainWindow.UiType.MainCaption);
            InitializeVhdPage();
        }

        public void InitializeVhdPage()
        {
            try
            {
                mFlashingTextBinding.FlashingText = AppStrings.Vhd_BrowseDesc;
                ShowHost();
                if (mRescanVhdList)
                {
                    mRescanVhdList = false;
                    PipeServer.MessageStruct message = new PipeServer.MessageStruct();
                    message.id = PipeServer.MessageFlag.UpdateVhdStatus;
                    message.message = "/GUID " + MainWindow.mJobs.mCurrentJob.JobId + " /UNLOCK";
                    MainWindow.mServicePipe.SendMessage(message);
                    MainWindow.mAppLog.LogText("InitializeVhdPage: SendMessage=UpdateVhdStatus");
                }
            }
            catch (Exception ex)
            {
                MainWindow.mAppLog.LogError("InitializeVhdPage: Exception=" + ex.Message);
            }
        }

        /// <summary>
        /// The server checked the VHDs (statusChanged: an attach status changed). Until a folder is
        /// chosen, the folder of the newest VHD on the job's host is taken; a scheduled backup
        /// then goes on by itself.
        /// </summary>
        public void LoadVhdList(bool statusChanged)
        {
            try
            {
                VhdRepository.Instance.LoadVhds();
                lvVhdView.DataContext = null;
                lvVhdView.DataContext = VhdRepository.Instance._vhds;
                tbNoVhds.Visibility = VhdRepository.Instance._vhds.Count == 0 ? Visibility.Visible : Visibility.Hidden;
                MainWindow.mAppLog.LogText("LoadVhdList: VHDs=" + VhdRepository.Instance._vhds.Count + " statusChanged=" + statusChanged);

                string vhdHost = MainWindow.mJobs.mCurrentJob.VhdHost;
                if (mHostFolder == string.Empty)
                {
                    foreach (Vhds vhd in VhdRepository.Instance._vhds)
                    {
                        Devices host = HostOfDrive(vhd.VhdPath[0]);
                        if (string.IsNullOrEmpty(vhdHost) || (host != null && host.DeviceSignature == vhdHost))
                        {
                            mHostFolder = Path.GetDirectoryName(vhd.VhdPath);
                        }
                    }
                }
                ShowHost();

                if (MainWindow.ArgsIsScheduledBackup && mHostFolder != string.Empty)
                {
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new ThreadStart(VhdManagerNextHandler));
                }
            }
            catch (Exception ex)
            {
                MainWindow.mAppLog.LogError("LoadVhdList: Exception=" + ex.Message);
            }
        }

        /// <summary>
        /// Takes the host folder: the VHD device (a copy of the source disk, as large as the host
        /// drive allows) becomes the target, and the job a VHD system backup on that host.
        /// </summary>
        public void VhdManagerNextHandler()
        {
            try
            {
                Devices host = mHostFolder == string.Empty ? null : HostOfDrive(mHostFolder[0]);
                if (host == null)
                {
                    new PopupDialog(SkinSettingsAccess.ProductName, AppStrings.Vhd_BrowseDesc, false).ShowDialog();
                    return;
                }

                Devices source = mMainWin.devices.mSourceDevicePtr;
                if (mMainWin.mDevice == null || !mMainWin.mDevice.IsVhdDevice)
                {
                    mMainWin.mDevice = Devices.CreateNewDevice();
                    mMainWin.mDevice.DeviceSignature = mVhdSignature;
                    mMainWin.mDevice.DeviceType = DeviceInterfaces.Vhd;
                    mMainWin.mDevice.DeviceInterface = "VHD";
                    mMainWin.mDevice.DeviceLetters = string.Empty;
                    mMainWin.mDevice.DeviceBytesPerSector = 512;
                    mMainWin.mDevice.ConnectionStatus = 1;
                    mMainWin.mDevice.IsDeviceConnected = true;
                }
                ulong size = Math.Min(source.DeviceCapacity * source.DeviceBytesPerSector, (ulong)new DriveInfo(mHostFolder.Substring(0, 3)).AvailableFreeSpace);
                size -= size % 1048576;
                mMainWin.mDevice.DeviceCapacity = size / 512;
                mMainWin.mDevice.DeviceCapacityStr = size.ToFileSize();
                mMainWin.mDevice.DeviceUsedSpace = source.DeviceUsedSpace * source.DeviceBytesPerSector;
                mMainWin.mDevice.HostInterface = host.DeviceInterface;

                mVhdPath = mHostFolder.TrimEnd('\\') + "\\" + SkinSettingsAccess.ProductName + " " + DateTime.Now.ToString("yyyy-MM-dd HHmm") + ".vhdx";
                mMainWin.mDevice.DeviceModel = Path.GetFileName(mVhdPath);
                MainWindow.mVhdActive = true;

                BackupJobs job = MainWindow.mJobs.mCurrentJob;
                job.IsSystemBackup = true;
                job.IsVhdSystemBackup = true;
                job.VhdHost = host.DeviceSignature;
                job.VhdSignature = mMainWin.mDevice.DeviceSignature;
                job.SourceSignature = source.DeviceSignature;
                MainWindow.mAppLog.LogText("VhdManagerNextHandler: VHD=" + mVhdPath + " size=" + size + " host=" + host.DeviceSignature);

                if (CtrlBackupJobList.mEdit)
                {
                    job.FlushJobChanges();
                    mMainWin.DisplayUiPage(UiPage.BackupJobListPage);
                }
                else if (MainWindow.ArgsIsJobGuid || (mMainWin.mBackupJobListPage != null && mMainWin.mBackupJobListPage.mLaunchBackup))
                {
                    mMainWin.LaunchFormatterScreen();
                }
                else
                {
                    mMainWin.DisplayUiPage(UiPage.LaunchOptionsPage);
                }
            }
            catch (Exception ex)
            {
                MainWindow.mAppLog.LogError("VhdManagerNextHandler: Exception=" + ex.Message);
            }
        }

        /// <summary>
        /// Has the server create and attach the VHD of mVhdPath; CreateVhdDone answers.
        /// </summary>
        public void VhdManagerCreateVhd()
        {
            try
            {
                BackupJobs job = MainWindow.mJobs.mCurrentJob;
                job.BackupCreationStatus = (int)BackupCreationStatus.OnGoing;
                job.FlushJobChanges();

                string root = DeviceRepository.mPartitionLookup.ContainsKey(char.ToUpper(mVhdPath[0])) ? DeviceRepository.mPartitionLookup[char.ToUpper(mVhdPath[0])] : string.Empty;
                PipeServer.MessageStruct message = new PipeServer.MessageStruct();
                message.id = PipeServer.MessageFlag.CreateVhd;
                message.message = "/GUID " + job.JobId + " /VHDROOT \"" + root + "\" /VHDPATH \"" + mVhdPath + "\" /VHDNAME \"" + Path.GetFileNameWithoutExtension(mVhdPath) +
                                  "\" /VHDSIZE " + (mMainWin.mDevice.DeviceCapacity * 512).ToString("X") +
                                  (mMainWin.devices.mSourceDevicePtr.IsGptDevice ? " /GPT" : string.Empty) +
                                  (job.IsPurgeVhds ? " /PURGE" : string.Empty) +
                                  (MainWindow.ArgsIsScheduledBackup ? " /TASK" : string.Empty);
                mVhdCreating = true;
                Mouse.OverrideCursor = Cursors.Wait;
                MainWindow.mServicePipe.SendMessage(message);
                MainWindow.mAppLog.LogText("VhdManagerCreateVhd: SendMessage=CreateVhd " + message.message);
            }
            catch (Exception ex)
            {
                MainWindow.mAppLog.LogError("VhdManagerCreateVhd: Exception=" + ex.Message);
            }
        }

        /// <summary>
        /// The VHD was created and attached (error false; also after its driver was installed),
        /// or its creation failed: back to the page.
        /// </summary>
        public void VhdInitialized(bool error)
        {
            Mouse.OverrideCursor = null;
            if (!mVhdCreating)
            {
                return;
            }
            mVhdCreating = false;
            mRescanVhdList = true;
            MainWindow.mAppLog.LogText("VhdInitialized: error=" + error);
            if (error)
            {
                mMainWin.DisplayUiPage(UiPage.VhdManagerPage);
            }
            else
            {
                mMainWin.LaunchServerPartitionProcess(true);
            }
        }

        /// <summary>
        /// The server formatted a host drive (VhdHostFormatted).
        /// </summary>
        public void VhdHostFormatDone()
        {
            Mouse.OverrideCursor = null;
            mMainWin.devices.LoadDevices(false, true);
            if (mBrowser != null)
            {
                mBrowser.IsEnabled = true;
            }
        }

        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Devices source = mMainWin.devices.mSourceDevicePtr;
                mBrowser = new FolderBrowser.FolderBrowserDialog(true, source.DeviceUsedSpace * source.DeviceBytesPerSector, StartVhdHostFormat) { Owner = mMainWin };
                if (mBrowser.ShowDialog() == true)
                {
                    mHostFolder = mBrowser.DisplayFolder;
                    ShowHost();
                }
            }
            catch (Exception ex)
            {
                MainWindow.mAppLog.LogError("btnBrowse_Click: Exception=" + ex.Message);
            }
            mBrowser = null;
        }

        /// <summary>
        /// The folder browser's VHD-host callback: readOnly gives the disk of the drive for its
        /// Format button; otherwise, once confirmed, the server partitions and formats that disk
        /// for VHDs (VhdHostFormatted answers).
        /// </summary>
        private string StartVhdHostFormat(bool readOnly, char driveSelected)
        {
            Devices host = HostOfDrive(driveSelected);
            string disk = host == null ? string.Empty : host.DeviceModel + " (" + host.DeviceCapacityStr + ")";
            if (readOnly)
            {
                return disk;
            }

            if (host == null || new PopupDialog(SkinSettingsAccess.ProductName, AppStrings.Vhd_Msg_EraseHost.Replace("@", disk), true).ShowDialog() != true)
            {
                mBrowser.IsEnabled = true;
                return disk;
            }
            Mouse.OverrideCursor = Cursors.Wait;
            PipeServer.MessageStruct message = new PipeServer.MessageStruct();
            message.id = PipeServer.MessageFlag.PartitionAndFormatVhdHost;
            message.message = "/TARGET " + host.DeviceSignature;
            MainWindow.mServicePipe.SendMessage(message);
            MainWindow.mAppLog.LogText("StartVhdHostFormat: SendMessage=PartitionAndFormatVhdHost -> " + host.DeviceSignature);
            return disk;
        }

        /// <summary>
        /// The disk that holds the drive letter, or null.
        /// </summary>
        private Devices HostOfDrive(char driveLetter)
        {
            string partition;
            if (!DeviceRepository.mPartitionLookup.TryGetValue(char.ToUpper(driveLetter), out partition))
            {
                return null;
            }
            Devices host;
            mMainWin.devices.mAllDeviceSigLookup.TryGetValue(partition.Substring(0, partition.LastIndexOf('-')), out host);
            return host;
        }

        private void ShowHost()
        {
            Devices host = mHostFolder == string.Empty ? null : HostOfDrive(mHostFolder[0]);
            tbHostFolder.Text = mHostFolder;
            tbHostInfo.Text = host == null ? string.Empty
                : host.DeviceModel + " (" + host.DeviceInterface + ")   " + AppStrings.Vhd_FreeSpace.Replace("@", ((ulong)new DriveInfo(mHostFolder.Substring(0, 3)).AvailableFreeSpace).ToFileSize());
            mMainWin.btnNext.IsEnabled = host != null || MainWindowBindingSettings.Instance.IsDoneButton == (int)DoneButtonType.DoneButton;
        }
    }
}
