/*
 * Once per timer tick, sends a request over the shared service pipe asking for the USB boot values
 * to be updated.
 */
using BackupUtilities;
using System;
using System.Timers;

namespace BackupMonitor
{
    public class UsbBootUpdateTimer
    {
        public static void UsbBootUpdateCallback(Object source, ElapsedEventArgs e)
        {
            // No message is sent while the pipe is null.
            if (null != BackupInProgressMonitor.mServicePipe)
            {
                PipeServer.MessageStruct boost_balls = new PipeServer.MessageStruct();

                boost_balls.id = PipeServer.MessageFlag.UpdateUsbBootValuesOnTimer;
                BackupInProgressMonitor.mServicePipe.SendMessage (boost_balls);
            }
        }
    }
}
