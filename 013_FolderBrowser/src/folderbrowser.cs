/*
 * Drive-selection dialog that lists drives with enough free space beside a folder tree and lets
 * the user pick a target. Initialize reports disabled devices to a service over a static pipe,
 * subscribes to its messages, loads the qualifying drives, builds the window and then expands the
 * tree's computer node after layout. The same drive list feeds the free-space list and the
 * BrowserViewModel; mListedDrives maps each accepted drive root to its list row so a tree
 * selection selects the matching row, a list selection selects the matching tree node, and
 * treeViewSelected stops the two from echoing. Device-change messages rebuild the list and model
 * only while mActive is true, from the end of Initialize until OK or Cancel accepts or dismisses
 * the dialog.
 */
using Alphaleonis.Win32.Filesystem;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BackupUtilities;
using FolderBrowser.NetworkEnumerator;
using FolderBrowser.Resources;
using static System.Windows.Application;
using static FolderBrowser.NetworkEnumerator.NativeMethods;
using static Shared.SkinSettingsAccess;

namespace FolderBrowser
{
    /// <summary>
    /// Interaction logic for FolderBrowserDialog.xaml
    /// </summary>
    public partial class FolderBrowserDialog : Window
    {
        /// <summary>
        /// Backing store for ShowFreeSpace; when false the list and format panel are hidden and
        /// Ok_Click skips its drive checks.
        /// </summary>
        public static readonly DependencyProperty ShowFreeSpaceProperty = DependencyProperty.Register("ShowFreeSpace", typeof(bool), typeof(FolderBrowserDialog));

        public enum UiType
        {
            None = 0,
            Next = 1,
            Back = 2,
            Help = 3,
            GridHelp = 4,
            GridDevCap = 5,
            TrnMain = 6,
            TrnFlyover = 7,
            MainCaption = 8,
            SmallCaption = 9,
            Header = 10,
            HeaderDark = 11,
            Normal = 12,
            NormalSmall = 13,
            NormalVerySmall = 14,
            NormalTiny = 15,
            NormalLarge = 16
        }

        /// <summary>
        /// Static, so one pipe and one log serve every dialog instance; each Initialize adds
        /// another handler to this pipe, and handlers of dialogs ended through OK or Cancel return
        /// at once because their mActive is false.
        /// </summary>
        public static PipeClient mServicePipe = new(PipeAccess.Service, Logging.LogFile.FolderBrowser);
        public static Logging mLog = new(Logging.LogFile.FolderBrowser);

        /// <summary>
        /// Set only by the VHD-host constructor; called with readOnly true to fetch the text for
        /// tbPhyDrive and with false to start formatting the selected drive.
        /// </summary>
        public StartVhdHostFormatDelegate mStartVhdHostFormatCallback;

        /// <summary>
        /// Picks a style for a button role. Under the AOS skin most listed roles have their own
        /// resource; otherwise most roles share GlassButton2, while Help and TrnFlyover share
        /// GlassButton. Roles with no entry, such as Header or GridHelp, get null in both modes.
        /// </summary>
        public Style GetButtonStyle(UiType type)
        {
            if (IsAosUi)
            {
                return type switch
                {
                    UiType.Next => FindResource("NormalButtonNext") as Style,
                    UiType.Back => FindResource("NormalButtonBack") as Style,
                    UiType.Help => FindResource("NormalHelp") as Style,
                    UiType.TrnMain => FindResource("NormalMainTrn") as Style,
                    UiType.TrnFlyover => FindResource("NormalMainTrnFlyover") as Style,
                    UiType.Normal => FindResource("NormalButton") as Style,
                    UiType.NormalSmall => FindResource("NormalButtonSmall") as Style,
                    UiType.NormalVerySmall => FindResource("NormalButtonVerySmall") as Style,
                    UiType.NormalTiny => FindResource("NormalButtonTiny") as Style,
                    UiType.NormalLarge => FindResource("NormalButtonLarge") as Style,
                    _ => null,
                };
            }

            return type switch
            {
                UiType.Next or
                UiType.Back or
                UiType.TrnMain or
                UiType.Normal or
                UiType.NormalSmall or
                UiType.NormalVerySmall or
                UiType.NormalTiny or
                UiType.NormalLarge => FindResource("GlassButton2") as Style,

                UiType.Help or
                UiType.TrnFlyover => FindResource("GlassButton") as Style,
                _ => null,
            };
        }

