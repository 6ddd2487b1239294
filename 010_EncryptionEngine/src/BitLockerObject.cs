/*
 * Manages BitLocker on the volumes of a backup device through the WMI classes Win32_Tpm and
 * Win32_EncryptableVolume. It checks support, encrypts, locks and unlocks, toggles auto-unlock,
 * reports status, changes the passphrase and saves recovery passwords. Most volume methods
 * uppercase a drive-letter string, skip letters whose root holds a Boot\BCD store, re-run the
 * volume query for each letter, and bind a ManagementObject to the matched volume by DeviceID
 * before calling its methods. Outcomes come back as return values and as flags on the shared
 * BackupConfig singleton. WMI errors are logged and caught per volume, so later letters are still
 * processed.
 */
using System;
using System.Text;
using System.IO;
using System.Management;
using System.Text.RegularExpressions;

using BackupUtilities;

using File = Alphaleonis.Win32.Filesystem.File;

namespace EncryptionEngine
{
    /// <summary>
    /// Holds no instance state: the logger and the BackupConfig flags it reads and writes are
    /// static, so every instance sees the same values. The methods that strip spaces treat each
    /// remaining character as one drive letter. For example "e f" becomes "EF", and E: and F: are
    /// handled in that order.
    /// </summary>
    public class BitLockerObject
    {
        /// <summary>
        /// Shared by every instance. Each method logs its WMI outcomes here, prefixed with the
        /// method name.
        /// </summary>
        private static Logging mLog = new Logging(Logging.LogFile.EncryptionEngine);
        /// <summary>
        /// Singleton used as shared state. GetStatus reads BitLockerNotChecked and ConfigWinPE and
        /// sets the support flags. Encryption sets BitLockerEnabled, and locking and unlocking set
        /// or clear BitLockerLocked.
        /// </summary>
        private static BackupConfig mBackupConfig = BackupConfig.Instance;

        /// <summary>
        /// Records its findings in BackupConfig instead of returning them. BitLockerSupported is
        /// set only when the system is not WinPE and the edition check passes. The TPM probe result
        /// is stored in BitLockerTpmSupport, but it does not decide whether BitLocker counts as
        /// supported.
        /// </summary>
        public void
            GetStatus()
        {
            // Once BitLockerNotChecked is false, the call does nothing, so flags set by an earlier
            // run keep their values.
            if (mBackupConfig.BitLockerNotChecked == false)
            {
                return;
            }

            // WinPE returns before both the TPM probe and the edition check, so
            // BitLockerTpmSupport and BitLockerSupported are left as they were.
            if (mBackupConfig.ConfigWinPE)
            {
                mBackupConfig.BitLockerNotSupported = true;
                mLog.LogError("GetStatus: BitLocker Not Supported in WinPE!");
                return;
            }
            else
            {
                // The probe runs before the edition check, so BitLockerTpmSupport is stored even
                // when the next check then marks BitLocker unsupported.
                mBackupConfig.BitLockerTpmSupport = IsTpmConnected(); // TPM PASS
            }

            // A non-Pro edition ends the check with BitLockerNotSupported set and
            // BitLockerSupported left untouched.
            if (!OSVersionInfo.IsProVersion)
            {
                mBackupConfig.BitLockerNotSupported = true;
                mLog.LogError("GetStatus: Unsupported OS for BitLocker!");
                return;
            }

            mBackupConfig.BitLockerSupported = true;
        }

        /// <summary>
        /// Returns true only when a Win32_Tpm instance exists and its IsActivated method returns
        /// status 0. No instance, a nonzero status, or any exception from the WMI calls gives
        /// false. An exception's message is logged and not rethrown.
        /// </summary>
        private bool
            IsTpmConnected()
        {
            bool TPMPresent = false;
            try
            {
                uint returnValue = 0;
                object[] paramList = null; // Method parameters

                // Object to access WMI Win32_Tpm
                ManagementClass wmi = new ManagementClass("/root/CIMv2/Security/MicrosoftTpm:Win32_Tpm");

                // Only the first instance returned is used; any further Win32_Tpm instances are
                // ignored.
                ManagementObjectCollection wmiCollection = wmi.GetInstances();
                ManagementObject classInstance = null;
                ManagementObjectCollection.ManagementObjectEnumerator wmiEnumerator = wmiCollection.GetEnumerator();
                // An empty collection leaves classInstance null, which leads to the not-present
                // branch below.
                if (wmiEnumerator.MoveNext() == false)
                {
                    mLog.LogError("ConnectTPMProv: MoveNext failed");
                }
                else
                {
                    classInstance = (ManagementObject)wmiEnumerator.Current;
                }

                if (classInstance != null)
                {
                    mLog.LogText("IsTpmConnected: ConnectTPMProv: TPM Present=true");

                    // Create an object array containing the parameters specified by the method
                    paramList = new Object[1];
                    // Pass the argument too the insptance method
                    paramList[0] = false;

                    // calls the instance method
                    returnValue = (uint)classInstance.InvokeMethod("IsActivated", paramList);

                    // The result depends only on the method's return code. The argument slot
                    // paramList[0] is not read after the call.
                    if (returnValue != 0)
                    {
                        Console.WriteLine("The WMI method call {0} returned error status {1}", "IsActivated", returnValue);
                        mLog.LogError("ConnectTPMProv: TPM Active=false");
                    }
                    else
                    {
                        TPMPresent = true;
                        Console.WriteLine("TPM Status: {0}", returnValue);
                        mLog.LogText("ConnectTPMProv: TPM Active=true");
                    }
                }
                else
                {
                    mLog.LogError("IsTpmConnected: ConnectTPMProv: TPM Present=false");
                }
            }
            catch (Exception Ex)
            {
                mLog.LogError("IsTpmConnected: Exception error=" + Ex.Message);
            }

            return TPMPresent;
        }

