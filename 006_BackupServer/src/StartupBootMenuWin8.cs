/*
 * Manages a Windows boot manager entry for a backup system by running bcdedit and bcdboot as
 * hidden child processes. An entry is found by searching the plain-text bcdedit listing for the
 * menu name and taking the braced GUID just before it. Create, remove, query and toggle all reuse
 * that lookup. CreateStartMenu removes any old entry and copies the current one, points the copy
 * at a backup partition or a VHD, and records the id and device in BackupConfig.
 * CreateVhdHostStartMenu rebuilds the boot files on the VHD's drive and edits that drive's own BCD
 * store. Each public method logs exceptions and returns a bool; child exit codes are never read,
 * so a failed bcdedit run only shows up through later lookups.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32.TaskScheduler;
using BackupUtilities;
using System.Windows.Forms;
using BackupUtilities.Shared;
using Alphaleonis.Win32.Network;
using Alphaleonis.Win32.Filesystem;

namespace BackupServer
{
    /// <summary>
    /// Windows 8 subclass for adding a backup sytem to the boot menu.
    /// </summary>
    class StartupBootMenuWin8 : StartupBootMenu
    {
        /// <summary>
        /// Boot entry description; it is passed to bcdedit /copy when the entry is made and
        /// searched for in the listing whenever the entry is looked up.
        /// </summary>
        string mMenuName = string.Empty;
        /// <summary>
        /// Path of the bootable VHD, such as "E:\Vhd\backup.vhdx"; empty selects partition mode,
        /// where the entry boots a Windows drive on the backup device instead.
        /// </summary>
        string mVhdPath = string.Empty;

        /// <summary>
        /// Leaves mVhdPath empty, so this instance always works in partition mode.
        /// </summary>
        public StartupBootMenuWin8(string bootMenu) : base(bootMenu)
        {
            mMenuName = bootMenu;
        }

        /// <summary>
        /// isGpt is stored in mIsGpt, which picks "\EFI\Microsoft\Boot\BCD" over "\Boot\BCD" as the
        /// VHD drive's store path and UEFI over BIOS for bcdboot.
        /// </summary>
        public StartupBootMenuWin8(string bootMenu, bool isGpt, string vhdPath) : base(bootMenu, isGpt, vhdPath)
        {
            mMenuName = bootMenu;
            mVhdPath = vhdPath;
            mIsGpt = isGpt;
        }

        /// <summary>
        /// Lookup for callers that only need the id; the legacy-policy result is discarded.
        /// </summary>
        string GetStartMenuId()
        {
            bool dummy = false;
            return GetStartMenuId(ref dummy);
        }

        /// <summary>
        /// Runs bcdedit with no arguments, which prints the whole boot store, and returns the
        /// braced id of the first entry whose text contains mMenuName, or empty if none matches or
        /// parsing fails. legacyBootMenu is written only when an id is found, so callers keep their
        /// initial value otherwise.
        /// </summary>
        public string GetStartMenuId(ref bool legacyBootMenu)
        {
            string strMenuUID = string.Empty;

            try
            {
                Process p = new Process();
                p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                p.StartInfo.FileName = "BcdEdit";
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.RedirectStandardOutput = true;
                using (Process output = Process.Start(p.StartInfo))
                {
                    using (StreamReader outputReader = output.StandardOutput)
                    {
                        string listing = outputReader.ReadToEnd();
                        System.Console.Write(listing);
                        BackupServer.mServerLog.LogText("GetStartMenuId: Menu name=" + mMenuName);
                        // A plain substring match, so a menu name that also appears inside another
                        // entry's text earlier in the listing will match that entry instead.
                        int menuIndex = listing.IndexOf(mMenuName);
                        if (menuIndex != -1)
                        {
                            // Takes the text before the name and cuts from its last '{' for 38
                            // characters, the length of a braced GUID: "{" plus 36 characters plus
                            // "}". If no '{' precedes the name, Substring throws and the catch
                            // below leaves the result empty.
                            string foo = listing.Substring(0, menuIndex);
                            strMenuUID = foo.Substring(foo.LastIndexOf('{'), 38);
                        }
                        if (strMenuUID != string.Empty)
                        {
                            legacyBootMenu = false;
                            // Searches the whole listing and uses the first "bootmenupolicy" line,
                            // not one tied to the matched entry.
                            int idx = listing.IndexOf("bootmenupolicy");
                            if (idx != -1)
                            {
                                // Removes spaces and checks everything from that line to the end
                                // of the listing for "Legacy".
                                string foo = listing.Substring(idx).Replace(" ", string.Empty);
                                legacyBootMenu = foo.Contains("Legacy");
                            }
                            else
                            {
                                // With no policy line printed, the menu is treated as legacy on
                                // any OS that OSVersionInfo does not report as Windows 8.
                                legacyBootMenu = OSVersionInfo.IsWin8 ? false : true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                BackupServer.mServerLog.LogError("GetStartMenuId: Exception error=" + ex.Message);
            }
            return strMenuUID;
        }

        /// <summary>
        /// Looks up the entry, stores the id (or empty) in BackupConfig even when it is malformed,
        /// and returns true only for a 38-character braced id.
        /// </summary>
        public override bool GetStartMenu(ref bool legacyBootMenu)
        {
            bool success = false;

            try
            {
                string menuid = GetStartMenuId(ref legacyBootMenu);
                BackupConfig.Instance.StartupBootMenuItemId = menuid != string.Empty ? menuid : string.Empty;
                if (menuid != string.Empty && menuid.Length == 38 && menuid[0] == '{' && menuid[37] == '}')
                {
                    success = true;
                }
            }
            catch (Exception ex)
            {
                BackupServer.mServerLog.LogError("RemoveStartMenu: Exception error=" + ex.Message);
                success = false;
            }
            return success;
        }

        /// <summary>
        /// Win 8 Version.
        /// </summary>
        /// <returns>Return true if successful.</returns>
        public override bool CreateStartMenu()
        {
            // Starts true and is cleared by any logged failure, including the VHD list update
            // after the main block.
            bool success = true;
            try
            {
                // first, make sure none exists
                RemoveStartMenu(false);

                // ':' marks "not found"; GetBackupWindowsDrive is expected to replace it with the
                // backup device's Windows drive letter.
                char drive = ':';
                GetBackupWindowsDrive(ref drive);

                // Continues with a drive letter from C to Z, or in VHD mode, where the device
                // comes from mVhdPath and the drive letter is not used.
                if (((drive >= 'C' && drive <= 'Z')) || mVhdPath != string.Empty)
                {
                    // Windows 7 eunterprise Startup and Recovery window provides a "timeout" 
                    // entry, to set the display time for the boot manger screen. Need to 
                    // toggle that as well.
                    Process p = new Process()
                    {
                        StartInfo =
                            {
                                WindowStyle =ProcessWindowStyle.Hidden,
                                FileName ="BcdEdit",
                                Arguments = "/copy {current} /d \"" + (mMenuName ?? string.Empty).Replace("\"", string.Empty) + "\"",
                                UseShellExecute = false,
                                CreateNoWindow = true
                            }
                    };

                    // bcdedit /copy {current} creates the new entry with mMenuName as its
                    // description. Quotes are stripped from the name first so they cannot end the
                    // quoted argument early.
                    p.Start();
                    p.WaitForExit();
                    // Sets a 15-second boot manager timeout so the menu stays up long enough to
                    // pick the backup entry.
                    Process pto = new Process();
                    pto.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    pto.StartInfo.FileName = "BcdEdit";
                    pto.StartInfo.Arguments = "/set {bootmgr} timeout 15";
                    pto.StartInfo.UseShellExecute = false;
                    pto.StartInfo.CreateNoWindow = true;
                    pto.Start();
                    pto.WaitForExit();
                    BackupServer.mServerLog.LogText("CreateStartMenu: timeout command=" + pto.StartInfo.Arguments);
                    // Forces the boot menu to show even when another change leaves only a short
                    // list.
                    Process pmb = new Process();
                    pmb.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    pmb.StartInfo.FileName = "BcdEdit";
                    pmb.StartInfo.Arguments = "/set {bootmgr} displaybootmenu yes";
                    pmb.StartInfo.UseShellExecute = false;
                    pmb.StartInfo.CreateNoWindow = true;
                    pmb.Start();
                    pmb.WaitForExit();
                    BackupServer.mServerLog.LogText("CreateStartMenu: display command=" + pmb.StartInfo.Arguments);
                    // If the copy failed, this is empty and no entry is changed.
                    string strMenuUID = GetStartMenuId();
                    if (strMenuUID == string.Empty)
                    {
                        throw new InvalidOperationException("Copied boot menu entry not found");
                    }
                    Process p2 = new Process();
                    p2.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    p2.StartInfo.FileName = "BcdEdit";
                    // Partition mode gives "partition=D:". VHD mode drops the drive prefix and
                    // lets the boot manager search all drives: "E:\Vhd\backup.vhdx" becomes
                    // "vhd=[locate]\Vhd\backup.vhdx".
                    p2.StartInfo.Arguments = mVhdPath == string.Empty ? "/set " + strMenuUID + " device partition=" + drive + ":" : "/set " + strMenuUID + " device vhd=[locate]" + mVhdPath.Substring(2);
                    p2.StartInfo.UseShellExecute = false;
                    p2.StartInfo.CreateNoWindow = true;
                    p2.Start();
                    p2.WaitForExit();
                    BackupServer.mServerLog.LogText("CreateStartMenu: 'device' command=" + p2.StartInfo.Arguments);
                    Process p3 = new Process();
                    p3.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    p3.StartInfo.FileName = "BcdEdit";
                    // osdevice must match device, or the entry loads the boot loader from one
                    // volume and Windows from another.
                    p3.StartInfo.Arguments = mVhdPath == string.Empty ? "/set " + strMenuUID + " osdevice partition=" + drive + ":" : "/set " + strMenuUID + " osdevice vhd=[locate]" + mVhdPath.Substring(2);
                    p3.StartInfo.UseShellExecute = false;
                    p3.StartInfo.CreateNoWindow = true;
                    BackupServer.mServerLog.LogText("CreateStartMenu: 'osdevice' command=" + p3.StartInfo.Arguments);
                    p3.Start();
                    p3.WaitForExit();
                    // In VHD mode, the {default} entry in the BCD store on the VHD path's drive
                    // letter also gets its device and osdevice set. Those commands name the drive
                    // explicitly rather than using [locate].
                    if (mVhdPath != string.Empty)
                    {
                        Process p4 = new Process();
                        p4.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        p4.StartInfo.FileName = "BcdEdit";
                        // For "E:\Vhd\backup.vhdx" on GPT this gives "/store
                        // E:\EFI\Microsoft\Boot\BCD /set {default} device
                        // vhd=[E:]\Vhd\backup.vhdx". Substring(3) drops "E:\".
                        p4.StartInfo.Arguments = "/store " + mVhdPath[0] + (mIsGpt ? ":\\EFI\\Microsoft\\Boot\\BCD" : ":\\Boot\\BCD") + " /set {default} device vhd=[" + mVhdPath[0] + ":]\\" + mVhdPath.Substring(3);
                        p4.StartInfo.UseShellExecute = false;
                        p4.StartInfo.CreateNoWindow = true;
                        p4.Start();
                        p4.WaitForExit();
                        BackupServer.mServerLog.LogText("CreateStartMenu: 'host device' command=" + p4.StartInfo.Arguments);
                        Process p5 = new Process();
                        p5.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        p5.StartInfo.FileName = "BcdEdit";
                        p5.StartInfo.Arguments = "/store " + mVhdPath[0] + (mIsGpt ? ":\\EFI\\Microsoft\\Boot\\BCD" : ":\\Boot\\BCD") + " /set {default} osdevice vhd=[" + mVhdPath[0] + ":]\\" + mVhdPath.Substring(3);
                        p5.StartInfo.UseShellExecute = false;
                        p5.StartInfo.CreateNoWindow = true;
                        BackupServer.mServerLog.LogText("CreateStartMenu: 'host osdevice' command=" + p5.StartInfo.Arguments);
                        p5.Start();
                        p5.WaitForExit();
                    }
                    // Saves the new id so later runs and other components can find the entry
                    // without searching again.
                    BackupUtilities.BackupConfig.Instance.StartupBootMenuItemId = strMenuUID;
                    DeviceList x = null;
                    // Builds a DeviceList only to read mDstSignature, which identifies the backup
                    // partition in partition mode; VHD mode records the VHD path instead.
                    x = new DeviceList(false, true, BackupServer.mServerLog);
                    BackupUtilities.BackupConfig.Instance.StartupBootMenuDevice = mVhdPath == string.Empty ? x.mDstSignature : mVhdPath;
                }
                else
                {
                    BackupServer.mServerLog.LogError("CreateStartMenu: Unable to locate Windows drive on backup device");
                    success = false;
                }
            }
            catch (Exception ex)
            {
                BackupServer.mServerLog.LogError("CreateStartMenu: Exception error=" + ex.Message);
                success = false;
            }

            // Outside the main try, so the bootable path is recorded in the VHD list even when
            // creating the entry failed.
            if (mVhdPath != string.Empty)
            {
                try
                {
                    // UpdateBootableVhdPath marks mVhdPath as the bootable VHD in the list file
                    // that Logging.GetVhdListPath names.
                    VhdList vl = new VhdList(Logging.GetVhdListPath(), false, BackupServer.mServerLog);
                    vl.UpdateBootableVhdPath(mVhdPath);
                }
                catch (Exception ex)
                {
                    BackupServer.mServerLog.LogError("CreateStartMenu: Update VHD list exception error=" + ex.Message);
                    success = false;
                }
            }

            return success;
        }

        /// <summary>
        /// Installs bootable VHD option as boot menu item.
        /// </summary>
        /// <returns>Return true if successful.</returns>
        public override bool CreateVhdHostStartMenu(bool updateBcd)
        {
            // Each step below clears this on failure but lets later steps run.
            bool success = true;
            try
            {
                // Deletes the existing EFI or Boot folder on the VHD path's drive so bcdboot
                // writes a fresh store, not one left over from an earlier run.
                string volume = mVhdPath[0] + (mIsGpt ? ":\\EFI" : ":\\Boot");
                if (Alphaleonis.Win32.Filesystem.Directory.Exists(volume))
                {
                    Alphaleonis.Win32.Filesystem.Directory.Delete(volume, true);
                }

                string winFolder = BackupUtilities.Shared.GetSpecialFolderPath.GetWindowsFolder();
                Process p1 = new Process();
                p1.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                p1.StartInfo.FileName = "bcdboot";
                // Copies boot files from the running Windows folder to the VHD path's drive, for
                // example "C:\Windows /s E: /f UEFI".
                p1.StartInfo.Arguments = winFolder + " /s " + mVhdPath[0] + ": /f " + (mIsGpt ? "UEFI" : "BIOS");
                p1.StartInfo.UseShellExecute = false;
                p1.StartInfo.CreateNoWindow = true;
                //
                //  At least one system, Win web server, fails with this next command. Checking for return 
                //  value to fail reimplementation didn't work. Instead, call bcdboot before any other 
                //  bcd commands.  Peformed operation it seems to work fine regardless if those are 
                //  called before or after the bcdboot call.
                //
                BackupServer.mServerLog.LogText("CreateStartMenu: 'bcdboot' command=" + p1.StartInfo.Arguments);
                p1.Start();
                p1.WaitForExit();

                // Without updateBcd, the method stops after bcdboot and leaves the new store's
                // default entry and timeout as bcdboot created them.
                if (updateBcd)
                {
                    try
                    {
                        // *****
                        //  For some unknow reason the timeout line must be executed first before all
                        //  other commands or the VHD boot menu will timeout or show blank.
                        // *****
                        //
                        Thread hostEntryTimeout = new Thread(() =>
                        {
                            Process pto = new Process();
                            pto.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                            pto.StartInfo.FileName = "BcdEdit";
                            // Same timeout as CreateStartMenu, but written to the VHD drive's
                            // store through /store.
                            pto.StartInfo.Arguments = "/store " + mVhdPath[0] + (mIsGpt ? ":\\EFI\\Microsoft\\Boot\\BCD" : ":\\Boot\\BCD") + " /set {bootmgr} timeout 15";
                            pto.StartInfo.UseShellExecute = false;
                            pto.StartInfo.CreateNoWindow = true;
                            pto.Start();
                            pto.WaitForExit();
                            BackupServer.mServerLog.LogText("CreateStartMenu: timeout command=" + pto.StartInfo.Arguments);
                        });

                        hostEntryTimeout.Start();
                        hostEntryTimeout.Join();
                    }
                    catch (Exception ex)
                    {
                        BackupServer.mServerLog.LogError("CreateVhdHostStartMenu: Update VHD host timeout=" + ex.Message);
                        success = false;
                    }

                    try
                    {
                        Thread hostEntryDisplay = new Thread(() =>
                        {
                            Process pmb = new Process();
                            pmb.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                            pmb.StartInfo.FileName = "BcdEdit";
                            // Turns on the boot menu display in the same store, after the timeout
                            // step has finished.
                            pmb.StartInfo.Arguments = "/store " + mVhdPath[0] + (mIsGpt ? ":\\EFI\\Microsoft\\Boot\\BCD" : ":\\Boot\\BCD") + " /set {bootmgr} displaybootmenu yes";
                            pmb.StartInfo.UseShellExecute = false;
                            pmb.StartInfo.CreateNoWindow = true;
                            pmb.Start();
                            pmb.WaitForExit();
                            BackupServer.mServerLog.LogText("CreateStartMenu: display command=" + pmb.StartInfo.Arguments);

                        });
                        hostEntryDisplay.Start();
                        hostEntryDisplay.Join();
                    }
                    catch (Exception ex)
                    {
                        BackupServer.mServerLog.LogError("CreateVhdHostStartMenu: Update VHD host display entry=" + ex.Message);
                        success = false;
                    }

                    // Points the {default} entry that bcdboot created at the VHD file on that
                    // drive; the string adds path text after "vhd=[E:]".
                    Thread hostEntryDevice = new Thread(() =>
                    {
                        Process phd = new Process();
                        phd.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        phd.StartInfo.FileName = "BcdEdit";
                        phd.StartInfo.Arguments = "/store " + mVhdPath[0] + (mIsGpt ? ":\\EFI\\Microsoft\\Boot\\BCD" : ":\\Boot\\BCD") + " /set {default} device vhd=[" + mVhdPath[0] + ":]\\\\" + mVhdPath.Substring(3);
                        phd.StartInfo.UseShellExecute = false;
                        phd.StartInfo.CreateNoWindow = true;
                        phd.Start();
                        phd.WaitForExit();
                        BackupServer.mServerLog.LogText("CreateStartMenu: 'host device' command=" + phd.StartInfo.Arguments);
                    });
                    hostEntryDevice.Start();
                    hostEntryDevice.Join();
                    // Sets osdevice the same way as device so both the boot loader and Windows
                    // come from the VHD.
                    Thread hostEntryOsDevice = new Thread(() => 
                    {
                        Process pos = new Process();
                        pos.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        pos.StartInfo.FileName = "BcdEdit";
                        pos.StartInfo.Arguments = "/store " + mVhdPath[0] + (mIsGpt ? ":\\EFI\\Microsoft\\Boot\\BCD" : ":\\Boot\\BCD") + " /set {default} osdevice vhd=[" + mVhdPath[0] + ":]\\\\" + mVhdPath.Substring(3);
                        pos.StartInfo.UseShellExecute = false;
                        pos.StartInfo.CreateNoWindow = true;
                        pos.Start();
                        pos.WaitForExit();
                        BackupServer.mServerLog.LogText("CreateStartMenu: 'host osdevice' command=" + pos.StartInfo.Arguments);
                    });

                    hostEntryOsDevice.Start();
                    hostEntryOsDevice.Join();
                    // Gives the default entry in the VHD drive's store mMenuName as its label,
                    // with quotes stripped as in CreateStartMenu.
                    Thread hostEntryDescription = new Thread(() => 
                    {
                        Process pos = new Process();
                        pos.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        pos.StartInfo.FileName = "BcdEdit";
                        pos.StartInfo.Arguments = "/store " + mVhdPath[0] + (mIsGpt ? ":\\EFI\\Microsoft\\Boot\\BCD" : ":\\Boot\\BCD") + " /set {default} description \"" + (mMenuName ?? string.Empty).Replace("\"", string.Empty) + "\"";
                        pos.StartInfo.UseShellExecute = false;
                        pos.StartInfo.CreateNoWindow = true;
                        pos.Start();
                        pos.WaitForExit();
                        BackupServer.mServerLog.LogText("CreateStartMenu: 'host osdevice' command=" + pos.StartInfo.Arguments);
                    });

                    hostEntryDescription.Start();
                    hostEntryDescription.Join();

                    // Recorded only when updateBcd is set, after all the store edits above.
                    try
                    {
                        VhdList vl = new VhdList(Logging.GetVhdListPath(), false, BackupServer.mServerLog);
                        vl.UpdateBootableVhdPath(mVhdPath);
                    }
                    catch (Exception ex)
                    {
                        BackupServer.mServerLog.LogError("CreateVhdHostStartMenu: Update VHD list exception error=" + ex.Message);
                        success = false;
                    }
                }
            }
            catch (Exception ex)
            {
                BackupServer.mServerLog.LogError("CreateVhdHostStartMenu: Exception error=" + ex.Message);
                success = false;
            }
            return success;
        }

        /// <summary>
        /// Removes the start menu entry.
        /// </summary>
        /// <returns>Returns true if successful, otherwise returns false</returns>
        public override bool RemoveStartMenu(bool removeFromBackupDrive)
        {
            bool success = true;
            try
            {
                // The lookup is by name, so the entry is found even when BackupConfig holds a
                // stale id.
                string strMenuUID = GetStartMenuId();
                if (strMenuUID != string.Empty && strMenuUID.Length == 38 && strMenuUID[0] == '{' && strMenuUID[37] == '}')
                {
                    Process p = new Process()
                    {
                        StartInfo =
                        {
                            WindowStyle = ProcessWindowStyle.Hidden,
                            FileName = "BcdEdit",
                            Arguments = "/delete " + strMenuUID,
                            UseShellExecute = false,
                            CreateNoWindow = true
                        }
                    };

                    p.Start();
                    p.WaitForExit();

                    // Clears both saved values so the config no longer refers to the deleted
                    // entry.
                    BackupUtilities.BackupConfig.Instance.StartupBootMenuItemId = string.Empty;
                    BackupUtilities.BackupConfig.Instance.StartupBootMenuDevice = string.Empty;
                }
                else
                {
                    success = false;
                }
            }
            catch (Exception ex)
            {
                BackupServer.mServerLog.LogError("RemoveStartMenu: Exception error=" + ex.Message);
                success = false;
            }
            return success;
        }

        /// <summary>
        /// Sets the boot menu policy to legacy or standard, then applies it to the backup entry.
        /// Success comes from reading the listing again and comparing the parsed policy with the
        /// request.
        /// </summary>
        public override bool ToggleLegacyMenuDisplay(bool legacy)
        {
            bool success = false;

            try
            {
                Process p = new Process()
                {
                    StartInfo =
                    {
                        WindowStyle = ProcessWindowStyle.Hidden,
                        FileName = "BcdEdit"
                    }
                };
                p.StartInfo.Arguments = legacy ? "/set  bootmenupolicy legacy" : "/set  bootmenupolicy standard";
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.CreateNoWindow = true;

                p.Start();
                p.WaitForExit();
                // If the entry is not found, guid is empty and the second command has no entry
                // identifier.
                string guid = GetStartMenuId();
                Process p2 = new Process()
                {
                    StartInfo =
                    {
                        WindowStyle = ProcessWindowStyle.Hidden,
                        FileName = "BcdEdit"    
                    }
                };
                p2.StartInfo.Arguments = legacy ? "/set " + guid + " bootmenupolicy legacy" : "/set " + guid + " bootmenupolicy standard";
                p2.StartInfo.UseShellExecute = false;
                p2.StartInfo.CreateNoWindow = true;
                p2.Start();
                p2.WaitForExit();

                // Starts false and stays false if the re-read finds no entry, since GetStartMenuId
                // assigns it only after a match.
                bool legacyToggle = false;
                GetStartMenuId(ref legacyToggle);

                // Succeeds only when the policy parsed from the new listing equals the requested
                // one; any bcdedit failure shows up here, because exit codes are never read.
                if (legacyToggle == legacy)
                {
                    success = true;
                }
            }
            catch (Exception ex)
            {
                BackupServer.mServerLog.LogError("ToggleLegacyMenuDisplay: Exception error=" + ex.Message);
                success = false;
            }
            return success;
        }
    }
}
