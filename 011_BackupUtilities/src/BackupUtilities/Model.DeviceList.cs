/*
 * Keeps an in-memory picture of the devices listed in an XML device-list file and writes
 * selections, connection states and protection flags back to that file. BuildDeviceList reads the
 * file into lookups and can ask native GET_DEVICE_LIST for fresh data.
 * PreserveBackupDeviceSettings then compares those lookups with the file, UpdateDeviceList writes
 * missing devices back as disconnected, and AddRansomwareProtectedDevices merges in a second
 * device list. Finally the lookups are cleared and rebuilt by TraverseDeviceListXml. Most file
 * access happens inside a SingleGlobalInstance named "DeviceList". The ransomware list is opened
 * under "RansomList", nested inside "DeviceList" in both methods that use it.
 */
using Alphaleonis.Win32.Filesystem;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;

namespace BackupUtilities
{
  public class DeviceList
  {
    /// <summary>
    /// One static config object shared by every DeviceList; settings such as SourceDriveTranslation
    /// written here are seen by all instances.
    /// </summary>
    private static BackupConfig mBackupConfig = BackupConfig.Instance;
    private Logging mLog;
    /// <summary>
    /// Reset to zero by ClearDeviceList; DeviceCount comes from the file's devicecount element, and
    /// ConnectedCount is raised once for each connected device during traversal.
    /// </summary>
    private uint mRescueTransfer;
    private uint mDeviceCount;
    private uint mConnectedCount;
    /// <summary>
    /// Set when any device read has driverinstall equal to 1; ClearDeviceList does not reset it, so
    /// it stays true across rebuilds.
    /// </summary>
    public bool HasDriverInstalled;
    /// <summary>
    /// Chooses whether the fixed VHD signature is passed to the native call as the source (restore)
    /// or as the target.
    /// </summary>
    private bool mIsVhdRestore;
    /// <summary>
    /// True only when the VHD name is the literal "Convert"; in that case mVhdName stays empty and
    /// the native call receives the current backup device's access string instead of a VHD name.
    /// </summary>
    private bool mDiskTypeConvert;

    /// <summary>
    /// Cleared at the start of each read or build, then set by PreserveBackupDeviceSettings to the
    /// signature of the last device found to be newly connected or newly listed.
    /// </summary>
    public string mNewDeviceSig = string.Empty;
    /// <summary>
    /// Model name of the most recently detected new device; ClearDeviceList does not clear this
    /// field or mDeviceJustRemoved.
    /// </summary>
    public string mDeviceJustAdded = string.Empty;
    /// <summary>
    /// Set by UpdateDeviceList when a device that was connected before is written back to the file
    /// as disconnected.
    /// </summary>
    public string mDeviceJustRemoved = string.Empty;
    /// <summary>
    /// Signatures (or device ids when the signature is all zeros) of file entries with no in-memory
    /// match, collected by PreserveBackupDeviceSettings; the next TraverseDeviceListXml marks those
    /// devices JustConnected. ClearDeviceList leaves it intact so it survives into that traversal.
    /// </summary>
    private List<string> mSignatureLookup = new List<string>();
    /// <summary>
    /// Main lookup, keyed by device signature or, for all-zero signatures, by access string; the
    /// indexer and the source, VHD and backup device properties read from it.
    /// </summary>
    private Dictionary<string, BackupDevice> mDeviceLookup = new Dictionary<string, BackupDevice>();
    /// <summary>
    /// Same devices keyed by the deviceid text of their XML node.
    /// </summary>
    public Dictionary<string, BackupDevice> mDeviceIdLookup = new Dictionary<string, BackupDevice>();
    /// <summary>
    /// Access strings of every device found in the file during PreserveBackupDeviceSettings;
    /// UpdateDeviceList skips these so it does not write a device back twice.
    /// </summary>
    private List<string> mConnectedIdLookup = new List<string>();
    /// <summary>
    /// Its first character is compared with device drive letters to find the VHD host, and a
    /// non-empty value sets bit 0x20 in the config settings passed to the native call.
    /// </summary>
    private string mVhdName = string.Empty;
    /// <summary>
    /// Passed to the native call as the target signature, and written by SetSelectedDevice into the
    /// signature element of each device it selects.
    /// </summary>
    private string mSelTargetSig = string.Empty;

    /// <summary>
    /// Drive letter lookup for translating backup job drive letters to device signature.
    /// DriveLetterLookup["SIGNATURE-x"] = "<drive letter>"
    /// </summary>
    public Dictionary<string, char> mDriveLetterLookup = new Dictionary<string, char>();

    /// <summary>
    /// Source signature for the device that is being imaged.
    /// </summary>
    public string mSrcSignature = string.Empty;

    /// <summary>
    /// Signature of the device that is to be restored and the location of a backup to restore.
    /// </summary>
    public string mVhdSignature = string.Empty;

    /// <summary>
    /// Backup device signature...the destination where the backup will be written
    /// </summary>
    public string mDstSignature = string.Empty;

    /// <summary>
    /// Drive letters for the backup device
    /// </summary>
    public string mDstLetters = string.Empty;

    /// <summary>
    /// Only reads the existing file; no native device enumeration takes place.
    /// </summary>
    public DeviceList(bool keepSelectedSource, Logging log)
    {
      mVhdName = string.Empty;
      ReadDeviceList(keepSelectedSource, log);
    }

    /// <summary>
    /// Chains to the full constructor with no VHD name and no restore, so buildNewList decides
    /// whether the native list is regenerated.
    /// </summary>
    public DeviceList(bool buildNewList, bool keepSelectedSource, Logging log) : this(buildNewList, keepSelectedSource, string.Empty, false, log)
    {
      mVhdName = string.Empty;
    }

    public DeviceList(bool buildNewList, bool keepSelectedSource, string vhdName, bool isVhdRestore, Logging log)
    {
      mIsVhdRestore = isVhdRestore;
      // The string "Convert" works as a mode switch instead of a file name.
      if (vhdName == "Convert")
      {
        mDiskTypeConvert = true;
      }
      else
      {
        mVhdName = vhdName;
      }
      BuildDeviceList(buildNewList, keepSelectedSource, log);
    }

