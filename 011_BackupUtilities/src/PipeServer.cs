/*
 * Runs a named-pipe server that exchanges fixed-layout binary messages with several local client
 * processes at once. The constructor starts a listen thread that creates one message-mode pipe
 * instance after another. That thread blocks until a client connects to the instance, then hands
 * the connected instance to its own Read thread. Each Read thread raises MessageFromClient for
 * every message that arrives and removes its client from the shared clients list when the pipe
 * ends. SendMessage marshals a MessageStruct or ProgressStruct into bytes and writes them to every
 * listed client, and ClosePipe, reached through Dispose or the finalizer, closes all handles so
 * the blocked threads return.
 */
using System;
using BackupUtilities;
using System.Collections.Generic;
using System.Text;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Net.NetworkInformation;

public class PipeServer : IDisposable
{
#pragma warning disable IDE1006 // Naming Styles
    /// <summary>
    /// FILE_FLAG_OVERLAPPED is needed because Read wraps each handle in an asynchronous FileStream,
    /// and ClosePipe cancels pending I/O with CancelIoEx.
    /// </summary>
    public const uint DUPLEX = (0x00000003);
    public const uint FILE_FLAG_OVERLAPPED = (0x40000000);
    public const int PIPE_TYPE_BYTE = 0x00000000;
    public const int PIPE_TYPE_MESSAGE = 0x00000004;
    public const int PIPE_READMODE_BYTE = 0x00000000;
    public const int PIPE_READMODE_MESSAGE = 0x00000002;
    public const int PIPE_WAIT = 0x00000000;
    public const int PIPE_NOWAIT = 0x00000001;
    /// <summary>
    /// ConnectNamedPipe reports this when the client opened the instance before the call, and the
    /// listen loop counts it as a successful connection.
    /// </summary>
    private const int ERROR_PIPE_CONNECTED = 535;

#pragma warning restore IDE1006 // Naming Styles

	private Logging mLog = new Logging(Logging.LogFile.Server);

	private bool disposed = false;
	/// <summary>
	/// Sets the size of both pipe buffers of each instance and of Read's receive buffer; the two
	/// marshalled structs (1002 and 1029 bytes) each fit in one buffer.
	/// </summary>
	public const int BUFFER_SIZE = 4096;

