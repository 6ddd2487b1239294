/*
 * Asks a service over a PipeClient to enable or disable access to a drive identified by its
 * signature, then shows the reply in a PopupDialog and stores the outcome in BackupConfig.
 * EnableDriveAccess saves the requested state in mDisable and sends a DisableDriveAccess message.
 * MessageReceived, subscribed at construction, handles a DisableDriveAccessDone reply on the UI
 * thread and reads mDisable again there. Sending and subscribing each happen only if the pipe is
 * connected at the moment of the call.
 */
namespace MessageWindow
{
	using System;
	using System.Linq;
	using System.Runtime.InteropServices;
	using System.Threading;
	using System.Windows;
	using System.Windows.Threading;

	using BackupUtilities;

	using Shared;

	internal class SecureInternalDrive
	{
		#region Object Overrides

		#region Constructors and Destructor

		/// <summary>
		/// If the pipe is not connected at construction, this instance never subscribes
		/// MessageReceived.
		/// </summary>
		public SecureInternalDrive()
		{
			// retain existing Server Pipe
			if (!mServicePipe.Connected)
			{
				return;
			}

			// add Callback that gets called when we receive a message from server
			mServicePipe.MessageFromServer += new PipeClient.MessageReceivedFromServer(MessageReceived);
		}

		#endregion

		#endregion

		#region Public Methods

		public void EnableDriveAccess(bool disable, string driveSignature)
		{
			// retain existing Server Pipe
			if (!mServicePipe.Connected)
			{
				return;
			}

			mDisable = disable;
			mDriveSignature = driveSignature;
			// send message to Service
			PipeServer.MessageStruct mess = default(PipeServer.MessageStruct);
			mess.id = PipeServer.MessageFlag.DisableDriveAccess;
			// For example, disable = true with signature "1234ABCD" sends "/DISABLE /SIG
			// 1234ABCD".
			mess.message = (mDisable ? "/DISABLE " : "/ENABLE ") + "/SIG " + mDriveSignature;
			mServicePipe.SendMessage(mess);
			mLog.LogText("chkRemoveBootMenu: SendMessage=DisableDriveAccess");
		}

		public void MessageReceived(byte[] message)
		{
			try
			{
				// The first byte carries the message flag, and any other flag is ignored.
				if (message[0] == (byte)PipeServer.MessageFlag.DisableDriveAccessDone)
				{
					mLog.LogText("MessageReceived=DisableDriveAccessDone");
					// Invoke is synchronous and ShowDialog runs inside the delegate, so the pipe
					// callback thread waits until the user dismisses the dialog.
					Application.Current.Dispatcher.Invoke(DispatcherPriority.ApplicationIdle, new ThreadStart(delegate()
						{
							PipeServer.MessageStruct mess = GetServerMessage(message);

							var okMessage = this.mDisable
								? "Access to the internal drive has been disabled."
								: "Access to the internal drive has been enabled.";
							var errorMessage = "Error Occurred";
							// Any reply text other than exactly "OK" is shown as an error, and the
							// config is left unchanged.
							var displayMessage = mess.message == "OK" ? okMessage : errorMessage;

							var msg = new PopupDialog(SkinSettingsAccess.ProductName, displayMessage, false);
							msg.ShowDialog();

							// Runs after the dialog closes and, only when the reply is "OK", records
							// the state that was requested.
							if (mess.message == "OK") BackupConfig.Instance.SecureInternalEnable = !mDisable;
						}));
				}
			}
			catch (Exception ex)
			{
				mLog.LogError("MessageReceived: " + "Exception=" + ex.Message);
			}
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// Copies the first sizeof(MessageStruct) bytes into unmanaged memory and marshals them
		/// back into the struct. A shorter array makes Marshal.Copy throw, and the exception passes
		/// out through Invoke to MessageReceived's catch.
		/// </summary>
		private PipeServer.MessageStruct GetServerMessage(byte[] message)
		{
			int size = Marshal.SizeOf(typeof(PipeServer.MessageStruct));
			IntPtr unmanagedPointer = Marshal.AllocHGlobal(size);
			Marshal.Copy(message, 0, unmanagedPointer, size);
			PipeServer.MessageStruct retStruct = (PipeServer.MessageStruct)Marshal.PtrToStructure(unmanagedPointer, typeof(PipeServer.MessageStruct));
			Marshal.FreeHGlobal(unmanagedPointer);

			return retStruct;
		}

		#endregion

		#region Data Declarations

		private static Logging mLog = new Logging(Logging.LogFile.BackupMonitor);
		private PipeClient mServicePipe = new PipeClient(PipeAccess.Service, Logging.LogFile.BackupMonitor);
		/// <summary>
		/// The state requested most recently: a second request sent before the first reply arrives
		/// replaces the value that the reply is interpreted against.
		/// </summary>
		private bool mDisable;
		private string mDriveSignature = string.Empty;


		#endregion
	}
}
