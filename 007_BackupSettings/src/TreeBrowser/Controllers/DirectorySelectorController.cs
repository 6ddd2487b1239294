using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using BackupSettings.Shared;
using BackupSettings.TreeBrowser.Model;
using BackupUtilities;

namespace BackupSettings.TreeBrowser.Controllers
{
    /// <summary>
    /// The source tree of the job browser and of the reduce-transfer page: two roots, the
    /// libraries (the special folders) and the drives, whose folders are read when expanded. The
    /// static flags are set by the page before it builds a controller.
    /// </summary>
    public class DirectorySelectorController : BaseController
    {
        /// <summary>All ready drives under the drives root; otherwise only the source device's.</summary>
        public static bool mFullTree = true;
        /// <summary>The tree sits in a job browser tab and answers that tab's mediator.</summary>
        public static bool mIsTabs;
        /// <summary>The job browser's tree; otherwise the reduce-transfer tree, built once and kept in mRootItemStatic.</summary>
        public static bool mPublicJobBrowser;
        /// <summary>Set while a folder's children are added, so their check state leaves the selected total alone.</summary>
        public static bool mExpandInProcess;
        public static ObservableCollection<DirectoryDisplayItem> mRootItemStatic;
        /// <summary>Gets the selected total (as text) whenever a check box of the tree changes.</summary>
        public static Func<string, string> mDataSelectedCallback;

        public ObservableCollection<DirectoryDisplayItem> mRootItem;
        public ObservableCollection<DirectoryDisplayItem> mRootItemSaved;
        private ObservableCollection<DirectoryDisplayItem> mDataSource;

        public DirectorySelectorController()
        {
            if (!mPublicJobBrowser && mRootItemStatic != null)
            {
                mRootItem = mRootItemStatic;
            }
            else
            {
                ScanningForDataExclusion scan = ScanningForDataExclusion.Inst;
                DirectoryDisplayItem libraries = CreateItem("Libraries", scan.LIBRARY_ICON, null, true);
                libraries.IsLibraryItem = true;
                DirectoryDisplayItem drives = CreateItem("Drives", scan.DRIVES_ICON, null, true);
                mRootItem = new ObservableCollection<DirectoryDisplayItem> { libraries, drives };
                if (!mPublicJobBrowser)
                {
                    mRootItemStatic = mRootItem;
                }
            }
            mRootItemSaved = mRootItem;
            DataSource = mRootItem;

            if (mIsTabs)
            {
                Mediator.Register(this, Messages.GetSourceItems, Messages.SetSourceItems, Messages.FolderUnchecked);
            }
        }

        public ObservableCollection<DirectoryDisplayItem> DataSource
        {
            get { return mDataSource; }
            set { mDataSource = value; OnPropertyChanged("DataSource"); }
        }

        public int FontType { get; set; }

        private DirectoryDisplayItem CreateItem(string name, string path, DirectoryDisplayItem parent, bool rootItem)
        {
            DirectoryDisplayItem item = new DirectoryDisplayItem(rootItem) { Name = name, Path = path };
            // The child takes its parent's state before it is linked, so the parent is not
            // re-evaluated for every child.
            if (parent != null && parent.IsChecked == true)
            {
                item.IsChecked = true;
            }
            item.mParent = parent;
            item.PropertyChanged += ItemPropertyChanged;
            return item;
        }

        private void ItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsChecked" && !mExpandInProcess && mDataSelectedCallback != null)
            {
                mDataSelectedCallback(ScanningForDataExclusion.Inst.mSelectedTotal.ToFileSize());
            }
        }