    /// <summary>
    /// The flag is the first byte of each marshalled struct, so values must stay within 0–255.
    /// Implicit numbering runs from 1 to 114 at CheckForOpenHandlesDone, and the explicit 115–119
    /// continue that run. A member inserted or moved above them would shift the later values and
    /// collide with BackupInProgressStartResponse, changing the byte both ends agree on.
    /// </summary>
    public enum MessageFlag : byte
    {
        ProgessUpdate = 1,
        ProgessUpdateResponse,
        DeviceChange,
        DefaultPartitions,
        DefaultPartitionsDone,
        PartitionAndFormatDevice,
        UpdateVhdStatus,
        UpdateVhdStatusDone,
        CreateVhd,
        CreateVhdDone,
        AttachVhd,
        AttachVhdDone,
        DetachVhd,
        DetachVhdDone,
        WaitingForBackup,
        LaunchBackup,
        FullBackupCapacityInfo,
        UpdateUIForNextBackupItem,
        ScanningProcessDone,
        PreparingShadowCopy,
        PerformingRegistryBackup,
        PurgingVersions,
        BackupComplete,
        PauseBackup,
        BackupPaused,
        ResumeBackup,
        BackupResumed,
        CancelBackup,
        IsBackupInProgress,
        BackupInProgressResponse,
        StopAllServices,
        Uninstall,
        UninstallDone,
        StartDeviceWatching,
        StopDeviceWatching,
        CreateSchedule,
        ScheduleCreated,
        UpdateBackupJobsFromExtList,
        MakeFlashDriveActive,
        FlashDriveActivated,
        PartitionAndFormatVhdHost,
        VhdHostFormatted,
        ShutDownSystem,
        FormatDriveAtClient,
        ClientFormatDone,
        InstallRemovableMediaDriver,
        RemovableMediaDriverDone,
        RollbackDriver,
        RollbackDriverDone,
		UninstallDriver,
		UninstallDriverDone,
		UpdateUsbBootValuesOnTimer,
		IsStartupBootMenu,
		IsStartupBootMenuDone,
		CreateStartupBootMenu,
		CreateStartupBootMenuDone,
		RemoveStartupBootMenu,
		RemoveStartupBootMenuDone,
		ToggleLegacyBootMenu,
		ToggleLegacyBootMenuDone,
		EncryptBackupVolumes,
		EncryptBackupVolumesDone,
		EncryptUnlockVolumes,
		EncryptUnlockVolumesDone,
		EncryptLockVolumes,
		EncryptLockVolumesDone,
		EncryptToggleAutoUnlock,
		EncryptToggleAutoUnlockDone,
		EncryptGetDeviceStatus,
		EncryptGetDeviceStatusDone,
		EncryptChangePassword,
		EncryptChangePasswordDone,
		EncryptNumericPassword,
		EncryptNumericPasswordDone,
		EncryptProgress,
		EncryptLockOnComplate,
		ToggleLogging,
		ToggleLoggingDone,
		MonitorCollapse,
		MonitorExpand,
		GetIncrementalSystemTotal,
		IncrementalSystemTotalDone,
		ToggleMonitoring,
		ToggleAutorun,
		RestoreData,
		RestoreDataDone,
		ScanningRestoreDone,
		DeleteCloudData,
		DeleteCloudDataDone,
		RestoreProgress,
		CancelRestore,
		PauseRestore,
		ResumeRestore,
		DisableDriveAccess,
		DisableDriveAccessDone,
		TargetStatus,
		TargetStatusDone,
		StartFileWatcher,
		StopFileWatcher,
		PurgeDataBackupFolders,
		IsDataVaultCreated,
		IsDataVaultCreatedDone,
		ToggleSafeMode,
		ToggleSafeModeDone,
		IsBootingSafeMode,
		IsBootingSafeModeDone,
		IsBootingBiosBootMenu,
		IsBootingBiosBootMenuDone,
		EncryptEnableTpm,
		ToggleLargeFileIncremental,
		LaunchBackupDisplay,
		PartitionAndFormatDisplay,
		CheckForOpenHandles,
		CheckForOpenHandlesDone,
		BackupInProgressStartResponse = 115,
		BackupInProgressStopResponse = 116,
		BackupInProgressCancelResponse = 117,
		ServerBecomingUnresponsive = 118,
		ServerBecomingResponsive = 119
	}

	public delegate void MessageReceivedFromClient(byte[] message);
	/// <summary>
	/// Holds the state of one connection; stream stays null until that client's Read thread has
	/// started and opened it.
	/// </summary>
	public class Client
	{
		public SafeFileHandle handle;
		public System.Threading.Thread thread;
		public FileStream stream;
	}

	/// <summary>
	/// Holds the instance most recently created by the listen loop; while the loop waits in
	/// ConnectNamedPipe this is the waiting instance that ClosePipe targets.
	/// </summary>
	private SafeFileHandle mClientHandle;
	string mPipeName;
	public event MessageReceivedFromClient MessageFromClient;
	Thread listenThread;
	/// <summary>
	/// The listen thread adds entries, each Read thread removes its own, and the send methods walk
	/// a ToArray copy.
	/// </summary>
	List<Client> clients;
	bool running;

	public PipeServer(string pipeName)
	{
		mPipeName = pipeName;
		clients = new List<Client>();
		this.Start();
	}

