using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Drawing;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Alphaleonis.Win32.Security;
using BackupUtilities.Shared;
using SqlItemQueue;
using FileInfo = Alphaleonis.Win32.Filesystem.FileInfo;

namespace BackupUtilities
{
    /// <summary>
    /// Small helpers shared by the programs: processes, folders, paths and error reports.
    /// </summary>
    public static class BackupUtil
    {
        public enum Win32ErrorCode
        {
            ERROR_DEVICE_NOT_CONNECTED = 1167
        }

        // A version folder is "\yyMMdd-HHmm@~" + backup type mark + short job id.
        internal static readonly Regex mVersionFolder = new Regex(@"\\[^\\]{6}-[^\\]{4}@~[^\\]*");

        // Kept for the life of the process; disposing it would drop the privileges again.
        private static PrivilegeEnabler mBackupPrivileges;

        /// <summary>
        /// Adds a report row for a run that failed before it started, with the error code as its
        /// status (the same table the server fills at the end of a run).
        /// </summary>
        public static void CreateErrorReport(ErrorCodes errorCode, Guid jobGuid, bool isIncremental, bool isScheduled, Logging log)
        {
            string now = DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString();
            SQLiteReportItem report = new SQLiteReportItem(jobGuid, now, now, isIncremental ? 0u : 1u, 0, 0, 0, 0, 0, (int)errorCode);
            new SQLiteReports(SqlDatabaseType.SqlReports, log).AccessDatabase(report, DatabaseAccessType.DatabaseAdd, 0);
            log.LogError("CreateErrorReport: " + errorCode + " for job " + jobGuid + (isScheduled ? " (scheduled)" : string.Empty));
        }