        /// <summary>
        /// Encrypts each listed volume whose protection is off. It first adds a passphrase
        /// protector when encPass is non-empty, and a numerical-password protector when encNumPath
        /// is non-empty; that password is appended to a recovery file. Volumes that are already
        /// protected are only logged. Returns true if any recovery password was written or any
        /// Encrypt call succeeded. It returns false when fewer than two encryptable volumes exist
        /// or when neither of those happened. The synchronous flag affects only the EncryptionFlags
        /// set on Windows 8 and 10.
        /// </summary>
        public bool
            EncryptBackupDeviceVolumes(
            PipeServer servicePipe,
            string driveLetters,
            string encPass,
            string encNumPath,
            uint encLevel,
            bool encAutoUnlock,
            bool synchronous)
        {
            bool NumberPasswordCreated = false;

            // Each Get() on the searcher re-executes this query, so the count below and every
            // per-letter loop see the volume list as it is at that moment.
            var query = new ObjectQuery(@"SELECT * FROM Win32_EncryptableVolume");
            var encryptableVolumes = new ManagementObjectSearcher(@"root\cimv2\Security\MicrosoftVolumeEncryption", query.QueryString);
            int volumeCount = encryptableVolumes.Get().Count;

            mLog.LogText("EncryptBackupDeviceVolumes: Backup device volume count=" + volumeCount);

            // The count covers every encryptable volume on the system, not only the listed
            // letters. A machine with a single encryptable volume therefore returns false before
            // any letter is examined.
            if( volumeCount < 2)
            {
                mLog.LogError("EncryptBackupDeviceVolumes: Error-> Backup device volume count < 2");
                return false;      
            }

            // Uppercasing lets each letter match the uppercased first character of DriveLetter
            // below. Removing spaces lets callers separate letters, so "e f" gives "EF".
            string validDriveLetters = driveLetters.ToUpper().Replace(" ", string.Empty);
            for (int i = 0; i < validDriveLetters.Length; i++)
            {
                char driveLetter = validDriveLetters[i];
                // Invalid letters are skipped without logging. The BCD checks below run only for
                // letters that pass.
                if (BackupUtil.ValidDriveLetter(driveLetter))
                {
                    // A volume with a boot configuration store in either the Boot or the EFI
                    // location is treated as a boot volume and is never encrypted here.
                    if (File.Exists(driveLetter.ToString() + ":\\Boot\\BCD")
                        || File.Exists(driveLetter.ToString() + ":\\EFI\\Microsoft\\Boot\\BCD"))
                    {
                        mLog.LogError("EncryptBackupDeviceVolumes: BCD found, Skipping encryption for: " + driveLetter.ToString() + ":");
                        continue;
                    }

                    // Only the first volume whose DriveLetter starts with this letter is handled,
                    // because every path through a match that does not throw ends in a break. An
                    // exception is caught inside the loop, which then moves on to the next volume.
                    foreach (ManagementObject encryptableVolume in encryptableVolumes.Get())
                    {
                        try
                        {
                            if ((encryptableVolume["DriveLetter"] != null) &&
                                (encryptableVolume["DriveLetter"].ToString().ToUpper()[0] == driveLetter))
                            {
                                // Each slot starts as "Unknown", so a missing WMI property leaves
                                // that text. Index 0 holds the protection status, 1 the conversion
                                // status and 2 the encryption percentage.
                                string[] statusArray = new string[3];
                                statusArray[0] = "Unknown";
                                statusArray[1] = "Unknown";
                                statusArray[2] = "Unknown";

                                // Binds to this volume by its DeviceID key so that methods can be
                                // invoked on it. The searcher's object is still used to obtain
                                // method parameter objects.
                                ManagementObject classInstance = new ManagementObject(
                                    @"root\cimv2\Security\MicrosoftVolumeEncryption",
                                    "Win32_EncryptableVolume.DeviceID='" + encryptableVolume["DeviceID"] + "'",
                                    null);

                                // Both status queries run before anything changes, so the log line
                                // shows the state as it was before encryption.
                                ManagementBaseObject outParams = classInstance.InvokeMethod("GetProtectionStatus", null, null);
                                ManagementBaseObject outConversionParams = classInstance.InvokeMethod("GetConversionStatus", null, null);

                                if (outParams["ProtectionStatus"] != null)
                                    statusArray[0] = outParams["ProtectionStatus"].ToString();

                                if (outConversionParams["ConversionStatus"] != null)
                                    statusArray[1] = outConversionParams["ConversionStatus"].ToString();

                                if (outConversionParams["EncryptionPercentage"] != null)
                                    statusArray[2] = outConversionParams["EncryptionPercentage"].ToString();

                                // Protection codes 0, 1 and 2 become text, and any other value,
                                // including "Unknown", passes through unchanged. The decision to
                                // encrypt below compares against the mapped text for code 0.
                                string status = statusArray[0];
                                if (status == "0") status = "BitLocker protection off";
                                else if (status == "1") status = "BitLocker Protection on (unlocked)";
                                else if (status == "2") status = "BitLocker Protection on (locked)";

                                // Conversion codes 0 to 5 become text with a leading comma for the
                                // log line. Any other value, including "Unknown", becomes ",
                                // Volume Locked". The mapped text is kept and becomes the starting
                                // value of the progress loop further down.
                                string conversionStatus = statusArray[1];
                                if (conversionStatus == "0") conversionStatus = ", Fully Decrypted";
                                else if (conversionStatus == "1") conversionStatus = ", Fully Encrypted";
                                else if (conversionStatus == "2") conversionStatus = ", Encryption In Progress";
                                else if (conversionStatus == "3") conversionStatus = ", Decryption In Progress";
                                else if (conversionStatus == "4") conversionStatus = ", Encryption Paused";
                                else if (conversionStatus == "5") conversionStatus = ", Decryption Paused";
                                else conversionStatus = ", Volume Locked";

                                string percentageStatus = string.Empty;
                                // The percentage is shown only for codes 2 to 5, the in-progress
                                // and paused states. For example, code 2 with EncryptionPercentage
                                // 37 logs ", Encryption In Progress, 37% encrypted". If
                                // ConversionStatus was absent, Convert.ToUInt32("Unknown") throws,
                                // and the catch below logs it and moves to the next volume.
                                if ((Convert.ToUInt32(statusArray[1]) > 1) && (Convert.ToUInt32(statusArray[1]) <= 5))
                                {
                                    percentageStatus = ", " + statusArray[2] + "% encrypted";
                                }

                                mLog.LogText("EncryptBackupDeviceVolumes: " + driveLetter.ToString() + ": " +
                                    status + conversionStatus + percentageStatus + ", " + encryptableVolume["DeviceID"]);

                                // Only volumes with protection off are changed. Volumes reporting
                                // 1 or 2 are just logged, and the break below then ends the search
                                // for this letter.
                                if (status == "BitLocker protection off")
                                {
                                    // A failed passphrase protector ends this letter through break
                                    // before any encryption starts, so that volume stays
                                    // unencrypted.
                                    if (encPass != string.Empty)
                                    {
                                        ManagementBaseObject keyParams = encryptableVolume.GetMethodParameters("ProtectKeyWithPassphrase");
                                        keyParams["FriendlyName"] = "Recovery Protection";
                                        keyParams["Passphrase"] = encPass;

                                        // The call goes to the bound classInstance, while the
                                        // parameter object comes from the searcher's copy of the
                                        // same volume.
                                        ManagementBaseObject outKeyParams = classInstance.InvokeMethod("ProtectKeyWithPassphrase", keyParams, null);
                                        if (Convert.ToUInt64(outKeyParams["returnValue"].ToString()) != 0)
                                        {
                                            mLog.LogError("EncryptBackupDeviceVolumes: ProtectKeyWithPassphrase error=" + outKeyParams["returnValue"]);
                                            break;
                                        }
                                        else
                                        {
                                            mLog.LogError("EncryptBackupDeviceVolumes: ProtectKeyWithPassphrase succeeded");
                                        }
                                    }

                                    // encNumPath both switches numerical-password creation on and
                                    // names the folder of the recovery file. The new protector's
                                    // ID is passed to GetKeyProtectorNumericalPassword to read
                                    // back the generated password.
                                    if (encNumPath != string.Empty)
                                    {
                                        ManagementBaseObject keyParams =
                                            encryptableVolume.GetMethodParameters("ProtectKeyWithNumericalPassword");
                                        keyParams["FriendlyName"] = "Recovery Protection";

                                        ManagementBaseObject outKeyParams =
                                            classInstance.InvokeMethod("ProtectKeyWithNumericalPassword", keyParams, null);
                                        if (Convert.ToUInt64(outKeyParams["returnValue"].ToString()) != 0)
                                        {
                                            mLog.LogError("CreateNumericPassword: ProtectKeyWithPassphrase error=" + outKeyParams["returnValue"]);
                                            // As with the passphrase, a failure here ends this
                                            // letter before Encrypt, and any passphrase protector
                                            // added above stays on the volume.
                                            break;
                                        }
                                        else
                                        {
                                            mLog.LogError("CreateNumericPassword: ProtectKeyWithNumericalPassword succeeded");
                                            ManagementBaseObject numKeyParams = encryptableVolume.GetMethodParameters("GetKeyProtectorNumericalPassword");
                                            numKeyParams["VolumeKeyProtectorID"] = outKeyParams["VolumeKeyProtectorID"];

                                            ManagementBaseObject outNumKeyParams = classInstance.InvokeMethod("GetKeyProtectorNumericalPassword", numKeyParams, null);
                                            if (Convert.ToUInt64(outNumKeyParams["returnValue"].ToString()) != 0)
                                            {
                                                mLog.LogError("CreateNumericPassword: GetKeyProtectorNumericalPassword error=" + outKeyParams["returnValue"]);
                                            }
                                            else
                                            {
                                                mLog.LogError("CreateNumericPassword: GetKeyProtectorNumericalPassword succeeded");

                                                // AppendText creates the file when it is absent and
                                                // appends otherwise. Each success adds a line such
                                                // as "E: -> " followed by the password, and earlier
                                                // lines are kept.
                                                using (StreamWriter file = File.AppendText(encNumPath + "\\BitLocker Recovery Key.txt"))
                                                {
                                                    file.WriteLine(driveLetter.ToString() + ": -> " + outNumKeyParams["NumericalPassword"]);
                                                }

                                                // Set as soon as the password is on disk, before
                                                // encryption itself has started.
                                                NumberPasswordCreated = true;
                                            }
                                        }
                                    }

                                    ManagementBaseObject inParams = encryptableVolume.GetMethodParameters("Encrypt");
                                    // Before Windows 10 encLevel (3 AES 128, 4 AES 256) is passed
                                    // through unchanged. On Windows 10 it is mapped to XTS-AES: 3
                                    // gives 6, and any other value gives 7.
                                    if (!OSVersionInfo.IsWin10)
                                    {
                                        inParams["EncryptionMethod"] = encLevel;
                                    }
                                    else
                                    {
                                        inParams["EncryptionMethod"] = (encLevel == 3) ? 6 : 7; // XTS-AES 128 : XTS-AES 256 (Win10)
                                    }

                                    // EncryptionFlags is set only when IsWin8 or IsWin10 is true.
                                    // Synchronous adds the 0x00010000 bit to 0x00000001. Other
                                    // systems leave the parameter at its default.
                                    if (OSVersionInfo.IsWin8 || OSVersionInfo.IsWin10)
                                    {
                                        inParams["EncryptionFlags"] = synchronous ? 0x00010001 : 0x00000001;
                                        mLog.LogError("EncryptBackupDeviceVolumes: Windows 8 EncryptionFlags set");
                                    }

                                    ManagementBaseObject outParams2 = classInstance.InvokeMethod("Encrypt", inParams, null);
                                    // On failure, every key protector of the volume is removed,
                                    // including any passphrase or numerical password added above,
                                    // and the break ends this letter. A recovery line already
                                    // appended to the file stays there.
                                    if (Convert.ToUInt64(outParams2["returnValue"].ToString()) != 0)
                                    {
                                        mLog.LogError("EncryptBackupDeviceVolumes: Encrypt error=" + outParams2["returnValue"]);

                                        // Fail(cleanup) -> remove all KeyProtectors
                                       classInstance.InvokeMethod("DeleteKeyProtectors", null, null);

                                       // Only BitLockerSupported is touched on this path;
                                       // BitLockerEnabled is left as it was.
                                       mBackupConfig.BitLockerSupported = true;

                                       break; // We are done
                                    }
                                    else
                                    {
                                        // When IsWin8 is false, the method blocks here, polling
                                        // the conversion status until it reads fully encrypted or
                                        // encryption paused.
                                        if (OSVersionInfo.IsWin8 == false) // Win 7 and older does not return asynchronous
                                        {
                                            // A single message object is reused for every progress
                                            // report; only its fields change on each poll.
                                            PipeServer.MessageStruct message = new PipeServer.MessageStruct();
                                            // On entry conversionStatus still holds the mapped
                                            // text (for example ", Fully Decrypted"), not "1", so
                                            // the loop always polls at least once. It ends when
                                            // GetConversionStatus reports "1" or "4" (paused), or
                                            // when a call throws and the catch below ends the wait.
                                            while (conversionStatus != "1" && conversionStatus != "4")
                                            {
                                                outConversionParams = classInstance.InvokeMethod("GetConversionStatus", null, null);
                                                if (outConversionParams["ConversionStatus"] != null)
                                                    statusArray[1] = outConversionParams["ConversionStatus"].ToString();

                                                if (outConversionParams["EncryptionPercentage"] != null)
                                                    statusArray[2] = outConversionParams["EncryptionPercentage"].ToString();

                                                // From here on the raw code replaces the mapped
                                                // text, so the loop condition compares numeric
                                                // codes.
                                                conversionStatus = statusArray[1]; // Update status
                                                message.id = PipeServer.MessageFlag.EncryptProgress;

                                                // The percentage goes out as text, either the latest
                                                // value WMI reported or "Unknown" if it never
                                                // supplied one.
                                                message.message = statusArray[2];
                                                servicePipe.SendMessage(message);
                                                mLog.LogText("SendMessage=EncryptProgress");

                                                // Each poll waits 15 seconds, so progress arrives at
                                                // that interval and the call can last as long as the
                                                // whole encryption.
                                                System.Threading.Thread.Sleep(15000);
                                            }
                                        }

                                        // Success is recorded whether or not polling ran. Setting
                                        // NumberPasswordCreated here makes the return value true
                                        // for any successful Encrypt, even when no recovery
                                        // password was made.
                                        mBackupConfig.BitLockerEnabled = true;
                                        NumberPasswordCreated = true;
                                        mLog.LogText("EncryptBackupDeviceVolumes: Encrypt succeeded");

                                        // Auto-unlock is attempted only after a successful
                                        // Encrypt, and its outcome does not affect the return
                                        // value.
                                        if (encAutoUnlock == true)
                                        {
                                            Int_ToggleAutoUnlock(encryptableVolume, classInstance, true);
                                        }
                                    }
                                }

                                // Reached for every matched volume that did not throw, whether
                                // protected or not, so at most one volume per letter is processed.
                                break;
                            }
                        }
                        catch (Exception Ex)
                        {
                            // A WMI or conversion error is only logged. The foreach then continues
                            // with the remaining volumes, and those match only if they share the
                            // letter.
                            mLog.LogError("EncryptBackupDeviceVolumes: Exception error=" + Ex.Message);
                        }
                    }
                }
            }

            // Reports only the flag, not which letters succeeded. Callers that need per-drive
            // results must query the status separately.
            return NumberPasswordCreated;
        }

