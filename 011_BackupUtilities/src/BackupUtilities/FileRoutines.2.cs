/*
 * Copies single files through the native CopyFileExW call with an optional progress callback,
 * copies folder trees filtered by a wildcard pattern, and adds folder sizes into shared static
 * counters. CopyFile wraps the caller's callback in a CopyProgressData instance so the native
 * progress routine can reach it. CopyFolder splits its source path into a directory and a pattern,
 * recurses into every subdirectory with the same pattern, and hands each matching file to
 * CopyFile. SizeFolder adds file lengths into mTotalSize, which only grows until Reset zeroes all
 * three counters.
 */
using System;
using System.Security;
using System.Runtime.InteropServices;
using Alphaleonis.Win32.Filesystem;
using System.Security.AccessControl;
using Microsoft.Win32;
using System.IO;
using System.Security.Principal;

namespace BackupUtilities
{
	public class FileRoutines
	{
		/// <summary>
		/// Matches the native progress routine's parameter list so it can be marshalled to
		/// CopyFileExW; CopyProgressData.CallbackHandler passes on only three of these values.
		/// </summary>
		private delegate int CopyProgressRoutine(
            ulong totalFileSize,
            ulong TotalBytesTransferred,
            ulong streamSize,
            ulong streamBytesTransferred,
            int streamNumber,
            int callbackReason,
            IntPtr sourceFile,
            IntPtr destinationFile,
            IntPtr data);

		/// <summary>
		/// Bit flags for the native call's dwCopyFlags argument; values can be OR-ed together.
		/// </summary>
		[Flags]
		public enum CopyFileFlags : int
		{
			COPY_FILE_FAIL_IF_EXISTS = 0x00000001,
			COPY_FILE_RESTARTABLE = 0x00000002,
			COPY_FILE_OPEN_SOURCE_FOR_WRITE = 0x00000004,
			COPY_FILE_ALLOW_DECRYPTED_DESTINATION = 0x00000008,
			COPY_FILE_COPY_SYMLINK = 0x00000800,
		}

        /// <summary>
        /// Static, so one total is shared by every caller in the process; SizeFolder adds to it and
        /// Reset clears it.
        /// </summary>
        public static ulong mTotalSize = 0;
        public static ulong mInProgressSize = 0;
        public static ulong mCurrentFileAmount = 0;

