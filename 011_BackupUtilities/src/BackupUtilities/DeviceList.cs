/*
 * Keeps an in-memory view of the disks described in the device list XML file, and writes
 * selection, connection and ransomware-protection flags back to that file. A build can first ask
 * native code to regenerate the file. PreserveBackupDeviceSettings then compares the new file with
 * the devices still held from the previous pass, and UpdateDeviceList appends held devices that
 * the new file lacks. After that, ClearDeviceList followed by TraverseDeviceListXml refills the
 * signature, device-id and partition-to-letter lookups, and picks the source, destination and VHD
 * signatures from per-node flags. The static BackupConfig instance is shared by all instances,
 * most file access runs inside a SingleGlobalInstance named "DeviceList" with a 7000 timeout, and
 * several lists survive ClearDeviceList because the next traversal reads them.
 */
namespace BackupUtilities
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Xml;
    using BackupUtilities.Shared;
    using Alphaleonis.Win32.Filesystem;

    /// <summary>
    /// Instances are filled by the constructors below and then read through public fields and
    /// accessors. SetVhdAsSource, UpdateDevice, SetSelectedDevice, SetProtectedDevice and
    /// RemoveSelectedDevice edit only the XML, so the lookups reflect their changes only after the
    /// next traversal.
    /// </summary>
    public class DeviceList
    {
        #region Prviate Members

        // Global configuration settings
        private static BackupConfig mBackupConfig = BackupConfig.Instance;

        // Global logging class
        private Logging mLog;

        // Fields used for tracking devices and counting available devices
        private uint mCountHDD;

        private uint mRescueTransfer;
        /// <summary>
        /// Taken from the devicecount element rather than by counting nodes. TraverseDeviceListXml
        /// visits exactly that many device siblings, and UpdateDeviceList increments it for each
        /// node it appends.
        /// </summary>
        private uint mDeviceCount;
        /// <summary>
        /// Counts the devices whose status carries every Connected bit during the last traversal;
        /// ClearDeviceList resets it to zero.
        /// </summary>
        private uint mConnectedCount;

        // Internal fields
        public bool HasDriverInstalled;

        /// <summary>
        /// Decides where the VHD placeholder signature goes in BuildDeviceList: true passes it to
        /// native code as the selected source, false as the selected target.
        /// </summary>
        private bool mIsVhdRestore;

        /// <summary>
        /// Set when the constructor receives the literal "Convert" instead of a VHD name. mVhdName
        /// then stays empty, and the native list call receives the current backup device's access
        /// string in place of a VHD name.
        /// </summary>
        private bool mDiskTypeConvert;

        // Device new inserted
        public string mNewDeviceSig = string.Empty;
        /// <summary>
        /// Model name of the device last reported as newly present by PreserveBackupDeviceSettings.
        /// Unlike mNewDeviceSig, neither this field nor mDeviceJustRemoved is reset by any method
        /// here, so a value stays until a caller clears it.
        /// </summary>
        public string mDeviceJustAdded = string.Empty;
        /// <summary>
        /// Set by UpdateDeviceList to the model of a device that was connected before the refresh
        /// (bit 0 of its saved status) but is absent from the regenerated file.
        /// </summary>
        public string mDeviceJustRemoved = string.Empty;

        // Holds the previous signatures
        private List<string> mSignatureLookup = new List<string>();

        // Device Lookup Table (signature, deviceInfo class)
        private Dictionary<string, BackupDevice> mDeviceLookup = new Dictionary<string, BackupDevice>();

        // Device Lookup Table (deviceId, deviceInfo class)
        public Dictionary<string, BackupDevice> mDeviceIdLookup = new Dictionary<string, BackupDevice>();

        // Device ID previously connnected
        private List<string> mConnectedIdLookup = new List<string>();

        // Vhd drive name
        private string mVhdName = string.Empty;

        // User selected footprint (when user switches between Backup, Rescue or Restore)
        private string mSelTargetSig = string.Empty;
        #endregion

        #region Public Members
        // Drive letters and associated GUIDs (partitions)
        public Dictionary<string, char> mDriveLetterLookup = new Dictionary<string, char>();

        // Source and Backup device signatures
        public string mSrcSignature = string.Empty;

        /// <summary>
        /// Set during traversal for each device whose type carries the VHD bits. ClearDeviceList
        /// does not reset it, so it keeps the last VHD signature seen even after that VHD leaves
        /// the list.
        /// </summary>
        public string mVhdSignature = string.Empty;
        /// <summary>
        /// Signature of the node flagged backup=1 in the file, or of the placeholder added by
        /// AddVhdDevice; mBackupDevice uses it as the key into mDeviceLookup. Empty when no node is
        /// flagged.
        /// </summary>
        public string mDstSignature = string.Empty;

        // Destination drive letters (always contains only 1 letter)
        public string mDstLetters = string.Empty;
        #endregion

        #region Public Constructor
        /// <summary>
        /// Read-only construction: loads the existing device list file without calling the native
        /// enumeration, so device state is whatever the last build wrote.
        /// </summary>
        public DeviceList(bool isCloning, Logging log)
        {
            mVhdName = string.Empty;
            ReadDeviceList(isCloning, log);
        }

        /// <summary>
        /// Delegates to the five-argument constructor with no VHD name and no VHD restore. Because
        /// the chained constructor runs first, BuildDeviceList has already completed when this body
        /// executes.
        /// </summary>
        public DeviceList(bool buildNewList, bool keepSelectedSource, Logging log)
            : this(buildNewList, keepSelectedSource, string.Empty, false, log)
        {
            mVhdName = string.Empty;
        }

        /// <summary>
        /// The literal "Convert" is treated as a flag rather than a name; any other value,
        /// including empty, becomes the VHD name used for the placeholder signature and for finding
        /// the VHD host. Example: "E:\images\disk.vhdx" sets mVhdName, while "Convert" sets
        /// mDiskTypeConvert and leaves mVhdName empty.
        /// </summary>
        public DeviceList(bool buildNewList, bool keepSelectedSource, string vhdName, bool isVhdRestore, Logging log)
        {
            mIsVhdRestore = isVhdRestore;

            if (vhdName == "Convert")
            {
                mDiskTypeConvert = true;
            }
            else
            {
                mVhdName = vhdName;
            }

            // Runs the full build immediately, so a constructed instance already holds the
            // lookups. Errors inside the build are logged and leave the lookups partly filled
            // rather than throwing.
            BuildDeviceList(buildNewList, keepSelectedSource, log);
        }
        #endregion

        #region Read Only Device List
        /// <summary>
        /// Refreshes the lookups from the file as it stands. When traversal finds no node flagged
        /// as backup, SetSelectedDevice rewrites the backup flags in the file against the current
        /// mDstSignature. The file is then traversed again, so the second pass sees the rewritten
        /// flags.
        /// </summary>
        public void ReadDeviceList(bool keepSelectedSource, Logging log)
        {
            this.mLog = log;

            // Device inserted
            mNewDeviceSig = string.Empty;

            string savedLetters = string.Empty;
            // Clearing first matters: traversal only adds to the dictionaries and increments the
            // counters, so reading twice without a clear would double the counts and keep entries
            // from the previous read.
            ClearDeviceList();

            // Read devices from DeviceList.xml file
            TraverseDeviceListXml();

            // Null here means either no node carried backup=1 or the flagged signature was never
            // added to mDeviceLookup.
            if (mBackupDevice == null)
            {
                // Must be first time, so search for device signature
                if (savedLetters.Length == 0)
                {
                    SetSelectedDevice("signature", mDstSignature, "backup");
                }
                else
                {
                    SetSelectedDevice("driveletters", savedLetters, "backup");
                }

                ClearDeviceList();

                // Read devices from DeviceList.xml file
                TraverseDeviceListXml();
            }

            // Runs only when a node was flagged source=1; the boot-drive check takes that device's
            // signature.
            if (mSrcSignature != string.Empty)
            {
                mBackupConfig.CheckBootDriveStatus(mSrcSignature);
            }
        }
        #endregion

        #region Build New Device List
        /// <summary>
        /// Full refresh. With buildNewList, the current file is read to capture the selected
        /// destination and source. Native GET_DEVICE_LIST then regenerates the file under the
        /// "DeviceList" lock, and PreserveBackupDeviceSettings reconciles it with the devices from
        /// that first read. In every case the lookups are then cleared and rebuilt from the file,
        /// with the same no-backup retry as ReadDeviceList.
        /// </summary>
        public void BuildDeviceList(bool buildNewList, bool keepSelectedSource, Logging log)
        {
            try
            {
                this.mLog = log;

                // Device inserted
                mNewDeviceSig = string.Empty;

                string savedLetters = string.Empty;

                // Without buildNewList no native call is made, and the method only re-reads the
                // file.
                if (buildNewList)
                {
                    // When switching between Rescue (source) and Restore (local drive), user has
                    // changed the destination target.
                    TraverseDeviceListXml();

                    // Preserver defaults
                    if (mDstSignature != string.Empty)
                    {
                        // The destination chosen before the rebuild becomes the selected target
                        // passed to native code, and SetSelectedDevice later writes this value
                        // into a matching node's signature. When no destination is flagged,
                        // mSelTargetSig keeps whatever an earlier build stored.
                        mSelTargetSig = mDstSignature;

                        // Preserve drive letters on re-run if vhd not changed
                        savedLetters = mDstLetters;
                    }

                    string selectedSource = string.Empty;
                    // A retry keeps the previously flagged source, so native code is asked to
                    // select the same device again.
                    if (keepSelectedSource && mSrcSignature != string.Empty)
                    {
                        // Retries need to keep this VHD as source
                        selectedSource = mSrcSignature;
                    }

                    // With a VHD name, the literal "0x12345678" replaces either the selected
                    // source (VHD restore) or the selected target, overriding what was captured
                    // above. This is the same signature that AddVhdDevice and SetVhdAsSource use
                    // for the VHD.
                    if (mVhdName != string.Empty)
                    {
                        // Vhd as target drive (can only call function if there is no source drive)
                        if (mIsVhdRestore)
                        {
                            selectedSource = "0x12345678";
                        }
                        else
                        {
                            mSelTargetSig = "0x12345678";
                        }
                    }

                    // Keep track of config settings
                    uint configSettings = mVhdName == string.Empty ? mBackupConfig.ConfigSettings : mBackupConfig.ConfigSettings | 32u;

                    // configSettings, computed just above, ORs 32 into the stored settings only
                    // when a VHD name is present. The native call and the reconciliation are
                    // wrapped in the same named SingleGlobalInstance that TraverseDeviceListXml
                    // and the file writers use.
                    using (SingleGlobalInstance instance = new SingleGlobalInstance("DeviceList", 7000))
                    {
                        uint sourceDriveTranslation = 0;
                        // In convert mode, the access string of the backup device found by the
                        // earlier traversal is sent instead of a VHD name, because mBackupDevice
                        // is resolved at this point from that first read.
                        NativeMethods.GET_DEVICE_LIST(selectedSource, mSelTargetSig, mDiskTypeConvert ? mBackupDevice.accessString : mVhdName, configSettings, out sourceDriveTranslation);

                        // The translation is stored only while the config value is still zero, so
                        // the first nonzero value reported wins and a zero result lets the next
                        // build try again. Example: a first build returning 3 stores it; a later
                        // build returning 5 leaves 3 in place.
                        if (mBackupConfig.SourceDriveTranslation == 0)
                        {
                            mBackupConfig.SourceDriveTranslation = sourceDriveTranslation;
                            mLog.LogText("BuildDeviceList: Source drive translation = " + sourceDriveTranslation.ToString());
                        }

                        // Devices contained in devicelist.xml are preserved
                        PreserveBackupDeviceSettings();
                    }
                }

                // Rebuild the device list
                ClearDeviceList();
                // Traversal is repeated after the rebuild because both the native call and the
                // reconciliation have rewritten the file.
                TraverseDeviceListXml();

                if (mBackupDevice == null)
                {
                    // Must be first time, so search for device signature
                    if (savedLetters.Length == 0)
                    {
                        SetSelectedDevice("signature", mDstSignature, "backup");
                    }
                    else
                    {
                        SetSelectedDevice("driveletters", savedLetters, "backup");
                    }

                    ClearDeviceList();

                    // Read devices from DeviceList.xml file
                    TraverseDeviceListXml();
                }

                if (mSrcSignature != string.Empty)
                {
                    mBackupConfig.CheckBootDriveStatus(mSrcSignature);
                }

                // Ensure VHD remains as the source, by unchecking the boot signature
                if (mVhdName == string.Empty && mBackupDevice != null && mBackupDevice.IsVhdDevice)
                {
                    // When no VHD name was supplied but the destination is a VHD device, the
                    // backup flags are cleared in the file and VHD-type nodes whose device id
                    // contains "PHYSICALDRIVE" are removed. The in-memory lookups are not re-read
                    // afterwards, so mBackupDevice still returns the VHD until the next traversal.
                    RemoveSelectedDevice();
                }
            }
            catch (Exception e)
            {
                // Every failure in the build ends here. Only the stack trace is logged, and the
                // lookups keep whatever state they had reached.
                mLog.LogError("BuildDeviceList: Exception error=" + e.StackTrace);
            }
        }
        #endregion

        #region Clear Device List
        /// <summary>
        /// Resets the per-pass lookups, counters and selected signatures. mSignatureLookup,
        /// mConnectedIdLookup, mVhdSignature, mVhdHost and HasDriverInstalled are left as they are.
        /// Traversal reads mSignatureLookup to mark devices that just appeared, so that list must
        /// outlive the clear.
        /// </summary>
        public void ClearDeviceList()
        {
            mDriveLetterLookup.Clear();
            mDeviceLookup.Clear();
            mDeviceIdLookup.Clear();
            DeviceCount = 0;
            ConnectedCount = 0;
            CountHDD = 0;
            RescueTransfer = 0;
            mSrcSignature = string.Empty;
            mDstSignature = string.Empty;
            mDstLetters = string.Empty;
        }
        #endregion

        #region Accessors
        /// <summary>
        /// Looks up by the key used in mDeviceLookup, which is the signature, or the access string
        /// for devices whose signature was all zeros. An unknown key yields null instead of the
        /// KeyNotFoundException the dictionary would throw.
        /// </summary>
        public BackupDevice this[string accessString]
        {
            get
            {
                if (!mDeviceLookup.ContainsKey(accessString))
                {
                    return null;
                }

                return mDeviceLookup[accessString];
            }
        }

        /// <summary>
        /// Lazy iterator over the mDeviceLookup values. Adding or removing dictionary entries while
        /// a caller is still enumerating throws InvalidOperationException. Changing fields of the
        /// yielded devices is allowed, and PreserveBackupDeviceSettings relies on that.
        /// </summary>
        public IEnumerable<BackupDevice> GetDeviceListDevices()
        {
            foreach (KeyValuePair<string, BackupDevice> device in mDeviceLookup)
            {
                yield return device.Value;
            }
        }

        /// <summary>
        /// Null until a traversal has found a node flagged source=1, and null again after
        /// ClearDeviceList empties mSrcSignature.
        /// </summary>
        public BackupDevice mSourceDevice
        {
            get
            {
                if (!mDeviceLookup.ContainsKey(mSrcSignature))
                {
                    return null;
                }

                return mDeviceLookup[mSrcSignature];
            }
        }

        /// <summary>
        /// Returns the device stored under mVhdSignature. Because that signature survives
        /// ClearDeviceList, this can still resolve after a rebuild if a device with the same
        /// signature is present.
        /// </summary>
        public BackupDevice mVhdDevice
        {
            get
            {
                if (!mDeviceLookup.ContainsKey(mVhdSignature))
                {
                    return null;
                }

                return mDeviceLookup[mVhdSignature];
            }
        }

        /// <summary>
        /// Set during traversal to the connected device whose drive letters include the first
        /// character of mVhdName. ClearDeviceList does not reset it, so it keeps the last match
        /// until another is found.
        /// </summary>
        public BackupDevice mVhdHost
        {
            get;
            set;
        }

        /// <summary>
        /// Resolved from mDstSignature on each access, so it follows every traversal, AddVhdDevice,
        /// and ClearDeviceList (which makes it null).
        /// </summary>
        public BackupDevice mBackupDevice
        {
            get
            {
                if (!mDeviceLookup.ContainsKey(mDstSignature))
                {
                    return null;
                }

                return mDeviceLookup[mDstSignature];
            }
        }

        /// <summary>
        /// GPT signatures are GUID strings with a hyphen at index 8, while MBR signatures are "0x"
        /// plus eight hex digits and have a digit there. Example: "0x1A2B3C4D" gives false, and
        /// "6F1C2D3E-..." gives true. A signature shorter than nine characters throws
        /// IndexOutOfRangeException.
        /// </summary>
        public bool IsBackupDeviceGpt
        {
            get
            {
                return mBackupDevice != null && mBackupDevice.deviceSignature[8] == '-';
            }
        }

        /// <summary>
        /// Plain wrapper over mDeviceCount; its value is reloaded from the file's devicecount each
        /// time the file is read.
        /// </summary>
        public uint DeviceCount
        {
            get
            {
                return mDeviceCount;
            }

            set
            {
                mDeviceCount = value;
            }
        }

        public uint ConnectedCount
        {
            get
            {
                return mConnectedCount;
            }

            set
            {
                mConnectedCount = value;
            }
        }

        /// <summary>
        /// Incremented once for each device added to mDeviceLookup whose interface text is exactly
        /// "SATA"; duplicates that traversal skips are not counted.
        /// </summary>
        public uint CountHDD
        {
            get
            {
                return mCountHDD;
            }

            set
            {
                mCountHDD = value;
            }
        }

        public uint RescueTransfer
        {
            get
            {
                return mRescueTransfer;
            }

            set
            {
                mRescueTransfer = value;
            }
        }
        #endregion

        // Called by main window when setting drive letters for backup part of restore job
        #region Drive Letter Routines
        public BackupDevice BackupDeviceFromDriveLetter(char letter)
        {
            // Partition keys are the device key plus "-" and the partition index, so dropping the
            // last two characters recovers the device key. Example: "0x1A2B3C4D-2" gives
            // "0x1A2B3C4D". This works for indexes 0 to 9; a key such as "...-10" leaves a
            // trailing hyphen and finds no device, so the search continues.
            if (mDriveLetterLookup.ContainsValue(letter))
            {
                foreach (KeyValuePair<string, char> drive in mDriveLetterLookup)
                {
                    if (drive.Value == letter)
                    {
                        string deviceId = drive.Key.Substring(0, drive.Key.Length - 2);
                        if (this[deviceId] != null)
                        {
                            return this[deviceId];
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Rewrites each local job item's destination path into drive-letter form, using the
        /// partition table built by traversal, and appends a trailing backslash to paths already in
        /// letter or UNC form. The ItemData objects returned by the config are modified in place. A
        /// path whose partition cannot be resolved is logged and, if the backup device is
        /// connected, mapped to one of that device's letters by partition digit.
        /// </summary>
        public void ConvertBackupJobItemsFromStringsToLetters()
        {
            // The user manually changes the drive letters of partitions after DeviceList has been initialized. 
            // So, after the drive letters change, this function will read BackupJobs.xml and find the 
            // sub-item files and change the target from a drive letter to a signature,
            if (Logging.IsDetailedLogging)
            {
                foreach (KeyValuePair<string, char> drive in mDriveLetterLookup)
                {
                    mLog.LogText("ConvertBackupJobItemsFromStringsToLetters: " + drive.Key + " = " + drive.Value);
                }
            }

            // Cycle through each job
            foreach (BackupConfig.JobData job in mBackupConfig.GetBackupJobs())
            {
                if (job.Schedule.IsCloudJob)
                {
                    continue;
                }

                // Cycle through each folder sub item
                foreach (BackupConfig.ItemData folders in mBackupConfig.GetBackupJobItems(job))
                {
                    // Each item has its own try, so a short or malformed path (Substring past its
                    // end throws ArgumentOutOfRangeException) is logged and the remaining items
                    // are still processed.
                    try
                    {
                        // UNC destinations are kept in UNC form when the job's target signature is
                        // the fixed literal "0x87654321"; only a trailing backslash is added.
                        // Example: "\\host\share\Backups" becomes "\\host\share\Backups\".
                        if (job.targetSigniture == "0x87654321" && folders.mDestPath.Substring(0, 2).Equals("\\\\"))
                        {
                            // UNC backup 
                            if (folders.mDestPath[folders.mDestPath.Length - 1] != '\\')
                            {
                                folders.mDestPath += "\\";
                            }

                            continue;
                        }
                        else if (folders.mDestPath.Substring(1, 2) == ":\\")
                        {
                            // Can't tell what type of drive in job, but restore will compare with
                            // drive letters in XML file so fly with it
                            if (folders.mDestPath[folders.mDestPath.Length - 1] != '\\')
                            {
                                // A path that already starts with a letter, colon and backslash,
                                // such as "D:\Backups", becomes "D:\Backups\" and is not looked
                                // up.
                                folders.mDestPath += "\\";
                            }

                            continue;
                        }

                        // Get the volume GUID and remove the drive letter value
                        string backupSig = (job.targetSigniture == "0" ?
                            job.sourceSigniture : job.targetSigniture)[8] == '-' ?
                                folders.mDestPath.Substring(0, 38) : folders.mDestPath.Substring(0, 12);

                        // backupSig above takes a prefix of the stored path. Its length depends on
                        // the job's source signature when the target is "0", otherwise on the
                        // target signature. A GPT signature (hyphen at index 8) gives 38
                        // characters: a 36-character GUID plus "-" and one digit. An MBR one gives
                        // 12: "0x", eight hex digits, "-" and one digit. Example:
                        // "0x1A2B3C4D-1\Docs" yields key "0x1A2B3C4D-1".
                        string trimDestPath = folders.mDestPath;

                        // Paths with the "\\?\" prefix use the job's target signature itself as
                        // the lookup key, which matches only when that signature is present as a
                        // partition key.
                        if (folders.mDestPath.Substring(0, 4) == "\\\\?\\")
                        {
                            string tempTargetSignature = job.targetSigniture;
                            backupSig = tempTargetSignature;
                        }

                        bool success = false;
                        if (!mDriveLetterLookup.ContainsKey(backupSig))
                        {
                            // Fallback key: everything up to the first backslash after the first
                            // four characters. Example: for "\\?\abc-0\Docs", Substring(4) is
                            // "abc-0\Docs", IndexOf gives 5, indexTrim is 9, the key is
                            // "\\?\abc-0", and trimDestPath becomes "abc-0\Docs". With no later
                            // backslash, IndexOf returns -1, indexTrim is 3, and the
                            // three-character prefix is looked up.
                            int indexTrim = folders.mDestPath.Substring(4).IndexOf('\\') + 4;
                            backupSig = folders.mDestPath.Substring(0, indexTrim);

                            if (!mDriveLetterLookup.ContainsKey(backupSig))
                            {
                                continue;
                            }

                            trimDestPath = folders.mDestPath.Substring(4);
                        }

                        if (mDriveLetterLookup.ContainsKey(backupSig))
                        {
                            if (trimDestPath.IndexOf("\\") == -1)
                            {
                                folders.mDestPath = mDriveLetterLookup[folders.mDestPath].ToString() + ":\\";
                            }
                            else
                            {
                                // Drops the key segment and keeps the rest. Example with the key
                                // mapped to 'E': "0x1A2B3C4D-1\Docs\Sub" gives remainder
                                // "Docs\Sub" and path "E:\Docs\Sub\". "0x1A2B3C4D-1\" gives an
                                // empty remainder and "E:\".
                                string driveRemainder = trimDestPath.Remove(0, trimDestPath.IndexOf("\\") + 1);
                                folders.mDestPath = driveRemainder == string.Empty ? mDriveLetterLookup[backupSig].ToString() + ":\\" : mDriveLetterLookup[backupSig].ToString() + ":\\" + driveRemainder + "\\";
                            }

                            // Ensure there isn't a mistake in BackupJobs.xml, target device must always be C => Z
                            if ((folders.mDestPath[0] >= 'C' && folders.mDestPath[0] <= 'Z') ||
                                (folders.mDestPath[0] >= 'c' && folders.mDestPath[0] <= 'z'))
                            {
                                // Only letters C to Z, in either case, count as success. The
                                // placeholder digits that traversal assigns to partitions without
                                // a letter fail here and go to the recovery below.
                                success = true;
                            }
                        }

                        if (!success)
                        {
                            // Drive may have been ejected, or destination drive letters were changed when initializing.
                            mLog.LogError("ConvertBackupJobItemsFromStringsToLetters: Can't find -> " + folders.mDestPath);

                            // Drive ejected check
                            try
                            {
                                // Recovery needs a connected backup device; otherwise the path
                                // stays as the failed lookup left it.
                                if (mBackupDevice != null && mBackupDevice.IsDeviceConnected)
                                {
                                    // Takes the character right after the first hyphen and turns
                                    // it into a number: Convert.ToInt32 on a char gives its code,
                                    // and subtracting 48, the code of '0', leaves the digit.
                                    // Example: "0x1A2B3C4D-2\Docs" gives '2', code 50, index 2, so
                                    // the path becomes the third character of the backup device's
                                    // driveLetters plus ":\". An index past the end of
                                    // driveLetters throws and is logged by the inner catch.
                                    int driveIndex = Convert.ToInt32(folders.mDestPath[folders.mDestPath.IndexOf('-') + 1]) - 48;

                                    // Append backup drive letter
                                    folders.mDestPath = mBackupDevice.driveLetters[driveIndex] + ":\\";

                                    mLog.LogError("ConvertBackupJobItemsFromStringsToLetters: Recovered -> " + folders.mDestPath);
                                }
                            }
                            catch (Exception e)
                            {
                                // Safety catch all, just in case BackupDevices is invalid
                                mLog.LogError("ConvertBackupJobItemsFromStringsToLetters: Invalid backup drive exception Error=" + e.Message);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        mLog.LogError("ConvertBackupJobItemsFromStringsToLetters: Exception Error=" + e.Message);
                    }
                }
            }
        }
        #endregion

        #region Traverse the device list XML file to build device lookup table
        /// <summary>
        /// Converts a path on a mapped network drive into its UNC form, keeping the part after the
        /// root. Any other path, including a bare "Z:" of length two, comes back unchanged.
        /// Example: "Z:\Backups\Job1" with Z mapped to "\\host\share" returns
        /// "\\host\share\Backups\Job1". Path, File and DirectoryInfo here resolve to the
        /// Alphaleonis filesystem types, since System.IO is not imported.
        /// </summary>
        public static string GetUNCPath(string originalPath)
        {
            // A 512-character buffer; size passes that capacity in and receives back, through ref,
            // the length the call reports.
            StringBuilder sb = new StringBuilder(512);
            int size = sb.Capacity;

            // Drive letter?
            if (originalPath.Length > 2 && originalPath[1] == ':')
            {
                char c = originalPath[0];
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z'))
                {
                    int error = NativeMethods.WNetGetConnection(originalPath.Substring(0, 2), sb, ref size);
                    // A result of zero, or of either of the two listed status codes, lets the path
                    // be combined with whatever text the buffer holds; TrimEnd removes trailing
                    // whitespace from that text.
                    if (error == 0 || error == 1201 || error == 1202)
                    {
                        DirectoryInfo dir = new DirectoryInfo(originalPath);
                        string path = Path.GetFullPath(originalPath).Substring(Path.GetPathRoot(originalPath).Length);
                        return Path.Combine(sb.ToString().TrimEnd(), path);
                    }
                }
            }

            return originalPath;
        }

        /// <summary>
        /// Parses the device list file into BackupDevice objects and fills mDeviceLookup,
        /// mDeviceIdLookup and mDriveLetterLookup, the counters, and the selected source,
        /// destination and VHD signatures. Devices listed in mSignatureLookup are marked
        /// JustConnected, and the file is saved with that status. Any parse error is logged and
        /// ends the pass, leaving the devices read so far in the lookups. Entries are only added,
        /// so ClearDeviceList should run first.
        /// </summary>
        public void TraverseDeviceListXml()
        {
            // Set only when a device from mSignatureLookup is found, so the file is rewritten only
            // when a connect status was changed here.
            bool writeFile = false;
            XmlDocument doc = null;
            XmlTextReader textReader = null;

            using (SingleGlobalInstance instance = new SingleGlobalInstance("DeviceList", 7000))
            {
                try
                {
                    // No file means no devices: the method returns with whatever the lookups held,
                    // which after ClearDeviceList is nothing.
                    if (!File.Exists(Logging.GetDeviceListPath()))
                    {
                        return;
                    }

                    // load the document
                    textReader = new System.Xml.XmlTextReader(Logging.GetDeviceListPath());
                    // With no resolver, the reader does not fetch external DTDs or entities
                    // referenced by the file.
                    textReader.XmlResolver = null;
                    // Without whitespace nodes, NextSibling steps straight from one device element
                    // to the next.
                    textReader.WhitespaceHandling = WhitespaceHandling.None;
                    textReader.MoveToContent();
                    doc = new XmlDocument();
                    doc.Load(textReader);

                    // Get devicecount node
                    XmlElement docRoot;
                    docRoot = doc.DocumentElement;
                    // The loop below trusts this count: it starts at the first device element and
                    // steps that many siblings. A count larger than the number of device elements
                    // makes node null, and the resulting exception ends the pass in the outer
                    // catch.
                    this.DeviceCount = Convert.ToUInt32(docRoot["devicecount"].InnerXml);

                    // Get device node
                    XmlNode node;
                    node = docRoot["device"];

                    // Check devices exist
                    if (this.DeviceCount > 0)
                    {
                        // Partitions without a letter get characters counting up from '1' across
                        // all devices in one pass, which keeps their lookup values distinct. After
                        // '9' the sequence continues with ':' and ';'.
                        char emptyLetter = '0';

                        // Cycle through each device
                        for (int deviceIndex = 0; deviceIndex < this.DeviceCount; ++deviceIndex)
                        {
                            // Get the next device
                            if (deviceIndex != 0)
                            {
                                node = node.NextSibling;
                            }

                            // Create device struct member
                            BackupDevice device = new BackupDevice();

                            device.accessString = node["deviceid"].InnerText;
                            device.alternateString = node["alternateid"].InnerText;
                            // The schedulestring element carries the BitLocker string;
                            // PreserveBackupDeviceSettings writes a nonempty in-memory value back
                            // into it.
                            device.bitlockerString = node["schedulestring"].InnerText;
                            device.devInterface = node["interface"].InnerText;
                            device.capacity = node["capacitystr"].InnerText;
                            device.deviceModel = node["model"].InnerText;
                            device.firmwareRevision = node["firmwarerev"].InnerText;
                            device.driveLetters = node["driveletters"].InnerText;
                            // Capacities, sector size, used space and type are hex and may carry
                            // the "0x" prefix that UpdateDeviceList writes; the flags from
                            // writecache onward are parsed as decimal. A malformed value throws
                            // and stops the pass.
                            device.deviceCapacity = Convert.ToUInt64(node["capacity"].InnerText, 16);
                            device.bytesPerSector = Convert.ToUInt32(node["bytespersector"].InnerText, 16);
                            device.deviceUsedSpace = Convert.ToUInt64(node["usedspace"].InnerText, 16);
                            device.vhdHostCapacity = Convert.ToUInt64(node["vhdhostcap"].InnerText, 16);
                            device.deviceType = Convert.ToUInt32(node["type"].InnerText, 16);
                            device.writeCaching = Convert.ToUInt32(node["writecache"].InnerText, 10);
                            device.autoLaunch = Convert.ToUInt32(node["autolaunch"].InnerText, 10);
                            device.disableDevice = Convert.ToUInt32(node["disabledevice"].InnerText, 10);
                            device.driverInstalled = Convert.ToUInt32(node["driverinstall"].InnerText, 10);

                            // Set once any device reports 1; this class never clears it.
                            if (device.driverInstalled == 1)
                            {
                                this.HasDriverInstalled = true;
                            }

                            device.deviceSignature = node["signature"].InnerText;
                            // An all-zero signature is replaced by the access string, so devices
                            // without a signature are keyed, and their partitions named, by access
                            // string.
                            if (device.deviceSignature.Equals("0x00000000"))
                            {
                                device.deviceSignature = device.accessString;
                            }

                            // if they exists, change to JustConnected status
                            if (mSignatureLookup.Contains(device.accessString) ||
                                (device.deviceSignature != null && mSignatureLookup.Contains(device.deviceSignature)))
                            {
                                // Devices that PreserveBackupDeviceSettings found new in the
                                // regenerated file are marked JustConnected, and their node's
                                // connected value is rewritten as "0x11". writeFile makes the
                                // finally block save the change.
                                device.connectStatus = ConnectStatus.JustConnected;
                                writeFile = true;
                                node["connected"].InnerText = "0x11";
                            }
                            else
                            {
                                // Otherwise the stored status is parsed base 16, so "0x01" gives
                                // 1.
                                device.connectStatus = (ConnectStatus)Convert.ToUInt32(node["connected"].InnerText, 16);
                            }

                            // enumerate the count of connected devices
                            if (device.IsDeviceConnected)
                            {
                                this.ConnectedCount++;
                            }

                            // Source drive?
                            device.sourceDrive = node["source"].InnerText.Equals("1") ? 1u : 0;
                            // A node flagged as source is never read as backup, so a device is
                            // either source or destination, never both. If several nodes carry the
                            // same flag, the last one in file order sets the signature.
                            if (device.sourceDrive == 1)
                            {
                                mSrcSignature = device.deviceSignature;

                                // Necessary for use of backup items in drive letter format (restore part of job)
                                GetSpecialFolderPath.mSourceDriveLetters = device.driveLetters;
                            }
                            else
                            {
                                device.backupDrive = node["backup"].InnerText.Equals("1") ? 1u : 0;
                                if (device.backupDrive == 1)
                                {
                                    mDstSignature = device.deviceSignature;
                                    mDstLetters = device.driveLetters;
                                }
                            }

                            if (device.IsVhdDevice)
                            {
                                // Every device with the VHD type bits overwrites this, so the last
                                // VHD in file order is kept.
                                mVhdSignature = device.deviceSignature;
                            }

                            // enumerate all drive letters
                            for (int k = 0; k < (int)device.driveLetters.Length; k++)
                            {
                                // Position k in driveLetters is the partition index in the key.
                                // Example: signature "0x1A2B3C4D" with driveLetters "C D" gives
                                // "0x1A2B3C4D-0" mapped to 'C', "-1" mapped to '1' (when it is the
                                // first blank of the pass), and "-2" mapped to 'D'.
                                char letter = device.driveLetters[k];

                                // create text based GUID (signature + drive letter)
                                string partitionSignature = device.deviceSignature + "-" + k.ToString();

                                // Log any duplicate drive letters (don't add to the lookup table)
                                if (mDriveLetterLookup.ContainsValue(letter))
                                {
                                    // A letter already claimed by an earlier partition, in file
                                    // order, keeps its first owner. The later partition gets no
                                    // entry, so BackupDeviceFromDriveLetter and job path
                                    // conversion cannot reach it. Blanks never match here, because
                                    // they are stored as placeholders.
                                    this.mLog.LogText("TraverseDeviceListXml: Duplicate drive letter=" + letter + " -> " + partitionSignature);
                                }
                                else
                                {
                                    if (letter == ' ')
                                    {
                                        // For slot used drive letters
                                        letter = ++emptyLetter;
                                    }

                                    // Two devices sharing a signature produce the same partition
                                    // keys. If their letters differ, Add throws a duplicate-key
                                    // exception that nothing inside the loop catches, and the pass
                                    // ends.
                                    mDriveLetterLookup.Add(partitionSignature, letter);
                                }
                            }

                            // Save DeviceId and Device class into device lookup table,
                            // Note: skip potential MBR devices with unknown serial number
                            try
                            {
                                string dictionarySignature = null;

                                if (device.deviceSignature.Equals("0x00000000"))
                                {
                                    dictionarySignature = device.accessString;
                                }
                                else
                                {
                                    dictionarySignature = device.deviceSignature;
                                }

                                // A second device with the same key is logged and left out of both
                                // tables. mDeviceIdLookup is filled first, so a repeated device id
                                // throws there before mDeviceLookup is touched, and the catch
                                // below logs the device without stopping the pass.
                                if (!mDeviceLookup.ContainsKey(dictionarySignature))
                                {
                                    this.mDeviceIdLookup.Add(node["deviceid"].InnerText, device);
                                    mDeviceLookup.Add(dictionarySignature, device);

                                    if (device.devInterface.Equals("SATA"))
                                    {
                                        this.CountHDD++;
                                    }
                                }
                                else
                                {
                                    this.mLog.LogText("TraverseDeviceListXml: Duplicate device=" + device.accessString);
                                }
                            }
                            catch (Exception e)
                            {
                                this.mLog.LogText("TraverseDeviceListXml: Add exception error=" + e.Message);
                                this.mLog.LogText("TraverseDeviceListXml: Add exception sigtr=" + device.deviceSignature);
                                this.mLog.LogText("TraverseDeviceListXml: Add exception acess=" + device.accessString);
                            }

                            // VHD host device
                            if (device.IsDeviceConnected && mVhdName != string.Empty)
                            {
                                // The first character of mVhdName is treated as a drive letter and
                                // compared without regard to case. Example: "E:\images\disk.vhdx"
                                // matches a connected device whose driveLetters are "CE".
                                if (device.driveLetters.ToLower().Contains(mVhdName.ToLower()[0].ToString()))
                                {
                                    mVhdHost = device;
                                }
                            }
                        } // for loop
                    } // if
                }
                catch (Exception e)
                {
                    // Logs only; devices parsed before the failure stay in the lookups.
                    this.mLog.LogError("TraverseDeviceListXml: Exception Error=" + e.Message);
                }
                finally
                {
                    // The reader holds the file open, so it is closed before the document is saved
                    // back to the same path.
                    if (textReader != null)
                    {
                        textReader.Close();
                    }

                    if (writeFile)
                    {
                        // Save the document
                        doc.Save(Logging.GetDeviceListPath());
                    }
                }
            } // using

            // End of Traverse DeviceListXml
        }
        #endregion

        #region Add VHD device to devices
        /// <summary>
        /// Adds an in-memory placeholder destination for a VHD, using the fixed VHD signature and
        /// type 16. It is written neither to the file nor to mDeviceIdLookup. Since driveLetters is
        /// never set, mDstLetters becomes null. A second call throws a duplicate-key exception,
        /// which is logged.
        /// </summary>
        public void AddVhdDevice(ulong vhdCapacity)
        {
            try
            {
                BackupDevice device = new BackupDevice();
                device.deviceCapacity = vhdCapacity;
                device.capacity = vhdCapacity.ToFileSize();
                device.devInterface = "VHD";
                device.deviceType = 16; // VHD Type
                device.deviceSignature = "0x12345678"; // VHD unique signature
                device.backupDrive = 1;
                device.vhdHostCapacity = 0;
                mDstSignature = device.deviceSignature;
                mDstLetters = device.driveLetters;
                mDeviceLookup.Add(device.deviceSignature, device);
            }
            catch (Exception e)
            {
                this.mLog.LogError("AddVhdDevice: Exception Error=" + e.Message);
            }
        }
        #endregion

        #region Set VHD as source drive
        /// <summary>
        /// Marks each node carrying the fixed VHD signature as source and not backup, and clears
        /// the source flag on every other node. If no node has that signature, all source flags end
        /// up cleared. Only the file changes; the lookups pick this up at the next traversal.
        /// </summary>
        public void SetVhdAsSource()
        {
            XmlDocument doc = null;

            using (SingleGlobalInstance instance = new SingleGlobalInstance("DeviceList", 7000))
            {
                try
                {
                    doc = new XmlDocument();
                    doc.Load(Logging.GetDeviceListPath());

                    for (XmlNode node = doc.DocumentElement["device"]; node != null; node = node.NextSibling)
                    {
                        if (node["signature"].InnerText == "0x12345678")
                        {
                            node["source"].InnerText = "1";
                            node["backup"].InnerText = "0";
                        }
                        else if (node["source"].InnerText == "1")
                        {
                            node["source"].InnerText = "0";
                        }
                    }

                    // Save the document
                    doc.Save(Logging.GetDeviceListPath());
                }
                catch (Exception e)
                {
                    this.mLog.LogError("SetVhdAsSource: Exception Error=" + e.Message);
                }
            }
        }
        #endregion

        #region Add Ransomware Protected Devices to Detected List
        /// <summary>
        /// Appends devices from the ransomware-protected list that the device list does not already
        /// contain, matched by alternateid, so protected drives stay listed while absent. Imported
        /// copies are saved with backup and connected set to 0 and disabledevice set to 1, and
        /// devicecount is raised by the number added. The "DeviceList" lock is taken and then the
        /// "RansomList" lock, the same nesting SetProtectedDevice uses.
        /// </summary>
        private void AddRansomwareProtectedDevices()
        {
            // Both files must exist; otherwise nothing is merged.
            if (!File.Exists(Logging.GetDeviceListPath()) || !File.Exists(Logging.GetRansomwareDeviceListPath()))
            {
                return;
            }

            // Add ransomware protected devices to device list
            try
            {
                bool writeFile = false;

                using (SingleGlobalInstance instance = new SingleGlobalInstance("DeviceList", 7000))
                {
                    XmlDocument deviceList = new XmlDocument();
                    deviceList.Load(Logging.GetDeviceListPath());
                    XmlElement deviceRoot = deviceList.DocumentElement;
                    XmlNode deviceCountNode = deviceRoot["devicecount"];
                    int deviceCount = Convert.ToInt32(deviceCountNode.InnerText);

                    // Read the list
                    using (SingleGlobalInstance lockName = new SingleGlobalInstance("RansomList", 7000))
                    {
                        XmlDocument ransomDeviceList = new XmlDocument();
                        ransomDeviceList.Load(Logging.GetRansomwareDeviceListPath());

                        // Cycle through Ransom devicelist
                        for (XmlNode ransomNode = ransomDeviceList.DocumentElement["device"]; ransomNode != null; ransomNode = ransomNode.NextSibling)
                        {
                            // Linear search of the device list for each protected entry; after the
                            // loop, deviceNode is null only when no alternateid matched.
                            XmlNode deviceNode = deviceRoot["device"];

                            for (; deviceNode != null; deviceNode = deviceNode.NextSibling)
                            {
                                if (deviceNode["alternateid"].InnerText == ransomNode["alternateid"].InnerText)
                                {
                                    break;
                                }
                            }

                            if (deviceNode == null)
                            {
                                // Export devices not connected all ready
                                deviceCount++;
                                writeFile = true;

                                XmlElement deviceImport = deviceList.CreateElement(string.Empty, "device", string.Empty);
                                deviceRoot.AppendChild(deviceImport);

                                // The flag changes are made on the protected list's in-memory
                                // nodes before deep copies are imported. The protected list is
                                // never saved here, so its file keeps its stored values.
                                foreach (XmlNode node in ransomNode)
                                {
                                    if (node.Name == "backup")
                                    {
                                        node.InnerText = "0";
                                    }
                                    else if (node.Name == "connected")
                                    {
                                        node.InnerText = "0";
                                    }
                                    else if (node.Name == "disabledevice")
                                    {
                                        node.InnerText = "1";
                                    }

                                    deviceImport.AppendChild(deviceList.ImportNode(node, true));
                                }

                                mLog.LogText("AddRansomwareProtectedDevices: Device added=" + ransomNode["model"].InnerText);
                            }
                        }

                        // devicecount is written once after the loop, holding the total of
                        // existing and appended nodes.
                        if (writeFile)
                        {
                            deviceCountNode.InnerText = deviceCount.ToString();
                            deviceList.Save(Logging.GetDeviceListPath());
                        }
                    }
                }
            }
            catch (Exception e)
            {
                this.mLog.LogError("AddRansomwareProtectedDevices: Exception Error=" + e.Message);
            }
        }
        #endregion

        #region PreserveBackupDeviceSettings -> Especially driver information
        /// <summary>
        /// Reconciles the devices held from the previous traversal with the file native code has
        /// just regenerated. Each held device first saves its status in reserved and is marked
        /// NotConnected. Each node in the new file that matches a held device marks it Connected,
        /// or JustConnected if it was not connected before, and takes its autolaunch, BitLocker
        /// string and VHD host capacity from memory. Unmatched nodes are treated as new devices,
        /// and UpdateDeviceList then appends held devices the new file lacks. Nothing happens when
        /// no devices are held or the config reports cloning software.
        /// </summary>
        public void PreserveBackupDeviceSettings()
        {
            if (mDeviceLookup.Count > 0 && !mBackupConfig.ConfigCloningSoftware)
            {
                XmlDocument doc = null;
                bool writeFile = false;
                string socketDriveDetected = string.Empty;

                // Preserve this connect status bit, in case the device isn't
                // inserted as yet. Backup will try to backup and trigger a
                // splash window.
                foreach (BackupDevice device in this.GetDeviceListDevices())
                {
                    // reserved keeps the status from before the rebuild; bit 0 of it is the later
                    // test for "was connected", both here and in UpdateDeviceList.
                    device.reserved = (uint)device.connectStatus;
                    device.connectStatus = ConnectStatus.NotConnected;
                }

                try
                {
                    // load the device list file
                    doc = new XmlDocument();
                    doc.Load(Logging.GetDeviceListPath());

                    XmlNode node;
                    node = doc.DocumentElement["device"];
                    // Both lists are rebuilt for this file: traversal later reads
                    // mSignatureLookup, and UpdateDeviceList reads mConnectedIdLookup.
                    this.mSignatureLookup.Clear();
                    mConnectedIdLookup.Clear();

                    for (; node != null; node = node.NextSibling)
                    {
                        // Make the text signature or use accessString for devices
                        // with a 0x00000000 signature.
                        string textSignature = node["signature"].InnerText;

                        // Nodes with an all-zero signature are matched by device id, the same key
                        // traversal uses for them.
                        if (textSignature.Equals("0x00000000"))
                        {
                            textSignature = node["deviceid"].InnerText;
                        }
                        // Check ransomware protection hasn't been enabled
                        uint autoLaunch = Convert.ToUInt32(node["autolaunch"].InnerText);

                        // Preserve VHD host capacity
                        ulong vhdHostCapacity = Convert.ToUInt64(node["vhdhostcap"].InnerText, 16);

                        // Fixed disk previously saved using DeviceId, but changed to Serial Number
                        // because PnP Interface issue with Drive letter assignment.
                        if (mDeviceLookup.ContainsKey(node["deviceid"].InnerText) &&
                            !node["deviceid"].InnerText.Equals(textSignature))
                        {
                            // A device held under its device id whose node now carries a real
                            // signature is re-keyed. Example: a device held as "\\?\scsi#disk..."
                            // and now signed "0x1A2B3C4D" moves to key "0x1A2B3C4D" and takes that
                            // signature, so the match below succeeds.
                            BackupDevice modifyDevice = mDeviceLookup[node["deviceid"].InnerText];
                            mDeviceLookup.Remove(node["deviceid"].InnerText);
                            modifyDevice.deviceSignature = textSignature;
                            mDeviceLookup.Add(textSignature, modifyDevice);
                        }
                        else if (mDeviceIdLookup.ContainsKey(node["signature"].InnerText))
                        {
                            // Another change in signature search routine caused a (zero) signature to be found
                            BackupDevice modifyDevice = mDeviceIdLookup[node["signature"].InnerText];
                            // When a node's signature text is itself a held device id, and that
                            // device is stored under a different signature, the old signature
                            // entry is dropped from mDeviceLookup; mDeviceIdLookup keeps it.
                            if (modifyDevice.deviceSignature != node["signature"].InnerText)
                            {
                                mDeviceLookup.Remove(modifyDevice.deviceSignature);
                            }
                        }

                        // Try to find the device
                        if (mDeviceLookup.ContainsKey(textSignature))
                        {
                            BackupDevice device = mDeviceLookup[textSignature];

                            // Preserve reserved
                            if ((device.reserved & 0x1) != 0x1)
                            {
                                // device inserted check
                                device.connectStatus = ConnectStatus.JustConnected;
                                // Stored as "0x" plus two hex digits, the form traversal parses
                                // base 16. mNewDeviceSig and mDeviceJustAdded then report the
                                // device as newly inserted.
                                node["connected"].InnerText = "0x" + ((UInt32)ConnectStatus.JustConnected).ToString("X2");
                                writeFile = true;

                                // This will ensure driver is installed when routine is called next
                                mNewDeviceSig = device.deviceSignature;
                                mDeviceJustAdded = device.deviceModel;
                            }
                            else
                            {
                                // Connected before the rebuild and still present in the new file.
                                device.connectStatus = ConnectStatus.Connected;
                            }

                            // Preserve auto launch setting
                            if (autoLaunch != device.autoLaunch)
                            {
                                // The in-memory setting wins: the file's value is overwritten
                                // whenever the two differ.
                                node["autolaunch"].InnerText = device.autoLaunch.ToString();
                                writeFile = true;
                            }

                            // Preserve BitLocker string
                            if (!string.IsNullOrEmpty(device.bitlockerString))
                            {
                                // Any nonempty in-memory string is written and marks the file for
                                // saving, even when it equals the stored text.
                                node["schedulestring"].InnerText = device.bitlockerString;
                                writeFile = true;
                            }

                            // Preserve VHD host capacity
                            if (vhdHostCapacity != device.vhdHostCapacity)
                            {
                                // Written back as "0x" plus sixteen hex digits, the format
                                // traversal parses.
                                node["vhdhostcap"].InnerText = "0x" + device.vhdHostCapacity.ToString("X16");
                                writeFile = true;
                            }

                            // List of all devices actually connected
                            mConnectedIdLookup.Add(device.accessString);
                        }
                        else
                        {
                            // XML path won't be in the device list, preserve for restore drop down lists
                            if (node["signature"].InnerText.Equals("0x00000000"))
                            {
                                // Keys of new nodes: the device id for all-zero signatures, the
                                // signature otherwise. The next traversal marks devices with these
                                // keys JustConnected.
                                mSignatureLookup.Add(node["deviceid"].InnerText);
                            }
                            else
                            {
                                mSignatureLookup.Add(node["signature"].InnerText);
                            }

                            // Is this a non-removable device?
                            uint deviceTypeMask = Convert.ToUInt32(node["type"].InnerText, 16);
                            if ((deviceTypeMask & (uint)DeviceType.RemovableMedia) != (uint)DeviceType.RemovableMedia)
                            {
                                // Only nodes without the removable-media bits are reported as
                                // newly added; with several such nodes, the last in file order
                                // wins.
                                mNewDeviceSig = textSignature;
                                mDeviceJustAdded = node["model"].InnerText;

                                // VHDX Generates drive announcement?
                                if (node["interface"].InnerText == "VHD")
                                {
                                    // For a new VHD-interface node, the drive letters are kept so
                                    // the VHD record can be updated after the save.
                                    socketDriveDetected = node["driveletters"].InnerText;
                                }
                            }

                            // Some devices not connected so we need to add all the accessString devices,
                            // those devices still in the DeviceList/RansomList xml file
                            mConnectedIdLookup.Add(node["deviceid"].InnerText);
                        }
                    }
                }
                catch (Exception e)
                {
                    // An exception stops the walk, but changes already made are still saved in the
                    // finally block.
                    this.mLog.LogError("PreserveBackupDeviceSettings: Exception Error=" + e.Message);
                }
                finally
                {
                    // Save the device list file
                    if (writeFile)
                    {
                        // Save the document
                        doc.Save(Logging.GetDeviceListPath());
                    }
                }

                // Runs after the save because it reloads the file and appends to it. Saving this
                // method's earlier-loaded document afterwards would overwrite the appended nodes.
                UpdateDeviceList();

                // Drive letters now determined, both vhd and vhdx drive letter values are fixed
                // Update backup device cache
                if (mVhdName != string.Empty)
                {
                    // Need to update destination also
                    if (socketDriveDetected != string.Empty)
                    {
                        // Runs only with a VHD name and a new VHD-interface node; the letters are
                        // passed to VhdList for that VHD.
                        UpdateVhdLetters(socketDriveDetected);
                    }
                }
            }
        }
        #endregion

        #region AddElement
        /// <summary>
        /// Creates a child element named tagName under parent and returns it. A text node is added
        /// only when textContent is not null; an empty string still yields a text node with no
        /// characters. UpdateDeviceList depends on null fields producing empty elements rather than
        /// exceptions.
        /// </summary>
        public static XmlNode AddElement(string tagName, string textContent, XmlNode parent)
        {
            // Create the element
            XmlNode result = parent.OwnerDocument.CreateElement(tagName);

            // Add it to the parent node
            parent.AppendChild(result);

            // If text content is null, then don't create a child text node
            if (textContent != null)
            {
                // Create the text content
                XmlNode text = parent.OwnerDocument.CreateTextNode(textContent);

                // Add the text content node to the new element
                result.AppendChild(text);
            }

            return result;
        }
        #endregion

        /// <summary>
        /// A new VhdList is created for each call and asked to store the given letters for
        /// mVhdName.
        /// </summary>
        public void UpdateVhdLetters(string letters)
        {
            VhdList vhdInfo = new VhdList(mVhdName, false, mLog);
            vhdInfo.UpdateVhdDriveLetter(mVhdName, letters);
        }

        #region Update XML file
        /// <summary>
        /// Sets element item to value in the first node whose signature text equals devId, then
        /// saves. Nodes stored with an all-zero signature match only that literal, not their access
        /// string. A missing item element throws, is logged, and nothing is saved.
        /// </summary>
        public void UpdateDevice(string devId, string item, string value)
        {
            XmlDocument doc = null;
            bool writeFile = false;

            using (SingleGlobalInstance instance = new SingleGlobalInstance("DeviceList", 7000))
            {
                try
                {
                    // load the document
                    doc = new XmlDocument();
                    doc.Load(Logging.GetDeviceListPath());
                    XmlNode node;
                    node = doc.DocumentElement["device"];

                    for (; node != null; node = node.NextSibling)
                    {
                        if (node["signature"].InnerText == devId)
                        {
                            node[item].InnerText = value;
                            writeFile = true;
                            break;
                        }
                    }
                }
                catch (Exception e)
                {
                    this.mLog.LogError("UpdateDevice: Exception Error=" + e.Message);
                }
                finally
                {
                    if (writeFile)
                    {
                        // Save the document
                        doc.Save(Logging.GetDeviceListPath());
                    }
                }
            }
        }

        /// <summary>
        /// Appends to the file each held device that ended PreserveBackupDeviceSettings as
        /// NotConnected, is not a VHD, and whose access string is not in mConnectedIdLookup, so
        /// devices absent from the regenerated file stay listed. Elements are written with the
        /// names and number formats traversal reads, and devicecount is raised once per device.
        /// </summary>
        public void UpdateDeviceList()
        {
            XmlDocument doc = null;
            bool writeFile = false;

            using (SingleGlobalInstance instance = new SingleGlobalInstance("DeviceList", 7000))
            {
                try
                {
                    // load the document
                    doc = new XmlDocument();
                    doc.Load(Logging.GetDeviceListPath());
                    XmlElement docRoot = doc.DocumentElement;
                    // Reset from the file so the increments below start from the stored count.
                    this.DeviceCount = Convert.ToUInt32(docRoot["devicecount"].InnerXml);

                    // Add ones not in the loaded xml file
                    foreach (BackupDevice device in GetDeviceListDevices())
                    {
                        // Together the three tests select held devices that have no matching node
                        // in the new file.
                        if (device.connectStatus == ConnectStatus.NotConnected &&
                            device.IsVhdDevice == false &&
                            !mConnectedIdLookup.Contains(device.accessString))
                        {
                            // enumerate the count of connected devices
                            try
                            {
                                DeviceCount++;
                                docRoot["devicecount"].InnerText = DeviceCount.ToString();
                                XmlNode deviceNode = doc.CreateNode(XmlNodeType.Element, "device", null);

                                // Start adding the nodes
                                AddElement("deviceid", device.accessString, deviceNode);
                                AddElement("alternateid", device.alternateString, deviceNode);
                                AddElement("schedulestring", device.bitlockerString, deviceNode);
                                AddElement("interface", device.devInterface, deviceNode);
                                AddElement("capacitystr", device.capacity, deviceNode);
                                AddElement("model", device.deviceModel, deviceNode);
                                AddElement("firmwarerev", device.firmwareRevision, deviceNode);
                                AddElement("driveletters", device.driveLetters, deviceNode);
                                // For a device whose signature was all zeros, traversal already
                                // replaced the signature with the access string, so that string is
                                // written here as the signature.
                                AddElement("signature", device.deviceSignature, deviceNode);
                                // Hex fields use "0x" plus fixed-width digits, matching the
                                // base-16 parsing in traversal.
                                AddElement("usedspace", ("0x" + device.deviceUsedSpace.ToString("X16")), deviceNode);
                                AddElement("bytespersector", ("0x" + device.bytesPerSector.ToString("X8")), deviceNode);
                                AddElement("capacity", ("0x" + device.deviceCapacity.ToString("X16")), deviceNode);
                                AddElement("vhdhostcap", ("0x" + device.vhdHostCapacity.ToString("X16")), deviceNode);

                                // Remeber that WD Movie Drives show up as SD or USB type
                                if (device.IsRemovableMedia)
                                {
                                    // SD or USB type
                                    AddElement("type", "0x" + (device.deviceType | (UInt32)DeviceType.RemovableMediaUnavailable).ToString("X8"), deviceNode);
                                }
                                else
                                {
                                    // Fixed disk type
                                    AddElement("type", "0x" + device.deviceType.ToString("X8"), deviceNode);
                                }

                                // Ransomware detection support
                                UInt32 addRansomwareEntry = NativeMethods.DISABLE_HOST_DEVICE_ACCESS(2, device.alternateString);
                                // A result of 1 from the native call with 2 and the device's
                                // alternate id marks the device Connected in memory, writes
                                // Connected as its status and sets disabledevice to 1; any other
                                // result sets the in-memory status to zero.
                                device.connectStatus = addRansomwareEntry == 1 ? ConnectStatus.Connected : 0;

                                if (addRansomwareEntry == 1)
                                {
                                    AddElement("connected", "0x" + ((UInt32)ConnectStatus.Connected).ToString("X2"), deviceNode);
                                }
                                else if ((device.reserved & 0x1) == 0x1)
                                {
                                    // A device connected before the rebuild (bit 0 of reserved)
                                    // that is now absent is written with status "0x10" and
                                    // reported through mDeviceJustRemoved.
                                    AddElement("connected", "0x10", deviceNode);
                                    mDeviceJustRemoved = device.deviceModel;
                                }
                                else
                                {
                                    AddElement("connected", "0x" + ((UInt32)ConnectStatus.NotConnected).ToString("X2"), deviceNode);
                                }

                                AddElement("writecache", device.writeCaching.ToString(), deviceNode);
                                AddElement("autolaunch", device.autoLaunch.ToString(), deviceNode);
                                AddElement("disabledevice", addRansomwareEntry == 1 ? "1" : "0", deviceNode);
                                AddElement("driverinstall", device.driverInstalled.ToString(), deviceNode);
                                // The backup flag keeps the held value, while source is always
                                // written as 0, so an appended device is never the source.
                                AddElement("backup", device.backupDrive.ToString(), deviceNode);
                                AddElement("source", "0", deviceNode);
                                docRoot.AppendChild(deviceNode);
                                writeFile = true;
                            }
                            catch (Exception e)
                            {
                                mLog.LogError("UpdateDeviceList: Device exception Error=" + e.Message);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    mLog.LogError("UpdateDeviceList: Exception Error=" + e.Message);
                }
                finally
                {
                    if (writeFile)
                    {
                        // Save the document
                        doc.Save(Logging.GetDeviceListPath());
                    }
                }
            } // using
        }
        #endregion

        #region Remover Selected Device
        /// <summary>
        /// Clears every backup flag in the file and deletes nodes whose type equals exactly the VHD
        /// value and whose device id contains "PHYSICALDRIVE". devicecount is rewritten only when a
        /// node was removed, and then holds the number of remaining nodes. Example: five nodes with
        /// one removed give "4".
        /// </summary>
        public void RemoveSelectedDevice()
        {
            XmlDocument doc = null;
            bool writeFile = false;
            bool countDrives = false;
            int driveCount = 0;

            try
            {
                // load the document
                doc = new XmlDocument();
                doc.Load(Logging.GetDeviceListPath());
                XmlElement docRoot = doc.DocumentElement;
                XmlNode node = docRoot["device"];

                while (node != null)
                {
                    if (node["backup"].InnerText == "1")
                    {
                        node["backup"].InnerText = "0";
                        writeFile = true;
                    }

                    // The type must equal the VHD value exactly, unlike the bit test in
                    // IsVhdDevice, so a node combining the VHD bits with other bits is kept.
                    if ((Convert.ToUInt32(node["type"].InnerText, 16) == (UInt32)DeviceType.VHD) && node["deviceid"].InnerText.Contains("PHYSICALDRIVE"))
                    {
                        // The next sibling is read before RemoveChild, because a detached node has
                        // no sibling and the walk would stop.
                        XmlNode tempNode = node.NextSibling;
                        node.ParentNode.RemoveChild(node);
                        node = tempNode;
                        countDrives = true;
                        writeFile = true;
                    }
                    else
                    {
                        // Counts only the nodes that are kept.
                        driveCount++;
                        node = node.NextSibling;
                    }
                }

                // Update drive count
                if (countDrives)
                {
                    docRoot["devicecount"].InnerText = driveCount.ToString();
                }
            }
            catch (Exception e)
            {
                mLog.LogError("UpdateDeviceList: Exception Error=" + e.Message);
            }
            finally
            {
                if (writeFile)
                {
                    // Save the document
                    doc.Save(Logging.GetDeviceListPath());
                }
            }
        }
        #endregion

        #region Set Selected Device (signature or drive letters holding the boot flag)
        /// <summary>
        /// For each device node, sets element type to "1" when element id equals search and to "0"
        /// otherwise, and rewrites each matching node's signature to mSelTargetSig. Example:
        /// ("signature", "0x1A2B3C4D", "backup") flags that device as the only backup. Every match
        /// is flagged, and when mSelTargetSig is empty a matching node's signature is set to empty.
        /// </summary>
        public void SetSelectedDevice(string id, string search, string type)
        {
            XmlDocument doc = null;

            using (SingleGlobalInstance instance = new SingleGlobalInstance("DeviceList", 7000))
            {
                try
                {
                    // Without a file nothing is changed.
                    if (File.Exists(Logging.GetDeviceListPath()))
                    {
                        // load the document
                        doc = new XmlDocument();
                        doc.Load(Logging.GetDeviceListPath());

                        for (XmlNode node = doc.DocumentElement["device"]; node != null; node = node.NextSibling)
                        {
                            if (node[id].InnerText == search)
                            {
                                node[type].InnerText = "1";

                                // Sync up selected device
                                if (node["signature"].InnerText != this.mSelTargetSig)
                                {
                                    node["signature"].InnerText = this.mSelTargetSig;
                                }
                            }
                            else
                            {
                                node[type].InnerText = "0";
                            }
                        }

                        // Save the document
                        doc.Save(Logging.GetDeviceListPath());
                    }
                }
                catch (Exception e)
                {
                    this.mLog.LogError("SetSelectedDevice: Exception Error=" + e.Message);
                }
            }
        }
        #endregion

        #region Protect Device from Ransomware
        /// <summary>
        /// Finds the device node whose alternateid equals id, sets disabledevice to "1" or "0", and
        /// saves. A copy of that node's children is then added to the ransomware-protected list, on
        /// locking and unlocking alike, unless an entry with that alternateid already exists, so an
        /// existing entry is never updated. The two named locks nest in the same order as in
        /// AddRansomwareProtectedDevices.
        /// </summary>
        public void SetProtectedDevice(string id, bool lockDevice)
        {
            XmlDocument doc = null;

            using (SingleGlobalInstance instance = new SingleGlobalInstance("DeviceList", 7000))
            {
                try
                {
                    if (File.Exists(Logging.GetDeviceListPath()))
                    {
                        // load the document
                        doc = new XmlDocument();
                        doc.Load(Logging.GetDeviceListPath());

                        XmlNode deviceNode = doc.DocumentElement["device"];

                        for (; deviceNode != null; deviceNode = deviceNode.NextSibling)
                        {
                            if (deviceNode["alternateid"].InnerText == id)
                            {
                                break;
                            }
                        }

                        if (deviceNode == null)
                        {
                            mLog.LogError("SetProtectedDevice: Unable to find protected device");
                            // The using block still disposes the lock on this early return.
                            return;
                        }

                        deviceNode["disabledevice"].InnerText = lockDevice ? "1" : "0";

                        // Save the document
                        doc.Save(Logging.GetDeviceListPath());

                        mLog.LogText("SetProtectedDevice: " + deviceNode["model"].InnerText + (lockDevice ? " Locked" : " Unlocked"));

                        // Also maintain a list keyed by device vendor and model name.
                        // When RansomXtect is run for the first time we will export this list,
                        // so BackupUtilities, can add these drives to the device list even if they are not presently installed
                        try
                        {
                            using (SingleGlobalInstance lockName = new SingleGlobalInstance("RansomList", 7000))
                            {
                                XmlDocument listDoc = new XmlDocument();
                                XmlElement rootNode = null;

                                // A new list file starts with an XML declaration, a devicelist
                                // root, and one empty device element that receives the copied
                                // children.
                                if (!File.Exists(Logging.GetRansomwareDeviceListPath()))
                                {
                                    XmlDeclaration xmlDeclaration = listDoc.CreateXmlDeclaration("1.0", "UTF-8", null);
                                    XmlElement rootElement = listDoc.DocumentElement;
                                    // DocumentElement is still null in a new document, and
                                    // InsertBefore with a null reference node appends, so the
                                    // declaration becomes the first node.
                                    listDoc.InsertBefore(xmlDeclaration, rootElement);

                                    rootNode = listDoc.CreateElement(string.Empty, "devicelist", string.Empty);
                                    listDoc.AppendChild(rootNode);

                                    XmlElement listElement = listDoc.CreateElement(string.Empty, "device", string.Empty);
                                    rootNode.AppendChild(listElement);
                                    rootNode = listElement;
                                }
                                else
                                {
                                    listDoc.Load(Logging.GetRansomwareDeviceListPath());
                                    XmlElement listElement = listDoc.DocumentElement;

                                    // Ensure it doesn't exist (not worth creating a hash table overkill !)
                                    for (XmlNode listNode = listElement["device"]; listNode != null; listNode = listNode.NextSibling)
                                    {
                                        if (listNode["alternateid"].InnerText == id)
                                        {
                                            // Already listed: returns without saving, leaving the
                                            // stored copy as it was.
                                            return;
                                        }
                                    }

                                    rootNode = listDoc.CreateElement(string.Empty, "device", string.Empty);
                                    listElement.AppendChild(rootNode);
                                }

                                // ImportNode with a deep copy brings each child and its text into
                                // the list document, including disabledevice as just set.
                                foreach (XmlNode node in deviceNode)
                                {
                                    rootNode.AppendChild(listDoc.ImportNode(node, true));
                                }

                                // Save the document
                                listDoc.Save(Logging.GetRansomwareDeviceListPath());
                            } // using
                        }
                        catch (Exception e)
                        {
                            mLog.LogError("SetProtectedDevice: Ransomware list exception Error=" + e.Message);
                        }
                    }
                }
                catch (Exception e)
                {
                    mLog.LogError("SetProtectedDevice: Exception Error=" + e.Message);
                }
            }
        }
        #endregion

        #region ConvertDeviceInstanceId
        public static string ConvertDeviceInstanceId(string deviceId)
        {
            string instance = deviceId.LastIndexOf("#{") != -1 ? deviceId.Substring(0, deviceId.LastIndexOf("#{")) : deviceId;
            return instance.Replace(@"\\?\", string.Empty).Replace('#', '\\');
        }
        #endregion

        // Warning - this structure must align with BackupConsole.cpp DEVICE_INFO structure of BackupConsole.cpp
        // If you are having any problems reading this structure, then it is possible that a byte alignment problem
        // is the cause.
        #region BackupDevice
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
        public class BackupDevice
        {
            /// <summary>
            /// With sequential layout, Pack=1 and Unicode characters, fields are marshalled in
            /// declaration order with no padding, and each ByValTStr string is an inline buffer of
            /// SizeConst two-byte characters. Reordering, adding or resizing a field therefore
            /// changes the byte layout; deviceSignature alone takes 512 bytes.
            /// </summary>
            public uint backupDrive;
            public uint sourceDrive;
            public uint deviceType;
            public uint driveNumber;
            public uint fixedDiskDriver;
            public uint writeCaching;
            public uint autoLaunch;
            public uint disableDevice;
            public uint driverInstalled;
            public uint bytesPerSector;
            /// <summary>
            /// Marshalled with the size of the enum's underlying type; IsDeviceConnected tests its
            /// Connected bits.
            /// </summary>
            public ConnectStatus connectStatus;
            public ulong deviceCapacity;
            public ulong deviceUsedSpace;
            public ulong vhdHostCapacity;

            /// <summary>
            /// Either "0x" plus eight hex digits or a GUID string, or, after traversal, the access
            /// string when the stored value was all zeros. IsGptDevice and IsBackupDeviceGpt read
            /// index 8 of it.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string deviceSignature;

            /// <summary>
            /// One character per partition in partition order, with a space for a partition without
            /// a letter; traversal uses each position as the partition index.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string driveLetters;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string devInterface;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string deviceModel;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string firmwareRevision;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string capacity;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string accessString;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string alternateString;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string bitlockerString;

            /// <summary>
            /// Scratch field: PreserveBackupDeviceSettings stores the pre-rebuild connect status
            /// here, and bit 0 is read later both there and in UpdateDeviceList.
            /// </summary>
            public uint reserved;

            public bool IsUsbDevice
            {
                get
                {
                    // Each flag property is true only when every bit of its flag is set in
                    // deviceType.
                    return (this.deviceType & (uint)DeviceType.USB) == (uint)DeviceType.USB;
                }
            }

            public bool IsVhdDevice
            {
                get
                {
                    return (this.deviceType & (uint)DeviceType.VHD) == (uint)DeviceType.VHD;
                }
            }

            public bool IsSdDevice
            {
                get
                {
                    return (this.deviceType & (uint)DeviceType.SD) == (uint)DeviceType.SD;
                }
            }

            public bool IsRemovableMedia
            {
                get
                {
                    return (this.deviceType & (uint)DeviceType.RemovableMedia) == (uint)DeviceType.RemovableMedia;
                }
            }

            public bool IsRemovableMediaUnavailable
            {
                get
                {
                    return (this.deviceType & (uint)DeviceType.RemovableMediaUnavailable) == (uint)DeviceType.RemovableMediaUnavailable;
                }
            }

            public bool IsDeviceConnected
            {
                get
                {
                    // Any status holding every Connected bit counts as connected, whatever other
                    // bits it carries.
                    return (this.connectStatus & ConnectStatus.Connected) == ConnectStatus.Connected;
                }
            }

            public bool IsGptDevice
            {
                get
                {
                    // Same hyphen-at-index-8 test as IsBackupDeviceGpt; throws for signatures
                    // shorter than nine characters.
                    return this.deviceSignature[8] == '-';
                }
            }

            public bool IsDriverInstalled
            {
                get
                {
                    // Only the exact value 1 counts, matching the decimal driverinstall field
                    // parsed by traversal.
                    return this.driverInstalled == 1;
                }
            }
        }
        #endregion
    }
}