    /// <summary>
    /// Clears all lookups, reads the file and, if no device matches the backup signature, writes
    /// the selection back by signature and reads the file again. The source device's boot status is
    /// then checked.
    /// </summary>
    public void ReadDeviceList(bool keepSelectedSource, Logging log)
    {
      mLog = log;
      mNewDeviceSig = string.Empty;
      string driveLetters = string.Empty;

      ClearDeviceList();
      TraverseDeviceListXml();
      // The re-read is needed because SetSelectedDevice only changes the file, not the lookups;
      // every node that does not match has its backup flag set to 0.
      if (mBackupDevice == null)
      {
        if (driveLetters.Length == 0)
        {
          SetSelectedDevice("signature", mDstSignature, "backup");
        }
        else
        {
          SetSelectedDevice("driveletters", driveLetters, "backup");
        }
        ClearDeviceList();
        TraverseDeviceListXml();
      }
      if (mSrcSignature != string.Empty)
      {
        // Only runs when traversal found a node flagged as source.
        mBackupConfig.CheckBootDriveStatus(mSrcSignature);
      }
    }

    /// <summary>
    /// When buildNewList is true, the first traversal loads the current selections and devices so
    /// they can be compared after the native call. ClearDeviceList is not called before it, so
    /// entries are added to whatever the lookups already hold. Duplicate keys are skipped and
    /// logged inside the traversal.
    /// </summary>
    public void BuildDeviceList(bool buildNewList, bool keepSelectedSource, Logging log)
    {
      try
      {
        mLog = log;
        mNewDeviceSig = string.Empty;
        string driveLetters = string.Empty;

        if (buildNewList)
        {
          TraverseDeviceListXml();
          if (mDstSignature != string.Empty)
          {
            // The previous backup target and its letters are kept, because ClearDeviceList later
            // empties mDstSignature.
            mSelTargetSig = mDstSignature;
            driveLetters = mDstLetters;
          }
          string sourceSignature = string.Empty;
          if (keepSelectedSource)
          {
            if (mSrcSignature != string.Empty)
            {
              sourceSignature = mSrcSignature;
            }
          }
          // A VHD name puts the fixed signature 0x12345678 on the source side for a restore and on
          // the target side otherwise; AddVhdDevice and SetVhdAsSource use the same literal.
          if (mVhdName != string.Empty)
          {
            if (mIsVhdRestore)
            {
              sourceSignature = "0x12345678";
            }
            else
            {
              mSelTargetSig = "0x12345678";
            }
          }
          uint configSettings = mVhdName == string.Empty ? mBackupConfig.ConfigSettings : mBackupConfig.ConfigSettings | 0x20;
          // The native call, the merge with the in-memory lookups and the ransomware merge all run
          // while this named instance is held.
          using (new SingleGlobalInstance("DeviceList", 3000))
          {
            uint driveTranslation;
            NativeMethods.GET_DEVICE_LIST(sourceSignature, mSelTargetSig, mDiskTypeConvert ? mBackupDevice.accessString : mVhdName, configSettings, out driveTranslation);
            // The translation value is stored only the first time, while the config still holds
            // zero; later builds only pass it along.
            if (mBackupConfig.SourceDriveTranslation == 0)
            {
              mBackupConfig.SourceDriveTranslation = driveTranslation;
              mLog.LogText("BuildDeviceList: Source drive translation = " + driveTranslation.ToString());
            }
            // This depends on the lookups from the first traversal and must run before
            // ClearDeviceList below empties them.
            PreserveBackupDeviceSettings();
            AddRansomwareProtectedDevices();
          }
        }
        // The lookups are rebuilt from the file as the previous steps left it.
        ClearDeviceList();
        TraverseDeviceListXml();
        if (mBackupDevice == null)
        {
          if (driveLetters.Length == 0)
          {
            SetSelectedDevice("signature", mDstSignature, "backup");
          }
          else
          {
            SetSelectedDevice("driveletters", driveLetters, "backup");
          }
          ClearDeviceList();
          TraverseDeviceListXml();
        }
        if (mSrcSignature != string.Empty)
        {
          mBackupConfig.CheckBootDriveStatus(mSrcSignature);
        }
        // In a normal (non-VHD) build, a backup device flagged as VHD is dropped:
        // RemoveSelectedDevice clears all backup flags in the file and deletes VHD physical-drive
        // entries.
        if (mVhdName == string.Empty)
        {
          if (mBackupDevice != null)
          {
            if (mBackupDevice.IsVhdDevice)
            {
              RemoveSelectedDevice();
            }
          }
        }
      }
      catch (Exception e)
      {
        // Any failure is logged with its stack trace and not rethrown, so callers keep whatever
        // partial state the lookups reached.
        mLog.LogError("BuildDeviceList: Exception error=" + e.StackTrace);
      }
    }

    /// <summary>
    /// Resets the lookups, counters and selected signatures. mSignatureLookup, mConnectedIdLookup,
    /// mVhdSignature, mVhdHost and HasDriverInstalled are left as they are.
    /// </summary>
    public void ClearDeviceList()
    {
      mDriveLetterLookup.Clear();
      mDeviceLookup.Clear();
      mDeviceIdLookup.Clear();
      DeviceCount = 0;
      ConnectedCount = 0;
      RescueTransfer = 0;
      mSrcSignature = string.Empty;
      mDstSignature = string.Empty;
      mDstLetters = string.Empty;
    }

    /// <summary>
    /// Returns null instead of throwing when the key is absent; the key is a signature, or an
    /// access string for devices whose signature was all zeros.
    /// </summary>
    public BackupDevice this[string accessString]
    {
      get
      {
        if (!mDeviceLookup.ContainsKey(accessString))
        {
          return null;
        }
        else
        {
          return mDeviceLookup[accessString];
        }
      }
    }

    /// <summary>
    /// Null when no node was flagged as source (mSrcSignature empty) or when that signature is not
    /// in the lookup.
    /// </summary>
    public BackupDevice mSourceDevice
    {
      get
      {
        if (!mDeviceLookup.ContainsKey(mSrcSignature))
        {
          return null;
        }
        else
        {
          return mDeviceLookup[mSrcSignature];
        }
      }
    }

    /// <summary>
    /// mVhdSignature is not cleared by ClearDeviceList, so this can still resolve to the last VHD
    /// seen if its key is present after a rebuild.
    /// </summary>
    public BackupDevice mVhdDevice
    {
      get
      {
        if (!mDeviceLookup.ContainsKey(mVhdSignature))
        {
          return null;
        }
        else
        {
          return mDeviceLookup[mVhdSignature];
        }
      }
    }

    /// <summary>
    /// Set during traversal to a connected device whose drive letters contain the first character
    /// of mVhdName, compared case-insensitively; e.g. a VHD name starting with "e" matches a device
    /// with letters "DE".
    /// </summary>
    public BackupDevice mVhdHost
    {
      get; set;
    }

    public BackupDevice mBackupDevice
    {
      get
      {
        if (!mDeviceLookup.ContainsKey(mDstSignature))
        {
          return null;
        }
        else
        {
          return mDeviceLookup[mDstSignature];
        }
      }
    }

