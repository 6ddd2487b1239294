/*
 * Supplies the children shown in the restore tree browser, taken either from the local file system
 * or from a cloud drive database whose path is stored on the folder node. Local queries enumerate
 * a directory and return display items or DirectoryInfo lists, logging the error and returning
 * null on failure. Cloud queries store the target folder and a fresh result list in static fields,
 * then run GetFolderChildItems with a callback that appends one display item per row, and return
 * that list. Because this state is static, cloud queries must not overlap, and each new call
 * replaces the previous result list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

using Alphaleonis.Win32.Filesystem;
using BackupUtilities;
using SqlItemQueue;


using RestoreData.TreeBrowser.Controllers;

namespace RestoreData.TreeBrowser.Model
{
    public class FileSystemDataService
    {
        /// <summary>
        /// Shared between each cloud query and its callback: the query resets them before running,
        /// and the callback reads them and appends to them.
        /// </summary>
        static IList<FileDisplayItem> cloudFiles;
        static DirectoryDisplayItem currentFolder;
        static IList<DirectoryDisplayItem> cloudFolders;


        /// <summary>
        /// Get files under the parent folder.
        /// </summary>
        /// <param name="directory"></param>
        /// <returns></returns>
        public static IList<FileDisplayItem> GetChildFiles(string directory)
        {
            try
            {
                List<FileDisplayItem> files = new List<FileDisplayItem>();

                DirectoryInfo parentFolder = new DirectoryInfo(directory);

                foreach (FileInfo file in parentFolder.EnumerateFiles())
                {
                    files.Add(new FileDisplayItem()
                    {
                        Name = file.Name,
                        Date = file.LastWriteTime,
                        FileSize = file.Length,
                        IsChecked = false,
                    });
                }

                return files;
            }
            catch (Exception ex)
            {
                MainWindow.Instance.mAppLog.LogError("GetChildFiles: Exception error=" + ex.Message + " for folder -> " + directory);
            }
            // Null, not an empty list, signals failure, so callers can tell an unreadable folder
            // apart from an empty one.
            return null;
        }


        /// <summary>
        /// Get folders under the parent folder.
        /// </summary>
        /// <param name="directory"></param>
        /// <param name="isVersion"></param>
        /// <returns></returns>
        public static IList<DirectoryInfo> GetChildDirectories(string directory, bool isVersion)
        {
            try
            {
                // Outside version mode, entries whose full path contains six characters, a dash,
                // four characters and "@~" are dropped. The match is unanchored, so that shape may
                // appear in any segment of the path.
                return isVersion ? Directory.EnumerateDirectories(directory).Select(x => new DirectoryInfo(x)).ToList<DirectoryInfo>()
                    : Directory.EnumerateDirectories(directory).Where(x => !Regex.IsMatch(x, "......-....@~.*?")).Select(x => new DirectoryInfo(x)).ToList<DirectoryInfo>();
            }
            catch (Exception ex)
            {
                MainWindow.Instance.mAppLog.LogError("GetChildDirectories: Exception error=" + ex.Message + " for folder -> " + directory);
            }
            return null;
        }

        /// <summary>
        /// Get files under the parent folder.
        /// </summary>
        /// <param name="folder"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public static IList<FileDisplayItem> GetCloudFiles(DirectoryDisplayItem folder, CloudDriveDataTypes type)
        {
            try
            {
                // Set before the query so the callback reads the right parent. The result list is
                // replaced rather than cleared, so a list returned earlier keeps its items.
                currentFolder = folder;

                cloudFiles = new List<FileDisplayItem>();

                // mObj must hold the database path as a string; otherwise the cast throws, the
                // error is logged and the freshly reset, empty list is returned.
                string dbPath = (string)folder.mObj;

                SQLiteCloudDrive drive = new SQLiteCloudDrive(dbPath, MainWindow.Instance.mAppLog);

                drive.mCallback = new SQLiteCloudDrive.MessageCallback(FillCloudFileList);

                int count = 0;

                // The list is returned after this call, so it holds whatever the callback appended
                // by then; count is passed by ref and is not read afterwards.
                drive.GetFolderChildItems(folder.CloudId, (UInt16)type, DatabaseQueryOrder.Ascending, ref count);

            }
            catch (Exception ex)
            {
                MainWindow.Instance.mAppLog.LogError("GetChildDirectories: Exception error=" + ex.Message + " for folder -> " + folder.Path);
            }
            return cloudFiles;
        }


        public static int FillCloudFileList(SQLiteCloudDriveItem msg, string database)
        {
            int ret = 0;

            try
            {
                FileDisplayItem file = new FileDisplayItem();

                file.Name = msg.FileName;
                file.ID = msg.Id;
                // FileModifyDate is treated as a DateTime tick count.
                file.Date = new DateTime((long)msg.FileModifyDate);
                file.FileSize = (long)msg.FileSize;

                cloudFiles.Add(file);
            }
            catch (Exception ex)
            {
                MainWindow.Instance.mAppLog.LogError("FillFolderList: Exception=" + ex.Message);

                // A failed row is not added, and the callback returns -1 to its caller; rows
                // already added stay in the list.
                ret = -1;
            }
            return ret;
        }


        /// <summary>
        /// Get folders under the parent folder.
        /// </summary>
        /// <param name="folder"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public static IList<DirectoryDisplayItem> GetCloudFolders(DirectoryDisplayItem folder, CloudDriveDataTypes type)
        {
            try
            {
                currentFolder = folder;

                cloudFolders = new List<DirectoryDisplayItem>();

                string dbPath = (string)folder.mObj;

                SQLiteCloudDrive drive = new SQLiteCloudDrive(dbPath, MainWindow.Instance.mAppLog);

                drive.mCallback = new SQLiteCloudDrive.MessageCallback(FillCloudFolderList);

                int count = 0;

                drive.GetFolderChildItems(folder.CloudId, (UInt16)type, DatabaseQueryOrder.Ascending, ref count);


            }
            catch (Exception ex)
            {
                MainWindow.Instance.mAppLog.LogError("GetChildDirectories: Exception error=" + ex.Message + " for folder -> " + folder.Path);
            }
            return  cloudFolders;
        }


        /// <summary>
        /// Fill the cloud folder list.
        /// </summary>
        /// <param name="msg">cloud drive item</param>
        /// <returns>0 on success, -1 on error</returns>
        public static int FillCloudFolderList(SQLiteCloudDriveItem msg, string database)
        {
            int ret = 0;

            try
            {
                 DirectoryDisplayItem childFolder = new DirectoryDisplayItem(RestoreData.TreeBrowser.Controllers.DirectoryDisplayItem.NodeType.Folder);

                childFolder.Name = msg.FileName;
                // Builds the child path from the stored parent: "Cloud\Docs" and "Work" give
                // "Cloud\Docs\Work". This depends on GetCloudFolders having set currentFolder
                // first.
                childFolder.Path = currentFolder.Path + "\\" + msg.FileName;
                childFolder.CloudId = msg.Id;
                // IsCloudPath and the inherited mObj let the node be queried again from the same
                // database and make FileToIconConverter pick the cloud images for it.
                childFolder.IsCloudPath = true;
                childFolder.mObj = currentFolder.mObj;
                childFolder.mParent = currentFolder;

                cloudFolders.Add(childFolder);
            }
            catch (Exception ex)
            {
                MainWindow.Instance.mAppLog.LogError("FillFolderList: Exception=" + ex.Message);

                ret = -1;
            }
            return ret;
        }


        public static IList<DirectoryInfo> GetVersionDirectories(string directory, string jobId)
        {
            try
            {
                // jobId is appended to the pattern as regex text, so a folder matches when its
                // path contains six characters, a dash, four characters, "@~", any one character
                // and then jobId.
                return Directory.EnumerateDirectories(directory).Where(x => Regex.IsMatch(x, "......-....@~." + jobId)).Select(x => new DirectoryInfo(x)).ToList<DirectoryInfo>();
            }
            catch (Exception ex)
            {
                MainWindow.Instance.mAppLog.LogError("GetVersionDirectories: Exception error=" + ex.Message + " for folder -> " + directory);
            }
            return null;
        }
    }
}
