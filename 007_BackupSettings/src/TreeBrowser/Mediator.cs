/*
 * Routes named messages between colleagues through static message tables, one per tab, with a
 * static pointer to the current table. AddInstance must run before Register, because Register and
 * NotifyColleagues work only on the current table. Notifications are delivered later on the
 * dispatcher. PopulateBackupJobItems pushes a job's sources and targets into each table's
 * colleagues and switches the current table as it goes. RetrieveBackupItems reads every table back
 * into job items and merges overlapping sources.
 */
using BackupSettings.Dialogs;
using BackupSettings.Model;
using BackupUtilities;
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Threading;

namespace BackupSettings.TreeBrowser
{
    public class Mediator
    {
        /// <summary>
        /// These are static, so they are shared by every Mediator object. Table i is paired with
        /// the i-th entry of a job's mUniqueTargets.
        /// </summary>
        public static List<MultiDictionary<string, IColleague>> mMasterList = new List<MultiDictionary<string, IColleague>>();
        public static MultiDictionary<string, IColleague> mCurrentList = null;
        public static int mCurrentMediator = -1;
        public Mediator()
        {;}

        public void AddInstance()
        {
            mMasterList.Add(new MultiDictionary<string, IColleague>());
            // The new table, at the last index, becomes current.
            mCurrentMediator = mMasterList.Count - 1;
            mCurrentList = mMasterList[mCurrentMediator];
        }

        /// <summary>
        /// mCurrentList is not cleared, so it keeps pointing at the dropped table until AddInstance
        /// or SetCurrentInstance runs.
        /// </summary>
        public static void Clean()
        {
            mMasterList.Clear();
            mCurrentMediator = -1;
        }

        /// <summary>
        /// The index is stored before the list lookup, so an out-of-range index leaves
        /// mCurrentMediator changed when the indexer throws.
        /// </summary>
        public static void SetCurrentInstance(int index)
        {
            mCurrentMediator = index;
            mCurrentList = mMasterList[index];
        }

        /// <summary>
        /// The same table stays current when an earlier one is removed. For example, with current
        /// 2, removing 1 makes the current index 1. Removing the current table selects the one
        /// before it, and removing table 0 while it is current leaves -1 and null.
        /// </summary>
        public static void RemoveInstance(int index)
        {
            mMasterList.RemoveAt(index);
            if (index <= mCurrentMediator)
            {
                mCurrentMediator--;
            }
            mCurrentList = mCurrentMediator >= 0 ? mMasterList[mCurrentMediator] : null;
        }

        /// <summary>
        /// Registering the same colleague twice for a message adds it twice, so it is notified
        /// twice.
        /// </summary>
        public void Register(IColleague colleague, params string[] messages)
        {
            foreach (string msg in messages)
            {
                mCurrentList.AddValue(msg, colleague);
            }
        }

        /// <summary>
        /// A null mCurrentList, or any other exception here, is silently ignored.
        /// </summary>
        public static void NotifyColleagues(string message, Object args)
        {
            try
            {
            if (mCurrentList.ContainsKey(message))
            {
                // Delivery is queued at ApplicationIdle and uses the table that was current when
                // the message was sent. A message with no registered colleague is ignored.
                MultiDictionary<string, IColleague> sendList = mCurrentList;
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, (System.Threading.ThreadStart)delegate ()
                {
                    foreach (IColleague c in sendList[message])
                    {
                        c.MessageNotification(message, args);
                    }
                });
            }
            } catch
            {;}
        }