        /// <summary>
        /// Locks each listed volume that is encrypted, being encrypted or paused, and not already
        /// locked. ForceDismount is set so the lock is forced through a dismount. Returns true and
        /// sets BitLockerLocked if at least one Lock call succeeded.
        /// </summary>
        public bool
            LockBackupDeviceVolumes(
            string driveLetters)
        {
            bool Locked = false;

            var query = new ObjectQuery(@"SELECT * FROM Win32_EncryptableVolume");
            var encryptableVolumes = new ManagementObjectSearcher(@"root\cimv2\Security\MicrosoftVolumeEncryption", query.QueryString);

            string validDriveLetters = driveLetters.ToUpper().Replace(" ", string.Empty);
            for (int i = 0; i < validDriveLetters.Length; i++)
            {
                char driveLetter = validDriveLetters[i];
                // Only the Boot\BCD location is checked here, and the check runs before letter
                // validation.
                if (File.Exists(driveLetter.ToString() + ":\\Boot\\BCD"))
                {
                    mLog.LogError("LockBackupDeviceVolumes: BCD found, Skipping encryption for: " + driveLetter.ToString() + ":");
                    continue;
                }

                if (BackupUtil.ValidDriveLetter(driveLetter))
                {

                    foreach (ManagementObject encryptableVolume in encryptableVolumes.Get())
                    {
                        try
                        {
                            if ((encryptableVolume["DriveLetter"] != null) &&
                                (encryptableVolume["DriveLetter"].ToString().ToUpper()[0] == driveLetter))
                            {
                                ManagementObject classInstance = new ManagementObject(
                                        @"root\cimv2\Security\MicrosoftVolumeEncryption",
                                        "Win32_EncryptableVolume.DeviceID='" + encryptableVolume["DeviceID"] + "'",
                                        null);

                                ManagementBaseObject outParams = classInstance.InvokeMethod("GetProtectionStatus", null, null);
                                ManagementBaseObject outConversionParams = classInstance.InvokeMethod("GetConversionStatus", null, null);

                                // A missing property becomes "Unknown", which fails every
                                // comparison in the condition below.
                                string volumeStatus = outParams["ProtectionStatus"] == null ? "Unknown" : outParams["ProtectionStatus"].ToString();
                                string conversionStatus = outConversionParams["ConversionStatus"] == null ? "Unknown" : outConversionParams["ConversionStatus"].ToString();
                                
                                // A volume is lockable when it is not already locked and its
                                // conversion status is 1, 2 or 4 (fully encrypted, encryption in
                                // progress or encryption paused, in the mapping used during
                                // encryption). Any other combination, including a decrypted
                                // volume, takes the "already locked" branch and is left unchanged.
                                if ((volumeStatus != "2") && (conversionStatus == "1" || conversionStatus == "2" || conversionStatus == "4"))
                                {
                                    ManagementBaseObject inParams = encryptableVolume.GetMethodParameters("Lock");
                                    // ForceDismount is requested so that the volume is dismounted
                                    // as part of the lock.
                                    inParams["ForceDismount"] = true;

                                    ManagementBaseObject outParams2 = classInstance.InvokeMethod("Lock", inParams, null);
                                    if (Convert.ToUInt64(outParams2["returnValue"].ToString()) != 0)
                                    {
                                        mLog.LogError("LockBackupDeviceVolumes: Lock error=" + outParams2["returnValue"]);
                                    }
                                    else
                                    {
                                        Locked = true;
                                        mLog.LogText("LockBackupDeviceVolumes: Lock drive succeeded");
                                    }
                                }
                                else
                                {
                                    mLog.LogError("LockBackupDeviceVolumes: Drive already locked");
                                }
                                // One matched volume per letter, as in the other methods.
                                break;
                            }
                        }
                        catch (Exception Ex)
                        {
                            mLog.LogError("LockBackupDeviceVolumes: Exception error=" + Ex.Message);
                        }
                    }
                }
            }

            // This method only sets BitLockerLocked and never clears it. It is cleared in
            // UnlockBackupDeviceVolumes.
            if (Locked)
            {
                mBackupConfig.BitLockerLocked = true;
            }

            return Locked;
        }

