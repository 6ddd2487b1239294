/*
 * Shows one file of the listed folder, with its icon, size, date and path, and lets it be opened
 * or deleted. A local file is opened in place. A cloud file is first restored into the temporary
 * folder, and mWaitingForCloud stays set until OpenTempCloudFile opens it. Delete first adds a
 * StatusPrompt. For a cloud file, DeleteFile then asks the server and returns. The call that
 * finishes the delete drops the file from its folder's selection and sends "directoryChanged", so
 * the file list is read again.
 */
namespace RestoreData.TreeBrowser.Views
{
    #region using...

    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using BackupUtilities;
    using RestoreData.TreeBrowser.Controllers;
    using RestoreData.TreeBrowser.Converters;

    #endregion

    /// <summary>
    /// Interaction logic for StatusFile.xaml: a file of the file list, which can be opened or
    /// deleted from the backup. A cloud file is opened through a restore into the temporary folder.
    /// </summary>
    public partial class StatusFile : UserControl
    {
        public static ImageSource mFileIcon;
        /// <summary>
        /// Set while a cloud file is restored for opening; RestoreDataDone then calls OpenTempCloudFile.
        /// </summary>
        public static bool mWaitingForCloud;

        private readonly DirectoryDisplayItem mFolder;
        private readonly FileDisplayItem mFile;
        private readonly string mPath;

        public StatusFile(DirectoryDisplayItem folder, FileDisplayItem file)
        {
            InitializeComponent();

            mFolder = folder;
            mFile = file;
            // A local path has trailing backslashes trimmed first, so "D:\Backup\" and "a.txt"
            // give "D:\Backup\a.txt". A cloud path gets the name appended as it is.
            mPath = folder.IsCloudPath ? folder.Path + "\\" + file.Name : folder.Path.TrimEnd('\\') + "\\" + file.Name;

            mFileIcon = new FileToIconConverter().Convert(file, typeof(ImageSource), null, CultureInfo.CurrentCulture) as ImageSource;
            imgIcon.Source = mFileIcon;
            tbFileName.Text = file.Name;
            // Example: 1234567 bytes shows the short size from ToFileSize with two digits,
            // followed by "(1,234,567 bytes)" in the current culture's grouping.
            tbSize.Text = ((ulong)file.FileSize).ToFileSize(2) + "  (" + file.FileSize.ToString("N0") + " bytes)";
            tbDate.Text = file.Date.ToString();
            // Only the shown text passes through RemoveVersionFolder. mPath keeps the full path
            // for opening and deleting.
            tbPath.Text = BackupUtil.RemoveVersionFolder(mPath);
        }

        private string TempCloudFile
        {
            // The temp path is built only from the file name, so two cloud files with the same
            // name share one temp path.
            get { return System.IO.Path.Combine(System.IO.Path.GetTempPath(), mFile.Name); }
        }

        private void btnOpen_Click(object sender, RoutedEventArgs e)
        {
            if (!mFolder.IsCloudPath)
            {
                // Process.Start with a file path opens the file with its associated program.
                Process.Start(mPath);
                return;
            }

            // The same item form as a restore of cloud files (StatusProgress.CreateRestoreJob).
            List<BackupJobItem> items = new List<BackupJobItem> { BackupJobItem.CreateJobItem(mFile.ID + "\\" + (string)mFolder.mObj, TempCloudFile, 0, 0) };
            new BackupJobs().CreateRestoreJob(items);
            // The flag is set after the restore job exists and before the service is asked to run
            // it.
            mWaitingForCloud = true;

            PipeServer.MessageStruct message = new PipeServer.MessageStruct();
            message.id = PipeServer.MessageFlag.RestoreData;
            MainWindow.Instance.mServicePipe.SendMessage(message);
            MainWindow.Instance.mAppLog.LogText("StatusFile.btnOpen_Click: SendMessage=RestoreData file=" + mFile.Name);
        }

        public void OpenTempCloudFile()
        {
            // The flag is cleared before the start is tried, so a failed open does not leave it
            // set.
            mWaitingForCloud = false;
            try
            {
                Process.Start(TempCloudFile);
            }
            catch (Exception ex)
            {
                MainWindow.Instance.mAppLog.LogError("StatusFile.OpenTempCloudFile: Exception error=" + ex.Message);
            }
        }

        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            bool isVersion = false;
            // Only the ref flag matters here. When it is set, the prompt gets null instead of
            // false.
            BackupUtil.RemoveVersionFolder(mPath, ref isVersion);
            MainWindow.Instance.gridControlDock.Children.Add(new StatusPrompt(isVersion ? (bool?)null : false, mPath));
        }

        /// <summary>
        /// A cloud file is deleted by the server first (cloudDone is set by DeleteCloudDataDone).
        /// </summary>
        public void DeleteFile(bool cloudDone)
        {
            // First call for a cloud file: only the server request is sent, and nothing local
            // changes yet.
            if (mFolder.IsCloudPath && !cloudDone)
            {
                PipeServer.MessageStruct message = new PipeServer.MessageStruct();
                message.id = PipeServer.MessageFlag.DeleteCloudData;
                message.message = mFile.ID;
                MainWindow.Instance.mServicePipe.SendMessage(message);
                MainWindow.Instance.mAppLog.LogText("StatusFile.DeleteFile: SendMessage=DeleteCloudData id=" + mFile.ID);
                return;
            }

            try
            {
                if (!mFolder.IsCloudPath)
                    Alphaleonis.Win32.Filesystem.File.Delete(mPath, true);
                // ShowFiles checks files against mSelectedFiles, so dropping the name keeps the
                // refreshed list from showing a stale check.
                mFolder.mSelectedFiles.Remove(mFile.Name);
            }
            catch (Exception ex)
            {
                // A failure is only logged. The panel still closes and the list is still
                // refreshed.
                MainWindow.Instance.mAppLog.LogError("StatusFile.DeleteFile: Exception error=" + ex.Message);
            }

            MainWindow.Instance.gridControlDock.Children.Clear();
            Mediator.NotifyColleagues("directoryChanged", mFolder);
        }
    }
}
