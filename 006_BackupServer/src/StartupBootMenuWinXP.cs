/*
 * Reads and edits boot.ini on the root of the drive holding the Windows folder, so a boot entry
 * whose text contains the menu name can be found, added or removed. Each method saves the file's
 * attributes, sets them to Normal so the file can be read and rewritten, and puts the saved
 * attributes back after the write. CreateStartMenu first calls RemoveStartMenu(false), so repeated
 * calls do not stack copies, then adds one entry built from the first line after the [operating
 * systems] header. Successful results are mirrored into
 * BackupConfig.Instance.StartupBootMenuItemId, and errors are logged and returned as false.
 */
using System;

using Alphaleonis.Win32.Filesystem;

namespace BackupServer
{
    class StartupBootMenuWinXP : StartupBootMenu
    {
        #region Public properties and methods

        /// <summary>
        /// The text that is searched for and written as the entry's display name.
        /// </summary>
        string mMenuName = string.Empty;

        public StartupBootMenuWinXP(string bootMenu) : base(bootMenu)
        {
            mMenuName = bootMenu;
        }

        public override bool GetStartMenu()
        {
            bool retVal = false;

            try
            {
                // The drive letter is the first character of the Windows folder path; for example,
                // "C:\Windows" gives "C:\boot.ini".
                string bootFile = Environment.GetFolderPath(Environment.SpecialFolder.Windows)[0].ToString() + @":\boot.ini";
                System.IO.FileAttributes fa = File.GetAttributes(bootFile);
                File.SetAttributes(bootFile, System.IO.FileAttributes.Normal);
                foreach (string value in File.ReadAllLines(bootFile))
                {
                    // A plain substring test, so any line mentioning the name counts, wherever it
                    // sits in the file.
                    if (value.IndexOf(mMenuName) != -1)
                    {
                        retVal = true;
                        break;
                    }
                }
                File.SetAttributes(bootFile, fa);
                // Set to the name when a line matched, and to empty otherwise.
                BackupUtilities.BackupConfig.Instance.StartupBootMenuItemId = retVal ? mMenuName : string.Empty;
            }
            catch (System.Exception err)
            {
                BackupServer.mServerLog.LogError("StartupBootMenuWinXP::GetStartMenu: Exception error=" + err.Message);
                retVal = false;
            }

            return retVal;
        }

        /// <summary>
        /// The new entry copies the line right after "[operating systems]", raises its character at
        /// index 21 by one and replaces the text between its first two quotes with mMenuName.
        /// Example: a line with '0' at index 21 and display text "Windows" gains a following line
        /// with '1' there and mMenuName as its text. A line shorter than 22 characters or with
        /// fewer than two quotes throws, and the method returns false before writing.
        /// </summary>
        public override bool CreateStartMenu()
        {
            bool retVal = true;

            try
            {
                // Precautionary remove; call the boolean
                RemoveStartMenu(false);

                string bootFile = Environment.GetFolderPath(Environment.SpecialFolder.Windows)[0].ToString() + @":\boot.ini";
                System.IO.FileAttributes fa = File.GetAttributes(bootFile);
                File.SetAttributes(bootFile, System.IO.FileAttributes.Normal);
                int i = 0;
                bool wasAdded = false;
                string[] fileData = File.ReadAllLines(bootFile);
                // One extra slot holds the added line.
                string[] outData = new string[fileData.Length + 1];
                // Iterate through boot menu looking for WindowsXP menu
                foreach (string data in fileData)
                {
                    // wasAdded is true only for the one line after the header, so only the first
                    // entry is copied.
                    if (wasAdded)
                    {
                        outData[i++] = data;
                        char mult = data[21];
                        char ch = (char)(((ushort)mult) + 1);
                        string newStartLine = data.Substring(0, 21) + ch.ToString() + data.Substring(22);
                        int firstQuote = newStartLine.IndexOf('"');
                        int secondQuote = newStartLine.IndexOf('"', firstQuote + 1);
                        // Everything up to and including the first quote, and from the second
                        // quote on, is kept; only the quoted display text changes.
                        string newName = newStartLine.Substring(0, firstQuote + 1) + mMenuName + newStartLine.Substring(secondQuote);
                        outData[i++] = newName;
                        wasAdded = false;
                    }
                    else if (data.IndexOf(@"[operating systems]") != -1)
                    {
                        outData[i++] = data;
                        wasAdded = true;
                    }
                    else
                    {
                        outData[i++] = data;
                    }
                }
                // Rewrites the whole file with the original lines plus the new one.
                File.WriteAllLines(bootFile, outData);
                File.SetAttributes(bootFile, fa);
                BackupUtilities.BackupConfig.Instance.StartupBootMenuItemId = mMenuName;
            }
            catch (System.Exception err)
            {
                BackupServer.mServerLog.LogError("StartupBootMenuWinXP::CreateStartMenu: Exception error=" + err.Message);
                retVal = false;
            }

            return retVal;
        }

        /// <summary>
        /// With removeFromBackupDrive true, it edits boot.ini on the drive GetBackupWindowsDrive
        /// reports and returns false when it reports none. Otherwise it edits the running Windows
        /// drive. Every line containing mMenuName is dropped.
        /// </summary>
        public override bool RemoveStartMenu(bool removeFromBackupDrive)
        {
            bool retVal = true;

            try
            {
                string bootFile = string.Empty;

                if (removeFromBackupDrive)
                {
                    char backupDriveletter = ':';
                    if (GetBackupWindowsDrive(ref backupDriveletter))
                    {
                        // Remove from the configuration:
                        // - Do not touch mounted devices or installed OS
                        // - Volumes must be between 'C' and 'Z'
                        if ((backupDriveletter >= 'C') && (backupDriveletter <= 'Z'))
                        {
                            // Letters outside C..Z leave bootFile empty.
                            bootFile = backupDriveletter.ToString() + @":\boot.ini";
                        }
                    }
                    else
                        // No need to remove it from a server that was not inserted in Windows
                        return false;
                }
                else
                {
                    bootFile = Environment.GetFolderPath(Environment.SpecialFolder.Windows)[0].ToString() + @":\boot.ini";
                }
                System.IO.FileAttributes fa = File.GetAttributes(bootFile);
                File.SetAttributes(bootFile, System.IO.FileAttributes.Normal);
                int i = 0;
                bool wasRemoved = false;
                string[] fileData = File.ReadAllLines(bootFile);
                // Each dropped line leaves one slot at the end of outData still null when it is
                // written.
                string[] outData = new string[fileData.Length];
                // Iterate through boot menu looking for MenuName
                foreach (string data in fileData)
                {
                    if (data.IndexOf(mMenuName) == -1)
                    {
                        outData[i++] = data;
                        // wasRemoved turns true as soon as any line is kept, so the file is
                        // rewritten whenever at least one line lacks the name, even if nothing was
                        // dropped.
                        wasRemoved = true;
                    }
                }
                if (wasRemoved)
                    File.WriteAllLines(bootFile, outData);
                File.SetAttributes(bootFile, fa);
                // Cleared in both modes, including when the backup drive's file was the one
                // edited.
                BackupUtilities.BackupConfig.Instance.StartupBootMenuItemId = string.Empty;
            }
            catch (System.Exception err)
            {
                BackupServer.mServerLog.LogError("StartupBootMenuWinXP::RemoveStartMenu: Exception error=" + err.Message);
                retVal = false;
            }

            return retVal;
        }
        #endregion // Public properties and methods
    }
}
