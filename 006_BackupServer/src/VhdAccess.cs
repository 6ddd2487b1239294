/*
 * Creates, attaches and detaches virtual hard disks through NativeMethods, passing the
 * configuration settings to each native call. Each result goes to the other end of mServicePipe as
 * a CreateVhdDone, AttachVhdDone, DetachVhdDone or UpdateVhdStatus message. Creation first checks
 * that the existing VHDs plus the new size fit on the host, optionally deleting the oldest VHD.
 * The attach after creation, and the device refresh after a plain attach, run on a new thread, so
 * those methods return before their completion message is sent. The public uint methods return 1
 * on every path; outcomes travel through the pipe messages and the log.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using Alphaleonis.Win32.Filesystem;
using BackupUtilities;
using static BackupServer.BackupServer;

namespace BackupServer
{
    class VhdAccess
    {
        /// <summary>
        /// Shared configuration instance whose ConfigSettings go to every native VHD call.
        /// </summary>
        public static BackupConfig mBackupConfig = BackupConfig.Instance;

        /// <summary>
        /// Set per creation call and passed to CREATE_VHD.
        /// </summary>
        private bool IsGpt = false;

        public void PollForDisconnectedVhds(string vhdPath, bool restore)
        {
            // An UpdateVhdStatus message is sent only when building the list reports a status
            // change.
            VhdList vhdList = new VhdList(vhdPath, restore, mServerLog);

            if( vhdList.mStatusChanged)
            { 
                var message = new PipeServer.MessageStruct();
                message.id = PipeServer.MessageFlag.UpdateVhdStatus;
                mServicePipe.SendMessage(message);
                mServerLog.LogText("SendMessage=UpdateVhdStatusDone");
            }
        }

        public void CreateAndAttachVhd(Guid jobId, string vhdRoot, string vhdPath, string vhdName, ulong vhdSize, bool isGpt, bool isPurge, bool isSched)
        {
            try
            {
                IsGpt = isGpt;

                // Check host space
                var deviceList = new DeviceList(false, true, vhdPath, false, mServerLog);
                var vhdList = new VhdList(vhdPath, false, mServerLog);
                // A host capacity of 0 skips the check. Otherwise creation fails when the existing
                // VHDs plus the new size exceed capacity plus one. Example: capacity 100, existing
                // 60 and new 50 give 110 > 101, so there is no room.
                if (deviceList.mVhdHost.vhdHostCapacity != 0 && (vhdList.AllVhdCapacity + vhdSize) > (deviceList.mVhdHost.vhdHostCapacity + 1))
                {
                    if (isPurge)
                    {   // detach and delete the oldest to make room

                        // Purging deletes the oldest VHD, which also sends a DetachVhdDone /DEL
                        // message. The list is then rebuilt and checked again: with the oldest at
                        // 30, 30 + 50 = 80 fits in 100.
                        DetachVhd(vhdList.mOldestVhd, true);

                        var vhdList1 = new VhdList(vhdPath, false, mServerLog);
                        if (vhdList1.AllVhdCapacity + vhdSize > deviceList.mVhdHost.vhdHostCapacity)
                        {
                            mServerLog.LogError("CreateAndAttachVhd: No room on host (purge) -> " +
                                "VHD Cap: " + vhdList1.AllVhdCapacity + " VHD Size: " + vhdSize + " Host Cap: " + deviceList.mVhdHost.vhdHostCapacity);
                            SignalCreateAndAttachStatus(jobId, "/StatusHostCapacity", isSched);
                            return;
                        }
                    }
                    else
                    {
                        mServerLog.LogError("CreateAndAttachVhd: No room on host -> " +
                            "VHD Cap: " + vhdList.AllVhdCapacity + " VHD Size: " + vhdSize + " Host Cap: " + deviceList.mVhdHost.vhdHostCapacity);
                        SignalCreateAndAttachStatus(jobId, "/StatusHostCapacity", isSched);
                        return;
                    }
                }

                // A zero return from CREATE_VHD is treated as success; the attach and list update
                // then run on a separate thread.
                if (NativeMethods.CREATE_VHD(vhdPath, vhdSize, IsGpt, mBackupConfig.ConfigSettings) == 0)
                {
                    Thread p = new Thread(new ThreadStart(() => 
                    {
                        if (NativeMethods.ATTACH_VHD(vhdPath, mBackupConfig.ConfigSettings) == 0)
                        { 
                            var vhdList1 = new VhdList(vhdPath, false, mServerLog);
                            // Only a successfully attached VHD is added to the list.
                            vhdList1.AddVhd(vhdName, vhdRoot, vhdPath, string.Empty, vhdSize);

                            SignalCreateAndAttachStatus(Guid.Empty, "/StatusOK", isSched);
                        }
                        else
                        {
                            mServerLog.LogError("CreateAndAttachVhd: Attach VHD Failed -> VHD name: " + vhdName);
                            SignalCreateAndAttachStatus(jobId, "/StatusError", isSched);
                        }
                    }));
                    p.Start();
                }
                else
                {
                    mServerLog.LogError("CreateAndAttachVhd: Create VHD Failed -> VHD name: " + vhdName);
                    SignalCreateAndAttachStatus(jobId, "/StatusError", isSched);
                }
            }
            catch (Exception e)
            {
                mServerLog.LogError("CreateAndAttachVhd: Exception error=" + e.Message);
                SignalCreateAndAttachStatus(jobId, "/StatusError", isSched);
            }
        }

        private void SignalCreateAndAttachStatus(Guid jobId, string status, bool isSched)
        {
            // Any non-empty job id produces a disk-full error report; the success call passes
            // Guid.Empty to avoid it.
            if (jobId != Guid.Empty)
            {
                BackupUtil.CreateErrorReport(ErrorCodes.ERROR_DISK_FULL, jobId, false, isSched, mServerLog);
            }

            var message = new PipeServer.MessageStruct();
            message.id = PipeServer.MessageFlag.CreateVhdDone;
            message.message = status;

            mServicePipe.SendMessage(message);
            mServerLog.LogText("SendMessage=CreateVhdDone");
        }

        /// <summary>
        /// On .NET Framework this attribute lets the catch below receive corrupted-state
        /// exceptions, such as access violations raised in the native call.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public uint AttachVhd(string vhdPath, bool restore)
        {
            uint result = 1;

            try
            {
                NativeMethods.ATTACH_VHD(vhdPath, mBackupConfig.ConfigSettings);

                // The thread starts whatever the native call returned. It refreshes devices and
                // VHD status, so an UpdateVhdStatus message can precede AttachVhdDone.
                Thread p = new Thread(new ThreadStart(() => 
                {
                    var deviceList = new DeviceList(true, true, vhdPath, restore, mServerLog);
                    PollForDisconnectedVhds(vhdPath, restore);

                    var message = new PipeServer.MessageStruct();
                    message.id = PipeServer.MessageFlag.AttachVhdDone;
                    mServicePipe.SendMessage(message);
                    mServerLog.LogText("SendMessage=AttachVhdDone");
                }));
                p.Start();
            }
            catch (Exception e)
            {
                mServerLog.LogText("AttachVhd: Exception error=" + e.Message);
            }

            return result;
        }

        [HandleProcessCorruptedStateExceptions]
        public uint DetachVhd(string vhdPath, bool delete)
        {
            uint result = 1;
            try
            {
                // The file's existence guards both the native detach and the deletion. With delete
                // set, the VHD is still removed from the list when its file is already gone.
                if (File.Exists(vhdPath))
                {
                    NativeMethods.DETACH_VHD(vhdPath, mBackupConfig.ConfigSettings);
                }
                if (delete)
                {
                    if (File.Exists(vhdPath))
                    {
                        File.Delete(vhdPath);
                    }
                    var vhdList = new VhdList(String.Empty, false, mServerLog);
                    vhdList.RemoveVhd(vhdPath);
                }

                var deviceList = new DeviceList(true, true, String.Empty, false, mServerLog);

                var message = new PipeServer.MessageStruct();
                message.id = PipeServer.MessageFlag.DetachVhdDone;
                if (delete)
                {
                    // /DEL tells the receiver that the VHD was deleted, not just detached.
                    message.message = "/DEL";
                }
                mServicePipe.SendMessage(message);
                mServerLog.LogText("SendMessage=DetachVhdDone");
            }
            catch (Exception e)
            {
                mServerLog.LogText("DetachVhd: Exception error=" + e.Message);
            }
            return result;
        }

        [HandleProcessCorruptedStateExceptions]
        public uint DetachAllVhds()
        {
            uint result = 1;
            try
            {
                var vhdList = new VhdList(String.Empty, false, mServerLog);
                foreach (VhdList.Vhd v in vhdList.EnumerateVhds())
                {
                    // Only VHDs listed as attached whose file still exists are detached; a single
                    // DetachVhdDone message without /DEL follows.
                    if (v.vhdAttachStatus == VhdAttachStatus.Attached)
                    {
                        if (File.Exists(v.vhdPath))
                        {
                            NativeMethods.DETACH_VHD(v.vhdPath, mBackupConfig.ConfigSettings);
                        }
                    }
                }

                var deviceList = new DeviceList(true, true, String.Empty, false, mServerLog);

                var message = new PipeServer.MessageStruct();
                message.id = PipeServer.MessageFlag.DetachVhdDone;
                mServicePipe.SendMessage(message);
                mServerLog.LogText("SendMessage=DetachVhdDone");
            }
            catch (Exception e)
            {
                mServerLog.LogText("DetachVhd: Exception error=" + e.Message);
            }
            return result;
        }
    }
}
