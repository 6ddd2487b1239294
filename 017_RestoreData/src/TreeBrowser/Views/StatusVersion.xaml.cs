using Alphaleonis.Win32.Filesystem;
using BackupUtilities;
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Threading;
using RestoreData.TreeBrowser.Controllers;

namespace RestoreData.TreeBrowser.Views
{
    public partial class StatusVersion : UserControl
    {
        private static AutoResetEvent SizingInProgress = new AutoResetEvent(true);

        private string mFolderName = string.Empty;

        public static bool mAbortSizing = false;

        public StatusVersion(string folderName, string folderPath)
        {
            mFolderName = folderPath;
            SizingInProgress.WaitOne();
            SizingInProgress.Reset();
            mAbortSizing = false;
            InitializeComponent();
            tbType.Text = (folderPath.Contains("@~#") ? "Full" : "Incremental");
            tbFolderName.Text = folderName.Remove(0, folderName.IndexOf(": ") + 2);
            tbPath.Text = folderPath;
            var thread = new Thread((ThreadStart)delegate
            {
                ulong size = 0uL;
                ulong fileCount = 0uL;
                ulong folderCount = 0uL;
                ulong reparse = 0uL;
                bool flag = GetFolderSize(folderPath, ref folderCount, ref fileCount, ref size, ref reparse);
                SizingInProgress.Set();
                if (!flag)
                {
                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Send, (ThreadStart)delegate
                    {
                        tbFolders.Text = ((folderCount == 0L) ? "0" : folderCount.ToString("###,###"));
                        tbFiles.Text = ((fileCount == 0L) ? "0" : fileCount.ToString("###,###"));
                        tbSize.Text = ((size == 0L) ? "0 bytes" : (size.ToFileSize(2u) + "  (" + size.ToString("###,###") + " bytes)"));
                    });
                }
            });
            thread.Start();
        }

        private static bool GetFolderSize(string folder, ref ulong folderCount, ref ulong fileCount, ref ulong size, ref ulong reparse)
        {
            if (!Alphaleonis.Win32.Filesystem.Directory.Exists(folder))
            {
                return false;
            }
            bool result = false;
            DirectoryInfo directoryInfo = new DirectoryInfo(folder);
            try
            {
                foreach (FileInfo item in directoryInfo.EnumerateFiles("*.*", System.IO.SearchOption.TopDirectoryOnly))
                {
                    if (mAbortSizing)
                    {
                        result = true;
                        break;
                    }
                    size += (ulong)item.Length;
                    fileCount++;
                }
            }
            catch
            {
            }
            try
            {
            foreach (DirectoryInfo item2 in directoryInfo.EnumerateDirectories())
            {
                try
                {
                    if (mAbortSizing)
                    {
                        result = true;
                        break;
                    }
                    folderCount++;
                    if ((Alphaleonis.Win32.Filesystem.File.GetAttributes(item2.FullName) & System.IO.FileAttributes.ReparsePoint) != System.IO.FileAttributes.ReparsePoint)
                    {
                        GetFolderSize(item2.FullName, ref folderCount, ref fileCount, ref size, ref reparse);
                    }
                    else
                    {
                        reparse++;
                    }
                }
                catch
                {
                }
            }
            }
            catch
            {
            }
            return result;
        }

        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            StatusPrompt child = new StatusPrompt(true)
            {
                tbPath = {
                    Text = mFolderName
                }
            };
            if (child != null)
            {
                MainWindow.Instance.gridControlDock.Children.Add(child);
            }
        }

        public void DeleteFolder()
        {
            if (Alphaleonis.Win32.Filesystem.Directory.Exists(mFolderName))
            {
                Mouse.OverrideCursor = Cursors.Wait;
                BackupUtil.DelTree(mFolderName);
                foreach (DirectoryDisplayItem item in DirectorySelectorController.mRootItem)
                {
                    // The root of the version's own data job.
                    if (item.IsDataJob && item.ChildItems.Any(x => x.Path == mFolderName))
                    {
                        RemoveVersionTreeItem(item);
                        DirectorySelectorView.FocusDirectoryTreeCallback(true);
                        break;
                    }
                }
                Mouse.OverrideCursor = null;
            }
        }

        public void RemoveVersionTreeItem(DirectoryDisplayItem versionlist)
        {
            foreach (DirectoryDisplayItem childItem in versionlist.ChildItems)
            {
                if (childItem.Path == mFolderName)
                {
                    versionlist.ChildItems.Remove(childItem);
                    break;
                }
            }
        }
    }
}
