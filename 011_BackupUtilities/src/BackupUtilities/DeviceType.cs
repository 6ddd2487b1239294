using System;

namespace BackupUtilities
{
    /// <summary>
    /// Bits of the device "type" value in DeviceList.xml. The bus bits match DeviceInterfaces;
    /// bit 16 marks removable media and bit 19 a removable device written back while absent.
    /// </summary>
    [Flags]
    public enum DeviceType : uint
    {
        USB = 0x00000002,
        SD = 0x00000004,
        VHD = 0x00000010,
        RemovableMedia = 0x00010000,
        RemovableMediaUnavailable = 0x00080000
    }
}
