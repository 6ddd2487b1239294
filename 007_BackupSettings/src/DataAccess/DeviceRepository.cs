/*
 * Reads DeviceList.xml into Devices objects and sorts them into selectable devices, one source
 * device and a target device. It also keeps lookups between drive letters, partition signatures
 * and device types. LoadDevices is the central path: the constructor runs it once, and each call
 * rebuilds the instance lookups, while LoadDevices never clears the static letter lookups. The
 * partial methods let each program's part change allowDisconnected, react to a missing file or to
 * having no connected device, and say whether a flash drive is being made. GetSelectionDevice and
 * FlushSelectionDevice read and rewrite the source and target flags in the same file.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using System.Xml;
using BackupSettings.Model;
using BackupUtilities;
using BackupUtilities.Shared;

namespace BackupSettings.DataAccess
{
    /// <summary>
    /// The devices of DeviceList.xml and the drive letter lookups. This part is shared by the
    /// programs that pick devices; each program adds a part with its constructor and the partial
    /// methods below (what it shows when there is no device list, its no-device state, whether it
    /// is making a flash drive now).
    /// </summary>
    public partial class DeviceRepository
    {
        /// <summary>
        /// Set by the constructor when its first LoadDevices call picked no source device.
        /// </summary>
        public bool mSourceNotFound;
        /// <summary>
        /// Counts only the connected devices that LoadDevices put into its returned list; the
        /// source device and rejected devices are not counted.
        /// </summary>
        public int mConnectedCount;
        /// <summary>
        /// Holds the constructor's LoadDevices result, which is null when no device list file
        /// appeared.
        /// </summary>
        public ObservableCollection<Devices> _devices;
        /// <summary>
        /// Static, so each new DeviceRepository replaces the log that every instance writes to.
        /// </summary>
        private static Logging mAppLog = null;

        private Devices _SourceDevicePtr;

        /// <summary>
        /// Besides storing the device, a non-null device with drive letters also hands those
        /// letters to GetSpecialFolderPath; setting null leaves the letters there as they were.
        /// </summary>
        public Devices mSourceDevicePtr
        {
            get { return _SourceDevicePtr; }
            set
            {
                _SourceDevicePtr = value;
                if (value != null && value.DeviceLetters != null)
                    GetSpecialFolderPath.mSourceDriveLetters = value.DeviceLetters;
            }
        }

        public Devices mTargetDevicePtr { get; set; }

        public string mSourceDeviceSig { get; set; }
        public string mTargetDeviceSig { get; set; }
        /// <summary>
        /// Keyed by device id, and holds only the devices added to the returned list.
        /// </summary>
        public Dictionary<string, Devices> mDeviceIdLookup = new Dictionary<string, Devices>();
        /// <summary>
        /// Holds the listed devices plus the source device, keyed by disk signature.
        /// </summary>
        public Dictionary<string, Devices> mDeviceSigLookup = new Dictionary<string, Devices>();
        /// <summary>
        /// Also holds devices rejected by the connection and type filters, so SetVhdHostCapacity
        /// and ConvertJobItemsFromStringsToLetters can find devices not offered for selection.
        /// Devices skipped by the 27 GB size check are not added.
        /// </summary>
        public Dictionary<string, Devices> mAllDeviceSigLookup = new Dictionary<string, Devices>();

        /// <summary>
        /// Static lookups filled from each device's partition letters; LoadDevices does not clear
        /// them, so they keep entries from earlier calls and other instances.
        /// </summary>
        public static Dictionary<char, DeviceInterfaces> mDriveTypeLookup = new Dictionary<char, DeviceInterfaces>();
        /// <summary>
        /// Maps a drive letter to its partition signature, "signature-index".
        /// </summary>
        public static Dictionary<char, string> mPartitionLookup = new Dictionary<char, string>();
        /// <summary>
        /// Inverse of mPartitionLookup, read by ConvertJobItemsFromStringsToLetters; the first
        /// letter stored for a partition signature is kept.
        /// </summary>
        public static Dictionary<string, char> mDriveLetterLookup = new Dictionary<string, char>();

        /// <summary>
        /// Runs before anything is read and may change allowDisconnected for the whole load.
        /// </summary>
        partial void OnLoadDevices(ref bool allowDisconnected);
        partial void OnNoDeviceList();
        partial void OnNoDevicesConnected(bool noDevicesConnected);
        /// <summary>
        /// Declared with a return value, so each program's part must implement it.
        /// </summary>
        private partial bool IsCreateFlashDriveNow();

        /// <summary>
        /// The source signature is cleared before loading, so only a device flagged as source in
        /// the file can become the source here.
        /// </summary>
        public DeviceRepository(Logging log)
        {
            mAppLog = log;
            mTargetDeviceSig = string.Empty;
            mSourceDeviceSig = string.Empty;
            mSourceDevicePtr = null;
            // Loads connected devices of any size class, with source detection on.
            _devices = LoadDevices(false, false, false);

            if (mSourceDevicePtr == null)
                mSourceNotFound = true;
        }

        /// <summary>
        /// Compares against the list from the constructor's load, not against a later LoadDevices
        /// result.
        /// </summary>
        public bool ContainsDevice(Devices device)
        {
            if (device == null)
                throw new ArgumentNullException("device");
            return _devices.Contains(device);
        }

        public List<Devices> GetDevices()
        {
            ObservableCollection<Devices> lDevices = _devices;
            // Copies the list so that callers can change their copy without touching _devices.
            return new List<Devices>(lDevices);
        }

        // When set to true, allowDisconnected will include disconnected ones in device list, otherwise only connected ones.
        public ObservableCollection<Devices> LoadDevices(bool flashDrivesOnly, bool allowDisconnected, bool ignoreSource = false)
        {
            ObservableCollection<Devices> devices = null;

            // Lets the program's part widen or narrow the load before the file is checked.
            OnLoadDevices(ref allowDisconnected);


            try
            {
                // Waits for another process to write the file, checking up to 10 times with 500 ms
                // pauses, about 5 seconds in all.
                for (int i = 10; i > 0; i--)
                {
                    if (File.Exists(Logging.GetDeviceListPath()))
                        break;
                    else
                        Thread.Sleep(500);
                    // Reached only after the tenth check failed and its pause ran, so this returns
                    // null rather than an empty list.
                    if (i == 1)
                    {
                        mAppLog.LogError("LoadDevices: No device list was created.");
                        OnNoDeviceList();
                        return null;
                    }
                }


                // Holds the same named guard that SetVhdHostCapacity takes while it rewrites the
                // file, so a load does not read a half-written list.
                using (new SingleGlobalInstance("DeviceList", 7000))
                {
                    // Starts in the no-device state; only adding a connected device to the list
                    // turns it off below.
                    OnNoDevicesConnected(true);

                    mConnectedCount = 0;

                    using (XmlReader xmlDevListFile = new XmlTextReader(Logging.GetDeviceListPath()))
                    {

                        try
                        {

                            // Instance lookups and the source are reset for each load, but
                            // mTargetDevicePtr and mTargetDeviceSig keep their values when no
                            // device in this load is a target.
                            mDeviceSigLookup.Clear();
                            mAllDeviceSigLookup.Clear();
                            mDeviceIdLookup.Clear();
                            mSourceDevicePtr = null;

                            devices = new ObservableCollection<Devices>();

                            XmlDocument doc = new XmlDocument();
                            doc.Load(xmlDevListFile);

                            XmlElement root = doc.DocumentElement;

                            // The loop trusts devicecount and expects the device elements to
                            // follow one another. If the count is too high, the walk reaches null,
                            // the exception below ends the read, and the devices added so far are
                            // returned. A count of 0 gives an empty list.
                            uint DevCount = Convert.ToUInt32(root["devicecount"].InnerXml);
                            XmlNode child = root["device"];

                            if (DevCount > 0)
                            {
                                for (int I = 0; I < (int)DevCount; I++)
                                {
                                    if (I != 0)
                                        child = child.NextSibling;

                                    mAppLog.LogText("LoadDevices: Device ID           =" + child["deviceid"].InnerText);
                                    mAppLog.LogText("LoadDevices: Device Sig          =" + child["signature"].InnerText);
                                    mAppLog.LogText("LoadDevices: Device Model        =" + child["model"].InnerText);
                                    mAppLog.LogText("LoadDevices: Device Letters      =" + child["driveletters"].InnerText);
                                    mAppLog.LogText("LoadDevices: Device Capacity     =" + child["capacity"].InnerText);
                                    mAppLog.LogText("LoadDevices: Device CapacityStr  =" + child["capacitystr"].InnerText);
                                    mAppLog.LogText("LoadDevices: Device Bytes/Sector =" + child["bytespersector"].InnerText);
                                    mAppLog.LogText("LoadDevices: Device Used Space   =" + child["usedspace"].InnerText);
                                    mAppLog.LogText("LoadDevices: Device Interface    =" + child["interface"].InnerText);
                                    mAppLog.LogText("LoadDevices: Device Type         =" + child["type"].InnerText);
                                    mAppLog.LogText("LoadDevices: Device Connected    =" + child["connected"].InnerText);
                                    mAppLog.LogText("LoadDevices: Device AutoLaunch   =" + child["autolaunch"].InnerText);
                                    mAppLog.LogText("LoadDevices: Device DriverInstall=" + child["driverinstall"].InnerText);
                                    mAppLog.LogText("LoadDevices: Device Source       =" + child["source"].InnerText);
                                    mAppLog.LogText("LoadDevices: Device Target       =" + child["backup"].InnerText);

                                    // "disabledevice" marks a target disabled by the ransomware
                                    // protection: it gives both the protected and the disabled state.
                                    Devices newDev = Devices.CreateDevice(child["deviceid"].InnerText, child["alternateid"].InnerText, child["signature"].InnerText, child["model"].InnerText,
                                        child["driveletters"].InnerText, child["capacity"].InnerText, child["capacitystr"].InnerText, child["bytespersector"].InnerText,
                                        child["usedspace"].InnerText, child["interface"].InnerText, child["type"].InnerText, child["connected"].InnerText,
                                        child["disabledevice"].InnerText, child["autolaunch"].InnerText, child["driverinstall"].InnerText, child["source"].InnerText,
                                        child["backup"].InnerText, child["vhdhostcap"].InnerText, child["disabledevice"].InnerText);

                                    // Counts every entry of the letter list, blanks included. For
                                    // letters E, blank, G this gives E the signature "sig-0" and G
                                    // "sig-2", so the indexes match the positions.
                                    int partitionIndex = -1;

                                    foreach (char d in newDev.GetPartitionLetters())
                                    {
                                        partitionIndex++;


                                        // Letters are recorded for every device that passes this
                                        // test, even when the filters below reject it.
                                        if (allowDisconnected || (newDev.IsDeviceConnected && newDev.UnavailableDevice == false))
                                        {
                                            if (d != ' ')
                                            {
                                                // A connected device's letter replaces an older
                                                // entry, while a disconnected device only fills a
                                                // letter that is still free; this way a letter
                                                // reused by a new disk points at the disk present
                                                // now.
                                                if (mDriveTypeLookup.ContainsKey(d))
                                                {
                                                    if (newDev.IsDeviceConnected)
                                                        mDriveTypeLookup.Remove(d);
                                                }

                                                if (!mDriveTypeLookup.ContainsKey(d))
                                                    mDriveTypeLookup.Add(d, newDev.DeviceType);


                                                string partitionSig = newDev.DeviceSignature + "-" + partitionIndex;

                                                if (mPartitionLookup.ContainsKey(d))
                                                {
                                                    if (newDev.IsDeviceConnected)
                                                        mPartitionLookup.Remove(d);
                                                }

                                                if (!mPartitionLookup.ContainsKey(d))
                                                    mPartitionLookup.Add(d, partitionSig);

                                                // Never replaced, so the first letter recorded for a
                                                // partition signature in this process stays.
                                                if (!mDriveLetterLookup.ContainsKey(partitionSig))
                                                    mDriveLetterLookup.Add(partitionSig, d);
                                            }
                                        }
                                    }

                                    // VHD devices and unavailable or disconnected devices (unless
                                    // allowed) get no list entry, but they still reach
                                    // mAllDeviceSigLookup.
                                    if ((allowDisconnected || (newDev.IsDeviceConnected && newDev.UnavailableDevice == false)) && newDev.IsVhdDevice == false)
                                    {
                                        // Accepts in three cases: a Survival or Executive
                                        // configuration outside flash-only mode (removable media
                                        // when not booted from the backup drive, fixed disks when
                                        // booted from it, or the source); any removable media in
                                        // flash-only mode; any fixed disk in flash-only off mode
                                        // without Survival. Example: Survival, not booted from the
                                        // backup drive, a fixed non-source disk fails all three
                                        // and is rejected.
                                        if (((BackupConfig.Instance.ConfigSurvivalSoftware || BackupConfig.Instance.ConfigExecutiveSoftware) &&
                                            (flashDrivesOnly == false && (
                                                    ((BackupConfig.Instance.IsBackupDriveBooted == false && newDev.IsRemovableMedia == true)
                                                     || newDev.DeviceSource == true || (BackupConfig.Instance.IsBackupDriveBooted == true && newDev.IsRemovableMedia == false))))) || 
                                                    (newDev.IsRemovableMedia == true && flashDrivesOnly == true) ||
                                                    (newDev.IsRemovableMedia == false && flashDrivesOnly == false && BackupConfig.Instance.ConfigSurvivalSoftware == false)
                                        )
                                        {
                                            // Only HD's more than 27GBytes, only when making bootable HDD not when making source.
                                            if (!IsCreateFlashDriveNow() && flashDrivesOnly == false && newDev.DeviceCapacity * newDev.DeviceBytesPerSector < 27000000000)
                                            {
                                                // Capacity is multiplied by bytes per sector:
                                                // 62,500,000 × 512 = 32 GB is kept, 50,000,000 × 512
                                                // = 25.6 GB is skipped. The continue also skips the
                                                // mAllDeviceSigLookup entry at the end of the loop.
                                                continue;
                                            }

                                            // If several devices qualify as source, the last one
                                            // wins. The source is kept out of the returned list
                                            // and the connected count. A second device with the
                                            // same signature makes Add throw, which ends the read.
                                            if (ignoreSource == false && (newDev.DeviceSignature == mSourceDeviceSig || newDev.DeviceSource == true))
                                            {
                                                mSourceDevicePtr = newDev;
                                                mDeviceSigLookup.Add(newDev.DeviceSignature, newDev);
                                                mAllDeviceSigLookup.Add(newDev.DeviceSignature, newDev);
                                                continue;
                                            }
                                            else
                                            {
                                                // The target stays selectable in the list; with
                                                // several flagged targets the last one wins.
                                                if (newDev.DeviceTarget == true)
                                                {
                                                    mTargetDeviceSig = newDev.DeviceSignature;
                                                    mTargetDevicePtr = newDev;
                                                }

                                                devices.Add(newDev);
                                                mDeviceSigLookup.Add(newDev.DeviceSignature, newDev);
                                                mDeviceIdLookup.Add(newDev.DeviceId, newDev);
                                                // Runs for each connected listed device; the
                                                // no-device callback only needs the first, the rest
                                                // repeat it.
                                                if (newDev.IsDeviceConnected)
                                                {
                                                    OnNoDevicesConnected(false);
                                                    mConnectedCount++;
                                                }
                                            }
                                        }
                                        else
                                            if (Logging.IsDetailedLogging)
                                            {
                                                mAppLog.LogText("LoadDevices: Device rejected -> flashDrivesOnly=" + flashDrivesOnly + ", dev.IsRemovableMedia=" + newDev.IsRemovableMedia + ", dev.DeviceSource=" + newDev.DeviceSource + ", dev.VhdDevice=" + newDev.IsVhdDevice);
                                            }
                                    }
                                    else
                                    {
                                        if (Logging.IsDetailedLogging)
                                        {
                                            mAppLog.LogText("LoadDevices: Device rejected -> allowDisconnected=" + allowDisconnected + ", dev.IsDeviceConnected=" + newDev.IsDeviceConnected + ", dev.UnavailableDevice=" + newDev.UnavailableDevice + 
                                                ", BackupConfig.Instance.ConfigSurvivalSoftware=" + BackupConfig.Instance.ConfigSurvivalSoftware);
                                        }
                                    }

                                    // Source devices and devices below the size limit leave the
                                    // loop earlier and are added elsewhere or not at all.
                                    mAllDeviceSigLookup.Add(newDev.DeviceSignature, newDev);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // Errors after the lookups were cleared keep the partial collection,
                            // so callers get what was read up to the failure.
                            mAppLog.LogError("LoadDevices: XmlReader section exception error=" + e.Message);
                        }
                    }
                }

            }
            catch (Exception e)
            {
                // Failures before the collection exists, such as opening the file, leave devices
                // null.
                mAppLog.LogError("LoadDevices: Exception error=" + e.Message);
            }
            return devices;
        }

        /// <summary>
        /// Reads without the DeviceList guard and returns the first device flagged as backup
        /// target, or null when none is flagged.
        /// </summary>
        public string GetSelectionDevice()
        {
            XmlDocument srcDevList = new XmlDocument();
            srcDevList.Load(Logging.GetDeviceListPath());
            for (XmlNode child = srcDevList.DocumentElement["device"]; child != null; child = child.NextSibling)
            {
                if (child["backup"].InnerText == "1")
                {
                    mAppLog.LogText("GetSelectionDevice: Target device=" + child["signature"].InnerText);
                    return child["signature"].InnerText;
                }
            }

            mAppLog.LogText("GetSelectionDevice: Target device not found=");
            return null;
        }

        /// <summary>
        /// Reads without the DeviceList guard, then rewrites the whole file.
        /// </summary>
        public void FlushSelectionDevice(string srcSignature, string trgSignature, bool? trgAutoLaunch = null, bool? trgDriverInstalled = null)
        {
            XmlDocument srcDevList = new XmlDocument();
            srcDevList.Load(Logging.GetDeviceListPath());
            for (XmlNode child = srcDevList.DocumentElement["device"]; child != null; child = child.NextSibling)
            {
                // An empty signature leaves that flag alone on all devices. A null one is not
                // empty: no device matches it, so every device gets "0".
                if (trgSignature != string.Empty)
                {
                    if (child["signature"].InnerText.Equals(trgSignature))
                    {
                            child["backup"].InnerText = "1";
                            mAppLog.LogText("FlushSelectionDevice: target device=" + child["model"].InnerText);

                            // A null trgAutoLaunch or trgDriverInstalled keeps the file's value;
                            // they are only written on the matching target.
                            if (trgAutoLaunch.HasValue)
                                child["autolaunch"].InnerText = (trgAutoLaunch == true) ? "1" : "0";

                            if (trgDriverInstalled.HasValue)
                                child["driverinstall"].InnerText = (trgDriverInstalled == true) ? "1" : "0";
                    }
                    else
                    {
                        child["backup"].InnerText = "0";
                    }
                }

                // As with the target, one matching device gets "1" and all others "0", so the file
                // has at most one source per distinct signature.
                if (srcSignature != string.Empty)
                {
                    if (child["signature"].InnerText.Equals(srcSignature))
                    {
                        child["source"].InnerText = "1";
                        mAppLog.LogText("FlushSelectionDevice: source device=" + child["model"].InnerText);
                    }
                    else
                    {
                        child["source"].InnerText = "0"; 
                    }
                }
            }

            // Saves only the XML file; the loaded Devices objects and lookups stay as they were
            // until LoadDevices runs again.
            srcDevList.Save(Logging.GetDeviceListPath());
            mAppLog.LogText("FlushSelectionDevice: Target device marked");
        }
    }
}
