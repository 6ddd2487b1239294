namespace RestoreData.TreeBrowser.Views
{
    #region using...

    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using BackupUtilities;
    using RestoreData.TreeBrowser.Controllers;

    #endregion

    /// <summary>
    /// Interaction logic for StatusFolder.xaml: a folder of a backup, a job's target folder or a
    /// folder of a cloud catalog, which can be deleted from the backup.
    /// </summary>
    public partial class StatusFolder : UserControl
    {
        /// <summary>The shown folder is a job's target folder.</summary>
        public static bool mIsDrive;
        public static bool mIsCloudFolder;

        private readonly DirectoryDisplayItem mFolder;

        public StatusFolder(DirectoryDisplayItem folder)
        {
            InitializeComponent();

            mFolder = folder;
            mIsDrive = folder.IsTarget;
            mIsCloudFolder = folder.IsCloudPath;
            tbFolderName.Text = folder.Name;
            tbType.Text = mIsDrive ? "Backup folder" : mIsCloudFolder ? "Cloud folder" : "Folder";
            tbPath.Text = BackupUtil.RemoveVersionFolder(folder.Path);
        }

        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.Instance.gridControlDock.Children.Add(new StatusPrompt(true, mFolder.Path));
        }

        /// <summary>
        /// A cloud folder is deleted by the server first (cloudDone is set by DeleteCloudDataDone).
        /// </summary>
        public void DeleteFolder(bool cloudDone)
        {
            if (mIsCloudFolder && !cloudDone)
            {
                PipeServer.MessageStruct message = new PipeServer.MessageStruct();
                message.id = PipeServer.MessageFlag.DeleteCloudData;
                message.message = mFolder.CloudId;
                MainWindow.Instance.mServicePipe.SendMessage(message);
                MainWindow.Instance.mAppLog.LogText("StatusFolder.DeleteFolder: SendMessage=DeleteCloudData id=" + mFolder.CloudId);
                return;
            }

            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                if (!mIsCloudFolder)
                    BackupUtil.DelTree(mFolder.Path);
                if (mFolder.mParent != null)
                    mFolder.mParent.ChildItems.Remove(mFolder);
            }
            catch (Exception ex)
            {
                MainWindow.Instance.mAppLog.LogError("StatusFolder.DeleteFolder: Exception error=" + ex.Message);
            }
            Mouse.OverrideCursor = null;

            MainWindow.Instance.gridControlDock.Children.Clear();
            DirectorySelectorView.FocusDirectoryTreeCallback(false);
        }
    }
}
