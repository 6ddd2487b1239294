/*
 * Gives the service access to BitLocker operations that live in EncryptionEngine.dll beside the
 * application, reached at run time through reflection. Every method loads the DLL from
 * Logging.GetAppPath(false), creates a fresh EncryptionEngine.BitLockerObject and invokes the
 * engine method of the same name with its arguments packed in an object array. Each method catches
 * exceptions from that chain, logs them to the encryption-engine log and returns a default (false,
 * 0 or NOT_ENCRYPTED). As a result, callers cannot tell a failure from a negative answer.
 * mServicePipe is the only instance state, and only EncryptBackupDeviceVolumes passes it on.
 */
using System;
using System.Reflection;
using System.ServiceProcess;

using Alphaleonis.Win32.Filesystem;
using BackupUtilities;

namespace BackupServer
{
    class EncryptionEngineAccess
    {
        #region Public properties and methods

        /// <summary>
        /// The pipe handed to the engine by EncryptBackupDeviceVolumes; it is null when the
        /// parameterless constructor is used.
        /// </summary>
        public PipeServer mServicePipe;

        /// <summary>
        /// Shared by all instances, so every entry from this class goes to the EncryptionEngine log
        /// file.
        /// </summary>
        public static Logging mLog = new Logging(Logging.LogFile.EncryptionEngine);

        public EncryptionEngineAccess()
        {
            mServicePipe = null;
        }

        public EncryptionEngineAccess(PipeServer servicePipe)
        {
            mServicePipe = servicePipe;
        }

        /// <summary>
        /// Probes the engine. When the DLL is present, it runs the engine's parameterless GetStatus
        /// and discards the return value. When the DLL is absent, it marks BitLocker as unsupported
        /// in the shared config. Only this method checks that the file exists; the others just fail
        /// inside their try blocks.
        /// </summary>
        public void GetStatus()
        {
            try
            {
                if (File.Exists(Logging.GetAppPath(false) + @"\EncryptionEngine.dll"))
                {
                    // If the type name is not found, GetType returns null,
                    // Activator.CreateInstance then throws, and the catch logs it.
                    Type assemblyType = Assembly.LoadFile(Logging.GetAppPath(false) + @"\EncryptionEngine.dll").GetType("EncryptionEngine.BitLockerObject");
                    object obj = Activator.CreateInstance(assemblyType);
                    Object[] args = null;
                    // A null args array means the engine method is invoked with no arguments.
                    assemblyType.InvokeMember("GetStatus", BindingFlags.InvokeMethod, null, obj, args);
                }
                else
                {
                    // Set only on the missing-file path; nothing here clears it later.
                    BackupUtilities.BackupConfig.Instance.BitLockerNotSupported = true;
                    mLog.LogError("EncryptionEngineAccess::GetStatus: EncryptionEngine.dll not found!");
                }
            }
            catch (System.Exception err) 
            {
                mLog.LogError("EncryptionEngineAccess::GetStatus: Exception error=" + err.Message);
            }
        }

        /// <summary>
        /// Returns the engine's bool result, or false after any exception. The log line lists every
        /// argument except encPass.
        /// </summary>
        public bool EncryptBackupDeviceVolumes(string driveLetters, string encPass, string encNumPath, uint encLevel, bool encAutoUnlock, bool synchronous)
        {
            try
            {
                mLog.LogText("EncryptionEngineAccess::EncryptBackupDeviceVolumes: driverLetters=" + driveLetters + 
                            ", encNumPath=" + encNumPath + ", encLevel=" + encLevel + ", encAutoUnlock=" + 
                            encAutoUnlock.ToString() + ", synchronous=" + synchronous.ToString());
                Type assemblyType = Assembly.LoadFile(Logging.GetAppPath(false) + @"\EncryptionEngine.dll").GetType("EncryptionEngine.BitLockerObject");
                object obj = Activator.CreateInstance(assemblyType);
                // InvokeMember binds by position and type, so this order must match the engine
                // method's parameters: pipe, drive letters, password, numeric-password path,
                // level, auto-unlock and synchronous flag.
                Object[] args = new Object[] { mServicePipe, driveLetters, encPass, encNumPath, encLevel, encAutoUnlock, synchronous };
                return (bool)assemblyType.InvokeMember("EncryptBackupDeviceVolumes", BindingFlags.InvokeMethod, null, obj, args);
            }
            catch (System.Exception err)
            {
                mLog.LogError("EncryptionEngineAccess::EncryptBackupDeviceVolumes: Exception error=" + err.Message);
            }
            return false;
        }