	~PipeServer()
	{
		Dispose(false);
	}

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	/// <summary>
	/// The Dispose() path and the finalizer path both close the pipe; the disposed flag limits
	/// ClosePipe to the first call.
	/// </summary>
	private void Dispose(bool disposing)
	{
		if (!disposed)
		{
			ClosePipe();
		}
		disposed = true;
	}

	private void ClosePipe()
	{
		try
		{
			// Closing each connected handle ends that client's blocked stream.Read, so its Read
			// thread leaves the loop and removes itself from clients.
			for (int i = 0; i < clients.Count; i++)
			{
				try { clients[i].handle.Close(); } catch (Exception e) { mLog.LogError("PipeServer::ClosePipe: handle.Close -> Exception error=" + e.Message); }
			}

			if (mClientHandle != null)
			{
				// Non-blocking mode and CancelIoEx act on the newest instance, where the listen
				// thread may be waiting in ConnectNamedPipe, before its handle is closed.
				int newMode = PIPE_NOWAIT;
				SetNamedPipeHandleState(mClientHandle, ref newMode, IntPtr.Zero, IntPtr.Zero);
				CancelIoEx(mClientHandle, IntPtr.Zero);
				mClientHandle.Close();
			}

			if (listenThread != null)
				listenThread.Abort();

		}
		catch (Exception e)
		{
			mLog.LogError("PipeServer::ClosePipe: Exception error=" + e.Message);
		}
		finally
		{
			this.Stop();
		}
	}

	/// <summary>
	/// running is set only after Thread.Start returns, so if Start throws, Running stays false.
	/// </summary>
	public void Start()
	{
		try
		{
			listenThread = new Thread(new ThreadStart(ListenForClients));
			listenThread.Start();
			running = true;
		}
		catch (Exception e)
		{
			mLog.LogError("PipeServer::Start: Exception error=" + e.Message);
		}
	}

	/// <summary>
	/// Only clears the flag that Running reports; threads and handles stay open until ClosePipe.
	/// </summary>
	public void Stop()
	{
		running = false;
	}

	/// <summary>
	/// The listen loop reads the name on each pass, so a new name applies only to pipe instances
	/// created afterwards.
	/// </summary>
	public string PipeName
	{
		get { return mPipeName; }
		set { mPipeName = value; }
	}

	public bool Running
	{
		get { return running; }
	}

	public struct SECURITY_ATTRIBUTES
	{
		public int nLength;
		public IntPtr lpSecurityDescriptor;
		public bool bInheritHandle;
	}

