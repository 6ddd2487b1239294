namespace RestoreData.TreeBrowser.Controllers
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using SqlItemQueue;
    using RestoreData.TreeBrowser.Model;

    /// <summary>
    /// A node of the restore trees: a backup job, a job target, a version folder, a VHD, a cloud
    /// catalog or a plain folder. Checking a node checks its children; a parent with only some
    /// children or files checked becomes indeterminate (null).
    /// </summary>
    public class DirectoryDisplayItem : INotifyPropertyChanged
    {
        public enum NodeType
        {
            Folder,
            Target,
            Version,
            Vhd,
            VhdJob,
            DataJob,
            SystemJob,
            CloudJob,
            CloudBackup
        }

        private const string DummyItem = "Dummy";
        private readonly NodeType mNodeType;
        private Nullable<bool> mIsChecked = false;
        private bool mIsExpanded;

        public DirectoryDisplayItem mParent;
        /// <summary>
        /// Per node type: the cloud database path, the cloud root item(s), or the job.
        /// </summary>
        public object mObj;
        /// <summary>
        /// The number of files in the folder, or -1 until they are listed.
        /// </summary>
        public int mDirFiles = -1;
        public Nullable<bool> mIsDummy = false;
        public Nullable<bool> mIsDisplayed = false;
        public IDictionary mSelectedFiles = new Dictionary<string, FileDisplayItem>();

        public DirectoryDisplayItem(bool rootItem) : this(NodeType.Folder)
        {
            IsRootLevel = rootItem;
        }

        public DirectoryDisplayItem(NodeType nodeType)
        {
            mNodeType = nodeType;
            // The placeholder makes the tree show an expander until the real children are loaded.
            ChildItems = new ObservableCollection<DirectoryDisplayItem> { CreateDummy() };
            ContainsDummyItems = true;
        }

        private DirectoryDisplayItem(string dummyElementName)
        {
            Name = dummyElementName;
            mIsDummy = true;
            ChildItems = new ObservableCollection<DirectoryDisplayItem>();
        }

        public static DirectoryDisplayItem CreateDummy()
        {
            return new DirectoryDisplayItem(DummyItem);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string prop)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
        }

        public ObservableCollection<DirectoryDisplayItem> ChildItems { get; private set; }
        public bool ContainsDummyItems { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public System.IO.FileAttributes Attrib { get; set; }
        public bool IsRootLevel { get; set; }
        public string CloudId { get; set; }
        public bool IsCloudPath { get; set; }
        /// <summary>
        /// The folder holds the version folders of its job, so they are listed as children.
        /// </summary>
        public bool IsParentVer { get; set; }

        public bool IsFolder { get { return mNodeType == NodeType.Folder; } }
        public bool IsTarget { get { return mNodeType == NodeType.Target; } }
        public bool IsVersion { get { return mNodeType == NodeType.Version; } }
        public bool IsVhd { get { return mNodeType == NodeType.Vhd; } }
        public bool IsVhdJob { get { return mNodeType == NodeType.VhdJob; } }
        public bool IsDataJob { get { return mNodeType == NodeType.DataJob; } }
        public bool IsSystemJob { get { return mNodeType == NodeType.SystemJob; } }
        public bool IsCloudJob { get { return mNodeType == NodeType.CloudJob; } }
        public bool IsCloudBackup { get { return mNodeType == NodeType.CloudBackup; } }
        /// <summary>
        /// A node that holds files: a cloud folder, or a folder, target or version on disk.
        /// </summary>
        private bool HoldsFiles { get { return IsCloudPath || (Path != null && (IsFolder || IsTarget || IsVersion)); } }

        public bool IsExpanded
        {
            get { return mIsExpanded; }
            set
            {
                if (value == mIsExpanded)
                    return;

                mIsExpanded = value;
                OnPropertyChanged("IsExpanded");
            }
        }

        /// <summary>
        /// Lazy: mSelectedFiles must not change until the caller's enumeration ends.
        /// </summary>
        public IEnumerable<FileDisplayItem> GetSelectedFiles()
        {
            foreach (DictionaryEntry d in mSelectedFiles)
                yield return (FileDisplayItem)d.Value;
        }

        public Nullable<bool> IsChecked
        {
            get { return mIsChecked; }
            set
            {
                if (value == mIsChecked)
                    return;

                SetIsChecked(value, true, true);
            }
        }

        private void SetIsChecked(Nullable<bool> value, bool updateChildren, bool updateParent)
        {
            mIsChecked = value;

            // A whole node replaces any single files chosen in it; null leaves the children alone.
            if (updateChildren && mIsChecked.HasValue)
            {
                mSelectedFiles.Clear();
                foreach (DirectoryDisplayItem child in ChildItems)
                {
                    if (child.mIsDummy == false)
                        child.SetIsChecked(mIsChecked, true, false);
                }
            }

            // A child still being loaded (not in its parent's list yet) does not recompute the parent.
            if (updateParent && mParent != null && mParent.ChildItems.Contains(this))
            {
                // A parent checked whole keeps no file list; its files stay chosen when a child changes.
                if (mParent.IsChecked == true)
                    mParent.SelectAllFiles();
                mParent.VerifyCheckState();
            }

            OnPropertyChanged("IsChecked");
        }

        /// <summary>
        /// Recomputes the state from the children and the files checked on their own (a dummy child
        /// counts as unchecked), then passes the change up to the root.
        /// </summary>
        public void VerifyCheckState()
        {
            bool anyChecked = mSelectedFiles.Count > 0;
            // Files never listed count as unchecked.
            bool anyUnchecked = mSelectedFiles.Count < mDirFiles || (mDirFiles < 0 && HoldsFiles);

            foreach (DirectoryDisplayItem child in ChildItems)
            {
                if (child.IsChecked != false) anyChecked = true;
                if (child.IsChecked != true) anyUnchecked = true;
            }

            SetIsChecked(!anyChecked ? false : anyUnchecked ? (Nullable<bool>)null : true, false, true);
        }

        /// <summary>
        /// The node's files, or null for a node that holds none or on a read error.
        /// </summary>
        public IList<FileDisplayItem> GetFiles()
        {
            return !HoldsFiles ? null : IsCloudPath ? FileSystemDataService.GetCloudFiles(this, CloudDriveDataTypes.File) : FileSystemDataService.GetChildFiles(Path);
        }

        private void SelectAllFiles()
        {
            IList<FileDisplayItem> files = GetFiles();
            if (files == null)
                return;

            mDirFiles = files.Count;
            foreach (FileDisplayItem file in files)
                mSelectedFiles[file.Name] = file;
        }
    }
}
