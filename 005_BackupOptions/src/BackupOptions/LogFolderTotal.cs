using System.IO;

namespace BackupOptions
{
    /// <summary>
    /// The size the options panel shows for the logs: every file in the logs folder, counted the
    /// way 003's GetSpecialBackupFolderTotals counts that folder.
    /// </summary>
    public static class LogFolderTotal
    {
        public static ulong GetTotal(string logFolder)
        {
            ulong total = 0;
            foreach (string logFile in Directory.EnumerateFiles(logFolder, "*.*"))
            {
                total += (ulong)new FileInfo(logFile).Length;
            }
            return total;
        }
    }
}