        public bool ShowFreeSpace
        {
            get { return (bool)GetValue(ShowFreeSpaceProperty); }
            set { SetValue(ShowFreeSpaceProperty, value); }
        }

        public BrowserViewModel ViewModel
        {
            // Built on first access, not in a constructor, from DataSource as it is at that
            // moment. mSize is 0 for the flash constructor, so the network root is shown there,
            // and in VHD-host mode only when a size of 0 is passed.
            get { return _viewModel ??= new BrowserViewModel(mSize == 0, DataSource); }
            set { _viewModel = value; }
        }

        /// <summary>
        /// Setting this forwards to the view model, which expands the tree along the given path.
        /// </summary>
        public string SelectedFolder
        {
            get { return ViewModel.SelectedFolder; }
            set { ViewModel.SelectedFolder = value; }
        }

        public string DisplayFolder
        {
            get { return ViewModel.DisplayFolder; }
            set { ViewModel.DisplayFolder = value; }
        }

        // Dictionary mapping drives letters to row indexes in free space list
        IDictionary mListedDrives = new Dictionary<string, int>();

        public delegate string StartVhdHostFormatDelegate(bool readOnly, char driveSelected);

        /// <summary>
        /// VHD-host mode: records the required size, enables the format option and raises the
        /// shared minimum free space before Initialize loads the drives, so the higher minimum
        /// filters the list.
        /// </summary>
        public FolderBrowserDialog(bool showFreeSpace, ulong size, StartVhdHostFormatDelegate vhdManagerCallback)
        {
            mStartVhdHostFormatCallback = vhdManagerCallback;
            mVhdHost = true;
            ShowFreeSpace = showFreeSpace;
            mSize = size;
            Title = BrowserStrings.Browser_Title;
            // The VHD-host constructor raises the static minimum to 25 GiB (25 × 1,073,741,824 =
            // 26,843,600,000 bytes). Because the field is static, the earlier value is kept so the
            // flash constructor can restore it.
            sDefaultMinCapacity ??= BrowserViewModel._MinCapacity;
            // The product is 26,843,545,600 bytes; a drive needs strictly more free space than
            // this to be listed.
            BrowserViewModel._MinCapacity = 25ul * 1073741824ul;
            Initialize();
        }

        /// <summary>
        /// Flash mode: mSize stays 0, so every listed drive is marked as meeting the size and the
        /// network root is shown. The minimum is restored only if a VHD-host dialog saved one
        /// earlier; otherwise it keeps its current value.
        /// </summary>
        public FolderBrowserDialog(bool showFreeSpace)
        {
            ShowFreeSpace = showFreeSpace;
            Title = BrowserStrings.Browser_Title_Flash;
            if (sDefaultMinCapacity.HasValue)
            {
                BrowserViewModel._MinCapacity = sDefaultMinCapacity.Value;
            }
            Initialize();
        }