        /// <summary>
        /// Returns 1 if any listed locked volume was unlocked or a listed volume is already
        /// unlocked, otherwise 0. An empty password skips every locked volume.
        /// </summary>
        public int
            UnlockBackupDeviceVolumes(
            string driveLetters,
            string password)
        {
            // Starts at the failure value. Any single success sets it to 1, and later failures do
            // not reset it.
            int result = 0;

            var query = new ObjectQuery(@"SELECT * FROM Win32_EncryptableVolume");
            var encryptableVolumes = new ManagementObjectSearcher(@"root\cimv2\Security\MicrosoftVolumeEncryption", query.QueryString);

            string validDriveLetters = driveLetters.ToUpper().Replace(" ", string.Empty);
            for (int i = 0; i < validDriveLetters.Length; i++)
            {
                char driveLetter = validDriveLetters[i];
                if (File.Exists(driveLetter.ToString() + ":\\Boot\\BCD"))
                {
                    mLog.LogError("UnlockBackupDeviceVolumes: BCD found, Skipping encryption for: " + driveLetter.ToString() + ":");
                    continue;
                }

                if (BackupUtil.ValidDriveLetter(driveLetter))
                {

                    foreach (ManagementObject encryptableVolume in encryptableVolumes.Get())
                    {
                        try
                        {
                            if ((encryptableVolume["DriveLetter"] != null) &&
                                (encryptableVolume["DriveLetter"].ToString().ToUpper()[0] == driveLetter))
                            {
                                ManagementObject classInstance = new ManagementObject(
                                        @"root\cimv2\Security\MicrosoftVolumeEncryption",
                                        "Win32_EncryptableVolume.DeviceID='" + encryptableVolume["DeviceID"] + "'",
                                        null);

                                ManagementBaseObject outParams = classInstance.InvokeMethod("GetProtectionStatus", null, null);
                                string volumeStatus = outParams["ProtectionStatus"] == null ? "Unknown" : outParams["ProtectionStatus"].ToString();
                                // A locked volume with an empty password, or a volume whose status
                                // is unknown or 0, is left as it is and does not change the
                                // result.
                                if (volumeStatus == "2" && password != string.Empty) // Volume locked
                                {
                                    ManagementBaseObject inParams = encryptableVolume.GetMethodParameters("UnlockWithPassphrase");
                                    inParams["Passphrase"] = password;

                                    // The same string is tried first as a passphrase and then, if
                                    // that fails, as a numerical recovery password, so one
                                    // argument can carry either kind.
                                    ManagementBaseObject outParams2 = classInstance.InvokeMethod("UnlockWithPassphrase", inParams, null);
                                    if (Convert.ToUInt64(outParams2["returnValue"].ToString()) != 0)
                                    {
                                        mLog.LogError("UnlockBackupDeviceVolumes: UnlockWithPassphrase error=" + outParams2["returnValue"]);

                                        // Try UnlockWithNumericalPassword too
                                        ManagementBaseObject inParams3 = encryptableVolume.GetMethodParameters("UnlockWithNumericalPassword");
                                        // This second attempt runs only after the passphrase
                                        // attempt has returned a nonzero code.
                                        inParams3["NumericalPassword"] = password;

                                        ManagementBaseObject outParams4 = classInstance.InvokeMethod("UnlockWithNumericalPassword", inParams3, null);
                                        if (Convert.ToUInt64(outParams4["returnValue"].ToString()) != 0)
                                        {
                                            mLog.LogError("UnlockBackupDeviceVolumes: UnlockWithNumericalPassword  error=" + outParams4["returnValue"]);
                                        }
                                        else
                                        {
                                            // Either unlock route sets the result to 1, and a
                                            // failure on a later letter does not undo it.
                                            result = 1;
                                            mLog.LogError("UnlockBackupDeviceVolumes: UnlockWithNumericalPassword succeeded");
                                        }
                                    }
                                    else
                                    {
                                        result = 1;
                                        mLog.LogError("UnlockBackupDeviceVolumes: UnlockWithPassphrase succeeded");
                                    }
                                }
                                else if (volumeStatus == "1") // Already unlocked, e.g. by auto-unlock
                                {
                                    result = 1;
                                }

                                break;
                            }
                        }
                        catch (Exception Ex)
                        {
                            mLog.LogError("UnlockBackupDeviceVolumes: Exception error=" + Ex.Message);
                        }
                    }
                }
            }

            // BitLockerLocked is cleared once any volume was unlocked or found unlocked, even if
            // other listed volumes are still locked.
            if (result == 1)
            {
                mBackupConfig.BitLockerLocked = false;
            }

            return result; // 0==Fail, 1==Unlocked
        }