        /// <summary>
        /// Replaces the placeholder child of a folder by its subfolders (the special folders under
        /// the libraries root, the drives under the drives root).
        /// </summary>
        private void Expand(DirectoryDisplayItem item)
        {
            if (!item.ContainsDummyItems)
            {
                return;
            }

            mExpandInProcess = true;
            try
            {
                item.ChildItems.Clear();
                item.ContainsDummyItems = false;
                if (item == mRootItem[0])
                {
                    foreach (ScanningForDataExclusion.DirInfoSpecial special in ScanningForDataExclusion.Inst.GetSpecialFolderList())
                    {
                        item.ChildItems.Add(CreateItem(special.mDisplayName, special.mDirInfo.FullName, item, false));
                    }
                }
                else
                {
                    IList<Alphaleonis.Win32.Filesystem.DirectoryInfo> folders = item == mRootItem[1] ? FileSystemDataService.GetSourceDrives(mFullTree) : FileSystemDataService.GetChildDirectories(item.Path + "\\");
                    foreach (Alphaleonis.Win32.Filesystem.DirectoryInfo folder in folders ?? new List<Alphaleonis.Win32.Filesystem.DirectoryInfo>())
                    {
                        DirectoryDisplayItem child = CreateItem(item == mRootItem[1] ? folder.FullName : folder.Name, folder.FullName.TrimEnd('\\'), item, false);
                        child.Attrib = folder.Attributes;
                        item.ChildItems.Add(child);
                    }
                }
            }
            finally
            {
                mExpandInProcess = false;
            }
        }

        public void ItemExpanded(object sender, RoutedEventArgs e)
        {
            DirectoryDisplayItem item = (e.OriginalSource as TreeViewItem)?.DataContext as DirectoryDisplayItem;
            if (item != null)
            {
                Expand(item);
            }
        }

        public void ItemSelected(object sender, RoutedEventArgs e)
        {
            DirectoryDisplayItem item = (e as RoutedPropertyChangedEventArgs<object>)?.NewValue as DirectoryDisplayItem;
            if (item != null)
            {
                Mediator.NotifyColleagues(Messages.DirectorySelectedChanged, item);
            }
        }

        public override void MessageNotification(string message, object args)
        {
            if (message == Messages.FolderUnchecked)
            {
                (args as DirectoryDisplayItem).mSelectedFiles.Clear();
            }
        }

        /// <summary>
        /// The checked sources: "folder\*.*" for a checked folder, the path of each file checked on
        /// its own.
        /// </summary>
        public override List<string> GetSourceTreeItems()
        {
            List<string> items = new List<string>();
            foreach (DirectoryDisplayItem root in mRootItem)
            {
                foreach (DirectoryDisplayItem child in root.ChildItems)
                {
                    AddSelected(child, items);
                }
            }
            return items;
        }

        private static void AddSelected(DirectoryDisplayItem item, List<string> items)
        {
            if (item.mIsDummy == true || item.IsChecked == false)
            {
                return;
            }
            if (item.IsChecked == true)
            {
                items.Add(item.Path.TrimEnd('\\') + @"\*.*");
                return;
            }
            foreach (string file in item.mSelectedFiles.Keys)
            {
                items.Add(file);
            }
            foreach (DirectoryDisplayItem child in item.ChildItems)
            {
                AddSelected(child, items);
            }
        }

        /// <summary>
        /// Checks the given sources in the tree, opening the folders down to them.
        /// </summary>
        public override void SetSourceTreeItems(List<string> items)
        {
            foreach (string source in items)
            {
                bool isFolder = source.EndsWith(@"\*.*");
                string path = isFolder ? source.Substring(0, source.Length - 4) : source.Substring(0, Math.Max(source.LastIndexOf('\\'), 0));
                DirectoryDisplayItem folder = Find(mRootItem[1], path);
                if (folder == null)
                {
                    continue;
                }
                if (isFolder)
                {
                    folder.IsChecked = true;
                }
                else if (!folder.mSelectedFiles.Contains(source))
                {
                    folder.mSelectedFiles.Add(source, new FileDisplayItem { Info = new Alphaleonis.Win32.Filesystem.FileInfo(source) });
                    folder.FileChecked(true, true, 0);
                }
            }
        }

        private DirectoryDisplayItem Find(DirectoryDisplayItem item, string path)
        {
            Expand(item);
            foreach (DirectoryDisplayItem child in item.ChildItems)
            {
                string childPath = child.Path.TrimEnd('\\');
                if (string.Equals(childPath, path.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                {
                    return child;
                }
                if (path.StartsWith(childPath + "\\", StringComparison.OrdinalIgnoreCase))
                {
                    return Find(child, path);
                }
            }
            return null;
        }
    }
}