        public void Initialize()
        {
            BackupUtilities.DeviceList deviceList = new DeviceList(false, mLog);
            IEnumerable<DeviceList.BackupDevice> result = deviceList.GetDeviceListDevices();
            foreach (DeviceList.BackupDevice backupDevice in result)
            {
                // For each device flagged as disabled, a TargetStatus message carrying that
                // device's alternate string is sent to the service.
                if (backupDevice.disableDevice == 1)
                {
                    PipeServer.MessageStruct mess = new()
                    {
                        id = PipeServer.MessageFlag.TargetStatus,
                        message = "/L 0 /T " + backupDevice.alternateString
                    };
                    mServicePipe.SendMessage(mess);
                    mLog.LogText("Initialize: SendMessage=TargetStatus -> " + backupDevice.alternateString);
                }
            }

            mServicePipe.MessageFromServer += ServerMessageReceived;

            ReadSettings();

            // DataSource is filled here, before the ViewModel getter can build the view model from
            // it.
            DataSource = LoadLogicalDrives();

            InitializeComponent();

            if (BackupConfig.Instance.ConfigCloningSoftware && IsAosUi)
            {
                btnOK.Style = FindResource("AOSButtonStyle") as Style;
                btnCancel.Style = FindResource("AOSButtonStyle") as Style;
            }

            if (ShowFreeSpace)
            {
                lvFreeSpaceList.DataContext = DataSource;
            }
            else
            {
                lvFreeSpaceList.Visibility = Visibility.Hidden;
                stackFormat.Visibility = Visibility.Hidden;
            }

            // Preselect the first item in the list
            Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
            new System.Threading.ThreadStart(() =>
            {
                // Get the treeview item indicated by root value
                TreeViewItem c = tvDriveList.ItemContainerGenerator.ContainerFromIndex(0) as TreeViewItem;
                // Expand the root folder
                c.IsExpanded = true;
                // Give the control focus
                tvDriveList.Focus();
                c.Focus();
            }));

            // From this point ServerMessageReceived acts on device-change messages.
            mActive = true;
        }

        // Remove the minimize box from the window style
        private void view_Loaded(object sender, RoutedEventArgs e)
        {
            // Clears the minimize-box bit from the Win32 window style so the title bar offers no
            // minimize button; the window handle it needs exists once Loaded fires.
            const int GWL_STYLE = -16;
            const int WS_MINIMIZEBOX = 0x20000;
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            SetWindowLong(hwnd, GWL_STYLE, GetWindowLong(hwnd, GWL_STYLE) & (~WS_MINIMIZEBOX));
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // Lets the user move the window by pressing the left button on any part of it that
            // raises this event.
            DragMove();
        }