    /// <summary>
    /// With Pack = 1 and Unicode, the 500-character ByValTStr takes 1000 bytes, so the struct
    /// marshals to 1 + 1 + 1000 = 1002 bytes. A longer string is cut to fit with its terminating
    /// null.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
    public struct MessageStruct
    {
        public MessageFlag id;
        public byte value;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 500)]
        public string message;
    }

    /// <summary>
    /// Pack = 1 leaves no padding, so the struct marshals to 1 + 4 + 4 + 8 + 8 + 4 + 1000 = 1029
    /// bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
    public struct ProgressStruct
    {
        public MessageFlag id;
        public int value;
        public int percent;
        public ulong fileSize;
        public ulong bytesBackedup;
        public uint filesBackedup;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 500)]
        public string filename;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern SafeFileHandle CreateNamedPipe(string pipeName, uint dwOpenMode,
        uint dwPipeMode, uint nMaxInstances, uint nOutBufferSize, uint nInBufferSize, uint nDefaultTimeOut,
        IntPtr lpSecurityAttributes);
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern int ConnectNamedPipe(SafeFileHandle hNamedPipe, IntPtr lpOverlapped);
    [DllImport("kernel32.dll")]
    public static extern bool SetNamedPipeHandleState(SafeFileHandle hNamedPipe, ref int lpMode, IntPtr lpMaxCollectionCount, IntPtr lpCollectDataTimeout);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CancelIoEx(SafeFileHandle hFile, IntPtr lpOverlapped);

    /// <summary>
    /// Each pass builds the security descriptor and creates an instance with 255, the Win32 value
    /// for unlimited instances, and 4096-byte buffers. It then blocks until a client opens that
    /// instance. A failed create or connect returns from the loop and ends all further accepting.
    /// </summary>
    private void ListenForClients()
	{
		try
		{
			while(true)
			{
				IntPtr pSa = IntPtr.Zero;
				SECURITY_ATTRIBUTES sa = new SECURITY_ATTRIBUTES();
				// Local signed-in users (the monitor and the other programs run as the user) may read and
				// write; SYSTEM and administrators have full control; network logons are denied.
				System.Security.AccessControl.RawSecurityDescriptor sd = new System.Security.AccessControl.RawSecurityDescriptor("D:(D;;GA;;;NU)(A;;GA;;;SY)(A;;GA;;;BA)(A;;GRGW;;;AU)");
				byte[] descriptor = new byte[sd.BinaryLength];
				sd.GetBinaryForm(descriptor, 0);
				sa.lpSecurityDescriptor = Marshal.AllocHGlobal(descriptor.Length);
				Marshal.Copy(descriptor, 0, sa.lpSecurityDescriptor, descriptor.Length);
				sa.bInheritHandle = false;
				sa.nLength = Marshal.SizeOf(typeof(SECURITY_ATTRIBUTES));
				pSa = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SECURITY_ATTRIBUTES)));
				Marshal.StructureToPtr(sa, pSa, false);

				mClientHandle = CreateNamedPipe(mPipeName, PipeServer.DUPLEX | FILE_FLAG_OVERLAPPED, 
					PIPE_TYPE_MESSAGE | PIPE_READMODE_MESSAGE | PIPE_WAIT, 255, BUFFER_SIZE, BUFFER_SIZE, 0, pSa);

				if (mClientHandle.IsInvalid)
					return;

				// A zero return counts as success only when the last error is
				// ERROR_PIPE_CONNECTED.
				if (ConnectNamedPipe(mClientHandle, IntPtr.Zero) == 0 && Marshal.GetLastWin32Error() != ERROR_PIPE_CONNECTED)
				{
					mClientHandle.Close();
					return;
				}

				// The client is listed before its thread opens the stream, so for a moment senders
				// see a null stream and log it as a null client.
				Client c = new Client();
				c.handle = mClientHandle;
                Thread t = new Thread(new ParameterizedThreadStart(Read));
                c.thread = t;
                clients.Add(c);
                t.Start(c);
            }

		}
		catch ( Exception e)
		{
			mLog.LogError("PipeServer::ListenForClients: Exception error=" + e.Message);
		}
	}


    /// <summary>
    /// Runs on one thread per client, and in message read mode each Read returns one message of up
    /// to 4096 bytes. A result of 0 means the client closed its end. An exception, such as one
    /// caused by ClosePipe closing the handle, also ends the loop.
    /// </summary>
    private void Read(object clientObj)
    {
        Client client = (Client)clientObj;
        client.stream = new FileStream(client.handle, FileAccess.ReadWrite, BUFFER_SIZE, true);

        byte[] readBuffer = new byte[BUFFER_SIZE];
        ASCIIEncoding encoder = new ASCIIEncoding();

        int bytesRead = 0;

        while (true)
        {
            bytesRead = 0;

            try
            {
                bytesRead = client.stream.Read(readBuffer, 0, BUFFER_SIZE);
            }
            catch (Exception e)
            {
                mLog.LogError("PipeServer::Read: stream.Read -> Exception error=" + e.Message);
                break;
            }

            if (bytesRead == 0)
                break;

            // Handlers run on this client's thread, so a slow handler delays only this client's
            // later messages.
            if (MessageFromClient != null)
                MessageFromClient(readBuffer);
        }

        try
        {
            client.stream.Close();
            client.handle.Close();
            clients.Remove(client);
        }
        catch (Exception e)
		{
			mLog.LogError("PipeServer::Read: Exception error=" + e.Message);
		}
	}

	/// <summary>
	/// Calls internal send message.  This function will retry on error.
	/// </summary>
	public int SendMessage(ProgressStruct ps)
	{
		// Retries once, after 100 ms, and only when the first attempt threw. The retry writes to
		// every current client again, including any that got the message before the exception.
		int retVal = SendMessageInternal(ps);
		// Retry on error.
		if (retVal == -1)
		{
			Thread.Sleep(100);
			retVal = SendMessageInternal(ps);
		}

		return retVal;
	}

	/// <summary>
	/// Use for all large file progress updates.
	/// </summary>
	/// <param name="ps">Progress struct</param>
	public int SendMessageInternal(ProgressStruct ps)
	{
		try
		{
			// The array is pinned only while StructureToPtr fills it; after that the bytes are
			// used as an ordinary managed array.
			int size = Marshal.SizeOf(ps);
			byte[] readBuffer = new byte[size];
			GCHandle gcHandle = GCHandle.Alloc(readBuffer, GCHandleType.Pinned);
			Marshal.StructureToPtr(ps, gcHandle.AddrOfPinnedObject(), false);
			gcHandle.Free();

			// Walking a copy keeps the indices fixed even if a Read thread removes its client
			// during the loop.
			Client[] toArray = this.clients.ToArray();
			for (int i = 0; i < toArray.Length; i++)
			{
				Client c = toArray[i];
				if (c != null && c.stream != null)
				{
					c.stream.Write(readBuffer, 0, readBuffer.Length);
					c.stream.Flush();
				}
				else
				{
					mLog.LogError("PipeServer::SendMessage: null client encountered");
				}
			}
		}
		catch (Exception e)
		{
			mLog.LogError("PipeServer::SendMessage: ProgressStruct exception MsgId=" + ps.id + " error=" + e.Message);
			return -1;
		}

		// The count is read after the writes, so it reports the clients listed at that moment, not
		// how many were written to. The result is 0 with no clients and -1 only from the catch.
		if (clients == null)
			return 0;

		return clients.Count;
	}


	/// <summary>
	/// Calls internal send message.  This function will retry on error.
	/// </summary>
	public int SendMessage(MessageStruct ms)
	{
		int retVal = SendMessageInternal(ms);
		// Retry on error.
		if (retVal == -1)
		{
			Thread.Sleep(100);
			retVal = SendMessageInternal(ms);
		}

		return retVal;
	}

	/// <summary>
	/// Use for all general messages.
	/// </summary>
	public int SendMessageInternal(MessageStruct ms)
	{
		try
		{
			int size = Marshal.SizeOf(ms);
			byte[] readBuffer = new byte[size];
			GCHandle gcHandle = GCHandle.Alloc(readBuffer, GCHandleType.Pinned);
			Marshal.StructureToPtr(ms, gcHandle.AddrOfPinnedObject(), false);
			gcHandle.Free();

			Client[] toArray = this.clients.ToArray();
			for (int i = 0; i < toArray.Length; i++)
			{
				Client c = toArray[i];
				if (c != null && c.stream != null)
				{ 
					// A stream that can no longer read, such as one already closed by its Read
					// thread, is skipped with a log entry.
					if (c.stream.CanRead)
					{
						c.stream.Write(readBuffer, 0, readBuffer.Length);
						c.stream.Flush();
					}
					else
					{
						mLog.LogError("PipeServer::SendMessage: unreadable client encountered");
					}
				}
				else
				{
					mLog.LogError("PipeServer::SendMessage: null client encountered");
				}
			}
		}
		catch (Exception e)
		{
			mLog.LogError("PipeServer::SendMessage: MessageStruct exception MsgId=" + ms.id + " error=" + e.Message);
			return -1;
		}

		if (clients == null)
			return 0;

		return clients.Count;
	}
}
