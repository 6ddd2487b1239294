/*
 * Connects to a named pipe as a client, streams everything the server sends to subscribers of
 * MessageFromServer, and writes marshalled message structs back. Connect opens the pipe handle and
 * hands it to Read, either on a new thread or on the caller's thread. Read owns the read loop;
 * when the pipe breaks it closes the stream and handle, starts BackupServer.exe if no such process
 * runs, and retries Connect(false). That call runs the next Read on the same thread, so each
 * reconnection nests a further read loop. SendMessage writes through the FileStream that Read
 * creates, so nothing is sent before the first Read.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Logging;

namespace BackupUtilities
{
    public class PipeClient : IDisposable
    {
        /// <summary>
        /// Size of both the FileStream buffer and each read; a read returns at most this many
        /// bytes.
        /// </summary>
        public const int BUFFER_SIZE = 4096;

        public delegate void MessageReceivedFromServer(byte[] message);
        public event MessageReceivedFromServer MessageFromServer;

        private string mPipeName = string.Empty;

        private FileStream mStream;
        private SafeFileHandle mServerHandle = null;

        public Thread mReadThread = null;
        private bool connected;
        private bool disposed;

        /// <summary>
        /// Static, so every PipeClient shares one logger, and each constructor replaces it with one
        /// for its own log file.
        /// </summary>
        private static Logging.Logging mAppLog = null;
        /// <summary>
        /// Static lock, so all clients in the process take turns checking for and launching the
        /// server.
        /// </summary>
        private static object mRelaunchLock = new object();

        /// <summary>
        /// Tries to connect twice, 2 seconds apart; if both attempts fail the object still exists
        /// with Connected false and no read thread.
        /// </summary>
        public PipeClient(string pipeName, Logging.LogFile logFile)
        {
            mAppLog = new Logging.Logging(logFile);
            mPipeName = pipeName;
            Connect();
            if (Connected == false)       
            {
                Thread.Sleep(2000);
                Connect();
            }
        }

        public bool Connected
        {
            get
            {
                return connected;
            }

            set
            {
                connected = value;
            }
        }

        public string PipeName
        {
            get
            {
                return mPipeName;
            }

            set
            {
                mPipeName = value;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Closes only the handle; Read checks the disposed flag before it relaunches the server or
        /// reconnects.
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
            if (mServerHandle != null)
                mServerHandle.Close();
        }

        public void Connect()
        {
            Connect(true);
        }

        /// <summary>
        /// The handle is opened for overlapped I/O to match the asynchronous FileStream that Read
        /// wraps around it. An invalid handle returns quietly and leaves the connected flag
        /// unchanged.
        /// </summary>
        public void Connect(bool newThread)
        {
            mServerHandle = NativeMethods.CreateFile(mPipeName, NativeMethods.FileAccessAPI.GenericRead | NativeMethods.FileAccessAPI.GenericWrite, FileShare.None, IntPtr.Zero, FileMode.Open, NativeMethods.FileFlags.Overlapped, IntPtr.Zero);
            if (mServerHandle.IsInvalid)
                return;

            mAppLog.LogText("PipeClient::Connect: Connect=true");
            connected = true;

            // With newThread false, Read blocks the caller until the pipe closes and any
            // reconnection ends.
            if (newThread)
            {
                // the read runs forever so it has to run on a seperate thread
                mReadThread = new Thread(new ThreadStart(Read));
                mReadThread.Start();
            }
            else
                Read();
        }

        /// <summary>
        /// Reads data from server
        /// </summary>
        public void Read()
        {
            try
            {
                if( Logging.Logging.IsDetailedLogging )
                    mAppLog.LogText("PipeClient::Read: Read init -> OK");

                connected = true;
                mStream = new FileStream(mServerHandle, FileAccess.ReadWrite, BUFFER_SIZE, true);
                byte[] buffer = new byte[BUFFER_SIZE];

                while (true)
                {
                    int bytesRead = 0;

                    // is the thread unavailable?
                    if ((mReadThread.ThreadState & (System.Threading.ThreadState.Unstarted | System.Threading.ThreadState.Stopped)) != 0)
                        return;

                    try
                    {
                        // Blocks until the server writes; a zero count means the server closed its
                        // end of the pipe.
                        bytesRead = mStream.Read(buffer, 0, BUFFER_SIZE);
                    }
                    catch (System.Threading.ThreadAbortException tae)
                    {
                        return;
                    }
                    catch (Exception ex)
                    {
                        mAppLog.LogError("PipeClient::Read: mStream.Read exception=" + ex.Message);
                        break;
                    }

                    // is Server disconnected ?
                    if (bytesRead == 0)
                    {
                        mAppLog.LogText("PipeClient::Read: Server disconnected");
                        break;
                    }

                    // Subscribers receive the whole shared buffer, which the next read overwrites.
                    MessageFromServer?.Invoke(buffer);
                }
            }
            catch (System.Threading.ThreadAbortException tae)
            {
                return;
            }
            catch (Exception ex)
            {
                mAppLog.LogText("PipeClient::Read: Exception=" + ex.Message);
            }

            // We got disconnected
            // Try reconnecting
            try
            {
                // Both the stream and the handle are closed before relaunching, so the old pipe
                // instance is released.
                mStream.Close();
                mServerHandle.Close();
                mAppLog.LogError("PipeClient::Read: mStream closed");

                // A disposed client does not relaunch the server or reconnect
                if (disposed)
                    return;

                // Try to reactivate BackupServer
                Thread.Sleep(1000);
                lock (mRelaunchLock)
                {
                    // Checks the process list under the lock, so two clients that lose the server
                    // together do not both start it.
                    if (BackupUtil.IsProcessRunning("BackupServer") == false)
                    {
                        Process relaunchProcess = new Process();
                        relaunchProcess.StartInfo.FileName = Logging.Logging.GetAppPath(false) + "\\BackupServer.exe";
                        relaunchProcess.StartInfo.WorkingDirectory = Logging.Logging.GetAppPath(false);
                        relaunchProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        relaunchProcess.Start();
                    }
                }
 
                // Try to reconnect
                mStream.Close();
                mServerHandle.Close();
                connected = false;
                // Up to 20 failed attempts 500 ms apart, about 10 seconds. A successful
                // Connect(false) runs a nested Read here, and this loop resumes only after that
                // Read returns.
                int loopCnt = 20;
                do
                {
                    Thread.Sleep(500);
                    if (disposed)
                        break;
                    Connect(false);
                    // Connected is set only after a valid handle opens, so a failed attempt leaves
                    // it false from the earlier reset.
                    if (Connected == true)
                    {
                        Thread.Sleep(500);
                        mAppLog.LogText("PipeClient::Read: Re-connection succeeded");
                    }
                    else
                        loopCnt--;
                } while (Connected == false && loopCnt > 0);
            }
            catch (Exception ex)
            {
                // Nothing much to do as we are already disconnected and this code has failed
            }
        }

        /// <summary>
        /// Retries once after 3 seconds; the result of the second attempt is not checked.
        /// </summary>
        public void SendMessage(PipeServer.MessageStruct ms)
        {
            if (SendMessage(ms, true) == false)
            {
                Thread.Sleep(3 * 1000);     // 3 sec
                SendMessage(ms, true);
            }
        }

        /// <summary>
        /// Returns true when no stream exists yet, because nothing is attempted; false only when
        /// marshalling or writing throws.
        /// </summary>
        public bool SendMessage(PipeServer.MessageStruct ms, bool dummy)
        {
            bool reValue = true;
            try
            {
                if (mStream != null)
                {
                    // Convert message from struct MessageStruct to byte[]
                    byte[] m_arrBytes = new byte[Marshal.SizeOf(ms)];
                    GCHandle gch = GCHandle.Alloc(m_arrBytes, GCHandleType.Pinned);
                    Marshal.StructureToPtr(ms, gch.AddrOfPinnedObject(), false);
                    gch.Free();

                    try
                    {
                        mStream.Write(m_arrBytes, 0, m_arrBytes.Length);
                        // Flush pushes the bytes to the pipe now instead of leaving them in the
                        // stream's buffer.
                        mStream.Flush();
                    }
                    catch (Exception e1)
                    {
                        mAppLog.LogError("PipeClient::SendMessage: Exception error #1=" + e1.Message + " Message=" + ms.id);
                        reValue = false;
                    }
                }
            }
            catch (Exception ex)
            {
                mAppLog.LogError("PipeClient::SendMessage: Exception error #2=" + ex.Message + " Message=" + ms.id);
                reValue = false;
            }

            return reValue;
        }
    }
}