 		// CopyFileExW: http://msdn2.microsoft.com/en-us/library/ms648013.aspx
		[DllImport("Kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode, EntryPoint="CopyFileExW")]
		[SuppressUnmanagedCodeSecurity]
		private static extern bool PrivCopyFileExW (
			string lpExistingFileName,
			string lpNewFileName,
			CopyProgressRoutine lpProgressRoutine, 
			IntPtr lpData, 
            ref bool pbCancel,
			int dwCopyFlags);


 		/// <summary>
 		/// Copies with no progress reporting: the null callback makes CopyFile pass no progress
 		/// routine to the native call.
 		/// </summary>
 		public static void CopyFile (string source, string destination) 
 		{
 			CopyFile (source, destination, (CopyFileCallback)null);
 		}

		/// <summary>
		/// Binds a name and a callback to an instance so that its CallbackHandler method can serve
		/// as the native progress routine; CopyFile passes the destination path as the name.
		/// </summary>
		private class CopyProgressData 
		{
			private string _source;
			private CopyFileCallback _callback;
	 
			public CopyProgressData (string name, CopyFileCallback callback) 
			{
				_source = name;
				_callback = callback;
			}
	 
			/// <summary>
			/// Forwards the name, total file size and bytes transferred so far, and ignores the
			/// stream and handle arguments; the callback's result, cast to int, is returned to
			/// CopyFileExW, which uses it to decide whether the copy goes on.
			/// </summary>
			public int CallbackHandler (ulong totalFileSize, ulong totalBytesTransferred, ulong streamSize, ulong streamBytesTransferred,  int streamNumber, int callbackReason, IntPtr sourceFile, IntPtr destinationFile, IntPtr data) 
			{
                return (int)_callback (_source,
                    totalFileSize,
                    totalBytesTransferred);
			}
		}

		/// <summary>
		/// Throws ArgumentNullException for a null path, removes any existing destination, then
		/// copies; a failed native copy becomes an IOException.
		/// </summary>
		public static void CopyFile (string source, string destination, CopyFileCallback callback)
		{
			if (source == null) 
			{
				throw new ArgumentNullException ("source");
			}

			if (destination == null) 
			{
				throw new ArgumentNullException ("destination");
			}
            
            // When no callback is given, the native call receives a null routine and reports no
            // progress.
            CopyProgressRoutine progress = callback == null ? null : new CopyProgressRoutine(new CopyProgressData(destination, callback).CallbackHandler);

            // Passed by reference as the native cancel flag; nothing here sets it to true, so the
            // copy is never cancelled through it.
            bool cancelHandler = false;
            // Clearing the attributes lets a read-only destination be deleted; every failure,
            // including a destination that does not exist, is swallowed so the copy still runs.
            try
			{
                // Remove the read-only attribute
                Alphaleonis.Win32.Filesystem.File.SetAttributes(destination, System.IO.FileAttributes.Normal);
                Alphaleonis.Win32.Filesystem.File.Delete(destination);
			}
			catch(Exception){}

			// Flags of zero leave COPY_FILE_FAIL_IF_EXISTS unset, so an existing destination that
			// survived the delete is overwritten.
			if (false == PrivCopyFileExW (source, destination, progress, IntPtr.Zero, ref cancelHandler, (int)0)) 
			{
				// Converts the thread's last Win32 error into an HRESULT, which becomes the
				// HResult of the thrown IOException.
				int errorCode = Marshal.GetHRForLastWin32Error ();
				throw new System.IO.IOException (new System.ComponentModel.Win32Exception (errorCode).Message, errorCode);
			}
		}

        /// <summary>
        /// Src is a directory plus a pattern as its last segment. Example: Src C:\Data\*.txt and
        /// Dst D:\Out give pattern "*.txt"; subfolder C:\Data\Sub recurses as C:\Data\Sub\*.txt
        /// into D:\Out\Sub, and C:\Data\a.txt is copied to D:\Out\a.txt. Errors are logged, not
        /// thrown.
        /// </summary>
        public static void CopyFolder(string Src, string Dst, CopyFileCallback callback, Logging log)
        {
            if ((Src != null) && (!Src.Equals("")) && (Dst != null) && (!Dst.Equals("")))
            {
                try
                {
                    string[] files;

                    // The trailing separator lets file and folder names be appended directly.
                    if (Dst[Dst.Length - 1] != System.IO.Path.DirectorySeparatorChar)
                    {
                        Dst += System.IO.Path.DirectorySeparatorChar;
                    }

                    // The destination folder is created even when no file in the source matches.
                    if (!Alphaleonis.Win32.Filesystem.Directory.Exists(Dst))
                    {
                        Alphaleonis.Win32.Filesystem.Directory.CreateDirectory(Dst);
                    }

                    string folder = System.IO.Path.GetFileName(Src);
                    files = Alphaleonis.Win32.Filesystem.Directory.GetFileSystemEntries(System.IO.Path.GetDirectoryName(Src));
                    foreach (string file in files)
                    {
                        if (Alphaleonis.Win32.Filesystem.Directory.Exists(file))
                        {
                            CopyFolder(file + "\\" + folder, Dst + System.IO.Path.GetFileName(file), callback, log);
                        }
                        else if (WildcardMatch(System.IO.Path.GetFileName(file), folder, true))
                        {
                            CopyFile(file, Dst + System.IO.Path.GetFileName(file), callback);

                        }
                    }
                }
                catch (Exception e)
                {
                    // Any exception from listing, creating or copying lands here and stops the
                    // rest of this level; a failure inside a recursive call is caught there and
                    // does not stop this level.
                    log.LogError("FileUtilities::CopyFolder: Error trying to create directory at location: " + Dst + " - " + e.Message);
                }
            }
            else
            {
                log.LogError("FileUtilities::CopyFolder: Source, or destination paths cannot be empty or null");
            }
        }

        /// <summary>
        /// Returns whether strCompare fits strWild, where '*' matches any run of characters,
        /// including none, and '?' matches exactly one. "*.*" matches everything, even a name with
        /// no dot. Example: "REPORT.TXT" against "R*.TXT" matches R, then the '*' tries to absorb
        /// E, P, O, R, T until '.' lines up, then .TXT matches and the result is true.
        /// </summary>
        public static bool WildcardMatch(string strCompare, string strWild, bool bIgnoreCase)
        {
            int lenWild, lenComp, p;
            int cWild, reTryPosWild, reTryPosComp;

            if (strWild == "*.*")
            {
                // Everything matches
                return (true);
            }

            if (bIgnoreCase)
            {
                // Make all of the comparison case-insensitive to avoid problems
                strWild = strWild.ToUpper();
                strCompare = strCompare.ToUpper();
            }

            lenWild = strWild.Length;
            lenComp = strCompare.Length;

            // Setup markers and pointers for the main loop
            reTryPosWild = lenWild;
            reTryPosComp = lenComp;
            cWild = 0;
            p = 0;

            // Compare character by character up to the first "*" in the
            // wildcard string - any mismatch here is final
            while ((p < lenComp) && ((cWild >= lenWild) || (strWild[cWild] != '*')))
            {
                if ((cWild >= lenWild) ||
                    ((strWild[cWild] != strCompare[p]) &&
                      (strWild[cWild] != '?')))
                {
                    return (false);
                }

                cWild++; // increment the wildcard string
                p++; // and increment the comparison string
            }

            // Main loop - after a "*" remember where to retry from, and on
            // a mismatch go back to those positions one character further on
            while (p < lenComp)
            {
                if ((cWild < lenWild) && (strWild[cWild] == '*'))
                {
                    cWild++;

                    if (cWild == lenWild)
                    {
                        // A trailing "*" matches the rest of the string
                        return (true);
                    }

                    reTryPosWild = cWild;
                    // A retry resumes one character later, so on each mismatch the '*' absorbs one
                    // more character.
                    reTryPosComp = p + 1;
                }
                else if ((cWild < lenWild) &&
                    ((strWild[cWild] == strCompare[p]) ||
                      (strWild[cWild] == '?')))
                {
                    cWild++;
                    p++;
                }
                else
                {
                    // This branch only runs after a '*' has set the retry positions, because the
                    // main loop begins at a '*' or at the end of the pattern.
                    cWild = reTryPosWild; // new position at the wildcard
                    p = reTryPosComp++; // and new pos at comparison string
                }
            }

            // Skip any "*"s left at the end of the wildcard string
            while ((cWild < lenWild) && (strWild[cWild] == '*'))
            {
                cWild++;
            }

            // Leftover pattern characters that are not '*' mean the name ran out first; for
            // example "ABC" does not match "AB".
            if (cWild < lenWild)
            {
                return (false);
            }
            else
            {
                // Your file matches a corresponding pattern string... 
                return (true);
            }
        }

        /// <summary>
        /// Zeroes the shared counters; call it before a new SizeFolder pass, because SizeFolder
        /// only adds.
        /// </summary>
        public static void Reset()
        {
            mTotalSize = 0;
            mInProgressSize = 0;
            mCurrentFileAmount = 0;
        }
        /// <summary>
        /// Recursively adds the length of every file under Src into mTotalSize. When an error
        /// occurs it is logged and the total keeps whatever was added before the failure.
        /// </summary>
        public static void SizeFolder(string Src, Logging log)
        {
            if ((Src != null) && (!Src.Equals("")))
            {
                try
                {
                    string[] files;

                    string folder = Src;
                    files = Alphaleonis.Win32.Filesystem.Directory.GetFileSystemEntries(folder);
                    foreach (string file in files)
                    {
                        if (Alphaleonis.Win32.Filesystem.Directory.Exists(file))
                        {
                            // Rebuilds the child path from Src and the entry's name, which gives
                            // the same folder as the entry itself.
                            SizeFolder(Src + "\\" + System.IO.Path.GetFileName(file), log);
                        }
                        else
                        {
                            // The length is a long and is cast to ulong before it is added.
                            mTotalSize += (ulong)new Alphaleonis.Win32.Filesystem.FileInfo(file).Length;
                        }
                    }
                }
                catch (Exception e)
                {
                    log.LogError("FileUtilities::SizeFolder: Error trying to size directory at location: " + Src + " - " + e.Message);
                }
            }
            else
            {
                log.LogError("FileUtilities::SizeFolder: Source, or destination paths cannot be empty or null");
            }
        }
	}
}