        /// <summary>
        /// Enables or disables auto-unlock on each listed volume that is currently unlocked,
        /// passing the work to Int_ToggleAutoUnlock. Locked, unprotected and unmatched volumes are
        /// skipped. The return value reflects only the last unlocked volume processed: for "E F"
        /// where E succeeds and F fails, the result is false.
        /// </summary>
        public bool
            ToggleAutoUnlock(
            string driveLetters,
            bool autoUnlock)
        {
            bool Done = false;

            var query = new ObjectQuery(@"SELECT * FROM Win32_EncryptableVolume");
            var encryptableVolumes = new ManagementObjectSearcher(@"root\cimv2\Security\MicrosoftVolumeEncryption", query.QueryString);

            string validDriveLetters = driveLetters.ToUpper().Replace(" ", string.Empty);
            for (int i = 0; i < validDriveLetters.Length; i++)
            {
                char driveLetter = validDriveLetters[i];
                if (File.Exists(driveLetter.ToString() + ":\\Boot\\BCD"))
                {
                    mLog.LogError("ToggleAutoUnlock: BCD found, Skipping encryption for: " + driveLetter.ToString() + ":");
                    continue;
                }

                if (BackupUtil.ValidDriveLetter(driveLetter))
                {

                    foreach (ManagementObject encryptableVolume in encryptableVolumes.Get())
                    {
                        try
                        {
                            if ((encryptableVolume["DriveLetter"] != null) &&
                                (encryptableVolume["DriveLetter"].ToString().ToUpper()[0] == driveLetter))
                            {
                                ManagementObject classInstance = new ManagementObject(
                                        @"root\cimv2\Security\MicrosoftVolumeEncryption",
                                        "Win32_EncryptableVolume.DeviceID='" + encryptableVolume["DeviceID"] + "'",
                                        null);

                                ManagementBaseObject outParams = classInstance.InvokeMethod("GetProtectionStatus", null, null);
                                string volumeStatus = outParams["ProtectionStatus"] == null ? "Unknown" : outParams["ProtectionStatus"].ToString();
                                // Status 1 (unlocked) is required; the toggle is never tried on a
                                // locked or unprotected volume.
                                if (volumeStatus == "1")
                                {
                                    // Done is overwritten for each matched unlocked volume, not
                                    // combined with earlier results.
                                    Done = Int_ToggleAutoUnlock(encryptableVolume, classInstance, autoUnlock);
                                }

                                break;
                            }
                        }
                        catch (Exception Ex)
                        {
                            mLog.LogError("ToggleAutoUnlock: Exception error=" + Ex.Message);
                        }
                    }
                }
            }

            return Done;
        }


        /// <summary>
        /// Reads arguments[0] as a positional drive-letter string and writes to arguments[1] a
        /// string of the same length with one digit per position. '1' means unlocked, '2' means
        /// locked, and '0' covers a space, boot, invalid, unmatched or unencrypted drive. For
        /// example, "E F" with E unlocked and F unmatched gives "100". The return value is the
        /// ProtectionStatus of the last matched volume with a known status, with 4 OR-ed in when
        /// auto-unlock is on. It is -1 if no such volume was found or an error came last.
        /// </summary>
        public int
            GetDeviceStatus(
            object[] arguments)
        {
            int returnValue = -1;

            var query = new ObjectQuery(@"SELECT * FROM Win32_EncryptableVolume");
            var encryptableVolumes = new ManagementObjectSearcher(@"root\cimv2\Security\MicrosoftVolumeEncryption", query.QueryString);

            // arguments must hold at least two elements: index 0 is read here and index 1 receives
            // the result.
            string driveLetters = arguments[0].ToString();

            // Built from the unmodified input so that each index lines up with its drive letter.
            // Unlike the other methods, spaces are kept here because they mark positions.
            StringBuilder encryptState = new StringBuilder(driveLetters);

            int index = -1;
            string validDriveLetters = driveLetters.ToUpper();
            for (int i = 0; i < validDriveLetters.Length; i++)
            {
                char driveLetter = validDriveLetters[i];
                ++index;
                // A space marks an absent drive at this position and is reported as '0'.
                if (driveLetter == ' ') // Not exist
                {
                    encryptState[index] = '0'; // '0' not encrypted
                    continue;
                }
                else if (File.Exists(driveLetter.ToString() + ":\\Boot\\BCD"))
                {
                    // Only the Boot\BCD location is checked, and a boot drive reports '0' just
                    // like an unencrypted one.
                    mLog.LogError("GetDeviceStatus: BCD found, Skipping encryption for: " + driveLetter.ToString() + ":");
                    encryptState[index] = '0'; // '0' not encrypted
                    continue;
                }
                else if (BackupUtil.ValidDriveLetter(driveLetter) == false)
                {
                    encryptState[index] = '0'; // '0' not encrypted
                    continue;
                }

                bool driveFound = false;

                foreach (ManagementObject encryptableVolume in encryptableVolumes.Get())
                {
                    try
                    {
                        if (null == encryptableVolume["DriveLetter"])
                        {
                            continue;
                        }

                        // driveFound is set before the status calls, so an unmatched letter is the
                        // only case that reaches the fallback at the end of the loop body.
                        if ( encryptableVolume["DriveLetter"].ToString().ToUpper()[0] == driveLetter)
                        {
                            driveFound = true;

                            ManagementObject classInstance = new ManagementObject(
                                @"root\cimv2\Security\MicrosoftVolumeEncryption",
                                 "Win32_EncryptableVolume.DeviceID='" + encryptableVolume["DeviceID"] + "'",
                                 null);

                            ManagementBaseObject outParams = classInstance.InvokeMethod("GetProtectionStatus", null, null);
                            string status = outParams["ProtectionStatus"] == null ? "Unknown" : outParams["ProtectionStatus"].ToString();
                            // Each matched volume with a known status overwrites returnValue, so
                            // with several letters the last one wins. An unknown status keeps the
                            // earlier value.
                            if (status != "Unknown")
                            {
                                returnValue = Convert.ToInt32(status, 10);
                            }

                            if (status == "1" || // Unlocked
                                status == "2")   // Locked
                            {
                                // Both encrypted states go on to the auto-unlock query; an
                                // unprotected volume does not.
                                encryptState[index] = (status == "1") ? '1' : '2'; // Device has been encrypted (1=unlocked, locked=2)

                                ManagementBaseObject inParams = encryptableVolume.GetMethodParameters("IsAutoUnlockEnabled");

                                ManagementBaseObject outParams2 = classInstance.InvokeMethod("IsAutoUnlockEnabled", null, null);
                                if (Convert.ToUInt64(outParams2["returnValue"].ToString()) != 0)
                                {
                                    mLog.LogError("GetDeviceStatus: UnlockWithNumericalPassword  error=" + outParams2["returnValue"]);
                                }
                                else
                                {
                                    // The return combines status and flag: an unlocked volume with
                                    // auto-unlock gives 1 | 4 = 5, and a locked one gives 2 | 4 =
                                    // 6.
                                    if ((bool)outParams2["IsAutoUnlockEnabled"])
                                    {
                                        returnValue |= 4; // Autounlock
                                    }
                                }
                            }
                            else // Not encrypted
                            {
                                encryptState[index] = '0';
                            }

                            break;
                        }
                    }
                    catch (Exception Ex)
                    {
                        // An exception resets the return value to -1 even when an earlier letter
                        // had set a status. A later letter can still overwrite it.
                        returnValue = -1;
                        mLog.LogError("GetDeviceStatus: Exception error=" + Ex.Message);
                    }
                }

                // A letter with no matching encryptable volume is reported as '0'.
                if (driveFound == false) // An invalid/hidden Drive Letter exists
                {
                    encryptState[index] = '0';
                    continue;
                }
            }