        /// <summary>
        /// Rebuilds the drive list and also replaces mDeviceList, which
        /// TreeView_SelectedItemChanged later reads for the source device. Drives are checked in
        /// the order Environment.GetLogicalDrives returns them, as roots such as "C:\".
        /// </summary>
        public IList<DriveItem> LoadLogicalDrives()
        {
            mDeviceList = new BackupUtilities.DeviceList(false, mLog);

            // Processing the logical drives
            IList<DriveItem> result = new List<DriveItem>();
            int dexItem = 0;
            List<string> strDrives = Environment.GetLogicalDrives().ToList();
            foreach (string strDrive in strDrives)
            {
                try
                {
                    // Finds the device key mapped to this drive's letter and drops everything from
                    // its last '-'. A key with no '-' gives Substring a length of -1, which
                    // throws, so that drive goes to the catch and is left out.
                    string deviceKey = mDeviceList.mDriveLetterLookup.FirstOrDefault(x => x.Value == strDrive[0]).Key;
                    deviceKey = deviceKey.Substring(0, deviceKey.LastIndexOf('-'));
                    mLog.LogText(deviceKey);
                    // A letter that belongs to a VHD device is skipped, so VHDs are not offered as
                    // targets.
                    if (mDeviceList[deviceKey].devInterface.Equals("VHD"))
                    {
                        if (mDeviceList[deviceKey].driveLetters.Contains(strDrive.Substring(0, 1)))
                        {
                            continue;
                        }
                    }

                    mLog.LogText("LoadLogicalDrives: Processing " + strDrive);
                    Alphaleonis.Win32.Filesystem.DriveInfo driveNew = new(strDrive);
                    // A drive is listed only when it is ready, of fixed, removable or network
                    // type, and has free space strictly above the minimum: with the 512 MiB
                    // default, exactly 536,870,912 free bytes is rejected.
                    if (driveNew.IsReady && (ulong)driveNew.TotalFreeSpace > BrowserViewModel._MinCapacity &&
                        (driveNew.DriveType == System.IO.DriveType.Fixed ||
                         driveNew.DriveType == System.IO.DriveType.Removable ||
                         driveNew.DriveType == System.IO.DriveType.Network))
                    {
                        ulong rowBytesFree = (ulong)driveNew.TotalFreeSpace;
                        // The last argument records whether the drive can hold the requested size;
                        // with mSize 0 it is always true.
                        result.Add(new DriveItem(driveNew.Name, driveNew.VolumeLabel, (ulong)driveNew.TotalSize, rowBytesFree, rowBytesFree >= mSize));

                        // Record drive and its position in the list
                        mListedDrives[driveNew.Name] = dexItem++;
                    }
                    else if (driveNew.IsReady)
                    {
                        mLog.LogText("LoadLogicalDrives: Free space drive list drive rejected=" + strDrive + " Free space=" + ((ulong)driveNew.TotalFreeSpace).ToString("n0") + " Minimum capacity=" + BrowserViewModel._MinCapacity.ToString("n0"));
                    }
                    else
                    {
                        mLog.LogText("LoadLogicalDrives: Free space drive list drive rejected=" + strDrive + " Drive Not Ready");
                    }
                }
                catch (Exception rowError)
                {
                    mLog.LogError("LoadLogicalDrives: Exception error=" + rowError.Message + " For Drive " + strDrive);
                }
            }

            return result;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            if (ShowFreeSpace)
            {
                // Ensure that drive has been enabled for sparsing
                Alphaleonis.Win32.Filesystem.DriveInfo tmpInfo = new(DisplayFolder.Substring(0, 3));
                // exFAT drives are refused and the dialog stays open so the user can use Format.
                if (tmpInfo.DriveFormat == "exFAT")
                {
                    new PopupBrowserDialog(ProductName, "The host drive format does not support VHDs.\r\n\r\nPlease click the 'Format' button to initialize the drive\r\nto support VHDs.", false).ShowDialog();
                    return;
                }

                ulong rowBytesFree = (ulong)tmpInfo.AvailableFreeSpace;
                // Integer division by 1 GiB gives 0 for anything under 1,073,741,824 bytes:
                // 900,000,000 free bytes is refused, while 1 GiB or more passes.
                if (rowBytesFree / 1073741824 == 0)
                {
                    new PopupBrowserDialog(ProductName, BrowserStrings.Browser_Error_FreeSpace, false).ShowDialog();
                    return;
                }
                else
                {
                    // The dialog closes only when DialogResult is set. On the two rejection paths
                    // above the dialog stays open and returns before mActive is cleared, so
                    // device-change messages are still handled.
                    DialogResult = true;
                }
            }
            else
            {
                DialogResult = true;
            }

            // Once the dialog is accepted, later device-change messages are ignored.
            mActive = false;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            mActive = false;
        }

        private void Format_Click(object sender, RoutedEventArgs e)
        {
            // The window stays disabled until a device-change message arrives; that handler sets
            // IsEnabled back to true after rebuilding the drives.
            this.IsEnabled = false;
            if (mStartVhdHostFormatCallback != null)
            {
                // readOnly is false, and the drive is given as the first character of
                // DisplayFolder.
                mStartVhdHostFormatCallback(false, DisplayFolder[0]);
            }
        }

        /// <summary>
        /// item must be a key of mListedDrives, e.g. "D:\"; the non-generic indexer returns null
        /// for a missing key and the cast to int would then throw, so the caller checks Contains
        /// first.
        /// </summary>
        public void ScrollToSelectedItem(string item)
        {
            // If called from free space listview
            if (ShowFreeSpace)
            {
                // Set the selected item in list
                lvFreeSpaceList.SelectedItem = lvFreeSpaceList.Items.GetItemAt((int)mListedDrives[item]);
                lvFreeSpaceList.ScrollIntoView(lvFreeSpaceList.SelectedItem);
                (lvFreeSpaceList.ItemContainerGenerator.ContainerFromItem(lvFreeSpaceList.SelectedItem) as ListViewItem).Focus();
            }
        }

