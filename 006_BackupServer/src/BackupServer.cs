using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using BackupEngine;
using BackupUtilities;
using SqlItemQueue;

namespace BackupServer
{
    /// <summary>
    /// Server state shared by the host form, the backup code and the pipe dispatcher.
    /// </summary>
    public static partial class BackupServer
    {
        public static Logging mServerLog = new Logging(Logging.LogFile.Server);
        public static BackupObject mBackupEngine = BackupObject.Instance;

        public static PipeServer mServicePipe = null;
        public static PipeServer mProgressPipe = null;
        public static PipeServer mRestorePipe = null;

        public static bool mBackupInProgress = false;
        public static bool mPauseBackups = false;
        public static bool mFormatInProgress = false;
        public static bool DiskConvert = false;
        public static Guid mJobGuid = Guid.Empty;

        /// <summary>
        /// Set by "/uninstaller": the server only listens and waits for the Uninstall message.
        /// </summary>
        public static bool mUninstaller = false;

        /// <summary>
        /// Makes sure the queue databases exist, then creates the three pipe servers, which start
        /// listening as they are made.
        /// </summary>
        public static void Start()
        {
            new SQLiteFiles(false, mServerLog);

            mServicePipe = new PipeServer(PipeAccess.Service);
            mServicePipe.MessageFromClient += MessageReceived;
            mProgressPipe = new PipeServer(PipeAccess.Progress);
            mBackupEngine.mProgressPipe = mProgressPipe;
            mProgressPipe.MessageFromClient += MessageReceived;
            mRestorePipe = new PipeServer(PipeAccess.Restore);
            mRestorePipe.MessageFromClient += MessageReceived;
            mServerLog.LogText("Start: Pipe servers listening");
        }

        /// <summary>
        /// Handles every message a client sends on any of the three pipes. The pipe reuses its
        /// buffer, so the message is decoded here; it is answered on the thread pool, so a long
        /// request does not hold back the client's next one (a pause or a cancel).
        /// </summary>
        public static void MessageReceived(byte[] message)
        {
            try
            {
                PipeServer.MessageFlag id = (PipeServer.MessageFlag)message[0];
                string args = GetClientMessage(message).message ?? string.Empty;
                ThreadPool.QueueUserWorkItem(o => Dispatch(id, args));
            }
            catch (Exception e)
            {
                mServerLog.LogError("MessageReceived: Exception error=" + e.Message);
            }
        }

        /// <summary>
        /// Starts a Windows service if it is not running and waits up to timeout seconds for it.
        /// </summary>
        public static void StartService(string name, int timeout)
        {
            try
            {
                using (ServiceController sc = new ServiceController(name))
                {
                    if (sc.Status != ServiceControllerStatus.Running)
                    {
                        sc.Start();
                        sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(timeout));
                    }
                    mServerLog.LogText("StartService: " + name + " status=" + sc.Status);
                }
            }
            catch (Exception e)
            {
                mServerLog.LogError("StartService: " + name + " exception error=" + e.Message);
            }
        }

        /// <summary>
        /// A disabled VSS or software shadow copy provider service is set back to manual start,
        /// then both are started.
        /// </summary>
        public static void CheckShadowCopyServices()
        {
            foreach (string name in new string[] { "VSS", "swprv" })
            {
                try
                {
                    using (ServiceController sc = new ServiceController(name))
                    {
                        if (sc.StartType == ServiceStartMode.Disabled)
                        {
                            RunHidden("sc", "config " + name + " start= demand");
                            mServerLog.LogText("CheckShadowCopyServices: " + name + " set to manual start");
                        }
                    }
                }
                catch (Exception e)
                {
                    mServerLog.LogError("CheckShadowCopyServices: " + name + " exception error=" + e.Message);
                }
                StartService(name, 3);
            }
        }

        /// <summary>
        /// args: "[/W] [/R] /Y|/N /MENU name /TARGET signature". Sets (/Y) or clears safe boot on
        /// the boot menu entry named name. Returns 0 on success.
        /// </summary>
        public static uint ToggleSafeMode(string args)
        {
            uint result = 1;
            try
            {
                int menu = args.IndexOf("/MENU ") + 6;
                int target = args.IndexOf(" /TARGET ");
                bool legacy = false;
                string menuId = new StartupBootMenuWin8(args.Substring(menu, (target == -1 ? args.Length : target) - menu)).GetStartMenuId(ref legacy);
                if (menuId != string.Empty)
                {
                    result = (uint)RunHidden("BcdEdit", args.Substring(0, menu).Contains("/Y ") ? "/set " + menuId + " safeboot minimal" : "/deletevalue " + menuId + " safeboot");
                }
                mServerLog.LogText("ToggleSafeMode: " + args + " result=" + result);
            }
            catch (Exception e)
            {
                mServerLog.LogError("ToggleSafeMode: Exception error=" + e.Message);
            }
            return result;
        }

        /// <summary>
        /// Disables (1) or enables (0) access to a protected device and records it in the device
        /// list; with reply set, TargetStatusDone is sent to the clients.
        /// </summary>
        public static void UpdateDisabledDevice(string device, int disable, bool reply)
        {
            uint result = NativeMethods.DISABLE_HOST_DEVICE_ACCESS((uint)disable, device);
            new DeviceList(true, mServerLog).SetProtectedDevice(device, disable == 1);
            mServerLog.LogText("UpdateDisabledDevice: " + device + " disable=" + disable + " result=" + result);

            if (reply)
            {
                PipeServer.MessageStruct message = new PipeServer.MessageStruct();
                message.id = PipeServer.MessageFlag.TargetStatusDone;
                message.message = result.ToString();
                mServicePipe.SendMessage(message);
                mServerLog.LogText("SendMessage=TargetStatusDone");
            }
        }

        private static int RunHidden(string fileName, string arguments)
        {
            using (Process p = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden }))
            {
                p.WaitForExit();
                return p.ExitCode;
            }
        }
    }
}
