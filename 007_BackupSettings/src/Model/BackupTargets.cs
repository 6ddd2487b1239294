using System;
using System.ComponentModel;
using BackupUtilities;

namespace BackupSettings.Model
{
    /// <summary>
    /// One entry of the job browser's target list: a drive, a mapped share or the network node.
    /// Display is the drive the user sees; it differs from RootDir only for a mapped share
    /// (RootDir "\\server\share", Display "Z:\").
    /// </summary>
    public class BackupTargets : INotifyPropertyChanged
    {
        private bool mIsTargetSelected;

        public BackupTargets(string rootDir, string volumeLabel, long totalSize, long freeSpace, DeviceInterfaces deviceInterface, bool isConnected)
            : this(rootDir, rootDir, volumeLabel, totalSize, freeSpace, deviceInterface, isConnected)
        {
        }

        public BackupTargets(string rootDir, string display, string volumeLabel, long totalSize, long freeSpace, DeviceInterfaces deviceInterface, bool isConnected)
        {
            RootDir = rootDir;
            Display = display;
            VolumeLabel = volumeLabel;
            TotalSize = totalSize;
            FreeSpace = freeSpace;
            DeviceInterface = deviceInterface;
            IsConnected = isConnected;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string RootDir { get; set; }
        public string Display { get; set; }
        public string VolumeLabel { get; set; }
        public long TotalSize { get; set; }
        public long FreeSpace { get; set; }
        public DeviceInterfaces DeviceInterface { get; set; }
        public bool IsConnected { get; set; }
        // The restore program's target tooltip: "E: <label>", capacity and free space.
        public string TooltipHeader { get; set; }
        public string CapacityStr { get; set; }
        public string FreeSpaceStr { get; set; }

        public bool IsTargetSelected
        {
            get { return mIsTargetSelected; }
            set
            {
                mIsTargetSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsTargetSelected"));
            }
        }

        public bool IsSdDevice { get { return (DeviceInterface & DeviceInterfaces.Sd) != 0; } }
        public bool IsUsbDevice { get { return (DeviceInterface & DeviceInterfaces.Usb) != 0; } }
        public bool IsFlashDrive { get { return (DeviceInterface & DeviceInterfaces.Removable) != 0; } }
        public bool IsNetworkDevice { get { return (DeviceInterface & DeviceInterfaces.Network) != 0; } }
        public bool IsMappedNetworkDevice { get { return (DeviceInterface & DeviceInterfaces.NetworkMap) != 0; } }

        /// <summary>
        /// The drive Windows runs from.
        /// </summary>
        public bool IsSourceDevice
        {
            get { return RootDir.StartsWith(System.IO.Path.GetPathRoot(Environment.SystemDirectory), StringComparison.OrdinalIgnoreCase); }
        }
    }
}
