/*
 * Builds and drives the browse tree for choosing a backup destination, fed by a target root picker
 * and by tree view events. A "targetChanged" message rebuilds the root list, either a network node
 * with one child per server or a single drive node with its first level of folders. Deeper levels
 * load only when a node is expanded or selected. Selecting a node sets TargetPath, and a
 * "createTargetRootFolder" message makes a folder under the current node. Throughout, a lower-case
 * first character in a node or target path marks a disconnected drive, and such nodes are never
 * enumerated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using Alphaleonis.Win32.Filesystem;
using BackupSettings.Resources;
using BackupSettings.TreeBrowser.Model;
using BackupUtilities;
using FolderBrowser;
using FolderBrowser.NetworkEnumerator;
using Shared;
using DriveInfo = Alphaleonis.Win32.Filesystem.DriveInfo;
using FileAttributes = System.IO.FileAttributes;
using TargetDrive=BackupSettings.Model.BackupTargets;
using DisplayFolder=BackupSettings.TreeBrowser.Controllers.DirectoryDisplayItem;
using FolderViewModel=FolderBrowser.FolderViewModel;
using NativeMethods = BackupUtilities.NativeMethods;    

namespace BackupSettings.TreeBrowser.Controllers
{
    // this controller invokes from the target root combo-box
    public class TargetRootController : BaseController
    {
        /// <summary>
        /// Not invoked anywhere in this class.
        /// </summary>
        public CreateFolderDelegate mCreateFolderCallback = null;
        /// <summary>
        /// Invoked by SetTargetTreePath to expand the tree to a target path. Stays null unless
        /// assigned from outside, and that case is tolerated through the null-conditional call.
        /// </summary>
        public ExpandTargetPathDelegate mExpandTargetPathCallback;
        /// <summary>
        /// Static, so one flag is shared by every instance. While it is true, expansion,
        /// selection-driven path updates and "targetChanged" rebuilds are all skipped.
        /// </summary>
        public static bool _IgnoreSelections;
        /// <summary>
        /// The list of root nodes that DataSource publishes. It is replaced on each "targetChanged"
        /// rebuild, and GetTargetTreePath starts its search at element 0.
        /// </summary>
        public IList<TargetDisplayItem> mRootItem = null;
        private IList<TargetDisplayItem> mDataSource;
        private int mTabNumber = 0;
        /// <summary>
        /// True only when the configuration enables executive or survival software and a SkyDrive
        /// folder path was found. When false, ExpandFolder hides that folder.
        /// </summary>
        private bool mAllowSkyDrive = false;


        private string _targetPath = String.Empty;
        private string _targetPathDis = String.Empty;
        private TargetDisplayItem mCurrentItem;
        /// <summary>
        /// Remembers the path of a drive that is not ready, stored with its first letter lowered.
        /// ItemSelected shows this path when a disconnected node is picked.
        /// </summary>
        private string mDisconnectedPath = string.Empty;
        private string mSkyDrivePath = string.Empty;

        /// <summary>
        /// Raises a change notification on every set, even when the value is unchanged.
        /// </summary>
        public TargetDisplayItem CurrentItem
        {
            get { return mCurrentItem; }
            set
            {
                mCurrentItem = value;
                OnPropertyChanged("CurrentItem");
            }
        }

        public IList<TargetDisplayItem> DataSource
        {
            get { return mDataSource; }
            set
            {
                mDataSource = value;
                OnPropertyChanged("DataSource");
            }
        }

        /// <summary>
        /// Raises a change notification only when the value actually differs.
        /// </summary>
        public string TargetPath
        {
            get { return _targetPath; }
            set
            {
                if (value == _targetPath) return;
                _targetPath = value;
                OnPropertyChanged("TargetPath");
            }
        }

        /// <summary>
        /// Secondary display text for the target. It is "(Drive Disconnected)" for an offline drive
        /// and empty otherwise.
        /// </summary>
        public string TargetPathDis
        {
            get { return _targetPathDis; }
            set
            {
                if (value == _targetPathDis) return;
                _targetPathDis = value;
                OnPropertyChanged("TargetPathDis");
            }
        }

        public delegate void CreateFolderDelegate(TargetDisplayItem tdi);
        public delegate void ExpandTargetPathDelegate(string target, int tabCount);
        /// <summary>
        /// Each setup step has its own try/catch, so a failure in one step is logged and the
        /// following steps still run. DataSource starts out null because mRootItem is still null
        /// here.
        /// </summary>
        public TargetRootController()
        {
            try
            {
                // An empty result leaves mAllowSkyDrive false, so any folder matching the path
                // gets filtered during expansion.
                mSkyDrivePath = BackupUtilities.Shared.GetSpecialFolderPath.GetSkyDriveFolder(MainWindow.mAppLog);
                mAllowSkyDrive = (BackupConfig.Instance.ConfigExecutiveSoftware || BackupConfig.Instance.ConfigSurvivalSoftware) && mSkyDrivePath != string.Empty;
            }
            catch (Exception ex)
            {
                MainWindow.mAppLog.LogError("TargetRootController: SkyDrive exception error=" + ex.Message);
            }
            
            try
            {
                // The tab index is taken from the mediator at construction time.
                mTabNumber = Mediator.mCurrentMediator;
            }
            catch (Exception ex)
            {
                MainWindow.mAppLog.LogError("TargetRootController: mTabNumber exception error=" + ex.Message);
            }
            try
            {
                // register myself with the mediator so that i can rx messages 
                Mediator.Register(this, "targetChanged",
                                        "getTargetItems",
                                        "setTargetPath",
                                        "createTargetRootFolder");
            }
            catch (Exception ex)
            {
                MainWindow.mAppLog.LogError("TargetRootController: Mediator.Register exception error=" + ex.Message);
            }
            
            try
            {
                // mRootItem is still null at this point, so the bound tree starts empty until a
                // "targetChanged" message arrives.
                DataSource = mRootItem;
            }
            catch (Exception ex)
            {
                MainWindow.mAppLog.LogError("TargetRootController: mRootItem exception error=" + ex.Message);
            }

        }

        //▌─────────────────────────────────▌ LAZY LOAD OF TREEVIEW NODES ▐──────────────────────────────────▌

        public void ItemExpanded(object sender, RoutedEventArgs e)
        {
            try
            {
                // The return still passes through the finally block, which resets the cursor
                // override.
                if (_IgnoreSelections) return;

                Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;

                // The header of the expanded TreeViewItem is the bound TargetDisplayItem.
                var item = (TargetDisplayItem) (((System.Windows.Controls.TreeViewItem) e.OriginalSource).Header);

                if (item == null) return;

                // A lower-case first character marks a disconnected drive, so nothing is
                // enumerated for it. Server nodes list their shares, and every other node lists
                // its subfolders.
                if (!char.IsLower(item.Path[0]))
                {
                    if (item.NodeType == FolderViewModel.BrowserNodeType.NetworkServer)
                        LoadNetworkShares(item);
                    else
                        ExpandFolder(item);

                    item.IsExpanded = true;
                }
            }
            catch(Exception ex)
            {
                MainWindow.mAppLog.LogError("ItemExpanded: Exception error=" + ex.Message);
            }
            finally
            {
                // Clears the wait cursor whether expansion succeeded, returned early or threw.
                Mouse.OverrideCursor = null;
            }
        }

        //▌─────────────────────────────────▌ ITEM SELECTED / TREEVIEW NODE ▐──────────────────────────────────▌

        public void ItemSelected(object sender, RoutedEventArgs e)
        {
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;

                // CurrentItem and the backup-items flag are updated even while selections are
                // ignored. Only the path logic below honours _IgnoreSelections.
                CurrentItem = (e.OriginalSource as System.Windows.Controls.TreeView).SelectedItem as TargetDisplayItem;
                // A backup can be set only on a drive, a drive folder or a network share.
                // Selecting the network node or a server clears the flag.
                BackupSettings.Dialogs.BackupJobBrowser.IsBackupItemsChecked = (CurrentItem.NodeType == FolderViewModel.BrowserNodeType.LogicalDrive ||
                    CurrentItem.NodeType == FolderViewModel.BrowserNodeType.DriveFolder ||
                    CurrentItem.NodeType == FolderViewModel.BrowserNodeType.NetworkShare);

                if (mCurrentItem != null && !_IgnoreSelections)
                {
                    // The network root is not a real path, so selecting it clears the target.
                    if (mCurrentItem.NodeType == FolderViewModel.BrowserNodeType.MyNetwork)
                    {
                        TargetPath = string.Empty;
                    }
                    else
                    {
                        // A trailing backslash is added unless the path is a bare drive root. For
                        // example, "D:\Backups" (10 chars) becomes "D:\Backups\", while "D:\" (3
                        // chars) stays as it is.
                        if (mCurrentItem.Path.Length > 3)
                            TargetPath = mCurrentItem.Path + "\\";
                        else
                            TargetPath = mCurrentItem.Path;
                    }
                    // Same expansion rule as ItemExpanded, so selecting a node also loads and
                    // opens its children.
                    if (!char.IsLower(mCurrentItem.Path[0]))
                    {
                        //expand network nodes
                        if (mCurrentItem.NodeType == FolderViewModel.BrowserNodeType.NetworkServer)
                            LoadNetworkShares(mCurrentItem);
                        else
                            ExpandFolder(mCurrentItem);

                        mCurrentItem.IsExpanded = true;

                        TargetPathDis = string.Empty;
                    }
                    else
                    {
                        // For a disconnected node the stored lowered path is shown in place of the
                        // node path, together with the disconnected label.
                        TargetPath = mDisconnectedPath;
                        TargetPathDis = "(Drive Disconnected)";
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.mAppLog.LogError("ItemSelected: Exception error=" + ex.Message);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        //▌─────────────────────────────────▌ EXPAND FOLDER ▐──────────────────────────────────▌

        internal void ExpandFolder(TargetDisplayItem dir)
        {
            try
            {
                // Enumeration runs only while the node still holds placeholder children. Once
                // ContainsDummyItems is cleared, expanding the node again keeps the children
                // already loaded.
                if (dir != null && dir.ContainsDummyItems == true)
                {
                    dir.ChildItems.Clear();
                    // When the path contains a '/', everything up to and including the first '/'
                    // or '\' is dropped. For example, "x/D:\Data" becomes "D:\Data".
                    if (dir.Path.Contains('/'))
                    {
                        var index = dir.Path.IndexOfAny(new char[] {'/','\\'});
                        dir.Path = dir.Path.Substring(index+1);
                    }
                    // A backslash is always appended, so both "D:" and "D:\Data" are listed as
                    // directories. "D:\" becomes "D:\\" here.
                    var directories = FileSystemDataService.GetChildDirectories(dir.Path + "\\");
                    if (directories != null)
                    {
                        foreach (var item in
                                directories.Select(x => new TargetDisplayItem(false)
                                {
                                    Name = x.Name,
                                    Path = x.FullName,
                                    Attrib = x.Attributes
                                }))
                        {
                            // Each child is handled in its own try, so one unreadable entry is
                            // logged and skipped without stopping the rest.
                            try
                            {
                                // Reparse points such as junctions and symlinks are left out of
                                // the tree.
                                if ((item.Attrib & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint) continue;

                                if (mAllowSkyDrive == false && item.Path == mSkyDrivePath)
                                    continue;

                                NativeMethods.SHFILEINFO shinfo = new NativeMethods.SHFILEINFO();

                                // When the shell returns a display name, it replaces the raw
                                // folder name shown in the tree.
                                if (NativeMethods.SHGetFileInfo(item.Path, 128u, out shinfo,
                                            (uint) Marshal.SizeOf(typeof (NativeMethods.SHFILEINFO)),
                                            NativeMethods.SHGFI_DISPLAYNAME) != 0)
                                {
                                    item.Name = shinfo.szDisplayName;
                                }

                                item.NodeType = FolderViewModel.BrowserNodeType.DriveFolder;
                                item.FolderIcon = "pack://application:,,,/AppImages;component/Images/FolderClosed.png";
                                item.mParent = dir;
                                // A child is ticked when its parent is ticked, but an unticked
                                // parent leaves the child's default state alone.
                                if (dir.IsChecked == true)
                                    item.IsChecked = true;
                                dir.ChildItems.Add(item);
                            }
                            catch (Exception ex)
                            {
                                MainWindow.mAppLog.LogError("ItemExpanded: Child item error=" + ex.Message + " Name=" +
                                                          item.Name);
                            }
                        }
                        // Cleared only when the directory listing came back non-null. After a null
                        // listing the node has no children but stays marked for another attempt.
                        dir.ContainsDummyItems = false;
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.mAppLog.LogError("ExpandFolder: Exception error=" + ex.Message);
            }
        }

        //▌─────────────────────────────────▌ LOAD NETWORK SHARES ▐──────────────────────────────────▌

        internal void LoadNetworkShares(TargetDisplayItem dir)
        {
            try
            {
                // Unlike ExpandFolder, this method does not check ContainsDummyItems, so the
                // shares are fetched again and the list is rebuilt on every call.
                GetNetShares netShare = new GetNetShares();

                var netShares = netShare.EnumNetShares(dir.Path);

                dir.ChildItems.Clear();

                foreach (GetNetShares.SHARE_INFO_1 shi1 in netShares)
                {
                    try
                    {
                        // Only entries of type 0 become nodes, and all other share types are
                        // skipped.
                        if (shi1.shi1_type == 0) // is disk
                        {
                            TargetDisplayItem childItem = new TargetDisplayItem(false);
                            childItem.Name = shi1.shi1_netname;
                            // The share path is built from the server path. For example,
                            // "\\SERVER" and "Docs" give "\\SERVER\Docs".
                            childItem.Path = dir.Path + "\\" + shi1.shi1_netname;
                            childItem.IsRootLevel = false;
                            childItem.mParent = dir;
                            childItem.NodeType = FolderViewModel.BrowserNodeType.NetworkShare;
                            childItem.FolderIcon = "pack://application:,,,/AppImages;component/Images/NetShare.png";
                            dir.ChildItems.Add(childItem);
                        }
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        Console.WriteLine(ex.Message);
                    }
                    catch (Exception exi)
                    {
                        Console.WriteLine(exi.Message);
                    }
                }
                // Cleared even when no shares were found, so the server shows as an empty, loaded
                // node.
                dir.ContainsDummyItems = false;
            }
            catch (Exception ex)
            {
                MainWindow.mAppLog.LogError("LoadNetworkShares: Exception error=" + ex.Message);
            }
        }

        //▌─────────────────────────────────▌ RECURSE SELECTED TREE NODES ▐──────────────────────────────────▌

        private string RecurseSelectedTreeNodes(DirectoryDisplayItem tdi)
        {
            string targetPath = string.Empty;
            try
            {
                if (tdi.IsRootLevel == true)
                {
                    // A node that matches returns its own path without searching its children.
                    return tdi.Path;
                }

                for (int n = 0; tdi.ChildItems != null && n < tdi.ChildItems.Count; n++)
                {
                    if (tdi.ChildItems[n].mIsDummy == false)
                    {
                        targetPath = RecurseSelectedTreeNodes(tdi.ChildItems[n]);

                        if (targetPath != string.Empty)
                            return targetPath;
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.mAppLog.LogError("RecurseSelectedTreeNodes: Exception=" + ex.Message);
            }

            return targetPath;
        }

        //▌─────────────────────────────────▌ MESSAGE NOTIFICATION  ▐──────────────────────────────────▌
        
        public override void MessageNotification(string message, object args)
        {
            // Of the messages registered in the constructor, only "targetChanged" and
            // "createTargetRootFolder" are handled here, and any other message falls through with
            // no effect.
            switch (message)
            {
                case "targetChanged":
                    {
                        try
                        {
                            if (_IgnoreSelections) return;

                            Mouse.OverrideCursor = Cursors.Wait;

                            var item = args as TargetDrive;

                            // The rebuild is skipped when the chosen root directory string equals
                            // the current node's Name.
                            if (DataSource != null && mCurrentItem != null && item.RootDir == mCurrentItem.Name)
                                return;

                            // A fresh list is built, so the tree is replaced rather than merged.
                            mRootItem = new List<TargetDisplayItem>();
                            if (item.IsNetworkDevice == true)
                            {
                                TargetDisplayItem root = new TargetDisplayItem(true);

                                root.Name = AppStrings.ItemBrowser_NodeNetwork;
                                root.Path = AppStrings.ItemBrowser_NodeNetwork;
                                root.NodeType = FolderViewModel.BrowserNodeType.MyNetwork;
                                root.FolderIcon = "pack://application:,,,/AppImages;component/Images/MyNetwork.png";

                                mRootItem.Add(root);

                                NetNodes nn = new NetNodes();
                                // Discovers servers with disk resources on the global network.
                                // Each one becomes a server node whose shares load when it is
                                // expanded or selected.
                                var nodes = nn.EnumerateNetworkNodes(FolderBrowser.NetworkEnumerator.NativeMethods.ResourceScope.RESOURCE_GLOBALNET, FolderBrowser.NetworkEnumerator.NativeMethods.ResourceType.RESOURCETYPE_DISK,
                                    FolderBrowser.NetworkEnumerator.NativeMethods.ResourceUsage.RESOURCEUSAGE_ALL, FolderBrowser.NetworkEnumerator.NativeMethods.ResourceDisplayType.RESOURCEDISPLAYTYPE_SERVER);

                                root.ChildItems.Clear();

                                foreach (var node in nodes)
                                {
                                    TargetDisplayItem childItem = new TargetDisplayItem(true);
                                    childItem.Name = node;
                                    childItem.Path = node;
                                    childItem.IsRootLevel = false;
                                    childItem.mParent = root;
                                    childItem.NodeType = FolderViewModel.BrowserNodeType.NetworkServer;
                                    childItem.FolderIcon = "pack://application:,,,/AppImages;component/Images/MyComputer.png";
                                    root.ChildItems.Add(childItem);
                                }
                                root.ContainsDummyItems = false;
                            }
                            else
                            {
                                TargetDisplayItem root = new TargetDisplayItem(true);

                                // The label is the volume label plus the first two characters of
                                // the root. For example, "D:\" with label "Data" gives "Data
                                // (D:)". This is computed before RootDir may be rewritten below.
                                root.Name = new DriveInfo(item.RootDir).VolumeLabel + " (" + item.RootDir.Substring(0, 2) + ")";
                                root.Path = item.RootDir;
                                root.NodeType = FolderViewModel.BrowserNodeType.LogicalDrive;
                                root.FolderIcon = "pack://application:,,,/AppImages;component/Images/drive.png";
                                mRootItem.Add(root);

                                int len = 512;
                                System.Text.StringBuilder sb = new System.Text.StringBuilder(len);

                                // For a mapped drive this yields the remote path in a
                                // 512-character buffer. When a name comes back, it overwrites
                                // RootDir on the caller's target object, so later listing uses the
                                // network path.
                                NativeMethods.WNetGetConnection(item.RootDir[0] + ":", sb, ref len);
                                if (sb.Length > 0)
                                {
                                    item.RootDir = sb.ToString();
                                }

                                root.ChildItems.Clear();

                                // A lower-case first letter marks a disconnected drive. Its
                                // folders are not listed, and the first such root seen is stored
                                // in mDisconnectedPath.
                                if (!char.IsLower(item.RootDir[0]))
                                {
                                    var directories = FileSystemDataService.GetChildDirectories(item.RootDir);
                                    if (directories != null)
                                    {
                                        foreach (var subItem in
                                            directories.Select(x => new TargetDisplayItem(false)
                                            {
                                                Name = x.Name,
                                                Path = x.FullName,
                                                Attrib = x.Attributes
                                            }))
                                        {
                                            if ((subItem.Attrib & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint) continue;

                                            // The shell display-name lookup is skipped for network
                                            // paths, so folders on a mapped drive keep their plain
                                            // names.
                                            if (subItem.Path.StartsWith(@"\\") == false)
                                            {
                                                NativeMethods.SHFILEINFO shinfo = new NativeMethods.SHFILEINFO();

                                                if (NativeMethods.SHGetFileInfo(subItem.Path, 128u, out shinfo,
                                                    (uint)Marshal.SizeOf(typeof(NativeMethods.SHFILEINFO)),
                                                    NativeMethods.SHGFI_DISPLAYNAME) != 0)
                                                {
                                                    subItem.Name = shinfo.szDisplayName;
                                                }
                                            }

                                            subItem.NodeType = FolderViewModel.BrowserNodeType.DriveFolder;
                                            subItem.FolderIcon = "pack://application:,,,/AppImages;component/Images/FolderClosed.png";
                                            subItem.mParent = root;
                                            root.ChildItems.Add(subItem);
                                        }
                                        // Left set when the listing is null, so a later expand or
                                        // select of the root retries enumeration.
                                        root.ContainsDummyItems = false;
                                    }
                                }
                                else if (mDisconnectedPath == string.Empty)
                                    mDisconnectedPath = item.RootDir;
                            }
                            // Published even when a disconnected drive left the root without
                            // children.
                            DataSource = mRootItem;
                        }
                        catch(Exception ex)
                        {
                            MainWindow.mAppLog.LogError("MessageNotification: TargetSelectedChanged error=" + ex.Message);
                        }
                        finally
                        {
                            Mouse.OverrideCursor = null;
                        }
                        break;
                    }
                case "createTargetRootFolder":
                    try
                    {
                        string fname = args as string;

                        // Rejects a name with illegal characters before any check against the file
                        // system.
                        if (BackupUtil.IsIllegalCharacter(fname))
                        {
                            System.Windows.MessageBox.Show("A folder name can't contain any of the following characters: *\\/:*?\"<>|", SkinSettingsAccess.ProductName);
                            return;
                        }

                        // The duplicate check compares Name values without regard to case. Because
                        // names may be shell display names, this matches what the user sees rather
                        // than the name on disk.
                        foreach (var item in mCurrentItem.ChildItems)
                        {
                            if (item.Name.ToUpper() == fname.ToUpper())
                            {
                                System.Windows.MessageBox.Show("A folder with this name already exists.", SkinSettingsAccess.ProductName);
                                return;
                            }
                        }

                        // Joins with exactly one separator. For example, "D:\" plus "New" gives
                        // "D:\New", and "D:\Data" plus "New" gives "D:\Data\New".
                        string dirname = (mCurrentItem.Path[mCurrentItem.Path.Length - 1] == '\\') ? mCurrentItem.Path + fname : mCurrentItem.Path + @"\" + fname;

                        Alphaleonis.Win32.Filesystem.Directory.CreateDirectory(dirname);

                        // The new node is added without a parent link and without placeholder
                        // children.
                        mCurrentItem.ChildItems.Add(new TargetDisplayItem(false)
                        {
                            Name = fname,
                            Path = dirname,
                            Attrib = FileAttributes.Directory,
                            NodeType = FolderViewModel.BrowserNodeType.DriveFolder,
                            FolderIcon = "pack://application:,,,/AppImages;component/Images/FolderClosed.png"
                        });

                        // IsRootLevel is set later at background priority, on whatever child is
                        // last when the queued work runs. That flag makes GetTargetTreePath return
                        // the new folder's path.
                        Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new ThreadStart(() => { mCurrentItem.ChildItems[mCurrentItem.ChildItems.Count - 1].IsRootLevel = true; }));

                    }
                    catch (Exception ex)
                    {
                        MainWindow.mAppLog.LogError("MessageNotification: CreateTargetRootFolder error=" + ex.Message);
                    }

                    break;
            }
        }

        /// <summary>
        /// Returns empty until a "targetChanged" rebuild has filled mRootItem.
        /// </summary>
        public override string GetTargetTreePath()
        {
            // mRootItem[0] is read without a count check.
            if (mRootItem == null || mRootItem[0] == null)
                return string.Empty;

            return RecurseSelectedTreeNodes(mRootItem[0]);
        }

        /// <summary>
        /// Acts only once a root list exists. The first character of target chooses the handling,
        /// so target needs at least one character.
        /// </summary>
        public override void SetTargetTreePath(string target, int tabCount)
        {
            if (mRootItem != null)
            {
                // A network path or a connected drive is expanded through the callback, with the
                // version folder removed, and the call blocks until the dispatcher runs it. A
                // lower-case, disconnected path is only shown as the target.
                if(target[0] == '\\' || !char.IsLower(target[0]))
                {
				    Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new ThreadStart(() => { mExpandTargetPathCallback?.Invoke(BackupUtil.RemoveVersionFolder(target),tabCount); }));
                }
                else
                {
                    TargetPath = target;
                }

                // For a local drive that is not ready, the path is stored with its first letter
                // lowered. For example, "E:\Backup" becomes "e:\Backup", which then marks the
                // drive as disconnected elsewhere.
                if (target[0] != '\\')
                {
                    var di = new DriveInfo(target);
                    if (!di.IsReady)
                        mDisconnectedPath = char.ToLower(target[0]) + target.Substring(1);
                }
                // Reassigned so the bound tree gets a change notification even though the list is
                // the same object.
                DataSource = mRootItem;
            }
        }
    }
}
