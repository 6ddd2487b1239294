/*
 * Builds a tree of folder nodes for a drive picker that fills itself in only as needed. The view
 * model starts with a single computer root node, and every assignment to SelectedFolder drives the
 * expansion. OnSelectedFolderChanged sends either a root marker or a real path into Expand. Expand
 * either loads a root's children once (drive nodes from the DriveItem list given to the
 * constructor, or servers from a network enumeration) or walks the path one separator-delimited
 * segment at a time, opening each node it matches. The names, name lengths and root markers are
 * static, so constructing any BrowserViewModel resets them for every instance.
 */
using BackupUtilities;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

namespace RestoreData
{
    public class DriveItem
    {
        public string DriveDisplay { get; set; } // Drive letter <Label>
        public string DriveCapacity { get; set; } // Total Size
        public string DriveUsedSpace { get; set; } // Used Space
        public string DriveFreeSpace { get; set; } // Free Space
        public bool MinimumFreeSpace { get; set; } // for enabling/disabling radio buttons
        /// <summary>
        /// Used space is computed as cap minus free before ToFileSize formats it; for example, a
        /// cap of 100 and a free value of 40 give a used value of 60.
        /// </summary>
        public DriveItem(string path, string label, UInt64 cap, UInt64 free, bool minFreeSpace)
        {
            DriveDisplay = path + "<" + label + ">";
            DriveCapacity = (cap).ToFileSize();
            DriveFreeSpace = (free).ToFileSize();
            DriveUsedSpace = (cap - free).ToFileSize();
            MinimumFreeSpace = minFreeSpace;
        }
    }

    public class BrowserViewModel : ViewModelBase
    {
        public static string LIBRARY_ICON = (BackupUtilities.Shared.GetSpecialFolderPath.GetWindowsFolder()+ "\\explorer.exe").ToUpper();
        public static string DRIVES_ICON = (BackupUtilities.Shared.GetSpecialFolderPath.GetSystemFolder()+ "\\RecoveryDrive.exe").ToUpper();

        /// <summary>
        /// Paths that mark the computer and network roots. Expand looks for them with IndexOf, so
        /// any path that contains one of these strings is treated as a request to load that root.
        /// </summary>
        public const string _ComputerRoot = "#$%^";
        public const string _NetworkRoot = "@*&^";

        /// <summary>
        /// 512 * 1024 * 1024 is 536,870,912 bytes (512 MiB), which still fits in an int before it
        /// widens to UInt64.
        /// </summary>
        public static UInt64 _MinCapacity = 512 * 1024 * 1024; // minimum size allowed for backup drive
        public static int _myComputerNameLen;
        public static int _myNetworkNameLen;
        /// <summary>
        /// Each flag is set once a root's children are loaded, so Expand does not load them again
        /// for this instance.
        /// </summary>
        public bool mDrivesExpanded;
        public bool mNetworkExpanded;

        private static string _myComputerName;
        public static string MyComputerName { get { return _myComputerName; } set { _myComputerName = value; } }

        private static string _myNetworkName;
        public static string MyNetworkName { get { return _myNetworkName; } set { _myNetworkName = value; } }

        public static bool _noSubFolders = false;

        private string _selectedFolder;
        public string SelectedFolder
        {
            get { return _selectedFolder; }
            set
            {
                _selectedFolder = value;
                // Every assignment starts an expansion, even one that repeats the current value,
                // and no change notification is raised for SelectedFolder itself.
                OnSelectedFolderChanged();
            }
        }

        private string _displayFolder;
        public string DisplayFolder
        {
            get { return _displayFolder; }
            set { _displayFolder = value; OnPropertyChanged("DisplayFolder"); }
        }

        public ObservableCollection<FolderViewModel> Folders { get; set; }

        private bool _expanding;
        private bool _displayNetwork;
        private IList<DriveItem> mDrives;

        /// <summary>
        /// Resets the shared static names and their lengths, then builds the root list with the
        /// computer node, whose path is _ComputerRoot. Drives are not loaded until a selection
        /// reaches Expand.
        /// </summary>
        public BrowserViewModel(bool displayNetwork, IList<DriveItem> drives)
        {
            mDrives = drives;
            
            _noSubFolders = false;
            mDrivesExpanded = false;
            mNetworkExpanded = false;
            _displayNetwork = false;

            MyComputerName = "Computer";
            _myComputerNameLen = MyComputerName.Length;
            MyNetworkName = "Network";
            _myNetworkNameLen = MyNetworkName.Length;

            Folders = new ObservableCollection<FolderViewModel>();
            Folders.Add(new FolderViewModel
            {
                Root = this,
                FolderPath = _ComputerRoot,
                FolderName = MyComputerName,
                NodeType = FolderViewModel.BrowserNodeType.MyComputer,
                FolderIcon = "pack://application:,,,/AppImages;component/Images/MyComputer.png",
            });
            if (_displayNetwork)
            {
                Folders.Add(new FolderViewModel
                {
                    Root = this,
                    FolderPath = _NetworkRoot,
                    FolderName = MyNetworkName,
                    NodeType = FolderViewModel.BrowserNodeType.MyNetwork,
                    FolderIcon = "pack://application:,,,/AppImages;component/Images/MyNetwork.png",
                });
            }
        }

