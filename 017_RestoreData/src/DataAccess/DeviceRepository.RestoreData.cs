namespace BackupSettings.DataAccess
{
    /// <summary>
    /// The restore program's part of DeviceRepository (shared from 007); it never builds a rescue
    /// flash drive.
    /// </summary>
    public partial class DeviceRepository
    {
        private partial bool IsCreateFlashDriveNow()
        {
            return false;
        }
    }
}