        /// <summary>
        /// Shows the message as a tray balloon for five seconds, from a tray icon of this process.
        /// </summary>
        public static void SendBackupMonitorBubbleMessage(string message)
        {
            new Thread(() =>
            {
                using (NotifyIcon icon = new NotifyIcon { Icon = SystemIcons.Information, Visible = true })
                {
                    icon.ShowBalloonTip(5000, Logging.GetProductString ?? string.Empty, message, ToolTipIcon.Info);
                    Thread.Sleep(5000);
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Deletes the folder with everything below it, read-only items included.
        /// </summary>
        public static void DelTree(string folder)
        {
            Alphaleonis.Win32.Filesystem.Directory.Delete(folder, true, true);
        }

        /// <summary>
        /// Replaces every character of chars in text, e.g. ReplaceAll("1,234.5", ",.", "") gives
        /// "12345".
        /// </summary>
        public static string ReplaceAll(string text, string chars, string replacement)
        {
            StringBuilder result = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                if (chars.IndexOf(c) == -1)
                {
                    result.Append(c);
                }
                else
                {
                    result.Append(replacement);
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// The Win32 code in the low word of a backup result.
        /// </summary>
        public static Win32ErrorCode GetErrorCode(int result)
        {
            return (Win32ErrorCode)(result & 0xFFFF);
        }

        public static bool IsProcessRunning(string name)
        {
            return Process.GetProcessesByName(name).Length > 0;
        }

        /// <summary>
        /// True when a process of that program shows a main window with exactly that title.
        /// </summary>
        public static bool IsProcessTitleRunning(string program, string title)
        {
            foreach (Process process in Process.GetProcessesByName(System.IO.Path.GetFileNameWithoutExtension(program)))
            {
                if (process.MainWindowTitle == title)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Ends every other process of that name.
        /// </summary>
        public static void KillProcessIfRunning(string name)
        {
            int self = Process.GetCurrentProcess().Id;
            foreach (Process process in Process.GetProcessesByName(name))
            {
                try
                {
                    if (process.Id != self)
                    {
                        process.Kill();
                    }
                }
                catch (InvalidOperationException)
                {
                    // It ended on its own meanwhile.
                }
            }
        }

        /// <summary>
        /// Adds (or, on uninstall, removes) the program folder to the Windows Defender exclusions,
        /// so the scanner does not hold the files the backup is writing.
        /// </summary>
        public static void UpdateAntivirusExclusions(bool add)
        {
            ProcessStartInfo info = new ProcessStartInfo("powershell.exe",
                "-NoProfile -NonInteractive -Command " + (add ? "Add-MpPreference" : "Remove-MpPreference") +
                " -ExclusionPath '" + Logging.GetAppPath(true).Replace("'", "''") + "'")
            {
                CreateNoWindow = true,
                UseShellExecute = false
            };

            using (Process process = Process.Start(info))
            {
                process.WaitForExit();
            }
        }

        /// <summary>
        /// The name of a job's version folder joined to the target path, e.g.
        /// "E:\Backups\240131-0915@~$" + short job id. backupType is 0 for real-time jobs, 2 otherwise.
        /// </summary>
        public static string AppendVersionFolder(Guid jobId, string targetPath, int backupType, DateTime now, Logging log)
        {
            // The short form of the id is the one the version database is named with.
            string shortId = Convert.ToBase64String(jobId.ToByteArray()).Replace('/', '_').Replace('+', '-').Substring(0, 22);
            // The type mark: '%' real-time (0), '#' full (1), '$' incremental (2); 017 and ChangedThread read them.
            string path = targetPath.TrimEnd('\\') + "\\" + now.ToString("yyMMdd-HHmm", CultureInfo.InvariantCulture) + "@~" + "%#$"[backupType] + shortId;
            log.LogText("AppendVersionFolder: " + path);
            return path;
        }

        public static string RemoveVersionFolder(string path)
        {
            bool isVersionFolder = false;
            return RemoveVersionFolder(path, ref isVersionFolder);
        }

        /// <summary>
        /// The path without its version folder; isVersionFolder tells whether it had one.
        /// </summary>
        public static string RemoveVersionFolder(string path, ref bool isVersionFolder)
        {
            Match match = mVersionFolder.Match(path);
            isVersionFolder = match.Success;
            return match.Success ? path.Remove(match.Index, match.Length) : path;
        }

        /// <summary>
        /// True when the name holds a character a folder name cannot have: \ / : * ? " &lt; &gt; |
        /// </summary>
        public static bool IsIllegalCharacter(string name)
        {
            return name.IndexOfAny("\\/:*?\"<>|".ToCharArray()) != -1;
        }

        /// <summary>
        /// Enables the backup and restore privileges for this process, so files are read and
        /// written whatever their security.
        /// </summary>
        public static void SetProcessBackupPrivileges()
        {
            if (mBackupPrivileges == null)
            {
                mBackupPrivileges = new PrivilegeEnabler(Privilege.Backup, Privilege.Restore);
            }
        }

        /// <summary>
        /// Disk volumes use C to Z; A and B belong to floppy drives.
        /// </summary>
        public static bool ValidDriveLetter(char driveLetter)
        {
            char letter = char.ToUpperInvariant(driveLetter);
            return letter >= 'C' && letter <= 'Z';
        }

        /// <summary>
        /// The temporary folders left out of backups: the user's and the Windows one. Each ends
        /// in "\*.*", the form the watcher list stores and the temporary-folder sizing walks.
        /// </summary>
        public static List<string> GetExclusionList(bool watcherFormat)
        {
            List<string> list = new List<string>();
            foreach (string folder in new[] { GetSpecialFolderPath.GetLocalAppDataFolder() + "\\Temp", GetSpecialFolderPath.GetWindowsFolder() + "\\Temp" })
            {
                list.Add(folder + "\\*.*");
            }
            return list;
        }

        /// <summary>
        /// Trims a device model string, drops NUL and control characters and collapses runs of
        /// spaces; the argument receives the result too.
        /// </summary>
        public static string CleanupDeviceString(ref string device)
        {
            device = Regex.Replace(Regex.Replace(device ?? string.Empty, @"[\x00-\x1F]", string.Empty), " {2,}", " ").Trim();
            return device;
        }

        /// <summary>
        /// True when another process holds the file open, so it cannot be opened exclusively.
        /// </summary>
        public static bool IsFileinUse(FileInfo file)
        {
            try
            {
                using (file.Open(System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.None))
                {
                }
                return false;
            }
            catch (System.IO.IOException)
            {
                return true;
            }
        }
    }
}