            // The caller reads the per-position string from arguments[1] and the status code from
            // the return value.
            arguments[1] = encryptState.ToString();

            return returnValue;
        }


        /// <summary>
        /// Replaces the passphrase of each listed unlocked volume with newPassword. It takes the
        /// first protector of type 8 from GetKeyProtectors, disables the key protectors, calls
        /// ChangePassphrase on that protector, and then re-enables them. Returns true if any volume
        /// finished every step. Volumes that are locked, lack such a protector, or fail a step
        /// leave the result unchanged.
        /// </summary>
        public bool
            ChangePassword(
            string driveLetters,
            string newPassword)
        {
            bool Changed = false;

            var query = new ObjectQuery(@"SELECT * FROM Win32_EncryptableVolume");
            var encryptableVolumes = new ManagementObjectSearcher(@"root\cimv2\Security\MicrosoftVolumeEncryption", query.QueryString);

            string validDriveLetters = driveLetters.ToUpper().Replace(" ", string.Empty);
            for (int i = 0; i < validDriveLetters.Length; i++)
            {
                char driveLetter = validDriveLetters[i];
                if (File.Exists(driveLetter.ToString() + ":\\Boot\\BCD"))
                {
                    mLog.LogError("ChangePassword: BCD found, Skipping encryption for: " + driveLetter.ToString() + ":");
                    continue;
                }

                if (BackupUtil.ValidDriveLetter(driveLetter))
                {

                    foreach (ManagementObject encryptableVolume in encryptableVolumes.Get())
                    {
                        // Set while this volume's protectors are disabled and not yet re-enabled.
                        ManagementObject suspendedVolume = null;
                        // suspendedVolume is declared per volume, so the finally clause re-enables
                        // only protectors disabled in the same iteration. It also runs when the
                        // break at the end of a match leaves the try block.
                        try
                        {
                            if ((encryptableVolume["DriveLetter"] != null) &&
                                (encryptableVolume["DriveLetter"].ToString().ToUpper()[0] == driveLetter))
                            {
                                ManagementObject classInstance = new ManagementObject(@"root\cimv2\Security\MicrosoftVolumeEncryption",
                                    "Win32_EncryptableVolume.DeviceID='" + encryptableVolume["DeviceID"] + "'", null);

                                ManagementBaseObject outParams = classInstance.InvokeMethod("GetProtectionStatus", null, null);
                                if ((outParams["ProtectionStatus"] == null ? "Unknown" : outParams["ProtectionStatus"].ToString()) == "1")
                                {
                                    string keyID = string.Empty;

                                    // KeyProtectorType
                                    ManagementBaseObject keyParams = encryptableVolume.GetMethodParameters("GetKeyProtectors");
                                    // Only protectors of this type are listed, so the ID below
                                    // always refers to one that ChangePassphrase is given.
                                    keyParams["KeyProtectorType"] = 8; // 1==key, 8==changeablePassphrase

                                    ManagementBaseObject outKeyParams = classInstance.InvokeMethod("GetKeyProtectors", keyParams, null);
                                    // A nonzero return leaves keyID empty, so the volume is
                                    // skipped without disabling anything.
                                    if (Convert.ToUInt64(outKeyParams["returnValue"].ToString()) != 0)
                                    {
                                         mLog.LogError("ChangePassword: ChangePassword error=" + outKeyParams["returnValue"]);
                                    }
                                    else
                                    {
                                        object[] keyIDs = new Object[] { 4, string.Empty };
                                        keyIDs = (object[])outKeyParams["VolumeKeyProtectorID"];
                                        // When the volume has several protectors of this type,
                                        // only the first one is changed.
                                        if (keyIDs.Length > 0)
                                        {
                                            keyID = keyIDs[0].ToString();
                                        }
                                    }


                                    if (keyID != string.Empty) // PassPhrase Protector found
                                    {                                   
                                        // Protectors are disabled before the change and re-enabled
                                        // after it. A failed or thrown ChangePassphrase re-enables
                                        // them in the finally below, so protection is not left
                                        // suspended.
                                        ManagementBaseObject inKeyParams = encryptableVolume.GetMethodParameters("DisableKeyProtectors");
                                        ManagementBaseObject outKeyParams2 = classInstance.InvokeMethod("DisableKeyProtectors", inKeyParams, null);
                                        // The volume is recorded as suspended only after
                                        // DisableKeyProtectors succeeds. If disabling fails there
                                        // is nothing to restore.
                                        if (Convert.ToUInt64(outKeyParams2["returnValue"].ToString()) == 0)
                                        {
                                            suspendedVolume = classInstance;
                                            mLog.LogError("ChangePassword: ChangePassword succeeded");

                                            ManagementBaseObject passPhraseParams = encryptableVolume.GetMethodParameters("ChangePassphrase");
                                            passPhraseParams["VolumeKeyProtectorID"] = keyID;
                                            passPhraseParams["NewPassphrase"] = newPassword;

                                            // If this call throws, suspendedVolume is still set,
                                            // so the finally clause re-enables the protectors
                                            // before the catch's log line is acted on.
                                            ManagementBaseObject outPassPhraseParams = classInstance.InvokeMethod("ChangePassphrase", passPhraseParams, null);
                                            if (Convert.ToUInt64(outPassPhraseParams["returnValue"].ToString()) != 0)
                                            {
                                                mLog.LogError("ChangePassword: ChangePassword error=" + outPassPhraseParams["returnValue"]);
                                            }
                                            else
                                            {
                                                // Cleared before the explicit re-enable. If
                                                // EnableKeyProtectors fails here, the finally clause
                                                // does not call it again; the failure is only
                                                // logged.
                                                suspendedVolume = null;
                                                keyParams = encryptableVolume.GetMethodParameters("EnableKeyProtectors");
                                                outKeyParams = classInstance.InvokeMethod("EnableKeyProtectors", keyParams, null);
                                                if (Convert.ToUInt64(outKeyParams["returnValue"].ToString()) != 0)
                                                {
                                                    mLog.LogError("ChangePassword: EnableKeyProtectors error=" + outKeyParams["returnValue"]);
                                                }
                                                else
                                                {
                                                    Changed = true;
                                                    mLog.LogError("ChangePassword: ChangePassword succeeded");
                                                }
                                            }
                                        }
                                        else
                                        {
                                            mLog.LogError("ChangePassword: DisableKeyProtectors error=" + outKeyParams2["returnValue"]);
                                        }
                                    }
                                }

                                break;
                            }
                        }
                        catch (Exception Ex)
                        {
                            mLog.LogError("ChangePassword: Exception error=" + Ex.Message);
                        }
                        finally
                        {
                            // Runs on every iteration, including non-matching volumes, but calls
                            // EnableKeyProtectors only when protectors were disabled and the
                            // normal re-enable step was not reached.
                            if (suspendedVolume != null)
                                suspendedVolume.InvokeMethod("EnableKeyProtectors", null, null);
                        }
                    }
                }
            }

            return Changed;
        }


