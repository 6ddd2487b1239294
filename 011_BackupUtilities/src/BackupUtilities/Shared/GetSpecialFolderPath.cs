/*
 * Resolves Windows special-folder paths for backup. When BackupConfig.Instance.ConfigWinPE is off,
 * each getter returns the running system's folder through Environment.GetFolderPath,
 * SHGetKnownFolderPath or an environment variable. When it is on, the getters build paths inside
 * an offline Windows installation on one of the drives in mSourceDriveLetters. Each result is
 * cached in its own static field and reused until that field holds an empty string.
 * GetProfileFolder is the hub: it picks the user profile and sets mIsWinPeXp, which the music,
 * video, pictures, desktop and app-data getters use to choose between the XP layout and the later
 * layout. mSourceDriveLetters must be filled before the first WinPE lookup.
 */
using Alphaleonis.Win32.Filesystem;
using System;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace BackupUtilities.Shared
{
    public static class GetSpecialFolderPath
    {
        public static string GetFolderDisplayName(string folder, Logging log)
        {
            // A zero return or an exception falls back to the last path segment, so a caller
            // always receives a name; for "D:\Data\Photos" that is "Photos".
            NativeMethods.SHFILEINFO info = new NativeMethods.SHFILEINFO();

            try
            {
                // A nonzero return means the call filled info, and its szDisplayName is used.
                if (NativeMethods.SHGetFileInfo(folder, 0x0080, out info, (uint)Marshal.SizeOf(info), 0x0200) != 0)
                {
                    return info.szDisplayName;
                }
                else
                {
                    return Path.GetFileName(folder);
                }
            }
            catch (Exception ex)
            {
                log.LogError("GetFolderDisplayName: Exception error=" + ex.Message);
            }

            return Path.GetFileName(folder);
        }

        /// <summary>
        /// The drive letters searched in WinPE mode, one character per drive; spaces are skipped,
        /// so "C D" checks C then D.
        /// </summary>
        public static string mSourceDriveLetters = string.Empty;

        static string mWindowsPath = string.Empty;
        public static string GetWindowsFolder()
        {
            if (BackupConfig.Instance.ConfigWinPE)
            {
                if (mWindowsPath != string.Empty)
                    return mWindowsPath;

                if (mSourceDriveLetters != string.Empty)
                {
                    // For each drive, "\Windows" is tried before "\WinNT", and the first hit is
                    // cached. If no drive matches, nothing is cached and the running system's
                    // Windows folder is returned, so the next call scans again.
                    foreach (char drive in mSourceDriveLetters)
                    {
                        if(drive == ' ') continue;

                        if (Directory.Exists(drive + ":\\Windows"))
                        {
                            mWindowsPath = drive + ":\\Windows";
                            return mWindowsPath;
                        }
                        if (Directory.Exists(drive + ":\\WinNT"))
                        {
                            mWindowsPath = drive + ":\\WinNT";
                            return mWindowsPath;
                        }
                    }
                }
            }
            return Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        }

        static string mSystemPath = string.Empty;
        public static string GetSystemFolder()
        {
            if (BackupConfig.Instance.ConfigWinPE)
            {
                if (mSystemPath != string.Empty)
                    return mSystemPath;

                // This is cached even when GetWindowsFolder fell back to the running system's
                // folder.
                mSystemPath = GetWindowsFolder() + "\\System32";
                return mSystemPath;
            }
            return Environment.GetFolderPath(Environment.SpecialFolder.System);
        }

        static string mProgramFilesPath = string.Empty;
        public static string GetProgramFilesFolder()
        {
            if (BackupConfig.Instance.ConfigWinPE)
            {
                if (mProgramFilesPath != string.Empty)
                    return mProgramFilesPath;

                // Only the drive letter of the Windows folder is kept: "D:\Windows" gives
                // "D:\Program Files". The folder's existence is not checked.
                mProgramFilesPath = GetWindowsFolder()[0].ToString() + ":\\Program Files";
                return mProgramFilesPath;
            }
            return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        }

        static string mProgramFilesX86Path = string.Empty;
        public static string GetProgramFilesX86Folder()
        {
            if (BackupConfig.Instance.ConfigWinPE)
            {
                if (mProgramFilesX86Path != string.Empty)
                    return mProgramFilesX86Path;

                // In WinPE mode the x86 path is always built. Outside WinPE it exists only when
                // OSVersionInfo reports a 64-bit processor; otherwise an empty string is returned.
                mProgramFilesX86Path = GetWindowsFolder()[0].ToString() + ":\\Program Files (x86)";
                return mProgramFilesX86Path;
            }
            if (OSVersionInfo.ProcessorBits == OSVersionInfo.ProcessorArchitecture.Bit64)
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            }
            return string.Empty;
        }

        static string mCommonAppDataPath = string.Empty;
        public static string GetCommonAppDataFolder()
        {
            if (BackupConfig.Instance.ConfigWinPE)
            {
                if (mCommonAppDataPath != string.Empty)
                    return mCommonAppDataPath;
                // The layout here is chosen by OSVersionInfo.IsWinXp32or64, not by the mIsWinPeXp
                // flag that GetProfileFolder sets.
                if (OSVersionInfo.IsWinXp32or64)
                {
                    mCommonAppDataPath = GetWindowsFolder()[0].ToString() + ":\\Documents and Settings\\All Users\\Application Data";
                }
                else
                {
                    mCommonAppDataPath = GetWindowsFolder()[0].ToString() + ":\\ProgramData";
                }
                return mCommonAppDataPath;
            }
            return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        }

        /// <summary>
        /// Null until GetProfileFolder finds a users root on some drive. It becomes true for a
        /// "Documents And Settings" layout and false for a "Users" layout, and the other WinPE
        /// getters read it to choose paths.
        /// </summary>
        public static bool? mIsWinPeXp = null;
        static string mProfilePath = string.Empty;
        public static string GetProfileFolder()
        {
            if (BackupConfig.Instance.ConfigWinPE)
            {
                if (mProfilePath != string.Empty)
                    return mProfilePath;

                if (mSourceDriveLetters != string.Empty)
                {
                    foreach (char drive in mSourceDriveLetters)
                    {
                        if(drive == ' ') continue;
 
                        string UsersPath = string.Empty;
                        // A "Users\Default" folder marks the newer layout. Otherwise "Documents
                        // And Settings" is used, and the flag is set as soon as the root is found,
                        // even if no user under it qualifies.
                        if (Directory.Exists(drive + ":\\Users\\Default"))
                        {
                            UsersPath = drive + ":\\Users";
                            mIsWinPeXp = false;
                        }
                        else if (Directory.Exists(drive + ":\\Documents And Settings"))//WinXP
                        {
                            // When that folder is a reparse point, the continue skips the whole
                            // drive, not just this root.
                            if ((new DirectoryInfo(drive + ":\\Documents And Settings").Attributes & System.IO.FileAttributes.ReparsePoint) == System.IO.FileAttributes.ReparsePoint)
                                continue;// skip Documents And Settings SymbolicLink
                            UsersPath = drive + ":\\Documents And Settings";
                            mIsWinPeXp = true;
                        }

                        if (UsersPath != string.Empty)
                        {
                            DirectoryInfo UsersFolderInfo = new DirectoryInfo(UsersPath);
                            foreach (DirectoryInfo diUser in UsersFolderInfo.EnumerateDirectories())
                            {
                                // Built-in and service accounts are skipped, so only real user
                                // folders are considered.
                                if (diUser.Name == "Administrator") continue; // Windows Vista or newer default
                                if (diUser.Name == "All Users") continue;// Windows Vista or newer, XP/2k3
                                if (diUser.Name == "Default User") continue; // XP/2k3 default
                                if (diUser.Name == "LocalService") continue; // XP/2k3
                                if (diUser.Name == "NetworkService") continue; // XP/2k3
                                if (diUser.Name == "Default") continue; // Windows Vista or newer
                                if (diUser.Name == "Public") continue; // Windows Vista or newer

                                // A user qualifies only if a desktop folder, under either of the
                                // two names checked, holds at least one file at its top level.
                                // Subfolders do not count, and a user with neither folder is
                                // skipped.
                                if (Directory.Exists(diUser.FullName + "\\Desktop"))
                                {
                                    if (Directory.GetFiles(diUser.FullName + "\\Desktop", "*.*", System.IO.SearchOption.TopDirectoryOnly).Length == 0)
                                        continue;
                                }
                                else if (Directory.Exists(diUser.FullName + "\\デスクトップ"))
                                {
                                    if (Directory.GetFiles(diUser.FullName + "\\デスクトップ", "*.*", System.IO.SearchOption.TopDirectoryOnly).Length == 0)
                                        continue;
                                }
                                else
                                {
                                    continue;
                                }

                                // The profile must also contain ntuser.dat plus the layout's own
                                // folder: "Local Settings" for XP, "AppData" otherwise. The first
                                // qualifying user on the first matching drive wins and is cached.
                                if (mIsWinPeXp == true)
                                {
                                    if (File.Exists(diUser.FullName + "\\ntuser.dat") && Directory.Exists(diUser.FullName + "\\Local Settings"))
                                    {
                                        mProfilePath = diUser.FullName;
                                        return mProfilePath;
                                    }
                                }
                                else if (File.Exists(diUser.FullName + "\\ntuser.dat") && Directory.Exists(diUser.FullName + "\\AppData"))
                                {
                                    mProfilePath = diUser.FullName;
                                    return mProfilePath;
                                }
                            }
                        }
                    }
                }
            }
            // Reached outside WinPE, or when no drive yields a profile. This fallback is not
            // cached, so a later WinPE call searches the drives again.
            return Environment.GetEnvironmentVariable("UserProfile");

        }

        static string mDesktopPath = string.Empty;
        public static string GetDesktopFolder()
        {
            if (BackupConfig.Instance.ConfigWinPE)
            {
                if (mDesktopPath != string.Empty)
                    return mDesktopPath;

                // This call runs only for its side effect of setting mIsWinPeXp, which the branch
                // below depends on.
                if (mIsWinPeXp == null) GetProfileFolder();

                // The alternate desktop name is used only for the XP layout and only if it exists;
                // otherwise "\Desktop" is returned without checking that it exists.
                if (mIsWinPeXp == true && Directory.Exists(GetProfileFolder() + "\\デスクトップ"))
                {
                    mDesktopPath = GetProfileFolder() + "\\デスクトップ";
                }
                else
                {
                    mDesktopPath = GetProfileFolder() + "\\Desktop";
                }
                return mDesktopPath;
            }
            return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        }

        static string mMusicPath = string.Empty;
        public static string GetMusicFolder()
        {
            if (BackupConfig.Instance.ConfigWinPE)
            {
                if (mMusicPath != string.Empty)
                    return mMusicPath;
                if (mIsWinPeXp == null) GetProfileFolder();
                // In the XP layout, media folders live under the documents folder, as in "...\My
                // Documents\My Music".
                if (mIsWinPeXp == true)
                {
                    mMusicPath = GetDocumentsFolder() + "\\My Music";
                }
                else
                {
                    string temp = GetProfileFolder() + "\\My Music";
                    // In the newer layout, "My Music" under the profile is used only if it is a
                    // real directory; if it is a reparse point or missing, "\Music" is used.
                    if (Directory.Exists(temp) && ((new DirectoryInfo(temp).Attributes & System.IO.FileAttributes.ReparsePoint) != System.IO.FileAttributes.ReparsePoint))
                    {
                        mMusicPath = GetProfileFolder() + "\\My Music";
                    }
                    else
                    {
                        mMusicPath = GetProfileFolder() + "\\Music";
                    }
                }
                return mMusicPath;
            }
            return Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
        }

        static string mVideoPath = string.Empty;
        public static string GetVideoFolder()
        {
            if (BackupConfig.Instance.ConfigWinPE)
            {
                if (mVideoPath != string.Empty)
                    return mVideoPath;
                if (mIsWinPeXp == null) GetProfileFolder();
                if (mIsWinPeXp == true)
                {
                    mVideoPath = GetDocumentsFolder() + "\\My Videos";
                }
                else
                {
                    string temp = GetProfileFolder() + "\\My Videos";
                    // Same test as for music: a real "My Videos" directory is preferred, and
                    // otherwise "\Videos" is used.
                    if (Directory.Exists(temp) && ((new DirectoryInfo(temp).Attributes & System.IO.FileAttributes.ReparsePoint) != System.IO.FileAttributes.ReparsePoint))
                    {
                        mVideoPath = GetProfileFolder() + "\\My Videos";
                    }
                    else
                    {
                        mVideoPath = GetProfileFolder() + "\\Videos";
                    }
                }
                return mVideoPath;
            }
            return Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
        }

        static string mPicturesPath = string.Empty;
        public static string GetPicturesFolder()
        {
            if (BackupConfig.Instance.ConfigWinPE)
            {
                if (mPicturesPath != string.Empty)
                    return mPicturesPath;
                if (mIsWinPeXp == null) GetProfileFolder();
                if (mIsWinPeXp == true)
                {
                    mPicturesPath = GetDocumentsFolder() + "\\My Pictures";
                }
                else
                {
                    string temp = GetProfileFolder() + "\\My Pictures";
                    // Same test again: a real "My Pictures" directory is preferred, and otherwise
                    // "\Pictures" is used.
                    if (Directory.Exists(temp) && ((new DirectoryInfo(temp).Attributes & System.IO.FileAttributes.ReparsePoint) != System.IO.FileAttributes.ReparsePoint))
                    {
                        mPicturesPath = GetProfileFolder() + "\\My Pictures";
                    }
                    else
                    {
                        mPicturesPath = GetProfileFolder() + "\\Pictures";
                    }
                }
                return mPicturesPath;
            }
            return Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
        }

        static string mDocumentsPath = string.Empty;
        public static string GetDocumentsFolder()
        {
            if (BackupConfig.Instance.ConfigWinPE)
            {
                if (mDocumentsPath != string.Empty)
                    return mDocumentsPath;

                // This does not consult mIsWinPeXp: a real "My Documents" directory wins, and
                // otherwise "\Documents" is used for either layout.
                string temp = GetProfileFolder() + "\\My Documents";
                if (Directory.Exists(temp) && ((new DirectoryInfo(temp).Attributes & System.IO.FileAttributes.ReparsePoint) != System.IO.FileAttributes.ReparsePoint))
                {
                    mDocumentsPath = GetProfileFolder() + "\\My Documents";
                }
                else
                {
                    mDocumentsPath = GetProfileFolder() + "\\Documents";
                }
                return mDocumentsPath;
            }
            return Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        }

        static string mDownloadsPath = string.Empty;
        public static string GetDownloadsFolder()
        {
            if (BackupConfig.Instance.ConfigWinPE)
            {
                if (mDownloadsPath != string.Empty)
                    return mDownloadsPath;

                mDownloadsPath = GetProfileFolder() + "\\Downloads";
                return mDownloadsPath;
            }
            // Outside WinPE the known-folder lookup runs on every call and overwrites the cache
            // field each time.
            NativeMethods.SHGetKnownFolderPath(NativeMethods.KnownFolder.Downloads, 0, IntPtr.Zero, out mDownloadsPath);
            return mDownloadsPath;
        }

        static string mLocalAppDataPath = string.Empty;
        public static string GetLocalAppDataFolder()
        {
            if (BackupConfig.Instance.ConfigWinPE)
            {
                if (mLocalAppDataPath != string.Empty)
                    return mLocalAppDataPath;

                if (mIsWinPeXp == null) GetProfileFolder();
                // XP stores local app data under "Local Settings\Application Data"; the newer
                // layout uses "AppData\Local".
                if (mIsWinPeXp == true)
                {
                    mLocalAppDataPath = GetProfileFolder() + "\\Local Settings\\Application Data";
                }
                else
                {
                    mLocalAppDataPath = GetProfileFolder() + "\\AppData\\Local";
                }
                return mLocalAppDataPath;
            }
            return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        }

        static string mApplicatoinDataPath = string.Empty;
        public static string GetApplicationDataFolder()
        {
            if (BackupConfig.Instance.ConfigWinPE)
            {
                if (mApplicatoinDataPath != string.Empty)
                    return mApplicatoinDataPath;

                if (mIsWinPeXp == null) GetProfileFolder();
                if (mIsWinPeXp == true)
                {
                    // XP stores roaming app data in "Application Data"; the newer layout uses
                    // "AppData\Roaming".
                    mApplicatoinDataPath = GetProfileFolder() + "\\Application Data";
                }
                else
                {
                    mApplicatoinDataPath = GetProfileFolder() + "\\AppData\\Roaming";
                }
                return mApplicatoinDataPath;
            }
            return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        }

        public static string GetLocalLowFolder()
        {
            string localLowfolderPath = string.Empty;
            // There is no WinPE branch here, so this is always the running user's LocalLow folder.
            NativeMethods.SHGetKnownFolderPath(NativeMethods.KnownFolder.LocalLow, 0, IntPtr.Zero, out localLowfolderPath);
            return localLowfolderPath;
        }

        static string mSkyDrivePath = string.Empty;
        public static string GetSkyDriveFolder(Logging log)
        {
            // The cache is checked regardless of ConfigWinPE. Registry lookups read the running
            // user's HKEY_CURRENT_USER, while the settings-file fallback uses
            // GetLocalAppDataFolder, which in WinPE points into the offline profile.
            if (mSkyDrivePath != string.Empty)
                return mSkyDrivePath;

            try
            {
                // Registry.GetValue returns null when the key is absent and "FAIL" when only the
                // value is missing. The check below rejects both: "FAIL" fails because characters
                // 1–2 are "AI", not ":\", while "C:\Users\x\OneDrive" passes.
                mSkyDrivePath = (string)Microsoft.Win32.Registry.GetValue("HKEY_CURRENT_USER\\Software\\Microsoft\\SkyDrive", "UserFolder", "FAIL");
                if (mSkyDrivePath == null || mSkyDrivePath.Length < 4 || mSkyDrivePath.Substring(1, 2) != ":\\")
                {
                    mSkyDrivePath = (string)Microsoft.Win32.Registry.GetValue("HKEY_CURRENT_USER\\Software\\Microsoft\\OneDrive", "UserFolder", "FAIL");
                }
                if (mSkyDrivePath == null || mSkyDrivePath.Length < 4 || mSkyDrivePath.Substring(1, 2) != ":\\")
                {
                    mSkyDrivePath = (string)Microsoft.Win32.Registry.GetValue("HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\SkyDrive", "UserFolder", "FAIL");
                }
                if (mSkyDrivePath == null || mSkyDrivePath.Length < 4 || mSkyDrivePath.Substring(1, 2) != ":\\") // Return an empty string if OneDrive path info not available
                {
                    // When all three registry keys fail, the OneDrive settings folder is tried
                    // first, then the SkyDrive one.
                    string OneDriveSettingsPath = GetLocalAppDataFolder() + "\\Microsoft\\OneDrive\\settings";
                    if (!Directory.Exists(OneDriveSettingsPath))
                    {
                        OneDriveSettingsPath = GetLocalAppDataFolder() + "\\Microsoft\\SkyDrive\\settings";
                    }
                    if (Directory.Exists(OneDriveSettingsPath) && (Directory.GetFiles(OneDriveSettingsPath, "*.dat").Length > 0))
                    {
                        // The first *.dat file names the settings file; its .ini sibling is read
                        // as UTF-16.
                        OneDriveSettingsPath = Directory.GetFiles(OneDriveSettingsPath, "*.dat")[0];
                        OneDriveSettingsPath = OneDriveSettingsPath.Replace(".dat", ".ini"); // Windows 8.1+
                        string OneDriveSettings = File.ReadAllText(OneDriveSettingsPath, Encoding.Unicode);
                        int pos = OneDriveSettings.IndexOf("Me personal \"");
                        if (pos != -1)
                        {
                            // The marker is 13 characters long, so this removes everything through
                            // the opening quote. Cutting at the next quote then leaves the path:
                            // `Me personal "D:\SkyDrive" ...` yields "D:\SkyDrive".
                            OneDriveSettings = OneDriveSettings.Remove(0, pos + 13);
                            OneDriveSettings = OneDriveSettings.Remove(OneDriveSettings.IndexOf("\""));
                            mSkyDrivePath = OneDriveSettings;
                            return mSkyDrivePath;
                        }
                    }
                    // An empty result is cached as empty, which the check at the top treats as
                    // uncached, so the next call looks again.
                    mSkyDrivePath = string.Empty;
                    return string.Empty; // Windows 8.0
                }
            }
            catch (Exception ex)
            {
                // Unlike GetFolderDisplayName, a null log is allowed here. Any exception logs when
                // possible and returns an empty string.
                if(log != null)
                {
                    log.LogError("GetSkyDriveFolder: Exception error=" + ex.Message);
                }
                mSkyDrivePath = string.Empty;
                return string.Empty; // Windows 8.0
            }
            return mSkyDrivePath; // Windows 8.1+
        }
    }
}
