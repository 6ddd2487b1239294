/*
 * Chooses the platform boot menu implementation for each operation. On Windows XP it delegates to
 * StartupBootMenuWinXP and otherwise to StartupBootMenuWin8. It hands on the menu name and, for
 * VHD boot entries, the GPT flag and VHD path. An empty mVhdPath marks an ordinary menu and a
 * non-empty one a VHD menu. The constructors only store these values, and each method builds a
 * fresh implementation object per call.
 */
using System;
using Alphaleonis.Win32.Filesystem;
using BackupUtilities;
using static BackupServer.BackupServer;

namespace BackupServer
{
    class StartupBootMenu
    {
        private string mMenuName = String.Empty;
        private String mVhdPath = String.Empty;
        public bool mIsGpt = false;

        public StartupBootMenu(String menuName)
        {
            mMenuName = menuName;
        }

        public StartupBootMenu(bool isGpt, String vhdPath)
        {
            mVhdPath = vhdPath;
            mIsGpt   = isGpt;
        }

        public StartupBootMenu(String menuName, bool isGpt, String vhdPath)
        {
            mMenuName = menuName;
            mVhdPath = vhdPath;
            mIsGpt = isGpt;
        }

        /// <summary>
        /// Finds the backup device's drive letter that matches the Windows drive. The position of
        /// the Windows drive letter among the source device's letters indexes the backup device's
        /// letters. Example: source letters CD with Windows on C give index 0, and backup letters
        /// FG give F. Returns false and logs when the letter or device is missing or anything
        /// throws.
        /// </summary>
        protected virtual bool GetBackupWindowsDrive(ref char backupWinDrive)
        {
            bool success = false;
            try
            {
                DeviceList deviceList = null;
                deviceList = new DeviceList(true, true, mServerLog);
                if (deviceList.mBackupDevice == null)
                {
                    // With no backup device, the destination signature comes from the system job's
                    // target, or from the VHD device when a VHD path is set.
                    Guid jobId = mVhdPath == string.Empty ? BackupConfig.Instance.mSysJobGuid : BackupConfig.Instance.mSysVhdJobGuid;

                    deviceList.mDstSignature = mVhdPath == string.Empty
                        ? BackupConfig.Instance[jobId].targetSigniture 
                        : deviceList.mVhdDevice.deviceSignature;

                    mServerLog.LogText("chkCreateBootMenu: No backup device... lookup from job list=" + deviceList.mBackupDevice.deviceModel);
                }
                int index = deviceList.mSourceDevice.driveLetters.ToUpper().IndexOf((Environment.GetFolderPath(System.Environment.SpecialFolder.Windows)).ToUpper()[0]);
                if (index != -1)
                {
                    if (deviceList.mBackupDevice != null)
                    {
                        backupWinDrive = deviceList.mBackupDevice.driveLetters.ToUpper()[index];
                        mServerLog.LogText("GetBackupWindowsDrive: Backup drive=" + backupWinDrive + ":");
                        success = true;
                    }
                    else
                    {
                        mServerLog.LogError("GetBackupWindowsDrive: Backup device not found");
                    }
                }
                if (!success)
                {
                    mServerLog.LogError("GetBackupWindowsDrive: Failed to retrieve backup windows drive");
                }
            }
            catch (Exception e)
            {
                mServerLog.LogError("GetBackupWindowsDrive: Exception error=" + e.Message);
            }
            return success;
        }

        public virtual bool GetStartMenu()
        {
            // Both GetStartMenu overloads use the Win8 implementation without an XP check.
            return (new StartupBootMenuWin8(mMenuName).GetStartMenu());
        }

        public virtual bool GetStartMenu(ref bool legacyBootMenu)
        {
            return (new StartupBootMenuWin8(mMenuName).GetStartMenu(ref legacyBootMenu));
        }

        public virtual bool CreateStartMenu()
        {
            if (OSVersionInfo.IsWinXp32or64)
            {
                return (new StartupBootMenuWinXP(mMenuName).CreateStartMenu());
            }
            else
            {
                return (mVhdPath == String.Empty) 
                    ? (new StartupBootMenuWin8(mMenuName).CreateStartMenu())
                    : (new StartupBootMenuWin8(mMenuName, mIsGpt, mVhdPath).CreateStartMenu());
            }
        }

        public virtual bool CreateVhdHostStartMenu(bool updateBcd)
        {
            // On XP, VHD host menus and the legacy display toggle are not attempted and return
            // false.
            return OSVersionInfo.IsWinXp32or64 ? false : (new StartupBootMenuWin8(mMenuName, mIsGpt, mVhdPath).CreateVhdHostStartMenu(updateBcd));
        }

        public virtual bool RemoveStartMenu(bool removeFromBackupDrive)
        {
            bool result =  OSVersionInfo.IsWinXp32or64
                ? new StartupBootMenuWinXP(mMenuName).RemoveStartMenu(removeFromBackupDrive)
                : new StartupBootMenuWin8(mMenuName).RemoveStartMenu(removeFromBackupDrive);

            if (result)
            {
                // The stored boot menu item id is cleared only after a successful removal.
                BackupConfig.Instance.StartupBootMenuItemId = String.Empty;
            }
            return result;
        }

        public virtual bool ToggleLegacyMenuDisplay(bool legacy)
        {
            return OSVersionInfo.IsWinXp32or64 ? false : (new StartupBootMenuWin8(mMenuName).ToggleLegacyMenuDisplay(legacy));
        }
    }
}