        /// <summary>
        /// Makes sure each listed unlocked volume has a numerical recovery password and appends it
        /// to "BitLocker Recovery Key.txt" in encNumPath. A volume without one gets a new
        /// protector. A volume that already has one has its first existing password written
        /// instead. Returns true if any line was written. Locked, unprotected, invalid and
        /// unmatched letters are skipped.
        /// </summary>
        public bool
            CreateNumericPassword(
            string driveLetters,
            string encNumPath)
        {
            bool NumberPasswordCreated = false;

            var query = new ObjectQuery(@"SELECT * FROM Win32_EncryptableVolume");
            var encryptableVolumes = new ManagementObjectSearcher(@"root\cimv2\Security\MicrosoftVolumeEncryption", query.QueryString);

            string validDriveLetters = driveLetters.ToUpper().Replace(" ", string.Empty);
            for (int i = 0; i < validDriveLetters.Length; i++)
            {
                char driveLetter = validDriveLetters[i];
                if (File.Exists(driveLetter.ToString() + ":\\Boot\\BCD"))
                {
                    mLog.LogError("CreateNumericPassword: BCD found, Skipping encryption for: " + driveLetter.ToString()+ ":");
                    continue;
                }
                else if (!BackupUtil.ValidDriveLetter(driveLetter))
                {
                    // Here an invalid letter is logged, and the boot check runs before the
                    // validation.
                    mLog.LogError("CreateNumericPassword: Skip invalid drive");
                    continue;
                }

                foreach (ManagementObject encryptableVolume in encryptableVolumes.Get())
                {
                    try
                    {
                        if ((encryptableVolume["DriveLetter"] != null) &&
                            (encryptableVolume["DriveLetter"].ToString().ToUpper()[0] == driveLetter))
                        {
                            ManagementObject classInstance = new ManagementObject(@"root\cimv2\Security\MicrosoftVolumeEncryption",
                                "Win32_EncryptableVolume.DeviceID='" + encryptableVolume["DeviceID"] + "'", null);

                            ManagementBaseObject outParams = classInstance.InvokeMethod("GetProtectionStatus", null, null);
                            // Only unlocked volumes (status 1) are considered; locked and
                            // unprotected volumes fall through to the break.
                            if ((outParams["ProtectionStatus"] == null ? "Unknown" : outParams["ProtectionStatus"].ToString()) == "1")
                            {
                                string keyID = string.Empty;

                                // KeyProtectorType
                                ManagementBaseObject keyParams = encryptableVolume.GetMethodParameters("GetKeyProtectors");
                                // Type 3 lists numerical-password protectors only, so other kinds
                                // of protector do not count as an existing key.
                                keyParams["KeyProtectorType"] = 3; // 1==key, 3=NumericalPassword

                                ManagementBaseObject outKeyParams = classInstance.InvokeMethod("GetKeyProtectors", keyParams, null);
                                // A nonzero GetKeyProtectors return, or an empty list, means no
                                // numerical-password protector exists, and a new one is created.
                                if (Convert.ToUInt64(outKeyParams["returnValue"].ToString()) != 0 || ((object[])outKeyParams["VolumeKeyProtectorID"]).Length == 0)
                                {
                                    // This branch also covers a failed GetKeyProtectors call, so a
                                    // lookup error leads to creating a new protector.
                                    mLog.LogError("CreateNumericPassword: GetKeyProtectors no keys found");

                                    // New Key to create!
                                    ManagementBaseObject inParams = encryptableVolume.GetMethodParameters("ProtectKeyWithNumericalPassword");
                                    inParams["FriendlyName"] = "Recovery Protection";

                                    ManagementBaseObject outParams2 = classInstance.InvokeMethod("ProtectKeyWithNumericalPassword", inParams, null);
                                    if (Convert.ToUInt64(outParams2["returnValue"].ToString()) != 0)
                                    {
                                        mLog.LogError("CreateNumericPassword: ProtectKeyWithPassphrase error=" + outParams2["returnValue"]);
                                    }
                                    else
                                    {
                                        mLog.LogError("CreateNumericPassword: ProtectKeyWithNumericalPassword succeeded");

                                        ManagementBaseObject inParams3 =
                                            encryptableVolume.GetMethodParameters("GetKeyProtectorNumericalPassword");
                                        inParams3["VolumeKeyProtectorID"] = outParams2["VolumeKeyProtectorID"];

                                        ManagementBaseObject outParams3 =
                                            classInstance.InvokeMethod("GetKeyProtectorNumericalPassword", inParams3, null);
                                        if (Convert.ToUInt64(outParams3["returnValue"].ToString()) != 0)
                                        {
                                            mLog.LogError("CreateNumericPassword: GetKeyProtectorNumericalPassword error=" + outParams2["returnValue"]);
                                        }
                                        else
                                        {
                                            mLog.LogError("CreateNumericPassword: GetKeyProtectorNumericalPassword succeeded");

                                            // Same file name and line format as in
                                            // EncryptBackupDeviceVolumes, so both methods append
                                            // to one recovery file per folder.
                                            using (StreamWriter file = File.AppendText(encNumPath + "\\BitLocker Recovery Key.txt"))
                                            {
                                                file.WriteLine(driveLetter.ToString() + ": -> " + outParams3["NumericalPassword"]);
                                            }

                                            // Set only after the line is written, so a failed
                                            // read-back leaves the new protector on the volume but
                                            // returns false for this letter.
                                            NumberPasswordCreated = true;
                                        }
                                    }
                                }
                                else // Old key found    
                                {
                                    mLog.LogError("CreateNumericPassword: GetKeyProtectors key found!");

                                    object[] keyIDs = new Object[] { 4, string.Empty };
                                    // When a protector already exists, the line written below
                                    // carries the numerical password of the first one.
                                    keyIDs = (object[])outKeyParams["VolumeKeyProtectorID"];
                                    // keyIDs is never empty on this branch, because the empty case
                                    // took the create branch, so keyID is always set here.
                                    if (keyIDs.Length > 0)
                                    {
                                        keyID = keyIDs[0].ToString();
                                    }

                                    ManagementBaseObject inNumParams = encryptableVolume.GetMethodParameters("GetKeyProtectorNumericalPassword");
                                    inNumParams["VolumeKeyProtectorID"] = keyID;
                                    ManagementBaseObject outNumParams = classInstance.InvokeMethod("GetKeyProtectorNumericalPassword", inNumParams, null);
                                    if (Convert.ToUInt64(outNumParams["returnValue"].ToString()) != 0)
                                    {
                                        mLog.LogError("CreateNumericPassword: GetKeyProtectorNumericalPassword error=" + outNumParams["returnValue"]);
                                    }
                                    else
                                    {
                                        using (StreamWriter file = File.AppendText(encNumPath + "\\BitLocker Recovery Key.txt"))
                                        {
                                            file.WriteLine(driveLetter.ToString() + ": -> " + outNumParams["NumericalPassword"]);
                                        }

                                        // Repeated calls on a volume that already has a protector
                                        // write the same password again each time.
                                        NumberPasswordCreated = true;
                                    }
                                }
                            }

                            // Ends the search after the first volume matching the letter, whatever
                            // branch was taken.
                            break;
                        }
                    }
                    catch (Exception Ex)
                    {
                        mLog.LogError("CreateNumericPassword: Exception error=" + Ex.Message);
                    }
                }
            }


            return NumberPasswordCreated;
        }

