/*
 * Holds the folder tree shown by the browser dialog: a computer root node, an optional network
 * root node, and the drive or server nodes loaded under them on demand. Setting SelectedFolder
 * drives the work: OnSelectedFolderChanged either loads one root's children or opens the computer
 * root, loads the drives and walks a path down the tree through the recursive Expand. Drive nodes
 * come from the DriveItem list given to the constructor, and server nodes come from a network
 * enumeration. The root names, their lengths and the minimum capacity are static, so every
 * instance shares them and each constructor resets the names.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using BackupUtilities;
using FolderBrowser.NetworkEnumerator;
using NativeMethods = FolderBrowser.NetworkEnumerator.NativeMethods;
using FolderBrowser.Resources;

namespace FolderBrowser
{
    /// <summary>
    /// Browser Dialog View Model
    /// </summary>
    public class BrowserViewModel : ViewModelBase
    {
        /// <summary>
        /// Set once the drive nodes have been added under the computer root; Expand checks it so a
        /// later request for the computer marker does not add the drives a second time. Each new
        /// instance starts with it false.
        /// </summary>
        public bool mDrivesExpanded;
        /// <summary>
        /// Same role as mDrivesExpanded for the server nodes under the network root.
        /// </summary>
        public bool mNetworkExpanded;

        /// <summary>
        /// Marker paths for the two root nodes. Expand treats any path that contains one of them as
        /// a request to load that root's children, not as a path to walk.
        /// </summary>
        public const string _ComputerRoot = "#$%^"; // no valid path can be similar to this
        public const string _NetworkRoot = "@*&^"; // no valid path can be similar to this
        /// <summary>
        /// Static, so the localized root names are shared by every instance and overwritten by each
        /// constructor.
        /// </summary>
        private static string _myComputerName;
        private static string _myNetworkName;
        /// <summary>
        /// Lengths of the two localized root names, set by the constructor together with the names.
        /// </summary>
        public static int _myComputerNameLen;
        public static int _myNetworkNameLen;
        /// <summary>
        /// 536,870,912 bytes is 512 MiB. The dialog's VHD-host constructor replaces this until a
        /// flash dialog is created.
        /// </summary>
        public static ulong _MinCapacity = 536870912; // 512MB
        public static bool _noSubFolders = false;

        public static string MyComputerName
        {
            get { return _myComputerName; }
            set { _myComputerName = value; }
        }

        public static string MyNetworkName
        {
            get { return _myNetworkName; }
            set { _myNetworkName = value; }
        }

        private string _selectedFolder;
        /// <summary>
        /// Setting this does more than store the value: it runs OnSelectedFolderChanged, which
        /// expands nodes and may load drives or network servers. No change notification is raised
        /// here.
        /// </summary>
        public string SelectedFolder
        {
            get { return _selectedFolder; }
            set
            {
                _selectedFolder = value;
                OnSelectedFolderChanged();
            }
        }

        private string _displayFolder;
        /// <summary>
        /// Unlike SelectedFolder, setting this only raises a change notification and expands
        /// nothing.
        /// </summary>
        public string DisplayFolder
        {
            get { return _displayFolder; }
            set
            {
                _displayFolder = value;
                OnPropertyChanged(nameof(DisplayFolder));
            }
        }

        public ObservableCollection<FolderViewModel> Folders { get; set; }

        private bool _expanding;
        private bool _displayNetwork;
        /// <summary>
        /// Drive rows supplied by the caller; read only when the computer root's drive nodes are
        /// first loaded.
        /// </summary>
        private IList<DriveItem> mDrives;

        /// <summary>
        /// Initializes a new instance of the <see cref="BrowserViewModel" /> class.
        /// </summary>
        /// <param name="displayNetwork">Whether to show the network root node.</param>
        /// <param name="drives">The drives listed under the computer node.</param>
        public BrowserViewModel(bool displayNetwork, IList<DriveItem> drives)
        {
            mDrives = drives;

            // Initialize properties
            _noSubFolders = false;
            mDrivesExpanded = false;
            mNetworkExpanded = false;
            _displayNetwork = displayNetwork;
            // The names are set before the root nodes are built because Expand finds each root by
            // comparing FolderName with these names.
            MyComputerName = BrowserStrings.Browser_Computer;
            _myComputerNameLen = MyComputerName.Length;
            MyNetworkName = BrowserStrings.Browser_Network;
            _myNetworkNameLen = MyNetworkName.Length;
            Folders = new ObservableCollection<FolderViewModel>();

            // Create the Computer root node
            Folders.Add(new FolderViewModel
            {
                Root = this,
                FolderPath = _ComputerRoot,
                FolderName = MyComputerName,
                NodeType = FolderViewModel.BrowserNodeType.MyComputer,
                FolderIcon = "pack://application:,,,/AppImages;component/Images/MyComputer.png"
            });

            // Create the Network root node
            if (_displayNetwork)
            {
                // Added after the computer root, so the computer root is always index 0 of
                // Folders, which the dialog uses to reach it.
                Folders.Add(new FolderViewModel
                {
                    Root = this,
                    FolderPath = _NetworkRoot,
                    FolderName = MyNetworkName,
                    NodeType = FolderViewModel.BrowserNodeType.MyNetwork,
                    FolderIcon = "pack://application:,,,/AppImages;component/Images/MyNetwork.png"
                });
            }
        }

        /// <summary>
        /// Adds one LogicalDrive node per supplied drive. Its name is the first three characters of
        /// DriveDisplay, e.g. "D:\&lt;Data&gt;" gives "D:\", which is also the first segment Expand
        /// matches when walking "D:\Backups". A row that throws, such as a DriveDisplay shorter
        /// than three characters, is logged and skipped while the remaining drives are still added.
        /// </summary>
        private void LoadLogicalDrivesForTree(ObservableCollection<FolderViewModel> childFolders)
        {
            foreach (DriveItem rowDrive in mDrives)
            {
                try
                {
                    FolderBrowserDialog.mLog.LogText("LoadLogicalDrivesForTree: Processing " + rowDrive);

                    childFolders.Add(new FolderViewModel
                    {
                        Root = this,
                        FolderPath = MyComputerName,
                        FolderName = rowDrive.DriveDisplay.Substring(0, 3),
                        NodeType = FolderViewModel.BrowserNodeType.LogicalDrive,
                        FolderIcon = "pack://application:,,,/AppImages;component/Images/drive.png"
                    });
                }
                catch (Exception rowError)
                {
                    FolderBrowserDialog.mLog.LogError("LoadLogicalDrivesForTree: Exception error=" + rowError.Message + " For Drive " + rowDrive);
                }
            }

            // Set even when the list is empty or every row failed, so the load is tried only once
            // per instance.
            mDrivesExpanded = true;
        }

        /// <summary>
        /// Adds one NetworkServer node per server name found by enumerating disk resources across
        /// the global network. The wait cursor is shown during the enumeration and cleared at the
        /// end.
        /// </summary>
        private void LoadNetworkDrivesForTree(ObservableCollection<FolderViewModel> childFolders)
        {
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;

            NetNodes nodes = new();
            foreach (string nodeName in nodes.EnumerateNetworkNodes(NativeMethods.ResourceScope.RESOURCE_GLOBALNET, NativeMethods.ResourceType.RESOURCETYPE_DISK, NativeMethods.ResourceUsage.RESOURCEUSAGE_ALL, NativeMethods.ResourceDisplayType.RESOURCEDISPLAYTYPE_SERVER))
            {
                // The try covers only adding a node, so a failure for one name is logged and the
                // next name is still processed.
                try
                {
                    childFolders.Add(new FolderViewModel
                    {
                        Root = this,
                        FolderPath = MyNetworkName,
                        FolderName = nodeName,
                        NodeType = FolderViewModel.BrowserNodeType.NetworkServer,
                        FolderIcon = "pack://application:,,,/AppImages;component/Images/MyComputer.png"
                    });
                }
                catch (Exception rowError)
                {
                    FolderBrowserDialog.mLog.LogError("LoadNetworkDrivesForTree: Exception error=" + rowError.Message);
                }
            }

            mNetworkExpanded = true;
            System.Windows.Input.Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Called when [selected folder changed].
        /// </summary>
        private void OnSelectedFolderChanged()
        {
            // _expanding blocks re-entry: if anything sets SelectedFolder while the expansion
            // below runs, that set only stores the value and expands nothing.
            if (!_expanding)
                try
                {
                    _expanding = true; //prevent recursive calls
                    // A root marker (sent when a root node opens) only loads that root's
                    // children. A real path first opens the computer root (opening clears its
                    // children and sets SelectedFolder to the marker, so the path is kept in a
                    // local), then loads the drives and walks the path from the drive nodes.
                    string path = SelectedFolder;
                    if (path == _ComputerRoot || path == _NetworkRoot)
                    {
                        Expand(Folders, path);
                    }
                    else
                    {
                        // Walking MyComputerName matches the computer root by name, marks it
                        // expanded and returns it, because the name has no separator and the empty
                        // remainder ends the recursion.
                        var computerNode = Expand(Folders, MyComputerName);
                        // Loads the drive nodes under the computer root unless they were loaded
                        // before; this call always returns null, so its result is ignored.
                        Expand(Folders, _ComputerRoot);
                        // Walks the real path from the drive nodes, e.g. "D:\Backups" first
                        // matches the "D:\" node.
                        if (computerNode != null) Expand(computerNode.Folders, path);
                    }
                }
                finally
                {
                    _expanding = false; //in case of an exception, allow this method to be called again
                }
        }

        /// <summary>
        /// Works in two modes. If the path contains a root marker whose children are not loaded
        /// yet, it loads them into the matching root in childFolders and returns null, with the
        /// network marker taking priority. Otherwise it takes the segment up to and including the
        /// first separator, expands the first child whose FolderName equals it and recurses on the
        /// rest, returning the deepest node matched or null when the first segment matches nothing.
        /// </summary>
        private FolderViewModel Expand(ObservableCollection<FolderViewModel> childFolders, string path)
        {
            bool expDrives = !mDrivesExpanded && path != null && path.IndexOf(_ComputerRoot) != -1;
            bool expNetwork = !mNetworkExpanded && path != null && path.IndexOf(_NetworkRoot) != -1;

            if (expDrives || expNetwork)
            {
                if (expNetwork)
                {
                    // Roots are found by display name, so the static names must still match the
                    // names given to the nodes at construction.
                    IEnumerable<FolderViewModel> temp = childFolders.Where(folder => folder.FolderName == MyNetworkName);
                    if (temp != null && temp.Count() > 0)
                    {
                        FolderViewModel net = temp.First();
                        LoadNetworkDrivesForTree(net.Folders);
                    }
                }
                else
                {
                    IEnumerable<FolderViewModel> temp = childFolders.Where(folder => folder.FolderName == MyComputerName);
                    if (temp != null && temp.Count() > 0)
                    {
                        FolderViewModel comp = temp.First();
                        LoadLogicalDrivesForTree(comp.Folders);
                    }
                }

                return null;
            }

            // A marker whose children are already loaded also reaches this point; it has no
            // separator and equals no child name, so the result is null.
            if (string.IsNullOrEmpty(path) || childFolders.Count == 0)
                return null;

            string folderName = path;

            // The segment keeps its separator: "D:\Backups\Old" splits into "D:\" and
            // "Backups\Old". A path with no separator is matched whole and ends the walk.
            if (path.Contains('/') || path.Contains('\\'))
            {
                int slashPos = path.IndexOfAny(new char[] { '/', '\\' });
                folderName = path.Substring(0, slashPos + 1);
                path = path.Substring(slashPos + 1);
            }
            else
                path = null;

            IEnumerable<FolderViewModel> matchingFolders = childFolders.Where(folder => folder.FolderName == folderName);

            if (matchingFolders != null && matchingFolders.Count() > 0)
            {
                FolderViewModel folderItem = matchingFolders.First();
                folderItem.IsExpanded = true;
                // An empty or null remainder makes the recursion return null, so the node matched
                // here becomes the result; "D:\" therefore selects the drive node itself.
                FolderViewModel selected = Expand(folderItem.Folders, path);
                return selected ?? folderItem;
            }

            return null;
        }
    }
}