        public void PopulateBackupJobItems(BackupJobs job)
        {
            int tabCount = 0;
            #region Get Parameters
            foreach (string s in job.mUniqueTargets)
            {
                SetCurrentInstance(tabCount);

                // Display backup sources
                List<string> textItems = new List<string>();
                foreach (BackupJobItem bl in job.JobItems)
                {
                    // For a local job, the last path segment is cut off the target.
                    // "D:\Backup\Docs" gives "D:\Backup", and "D:\X" gives "D:", which the next
                    // line turns into "D:\".
                    string tPath = (job.IsCloudBackup ? bl.SourcePath : bl.TargetPath.Remove(bl.TargetPath.LastIndexOf('\\')));
                    if (tPath.Length < 3) tPath += "\\";
                    // For cloud jobs, every source goes into every tab.
                    if (job.IsCloudBackup || tPath == s) textItems.Add(bl.SourcePath);
                }
                // The dictionary indexer throws KeyNotFoundException if no colleague in this table
                // registered the message.
                foreach (IColleague c in mMasterList[tabCount]["setSourceItems"]) { c.SetSourceTreeItems(textItems); }

                foreach (IColleague c in mMasterList[tabCount]["setTargetDriveItem"]) { c.SetTargetDriveItem(s); }

                tabCount++;
            }
            // Cloud jobs need no target tree restored.
            if (job.IsCloudBackup)
                return;
            #endregion
            // Set the selected target items on Device Page
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.SystemIdle, (System.Threading.ThreadStart)delegate ()
            {
                // Restore the previous selected path to target page
                tabCount = 0;
                // SystemIdle runs below ApplicationIdle, so this work comes after the queued
                // notifications. tabCount is the captured local, so it is reset first.
                foreach (string s in job.mUniqueTargets)
                {
                    SetCurrentInstance(tabCount);
                    string refinedPath = s;
                    // Test to see if original target is a mapped share
                    if (!s.StartsWith(@"\\"))
                    {
                        // WNetGetConnection looks up the network name behind a mapped drive
                        // letter. Its return value is ignored, and only whether the 512-character
                        // buffer was filled decides the outcome. "Z:\Backups", with Z: mapped,
                        // becomes the share path plus "\Backups".
                        StringBuilder lpRemoteName = new StringBuilder(512);
                        int bufSize = lpRemoteName.Capacity;
                        NativeMethods.WNetGetConnection(  s[0].ToString() + @":", lpRemoteName, ref bufSize);
                        if (lpRemoteName.Length > 0)
                            refinedPath = s.Replace(s[0].ToString() + @":", lpRemoteName.ToString());
                    }
                    foreach (IColleague c in mMasterList[tabCount]["setTargetPath"]) { c.SetTargetTreePath(refinedPath, tabCount); }
                    tabCount++;
                }
                // The first tab ends up current and selected.
                SetCurrentInstance(0);
                BackupJobBrowser.mInst.JobTabs[0].IsTabSelected = true;
            });
        }

        // Go through the target Tree and add the items to an internal List Structure from within the Repository class
        public BackupJobs RetrieveBackupItems(BackupJobs jd)
        {
            jd.JobItems = new List<BackupJobItem>();
            for (int i = 0; i < mMasterList.Count; i++)
            {
                // Only the first colleague registered for each message is asked.
                string target = mMasterList[i]["getTargetItems"][0].GetTargetTreePath();
                // A target that starts with a lowercase letter is replaced by the colleague's
                // disconnected path.
                if (target != string.Empty && Char.IsLower(target[0]))
                    target = mMasterList[i]["getDisconnectPath"][0].GetDisconnectedPath();
                // A tab with no target adds no items.
                if (target == string.Empty)
                    continue;

                foreach (string s in mMasterList[i]["getSourceItems"][0].GetSourceTreeItems())
                {
                    bool isDupe = false;
                    // Sources are compared only with items that have the same target.
                    foreach (BackupJobItem bl in jd.JobItems)
                    {
                        if (bl.TargetPath == target)
                        {
                            // Removing the last three characters strips the wildcard "*.*". For
                            // example, "C:\Data\Sub\*.*" becomes "C:\Data\Sub\", and an existing
                            // "C:\Data\*.*" becomes "C:\Data\". The new entry's text contains the
                            // existing one, so it is dropped. In the reverse case, the existing
                            // item takes the wider path. The test is a substring check, not a
                            // prefix check.
                            if (s.IndexOf(@"\*.*") != -1)
                            { // check to see if it already exists
                                string tmp1 = s.Remove(s.Length - 3, 3);
                                string tmp2 = bl.SourcePath.Remove(bl.SourcePath.Length - 3, 3);
                                if (tmp1.IndexOf(tmp2) != -1)
                                { isDupe = true; break; }
                                else if (tmp2.IndexOf(tmp1) != -1)
                                { bl.SourcePath = s; isDupe = true; break; }
                                else
                                    continue;
                            }
                            else if (s == bl.SourcePath)
                            { isDupe = true; break; }
                        }
                    }
                    if (!isDupe)
                    {
                        BackupJobItem bl = new BackupJobItem();
                        bl.SourcePath = s;
                        bl.TargetPath = target;
                        jd.JobItems.Add(bl);
                    }
                }
            }
            return jd;
        }
    }
}
