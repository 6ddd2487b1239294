using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Alphaleonis.Win32.Filesystem;
using Alphaleonis.Win32.Vss;
using static BackupEngine.BackupObject;
using BackupUtilities;
using BackupUtilities.Shared;
using SqlItemQueue;
using File = Alphaleonis.Win32.Filesystem.File;
using DriveInfo = Alphaleonis.Win32.Filesystem.DriveInfo;

namespace BackupServer
  {
  public class ShadowCopy
    {
    private static Logging mLog;
    public static BackupConfig mBackupConfig = BackupConfig.Instance;
    private System.Collections.Hashtable mShadowDrivesHash;
    private IVssBackupComponents mVssBc;
    private System.Guid mJobGuid = System.Guid.Empty;
    private System.Guid mGuidSnapshotSet = System.Guid.Empty;


    public ShadowCopy(System.Guid jobGuid)
      {
      // mLog is static, so each new instance replaces the logger shared by all instances.
      mLog = new Logging(Logging.LogFile.ShadowCopy);
      mLog.LogText("ShadowCopy: Constructor");
      mJobGuid = jobGuid;
      }


    /// <summary>
    /// Yields the ShadowDriveGuids values keyed by drive letter; valid only after
    /// InitializeShadowCopy has built the hash, otherwise mShadowDrivesHash is null.
    /// </summary>
    public IEnumerable GetShadowVolumes()
      {
      foreach (DictionaryEntry scItem in mShadowDrivesHash)
        yield return (ShadowDriveGuids)scItem.Value;
      }


    /// <summary>
    /// True when the job still has any file rows in the server file-copy table; byte and skip
    /// totals are fetched but not used in the decision.
    /// </summary>
    public bool IsShadowCopyNeeded()
      {
      uint
        fileTotal = 0;
      ulong
        byteTotal = 0;
      uint
        skipCount = 0;

      var sql = new SQLiteFiles(SqlDatabaseType.SqlErrors, mLog);
      sql.GetFileTotalsForJob(mJobGuid, ref fileTotal, ref byteTotal, ref skipCount);

      if (fileTotal != 0)
        {
        mLog.LogText("IsShadowCopyNeeded: YES!");
        return true;
        }
      mLog.LogText("IsShadowCopyNeeded: NO!");
      return false;
      }


    public bool InitializeShadowCopy(System.Guid jobGuid, bool retryOsOnly)
      {
      try
        {
        mShadowDrivesHash = new Hashtable();

        BackupServer.CheckShadowCopyServices();

        var factory = VssFactoryProvider.Default.GetVssFactory();

        Console.WriteLine("Initializing VssBackupComponents object");
        mLog.LogText("Initializing VssBackupComponents object");
        mVssBc = factory.CreateVssBackupComponents();
        mVssBc.InitializeForBackup(null);

        Console.WriteLine("Setting backup state");
        mLog.LogText("Setting backup state");
        // Full backup type with component mode off and bootable system state on.
        mVssBc.SetBackupState(false, true, VssBackupType.Full, false);

        Console.WriteLine("Waiting for VSS writers to return their metadata");
        mLog.LogText("Waiting for VSS writers to return their metadata");
        mVssBc.GatherWriterMetadata();

        Console.WriteLine("Starting snapshot set");
        mLog.LogText("Starting snapshot set");
        mGuidSnapshotSet = mVssBc.StartSnapshotSet();

        // get drive letter of windows install
        var winVolume = GetSpecialFolderPath.GetWindowsFolder()[0];

        var volumeCnt = 0;
        var shadowDriveGuidsArray = new ShadowDriveGuids[26];

        try
          {
          // iterate through only needed volumes

          // get list of volume drives that are needed to be shadow copied
          var volumeList = new byte[26];
          var itemList = BackupConfig.Instance.GetBackupJobItems(jobGuid);
          foreach (var itemData in itemList)
            {
            if (itemData.mSourcePath == null)
              continue;
            var drive = itemData.mSourcePath[0];
            // drive - 65 maps 'A'..'Z' to 0..25 in the 26-slot volumeList and
            // shadowDriveGuidsArray; lower-case letters fail this check, so those items are never
            // shadowed.
            if (drive >= 'A' && drive <= 'Z')
              {
              // fat drives cannot be shadowed on 2008 server, and also don't support hard link att, so just skip
              var drive2 = new DriveInfo(drive + @":\");
              // DriveFormat is read per item before the volumeList check, so an unready or missing
              // drive throws here and the outer catch stops adding any further volumes, while the
              // set built so far is still snapshotted.
              if (drive2.DriveFormat.Contains("FAT"))
                continue;

              // mark volumes from source list, which are to be shadow copied
              if (volumeList[drive - 65] == 0)
                {
                // check if its a system backup, if so, then copy
                if (BackupConfig.Instance[jobGuid].Schedule.IsSystemBackup &&
                  drive == winVolume)
                  {
                  mLog.LogText("System volume added to shadow copy=" + drive + @":");
                  }
                else
                  {
                  // check if retry only errors
                  if (retryOsOnly)
                    continue;
                  // force a file total count check for every volume in this job, to see if we need to copy file using the
                  //   shadow copy

                  // get the file copy total count for this volume
                  uint fileTotal = 0;
                  var sql = new SQLiteFiles(SqlDatabaseType.SqlErrors, mLog);
                  sql.GetFileTotalsForJobVolume(drive + @":\", jobGuid, ref fileTotal);

                  // mark all volumes as processed, in the volume list, so we don't process them again for this job
                  volumeList[drive - 65] = 1;
                  // A drive with no files left to copy is still shadowed when it holds \Boot\BCD,
                  // so a boot volume stays in the set even if the table has no rows for it.
                  if (fileTotal == 0 && !File.Exists(drive + @":\Boot\BCD"))
                    {
                    // dont shadow if not in table for this job
                    mLog.LogText("Volume excluded from shadow copy=" + drive + @":");
                    continue;
                    }
                  mLog.LogText("Volume added to shadow copy=" + drive + @":" + " -> file total=" + fileTotal);
                  }

                // flag the job as needing the shadow copy
                mBackupConfig[jobGuid].isShadowCopyNeeded = true;

                // add the volume to the shadow copy
                var guidTemp = System.Guid.Empty;
                // A volume VSS refuses is logged and dropped; it is not put in the hash, so later
                // copies from that drive get no shadow path.
                try
                  {
                  guidTemp = mVssBc.AddToSnapshotSet((drive + @":\"), System.Guid.Empty);
                  }
                catch (Exception ex)
                  {
                  mLog.LogError("Exception Adding Volume: " + drive + @":" + " -> " + ex.Message);
                  continue;
                  }

                shadowDriveGuidsArray[volumeCnt] = new ShadowDriveGuids();
                shadowDriveGuidsArray[volumeCnt].shadowGuid = guidTemp;
                shadowDriveGuidsArray[volumeCnt].OrigDrive = drive;

                mShadowDrivesHash.Add(drive, shadowDriveGuidsArray[volumeCnt]);
                volumeCnt++;

                Console.WriteLine("Adding Volume " + drive + @":\" + " to Snapshot Set -> path=" + guidTemp);
                mLog.LogText("Adding Volume " + drive + @":\" + " to Snapshot Set -> path=" + guidTemp);
                } // end if volume not already done
              } // if drive letter was valid
            } // end foreach item data in backup job
          } // end try
        catch (Exception ex)
          {
          mLog.LogError("Backup job iteration exception eror=" + ex.Message);
          }

        Console.WriteLine("Informing VSS writers that they should prepare for a backup");
        mLog.LogText("Informing VSS writers that they should prepare for a backup");
        mVssBc.PrepareForBackup();

        Console.WriteLine("Tell VSS to create the actual volume shadow copy");
        mLog.LogText("Tell VSS to create the actual volume shadow copy");
        mVssBc.DoSnapshotSet();

        Console.WriteLine("Get and save the virtual path created for each shadow copy volume");
        mLog.LogText("Get and save the virtual path created for each shadow copy volume");
        // Paths exist only after DoSnapshotSet; each entry starts empty so a failed lookup leaves
        // "" rather than a stale path.
        foreach (ShadowDriveGuids scItem in GetShadowVolumes())
          {
          scItem.shadowPath = string.Empty;
          if (scItem.shadowGuid != System.Guid.Empty)
            {
            VssSnapshotProperties snapshotProperties = null;
            try
              {
              snapshotProperties = mVssBc.GetSnapshotProperties(scItem.shadowGuid);
              // SnapshotDeviceObject is a device path with no trailing separator; the backslash is
              // appended so file paths can be joined straight onto it.
              scItem.shadowPath = snapshotProperties.SnapshotDeviceObject + @"\";
              }
            catch (Exception ex)
              {
              mLog.LogText("GetSnapshotProperties: Exception error=" + ex.Message);
              // skip the other volumes of a system backup
              if (scItem.OrigDrive != winVolume &&
                BackupConfig.Instance[jobGuid].Schedule.IsSystemBackup)
                {
                continue;
                }
              // otherwise rethrow
              throw ex;
              }

            // output properties list to log file
            try
              {
              mLog.LogText("Shadow guid   =" + scItem.shadowGuid.ToString());
              mLog.LogText("Shadow path   =" + scItem.shadowPath);
              mLog.LogText("Shadow machine=" + snapshotProperties.OriginatingMachine);
              mLog.LogText("Shadow volume =" + snapshotProperties.OriginalVolumeName);
              mLog.LogText("Shadow count  =" + snapshotProperties.SnapshotsCount.ToString());
              mLog.LogText("Shadow copy ID=" + snapshotProperties.SnapshotId.ToString());
              mLog.LogText("Shadow set ID =" + snapshotProperties.SnapshotSetId.ToString());
              mLog.LogText("Shadow status =" + snapshotProperties.Status);
              mLog.LogText("");
              }
            catch (Exception ex)
              {
              mLog.LogText("GetSnapshotProperties logging exception error=" + ex.Message);
              }
            } // end if shadow volume is there
          } // end foreach shadow drive
        }
      catch (Exception ex)
        {
        // Any failure after StartSnapshotSet deletes the whole set and disposes the VSS object, so
        // the caller must not call DisposeShadowCopy or ShadowCopyErrorList after a false return.
        mLog.LogError("InitializeShadowCopy Exception: " + ex.Message);
        mLog.LogError("InitializeShadowCopy Exception Error#: " + Marshal.GetHRForException(ex).ToString());
        try
          {
          mLog.LogText("Deleting Snapshot Set.");
          mVssBc.DeleteSnapshotSet(mGuidSnapshotSet, true);
          mVssBc.Dispose();
          }
        catch (Exception)
          {
          }

        return false;
        } // end catch

      return true;
      }


    /// <summary>
    /// Deletes the snapshot set and always disposes the VSS object, even when the delete throws;
    /// call it once, after copying is done.
    /// </summary>
    public void DisposeShadowCopy()
      {
      try
        {
        Console.WriteLine("Deleting Snapshot Set.");
        mLog.LogText("Deleting Snapshot Set.");
        mVssBc.DeleteSnapshotSet(mGuidSnapshotSet, true);
        }
      catch (Exception ex)
        {
        Console.WriteLine("DisposeShadowCopy Exception: " + ex.Message);
        mLog.LogError("DisposeShadowCopy Exception: " + ex.Message);
        }

      mVssBc.Dispose();
      }

    /// <summary>
    /// Copies the job's remaining file list through the shadow paths in mShadowDrivesHash and
    /// returns 0 on success or the HRESULT of the exception. On failure the snapshot set is deleted
    /// and the VSS object disposed here, so DisposeShadowCopy must not follow.
    /// </summary>
    public int ShadowCopyErrorList(System.Guid jobGuid, bool copySpecialFolders, ref uint fileTotal, ref ulong byteTotal,
                                   ref uint fileErrors, ref ulong byteErrors)
      {
      // This copies the error list using the shadow copy
      var hrRes = 0;
      try
        {
        Console.WriteLine("Shadow copying error list.");
        mLog.LogText("Shadow copying error list.");

        uint tempSkipCount = 0;
        BackupServer.mBackupEngine.BackupSqlListWithShadowCopy(SqlDatabaseType.SqlErrors, jobGuid, copySpecialFolders, ref fileTotal, ref byteTotal, ref tempSkipCount, ref fileErrors,
                                  ref byteErrors, mShadowDrivesHash);
        }
      catch (Exception ex)
        {
        Console.WriteLine("ShadowCopyErrorList Exception: " + ex.Message);
        mLog.LogError("ShadowCopyErrorList Exception: " + ex.Message);
        hrRes = Marshal.GetHRForException(ex);
        try
          {
          Console.WriteLine("Deleting Snapshot Set.");
          mLog.LogText("Deleting Snapshot Set.");
          mVssBc.DeleteSnapshotSet(mGuidSnapshotSet, true);
          }
        catch (Exception)
          {
          }

        mVssBc.Dispose();
        } // end catch
      return hrRes;
      }
    } // end of calss ShadowCopy
  } // end of namespace BackupServer