    /// <summary>
    /// Yields values lazily from mDeviceLookup, so callers must not add or remove keys while
    /// iterating; PreserveBackupDeviceSettings only changes fields inside its loop.
    /// </summary>
    public IEnumerable GetDeviceListDevices()
    {
      foreach (KeyValuePair<string, BackupDevice> device in mDeviceLookup)
      {
        yield return device.Value;
      }
    }

    public bool IsBackupDeviceGpt
    {
      get
      {
        // A hyphen at index 8 marks a GUID-style signature such as "xxxxxxxx-xxxx-...", while
        // "0x"-style signatures have a hex digit there.
        return mBackupDevice != null && mBackupDevice.deviceSignature[8] == '-';
      }
    }

    public uint DeviceCount
    {
      get { return mDeviceCount; }
      set { mDeviceCount = value; }
    }

    public uint ConnectedCount
    {
      get { return mConnectedCount; }
      set { mConnectedCount = value; }
    }

    public uint RescueTransfer
    {
      get { return mRescueTransfer; }
      set { mRescueTransfer = value; }
    }

    /// <summary>
    /// Drive letter keys have the form "SIGNATURE-j", so the last two characters are cut off to get
    /// the device key, e.g. "0xAABBCCDD-1" gives "0xAABBCCDD". The first entry with the letter
    /// whose device is in the lookup wins; otherwise the result is null.
    /// </summary>
    public BackupDevice BackupDeviceFromDriveLetter(char letter)
    {
      if (mDriveLetterLookup.ContainsValue(letter))
      {
        foreach (KeyValuePair<string, char> driveLetter in mDriveLetterLookup)
        {
          if (driveLetter.Value == letter)
          {
            string deviceSig = driveLetter.Key.Substring(0, driveLetter.Key.Length - 2);
            if (this[deviceSig] != null)
            {
              return this[deviceSig];
            }
          }
        }
      }
      return null;
    }

