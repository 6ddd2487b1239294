/*
 * Connects to a local named pipe as a client, reads incoming blocks on a background thread, and
 * writes fixed-size message structures to it. Connect opens the pipe for overlapped read/write and
 * starts Read, which wraps the handle in an async FileStream and raises MessageFromServer for each
 * block received. When the server end closes or a read fails, Read closes the pipe and starts
 * BackupServer.exe if it is not running. It then retries Connect on the same thread for about ten
 * seconds. Dispose closes the handle and sets a flag that stops this relaunch-and-reconnect path.
 */
using System;
using System.Text;
using System.Threading;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using System.Diagnostics;

namespace BackupUtilities
{
    public class PipeClient : IDisposable
    {
        public const int BUFFER_SIZE = 4096;

        public event MessageReceivedFromServer MessageFromServer;

        private string mPipeName;
        private FileStream mStream;
        private SafeFileHandle mServerHandle;


        public Thread mReadThread;

        /// <summary>
        /// Static, so each new PipeClient replaces the logger that every instance writes to.
        /// </summary>
        private static Logging mAppLog = null;
        /// <summary>
        /// Shared across instances so that only one client at a time checks for and starts the
        /// server process.
        /// </summary>
        private static object mRelaunchLock = new object();

        private bool connected = false;

        private bool disposed;

        public delegate void MessageReceivedFromServer(byte[] message);

        /// <summary>
        /// Tries once more after two seconds if the first attempt finds no pipe. When both attempts
        /// fail the constructor does not throw, and Connected stays false.
        /// </summary>
        public PipeClient(string pipeName, Logging.LogFile logFile)
        {
            mAppLog = new Logging(logFile);
            mPipeName = pipeName;

            Connect();
            if (!Connected)
            {
                Thread.Sleep(2000);
                Connect();
            }
        }

        public bool Connected
        {
            set { connected = value; }
            get { return connected; }
        }

        public string PipeName
        {
            set { mPipeName = value; }
            get { return mPipeName; }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Setting disposed before closing the handle lets the read thread, whose pending read then
        /// fails, see the flag and skip relaunching.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                disposed = true;
                ClosePipe();
            }
            disposed = true;
        }

        public void ClosePipe()
        {
            if (mServerHandle != null) mServerHandle.Close();
        }

        public void Connect()
        {
            this.Connect(true);
        }

        /// <summary>
        /// A failed open leaves an invalid handle and returns without touching connected. With
        /// newThread false, Read runs on the caller's thread and does not return until that
        /// connection ends, which is how the reconnect loop resumes reading.
        /// </summary>
        public void Connect(bool newThread)
        {
            this.mServerHandle = NativeMethods.CreateFile(
                this.mPipeName,
                NativeMethods.FileAccessAPI.GenericRead | NativeMethods.FileAccessAPI.GenericWrite,
                FileShare.None,
                IntPtr.Zero,
                FileMode.Open,
                NativeMethods.FileFlags.Overlapped,
                IntPtr.Zero);

            if (mServerHandle.IsInvalid)
                return;

            mAppLog.LogText("PipeClient::Connect: Connect=true");
            connected = true;
            if (newThread)
            {
                mReadThread = new Thread(this.Read);
                mReadThread.Start();
            }
            else
            {
                this.Read();
            }
        }