        /// <summary>
        /// Each drive node is named by the first three characters of DriveDisplay; for example,
        /// "C:\&lt;System&gt;" gives "C:\", which is the form Expand produces for a first path
        /// segment. A DriveDisplay shorter than three characters makes Substring throw, and that
        /// drive is skipped.
        /// </summary>
        private void LoadLogicalDrivesForTree(ObservableCollection<FolderViewModel> childFolders)
        {
            foreach (DriveItem drive in mDrives)
            {
                try
                {
                    childFolders.Add(new FolderViewModel
                    {
                        Root = this,
                        FolderPath = MyComputerName,
                        FolderName = drive.DriveDisplay.Substring(0,3),
                        NodeType = FolderViewModel.BrowserNodeType.LogicalDrive,
                        FolderIcon = "pack://application:,,,/AppImages;component/Images/drive.png",
                    });
                }
                catch (Exception)
                {
                    continue;
                }
            }
            mDrivesExpanded = true;
        }

        private void LoadNetworkDrivesForTree(ObservableCollection<FolderViewModel> childFolders)
        {
            // The wait cursor stays in place while the servers are enumerated and their nodes are
            // added, and is cleared afterwards.
            Mouse.OverrideCursor = Cursors.Wait;
            RestoreData.NetworkEnumerator.NetNodes enumNet = new RestoreData.NetworkEnumerator.NetNodes();
            var names = enumNet.EnumerateNetworkNodes(NativeMethods.ResourceScope.RESOURCE_GLOBALNET,
                                         NativeMethods.ResourceType.DISK,
                                         NativeMethods.ResourceUsage.ALL,
                                         NativeMethods.ResourceDisplayType.SERVER);
            // A server whose node can't be built is skipped, and the rest still load.
            foreach (string name in names)
            {
                try
                {
                    childFolders.Add(new FolderViewModel
                    {
                        Root = this,
                        FolderPath = MyNetworkName,
                        FolderName = name,
                        NodeType = FolderViewModel.BrowserNodeType.NetworkServer,
                        FolderIcon = "pack://application:,,,/AppImages;component/Images/MyComputer.png",
                    });
                }
                catch (Exception)
                {
                    continue;
                }
            }
            mNetworkExpanded = true;
            Mouse.OverrideCursor = null;
        }

        private void OnSelectedFolderChanged()
        {
            // Double-check we're not getting into an infinite loop here
            if (!_expanding)
            {
                try
                {
                    // The flag makes the nested SelectedFolder assignment, which opening a node
                    // causes, return at once, so only this outer call does any expanding.
                    _expanding = true;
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
                        // "Computer" matches the root node by name and opens it. Because the name
                        // has no separator, the inner call gets a null path and returns null, so
                        // the root node itself comes back.
                        var computerNode = Expand(Folders, MyComputerName);
                        // While the drives are not yet loaded, this call finds the node named
                        // MyComputerName and fills it. Once they are loaded, the marker matches no
                        // node name and the call returns null.
                        Expand(Folders, _ComputerRoot);
                        if (computerNode != null) Expand(computerNode.Folders, path);
                    }
                }
                finally
                {
                    _expanding = false;
                }
            }
        }

        private FolderViewModel Expand(ObservableCollection<FolderViewModel> childFolders, string path)
        {
            // When a path holds both markers, the network load takes precedence over the drive
            // load.
            var expandLogical = (!mDrivesExpanded && path != null && (path.IndexOf(_ComputerRoot) != -1)) ? 1 : 0;
            var expandNetwork = (!mNetworkExpanded && path != null && (path.IndexOf(_NetworkRoot) != -1)) ? 1 : 0;

            if (expandLogical != 0 || expandNetwork != 0)
            {
                if (expandNetwork != 0)
                {
                    var networkNodes = childFolders.Where(folder => folder.FolderName == MyNetworkName);
                    if (networkNodes != null && networkNodes.Count() > 0)
                    {
                        FolderViewModel dummyServer = networkNodes.First();
                        LoadNetworkDrivesForTree(dummyServer.Folders);
                    }
                }
                else
                {
                    var computerNodes = childFolders.Where(folder => folder.FolderName == MyComputerName);
                    if (computerNodes != null && computerNodes.Count() > 0)
                    {
                        FolderViewModel dummy = computerNodes.First();
                        LoadLogicalDrivesForTree(dummy.Folders);
                    }
                }
                // A load request returns null no matter what was loaded.
                return null;
            }

            if (string.IsNullOrEmpty(path) ||
                childFolders.Count == 0) return null;

            string folderName = path;

            // set up to recurse one level deeper if there are more levels in the path
            if (path.Contains('/') || path.Contains('\\'))
            {
                var pos = path.IndexOfAny(new char[] { '/', '\\' });
                folderName = path.Substring(0, pos + 1);
                path = path.Substring(pos + 1);  // remove the child path (one level)
            }
            else
                path = null;     // means this will be the last node in the tree we'll want to return

            // Only the first node whose name matches exactly, with case counted, is used. If a
            // deeper segment finds nothing, the recursion returns null and this node is returned
            // instead, so the result is the deepest node matched, or null when the first segment
            // fails.
            var matches = childFolders.Where(folder => folder.FolderName == folderName);
            if (matches != null && matches.Count() > 0)
            {
                var folder = matches.First();
                folder.IsExpanded = true;

                var expandedFolder = Expand(folder.Folders, path);
                if (expandedFolder != null)
                {
                    return expandedFolder;
                }

                return folder;   // final node in the tree, to be returned
            }

            return null;
        }
    }
}