    /// <summary>
    /// Rewrites the destination path of each item in non-cloud jobs from signature form into drive
    /// letter form, using mDriveLetterLookup. TraverseDeviceListXml must have filled that lookup
    /// first.
    /// </summary>
    public void ConvertBackupJobItemsFromStringsToLetters()
    {
      if (Logging.IsDetailedLogging)
      {
        foreach (KeyValuePair<string, char> driveLetter in mDriveLetterLookup)
        {
          mLog.LogText("ConvertBackupJobItemsFromStringsToLetters: " + driveLetter.Key + " = " + driveLetter.Value);
        }
      }
      foreach (BackupConfig.JobData job in mBackupConfig.GetBackupJobs())
      {
        if (!job.Schedule.IsCloudJob)
        {
          foreach (BackupConfig.ItemData item in mBackupConfig.GetBackupJobItems(job))
          {
            // Each item has its own try block, so a path too short for the Substring calls below
            // is logged and skipped, and the other items are still converted.
            try
            {
              // When the job target is the literal 0x87654321 and the path is a UNC path, it is
              // kept and only given a trailing backslash.
              if (job.targetSigniture == "0x87654321" && item.mDestPath.Substring(0, 2).Equals(@"\\"))
              {
                if (item.mDestPath[item.mDestPath.Length - 1] != '\\')
                {
                  item.mDestPath = item.mDestPath + "\\";
                }
                continue;
              }
              // Paths already in "X:\" form only get a trailing backslash.
              if (item.mDestPath.Substring(1, 2) == @":\")
              {
                if (item.mDestPath[item.mDestPath.Length - 1] != '\\')
                {
                  item.mDestPath = item.mDestPath + "\\";
                }
                continue;
              }

              string deviceSig = item.mDestPath;
              string remainingPath = item.mDestPath;
              // For a "\\?\" path the job's target signature becomes the lookup key instead of the
              // whole path.
              if (item.mDestPath.Substring(0, 4) == @"\\?\")
              {
                deviceSig = job.targetSigniture;
              }

              bool assignDrive = false;
              if (!mDriveLetterLookup.ContainsKey(deviceSig))
              {
                // Fallback key: everything before the first backslash that comes after index 4.
                // E.g. "0xAABBCCDD-1\Docs" gives key "0xAABBCCDD-1", and remainingPath
                // "BBCCDD-1\Docs".
                int nextSlash = item.mDestPath.Substring(4).IndexOf('\\') + 4;
                deviceSig = item.mDestPath.Substring(0, nextSlash);
                if (!mDriveLetterLookup.ContainsKey(deviceSig))
                {
                  continue;
                }
                remainingPath = item.mDestPath.Substring(4);
              }

              if (mDriveLetterLookup.ContainsKey(deviceSig))
              {
                // A key with no further path maps to the drive root; otherwise the text after the
                // first backslash is appended. E.g. letter 'E' with remainingPath "BBCCDD-1\Docs"
                // gives "E:\Docs\".
                if (remainingPath.IndexOf("\\") == -1)
                {
                  item.mDestPath = mDriveLetterLookup[item.mDestPath] + ":\\";
                }
                else
                {
                  string remainingString = remainingPath.Remove(0, remainingPath.IndexOf("\\") + 1);
                  item.mDestPath = (remainingString != string.Empty) ?
                    mDriveLetterLookup[deviceSig] + ":\\" + remainingString + "\\" :
                    mDriveLetterLookup[deviceSig] + ":\\";
                }
                // Only real letters count as a match; the placeholder characters that traversal
                // gives to blank letters ('!', '"', ...) fail this test.
                if (item.mDestPath[0] >= 'C' && item.mDestPath[0] <= 'Z' || item.mDestPath[0] >= 'c' && item.mDestPath[0] <= 'z')
                {
                  assignDrive = true;
                }
              }

              // Last resort while the backup device is connected: the digit after the first '-' in
              // the path indexes the backup device's letters. E.g. "...-1..." with letters "EF"
              // gives "F:\". A bad index is caught and logged.
              if (!assignDrive)
              {
                mLog.LogText("ConvertBackupJobItemsFromStringsToLetters: Can't find -> " + item.mDestPath);
                try
                {
                  if (mBackupDevice != null)
                  {
                    if (mBackupDevice.IsDeviceConnected)
                    {
                      int driveInt = Convert.ToInt32(item.mDestPath[item.mDestPath.IndexOf('-') + 1]) - 0x30;
                      item.mDestPath = mBackupDevice.driveLetters[driveInt] + ":\\";
                      mLog.LogText("ConvertBackupJobItemsFromStringsToLetters: Recovered -> " + item.mDestPath);
                    }
                  }
                }
                catch (Exception e)
                {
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
    }
    /// <summary>
    /// Turns a path on a mapped drive into its network form. E.g. "Z:\a\b" on a drive mapped to
    /// "\\host\share" becomes "\\host\share\a\b". Any other path, including a bare "Z:", is
    /// returned unchanged.
    /// </summary>
    public static string GetUNCPath(string originalPath)
    {
      StringBuilder sb = new StringBuilder(512);
      int size = sb.Capacity;
      // look for the {LETTER}: combination ...
      if (originalPath.Length > 2 && originalPath[1] == ':')
      {
        // take the drive letter ...
        char driveLetter = originalPath[0];
        // refers to a mapped drive
        if (driveLetter >= 'a' && driveLetter <= 'z' || driveLetter >= 'A' && driveLetter <= 'Z')
        {
          // WNetGetConnection writes the remote name for the "X:" device into sb; size is passed
          // by reference and starts at the builder's capacity of 512.
          int error = NativeMethods.WNetGetConnection(originalPath.Substring(0, 2), sb, ref size);
          // Besides success, two further result codes are accepted as long as sb holds a usable
          // name.
          if (error == 0x0 || error == 0x4B1 || error == 0x4B2)
          {
            DirectoryInfo dirInfo = new DirectoryInfo(originalPath);

            // the original path was not a directory, so the path must be rebuilt ...
            string path = Path.GetFullPath(originalPath).Substring(Path.GetPathRoot(originalPath).Length);

            // TrimEnd with an empty array removes trailing white space from the remote name.
            return Path.Combine(sb.ToString().TrimEnd(new char[0]), path);
          }
        }
      }
      return originalPath;
    }

    /// <summary>
    /// Parses the device-list file into the lookups and selected signatures. It walks devicecount
    /// sibling nodes starting at the first device element, so the count must match the device
    /// nodes. If there are fewer nodes, the null node throws and the exception is logged, but the
    /// devices read so far stay in the lookups. If the file is missing, the method returns and
    /// changes nothing.
    /// </summary>
    public void TraverseDeviceListXml()
    {
      bool modified = false;
      XmlDocument doc = null;
      XmlTextReader reader = null;
      using (new SingleGlobalInstance("DeviceList", 3000))
      {
        try
        {
          if (!File.Exists(Logging.GetDeviceListPath()))
          {
            return;
          }
          reader = new XmlTextReader(Logging.GetDeviceListPath());
          reader.WhitespaceHandling = WhitespaceHandling.None;
          reader.MoveToContent();

          doc = new XmlDocument();
          doc.Load(reader);

          XmlElement root = doc.DocumentElement;
          DeviceCount = Convert.ToUInt32(root["devicecount"].InnerXml);
          XmlNode node = root["device"];

          if (DeviceCount > 0)
          {
            for (int i = 0; i < DeviceCount; i++)
            {
              // Placeholder for blank drive letters, restarted for each device and raised once per
              // blank: '!', then '"', and so on.
              char assignDrive = '!';
              if (i != 0) node = node.NextSibling;
              BackupDevice device = new BackupDevice();
              device.accessString = node["deviceid"].InnerText;
              device.alternateString = node["alternateid"].InnerText;
              device.bitlockerString = node["schedulestring"].InnerText;
              device.devInterface = node["interface"].InnerText;
              device.capacity = node["capacitystr"].InnerText;
              device.deviceModel = node["model"].InnerText;
              device.firmwareRevision = node["firmwarerev"].InnerText;
              device.driveLetters = node["driveletters"].InnerText;
              // Capacity, sector size, used space, host capacity and type are read as hex; the
              // flag fields below are read as decimal.
              device.deviceCapacity = Convert.ToUInt64(node["capacity"].InnerText, 16);
              device.bytesPerSector = Convert.ToUInt32(node["bytespersector"].InnerText, 16);
              device.deviceUsedSpace = Convert.ToUInt64(node["usedspace"].InnerText, 16);
              device.vhdHostCapacity = Convert.ToUInt64(node["vhdhostcap"].InnerText, 16);
              device.deviceType = Convert.ToUInt32(node["type"].InnerText, 16);
              device.writeCaching = Convert.ToUInt32(node["writecache"].InnerText, 10);
              device.autoLaunch = Convert.ToUInt32(node["autolaunch"].InnerText, 10);
              device.disableDevice = Convert.ToUInt32(node["disabledevice"].InnerText, 10);
              device.driverInstalled = Convert.ToUInt32(node["driverinstall"].InnerText, 10);
              if (device.driverInstalled == 1)
              {
                HasDriverInstalled = true;
              }
              device.deviceSignature = node["signature"].InnerText;
              // An all-zero signature is replaced by the access string, so such devices still get
              // a distinct lookup key.
              if (device.deviceSignature.Equals("0x00000000"))
              {
                device.deviceSignature = device.accessString;
              }
              // Devices that PreserveBackupDeviceSettings found only in the file are marked
              // JustConnected here, and their file node is changed to 0x11 and saved in the
              // finally block.
              if (mSignatureLookup.Contains(device.accessString) || (device.deviceSignature != null && mSignatureLookup.Contains(device.deviceSignature)))
              {
                device.connectStatus = ConnectStatus.JustConnected;
                modified = true;
                node["connected"].InnerText = "0x" + 0x11.ToString("X2");
              }
              else
              {
                device.connectStatus = (ConnectStatus)Convert.ToUInt32(node["connected"].InnerText, 16);
              }
              if (device.IsDeviceConnected)
              {
                ConnectedCount++;
              }
              // The source and backup flags are exclusive on the device: the backup flag is read
              // only when the node is not the source. If several nodes are flagged, the last one
              // sets the selected signature.
              device.sourceDrive = (uint)(node["source"].InnerText.Equals("1") ? 1 : 0);
              if (device.sourceDrive == 1)
              {
                mSrcSignature = device.deviceSignature;
                // Also published through a static field on Shared.GetSpecialFolderPath, for use
                // outside this object.
                Shared.GetSpecialFolderPath.mSourceDriveLetters = device.driveLetters;
              }
              else
              {
                device.backupDrive = (uint)(node["backup"].InnerText.Equals("1") ? 1 : 0);
                if (device.backupDrive == 1)
                {
                  mDstSignature = device.deviceSignature;
                  mDstLetters = device.driveLetters;
                }
              }
              if (device.IsVhdDevice)
              {
                mVhdSignature = device.deviceSignature;
              }
              // Each letter at position j is registered under "SIGNATURE-j"; e.g. signature
              // "0xAABBCCDD" with letters "EF" adds "0xAABBCCDD-0"→'E' and "0xAABBCCDD-1"→'F'. A
              // letter already held by another entry is logged and skipped.
              for (int j = 0; j < device.driveLetters.Length; j++)
              {
                char letter = device.driveLetters[j];
                string sig = device.deviceSignature + "-" + j.ToString();
                if (mDriveLetterLookup.ContainsValue(letter))
                {
                  mLog.LogText("TraverseDeviceListXml: Duplicate drive letter=" + letter + " -> " + sig);
                }
                else
                {
                  if (letter == ' ')
                  {
                    letter = assignDrive++;
                  }
                  try
                  {
                    // Add throws on a repeated "SIGNATURE-j" key, e.g. when the same device
                    // appears twice; that case is ignored.
                    mDriveLetterLookup.Add(sig, letter);
                  }
                  catch (Exception)
                  { }
                }
              }
              try
              {
                string key = string.Empty;
                if (device.deviceSignature.Equals("0x00000000"))
                {
                  key = device.accessString;
                }
                else
                {
                  key = device.deviceSignature;
                }
                // The first device with a key wins. Both dictionaries are filled together; if the
                // device-id Add throws, the exception is logged and the device is left out of
                // mDeviceLookup as well.
                if (!mDeviceLookup.ContainsKey(key))
                {
                  mDeviceIdLookup.Add(node["deviceid"].InnerText, device);
                  mDeviceLookup.Add(key, device);
                }
                else
                {
                  mLog.LogText("TraverseDeviceListXml: Duplicate device=" + device.accessString);
                }
              }
              catch (Exception e)
              {
                mLog.LogText("TraverseDeviceListXml: Add exception error=" + e.Message);
                mLog.LogText("TraverseDeviceListXml: Add exception sigtr=" + device.deviceSignature);
                mLog.LogText("TraverseDeviceListXml: Add exception acess=" + device.accessString);
              }
              if (device.IsDeviceConnected && mVhdName != string.Empty)
              {
                if (device.driveLetters.ToLower().Contains(mVhdName.ToLower()[0].ToString()))
                {
                  mVhdHost = device;
                }
              }
            }
          }
        }
        catch (Exception e)
        {
          mLog.LogError("TraverseDeviceListXml: Exception Error=" + e.Message);
        }
        finally
        {
          if (reader != null)
          {
            reader.Close();
          }
          if (modified)
          {
            doc.Save(Logging.GetDeviceListPath());
          }
        }
      }
    }

    /// <summary>
    /// Adds a VHD entry to memory only and makes it the backup device; the file is not changed. Its
    /// driveLetters is never set, so mDstLetters takes that unset value. A second call throws on
    /// the duplicate key, and the exception is logged.
    /// </summary>
    public void AddVhdDevice(ulong vhdCapacity)
    {
      try
      {
        BackupDevice device = new BackupDevice();

        device.deviceCapacity = vhdCapacity;
        device.capacity = vhdCapacity.ToFileSize();
        device.devInterface = "VHD";
        device.deviceType = 0x10;
        device.deviceSignature = "0x12345678";
        device.backupDrive = 1;
        device.vhdHostCapacity = 0;
        mDstSignature = device.deviceSignature;
        mDstLetters = device.driveLetters;
        mDeviceLookup.Add(device.deviceSignature, device);
      }
      catch (Exception e)
      {
        mLog.LogError("AddVhdDevice: Exception Error=" + e.Message);
      }
    }

    /// <summary>
    /// In the file, makes the node with the fixed VHD signature the source and clears its backup
    /// flag, and clears the source flag on every other node; the in-memory lookups change only
    /// after the file is read again.
    /// </summary>
    public void SetVhdAsSource()
    {
      XmlDocument doc = null;
      try
      {
        using (new SingleGlobalInstance("DeviceList", 3000))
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
          doc.Save(Logging.GetDeviceListPath());
        }
      }
      catch (Exception e)
      {
        mLog.LogError("SetVhdAsSource: Exception Error=" + e.Message);
      }
    }

    /// <summary>
    /// Copies devices from the ransomware list into the device-list file when their deviceid is not
    /// already there, and fills in empty signatures for devices that are. It returns early unless
    /// both files exist.
    /// </summary>
    private void AddRansomwareProtectedDevices()
    {
      if (!File.Exists(Logging.GetDeviceListPath()) || !File.Exists(Logging.GetRansomwareDeviceListPath()))
      {
        return;
      }
      try
      {
        bool modified = false;
        using (new SingleGlobalInstance("DeviceList", 3000))
        {
          XmlDocument doc = new XmlDocument();
          doc.Load(Logging.GetDeviceListPath());

          XmlElement root = doc.DocumentElement;
          XmlNode deviceCount = root["devicecount"];
          int deviceCountInt = Convert.ToInt32(deviceCount.InnerText);
          using (new SingleGlobalInstance("RansomList", 3000))
          {
            XmlDocument devicesToAdd = new XmlDocument();
            devicesToAdd.Load(Logging.GetRansomwareDeviceListPath());

            for (XmlNode ransomwareProtectedDeviceNode = devicesToAdd.DocumentElement["device"]; ransomwareProtectedDeviceNode != null; ransomwareProtectedDeviceNode = ransomwareProtectedDeviceNode.NextSibling)
            {
              // Entries without a deviceid are skipped.
              if (!string.IsNullOrEmpty(ransomwareProtectedDeviceNode?["deviceid"]?.InnerText))
              {
                XmlNode node = root["device"];
                for (; node != null; node = node.NextSibling)
                {
                  if (node["deviceid"].InnerText == ransomwareProtectedDeviceNode["deviceid"].InnerText)
                  {
                    if (node["signature"].InnerText == string.Empty && ransomwareProtectedDeviceNode["signature"].InnerText != string.Empty)
                    {
                      node["signature"].InnerText = ransomwareProtectedDeviceNode["signature"].InnerText;
                      modified = true;
                    }
                  }
                  // The loop stops on the matching node, so node is null afterwards only when the
                  // device id was not found.
                  if (node["deviceid"].InnerText == ransomwareProtectedDeviceNode["deviceid"].InnerText)
                  {
                    break;
                  }
                }
                // New entries are added as not backup, not connected and disabled. These values
                // are changed on the ransomware document's nodes before they are copied, but that
                // document is never saved, so the ransomware file itself is left unchanged.
                if (node == null)
                {
                  deviceCountInt++;
                  modified = true;
                  XmlElement newDevice = doc.CreateElement(string.Empty, "device", string.Empty);
                  root.AppendChild(newDevice);
                  foreach (XmlNode deviceProperty in ransomwareProtectedDeviceNode)
                  {
                    if (deviceProperty.Name == "backup")
                    {
                      deviceProperty.InnerText = "0";
                    }
                    else if (deviceProperty.Name == "connected")
                    {
                      deviceProperty.InnerText = "0";
                    }
                    else if (deviceProperty.Name == "disabledevice")
                    {
                      deviceProperty.InnerText = "1";
                    }
                    newDevice.AppendChild(doc.ImportNode(deviceProperty, true));
                  }
                  mLog.LogText("AddRansomwareProtectedDevices: Device added=" + ransomwareProtectedDeviceNode["model"].InnerText);
                }
              }
            }
            // devicecount and the file are written only when something changed.
            if (modified)
            {
              deviceCount.InnerText = deviceCountInt.ToString();
              doc.Save(Logging.GetDeviceListPath());
            }
          }
        }
      }
      catch (Exception e)
      {
        mLog.LogError("AddRansomwareProtectedDevices: Exception Error=" + e.Message);
      }
    }

    /// <summary>
    /// Matches the devices read before a refresh against the entries in the file. Matched devices
    /// get a new connection state, and their autolaunch, schedulestring and vhdhostcap values from
    /// memory are written to the file. Unmatched file entries are recorded as new, and
    /// UpdateDeviceList then writes the in-memory devices missing from the file back as
    /// disconnected. Nothing happens if the lookups are empty or the config is set for cloning
    /// software.
    /// </summary>
    public void PreserveBackupDeviceSettings()
    {
      if (mDeviceLookup.Count > 0 && !mBackupConfig.ConfigCloningSoftware)
      {
        XmlDocument doc = null;
        bool modified = false;
        string cardAdded = string.Empty;
        foreach (BackupDevice device in GetDeviceListDevices())
        {
          // The previous status is saved in reserved, and bit 0 of it is tested later to tell
          // whether the device was connected before. Every device starts as NotConnected, so any
          // device not found in the file keeps that state.
          device.reserved = (uint)device.connectStatus;
          device.connectStatus = ConnectStatus.NotConnected;
        }
        try
        {
          doc = new XmlDocument();
          doc.Load(Logging.GetDeviceListPath());

          XmlNode node = doc.DocumentElement["device"];

          mSignatureLookup.Clear();
          mConnectedIdLookup.Clear();

          while (node != null)
          {
            string sig = node["signature"].InnerText;
            if (sig == "0x00000000")
            {
              sig = node["deviceid"].InnerText;
            }
            uint autoLaunch = Convert.ToUInt32(node["autolaunch"].InnerText);
            ulong vhdHostCapacity = Convert.ToUInt64(node["vhdhostcap"].InnerText, 16);
            // A device stored under its device id (because its signature was all zeros) that now
            // has a real signature is moved to the new key, and its signature field is updated.
            if (mDeviceLookup.ContainsKey(node["deviceid"].InnerText) && !node["deviceid"].InnerText.Equals(sig))
            {
              BackupDevice device = mDeviceLookup[node["deviceid"].InnerText];
              mDeviceLookup.Remove(node["deviceid"].InnerText);
              device.deviceSignature = sig;
              mDeviceLookup.Add(sig, device);
            }
            else if (mDeviceIdLookup.ContainsKey(node["signature"].InnerText))
            {
              BackupDevice device = mDeviceIdLookup[node["signature"].InnerText];
              if (device.deviceSignature != node["signature"].InnerText)
              {
                mDeviceLookup.Remove(device.deviceSignature);
              }
            }
            if (mDeviceLookup.ContainsKey(sig))
            {
              BackupDevice device = mDeviceLookup[sig];
              // Connected ("0x01") in the file but not connected before means newly attached: it
              // is marked JustConnected, the file value becomes 0x11, and it is recorded as the
              // newly added device.
              if (node["connected"].InnerText == "0x01" && (device.reserved & 1) != 1)
              {
                device.connectStatus = ConnectStatus.JustConnected;
                node["connected"].InnerText = "0x" + 0x11.ToString("X2");
                modified = true;
                mNewDeviceSig = device.deviceSignature;
                mDeviceJustAdded = device.deviceModel;
              }
              else
              {
                device.connectStatus = ConnectStatus.Connected;
              }
              // For these settings the in-memory values replace the ones in the file.
              if (autoLaunch != device.autoLaunch)
              {
                node["autolaunch"].InnerText = device.autoLaunch.ToString();
                modified = true;
              }
              if (!string.IsNullOrEmpty(device.bitlockerString))
              {
                node["schedulestring"].InnerText = device.bitlockerString;
                modified = true;
              }
              if (vhdHostCapacity != device.vhdHostCapacity)
              {
                node["vhdhostcap"].InnerText = "0x" + device.vhdHostCapacity.ToString("X16");
                modified = true;
              }
              mConnectedIdLookup.Add(device.accessString);
            }
            else
            {
              // Unmatched entries are remembered by signature (or device id) for the next
              // traversal. Only devices without the removable-media bit 0x10000 are reported as
              // just added. A VHD interface also records its drive letters for UpdateVhdLetters.
              if (node["signature"].InnerText.Equals("0x00000000"))
              {
                mSignatureLookup.Add(node["deviceid"].InnerText);
              }
              else
              {
                mSignatureLookup.Add(node["signature"].InnerText);
              }
              if (((Convert.ToUInt32(node["type"].InnerText, 16)) & 0x10000) != 0x10000)
              {
                mNewDeviceSig = sig;
                mDeviceJustAdded = node["model"].InnerText;
                if (node["interface"].InnerText == "VHD")
                {
                  cardAdded = node["driveletters"].InnerText;
                }
              }
              mConnectedIdLookup.Add(node["deviceid"].InnerText);
            }
            node = node.NextSibling;
          }
        }
        catch (Exception e)
        {
          mLog.LogError("PreserveBackupDeviceSettings: Exception Error=" + e.Message);
        }
        finally
        {
          if (modified)
          {
            doc.Save(Logging.GetDeviceListPath());
          }
        }
        // Runs after the save above because it reloads the file and appends to it.
        UpdateDeviceList();
        if (mVhdName != string.Empty && cardAdded != string.Empty)
        {
          UpdateVhdLetters(cardAdded);
        }
      }
    }

    /// <summary>
    /// Appends a child element named tagName to parent; when textContent is null the element is
    /// left empty.
    /// </summary>
    public static XmlNode AddElement(string tagName, string textContent, XmlNode parent)
    {
      XmlNode node = parent.OwnerDocument.CreateElement(tagName);
      parent.AppendChild(node);
      if (textContent != null)
      {
        XmlNode text = parent.OwnerDocument.CreateTextNode(textContent);
        node.AppendChild(text);
      }
      return node;
    }

    public void UpdateVhdLetters(string letters)
    {
      VhdList vhdList = new VhdList(mVhdName, false, mLog);
      vhdList.UpdateVhdDriveLetter(mVhdName, letters);
    }

    /// <summary>
    /// Sets child element item on the first node whose signature equals devId. If no node matches,
    /// nothing is saved; a missing item element throws, the exception is logged, and nothing is
    /// saved.
    /// </summary>
    public void UpdateDevice(string devId, string item, string value)
    {
      XmlDocument doc = null;
      bool modified = false;
      using (new SingleGlobalInstance("DeviceList", 3000))
      {
        try
        {
          doc = new XmlDocument();
          doc.Load(Logging.GetDeviceListPath());
          for (XmlNode node = doc.DocumentElement["device"]; node != null; node = node.NextSibling)
          {
            if (node["signature"].InnerText == devId)
            {
              node[item].InnerText = value;
              modified = true;
              break;
            }
          }
        }
        catch (Exception e)
        {
          mLog.LogError("UpdateDevice: Exception Error=" + e.Message);
        }
        finally
        {
          if (modified)
          {
            doc.Save(Logging.GetDeviceListPath());
          }
        }
      }
    }

    /// <summary>
    /// Appends a device node for each in-memory device that is still NotConnected, is not a VHD and
    /// was not seen in the file by PreserveBackupDeviceSettings. DeviceCount is reloaded from the
    /// file and raised by one for each node added.
    /// </summary>
    public void UpdateDeviceList()
    {
      XmlDocument doc = null;
      bool modified = false;
      using (new SingleGlobalInstance("DeviceList", 3000))
      {
        try
        {
          doc = new XmlDocument();
          doc.Load(Logging.GetDeviceListPath());

          XmlElement root = doc.DocumentElement;
          DeviceCount = Convert.ToUInt32(root["devicecount"].InnerXml);

          foreach (BackupDevice device in GetDeviceListDevices())
          {
            if (device.connectStatus == ConnectStatus.NotConnected)
            {
              if (!device.IsVhdDevice)
              {
                if (!mConnectedIdLookup.Contains(device.accessString))
                {
                  try
                  {
                    root["devicecount"].InnerText = (++DeviceCount).ToString();
                    XmlNode newNode = doc.CreateNode(XmlNodeType.Element, "device", null);

                    AddElement("deviceid", device.accessString, newNode);
                    AddElement("alternateid", device.alternateString, newNode);
                    AddElement("schedulestring", device.bitlockerString, newNode);
                    AddElement("interface", device.devInterface, newNode);
                    AddElement("capacitystr", device.capacity, newNode);
                    AddElement("model", device.deviceModel, newNode);
                    AddElement("firmwarerev", device.firmwareRevision, newNode);
                    AddElement("driveletters", device.driveLetters, newNode);
                    AddElement("signature", device.deviceSignature, newNode);
                    AddElement("usedspace", "0x" + device.deviceUsedSpace.ToString("X16"), newNode);
                    AddElement("bytespersector", "0x" + device.bytesPerSector.ToString("X8"), newNode);
                    AddElement("capacity", "0x" + device.deviceCapacity.ToString("X16"), newNode);
                    AddElement("vhdhostcap", "0x" + device.vhdHostCapacity.ToString("X16"), newNode);
                    if (device.IsRemovableMedia)
                    {
                      // Removable media get bit 0x80000 added, which IsRemovableMediaUnavailable
                      // reads.
                      AddElement("type", "0x" + (device.deviceType | 0x80000).ToString("X8"), newNode);
                    }
                    else
                    {
                      AddElement("type", "0x" + device.deviceType.ToString("X8"), newNode);
                    }
                    // The native result decides the stored state: 1 gives connected "0x01" and
                    // disabledevice "1". Otherwise the device gets 0x10 if bit 0 of its previous
                    // status was set, and its model is recorded as just removed; if not, it gets
                    // 0x00.
                    uint diskNumber = NativeMethods.DISABLE_HOST_DEVICE_ACCESS((uint)BackupConfig.UseOption.CheckSignature, string.Empty, device.alternateString);
                    device.connectStatus = (ConnectStatus)(diskNumber == 1 ? 1 : 0);
                    if (diskNumber == 1)
                    {
                      AddElement("connected", "0x01", newNode);
                    }
                    else if ((device.reserved & 1) == 1)
                    {
                      AddElement("connected", "0x" + 0x10.ToString("X2"), newNode);
                      mDeviceJustRemoved = device.deviceModel;
                    }
                    else
                    {
                      AddElement("connected", "0x" + 0x0.ToString("X2"), newNode);
                    }
                    AddElement("writecache", device.writeCaching.ToString(), newNode);
                    AddElement("autolaunch", device.autoLaunch.ToString(), newNode);
                    AddElement("disabledevice", diskNumber == 1 ? "1" : "0", newNode);
                    AddElement("driverinstall", device.driverInstalled.ToString(), newNode);
                    AddElement("backup", device.backupDrive.ToString(), newNode);
                    AddElement("source", "0", newNode);
                    root.AppendChild(newNode);
                    modified = true;
                  }
                  catch (Exception e)
                  {
                    mLog.LogError("UpdateDeviceList: Device exception Error=" + e.Message);
                  }
                }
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
          if (modified)
          {
            doc.Save(Logging.GetDeviceListPath());
          }
        }
      }
    }

    /// <summary>
    /// Clears every backup flag in the file and deletes nodes whose type is exactly 0x10 and whose
    /// device id contains "PHYSICALDRIVE". devicecount is rewritten to the number of remaining
    /// nodes only when something was deleted.
    /// </summary>
    public void RemoveSelectedDevice()
    {
      XmlDocument doc = null;
      bool modified = false;
      bool removeVhds = false;
      int count = 0;
      try
      {
        doc = new XmlDocument();
        doc.Load(Logging.GetDeviceListPath());
        XmlElement root = doc.DocumentElement;

        XmlNode node = root["device"];
        while (node != null)
        {
          if (node["backup"].InnerText == "1")
          {
            node["backup"].InnerText = "0";
            modified = true;
          }
          if (Convert.ToUInt32(node["type"].InnerText, 16) == 0x10 && node["deviceid"].InnerText.Contains("PHYSICALDRIVE"))
          {
            // The next sibling is saved before the removal, because a detached node no longer
            // points to its former siblings.
            XmlNode newNode = node.NextSibling;
            node.ParentNode.RemoveChild(node);
            node = newNode;
            removeVhds = true;
            modified = true;
          }
          else
          {
            count++;
            node = node.NextSibling;
          }
        }
        if (removeVhds)
        {
          root["devicecount"].InnerText = count.ToString();
        }
      }
      catch (Exception e)
      {
        mLog.LogError("UpdateDeviceList: Exception Error=" + e.Message);
      }
      finally
      {
        if (modified)
        {
          doc.Save(Logging.GetDeviceListPath());
        }
      }
    }

    /// <summary>
    /// For every node, sets child element type to "1" when child element id equals search and to
    /// "0" otherwise. On matching nodes the signature is also replaced by mSelTargetSig. The file
    /// is saved even when nothing matched, leaving every flag at "0".
    /// </summary>
    public void SetSelectedDevice(string id, string search, string type)
    {
      XmlDocument doc = null;
      using (new SingleGlobalInstance("DeviceList", 3000))
      {
        try
        {
          if (File.Exists(Logging.GetDeviceListPath()))
          {
            doc = new XmlDocument();
            doc.Load(Logging.GetDeviceListPath());
            for (XmlNode node = doc.DocumentElement["device"]; node != null; node = node.NextSibling)
            {
              if (node[id].InnerText == search)
              {
                node[type].InnerText = "1";
                if (node["signature"].InnerText != mSelTargetSig)
                {
                  node["signature"].InnerText = mSelTargetSig;
                }
              }
              else
              {
                node[type].InnerText = "0";
              }
            }
            doc.Save(Logging.GetDeviceListPath());
          }
        }
        catch (Exception e)
        {
          mLog.LogError("SetSelectedDevice: Exception Error=" + e.Message);
        }
      }
    }

    /// <summary>
    /// Finds the device by alternateid, sets its disabledevice flag, saves the file, and then
    /// copies the whole node into the ransomware list unless an entry with that alternateid is
    /// already there. The copy is made both when locking and when unlocking. If the ransomware file
    /// does not exist, it is created with a declaration and a devicelist root.
    /// </summary>
    public void SetProtectedDevice(string id, bool lockDevice)
    {
      XmlDocument doc = null;
      using (new SingleGlobalInstance("DeviceList", 3000))
      {
        try
        {
          if (File.Exists(Logging.GetDeviceListPath()))
          {
            doc = new XmlDocument();
            doc.Load(Logging.GetDeviceListPath());
            XmlNode node = doc.DocumentElement["device"];
            for (; node != null; node = node.NextSibling)
            {
              if (node["alternateid"].InnerText == id)
              {
                break;
              }
            }
            // An unknown id is logged and the file is left unsaved.
            if (node == null)
            {
              mLog.LogError("SetProtectedDevice: Unable to find protected device: " + id);
              return;
            }
            node["disabledevice"].InnerText = lockDevice ? "1" : "0";
            doc.Save(Logging.GetDeviceListPath());
            mLog.LogText("SetProtectedDevice: " + node["model"].InnerText + (lockDevice ? " Locked" : " Unlocked"));
            try
            {
              using (new SingleGlobalInstance("RansomList", 3000))
              {
                XmlDocument docRansom = new XmlDocument();
                XmlElement newDevice = null;
                if (!File.Exists(Logging.GetRansomwareDeviceListPath()))
                {
                  XmlDeclaration declaration = docRansom.CreateXmlDeclaration("1.0", "UTF-8", null);
                  XmlElement root = docRansom.DocumentElement;
                  docRansom.InsertBefore(declaration, root);
                  XmlElement top = docRansom.CreateElement(string.Empty, "devicelist", string.Empty);
                  docRansom.AppendChild(top);
                  newDevice = docRansom.CreateElement(string.Empty, "device", string.Empty);
                  top.AppendChild(newDevice);
                }
                else
                {
                  docRansom.Load(Logging.GetRansomwareDeviceListPath());

                  XmlElement root = docRansom.DocumentElement;
                  for (XmlNode rnode = root["device"]; rnode != null; rnode = rnode.NextSibling)
                  {
                    if (rnode["alternateid"].InnerText == id)
                    {
                      // The device is already listed, so the ransomware file is not written again.
                      return;
                    }
                  }
                  newDevice = docRansom.CreateElement(string.Empty, "device", string.Empty);
                  root.AppendChild(newDevice);
                }
                // The copy includes the disabledevice value that was just updated.
                foreach (XmlNode deviceProperty in node)
                {
                  newDevice.AppendChild(docRansom.ImportNode(deviceProperty, true));
                }
                docRansom.Save(Logging.GetRansomwareDeviceListPath());
              }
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

    /// <summary>
    /// Turns a device interface path into an instance id: it cuts off from the last "#{", removes
    /// "\\?\" and replaces '#' with '\'. E.g. "\\?\USB#VID_1234#5678#{guid}" becomes
    /// "USB\VID_1234\5678".
    /// </summary>
    public static string ConvertDeviceInstanceId(string deviceId)
    {
      return (deviceId.LastIndexOf(@"#{") != -1 ? deviceId.Substring(0, deviceId.LastIndexOf(@"#{")) : deviceId).Replace(@"\\?\", "").Replace('#', '\\');
    }

    /// <summary>
    /// Sequential layout with Unicode characters and packing 1, with strings stored inline at fixed
    /// sizes (256 or 32 characters), so field order and sizes set the marshaled layout and must not
    /// be changed casually.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
    public class BackupDevice
    {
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
      public ConnectStatus connectStatus;
      public ulong deviceCapacity;
      public ulong deviceUsedSpace;
      public ulong vhdHostCapacity;
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
      public string deviceSignature;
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
      /// PreserveBackupDeviceSettings stores the previous connection status here; bit 0 is tested
      /// later to tell whether the device was connected before.
      /// </summary>
      public uint reserved;

      public bool IsUsbDevice
      {
        // Each Is... flag below tests one bit of deviceType: 0x02 USB, 0x10 VHD, 0x04 SD, 0x10000
        // removable, 0x80000 removable media unavailable.
        get { return (deviceType & 0x02) == 0x02; }
      }

      public bool IsVhdDevice
      {
        get { return (deviceType & 0x10) == 0x10; }
      }

      public bool IsSdDevice
      {
        get { return (deviceType & 0x04) == 0x04; }
      }

      public bool IsRemovableMedia
      {
        get { return (deviceType & 0x10000) == 0x10000; }
      }

      public bool IsRemovableMediaUnavailable
      {
        get { return (deviceType & 0x80000) == 0x80000; }
      }

      public bool IsDeviceConnected
      {
        // Requires every bit of ConnectStatus.Connected to be set in connectStatus.
        get { return (connectStatus & ConnectStatus.Connected) == ConnectStatus.Connected; }
      }

      public bool IsGptDevice
      {
        // Same hyphen-at-index-8 test as IsBackupDeviceGpt; it needs a signature of at least nine
        // characters.
        get { return deviceSignature[8] == '-'; }
      }

      public bool IsDriverInstalled
      {
        get { return driverInstalled == 1; }
      }
    }
  }
}