        /// <summary>
        /// True while a selection that began in the tree is being mirrored into the free-space
        /// list, so ListView_SelectedItemChanged does not push it back to the tree.
        /// </summary>
        bool treeViewSelected;

        private void TreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // If called from tree view
            treeViewSelected = true;

            // A selection that is not a folder node clears the flag and changes nothing else.
            if (e.NewValue is not FolderViewModel)
            {
                treeViewSelected = false;
                return;
            }

            // User clicked on the My Computer or My Network item
            FolderViewModel.BrowserNodeType nodeType = (e.NewValue as FolderViewModel).NodeType;
            // Roots and network servers are not drive targets, so OK is disabled and the format
            // panel is hidden.
            if (nodeType == FolderViewModel.BrowserNodeType.MyComputer ||
                nodeType == FolderViewModel.BrowserNodeType.MyNetwork ||
                nodeType == FolderViewModel.BrowserNodeType.NetworkServer)
            {
                // Hide the format option
                stackFormat.DataContext = false;

                treeViewSelected = false;
                btnOK.IsEnabled = false;
            }
            else
            {
                try
                {
                    btnOK.IsEnabled = true;
                    // The first two characters plus a backslash give the key format of
                    // mListedDrives, e.g. "D:\Backups" becomes "D:\".
                    string drive = DisplayFolder.Substring(0, 2) + "\\";

                    // If the drive is contained in the list
                    if (mListedDrives.Contains(drive))
                    {
                        // This changes the list selection at once, so ListView_SelectedItemChanged
                        // runs while treeViewSelected is still true and leaves the tree alone.
                        ScrollToSelectedItem(drive);

                        // Restore focus to tree
                        tvDriveList.Focus();

                        // Move focus to the free space list once the UI is idle
                        Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new System.Threading.ThreadStart(() =>
                        {
                            lvFreeSpaceList.Focus();
                            // The flag is cleared only after this deferred focus change, so list
                            // events raised before it are still treated as coming from the tree.
                            treeViewSelected = false;
                        }));
                    }
                    else
                    {
                        treeViewSelected = false;
                    }
                }
                catch (Exception rowError)
                {
                    treeViewSelected = false;

                    mLog.LogText("TreeView_SelectedItemChanged: Exception error=" + rowError.Message);
                }

                if (mStartVhdHostFormatCallback != null)
                {
                    // In VHD-host mode the callback with readOnly true supplies the text shown for
                    // the selected drive.
                    tbPhyDrive.Text = mStartVhdHostFormatCallback(true, DisplayFolder[0]);
                }

