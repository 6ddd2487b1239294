using System;

namespace BackupUtilities {

    #region enum BackupStatus

    /// <summary>
    /// The returned status from the server to the caller.
    /// </summary>
    public enum BackupStatus : byte {

        /// <summary>
        /// The server has no response at this time.
        /// </summary>
        NoServerResponse = 0,

        /// <summary>
        /// The target drive is not connected for backup usage.
        /// </summary>
        TargetDisconnected = 1,

        /// <summary>
        /// The server states to be idle.
        /// </summary>
        BackupEngineIdle = 2,

        /// <summary>
        /// Backup intervention is currently in progress.
        /// </summary>
        BackupInProgress = 3,

        /// <summary>
        /// Server monitoring system status in progress of backup.
        /// </summary>
        InProgressFlash = 4,

        /// <summary>
        /// The backup system is currently partitioning a drive.
        /// </summary>
        PartitioningDrive = 5,

        /// <summary>
        /// The system is currently preparing a shadow copy.
        /// </summary>
        ShadowCopyInProgress = 6,

        /// <summary>
        /// Registry settings have been backed up and is ready to message the user.
        /// </summary>
        RegistryBackupInProg = 7,

        /// <summary>
        /// Backup Guide is currently running a virus scan.
        /// </summary>
        RunningScan = 8,

        /// <summary>
        /// Backup Guide is currently booted via the rescue usb device.
        /// </summary>
        BackupBootedUsb = 9,

        /// <summary>
        /// Backup Guide is currently booted via the rescue virtual hard drive (vhd).
        /// </summary>
        BackupBootedVhd = 10,

        /// <summary>
        /// Backup Guide is currently booted via the rescue solid state drive (flash fd).
        /// </summary>
        BackupBootedFlash = 11,

        /// <summary>
        /// Backup Guide is currently booted via the rescue sd-card.
        /// </summary>
        BackupBootedSd = 12,

        /// <summary>
        /// Secure Drive: Booted from Secure USB Drive
        /// </summary>
        SecureDriveBooted = 13,

        /// <summary>
        /// No backup job has been created yet.
        /// </summary>
        NoBackupJobsExist = 14,

        /// <summary>
        /// The server has stopped responding.
        /// </summary>
        SecurityWarning = 15,

        /// <summary>
        /// The server responds again but the system is not monitored yet.
        /// </summary>
        Unmonitored = 16,

        /// <summary>
        /// A restore is currently in progress.
        /// </summary>
        RestoreInProgress = 17
    }
    #endregion

    /// <summary>
    /// A bit-field that holds the names of the interface types which can connected to.
    /// DeviceInterfaces interfaces;
    /// // Set combination interface flags using logical OR.
    /// interfaces = DeviceInterfaces.Usb | DeviceInterfaces.Sd;
    /// // Use logical AND to test for interface membership.
    /// bool SataDef = (interfaces&amp;DeviceInterfaces.Sata) != 0;
    /// bool UsbDef = (interfaces&amp;DeviceInterfaces.Usb) != 0;
    /// bool SdDef = (interfaces&amp;DeviceInterfaces.Sd) != 0;
    /// bool FireDef = (interfaces&amp;DeviceInterfaces.Firewire) != 0;
    /// // Use bitwise-XOR to toggle members.
    /// interfaces = interfaces^DeviceInterfaces.Usb;
    /// </summary>
    [Flags]
    public enum DeviceInterfaces : uint {
        /// <summary>
        /// No interface bits set.
        /// </summary>
        None = 0,
        Sata = 0x00000001,
        Usb = 0x00000002,
        Sd = 0x00000004,
        Firewire = 0x00000008,
        Vhd = 0x00000010,
        Network = 0x00000020,
        NetworkMap = 0x00000040,
        Dynamic = 0x00000080,
        Iscsi = 0x00000100,
        /// <summary>
        /// Bits 16 and above hold device states, not bus types, so they can be combined with one
        /// interface bit.
        /// </summary>
        Removable = 0x00010000,
        Bootable = 0x00040000,
        Unavailable = 0x00080000,
        /// <summary>
        /// Every bit is set, including the unnamed ones, so testing any flag against this value is
        /// always true.
        /// </summary>
        MaxAll = 0xffffffff
    }

    #region Direct Copy File

    #region enum CopyFileCallbackAction
    /// <summary>
    ///   <para>
    /// Specifies how CopyFile2 should proceed.
    ///   </para>
    /// </summary>
    public enum CopyFileCallbackAction {
        /// <summary>
        /// Continue the copy operation.
        /// </summary>
        Continue = 0,
        /// <summary>
        /// Cancels the copy operation. CopyFile2 returns false and GetLastError returns ERROR_REQUEST_ABORTED.
        /// </summary>
        Cancel = 1,
        /// <summary>
        /// Stops the copy operation and stores enough state information in the destination file to enable the copy operation to be resumed if the CopyFile2 is called with the COPY_FILE_RESTARTABLE flag set.
        /// </summary>
        Stop = 2,
        /// <summary>
        /// Quiets the remaining copy operations. Windows Vista and earlier: This value is not supported.
        /// </summary>
        Quiet = 3
    }
    #endregion

    #region delegate CopyFileCallback
    /// <summary>
    ///   <para>
    /// An application-defined callback function used with the CopyFile2 function.
    ///   </para>
    /// </summary>
    /// <returns>
    ///   <para>A CopyFileCallbackAction value that tells CopyFile2 how to proceed.</para>
    /// </returns>
    /// <remarks>
    ///   <para>CopyFileCallback is a placeholder for an application-defined function name.</para>
    /// </remarks>
    public delegate CopyFileCallbackAction CopyFileCallback(
      string name,
       ulong totalFileSize,
       ulong totalBytesTransferred
    );
    #endregion

    #region enum CopyFileOptions
    /// <summary>
    ///   <para>
    /// Specifies the behavior that the system should follow when copying the source file to the destination file.
    ///   </para>
    /// </summary>
    [Flags]
    public enum CopyFileOptions {
        /// <summary>
        /// No options.
        /// </summary>
        None = 0,
        /// <summary>
        /// If the destination file already exists, the copy operation fails.
        /// </summary>
        FailIfDestinationExists = 1,
        /// <summary>
        /// If a network error occurs during the copy operation, CopyFile2 can retry and the doubt file transfer will resume from there very fast. 
        /// </summary>
        Restartable = 2,
        /// <summary>
        /// An encrypted source file can be copied to a decrypted destination.
        /// </summary>
        AllowDecryptedDestination = 8,
        /// <summary>
        /// The value is 11; the unused bit 4 is left out.
        /// </summary>
        All = Restartable | FailIfDestinationExists | AllowDecryptedDestination
    }
    #endregion
    #endregion
}
