/*
 * Win32 interop for device-change notifications: the native functions, message and event codes,
 * and filter structure used to register for disk interface arrivals and removals.
 */
namespace BackupServer;

using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

[SuppressMessage("ReSharper", "InconsistentNaming")]
internal class Win32
{
    /// <summary>
    /// Sequential layout keeps the fields in native header order, so an instance can be marshaled
    /// into the unmanaged filter passed to RegisterDeviceNotification.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class DEV_BROADCAST_DEVICEINTERFACE
    {
        public int dbcc_size;
        public int dbcc_devicetype;
        public int dbcc_reserved;
        public System.Guid dbcc_classguid;
        public short dbcc_name;
    }

    public const int WM_DEVICECHANGE = 0x0219;
    public const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
    public const int DBT_DEVICEARRIVAL = 0x8000;
    /// <summary>
    /// A Flags value of zero means hRecipient is a window handle.
    /// </summary>
    public const int DEVICE_NOTIFY_WINDOW_HANDLE = 0;
    public const int DBT_DEVTYP_DEVICEINTERFACE = 5;

    [DllImport("user32.dll", SetLastError = true)]
    public static extern IntPtr RegisterDeviceNotification(IntPtr hRecipient, IntPtr NotificationFilter, int Flags);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern IntPtr UnregisterDeviceNotification(IntPtr handle);
    
    [DllImport("kernel32.dll")]
    public static extern int GetLastError();
    
    public static System.Guid GUID_DEVINTERFACE_DISK = new System.Guid("53f56307-b6bf-11d0-94f2-00a0c91efb8b");
}