        /// <summary>
        /// Returns the engine's bool for locking the given letters, or false after an exception.
        /// </summary>
        public bool LockBackupDeviceVolumes(string driveLetters)
        {
            try
            {
                mLog.LogText("EncryptionEngineAccess::LockBackupDeviceVolumes: driverLetters=" + driveLetters);
                Type assemblyType = Assembly.LoadFile(Logging.GetAppPath(false) + @"\EncryptionEngine.dll").GetType("EncryptionEngine.BitLockerObject");
                object obj = Activator.CreateInstance(assemblyType);
                Object[] args = new Object[] { driveLetters };
                return (bool)assemblyType.InvokeMember("LockBackupDeviceVolumes", BindingFlags.InvokeMethod, null, obj, args);
            }
            catch (System.Exception err)
            {
                mLog.LogError("EncryptionEngineAccess::LockBackupDeviceVolumes: Exception error=" + err.Message);
            }
            return false;
        }

        /// <summary>
        /// Returns the engine's int result unchanged, and 0 when the call throws, so a 0 can come
        /// from either.
        /// </summary>
        public int UnlockBackupDeviceVolumes(string driveLetters, string password)
        {
            try
            {
                mLog.LogText("EncryptionEngineAccess::UnlockBackupDeviceVolumes: driverLetters=" + driveLetters);
                Type assemblyType = Assembly.LoadFile(Logging.GetAppPath(false) + @"\EncryptionEngine.dll").GetType("EncryptionEngine.BitLockerObject");
                object obj = Activator.CreateInstance(assemblyType);
                Object[] args = new Object[] { driveLetters, password };
                return (int)assemblyType.InvokeMember("UnlockBackupDeviceVolumes", BindingFlags.InvokeMethod, null, obj, args);
            }
            catch (System.Exception err)
            {
                mLog.LogError("EncryptionEngineAccess::UnlockBackupDeviceVolumes: Exception error=" + err.Message);
            }
            return 0;
        }
        
        /// <summary>
        /// Forwards the letters and the wanted auto-unlock state, and returns the engine's bool or
        /// false after an exception.
        /// </summary>
        public bool ToggleAutoUnlock(string driveLetters, bool autoUnlock)
        {
            try
            {
                mLog.LogText("EncryptionEngineAccess::ToggleAutoUnlock: driverLetters=" + driveLetters + ", autoUnlock=" + autoUnlock.ToString());
                Type assemblyType = Assembly.LoadFile(Logging.GetAppPath(false) + @"\EncryptionEngine.dll").GetType("EncryptionEngine.BitLockerObject");
                object obj = Activator.CreateInstance(assemblyType);
                Object[] args = new Object[] { driveLetters, autoUnlock };
                 return (bool)assemblyType.InvokeMember("ToggleAutoUnlock", BindingFlags.InvokeMethod, null, obj, args);
            }
            catch (System.Exception err)
            {
                mLog.LogError("EncryptionEngineAccess::ToggleAutoUnlock: Exception error=" + err.Message);
            }
            return false;
        }