        /// <summary>
        /// Turns auto-unlock on or off for one volume that is already bound. wmi supplies the
        /// method parameter objects and classInstance receives the calls. Enabling reuses the first
        /// external-key protector, or creates one and saves its key file to the application path
        /// first. It then calls EnableAutoUnlock and deletes the saved .BEK file. A failure while
        /// enabling switches to the disable path. Returns the outcome of the last EnableAutoUnlock
        /// or DisableAutoUnlock call.
        /// </summary>
        private bool Int_ToggleAutoUnlock(
            ManagementObject wmi,
            ManagementObject classInstance,
            bool autoUnlock)
        {
            bool Done = false;

            if (autoUnlock)
            {
                bool keyExportNeeded = false;
                string keyID = string.Empty;

                // KeyProtectorType
                ManagementBaseObject keyParams = wmi.GetMethodParameters("GetKeyProtectors");
                // Type 2 lists external-key protectors. The first one found is reused instead of
                // creating another.
                keyParams["KeyProtectorType"] = 2; // 1==key, 2==ExternalKey

                ManagementBaseObject outKeyParams = classInstance.InvokeMethod("GetKeyProtectors", keyParams, null);
                // A failed lookup leaves keyID empty, so a new protector is created below.
                if (Convert.ToUInt64(outKeyParams["returnValue"].ToString()) != 0)
                {
                    mLog.LogError("Int_ToggleAutoUnlock: EnableAutoUnlock error=" + outKeyParams["returnValue"]);
                }
                else
                {
                    mLog.LogError("Int_ToggleAutoUnlock: EnableAutoUnlock succeeded");

                    object[] keyIDs = new Object[] { 4, string.Empty };
                    keyIDs = (object[])outKeyParams["VolumeKeyProtectorID"];
                    if (keyIDs.Length > 0)
                    {
                        keyID = keyIDs[0].ToString();
                    }
                }

                // Only a newly created protector has its key saved to a file; a reused one goes
                // straight to EnableAutoUnlock.
                if (keyID == string.Empty)
                {
                    ManagementBaseObject inParams = wmi.GetMethodParameters("ProtectKeyWithExternalKey");
                    inParams["FriendlyName"] = "Recovery Protection";

                    ManagementBaseObject outParams2 = classInstance.InvokeMethod("ProtectKeyWithExternalKey", inParams, null);
                    if (Convert.ToUInt64(outParams2["returnValue"].ToString()) != 0)
                    {
                        // Clearing autoUnlock skips both the enable block and the cleanup block,
                        // because no protector was created, and leads straight to
                        // DisableAutoUnlock.
                        autoUnlock = false;
                        mLog.LogError("Int_ToggleAutoUnlock: EnableAutoUnlock error=" + outParams2["returnValue"]);
                    }
                    else
                    {
                        mLog.LogError("Int_ToggleAutoUnlock: EnableAutoUnlock succeeded");

                        keyID = outParams2["VolumeKeyProtectorID"].ToString();

                        ManagementBaseObject inParams3 = wmi.GetMethodParameters("SaveExternalKeyToFile");
                        inParams3["VolumeKeyProtectorID"] = keyID;
                        // The same folder from GetAppPath(false) is where the .BEK file is looked
                        // for and deleted after enabling.
                        inParams3["Path"] = Logging.GetAppPath(false);

                        ManagementBaseObject outParams3 = classInstance.InvokeMethod("SaveExternalKeyToFile", inParams3, null);
                        if (Convert.ToUInt64(outParams3["returnValue"].ToString()) != 0)
                        {
                            // If the save fails, the new protector is removed below instead of
                            // being used for auto-unlock.
                            keyExportNeeded = true;
                            mLog.LogError("Int_ToggleAutoUnlock: SaveExternalKeyToFile error=" + outParams3["returnValue"]);
                        }
                        else
                        {
                            mLog.LogError("Int_ToggleAutoUnlock: SaveExternalKeyToFile succeeded");
                        }
                   }
                }

                // Key Protector is now available
                if (autoUnlock && !keyExportNeeded)
                {
                    //Auto unlock ON
                    ManagementBaseObject inParams2 = wmi.GetMethodParameters("EnableAutoUnlock");
                    // keyID holds either the reused protector or the one just created and saved.
                    inParams2["VolumeKeyProtectorID"] = keyID;

                    ManagementBaseObject outParams3 = classInstance.InvokeMethod("EnableAutoUnlock", inParams2, null);
                    if (Convert.ToUInt64(outParams3["returnValue"].ToString()) != 0)
                    {
                        // Setting keyExportNeeded sends a failed EnableAutoUnlock through the same
                        // cleanup: the protector in keyID is deleted, whether it was just created
                        // or found earlier, and auto-unlock is then disabled.
                        keyExportNeeded = true;
                        mLog.LogError("Int_ToggleAutoUnlock: EnableAutoUnlock error=" + outParams3["returnValue"]);
                    }
                    else
                    {
                        Done = true;
                        mLog.LogError("Int_ToggleAutoUnlock: EnableAutoUnlock succeeded");
                    }

                    // Delete .BEK in root
                    string bekPath = Logging.GetAppPath(false) + "\\" + Regex.Replace(keyID, "[{}]", "") + ".BEK";
                    // The file name is the protector ID with its braces removed plus ".BEK", so an
                    // ID "{1234}" gives "1234.BEK". The deletion runs whether or not
                    // EnableAutoUnlock succeeded. A reused protector has no saved file, so in that
                    // case only the log line is written.
                    if (File.Exists(bekPath))
                    {
                        // The attributes are reset to Normal first, so attributes such as
                        // read-only on the key file do not get in the way of the delete.
                        File.SetAttributes(bekPath, System.IO.FileAttributes.Normal);
                        File.Delete(bekPath);
                    }
                    else
                    {
                        mLog.LogError("Int_ToggleAutoUnlock: key path does not exist");
                    }
                }

                // keyExportNeeded means keyID names a protector that did not end up used for
                // auto-unlock. It is removed, and autoUnlock is cleared so the disable block runs
                // next.
                if (keyExportNeeded)
                {
                    autoUnlock = false;
                    // Remove keyID since it has failed
                    ManagementBaseObject inParams = wmi.GetMethodParameters("DeleteKeyProtector");
                    inParams["VolumeKeyProtectorID"] = keyID;

                    // Only the one protector in keyID is deleted; other protectors on the volume
                    // stay.
                    ManagementBaseObject outParams = classInstance.InvokeMethod("DeleteKeyProtector", inParams, null);
                    if (Convert.ToUInt64(outParams["returnValue"].ToString()) != 0)
                    {
                        mLog.LogError("Int_ToggleAutoUnlock: EnableAutoUnlock error=" + outParams["returnValue"]);
                    }
                    else
                    {
                        mLog.LogError("Int_ToggleAutoUnlock: EnableAutoUnlock succeeded");
                    }
                }
            }
            
            // Reached when auto-unlock was requested off, or when enabling failed at any step.
            // Done then reflects DisableAutoUnlock, so a failed enable followed by a successful
            // disable returns true.
            if (autoUnlock == false)
            {
                //Auto unlock OFF
                ManagementBaseObject outParams3 = classInstance.InvokeMethod("DisableAutoUnlock", null, null);
                if (Convert.ToUInt64(outParams3["returnValue"].ToString()) != 0)
                {
                    mLog.LogError("Int_ToggleAutoUnlock: EnableAutoUnlock error=" + outParams3["returnValue"]);
                }
                else
                {
                    Done = true;
                    mLog.LogError("Int_ToggleAutoUnlock: EnableAutoUnlock succeeded");
                }
            }

            // On the enable path with no failure, Done comes from EnableAutoUnlock, because the
            // disable block is skipped.
            return Done;
        }
    }
}
