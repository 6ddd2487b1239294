/*
 * Represents one folder row in a lazily filled tree of tri-state checkboxes and keeps per-folder
 * selected byte counts in step with the check marks. Setting IsChecked or calling FileChecked
 * first updates this folder's bucket in the shared ScanningForDataExclusion instance and the grand
 * total. SetIsChecked then pushes the state down to children and calls the parent's
 * VerifyCheckState, which applies the same size delta and recomputes the parent's state, climbing
 * toward the root. The delta and its direction travel upward in static fields, so every instance
 * shares them. When no buckets exist at construction, size bookkeeping is skipped and only check
 * states change.
 */
using BackupSettings.Shared;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using BackupUtilities;
using Shared;
using static BackupSettings.Shared.ScanningForDataExclusion;

namespace BackupSettings.TreeBrowser.Controllers
{
    public class DirectoryDisplayItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Name given to the placeholder child; IsDummyItem recognizes placeholders by this name
        /// alone, not by mIsDummy.
        /// </summary>
        private const string DummyItem = "Dummy";

        public bool ContainsDummyItems { get; set; }

        public ObservableCollection<DirectoryDisplayItem> ChildItems { get; private set; }

        public string Name { get; set; }

        public string Path { get; set; }

        public System.IO.FileAttributes Attrib { get; set; }

        /// <summary>
        /// Null at the top of the tree, which ends the upward VerifyCheckState chain in
        /// SetIsChecked.
        /// </summary>
        public DirectoryDisplayItem mParent;
        /// <summary>
        /// Compared with the selected-file count when VerifyCheckState decides whether this row can
        /// be fully checked.
        /// </summary>
        public int mDirFiles;

        /// <summary>
        /// Size delta of the latest check change, written by the IsChecked setter or FileChecked
        /// and read by every ancestor's VerifyCheckState; being static, it holds only the most
        /// recent change across all items.
        /// </summary>
        public static ulong mSelChildSize = 0;
        /// <summary>
        /// Buckets are looked up by the upper-cased Path plus a trailing backslash, so every
        /// bookkeeping step needs such an entry for this folder.
        /// </summary>
        private static ScanningForDataExclusion mDe = ScanningForDataExclusion.Inst;
        private Nullable<bool> mIsChecked = false;
        private Nullable<bool> mIsEnabled = true;
        private Nullable<bool> mIsCollapsed = false;
        public Nullable<bool> mIsDummy = false;

        /// <summary>
        /// Lazily yields the values of mSelectedFiles; changing the dictionary while the caller is
        /// still enumerating makes the Dictionary enumerator throw.
        /// </summary>
        public IEnumerable<FileDisplayItem> GetSelectedFiles()
        {
            foreach (DictionaryEntry d in mSelectedFiles)
            yield return (FileDisplayItem)d.Value;
        }

        private bool mIsRootItem;
        public bool IsRootLevel
        {
            get { return mIsRootItem; }
            set
            {
                if (value == mIsRootItem)
                    return;

                mIsRootItem = value;
                OnPropertyChanged("IsRootLevel");
            }
        }

        private bool mIsLibraryItem;
        public bool IsLibraryItem
        {
            get { return mIsLibraryItem; }
            set
            {
                if (value == mIsLibraryItem)
                    return;

                mIsLibraryItem = value;
                OnPropertyChanged("IsLibraryItem");
            }
        }

        public Nullable<bool> IsEnabled
        {
            get
            {
                return mIsEnabled;
            }
            set
            {
                if (value == mIsEnabled)
                    return;

                mIsEnabled = value;
                OnPropertyChanged("IsEnabled");
            }
        }

        public Nullable<bool> IsCollapsed
        {
            get
            {
                return mIsCollapsed;
            }
            set
            {
                if (value == mIsCollapsed)
                    return;

                mIsCollapsed = value;
                OnPropertyChanged("IsCollapsed");
            }
        }

        public int FontType { get; set; }

        /// <summary>
        /// A nonzero count keeps VerifyCheckState from settling on plain false, and it triggers the
        /// folderUnchecked notice when a parent unchecks this row.
        /// </summary>
        public IDictionary mSelectedFiles = new Dictionary<string, FileDisplayItem>();
        public Nullable<bool> mIsDisplayed = false;
        /// <summary>
        /// Evaluated per instance at construction, after the static mDe; true when no buckets
        /// exist, which turns off all size bookkeeping for this item.
        /// </summary>
        private bool mIsJobBrowser = mDe.mFolderBuckets.Count == 0;

