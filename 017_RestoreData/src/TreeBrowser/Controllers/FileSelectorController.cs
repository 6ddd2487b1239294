namespace RestoreData.TreeBrowser.Controllers
{
    #region using...

    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using RestoreData.TreeBrowser.Views;

    #endregion

    /// <summary>
    /// The file list of the folder selected in the source tree. A file checked on its own is kept
    /// in its folder's mSelectedFiles (keyed by name); clicking a file shows its status panel.
    /// </summary>
    public class FileSelectorController : BaseController
    {
        private IList<FileDisplayItem> mDataSource;
        private DirectoryDisplayItem mFolder;

        public FileSelectorController()
        {
            Mediator.Register(this, "directoryChanged", "fileItemChecked", "folderChecked", "folderUnchecked");
        }

        public IList<FileDisplayItem> DataSource
        {
            get { return mDataSource; }
            set { mDataSource = value; OnPropertyChanged("DataSource"); }
        }

        public override void MessageNotification(string message, object args)
        {
            switch (message)
            {
                case "directoryChanged":
                    ShowFiles(args as DirectoryDisplayItem);
                    break;
                case "fileItemChecked":
                    FileChecked(args as FileDisplayItem);
                    break;
                default:
                    // A folder checked or cleared as a whole: its listed files follow it.
                    if (args == mFolder && mDataSource != null)
                    {
                        foreach (FileDisplayItem file in mDataSource)
                            file.IsChecked = mFolder.IsChecked == true;
                    }
                    break;
            }
        }

        private void ShowFiles(DirectoryDisplayItem folder)
        {
            mFolder = folder;
            IList<FileDisplayItem> files = folder?.GetFiles();

            if (files != null)
            {
                folder.mDirFiles = files.Count;
                foreach (FileDisplayItem file in files)
                    file.IsChecked = folder.IsChecked == true || folder.mSelectedFiles.Contains(file.Name);
            }
            DataSource = files;
        }

        private void FileChecked(FileDisplayItem file)
        {
            if (file == null || mFolder == null)
                return;

            // A whole folder becomes the list of its files still checked.
            if (mFolder.IsChecked == true)
            {
                // Its subfolders are loaded first, as expanding it does, so they stay checked.
                mFolder.IsExpanded = true;
                foreach (FileDisplayItem item in mDataSource)
                {
                    if (item != file)
                        mFolder.mSelectedFiles[item.Name] = item;
                }
            }

            if (file.IsChecked)
                mFolder.mSelectedFiles[file.Name] = file;
            else
                mFolder.mSelectedFiles.Remove(file.Name);

            mFolder.VerifyCheckState();
            DirectorySelectorController.mProgressControl.RestoreItemChecked();
        }

        /// <summary>
        /// A click on a row (not on its check box) shows the file's status panel.
        /// </summary>
        public void MouseClick(object sender, RoutedEventArgs e)
        {
            DependencyObject source = e.OriginalSource as DependencyObject;
            while (source is Visual && !(source is ListViewItem) && !(source is CheckBox))
                source = VisualTreeHelper.GetParent(source);

            FileDisplayItem file = (source as ListViewItem)?.Content as FileDisplayItem;
            if (file == null)
                return;

            StatusFile status = new StatusFile(mFolder, file);
            MainWindow.Instance.gridControlDock.Children.Clear();
            MainWindow.Instance.gridControlDock.Children.Add(status);
            DirectorySelectorController.mCurrentControl = status;
        }
    }
}
