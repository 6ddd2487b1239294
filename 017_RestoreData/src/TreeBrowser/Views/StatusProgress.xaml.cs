/*
 * Runs the restore panel: walks the shared directory tree to decide whether Restore is enabled,
 * and on Restore collects fully checked folders and partly checked folders with selected files. It
 * then writes one restore job and sends RestoreData to the service over the pipe. The service's
 * totals and raw progress messages then fill the text and bar until 100 percent or a cancel, and
 * either one calls RestoreDone. mRestoreDirs and mRestoreFiles are filled by GetRestoreDataItems
 * and read by CreateRestoreJob, and mBytesTotal must be set by UpdateRestoreTotals before
 * percentages appear.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BackupUtilities;
using BackupSettings.Model;
using RestoreData.TreeBrowser.Controllers;
using RestoreData.Dialogs;
using RestoreData.Resources;
using Shared;
using System.IO.Compression;
using BackupSettings.DataAccess;
using System.Windows.Threading;

namespace RestoreData.TreeBrowser.Views
{
    /// <summary>
    /// Interaction logic for StatusProgress.xaml
    /// </summary>
    public partial class StatusProgress : UserControl
    {
        /// <summary>
        /// Percent from the last progress message, capped at 100.
        /// </summary>
        private int mNewProgress = 0;
        /// <summary>
        /// Total bytes of the restore, taken from the third number of the totals message; while it
        /// is zero the bar and percent text are not updated.
        /// </summary>
        private ulong mBytesTotal = 0;
        /// <summary>
        /// Folders to restore whole; replaced with a new list on each Restore click.
        /// </summary>
        private List<DirectoryDisplayItem> mRestoreDirs = new List<DirectoryDisplayItem>();
        /// <summary>
        /// Partly checked folders whose selected files are restored one by one; replaced on each
        /// Restore click.
        /// </summary>
        private List<DirectoryDisplayItem> mRestoreFiles = new List<DirectoryDisplayItem>();
        /// <summary>
        /// Starts signalled so the first UpdateProgress can enter; each call holds it until its
        /// finally block sets it again, so progress messages are handled one at a time.
        /// </summary>
        private AutoResetEvent mProgressLock = new AutoResetEvent(true);
        /// <summary>
        /// Public so other code can read it; it is cleared when a restore starts and set after
        /// UncheckAllItems has finished.
        /// </summary>
        public bool mResetNeeded = false;
        /// <summary>
        /// True only while UncheckAllItems is walking the tree; ResetControls does nothing while it
        /// is set.
        /// </summary>
        private bool mResetInProg = false;
        /// <summary>
        /// Pause state flipped by btnPause_Click; it picks the message sent to the service and
        /// which of the pause and play buttons shows.
        /// </summary>
        private bool mIsPaused = false;

        public StatusProgress()
        {
            InitializeComponent();
        }

        public void ResetControls()
        {
            // While unchecking is in progress the display is left as it is.
            if (!mResetInProg)
            {
                prgTotal.Value = 0;
                tbFileName.Text = "";
                tbFiles.Text = "";
                tbBytes.Text = "";
                tbPrgBytes.Text = "";
                tbPrgFiles.Text = "";
                tbPercent.Text = "0%";
            }
        }

        /// <summary>
        /// Depth-first search for any checked or partly checked folder, target or version below
        /// ddi; ddi itself is not tested. A folder-like child that is unchecked is skipped without
        /// visiting its children, while other kinds of item are always descended into. A null child
        /// list gives false.
        /// </summary>
        public bool IsItemChecked(DirectoryDisplayItem ddi)
        {
            bool retVal = false;

            if (ddi.ChildItems == null)
            {
                return retVal;
            }

            foreach (DirectoryDisplayItem ddItem in ddi.ChildItems)
            {
                if (ddItem.IsFolder || ddItem.IsTarget || ddItem.IsVersion)
                {
                    // IsChecked is a nullable bool, so both true and null (partly checked) fall
                    // through to return true.
                    if (ddItem.IsChecked == false) continue;

                    return true;
                }

                retVal = IsItemChecked(ddItem);
                if (retVal) break;
            }

            return retVal;
        }

        public void RestoreItemChecked()
        {
            bool restoreEnabled = false;

            // Stops at the first root with anything checked; with no roots, or none checked, the
            // button ends up disabled.
            foreach (DirectoryDisplayItem rootItem in DirectorySelectorController.mRootItem)
            {
                restoreEnabled = IsItemChecked(rootItem);
                if (restoreEnabled) break;
            }

            this.btnRestore.IsEnabled = restoreEnabled;
        }

        /// <summary>
        /// Sets folders, targets and versions below ddi, and then ddi itself, to unchecked,
        /// announcing each cleared item that still holds selected files.
        /// </summary>
        public void UncheckItem(DirectoryDisplayItem ddi)
        {
            if (ddi.ChildItems == null)
            {
                return;
            }

            foreach (DirectoryDisplayItem ddItem in ddi.ChildItems)
            {
                if (ddItem.IsFolder || ddItem.IsTarget || ddItem.IsVersion)
                {
                    if (ddItem.IsChecked == false) continue;

                    // A fully checked item is cleared without visiting its children; a partly
                    // checked one (null) falls through and is descended into below.
                    if (ddItem.IsChecked == true)
                    {
                        ddItem.IsChecked = false;

                        if (ddItem.mSelectedFiles.Count > 0)
                        {
                            // Listeners registered for "folderUnchecked" get the item whenever it
                            // still holds selected files.
                            Mediator.NotifyColleagues("folderUnchecked", ddItem);
                        }

                        continue;
                    }
                }

                // Children without a Path are not descended into.
                if (ddItem.Path != null)
                {
                    UncheckItem(ddItem);
                }
            }

            // ddi is cleared only after all its children have been handled.
            if (ddi.IsChecked != false)
            {
                ddi.IsChecked = false;
            }

            if (ddi.mSelectedFiles.Count > 0)
            {
                Mediator.NotifyColleagues("folderUnchecked", ddi);
            }
        }

        public void UncheckAllItems()
        {
            // Set this flag so we can ignore Notify checks that might cause FreezeControls to be called
            mResetInProg = true;

            foreach (DirectoryDisplayItem rootItem in DirectorySelectorController.mRootItem)
            {
                UncheckItem(rootItem);
            }

            mResetInProg = false;
            // Queued at ApplicationIdle priority, so it runs only after higher-priority work
            // already queued on the dispatcher has been processed.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new ThreadStart(() =>
            {
                // Set flag so we can reset the display next time we change tabs
                mResetNeeded = true;

                // Make sure the restore button is disabled and the UI is enabled
                RestoreDone();
            }));
        }

        /// <summary>
        /// Uses only the first and third space-separated numbers: e.g. "12 4096 1048576" shows 12
        /// files and sets mBytesTotal to 1048576. An empty message changes nothing; a message with
        /// fewer than three parts, or a part that is not a number, throws.
        /// </summary>
        public void UpdateRestoreTotals(string msg)
        {
            if (msg != string.Empty)
            {
                // Message is in the form "nFiles nBytes bTotalBytes" where nFiles is the number of files and nBytes is the # of bytes to be processed.
                string[] numbers = msg.Split(' ');

                // Set the total number of files that will be included
                ulong nFiles = Convert.ToUInt64(numbers[0]);
                // Progress percentages are computed against this value.
                mBytesTotal = Convert.ToUInt64(numbers[2]);

                // Display it in a readable form and set the local variable that is used to calculate % restored
                tbFiles.Text = nFiles.ToString("###,###", CultureInfo.CurrentCulture);
                tbBytes.Text = mBytesTotal.ToFileSize(1);
            }
        }

        /// <summary>
        /// Decodes a ProgressStruct by copying the raw bytes into unmanaged memory and marshalling
        /// them back into the struct. The message must hold at least SizeOf(ProgressStruct) bytes,
        /// or Marshal.Copy throws and the catch logs the error.
        /// </summary>
        public void UpdateProgress(byte[] message)
        {
            // Receive Strings Logic
            try
            {
                // A timeout of -1 waits with no time limit, so this branch is entered once the
                // previous call has released the event.
                if (mProgressLock.WaitOne(-1))
                {
                    mProgressLock.Reset();

                    PipeServer.ProgressStruct messageStruct = new PipeServer.ProgressStruct();
                    int sz = Marshal.SizeOf(messageStruct);
                    IntPtr i = Marshal.AllocHGlobal(sz);

                    // Copy the array to unmanaged memory.
                    Marshal.Copy(message, 0, i, sz);

                    // Call Unmanaged code
                    messageStruct = (PipeServer.ProgressStruct)Marshal.PtrToStructure(i, typeof(PipeServer.ProgressStruct));

                    // Free the unmanaged memory.
                    Marshal.FreeHGlobal(i);

                    mNewProgress = messageStruct.percent;

                    // Don't let the % exceed 100% !!
                    if (mNewProgress > 100)
                    {
                        mNewProgress = 100;
                    }

                    // The file name shown has its version folder removed by
                    // BackupUtil.RemoveVersionFolder.
                    tbFileName.Text = BackupUtil.RemoveVersionFolder(messageStruct.filename);

                    tbPrgBytes.Text = messageStruct.bytesBackedup.ToFileSize(1);
                    // As with the totals, zero files prints as an empty string.
                    tbPrgFiles.Text = messageStruct.filesBackedup.ToString("###,###", CultureInfo.CurrentCulture);

                    // The bar uses bytes done against mBytesTotal rather than the struct's
                    // percent: e.g. 524288 of 1048576 gives a value of 50 and "50%".
                    if (mBytesTotal != 0)
                    {
                        // Calculate % and update values
                        prgTotal.Value = (double)(((mBytesTotal == 0) ? 100 : (double)messageStruct.bytesBackedup / mBytesTotal * 100));
                        tbPercent.Text = Math.Round(prgTotal.Value).ToString() + "%";

                        // Reaching 100 returns the panel to idle through RestoreDone, as a cancel
                        // does.
                        if (prgTotal.Value == 100)
                        {
                            RestoreDone();
                        }
                    }

                    MainWindow.Instance.mAppLog.LogText("RestoreData.TreeBrowser.Views.StatusProgress.UpdateProgress -> value=" + messageStruct.value + ", percent=" + messageStruct.percent);
                }
            }
            catch (Exception e)
            {
                // A failed decode or UI update is only logged, so one bad message does not stop
                // later ones.
                MainWindow.Instance.mAppLog.LogError("RestoreData.TreeBrowser.Views.StatusProgress.UpdateProgress: Exception Error=" + e.Message);
            }
            finally
            {
                // Release the lock.
                mProgressLock.Set();
            }
        }

        private void RestoreClick(object sender, RoutedEventArgs e)
        {
            // The button text doubles as the state: "Restore" starts a restore, and any other text
            // (set to "Cancel" below) cancels one.
            if (btnRestore.Content.ToString() == "Restore")
            {
                // Confirm before restoring into system folders
                if (TargetRootView.Controller.SystemPathSelected)
                {
                    PopupDialog dlg = new PopupDialog(SkinSettingsAccess.ProductName, "Restoring data to system folders on the booted system is not recommended.\r\nIf you are not sure this is correct, please choose another path.\r\n\r\nAre you sure you want to continue?", true);
                    // Declining returns before any control state has changed.
                    if (dlg.ShowDialog() == false) return;
                }

                btnRestore.Content = "Cancel";
                gridPause.IsEnabled = true;
                // Show the wait cursor while the restore runs
                Mouse.OverrideCursor = Cursors.Wait;

                // ..and freeze the controls until the restore is complete
                DirectorySelectorController.mCurrentControl.IsEnabled = false;

                // A new restore starts, so the pending display reset is dropped.
                mResetNeeded = false;

                mRestoreDirs = new List<DirectoryDisplayItem>();
                mRestoreFiles = new List<DirectoryDisplayItem>();
                // Fresh lists are supplied first because GetRestoreDataItems clears only
                // mRestoreDirs.
                GetRestoreDataItems();

                // The job is created and the service told to start only when at least one folder
                // or file was collected.
                if (mRestoreDirs.Count > 0 || mRestoreFiles.Count > 0)
                {
                    // On failure CreateRestoreJob has already called RestoreDone, so nothing else
                    // is undone here.
                    if (CreateRestoreJob())
                    {
                        // Start the restore
                        PipeServer.MessageStruct message = new PipeServer.MessageStruct();
                        message.id = PipeServer.MessageFlag.RestoreData;
                        MainWindow.Instance.mServicePipe.SendMessage(message);
                        MainWindow.Instance.mAppLog.LogText("RestoreData.TreeBrowser.Views.StatusProgress.RestoreClick: SendMessage=RestoreData");
                    }
                }
            }
            else
            {
                PipeServer.MessageStruct message = new PipeServer.MessageStruct();
                message.id = PipeServer.MessageFlag.CancelRestore;
                MainWindow.Instance.mServicePipe.SendMessage(message);

                MainWindow.Instance.mAppLog.LogText("RestoreClick.StatusProgress.RestoreClick: SendMessage=CancelRestore");

                // The UI returns to idle at once, without waiting for the service to report the
                // cancel.
                RestoreDone();
            }
        }

        /// <summary>
        /// Returns the panel to idle. The Restore button is left disabled; RestoreItemChecked is
        /// the method here that enables it again.
        /// </summary>
        private void RestoreDone()
        {
            btnRestore.Content = "Restore";

            // Re-enable controls
            DirectorySelectorController.mCurrentControl.IsEnabled = true;

            // Disable pause/play button
            gridPause.IsEnabled = false;

            // Disable the Restore button
            this.btnRestore.IsEnabled = false;

            // Set the cursor back to normal
            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Returns false when a source matches its target or the job cannot be created. An
        /// exception is logged and the controls are restored before false is returned.
        /// </summary>
        private bool CreateRestoreJob()
        {
            try
            {
                List<BackupJobItem> backupJobItems = new List<BackupJobItem>();
                string sourcePath, targetPath;
                
                foreach (DirectoryDisplayItem dir in mRestoreDirs)
                {
                    // A cloud source starts with a backslash and its CloudId, a local one with its
                    // Path; a backslash is added unless Path already ends in one, and then mObj,
                    // read as a string, is appended. E.g. Path "D:\Backup" with mObj "v1" gives
                    // "D:\Backup\v1".
                    sourcePath = (dir.IsCloudPath ? "\\" + dir.CloudId : dir.Path);

                    if (dir.Path[dir.Path.Length - 1] != '\\') sourcePath += "\\";

                    sourcePath += (string)dir.mObj;
                    // The target path is the filename of the last folder
                    targetPath = (dir.IsCloudPath) ? (TargetRootView.Controller.TargetPath + dir.Path.Substring(dir.Path.LastIndexOf("\\") + 1)) : TargetRootView.Controller.TargetPath;

                    // Verify the paths aren't the same
                    if (sourcePath == targetPath)
                    {
                        MessageBox.Show(AppStrings.Errors_SourceTargetSame, SkinSettingsAccess.ProductName);
                        RestoreDone();
                        return false;
                    }

                    backupJobItems.Add(BackupJobItem.CreateJobItem(sourcePath, targetPath, 0, 0));
                }

                foreach (DirectoryDisplayItem dir in mRestoreFiles)
                {
                    foreach (FileDisplayItem file in dir.GetSelectedFiles())
                    {
                        // For a cloud folder each file's source is its ID, a backslash and the
                        // folder's mObj, and its target is TargetPath plus the file name; a local
                        // file joins the folder Path and the file name with a single backslash.
                        sourcePath = (dir.IsCloudPath) ? (file.ID + "\\" + (string)dir.mObj) : (dir.Path + ((dir.Path.EndsWith("\\")) ? "" : "\\") + file.Name);
                        targetPath = (dir.IsCloudPath) ? (TargetRootView.Controller.TargetPath + file.Name) : TargetRootView.Controller.TargetPath;

                        // Verify the paths aren't the same
                        if (sourcePath == targetPath)
                        {
                            MessageBox.Show(AppStrings.Errors_SourceTargetSame, SkinSettingsAccess.ProductName);
                            RestoreDone();
                            return false;
                        }

                        backupJobItems.Add(BackupJobItem.CreateJobItem(sourcePath, targetPath, 0, 0));
                    }
                }

                // One job holds every item, and it is written only after every source and target
                // pair has passed the check.
                BackupJobs jobs = new BackupJobs();
                jobs.CreateRestoreJob(backupJobItems);
            }
            catch (Exception e)
            {
                MainWindow.Instance.mAppLog.LogError("RestoreData.TreeBrowser.Views.StatusProgress.CreateRestoreJob: Exception Error=" + e.Message);
                RestoreDone();
                return false;
            }

            return true;
        }

        private void GetRestoreItems(DirectoryDisplayItem ddi)
        {
            // Only a folder, target or version is a path; a checked cloud backup or VHD gives its children.
            if (ddi.IsChecked == true && (ddi.IsFolder || ddi.IsTarget || ddi.IsVersion))
            {
                mRestoreDirs.Add(ddi);
            }
            else
            {
                // A partly checked child with selected files is taken for its files, and every
                // child that is not unchecked is visited as well, so a partly checked child can
                // add files and still yield checked folders below it.
                foreach (DirectoryDisplayItem dirItem in ddi.ChildItems)
                {
                    if (dirItem.IsChecked == null && dirItem.mSelectedFiles.Count > 0)
                    {
                        mRestoreFiles.Add(dirItem);
                    }

                    // Its checked subfolders are taken as well.
                    if (dirItem.IsChecked != false)
                    {
                        GetRestoreItems(dirItem);
                    }
                }
            }
        }

        private void GetRestoreDataItems()
        {
            // Only the folder list is cleared; RestoreClick hands in a new file list before
            // calling.
            mRestoreDirs.Clear();

            foreach (DirectoryDisplayItem rootItem in DirectorySelectorController.mRootItem)
            {
                // VHD roots hold host items, and each host holds VHD items.
                if (rootItem.IsVhdJob)
                {
                    foreach (DirectoryDisplayItem hostItem in rootItem.ChildItems)
                    {
                        foreach (DirectoryDisplayItem vhdItem in hostItem.ChildItems)
                        {
                            // Under each host only the first VHD that is checked or partly checked
                            // is taken, because both branches break.
                            if (vhdItem.IsChecked != false)
                            {
                                GetRestoreItems(vhdItem);

                                // The counts cover everything collected so far across all roots
                                // and hosts. A partly checked VHD that added nothing, with both
                                // lists still empty, is itself put into mRestoreFiles.
                                if (vhdItem.IsChecked != null || mRestoreDirs.Count != 0 || mRestoreFiles.Count != 0) break;
                                else
                                {
                                    mRestoreFiles.Add(vhdItem);
                                    break;
                                }
                            }
                        }
                    }
                }
                else
                {
                    foreach (DirectoryDisplayItem ddItem in rootItem.ChildItems)
                    {
                        if (ddItem.IsChecked != false)
                        {
                            GetRestoreItems(ddItem);

                            // Every checked child of the root is collected; a partly checked one
                            // also gives the files checked in it.
                            if (ddItem.IsChecked == null && ddItem.mSelectedFiles.Count > 0)
                                mRestoreFiles.Add(ddItem);
                        }
                    }
                }
            }
        }

        private void btnPause_Click(object sender, RoutedEventArgs e)
        {
            mIsPaused = !mIsPaused;

            // Toggle button images
            btnPause.Visibility = mIsPaused ? Visibility.Hidden : Visibility.Visible;
            // Exactly one of the pause and play buttons is visible at a time.
            btnPlay.Visibility = mIsPaused ? Visibility.Visible : Visibility.Hidden;

            // Pause or resume the restore
            PipeServer.MessageStruct message = new PipeServer.MessageStruct();
            // The message sent matches the new state: pausing sends PauseRestore and resuming
            // sends ResumeRestore.
            message.id = mIsPaused ? PipeServer.MessageFlag.PauseRestore : PipeServer.MessageFlag.ResumeRestore;
            MainWindow.Instance.mServicePipe.SendMessage(message);
            MainWindow.Instance.mAppLog.LogText("RestoreData.TreeBrowser.Views.StatusProgress: " + (mIsPaused ? "SendMessage=PauseRestore" : "SendMessage=ResumeRestore"));
        }

        private void gridPause_MouseEnter(object sender, MouseEventArgs e)
        {
            // gridPause is enabled only while a restore runs, so the wait cursor is lifted over
            // the pause area during a restore and put back on leave.
            if (gridPause.IsEnabled)
            {
                Mouse.OverrideCursor = null;
            }
        }

        private void gridPause_MouseLeave(object sender, MouseEventArgs e)
        {
            if (gridPause.IsEnabled)
            {
                Mouse.OverrideCursor = Cursors.Wait;
            }
        }

        private void btnRestore_MouseEnter(object sender, MouseEventArgs e)
        {
            // The same cursor handling as the pause area, for the Restore/Cancel button;
            // gridPause.IsEnabled, not the button's own state, marks a running restore.
            if (gridPause.IsEnabled)
            {
                Mouse.OverrideCursor = null;
            }
        }

        private void btnRestore_MouseLeave(object sender, MouseEventArgs e)
        {
            if (gridPause.IsEnabled)
            {
                Mouse.OverrideCursor = Cursors.Wait;
            }
        }
    }
}
