/*
 * A FileSystemWatcher that also carries one backup item's identity, paths, copy options and
 * file-version database as public fields.
 */
using System.IO;

namespace BackupServer;

using System;
using System.Collections.Concurrent;
using BackupUtilities;
using SqlItemQueue;

public class TurboWatcher : FileSystemWatcher
{
    public Guid mSetGuid;
    public int mItemNum;
    public string mSourcePath;
    public string mDestPath;
    public bool mCdp;
    public bool mCopyPermissions;
    public SQLiteFileVersions mFileVersionDb;        
}
