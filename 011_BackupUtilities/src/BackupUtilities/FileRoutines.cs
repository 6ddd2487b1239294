/*
 * Copies files and directory trees through the Win32 CopyFileExW call, matches file names against
 * '*' and '?' patterns, and totals the size of a directory tree into static counters. CopyFolder
 * takes a path whose last part is a file pattern. It walks each subdirectory with that same
 * pattern and hands matching files to CopyFile. CopyFile clears the target and forwards native
 * progress to the caller's callback through CopyProgressData. SizeFolder adds into the shared
 * static mTotalSize without clearing it, so Reset must run before a new total is taken. Folder
 * walks log their errors instead of throwing, while CopyFile failures surface as IOException.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32.SafeHandles;
using Alphaleonis.Win32.Filesystem;
using File = Alphaleonis.Win32.Filesystem.File;
using Directory = Alphaleonis.Win32.Filesystem.Directory;
using FileInfo = Alphaleonis.Win32.Filesystem.FileInfo;
using Path = System.IO.Path;

namespace BackupUtilities
{
    public class FileRoutines
    {
        /// <summary>
        /// Running byte total that SizeFolder adds to; it is shared by every caller, and only Reset
        /// sets it back to zero.
        /// </summary>
        public static ulong mTotalSize;
        /// <summary>
        /// Cleared by Reset along with mTotalSize; no other code in this class writes to it or to
        /// mCurrentFileAmount.
        /// </summary>
        public static ulong mInProgressSize;
        public static ulong mCurrentFileAmount;

        public static void CopyFile(string source, string destination)
        {
            FileRoutines.CopyFile(source, destination, (CopyFileCallback)null);
        }

        /// <summary>
        /// Copies source over destination, first removing any existing destination file, and
        /// reports progress only when a callback is given.
        /// </summary>
        public static void CopyFile(string source, string destination, CopyFileCallback callback)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));
            if (destination == null)
                throw new ArgumentNullException(nameof(destination));
            // With a callback, the native progress routine is bound to a CopyProgressData that
            // carries the destination path, so the callback sees that path, the file size and the
            // bytes copied so far.
            CopyProgressRoutine lpProgressRoutine = callback == null ? (CopyProgressRoutine)null : new CopyProgressRoutine(new FileRoutines.CopyProgressData(destination, callback).CallbackHandler);
            // Passed by reference to CopyFileExW but never set here, so a copy can only be stopped
            // through the callback's return value.
            bool pbCancel = false;
            
            try
            {
                // Setting the attributes to Normal first lets a read-only or hidden destination be
                // deleted. A missing or locked file throws here and is ignored, so any real
                // failure shows up in the copy instead.
                File.SetAttributes(destination, FileAttributes.Normal);
                Alphaleonis.Win32.Filesystem.File.Delete(destination);
            }
            catch (Exception ex)
            {
                // file might not exist or be locked - we'll catch it in the copy
            }

            // Flags 0 sets none of the CopyFileFlags, so an existing destination is overwritten
            // rather than failing the copy.
            if (!FileRoutines.PrivCopyFileExW(source, destination, lpProgressRoutine, IntPtr.Zero, ref pbCancel, 0))
            {
                // The last Win32 error is turned into an HRESULT, e.g. ERROR_FILE_NOT_FOUND (2)
                // becomes 0x80070002, and that value becomes the IOException's HResult.
                int hrForLastWin32Error = Marshal.GetHRForLastWin32Error();
                throw new IOException(new Win32Exception(hrForLastWin32Error).Message, hrForLastWin32Error);
            }
        }

        /// <summary>
        /// Src is a folder path ending in a file pattern, e.g. "C:\data\*.txt". The folder part
        /// "C:\data" is listed and the pattern "*.txt" is applied at every level. Each subfolder
        /// "C:\data\sub" recurses as "C:\data\sub\*.txt" into Dst + "sub".
        /// </summary>
        public static void CopyFolder(string Src, string Dst, CopyFileCallback callback, Logging log)
        {
            if (Src != null && !Src.Equals("") && (Dst != null && !Dst.Equals("")))
            {
                try
                {
                    // Entry names are appended directly to Dst, so it must end in a separator.
                    if (Dst[Dst.Length - 1] != Path.DirectorySeparatorChar)
                        Dst += Path.DirectorySeparatorChar.ToString();
                    if (!Directory.Exists(Dst))
                        Directory.CreateDirectory(Dst);
                    string fileName = Path.GetFileName(Src);
                    foreach (string fileSystemEntry in Directory.GetFileSystemEntries(Path.GetDirectoryName(Src)))
                    {
                        // Each recursive call catches and logs its own errors, so a failing
                        // subfolder does not stop its siblings; an error at this level skips the
                        // rest of this folder's entries.
                        if (Directory.Exists(fileSystemEntry))
                            FileRoutines.CopyFolder(fileSystemEntry + "\\" + fileName, Dst + Path.GetFileName(fileSystemEntry), callback, log);
                        else if (FileRoutines.WildcardMatch(Path.GetFileName(fileSystemEntry), fileName, true))
                            FileRoutines.CopyFile(fileSystemEntry, Dst + Path.GetFileName(fileSystemEntry), callback);
                    }
                }
                catch (Exception ex)
                {
                    log.LogError("FileUtilities::CopyFolder: Error trying to create directory at location: " + Dst + " - " + ex.Message);
                }
            }
            else
                log.LogError("FileUtilities::CopyFolder: Source, or destination paths cannot be empty or null");
        }

        /// <summary>
        /// Matches strCompare against a pattern in which '*' stands for any run of characters and
        /// '?' for one character; case is folded with ToUpper when bIgnoreCase is set. Example,
        /// "A*B" against "AXB": the first loop matches "A" and stops at '*'. The second loop
        /// records the resume point after the star, fails 'B' against 'X', restarts one input
        /// character later, matches 'B', and the result is true.
        /// </summary>
        public static bool WildcardMatch(string strCompare, string strWild, bool bIgnoreCase)
        {
            // "*.*" is accepted for any name, including names without a dot.
            if (strWild == "*.*")
                return true;
            if (bIgnoreCase)
            {
                strWild = strWild.ToUpper();
                strCompare = strCompare.ToUpper();
            }
            int length1 = strWild.Length;
            int length2 = strCompare.Length;
            // index1 is the pattern position just after the latest '*'; num1 is the next input
            // position to retry from when a later character fails.
            int index1 = length1;
            int num1 = length2;
            int index2 = 0;
            int index3 = 0;

            // Matches the literal part before the first '*' one character at a time; any mismatch
            // here fails outright because there is no star to backtrack to.
            while (index3 < length2 && (index2 >= length1 || strWild[index2] != '*'))
            {
                if (index2 >= length1 || strWild[index2] != strCompare[index3] && strWild[index2] != '?')
                    return false;
                ++index2;
                ++index3;
            }

            while (index3 < length2)
            {
                if (index2 < length1 && strWild[index2] == '*')
                {
                    ++index2;
                    if (index2 == length1)
                        return true;
                    index1 = index2;
                    num1 = index3 + 1;
                }
                else if (index2 < length1 && (strWild[index2] == strCompare[index3] || strWild[index2] == '?'))
                {
                    ++index2;
                    ++index3;
                }
                else
                {
                    index2 = index1;
                    // Backtracks: the pattern restarts just after the last star, and the star
                    // absorbs one more input character.
                    index3 = num1++;
                }
            }

            // Once the input is used up, only trailing stars may remain, so an empty name matches
            // "" or "*" but not "?".
            while (index2 < length1 && strWild[index2] == '*')
                ++index2;
            return index2 >= length1;
        }

        public static void Reset()
        {
            mTotalSize = 0;
            mInProgressSize = 0;
            mCurrentFileAmount = 0;
        }

        /// <summary>
        /// Adds the length of every file under Src, recursing into subfolders, to mTotalSize; call
        /// Reset first for a fresh total. An unreadable folder is logged, and the sum gathered so
        /// far stays.
        /// </summary>
        public static void SizeFolder(string Src, Logging log)
        {
            if (!string.IsNullOrWhiteSpace(Src))
            {
                try
                {
                    string[] fileSystemEntries = Directory.GetFileSystemEntries(Src);

                    foreach (string f in fileSystemEntries)
                    {
                        if (Directory.Exists(f))
                        {
                            SizeFolder(Src + "\\" + Path.GetFileName(f), log);
                        }
                        else
                        {
                            mTotalSize = mTotalSize + (ulong)(new FileInfo(f).Length);
                        }
                    }
                }
                catch (Exception objException)
                {
                    log.LogError("FileUtilities::SizeFolder: Error trying to size directory at location: " + Src + " - " + objException.Message);
                }
            }
            else
            {
                log.LogError("FileUtilities::SizeFolder: Source path cannot be empty or null");
            }
        }

        /// <summary>
        /// Direct import of CopyFileExW; SetLastError lets CopyFile read the failure code through
        /// Marshal.
        /// </summary>
        [DllImport("Kernel32.dll", EntryPoint = "CopyFileExW", CharSet = CharSet.Unicode, SetLastError = true), SuppressUnmanagedCodeSecurity]
        private static extern bool PrivCopyFileExW(string lpExistingFileName, string lpNewFileName, CopyProgressRoutine lpProgressRoutine, IntPtr lpData, ref bool pbCancel, int dwCopyFlags);

        [Flags]
        public enum CopyFileFlags : int
        {
            COPY_FILE_FAIL_IF_EXISTS = 1, // An error is returned if dest file already exists. Use COPY_FILE_RENAME_EXISTING to rename an existing file instead.
            COPY_FILE_RESTARTABLE = 2, // Restarts are enabled.
            COPY_FILE_OPEN_SOURCE_FOR_WRITE = 0x00000004, //The source file is copied with the attribute GENERIC_WRITE to CreateFile for write access.
            COPY_FILE_ALLOW_DECRYPTED_DESTINATION = 0x00000008, //The file is copied and the use of encrypted destination files is allowed.
            COPY_FILE_COPY_SYMLINK = 0x00000800, //Hard links are not followed. If the source file is a symbolic link, the destination file is also a symbolic link pointing to the same file that the source symbolic link is pointing to
        }

        /// <summary>
        /// Adapts the native progress signature to CopyFileCallback; despite the field name,
        /// _source holds the destination path that CopyFile passes in.
        /// </summary>
        private class CopyProgressData
        {
            private string _source;
            private CopyFileCallback _callback;

            public CopyProgressData(string name, CopyFileCallback callback)
            {
                _source = name;
                _callback = callback;
            }

            public int CallbackHandler(ulong totalFileSize, ulong totalBytesTransferred, ulong streamSize, ulong streamBytesTransferred, int streamNumber, int callbackReason, IntPtr sourceFile, IntPtr destinationFile, IntPtr data)
            {
                // Forwards only the total size and total bytes transferred, dropping the stream
                // figures and the callback reason. The callback's result is cast to int and
                // returned to CopyFileExW, which reads it as continue, cancel, stop or quiet.
                return (int)_callback(_source, totalFileSize, totalBytesTransferred);
            }
        }

        /// <summary>
        /// Matches the native LPPROGRESS_ROUTINE layout so the marshaller can pass it as a function
        /// pointer.
        /// </summary>
        private delegate int CopyProgressRoutine(ulong totalFileSize, ulong TotalBytesTransferred, ulong streamSize, ulong streamBytesTransferred, int streamNumber, int callbackReason, IntPtr sourceFile, IntPtr destinationFile, IntPtr data);
    }
}
