namespace BackupSettings.TreeBrowser.Controllers
{
    /// <summary>
    /// A file checked on its own in a folder of the source tree (DirectoryDisplayItem.mSelectedFiles,
    /// keyed by its path).
    /// </summary>
    public class FileDisplayItem : System.ComponentModel.INotifyPropertyChanged
    {
        private bool mIsChecked;

        public Alphaleonis.Win32.Filesystem.FileInfo Info { get; set; }

        // The restore program's file list: a file of a backup folder or, with ID, of a cloud catalog.
        public string Name { get; set; }
        public System.DateTime Date { get; set; }
        public long FileSize { get; set; }
        public string ID { get; set; }

        public bool IsChecked
        {
            get { return mIsChecked; }
            set { mIsChecked = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("IsChecked")); }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
    }
}