        public void Read()
        {
            try
            {
                if (Logging.IsDetailedLogging)
                    mAppLog.LogText("PipeClient::Read: Read init -> OK");
                connected = true;
                // The stream is opened as async because the handle was created with the overlapped
                // flag.
                mStream = new FileStream(mServerHandle, FileAccess.ReadWrite, BUFFER_SIZE, true);

                byte[] buf = new byte[BUFFER_SIZE];
                ASCIIEncoding asen = new ASCIIEncoding();

                while (true)
                {
                    int count = 0;

                    // Exits quietly if mReadThread has not been started or has already stopped.
                    if ((mReadThread.ThreadState & (System.Threading.ThreadState.Stopped | System.Threading.ThreadState.Unstarted)) != 0)
                    {
                        return;
                    }

                    try
                    {
                        // Blocks until data arrives; a message larger than BUFFER_SIZE arrives
                        // over several reads.
                        count = mStream.Read(buf, 0, BUFFER_SIZE);
                    }
                    catch (ThreadAbortException ex)
                    {
                        // seems we get this if the app is shutting down ...
                        return;
                    }
                    catch (Exception e)
                    {
                        // seems we get this if the app is shutting down ...
                        mAppLog.LogText("PipeClient::Read: mStream.Read exception=" + e.Message);
                        break;
                    }

                    // A zero-byte read means the server closed its end.
                    if (count == 0) // Server disconnected
                    {
                        mAppLog.LogText("PipeClient::Read: Server disconnected");
                        break;
                    }        

                    if (MessageFromServer != null)
                        this.MessageFromServer(buf);
                }
            }
            catch (ThreadAbortException ex)
            {
                // seems we get this if the app is shutting down ...
                return;
            }
            catch (Exception e)
            {
                mAppLog.LogText("PipeClient::Read: Exception=" + e.Message);
            }

            try
            {
                mStream.Close();
                mServerHandle.Close();
                mAppLog.LogText("PipeClient::Read: mStream closed");
                // A disposed client stops here without relaunching or reconnecting.
                if (disposed)
                    return;

                // wait to give the service a chance to start back up
                System.Threading.Thread.Sleep(1000);

                // try to relaunch
                lock (mRelaunchLock)
                {
                    // The server is started only outside debugging and only when no BackupServer
                    // process is found, using BackupServer.exe in the application folder.
                    if (!Logging.IsDebuggingActive && !BackupUtil.IsProcessRunning("BackupServer"))
                    {
                        Process process = new Process();
                        process.StartInfo.FileName = Logging.GetAppPath(false) + "\\BackupServer.exe";
                        process.StartInfo.WorkingDirectory = Logging.GetAppPath(false);
                        process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        process.Start();
                    }
                }
                mStream.Close();
                mServerHandle.Close();
                // Cleared so the loop below can tell when a new Connect succeeds.
                connected = false;

                // try to reconnect for about 10 seconds
                int cycles = 20;
                // Allows up to 20 failed attempts 500 ms apart, about ten seconds. A successful
                // Connect(false) does not return until that connection's own reading ends.
                do
                {
                    System.Threading.Thread.Sleep(500);
                    if (disposed)
                        break;
                    this.Connect(false);
                    if (Connected)
                    {
                        System.Threading.Thread.Sleep(500);
                        mAppLog.LogText("PipeClient::Read: Re-connection succeeded");
                    }
                    else
                        cycles--;
                } while (!Connected && cycles > 0);
            }
            catch (Exception e)
            {
            }
        }


        /// <summary>
        /// Retries once after three seconds if the first write fails; the outcome of the retry is
        /// not reported.
        /// </summary>
        public void SendMessage(PipeServer.MessageStruct ms)
        {
            if (!SendMessage(ms, true))
            {
                System.Threading.Thread.Sleep(3000);
                SendMessage(ms, true);
            }
        }


        /// <summary>
        /// The bool parameter only selects this overload. The structure is marshalled into a byte
        /// array of its unmanaged size and written in one piece. If no stream exists yet, nothing
        /// is sent and the result is still true.
        /// </summary>
        public bool SendMessage(PipeServer.MessageStruct ms, bool dummy)
        {
            bool noErrors = true;

            try
            {
                if (mStream != null)
                {
                    byte[] buf = new byte[Marshal.SizeOf(ms)];
                    // Pinning keeps the array in place while StructureToPtr copies the struct into
                    // it. The handle is freed before the write, because only the array's contents
                    // are written.
                    GCHandle pinnedPacket = GCHandle.Alloc(buf, GCHandleType.Pinned);
                    Marshal.StructureToPtr(ms, pinnedPacket.AddrOfPinnedObject(), false);
                    pinnedPacket.Free();


                    try
                    {
                        mStream.Write(buf, 0, buf.Length);
                        mStream.Flush();
                    }
                    catch (Exception e1)
                    {
                        mAppLog.LogText("PipeClient::SendMessage: Exception error #1=" + e1.Message + " Message=" + ms.id.ToString());
                        noErrors = false;
                    }
                }
            }
            catch (Exception e2)
            {
                mAppLog.LogText("PipeClient::SendMessage: Exception error #2=" + e2.Message + " Message=" + ms.id.ToString());
                noErrors = false;
            }

           return noErrors;
        }
    }
}