        /// <summary>
        /// Reads the protection state of the given drive letters. letterStatus is replaced by the
        /// text the engine writes back, and autoUnlock by the flag taken from the returned number.
        /// If the call throws before they are assigned, both ref values stay as passed in.
        /// </summary>
        public BackupUtilities.BackupConfig.BitLockerStatus GetDeviceStatus(string driveLetters, ref string letterStatus, ref bool autoUnlock)
        {
            try
            {
                // args[1] starts as the caller's letterStatus.
                Object[] args = new Object[] { driveLetters, letterStatus };
                mLog.LogText("EncryptionEngineAccess::GetDeviceStatus: driverLetters=" + driveLetters + ", autoUnlock=" + autoUnlock.ToString());
                Type assemblyType = Assembly.LoadFile(Logging.GetAppPath(false) + @"\EncryptionEngine.dll").GetType("EncryptionEngine.BitLockerObject");
                object obj = Activator.CreateInstance(assemblyType);
                // args is wrapped as the only element of a new array, so the engine receives the
                // array itself as one parameter. It can then write its answer into args[1], which
                // is read back below.
                int status = (int)assemblyType.InvokeMember("GetDeviceStatus", BindingFlags.InvokeMethod | BindingFlags.Public| BindingFlags.Instance, null, obj, new Object[] { args });
                letterStatus = args[1].ToString();
                // The result is the volume's ProtectionStatus (0 off, 1 unlocked, 2 locked), or -1
                // when no drive matched. Bit 4 of it is the auto-unlock flag. It is removed before
                // the switch, so a value of 6 means locked with auto-unlock on.
                autoUnlock = status > 0 && (status & 4) == 4;
                // Examples: 5 sets autoUnlock and leaves 1, so ENCRYPTED_UNLOCKED. 4 sets
                // autoUnlock and leaves 0, so NOT_ENCRYPTED. -1 never sets it because of the
                // status > 0 test.
                if (autoUnlock)
                    status -= 4;
                switch (status)
                {
                    case -1:
                        return BackupUtilities.BackupConfig.BitLockerStatus.NOT_ENCRYPTED;
                    case 0:
                        return BackupUtilities.BackupConfig.BitLockerStatus.NOT_ENCRYPTED;
                    case 1:
                        return BackupUtilities.BackupConfig.BitLockerStatus.ENCRYPTED_UNLOCKED;
                    case 2:
                        return BackupUtilities.BackupConfig.BitLockerStatus.ENCRYPTED_LOCKED;
                    // Any other value, such as 3, leaves the switch and ends at the NOT_ENCRYPTED
                    // return below, the same result as an exception.
                    default:
                        break;
                }
            }
            catch (System.Exception err)
            {
                mLog.LogError("EncryptionEngineAccess::GetDeviceStatus: Exception error=" + err.Message);
            }
            return BackupConfig.BitLockerStatus.NOT_ENCRYPTED;
        }

        /// <summary>
        /// Returns the engine's bool, or false after an exception; the new password is not written
        /// to the log.
        /// </summary>
        public bool ChangePassword(string driveLetters, string newPassword)
        {
            try
            {
                mLog.LogText("EncryptionEngineAccess::EncryptBackupDeviceVolumes: driverLetters=" + driveLetters);
                Type assemblyType = Assembly.LoadFile(Logging.GetAppPath(false) + @"\EncryptionEngine.dll").GetType("EncryptionEngine.BitLockerObject");
                object obj = Activator.CreateInstance(assemblyType);
                Object[] args = new Object[] { driveLetters, newPassword };
                return (bool)assemblyType.InvokeMember("ChangePassword", BindingFlags.InvokeMethod, null, obj, args);
            }
            catch (System.Exception err)
            {
                mLog.LogError("EncryptionEngineAccess::ChangePassword: Exception error=" + err.Message);
            }
            return false;
        }

        /// <summary>
        /// path is passed unchanged to the engine's CreateNumericPassword; returns false after an
        /// exception.
        /// </summary>
        public bool CreateNumericPassword(string driveLetters, string path)
        {
            try
            {
                mLog.LogText("EncryptionEngineAccess::CreateNumericPassword: driverLetters=" + driveLetters + ", path=" + path);
                Type assemblyType = Assembly.LoadFile(Logging.GetAppPath(false) + @"\EncryptionEngine.dll").GetType("EncryptionEngine.BitLockerObject");
                object obj = Activator.CreateInstance(assemblyType);
                Object[] args = new Object[] { driveLetters, path };
                return (bool)assemblyType.InvokeMember("CreateNumericPassword", BindingFlags.InvokeMethod, null, obj, args);
            }
            catch (System.Exception err)
            {
                mLog.LogError("EncryptionEngineAccess::CreateNumericPassword: Exception error=" + err.Message);
            }
            return false;
        }
        #endregion // Public properties and methods
    }
}
