using System.ComponentModel;
using BackupUtilities;

namespace BackupSettings.Model
{
    /// <summary>
    /// A VHD of the VHD list (VhdList), as the VHD pages show it.
    /// </summary>
    public class Vhds : INotifyPropertyChanged
    {
        private VhdAttachStatus mVhdAttachStatus;

        public event PropertyChangedEventHandler PropertyChanged;

        public string VhdPath { get; set; }
        public ulong VhdCapacity { get; set; }

        public VhdAttachStatus VhdAttachStatus
        {
            get { return mVhdAttachStatus; }
            set
            {
                mVhdAttachStatus = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("VhdAttachStatus"));
            }
        }

        public bool IsVhdAttached { get { return VhdAttachStatus == VhdAttachStatus.Attached; } }

        /// <summary>
        /// The VHD's host drive is there (the VHD is not disconnected).
        /// </summary>
        public bool IsVhdAvailable { get { return VhdAttachStatus != VhdAttachStatus.Disconnected && VhdAttachStatus != VhdAttachStatus.Unknown; } }
    }
}