                if (mVhdHost)
                {
                    try
                    {
                        // Offer formatting only for drives other than the source drive and C:
                        if (!mDeviceList.mSourceDevice.driveLetters.Contains(DisplayFolder[0]) && DisplayFolder.ToUpper()[0] != 'C')
                        {
                            stackFormat.DataContext = true;
                        }
                        else
                        {
                            stackFormat.DataContext = false;
                        }
                    }
                    catch (Exception rowError)
                    {
                        mLog.LogText("TreeView_SelectedItemChanged: VHD host exception error=" + rowError.Message);
                    }
                }
            }
        }

        private void ListView_SelectedItemChanged(object sender, SelectionChangedEventArgs e)
        {
            // Detect free space list view item clicked/selected
            if (lvFreeSpaceList.SelectedItem != null)
            {
                // DriveDisplay starts with the drive root, e.g. "D:\<Data>" gives "D:\", the same
                // text used as FolderName of the drive nodes in the tree.
                string drive = ((DriveItem)lvFreeSpaceList.SelectedItem).DriveDisplay.Substring(0, 3);

                // If called from free space listview
                if (!treeViewSelected)
                {
                    // Locate the item represented by the free space list view item
                    foreach (FolderViewModel mainNode in (tvDriveList.Items[0] as FolderViewModel).Folders)
                    {
                        if (mainNode.FolderName == drive)
                        {
                            // Select this node
                            DisplayFolder = drive;
                            mainNode.IsSelected = true;
                            break;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Gates ServerMessageReceived: set at the end of Initialize and cleared when OK accepts or
        /// Cancel is pressed.
        /// </summary>
        bool mActive;
        /// <summary>
        /// Size a drive must be able to hold; 0 in flash mode.
        /// </summary>
        ulong mSize;
        /// <summary>
        /// True only for the VHD-host constructor; enables the format option in tree selection.
        /// </summary>
        bool mVhdHost;
        /// <summary>
        /// Shared by all instances: holds the minimum in force before the first VHD-host dialog
        /// raised it, so later flash dialogs can restore it.
        /// </summary>
        static ulong? sDefaultMinCapacity;
        BrowserViewModel _viewModel;
        IList<DriveItem> DataSource;
        /// <summary>
        /// Replaced by each LoadLogicalDrives call.
        /// </summary>
        BackupUtilities.DeviceList mDeviceList;

        // Received message from service on pipe
        public void ServerMessageReceived(byte[] message)
        {
            // We are not active
            if (!mActive)
            {
                return;
            }

            try
            {
                // Decode message
                switch (message[0])
                {
                    case (Byte)PipeServer.MessageFlag.DeviceChange:
                        mLog.LogText("ServerMessageReceived=DeviceChange");

                        try
                        {
                            // The drive list is reloaded and the UI updated on the dispatcher
                            // thread.
                            Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                            new System.Threading.ThreadStart(() =>
                            {
                                DataSource = LoadLogicalDrives();
                                lvFreeSpaceList.DataContext = null;

                                if (ShowFreeSpace)
                                {
                                    lvFreeSpaceList.DataContext = DataSource;
                                }
                                else
                                {
                                    lvFreeSpaceList.DataContext = this;
                                }

                                // Get the treeview item indicated by root value
                                TreeViewItem c = tvDriveList.ItemContainerGenerator.ContainerFromIndex(0) as TreeViewItem;
                                // Expand the root folder
                                c.IsExpanded = true;
                                // Give the control focus
                                tvDriveList.Focus();
                                c.Focus();

                                // Setting _viewModel also makes the ViewModel getter return this
                                // instance; the tree is rebuilt from the new drive list, and drive
                                // nodes are loaded again when the computer root is next expanded.
                                _viewModel = new BrowserViewModel(mSize == 0, DataSource);
                                DataContext = _viewModel;

                                // Re-enables a window that Format_Click disabled.
                                IsEnabled = true;
                            }));
                        }
                        catch (Exception rowError)
                        {
                            mLog.LogText("ServerMessageReceived: DeviceChange exception error=" + rowError.Message);
                        }

                        break;
                }
            }
            catch (Exception rowError)
            {
                mLog.LogText("ServerMessageReceived: Exception error=" + rowError.Message);
            }
        }
    }

    /// <summary>
    /// One row of the free-space list: display strings formatted with ToFileSize(2), plus a flag
    /// for whether the drive can hold the requested size.
    /// </summary>
    public class DriveItem
    {
        public string DriveDisplay { get; set; }
        public string DriveCapacity { get; set; }
        public string DriveUsedSpace { get; set; }
        public string DriveFreeSpace { get; set; }
        public bool MinimumFreeSpace { get; set; }

        public DriveItem(string path, string label, ulong cap, ulong free, bool minFreeSpace)
        {
            // e.g. "D:\" and "Data" give "D:\<Data>"; the first three characters are later cut
            // back out as the drive root to match tree nodes and list rows.
            DriveDisplay = path + "<" + label + ">";

            DriveCapacity = cap.ToFileSize(2);
            DriveFreeSpace = free.ToFileSize(2);
            // Used space is derived as capacity minus free space, not read from the drive.
            DriveUsedSpace = (cap - free).ToFileSize(2);

            MinimumFreeSpace = minFreeSpace;
        }
    }
}
