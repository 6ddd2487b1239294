/*
 * Runs the server as a hidden window whose constructor starts BackupServer, hands the watcher
 * group's start and stop methods to static callbacks and, unless uninstalling, starts watching.
 * The static fields create the config reference and the five SQLite databases when Form1 is first
 * used, and other server code reaches them through the class. SetVisibleCore forces a window
 * handle while keeping the form hidden. That handle's creation registers for disk-interface
 * notifications, and its destruction unregisters them. WndProc hands disk arrivals and removals to
 * the thread pool, where DeviceChanged rebuilds the device list and sends DeviceChange on the
 * service pipe.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using BackupUtilities;
using SqlItemQueue;

namespace BackupServer
{
    /// <summary>
    /// Hidden host window of the server: it starts the pipes and the watcher group, and receives
    /// the disk arrival and removal notifications.
    /// </summary>
    class Form1 : Form
    {
        /// <summary>
        /// Set by the constructor, so it stays null until the first Form1 is built.
        /// </summary>
        public static Form1 Instance = null;

        public static BackupConfig mBackupConfig = BackupConfig.Instance;

        /// <summary>
        /// One SQLiteFiles per database type, each created during Form1's static initialization and
        /// given the server log.
        /// </summary>
        public static SQLiteFiles mDbTransaction = new SQLiteFiles(SqlDatabaseType.SqlTransaction, BackupServer.mServerLog);
        public static SQLiteFiles mDbSchedule = new SQLiteFiles(SqlDatabaseType.SqlSchedule, BackupServer.mServerLog);
        public static SQLiteFiles mDbPause = new SQLiteFiles(SqlDatabaseType.SqlPause, BackupServer.mServerLog);
        public static SQLiteFiles mDbBackup = new SQLiteFiles(SqlDatabaseType.SqlBackup, BackupServer.mServerLog);
        public static SQLiteFiles mDbErrors = new SQLiteFiles(SqlDatabaseType.SqlErrors, BackupServer.mServerLog);

        /// <summary>
        /// Both are assigned in the constructor to the watcher group's methods, so they are null
        /// until a Form1 exists; Dispatch calls them for the file watcher, stop-all and uninstall
        /// messages.
        /// </summary>
        public static ScheduledBackup.StartWatcherDelegate mStartWatcherCallback = null;
        public static ScheduledBackup.StartWatcherDelegate mStopWatcherCallback = null;

        /// <summary>
        /// The file watcher group, one TurboWatcher per job item.
        /// </summary>
        public WatcherGroup fw = new WatcherGroup();

        /// <summary>
        /// Zero means not registered, which lets OnHandleDestroyed skip the unregister call.
        /// </summary>
        private IntPtr mDeviceNotify = IntPtr.Zero;

        public Form1()
        {
            Instance = this;
            ShowInTaskbar = false;
            WindowState = FormWindowState.Minimized;

            BackupServer.Start();

            // ScheduledBackup receives the same start delegate that Form1 keeps in its field.
            ScheduledBackup.mStartWatcherCallback = mStartWatcherCallback = fw.StartWatcher;
            mStopWatcherCallback = fw.StopWatcher;
            // The callbacks are assigned even for the uninstaller, so later messages can still
            // start or stop the watchers; only the initial start is skipped.
            if (!BackupServer.mUninstaller)
            {
                fw.StartWatcher();
            }
        }

        /// <summary>
        /// The window is never shown, but its handle is created so it can receive device
        /// notifications.
        /// </summary>
        protected override void SetVisibleCore(bool value)
        {
            // Creating the handle here is what triggers OnHandleCreated and the device
            // registration, although the form is never shown; passing false keeps it hidden
            // whatever visibility is requested.
            if (!IsHandleCreated)
            {
                CreateHandle();
            }
            base.SetVisibleCore(false);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);

            Win32.DEV_BROADCAST_DEVICEINTERFACE filter = new Win32.DEV_BROADCAST_DEVICEINTERFACE();
            // The size field must hold the marshalled size of the structure, and the
            // disk-interface class GUID limits the notifications to disk devices.
            filter.dbcc_size = Marshal.SizeOf(filter);
            filter.dbcc_devicetype = Win32.DBT_DEVTYP_DEVICEINTERFACE;
            filter.dbcc_classguid = Win32.GUID_DEVINTERFACE_DISK;

            // The filter is copied into unmanaged memory only for the registration call and is
            // freed as soon as that call returns.
            IntPtr buffer = Marshal.AllocHGlobal(filter.dbcc_size);
            Marshal.StructureToPtr(filter, buffer, false);
            mDeviceNotify = Win32.RegisterDeviceNotification(Handle, buffer, Win32.DEVICE_NOTIFY_WINDOW_HANDLE);
            Marshal.FreeHGlobal(buffer);

            // A failed registration is only logged: the window keeps running but gets no disk
            // notifications.
            if (mDeviceNotify == IntPtr.Zero)
            {
                BackupServer.mServerLog.LogError("OnHandleCreated: RegisterDeviceNotification error=" + Win32.GetLastError());
            }
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            if (mDeviceNotify != IntPtr.Zero)
            {
                Win32.UnregisterDeviceNotification(mDeviceNotify);
                mDeviceNotify = IntPtr.Zero;
            }
            base.OnHandleDestroyed(e);
        }

        protected override void WndProc(ref Message m)
        {
            // Only arrival and remove-complete are acted on; the work goes to the thread pool so
            // the window's message loop is not held up, and base.WndProc still sees every message.
            if (m.Msg == Win32.WM_DEVICECHANGE &&
                ((int)m.WParam == Win32.DBT_DEVICEARRIVAL || (int)m.WParam == Win32.DBT_DEVICEREMOVECOMPLETE))
            {
                ThreadPool.QueueUserWorkItem(DeviceChanged);
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Rebuilds the device list and tells the clients; skipped while a format is running, since
        /// the format itself adds and removes volumes, and while a client stopped device watching.
        /// </summary>
        private static void DeviceChanged(object o)
        {
            // Everything is caught and logged, because an unhandled exception on a thread-pool
            // thread ends the process.
            try
            {
                if (BackupServer.mFormatInProgress || !BackupServer.mDeviceWatching)
                {
                    return;
                }
                // The new list is not kept; only its construction is needed here.
                new DeviceList(true, true, BackupServer.mServerLog);

                PipeServer.MessageStruct message = new PipeServer.MessageStruct();
                message.id = PipeServer.MessageFlag.DeviceChange;
                BackupServer.mServicePipe.SendMessage(message);
                BackupServer.mServerLog.LogText("SendMessage=DeviceChange");
            }
            catch (Exception e)
            {
                BackupServer.mServerLog.LogError("DeviceChanged: Exception error=" + e.Message);
            }
        }
    }
}
