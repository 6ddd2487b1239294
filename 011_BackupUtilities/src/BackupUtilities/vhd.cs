/*
 * Keeps an XML list of virtual disk files, one vhd element per file, in a main list file and in
 * copies at the roots of the drives that hold the disks. Both constructors run
 * ReadVhdListAndCheckAttachStatus, which reads the main list and then each drive-root copy not yet
 * seen. It fills mVhdList keyed by path, moves paths to the drive letters DeviceList reports,
 * refreshes each entry's attach status, and tracks the oldest entry, the total file size and the
 * boot path. If a later list added entries, RewriteVhdList writes the merged set back out to every
 * list. AddVhd, UpdateVhdDriveLetter, RemoveVhd and UpdateBootableVhdPath edit the main file
 * directly and leave mVhdList as it is, and each of them does its reading and writing inside a
 * SingleGlobalInstance named VhdDeviceList.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;
using Alphaleonis.Win32.Filesystem;
using _Directory = Alphaleonis.Win32.Filesystem.Directory;
using DriveInfo = Alphaleonis.Win32.Filesystem.DriveInfo;
using File = Alphaleonis.Win32.Filesystem.File;
using FileInfo = Alphaleonis.Win32.Filesystem.FileInfo;
using Path = Alphaleonis.Win32.Filesystem.Path;

namespace BackupUtilities
{
    /// <summary>
    /// The in-memory state is built once, in the constructor. Later edits through the other methods
    /// change only the file, so this object keeps showing the lists as they were when it was
    /// constructed.
    /// </summary>
    public class VhdList
    {
        /// <summary>
        /// Set at the end of each list read to whether that list had to be saved. After
        /// construction it therefore reflects only the last list processed; a change saved to an
        /// earlier list is not kept here.
        /// </summary>
        public bool mStatusChanged;
        private static BackupConfig mBackupConfig = BackupConfig.Instance;
        /// <summary>
        /// When true and mVhdPath is not empty, the DeviceList built for the read is switched to
        /// use the disk as its source before any drive letter is looked up.
        /// </summary>
        private bool mRestore = false;
        /// <summary>
        /// Only the first constructor can set this. When true, the read also looks for a boot path
        /// in the list at the root of each added entry's drive.
        /// </summary>
        private bool mUpdateHost = false;
        private Logging mLog = null;
        private string mVhdPath = String.Empty;
        /// <summary>
        /// Comes from the vhdbootpath element of the first list that has one, unless a drive-root
        /// list found under mUpdateHost replaces it. RewriteVhdList writes it back as the first
        /// element.
        /// </summary>
        public string mBootableVhd = String.Empty;
        /// <summary>
        /// Path of the entry with the earliest date among those read. mOldestDt holds that date and
        /// is only compared once this field is no longer empty.
        /// </summary>
        public string mOldestVhd = String.Empty;
        private DateTime mOldestDt;
        /// <summary>
        /// Keyed by the disk's path after any drive-letter change. A path appears only once even
        /// when several lists hold it, and the entry from the first list read wins.
        /// </summary>
        public Dictionary<string, Vhd> mVhdList = new Dictionary<string, Vhd>();

        /// <summary>
        /// Reads the lists at once with restore off. updateHostXml turns on the boot-path lookup in
        /// drive-root lists.
        /// </summary>
        public VhdList(string vhdPath, Logging log, bool updateHostXml)
        {
            mVhdPath = vhdPath;
            mRestore = false;
            mUpdateHost = updateHostXml;
            mLog = log;
            ReadVhdListAndCheckAttachStatus();
        }

        /// <summary>
        /// Does the same immediate read, but passes the restore flag through and leaves mUpdateHost
        /// false.
        /// </summary>
        public VhdList(string vhdPath, bool restore, Logging log)
        {
            mVhdPath = vhdPath;
            mRestore = restore;
            mLog = log;
            ReadVhdListAndCheckAttachStatus();
        }

        /// <summary>
        /// Returns null for a path that is not in mVhdList instead of throwing. The key match is
        /// exact and case-sensitive, so a path in another case, or one still carrying an old drive
        /// letter, is not found.
        /// </summary>
        public Vhd this[string path]
        {
            get
            {
                if (!mVhdList.ContainsKey(path))
                    return null;
                return mVhdList[path];
            }
        }

        /// <summary>
        /// Total in bytes of the file lengths of listed disks that exist, reset to zero at the
        /// start of each read. For example, two existing files of 2 GiB and 3 GiB give 5368709120.
        /// An entry is counted before the drive-letter check and the second duplicate check, so
        /// entries skipped there still add to it.
        /// </summary>
        public ulong AllVhdCapacity { get; set; }

        /// <summary>
        /// Yields the Vhd values lazily, in dictionary order. If mVhdList changes while a caller is
        /// still enumerating, the dictionary's enumerator throws.
        /// </summary>
        public IEnumerable EnumerateVhds()
        {
            foreach (KeyValuePair<string, Vhd> kvp in mVhdList)
                yield return kvp.Value;
        }

        /// <summary>
        /// Appends one entry to the main list file, first creating the file with an empty vhdlist
        /// root if it is missing. It then saves the file and also writes it to the root of the
        /// disk's own drive. path must start with a drive root such as F:\; mVhdList is not changed
        /// here.
        /// </summary>
        public void AddVhd(string name, string root, string path, string parent, ulong cap)
        {
            XmlDocument xmldoc = null;
            // The saves in finally run inside this using block, so they happen while the
            // VhdDeviceList guard taken for the load is still held.
            using (var vhdLock = new SingleGlobalInstance("VhdDeviceList", 7000))
            {
                try
                {
                    if (!File.Exists(Logging.GetVhdListPath()))
                    {
                        XmlDocument xmldocNew = new XmlDocument();
                        xmldocNew.CreateNode(XmlNodeType.XmlDeclaration, "", "");
                        XmlElement rootNew = xmldocNew.CreateElement("vhdlist");
                        xmldocNew.AppendChild(rootNew);
                        xmldocNew.Save(Logging.GetVhdListPath());
                    }

                    xmldoc = new XmlDocument();
                    xmldoc.Load(Logging.GetVhdListPath());
                    XmlElement rootEl = xmldoc.DocumentElement;

                    XmlNode vhd = xmldoc.CreateElement("vhd");
                    rootEl.AppendChild(vhd);

                    XmlNode vhdId = xmldoc.CreateElement("vhdid");
                    // A fresh Guid gives each entry an id that does not depend on its path, which
                    // can change when drive letters move.
                    vhdId.InnerText = Guid.NewGuid().ToString();
                    vhd.AppendChild(vhdId);

                    XmlNode vhdName = xmldoc.CreateElement("name");
                    vhdName.InnerText = name;
                    vhd.AppendChild(vhdName);

                    XmlNode vhdRoot = xmldoc.CreateElement("root");
                    vhdRoot.InnerText = root;
                    vhd.AppendChild(vhdRoot);

                    XmlNode vhdPath = xmldoc.CreateElement("path");
                    vhdPath.InnerText = path;
                    vhd.AppendChild(vhdPath);

                    XmlNode vhdDate = xmldoc.CreateElement("date");
                    // Stored as the short date plus the short time in the current culture's
                    // format. The reader turns it back into a DateTime with Convert.ToDateTime
                    // under the current culture, and uses it to find the oldest entry.
                    vhdDate.InnerText = DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString();
                    vhd.AppendChild(vhdDate);

                    // Signature and drive letters start out empty; UpdateVhdDriveLetter fills
                    // driveletters in later.
                    XmlNode vhdLetter = xmldoc.CreateElement("signature");
                    vhdLetter.InnerText = "";
                    vhd.AppendChild(vhdLetter);

                    XmlNode vhdLetters = xmldoc.CreateElement("driveletters");
                    vhdLetters.InnerText = String.Empty;
                    vhd.AppendChild(vhdLetters);

                    XmlNode vhdParent = xmldoc.CreateElement("parent");
                    vhdParent.InnerText = parent;
                    vhd.AppendChild(vhdParent);

                    XmlNode vhdCapacityStr = xmldoc.CreateElement("capacitystr");
                    vhdCapacityStr.InnerText = cap.ToFileSize();
                    vhd.AppendChild(vhdCapacityStr);

                    XmlNode vhdCapacity = xmldoc.CreateElement("capacity");
                    // Written as 0x plus 16 upper-case hex digits, so 1073741824 becomes
                    // 0x0000000040000000. The reader parses it back with Convert.ToUInt64 in base
                    // 16, which accepts the 0x prefix.
                    vhdCapacity.InnerText = "0x" + cap.ToString("X16");
                    vhd.AppendChild(vhdCapacity);

                    // The three counters start at 0, in the decimal form the reader parses.
                    XmlNode vhdFiletotal = xmldoc.CreateElement("filetotal");
                    vhdFiletotal.InnerText = "0";
                    vhd.AppendChild(vhdFiletotal);

                    XmlNode vhdBytetotal = xmldoc.CreateElement("bytetotal");
                    vhdBytetotal.InnerText = "0";
                    vhd.AppendChild(vhdBytetotal);

                    XmlNode vhdBytespersector = xmldoc.CreateElement("bytespersector");
                    vhdBytespersector.InnerText = "0";
                    vhd.AppendChild(vhdBytespersector);

                    XmlNode vhdAttached = xmldoc.CreateElement("attached");
                    // A new entry is recorded as attached. The next read replaces this with the
                    // status it finds for the file on disk.
                    vhdAttached.InnerText = ( (uint)VhdAttachStatus.Attached ).ToString();
                    vhd.AppendChild(vhdAttached);
                }
                catch ( Exception ex )
                {
                    mLog.LogError( "ReadDeviceList: Exception Error=" + ex.Message );
                }
                finally
                {
                    // Saves the main list first, then writes the same document to the root of the
                    // disk's drive.
                    if ( xmldoc != null )
                    {
                        xmldoc.Save( Logging.GetVhdListPath() );
#pragma warning disable CA1031 // Do not catch general exception types
                        try
                        {
                            // The first three characters of path name the drive, e.g. F:\ from
                            // F:\vhds\a.vhdx. The copy is written there only when that drive is
                            // ready, and a failure is only logged because the main save has
                            // already happened.
                            DriveInfo info = new DriveInfo( path.Substring( 0, 3 ) );
                            if ( info.IsReady )
                                xmldoc.Save( path.Substring( 0, 3 ) + Logging.mVhdListName );
                        }
                        catch ( Exception ex )
                        {
                            mLog.LogError( "ReadDeviceList: Exception error saving vhd list=" + ex.Message );
                        }
#pragma warning restore CA1031 // Do not catch general exception types
                    }
                }
            }
        }
        /// <summary>
        /// Sets the driveletters text of the first entry whose path matches exactly,
        /// case-sensitively, and saves only if one matched. A missing list file means there is
        /// nothing to update.
        /// </summary>
        public void UpdateVhdDriveLetter(string path, string letters)
        {
            bool update = false;
            XmlDocument xmldoc = null;
            XmlTextReader reader = null;

            using (var vhdLock = new SingleGlobalInstance("VhdDeviceList", 7000))
            {
                try
                {
                    // Returning from inside the try still runs finally, but there reader is null
                    // and update is false, so nothing is closed or saved.
                    if (!File.Exists(Logging.GetVhdListPath()))
                        return;

                    reader = new XmlTextReader(Logging.GetVhdListPath());
                    reader.WhitespaceHandling = WhitespaceHandling.None;
                    reader.XmlResolver = null;
                    // WhitespaceHandling.None drops whitespace nodes, so NextSibling below steps
                    // straight from one element to the next.
                    reader.MoveToContent();

                    // Load the file
                    xmldoc = new XmlDocument();
                    xmldoc.Load(reader);

                    XmlElement rootEl = xmldoc.DocumentElement;
                    // rootEl["vhd"] gives the first vhd child, and NextSibling then visits every
                    // later sibling. This relies on the list holding only vhd elements after an
                    // optional vhdbootpath at the front, which is how this class writes it.
                    XmlNode nodeVhd = rootEl["vhd"];
                    while (nodeVhd != null)
                    {
                        if (nodeVhd["path"].InnerText == path)
                        {
                            nodeVhd["driveletters"].InnerText = letters;
                            update = true;
                            break;
                        }
                        nodeVhd = nodeVhd.NextSibling;
                    }
                }
                catch ( Exception ex )
                {
                    mLog.LogError( "ReadDeviceList: Exception Error=" + ex.Message );
                }
                finally
                {
                    // The reader is closed before the save because it still has the file open.
                    if ( reader != null )
                        reader.Close();
                    if ( update )
                        xmldoc.Save( Logging.GetVhdListPath() );
                }
            }
        }

        /// <summary>
        /// Removes the first entry whose path matches exactly and saves only if one was removed. It
        /// stops after one match, so if a path appears twice the later copy stays. mVhdList and the
        /// drive-root copies of the list are not changed.
        /// </summary>
        public void RemoveVhd(string path)
        {
            bool update = false;
            XmlDocument xmldoc = null;
            XmlTextReader reader = null;

            using (var vhdLock = new SingleGlobalInstance("VhdDeviceList", 7000))
            {
                try
                {
                    if (!File.Exists(Logging.GetVhdListPath()))
                        return;

                    reader = new XmlTextReader(Logging.GetVhdListPath());
                    reader.WhitespaceHandling = WhitespaceHandling.None;
                    reader.XmlResolver = null;
                    reader.MoveToContent();

                    // Load the file
                    xmldoc = new XmlDocument();
                    xmldoc.Load(reader);

                    XmlElement rootEl = xmldoc.DocumentElement;
                    XmlNode nodeVhd = rootEl["vhd"];
                    while (nodeVhd != null)
                    {
                        if (nodeVhd["path"].InnerText == path)
                        {
                            // Removing the node cuts it out of the sibling chain, which is why the
                            // loop stops right away.
                            rootEl.RemoveChild(nodeVhd);
                            update = true;
                            break;
                        }
                        nodeVhd = nodeVhd.NextSibling;
                    }
                }
                catch ( Exception ex )
                {
                    mLog.LogError( "ReadDeviceList: Exception Error=" + ex.Message );
                }
                finally
                {
                    if ( reader != null )
                        reader.Close();
                    if ( update )
                        xmldoc.Save( Logging.GetVhdListPath() );
                }
            }
        }

        /// <summary>
        /// Read all the vhd lists for all of the previously existing known vhds
        /// </summary>
        public void ReadVhdListAndCheckAttachStatus()
        {
            // Set once a drive-root list supplies a boot path, so later entries stop opening their
            // own drive's list.
            bool foundBootable = false;
            // DeviceList supplies mDriveLetterLookup, which is used below to map each entry's root
            // to its current drive letter.
            DeviceList deviceList = new DeviceList(true, true, mVhdPath, mRestore, mLog);
            // In restore mode, with a disk path given, the device list is pointed at the disk as
            // its source before any lookup.
            if (mRestore && mVhdPath != String.Empty)
            {
                deviceList.mSrcSignature = "0x12345678";
                deviceList.mDstSignature = String.Empty;
                deviceList.SetVhdAsSource();
            }

            bool statusChanged = false;
            // Becomes true only when an entry from the second or a later list is added, and that
            // is what triggers the merge.
            bool moreThanOneList = false;
            XmlDocument xmldoc = null;
            XmlTextReader reader = null;

            using (var vhdLock = new SingleGlobalInstance("VhdDeviceList", 7000))
            {
                try
                {
                    bool moreLists = true;
                    // Holds the full path of the list being read. It starts as the main list and
                    // later becomes a drive-root path, such as F:\, plus the list name.
                    string currDriveLetter = Logging.GetVhdListPath();
                    List<string> drivesSeen = new List<string>();
                    // drivesSeen[0] is always the main list, which RewriteVhdList writes to and
                    // copies from.
                    drivesSeen.Add(currDriveLetter);
                    AllVhdCapacity = 0;

                    while (moreLists)
                    {
                        // If the main list is missing, the whole read ends with mVhdList empty.
                        // Later paths come only from files that were just found to exist.
                        if (!System.IO.File.Exists(currDriveLetter))
                            return;

                        reader = new XmlTextReader(currDriveLetter);
                        reader.WhitespaceHandling = WhitespaceHandling.None;
                        reader.XmlResolver = null;
                        reader.MoveToContent();

                        // Load the file
                        xmldoc = new XmlDocument();
                        xmldoc.Load(reader);

                        XmlElement rootEl = xmldoc.DocumentElement;
                        // The boot path is taken from the first list that has a vhdbootpath
                        // element. Lists read later do not replace it; only the drive-root lookup
                        // under mUpdateHost does.
                        if (mBootableVhd == String.Empty)
                        {
                            if (rootEl.SelectSingleNode("vhdbootpath") != null)
                                mBootableVhd = rootEl["vhdbootpath"].InnerText;
                        }
                        XmlNode nodeVhd = rootEl["vhd"];

                        while (nodeVhd != null)
                        {
                            // This first duplicate check uses the stored path text, so an entry
                            // already read from an earlier list is skipped before any counting or
                            // status work.
                            if (mVhdList.ContainsKey(nodeVhd["path"].InnerText))
                            {
                                nodeVhd = nodeVhd.NextSibling;
                                continue;
                            }
                            Vhd vhd = new Vhd();

                            vhd.vhdId = nodeVhd["vhdid"].InnerText;
                            vhd.vhdName = nodeVhd["name"].InnerText;
                            vhd.vhdRoot = nodeVhd["root"].InnerText;
                            vhd.vhdPath = nodeVhd["path"].InnerText;
                            vhd.vhdDate = nodeVhd["date"].InnerText;
                            vhd.vhdSignature = nodeVhd["signature"].InnerText;
                            vhd.vhdLetters = nodeVhd["driveletters"].InnerText;
                            vhd.vhdParent = nodeVhd["parent"].InnerText;
                            vhd.vhdCapacityStr = nodeVhd["capacitystr"].InnerText;
                            vhd.vhdCapacity = Convert.ToUInt64(nodeVhd["capacity"].InnerText, 16);
                            // Parsed as base 10, matching the plain decimal ("{0}") the writers
                            // emit for these counters.
                            vhd.vhdFiletotal = Convert.ToUInt64(nodeVhd["filetotal"].InnerText, 10);
                            vhd.vhdBytetotal = Convert.ToUInt64(nodeVhd["bytetotal"].InnerText, 10);
                            vhd.vhdBytesPerSector = Convert.ToUInt32(nodeVhd["bytespersector"].InnerText, 10);
                            vhd.vhdAttachStatus = (VhdAttachStatus)Convert.ToUInt32(nodeVhd["attached"].InnerText, 10);
                            // oldStatus keeps the stored value, so a change can be detected after
                            // the status is worked out again below.
                            VhdAttachStatus oldStatus = (VhdAttachStatus)Convert.ToUInt32(nodeVhd["attached"].InnerText, 10);

#pragma warning disable CA1031 // Do not catch general exception types
                            // If the file length cannot be read, the error is logged and the entry
                            // is still processed.
                            try
                            {
                                if (File.Exists(vhd.vhdPath))
                                {
                                    FileInfo fileInfo = new FileInfo( vhd.vhdPath );
                                    AllVhdCapacity += (ulong)fileInfo.Length;
                                    mLog.LogText( "ReadVhdListAndCheckAttachStatus: VHD Path=" + vhd.vhdPath);
                                    mLog.LogText( "ReadVhdListAndCheckAttachStatus: VHD Size=" + fileInfo.Length);
                                    mLog.LogText( "ReadVhdListAndCheckAttachStatus: AllVhdCapacity=" + AllVhdCapacity);
                                }
                            }
                            catch ( Exception ex )
                            {
                                mLog.LogError( "ReadVhdListAndCheckAttachStatus: FileInfo -> Exception Error=" + ex.Message );
                            }
#pragma warning restore CA1031 // Do not catch general exception types

                            // Dates are compared as parsed DateTime values, and on equal dates the
                            // entry read first is kept. The stored path is recorded, taken before
                            // any drive-letter change.
                            if (mOldestVhd == String.Empty)
                            {
                                mOldestVhd = vhd.vhdPath;
                                mOldestDt = Convert.ToDateTime(vhd.vhdDate);
                            }
                            else
                            {
                                DateTime dt = Convert.ToDateTime(vhd.vhdDate);
                                if (mOldestDt > dt)
                                {
                                    mOldestVhd = vhd.vhdPath;
                                    mOldestDt = dt;
                                }
                            }
                            // When DeviceList knows the entry's root, its drive letter replaces
                            // the first character of the path, so a root now on F turns
                            // E:\vhds\a.vhdx into F:\vhds\a.vhdx, and the list is marked for
                            // saving. The comparison is case-sensitive, so e against E also causes
                            // a rewrite.
                            if (deviceList.mDriveLetterLookup.ContainsKey(vhd.vhdRoot))
                            {
                                char driveLetter = deviceList.mDriveLetterLookup[vhd.vhdRoot];
                                // If the lookup gives something that is not a letter, the entry is
                                // skipped entirely: it is not added to mVhdList and its status is
                                // not checked. It has already counted toward AllVhdCapacity and
                                // the oldest-entry check, though.
                                if ((driveLetter < 'a' || driveLetter > 'z') && (driveLetter < 'A' || driveLetter > 'Z'))
                                {
                                    nodeVhd = nodeVhd.NextSibling;
                                    continue;
                                }
                                if (driveLetter != vhd.vhdPath[0])
                                {
                                    vhd.vhdPath = driveLetter + vhd.vhdPath.Substring(1);
                                    nodeVhd["path"].InnerText = vhd.vhdPath;
                                    statusChanged = true;
                                }
                            }
                            // A second duplicate check is needed because changing the drive letter
                            // can turn a path into one that was already added from another entry.
                            if (mVhdList.ContainsKey(vhd.vhdPath))
                            {
                                nodeVhd = nodeVhd.NextSibling;
                                continue;
                            }
                            // An existing file that is in use counts as Attached, one that is not
                            // in use counts as Detached, and a missing file counts as
                            // Disconnected.
                            if (File.Exists(vhd.vhdPath))
                            {
                                vhd.vhdAttachStatus = BackupUtil.IsFileinUse(new FileInfo(vhd.vhdPath)) ? VhdAttachStatus.Attached : VhdAttachStatus.Detached;
                            }
                            else
                            {
                                vhd.vhdAttachStatus = VhdAttachStatus.Disconnected;
                            }

                            // Only a changed status rewrites the attached element, stored as its
                            // integer value.
                            if (vhd.vhdAttachStatus != oldStatus)
                            {
                                nodeVhd["attached"].InnerText = Convert.ToString((int)vhd.vhdAttachStatus);
                                statusChanged = true;
                            }
                            // Keyed by the possibly rebased path, which was checked for a
                            // duplicate above.
                            mVhdList.Add(vhd.vhdPath, vhd);

                            if (drivesSeen.Count > 1)
                                moreThanOneList = true;

                            // With mUpdateHost set, each added entry's drive root is checked for
                            // its own list until one has a vhdbootpath. That value then replaces
                            // the boot path taken from the main list.
                            if (mUpdateHost && !foundBootable)
                            {
                                if ( System.IO.File.Exists( vhd.vhdPath.Substring( 0, 3 ) + Logging.mVhdListName ) )
                                {
                                    XmlTextReader readerHost = null;
                                    try
                                    {
                                        readerHost = new XmlTextReader(vhd.vhdPath.Substring(0, 3) + Logging.mVhdListName);
                                        readerHost.WhitespaceHandling = WhitespaceHandling.None;
                                        readerHost.XmlResolver = null;
                                        readerHost.MoveToContent();

                                        XmlDocument xmldocHost = new XmlDocument();
                                        xmldocHost.Load(readerHost);

                                        XmlElement rootHostEl = xmldocHost.DocumentElement;
                                        if (rootHostEl.SelectSingleNode("vhdbootpath") != null)
                                        {
                                            mBootableVhd = rootHostEl["vhdbootpath"].InnerText;
                                            foundBootable = true;
                                        }
                                    }
                                    catch ( Exception ex )
                                    {
                                        // An error reading a drive-root list is logged, and the
                                        // search goes on with the next entry.
                                        mLog.LogError( "ReadVhdListAndCheckAttachStatus: Exception Error reading vhdbootpath=" + ex.Message );
                                    }
                                    finally
                                    {
                                        if ( readerHost != null )
                                            readerHost.Close();
                                    }
                                }
                            }
                            nodeVhd = nodeVhd.NextSibling;
                        }

                        // The reader is closed before the save because it has the same file open.
                        // Only the list just read is saved, and it is saved to its own path.
                        if (reader != null)
                            reader.Close();
                        if (statusChanged)
                            xmldoc.Save(currDriveLetter);
                        mStatusChanged = statusChanged;

                        // Read any host lists that we don't yet know about.
                        moreLists = false;
                        // Picks the first drive, in GetDrives order, whose root holds a list file
                        // not yet read. The outer loop then repeats with that file, and it ends
                        // when no drive has an unseen list.
                        foreach (DriveInfo info in DriveInfo.GetDrives())
                        {
                            if (File.Exists(info.Name + Logging.mVhdListName) && !drivesSeen.Contains(info.Name + Logging.mVhdListName))
                            {
                                currDriveLetter = info.Name + Logging.mVhdListName;
                                drivesSeen.Add(info.Name + Logging.mVhdListName);
                                moreLists = true;
                                // statusChanged is reset so the next list is saved only for its
                                // own changes.
                                statusChanged = false;
                                break;
                            }
                        }
                        // Merging happens once, after the last list has been read, if a second
                        // list has contributed entries.
                        if (moreThanOneList && !moreLists)
                        {
                            RewriteVhdList(drivesSeen);
                        }
                    }
                }
                catch ( Exception ex )
                {
                    mLog.LogError( "ReadVhdListAndCheckAttachStatus: Exception Error=" + ex.Message );
                }
            }
        }

        /// <summary>
        /// Writes mVhdList and mBootableVhd as a new indented list to drivesSeen[0]. It then copies
        /// that file over every other path in drivesSeen except the main list path, so all the
        /// lists end up the same. It takes no guard itself; the caller in this class already holds
        /// VhdDeviceList. Entries that were never loaded into mVhdList, such as those skipped for a
        /// non-letter drive, are left out.
        /// </summary>
        public void RewriteVhdList(List<string> drivesSeen)
        {
#pragma warning disable CA1031 // Do not catch general exception types
            try
            {
                using (XmlTextWriter wr = new XmlTextWriter(drivesSeen[0], System.Text.Encoding.UTF8))
                {
                    wr.Formatting = Formatting.Indented;
                    wr.Indentation = 2;
                    wr.WriteStartDocument();
                    wr.WriteStartElement("vhdlist");
                    // vhdbootpath is always written first, even when it is empty, which is the
                    // same position UpdateBootableVhdPath puts it in.
                    wr.WriteElementString("vhdbootpath", mBootableVhd);

                    foreach (Vhd vhd in mVhdList.Values)
                    {
                        wr.WriteStartElement("vhd");
                        wr.WriteElementString("vhdid", vhd.vhdId);
                        wr.WriteElementString("name", vhd.vhdName);
                        wr.WriteElementString("root", vhd.vhdRoot);
                        wr.WriteElementString("path", vhd.vhdPath);
                        wr.WriteElementString("date", vhd.vhdDate);
                        wr.WriteElementString("signature", vhd.vhdSignature);
                        wr.WriteElementString("driveletters", vhd.vhdLetters);
                        wr.WriteElementString("parent",vhd.vhdParent);
                        wr.WriteElementString("capacitystr", vhd.vhdCapacityStr);
                        // Uses the same 0x-prefixed, 16-digit hex form as AddVhd, so the base-16
                        // parse in the reader reads it back.
                        wr.WriteElementString("capacity", String.Format("0x{0:X16}", vhd.vhdCapacity));
                        // Written in decimal, as ReadVhdListAndCheckAttachStatus parses these
                        // three.
                        wr.WriteElementString("filetotal", String.Format("{0}", vhd.vhdFiletotal));
                        wr.WriteElementString("bytetotal", String.Format("{0}", vhd.vhdBytetotal));
                        wr.WriteElementString("bytespersector", String.Format("{0}", vhd.vhdBytesPerSector));
                        // The status is written as its integer value, and the reader turns it back
                        // with Convert.ToUInt32.
                        wr.WriteElementString("attached", String.Format("{0}", (int)vhd.vhdAttachStatus));
                        wr.WriteEndElement(); // vhd
                    }
                    wr.WriteEndElement(); // vhdlist

                    wr.Close();
                }
            }
            catch ( Exception ex )
            {
                mLog.LogError( "RewriteVhdList: Exception Error =" + ex.Message );
            }

            // The copies run even if writing the merged file failed. Each failure is logged on its
            // own, so one bad drive does not stop the rest.
            foreach (string drive in drivesSeen)
            {
                try
                {
                    // Comparing against the main list path stops the merged file from being copied
                    // onto itself.
                    if (drive != Logging.GetVhdListPath())
                        File.Copy(drivesSeen[0], drive, true);
                }
                catch ( Exception ex )
                {
                    mLog.LogError( "RewriteVhdList: File copy exception Error=" + ex.Message );
                }
            }
        }

        /// <summary>
        /// Sets the main list's vhdbootpath element to vhdPath, adding it if missing, and saves. It
        /// then copies the saved list to the root of vhdPath's drive, so F:\vhds\boot.vhdx sends it
        /// to F:\ plus the list name. vhdPath must be non-empty and start with a drive letter.
        /// </summary>
        public void UpdateBootableVhdPath(string vhdPath)
        {
            XmlDocument xmldoc = null;
            XmlTextReader reader = null;
            bool update = false;
            using (var vhdLock = new SingleGlobalInstance("VhdDeviceList", 7000))
            {
                try
                {
                    if (!System.IO.File.Exists(Logging.GetVhdListPath()))
                        return;

                    reader = new XmlTextReader(Logging.GetVhdListPath());
                    reader.WhitespaceHandling = WhitespaceHandling.None;
                    reader.XmlResolver = null;
                    reader.MoveToContent();

                    // Load the file
                    xmldoc = new XmlDocument();
                    xmldoc.Load(reader);

                    XmlElement rootEl = xmldoc.DocumentElement;
                    if (rootEl["vhdbootpath"] != null)
                        rootEl["vhdbootpath"].InnerText = vhdPath;
                    else
                    {
                        XmlElement child2 = xmldoc.CreateElement("vhdbootpath");
                        child2.InnerText = vhdPath;
                        // A new vhdbootpath goes in front of the vhd entries, so loops that start
                        // at the first vhd child and follow NextSibling never reach it.
                        rootEl.PrependChild(child2);
                    }
                    // Set whenever the load worked, even if the stored value was already the same,
                    // so the file is always saved and copied after a good load.
                    update = true;
                }
                catch ( Exception ex )
                {
                    mLog.LogError( "UpdateBootableVhdPath: Exception Error=" + ex.Message );
                }
                finally
                {
                    if ( reader != null )
                        reader.Close();
                    if ( update )
                        xmldoc.Save( Logging.GetVhdListPath() );
                }
            }
#pragma warning disable CA1031 // Do not catch general exception types
            // The copy runs after the guard has been released. It is reached only if the load
            // worked and the save in finally did not throw.
            try
            {
                if ( update )
                    File.Copy( Logging.GetVhdListPath(), vhdPath[ 0 ] + ":\\" + Logging.mVhdListName, true );
            }
            catch ( Exception ex )
            {
                mLog.LogError( "UpdateBootableVhdPath: File copy exception Error=" + ex.Message );
            }
#pragma warning restore CA1031 // Do not catch general exception types
        }

        /// <summary>
        /// Structure used to hold one entry of the vhd list file.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
        public class Vhd
        {
            /// <summary>
            /// These fields follow the child elements of one vhd element, in order.
            /// ReadVhdListAndCheckAttachStatus fills them and RewriteVhdList writes them back.
            /// </summary>
            public string vhdId = null;
            public string vhdName = null;
            public string vhdRoot = null;
            public string vhdPath = null;
            public string vhdDate = null;
            public string vhdSignature = null;
            public string vhdLetters = null;
            public string vhdParent = null;
            public string vhdCapacityStr = null;
            /// <summary>
            /// vhdCapacity is kept in the XML as 0x-prefixed hex, while the three counters after it
            /// are kept in decimal.
            /// </summary>
            public ulong vhdCapacity = 0;
            public ulong vhdFiletotal = 0;
            public ulong vhdBytetotal = 0;
            public uint vhdBytesPerSector = 0;
            /// <summary>
            /// This is not the value as read from the list: it is replaced by the status found on
            /// disk when the entry is loaded.
            /// </summary>
            public VhdAttachStatus vhdAttachStatus;
        };
    }
}
