/*
 * Builds the tree of backups to restore from and fills it in lazily. The constructor registers
 * with Mediator and fills the static root list from the job repository and the cloud root catalog.
 * Expanding a node goes from ItemExpanded to Expand, which swaps the placeholder child for real
 * children chosen by node type, mostly through AddChild. Selecting a node goes from ItemSelected
 * to ShowStatus, which docks a status panel in the main window, and then sends "directoryChanged".
 * The roots, the selected node, the current panel and the progress control are static, so every
 * instance shares them.
 */
namespace RestoreData.TreeBrowser.Controllers
{
    #region using...

    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using Alphaleonis.Win32.Filesystem;
    using BackupUtilities;
    using SqlItemQueue;
    using RestoreData.TreeBrowser.Model;
    using RestoreData.TreeBrowser.Views;
    using NodeType = DirectoryDisplayItem.NodeType;

    #endregion

    /// <summary>
    /// The tree of backups to restore from: a root per system, VHD and data job and per computer
    /// with cloud backups. Children are read when a node is expanded; selecting a node shows its
    /// status panel in the main window and lists its files.
    /// </summary>
    public class DirectorySelectorController : BaseController
    {
        /// <summary>
        /// Static and bound as DataSource; LoadRootItems clears and refills this same collection,
        /// so the tree follows without being rebound.
        /// </summary>
        public static ObservableCollection<DirectoryDisplayItem> mRootItem = new ObservableCollection<DirectoryDisplayItem>();
        /// <summary>
        /// Set only by ItemSelected, so it is never a placeholder node.
        /// </summary>
        public static DirectoryDisplayItem mSelectedTreeItem;
        /// <summary>
        /// The status panel of the selected node (MainWindow.gridControlDock).
        /// </summary>
        public static UserControl mCurrentControl;
        /// <summary>
        /// Created once; MessageNotification calls it on every check message it receives.
        /// </summary>
        public static StatusProgress mProgressControl = new StatusProgress();

        public DirectorySelectorController()
        {
            // "folderChecked" and "fileItemChecked" have no case of their own and reach the
            // default branch of MessageNotification.
            Mediator.Register(this, "externalDeviceConnected", "setSourceItem", "folderChecked", "folderUnchecked", "fileItemChecked");
            // Every new instance clears and rebuilds the shared root list.
            LoadRootItems();
        }

        public ObservableCollection<DirectoryDisplayItem> DataSource
        {
            get { return mRootItem; }
        }

