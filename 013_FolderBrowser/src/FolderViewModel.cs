using System;
using System.Collections.ObjectModel;
using System.IO;

namespace FolderBrowser
{
    /// <summary>
    /// One node of the browser tree. Its children load on the first expand: the Computer and
    /// Network roots through the browser view model, drives and folders from the file system.
    /// </summary>
    public class FolderViewModel : ViewModelBase
    {
        public enum BrowserNodeType
        {
            MyComputer,
            MyNetwork,
            NetworkServer,
            LogicalDrive,
            DriveFolder,
            NetworkShare
        }

        private bool mIsExpanded;
        private bool mIsSelected;
        private bool mLoaded;
        private ObservableCollection<FolderViewModel> mFolders;

        /// <summary>
        /// The view model that owns the tree; typed as the base so other browser models fit too.
        /// </summary>
        public ViewModelBase Root { get; set; }
        public string FolderPath { get; set; }
        public string FolderName { get; set; }
        public string FolderIcon { get; set; }
        public BrowserNodeType NodeType { get; set; }

        public ObservableCollection<FolderViewModel> Folders
        {
            get
            {
                if (mFolders == null)
                {
                    mFolders = new ObservableCollection<FolderViewModel>();
                    // An empty placeholder child gives the node an expander until it is loaded
                    if (FolderPath != null && (NodeType == BrowserNodeType.MyComputer || NodeType == BrowserNodeType.MyNetwork ||
                        (!BrowserViewModel._noSubFolders && (NodeType == BrowserNodeType.LogicalDrive || NodeType == BrowserNodeType.DriveFolder))))
                    {
                        mFolders.Add(new FolderViewModel());
                    }
                }

                return mFolders;
            }
        }

        public bool IsExpanded
        {
            get { return mIsExpanded; }
            set
            {
                if (value == mIsExpanded)
                {
                    return;
                }

                mIsExpanded = value;
                OnPropertyChanged(nameof(IsExpanded));
                if (value && !mLoaded)
                {
                    LoadFolders();
                }
            }
        }

        public bool IsSelected
        {
            get { return mIsSelected; }
            set
            {
                if (value == mIsSelected)
                {
                    return;
                }

                mIsSelected = value;
                OnPropertyChanged(nameof(IsSelected));
                // Drives are named by their root ("D:\"), folders keep their full path
                if (value && Root is BrowserViewModel browser)
                {
                    browser.DisplayFolder = FullPath;
                }
            }
        }

        private string FullPath
        {
            get { return NodeType == BrowserNodeType.DriveFolder ? FolderPath : FolderName; }
        }

        private void LoadFolders()
        {
            mLoaded = true;
            Folders.Clear();
            if (NodeType == BrowserNodeType.MyComputer || NodeType == BrowserNodeType.MyNetwork)
            {
                // The root's path is its marker; selecting it makes the browser load the drives
                // or the network servers below this node.
                if (Root is BrowserViewModel browser)
                {
                    browser.SelectedFolder = FolderPath;
                }
            }
            else if (!BrowserViewModel._noSubFolders && (NodeType == BrowserNodeType.LogicalDrive || NodeType == BrowserNodeType.DriveFolder))
            {
                LoadSubFolders();
            }
        }

        private void LoadSubFolders()
        {
            try
            {
                foreach (string subFolder in Directory.GetDirectories(FullPath))
                {
                    Folders.Add(new FolderViewModel
                    {
                        Root = Root,
                        FolderPath = subFolder,
                        FolderName = Path.GetFileName(subFolder),
                        NodeType = BrowserNodeType.DriveFolder,
                        FolderIcon = "pack://application:,,,/AppImages;component/Images/FolderClosed.png"
                    });
                }
            }
            catch (Exception rowError)
            {
                FolderBrowserDialog.mLog.LogText("LoadSubFolders: Exception error=" + rowError.Message + " For Folder " + FullPath);
            }
        }
    }
}
