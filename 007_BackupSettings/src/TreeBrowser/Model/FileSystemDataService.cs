/*
 * Supplies the folder browser with drives, folders and files from the disk, all as Alphaleonis
 * file-system objects. The two child methods write any exception to the application log and return
 * null instead, so callers must handle a null list. Files whose upper-case full path is in the
 * exclusion set of ScanningForDataExclusion are left out and logged. Source drives come either
 * from every ready fixed, removable or permitted network drive, or only from the drive letters of
 * the main window's source device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Alphaleonis.Win32.Filesystem;
using BackupUtilities;
using BackupSettings.Shared;
using System.Text.RegularExpressions;
using System.Windows;

namespace BackupSettings.TreeBrowser.Model
{
    public class FileSystemDataService
    {
        /// <summary>
        /// Lists the files directly in one folder, leaving out excluded ones; null if the folder
        /// cannot be read.
        /// </summary>
        public static IList<Alphaleonis.Win32.Filesystem.FileInfo> GetChildFiles(string directory)
        {
            try
            {
                var files_to_return = new List<Alphaleonis.Win32.Filesystem.FileInfo>();
                var dirInfo = new Alphaleonis.Win32.Filesystem.DirectoryInfo(directory);
                var child_files = dirInfo.EnumerateFiles();

                foreach (Alphaleonis.Win32.Filesystem.FileInfo tmpFileObj in child_files)
                {
                    // The exclusion set is compared against the full path in upper case, so stored
                    // entries must be upper case too.
                    if (!ScanningForDataExclusion.Inst.mExludedPaths.Contains(tmpFileObj.FullName.ToUpper()))
                    {
                        files_to_return.Add(new Alphaleonis.Win32.Filesystem.FileInfo(tmpFileObj.FullName));
                    }
                    else
                    {
                        MainWindow.mAppLog.LogText("GetChildFiles: File entry excluded=" + tmpFileObj.FullName);
                    }
                }

                return files_to_return.ToList();
            }
            catch (Exception ex)
            {
                MainWindow.mAppLog.LogError("GetChildFiles: Exception error=" + ex.Message + " for folder -> " + directory);
            }
            return null;
        }

        public static IList<Alphaleonis.Win32.Filesystem.DirectoryInfo> GetChildDirectories(string directory)
        {
            try
            {
                // IsMatch is unanchored, so a path is dropped wherever it contains six characters,
                // a hyphen, four characters and then '@'.
                var child_directories = Alphaleonis.Win32.Filesystem.Directory.EnumerateDirectories(directory).Where(x => !Regex.IsMatch(x, "......-....@.*?"));
                return child_directories.Select(x => new Alphaleonis.Win32.Filesystem.DirectoryInfo(x)).ToList();
            }
            catch (Exception ex)
            {
                MainWindow.mAppLog.LogError("GetChildDirectories: Exception error=" + ex.Message + " for folder -> " + directory);
            }
            return null;
        }

        public static IList<Alphaleonis.Win32.Filesystem.DirectoryInfo> GetRootDirectories()
        {
            // Drive roots such as "C:\", including drives that are not ready.
            var to_return = System.IO.Directory.GetLogicalDrives();
            return to_return.Select(x => new Alphaleonis.Win32.Filesystem.DirectoryInfo(x)).ToList();
        }


        /// <summary>
        /// With allDrives, scans the system drives; otherwise uses only the letters of the selected
        /// source device.
        /// </summary>
        public static IList<Alphaleonis.Win32.Filesystem.DirectoryInfo> GetSourceDrives(bool allDrives)
        {
            IList<Alphaleonis.Win32.Filesystem.DirectoryInfo> to_return = new List<Alphaleonis.Win32.Filesystem.DirectoryInfo>();

            if (allDrives)
            {
                foreach (Alphaleonis.Win32.Filesystem.DriveInfo tmpDrive in Alphaleonis.Win32.Filesystem.DriveInfo.GetDrives())
                {
                    // Network drives count only when one of the two software options is on in
                    // BackupConfig.
                    if ((tmpDrive.DriveType == DriveType.Fixed) || (tmpDrive.DriveType == DriveType.Removable) ||
                            ((tmpDrive.DriveType == DriveType.Network) &&
                                (BackupConfig.Instance.ConfigExecutiveSoftware || BackupConfig.Instance.ConfigSurvivalSoftware)))
                    {
                        // Drives that are not ready, such as a card reader without a card, are
                        // skipped.
                        if (tmpDrive.IsReady)
                        {
                            to_return.Add(new Alphaleonis.Win32.Filesystem.DirectoryInfo(tmpDrive.Name));
                        }
                    }
                }
            }
            else
            {
                MainWindow mainWin = System.Windows.Application.Current.MainWindow as MainWindow;

                foreach (char c in mainWin.devices.mSourceDevicePtr.GetDriveLetters())
                {
                    // Each drive letter becomes its root, for example 'D' becomes "D:\".
                    to_return.Add(new Alphaleonis.Win32.Filesystem.DirectoryInfo(c.ToString() + ":\\"));
                }
            }

            return to_return.ToList();
        }
    }
}