        /// <summary>
        /// Applies one file's check change: it adjusts this folder's bucket and the total, then may
        /// set this row's own state without touching children.
        /// </summary>
        public void FileChecked(Nullable<bool> check, bool add, ulong filesize)
        {
            // keep track of children of this directory that are checked
            if (!mIsJobBrowser)
            {
                // Example: adding a 200-byte file raises this bucket's SizeSelected and
                // mSelectedTotal by 200 and leaves 200 in mSelChildSize for the ancestors.
                if (add)
                {
                    (mDe.mFolderBuckets[Path.ToUpper() + @"\"] as DictFolderBucket).SizeSelected += filesize;
                    mDe.mSelectedTotal += filesize;
                    mSelChildSize = filesize;
                    if (Logging.IsDetailedLogging)
                        MainWindow.mAppLog.LogText("FileChecked: mFolderBuckets=" + Path + @"\ mSelChildSize Added=" + mSelChildSize.ToString("n0") + " mSelectedTotal=" + mDe.mSelectedTotal.ToString("n0"));
                }
                else
                {
                    (mDe.mFolderBuckets[Path.ToUpper() + @"\"] as DictFolderBucket).SizeSelected -= filesize;
                    mDe.mSelectedTotal -= filesize;
                    mSelChildSize = filesize;
                    if (Logging.IsDetailedLogging)
                        MainWindow.mAppLog.LogText("FileChecked: mFolderBuckets=" + Path + @"\ mSelChildSize Removed=" + mSelChildSize.ToString("n0") + " mSelectedTotal=" + mDe.mSelectedTotal.ToString("n0"));
                }
            }

            // Returns early, keeping the row's state, when a checked child conflicts with an
            // uncheck or a real unchecked child conflicts with a check; in that case only this
            // folder's bucket and the total have changed, not the ancestors'.
            if (check != null)
            {
                for (int i = 0; i < ChildItems.Count; i++)
                {
                    if (ChildItems[i].IsChecked == true && check == false)
                        return;

                    if (ChildItems[i].mIsDummy == false && ChildItems[i].IsChecked == false && check == true)
                        return;
                }
            }

            // Set mCheckOfLeaf (to tell whether a "Check" is being adjusted by user, or whether its an internal "Uncheck/Check" adjustment such as when
            // a directory row with files is unchecked - all its rows are set Uncheck/Check to remove their checks
            mCheckOfLeaf = add;

            Mouse.OverrideCursor = Cursors.Wait;
            // A file check maps true to indeterminate, because the folder's files are only partly
            // chosen; false and null pass through unchanged. Only the parent chain is updated.
            SetIsChecked((check != true) ? check : null, false, true);
            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Assigning an unchanged value does nothing. Otherwise the setter settles this folder's
        /// bucket, then propagates the state both down and up.
        /// </summary>
        public Nullable<bool> IsChecked
        {
            get
            {
                return mIsChecked;
            }
            set
            {
                if (value == mIsChecked)
                    return;

                Mouse.OverrideCursor = Cursors.Wait;
                // Tells the ancestors' VerifyCheckState whether to add or subtract mSelChildSize.
                mCheckOfLeaf = (value == true);
                try
                {
                    if (!mIsJobBrowser)
                    { 
                        // Unchecking moves whatever was selected out of the bucket, so the delta
                        // equals the old SizeSelected.
                        if (value == false)
                        {
                            ulong s = (mDe.mFolderBuckets[Path.ToUpper() + @"\"] as DictFolderBucket).SizeSelected;
                            (mDe.mFolderBuckets[Path.ToUpper() + @"\"] as DictFolderBucket).SizeSelected = 0;
                            mSelChildSize = s;
                            // While an expansion is in process, the bucket still changes but the
                            // grand total is left alone.
                            if (!DirectorySelectorController.mExpandInProcess)
                                mDe.mSelectedTotal -= s;
                            if (Logging.IsDetailedLogging)
                                MainWindow.mAppLog.LogText("IsChecked: mFolderBuckets=" + Path + @"\ mSelChildSize Removed=" + mSelChildSize.ToString("n0") + " mSelectedTotal=" + mDe.mSelectedTotal.ToString("n0"));
                        }
                        else
                        {
                            // Null is treated like true here. Example: Size 1000 and SizeSelected
                            // 300 give a delta of 700, and the bucket becomes fully selected.
                            ulong s = (mDe.mFolderBuckets[Path.ToUpper() + @"\"] as DictFolderBucket).Size - (mDe.mFolderBuckets[Path.ToUpper() + @"\"] as DictFolderBucket).SizeSelected;
                            (mDe.mFolderBuckets[Path.ToUpper() + @"\"] as DictFolderBucket).SizeSelected = (mDe.mFolderBuckets[Path.ToUpper() + @"\"] as DictFolderBucket).Size;
                            mSelChildSize = s;
                            if (!DirectorySelectorController.mExpandInProcess)
                                mDe.mSelectedTotal += s;
                            if (Logging.IsDetailedLogging)
                                MainWindow.mAppLog.LogText("IsChecked: mFolderBuckets=" + Path + @"\ mSelChildSize Added=" + mSelChildSize.ToString("n0") + " mSelectedTotal=" + mDe.mSelectedTotal.ToString("n0"));
                        }
                    }

                    SetIsChecked(value, true, true);
                }
                catch (Exception IsCheckedSetException)
                {
                    MainWindow.mAppLog.LogText("IsChecked: Exception=" + IsCheckedSetException.Message);
                }

                // Placed after the catch so the wait cursor is cleared even when propagation
                // fails.
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Writes the field directly, bypassing the setter's size bookkeeping; callers choose
        /// whether to recurse downward, upward, or both.
        /// </summary>
        private void SetIsChecked(Nullable<bool> value, Boolean updateChildren, Boolean updateParent)
        {
            try
            {
                mIsChecked = value;

                if (updateChildren && mIsChecked.HasValue)
                {
                    for (int i = 0; (ChildItems != null) && (i < ChildItems.Count); i++)
                    {
                        // Placeholder children have no Path or bucket and are skipped.
                        if (ChildItems[i].mIsDummy == false)
                        {
                            // The recursive call passes false for the parent update, so only the
                            // originating row asks its ancestors to recompute, once.
                            ChildItems[i].SetIsChecked(mIsChecked, true, false);
                            if (!mIsJobBrowser)
                            {
                                if (ChildItems[i].mIsEnabled == true)
                                {
                                    // Runs after the recursion has settled the grandchildren, and
                                    // sets each enabled child's bucket to all or nothing to match
                                    // the new state.
                                    if (IsChecked == true)
                                        (mDe.mFolderBuckets[ChildItems[i].Path.ToUpper() + @"\"] as DictFolderBucket).SizeSelected = (mDe.mFolderBuckets[ChildItems[i].Path.ToUpper() + @"\"] as DictFolderBucket).Size;
                                    else
                                    {
                                        (mDe.mFolderBuckets[ChildItems[i].Path.ToUpper() + @"\"] as DictFolderBucket).SizeSelected = 0;
                                        // Lets other components react to a folder whose
                                        // individually selected files are being dropped by a
                                        // parent uncheck.
                                        if (ChildItems[i].mSelectedFiles.Count > 0)
                                            Mediator.NotifyColleagues("folderUnchecked", ChildItems[i]);
                                    }
                                }
                            }
                        }
                    }
                }

                if (updateParent && mParent != null)
                {
                    mParent.VerifyCheckState(mIsChecked);
                }

                // Raised after the children and ancestors are updated, so bound views see a
                // settled tree.
                OnPropertyChanged("IsChecked");
            }
            catch (Exception IsCheckedSetException)
            {
                MainWindow.mAppLog.LogText("SetIsChecked: Exception=" + IsCheckedSetException.Message);
            }
        }

        /// <summary>
        /// Called by a child after its state changes: it applies the child's size delta to this
        /// bucket, then derives this row's state from its children and selected files and passes it
        /// further up.
        /// </summary>
        private void VerifyCheckState(Nullable<bool> isCheckedChild)
        {
            try
            {
                if (!mIsJobBrowser)
                {
                    // The direction comes from the static mCheckOfLeaf set by the item where the
                    // change began, so the same delta is applied at every level.
                    if (!mCheckOfLeaf)
                    {
                        if (Logging.IsDetailedLogging)
                            MainWindow.mAppLog.LogText("VerifyCheckState: mFolderBuckets=" + Path + @"\ mSelChildSize=" + mSelChildSize.ToString("n0") + " SizeRemoved=" + (mDe.mFolderBuckets[Path.ToUpper() + @"\"] as DictFolderBucket).SizeSelected.ToString("n0"));
                        (mDe.mFolderBuckets[Path.ToUpper() + @"\"] as DictFolderBucket).SizeSelected -= mSelChildSize;
                    }
                    else
                    {
                        if (Logging.IsDetailedLogging)
                            MainWindow.mAppLog.LogText("VerifyCheckState: mFolderBuckets=" + Path + @"\ mSelChildSize=" + mSelChildSize.ToString("n0") + " SizeAdded=" + (mDe.mFolderBuckets[Path.ToUpper() + @"\"] as DictFolderBucket).SizeSelected.ToString("n0"));
                        (mDe.mFolderBuckets[Path.ToUpper() + @"\"] as DictFolderBucket).SizeSelected += mSelChildSize;
                    }
                }

                // Despite its name, allChecked becomes true as soon as any file is selected or any
                // child is checked or indeterminate.
                bool allChecked = (mSelectedFiles.Count > 0);
                bool noneChecked = false;
                for (int i = 0; i < ChildItems.Count; i++)
                {
                    // A remaining placeholder child reports false, so it counts as unchecked.
                    if (ChildItems[i].IsChecked == false) noneChecked = true;
                    else if ((ChildItems[i].IsChecked == true) || (ChildItems[i].IsChecked == null))
                        allChecked = true;

                    // A mix of checked and unchecked content makes the row indeterminate at once,
                    // without scanning the remaining children.
                    if (allChecked && noneChecked)
                    {
                        SetIsChecked(null, false, true);
                        return;
                    }
                }

                // True needs no unchecked child and all mDirFiles files selected; mDirFiles is never
                // set here (0), so only a root or a folder whose listing has no file of its own becomes
                // true. False needs every child unchecked and no selected files. Anything else,
                // including a null child state, is indeterminate.
                SetIsChecked(
                    (!isCheckedChild.HasValue)
                    ? new Nullable<bool>() :
                    (allChecked && (!noneChecked) && (mDirFiles == mSelectedFiles.Count) && (IsRootLevel || BackupSettings.TreeBrowser.Model.FileSystemDataService.GetChildFiles(Path + "\\")?.Count == mDirFiles))
                    ? true :
                    ((!allChecked) && noneChecked && (mSelectedFiles.Count == 0))
                    ? false : new Nullable<bool>(),
                    false, true
                );
            }
            catch (Exception VerifyCheckStateException)
            {
                MainWindow.mAppLog.LogText("VerifyCheckState: Exception=" + VerifyCheckStateException.Message);
            }
        }

        protected void OnPropertyChanged(string prop)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(prop));
        }

        #region "Constructor"

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Static and shared by all items: true when the change in progress adds selection, false
        /// when it removes it.
        /// </summary>
        private static bool mCheckOfLeaf = false;

        public DirectoryDisplayItem(bool rootItem, bool libraryItem)
        {
            // Set before Initialize so the flag is in place before the row is filled.
            IsLibraryItem = libraryItem;
            Initialize(rootItem);
        }

        public DirectoryDisplayItem(bool rootItem)
        {
            Initialize(rootItem);
        }

        private void Initialize(bool rootItem)
        {
            // see the comments where this item is populated
            ChildItems = new ObservableCollection<DirectoryDisplayItem>();
            // A single placeholder child gives an unexpanded folder an expander until its real
            // children replace it.
            DirectoryDisplayItem dummy = CreateDummy();
            // Both values start false, so the placeholder's setter returns at once and never
            // reaches its missing bucket.
            dummy.IsChecked = IsChecked;
            dummy.mIsDummy = true;
            ChildItems.Add(dummy);
            ContainsDummyItems = true;

            IsRootLevel = rootItem;
            // mIsChecked already starts false, so this assignment touches no bucket and raises no
            // event.
            IsChecked = false;
            FontType = MainWindowBindingSettings.Instance.FontType;
        }

        /// <summary>
        /// Leaves ChildItems null; field initializers still run.
        /// </summary>
        private DirectoryDisplayItem(String dummyElementName)
        {
            Name = dummyElementName;
        }

        /// <summary>
        /// Compares only the Name, so any item with that exact name is treated as a placeholder.
        /// </summary>
        public bool IsDummyItem(DirectoryDisplayItem item)
        {
            return item.Name == DummyItem;
        }
        private DirectoryDisplayItem CreateDummy()
        {
            return new DirectoryDisplayItem(DummyItem);
        }
        #endregion "Constructor"
    }
}