        /// <summary>
        /// Job roots come first, in repository order, then one root per computer in the cloud
        /// catalog. Cloud jobs from the repository are skipped because the catalog lists them.
        /// </summary>
        private void LoadRootItems()
        {
            mRootItem.Clear();
            foreach (BackupJobs job in BackupJobRepository.Instance.mJobs)
            {
                if (job.IsCloudBackup)
                    continue;

                // The VHD test comes first, so a job that is both a VHD and a system backup
                // becomes a VhdJob.
                NodeType type = job.IsVhdSystemBackup ? NodeType.VhdJob : job.IsSystemBackup ? NodeType.SystemJob : NodeType.DataJob;
                DirectoryDisplayItem root = new DirectoryDisplayItem(type) { Name = job.JobName, mObj = job, IsRootLevel = true };
                mRootItem.Add(root);
            }

            // Cloud backups are listed per computer from the cloud root catalog.
            try
            {
                // Without a catalog file there are no cloud roots and nothing is logged.
                if (File.Exists(Logging.GetCloudRootDatabasePath()))
                {
                    SQLiteCloudRoot cloudRoot = new SQLiteCloudRoot(Logging.GetCloudRootDatabasePath(), MainWindow.Instance.mAppLog);
                    foreach (string pc in cloudRoot.GetRootPcs())
                    {
                        List<SQLiteCloudRootItem> items = cloudRoot.GetRootBackupItems(pc);
                        // A computer with no items gets no root. The node takes its name from the
                        // first item, and mObj holds the whole list for Expand.
                        if (items.Count > 0)
                            mRootItem.Add(new DirectoryDisplayItem(NodeType.CloudJob) { Name = items[0].PcName, mObj = items, IsRootLevel = true });
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure here keeps the job roots and any cloud roots added before it.
                MainWindow.Instance.mAppLog.LogError("DirectorySelectorController: Cloud catalog exception error=" + ex.Message);
            }
        }

        private DirectoryDisplayItem AddChild(DirectoryDisplayItem parent, NodeType type, string name, string path)
        {
            // A data job's targets and versions, and every folder below them, list the version folders.
            DirectoryDisplayItem child = new DirectoryDisplayItem(type) { Name = name, Path = path, mParent = parent, IsParentVer = parent.IsDataJob || parent.IsParentVer };
            // The child is not in the parent's list yet, so checking it does not make the parent
            // recompute its own state.
            if (parent.IsChecked == true)
                child.IsChecked = true;
            parent.ChildItems.Add(child);
            return child;
        }

        /// <summary>
        /// Replaces the placeholder child of a node by its real children.
        /// </summary>
        private void Expand(DirectoryDisplayItem item)
        {
            // Cleared once per node, so a node is read only on its first expansion; later changes
            // show only after LoadRootItems rebuilds the roots.
            if (!item.ContainsDummyItems)
                return;

            // Removing the placeholder before marking the node as expanded means a failure further
            // down leaves the node empty, and it is not read again.
            item.ChildItems.Clear();
            item.ContainsDummyItems = false;

            if (item.IsDataJob)
            {
                BackupJobs job = (BackupJobs)item.mObj;
                // Targets on a lower-case drive letter, missing folders and duplicate paths are
                // skipped.
                foreach (BackupJobItem jobItem in job.JobItems)
                {
                    // A lower-case drive letter marks a disconnected backup drive.
                    if (!char.IsLower(jobItem.TargetPath[0]) && Directory.Exists(jobItem.TargetPath) && !item.ChildItems.Any(x => x.Path == jobItem.TargetPath))
                        AddChild(item, NodeType.Target, jobItem.TargetPath, jobItem.TargetPath);
                }
                // The targets are version folders ("E:\Backups\<version>"); the job's versions lie beside
                // them and end in its short id, as BackupUtil.AppendVersionFolder names them.
                string shortId = Convert.ToBase64String(job.JobId.ToByteArray()).Replace('/', '_').Replace('+', '-').Substring(0, 22);
                // The short id is the first 22 characters of the job id in URL-style Base64; 16
                // bytes encode to 24 characters, the last two being padding. Each target's parent
                // folder is searched once. For a drive root such as "E:\" GetDirectoryName gives
                // null, so the target itself is searched.
                foreach (string target in job.mUniqueTargets.Select(x => System.IO.Path.GetDirectoryName(x) ?? x).Distinct())
                {
                    // A null result counts as no versions. The label is the folder name up to
                    // "@~", so "v1@~abc" becomes "Version: v1".
                    foreach (DirectoryInfo version in FileSystemDataService.GetVersionDirectories(target, shortId) ?? new List<DirectoryInfo>())
                        AddChild(item, NodeType.Version, "Version: " + version.Name.Substring(0, version.Name.IndexOf("@~")), version.FullName);
                }
            }
            else if (item.IsSystemJob)
            {
                // The system job shows the volumes of its backup drive (MainWindow.mDevice), whose
                // panel is StatusDrive.
                Devices device = MainWindow.Instance.mDevice;
                // A missing or disconnected drive leaves the job without children until the roots
                // are rebuilt.
                if (device != null && device.IsDeviceConnected)
                {
                    foreach (char letter in device.GetDriveLetters())
                        AddChild(item, NodeType.Target, letter + @":\", letter + @":\");
                }
            }
            else if (item.IsVhdJob)
            {
                BackupJobs job = (BackupJobs)item.mObj;
                Devices host;
                // An unknown signature leaves host null, and the node then shows the raw VhdHost
                // value.
                MainWindow.Instance.devices.mDeviceSigLookup.TryGetValue(job.VhdHost, out host);
                DirectoryDisplayItem hostItem = AddChild(item, NodeType.Folder, host != null ? host.DeviceModel : job.VhdHost, null);
                // The host node gets its VHD children at once, so its placeholder goes and it
                // counts as expanded; with no Path it holds no files.
                hostItem.ChildItems.Clear();
                hostItem.ContainsDummyItems = false;
                // The VHD list is reloaded before it is read.
                VhdRepository.Instance.LoadVhds();
                foreach (Vhds vhd in VhdRepository.Instance.GetVhdBackups())
                {
                    DirectoryDisplayItem vhdItem = AddChild(hostItem, NodeType.Vhd, System.IO.Path.GetFileName(vhd.VhdPath), vhd.VhdPath);
                    // Expand and ShowStatus for this node read the Vhds from mObj.
                    vhdItem.mObj = vhd;
                }
            }
            else if (item.IsVhd)
            {
                // An attached VHD shows the volumes of the VHD devices.
                if (((Vhds)item.mObj).IsVhdAttached)
                {
                    // This takes every connected VHD device, not only the one backed by this file.
                    foreach (Devices device in MainWindow.Instance.devices.mAllDeviceSigLookup.Values)
                    {
                        if (device.IsVhdDevice && device.IsDeviceConnected)
                        {
                            foreach (char letter in device.GetDriveLetters())
                                AddChild(item, NodeType.Target, letter + @":\", letter + @":\");
                        }
                    }
                }
            }
            else if (item.IsCloudJob)
            {
                foreach (SQLiteCloudRootItem backup in (List<SQLiteCloudRootItem>)item.mObj)
                {
                    // StartTime is read as DateTime ticks and shown in the current culture's
                    // format.
                    DirectoryDisplayItem backupItem = AddChild(item, NodeType.CloudBackup, new DateTime((long)backup.StartTime).ToString(), null);
                    backupItem.mObj = backup;
                }
            }
            else if (item.IsCloudBackup)
            {
                // The backup's catalog lies beside the cloud root catalog under the backup's file name.
                SQLiteCloudRootItem backup = (SQLiteCloudRootItem)item.mObj;
                DirectoryDisplayItem folder = AddChild(item, NodeType.Folder, backup.PcName, backup.PcName);
                folder.CloudId = backup.CloudId;
                folder.IsCloudPath = true;
                // The single child is a cloud folder named after the computer. Its mObj is the
                // path of the backup's own catalog, which lies in the cloud root catalog's folder.
                folder.mObj = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Logging.GetCloudRootDatabasePath()), backup.FileName);
            }
            else if (item.IsCloudPath)
            {
                foreach (DirectoryDisplayItem folder in FileSystemDataService.GetCloudFolders(item, CloudDriveDataTypes.Folder))
                {
                    // The check is copied before the folder joins the list, as AddChild does, so
                    // the parent is not recomputed.
                    if (item.IsChecked == true)
                        folder.IsChecked = true;
                    item.ChildItems.Add(folder);
                }
            }
            else if (item.Path != null)
            {
                // Passing IsParentVer lets the data service list version folders too; the folder's
                // attributes are kept on the node.
                foreach (DirectoryInfo folder in FileSystemDataService.GetChildDirectories(item.Path, item.IsParentVer) ?? new List<DirectoryInfo>())
                    AddChild(item, NodeType.Folder, folder.Name, folder.FullName).Attrib = folder.Attributes;
            }
        }

        public void ItemExpanded(object sender, RoutedEventArgs e)
        {
            // OriginalSource is the TreeViewItem that was expanded, and its DataContext is the
            // bound node.
            DirectoryDisplayItem item = (e.OriginalSource as TreeViewItem)?.DataContext as DirectoryDisplayItem;
            if (item == null)
                return;

            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                Expand(item);
            }
            catch (Exception ex)
            {
                MainWindow.Instance.mAppLog.LogError("DirectorySelectorController.ItemExpanded: Exception error=" + ex.Message);
            }
            // Failures are caught and logged above, so the wait cursor is always reset.
            Mouse.OverrideCursor = null;
        }

        public void ItemSelected(object sender, RoutedEventArgs e)
        {
            DirectoryDisplayItem item = (e as RoutedPropertyChangedEventArgs<object>)?.NewValue as DirectoryDisplayItem;
            // A placeholder can be selected while its parent loads, and it is ignored.
            if (item == null || item.mIsDummy == true)
                return;

            mSelectedTreeItem = item;
            ShowStatus(item);
            // The static selection and the panel are set before colleagues hear of the change.
            Mediator.NotifyColleagues("directoryChanged", item);
        }

        /// <summary>
        /// Puts the node's status panel into the main window.
        /// </summary>
        public static void ShowStatus(DirectoryDisplayItem item)
        {
            try
            {
                // Raised on every selection, before the new panel is built.
                StatusVersion.mAbortSizing = true;
                BackupJobs job = item.mObj as BackupJobs;
                // The VHD job's panel counts the VHDs, which are read only when the job is expanded.
                if (item.IsVhdJob)
                    VhdRepository.Instance.LoadVhds();
                // The first match wins. A target path of up to three characters, a drive root like
                // "E:\", gets StatusDrive, and a longer one gets StatusFolder. A node with no path
                // and none of these types, such as the VHD host folder, gets no panel, and the
                // previous panel stays.
                UserControl control =
                    item.IsSystemJob ? new StatusSystem(job) :
                    item.IsVhdJob ? new StatusVhdJob(job.JobName) :
                    item.IsDataJob ? new StatusData(job) :
                    item.IsVhd ? new StatusVhd(item) :
                    item.IsVersion ? new StatusVersion(item.Name, item.Path) :
                    item.IsCloudJob ? new StatusCloud(item) :
                    item.IsCloudBackup ? new StatusCloudBackup(item) :
                    item.IsTarget && item.Path.Length <= 3 ? new StatusDrive(item.Path) :
                    item.Path != null ? new StatusFolder(item) : (UserControl)null;
                if (control == null)
                    return;

                // Clearing first keeps a single panel in the dock.
                MainWindow.Instance.gridControlDock.Children.Clear();
                MainWindow.Instance.gridControlDock.Children.Add(control);
                mCurrentControl = control;
            }
            catch (Exception ex)
            {
                MainWindow.Instance.mAppLog.LogError("DirectorySelectorController.ShowStatus: Exception error=" + ex.Message);
            }
        }

        public override void MessageNotification(string message, object args)
        {
            switch (message)
            {
                case "externalDeviceConnected":
                    LoadRootItems();
                    break;
                case "setSourceItem":
                    // args is a root index; an index past the end is ignored.
                    if (mRootItem.Count > (int)args)
                        mRootItem[(int)args].IsExpanded = true;
                    break;
                // The unchecked folder's single-file choices are dropped before the progress
                // control is told.
                case "folderUnchecked":
                    (args as DirectoryDisplayItem).mSelectedFiles.Clear();
                    mProgressControl.RestoreItemChecked();
                    break;
                default:
                    mProgressControl.RestoreItemChecked();
                    break;
            }
        }
    }
}
