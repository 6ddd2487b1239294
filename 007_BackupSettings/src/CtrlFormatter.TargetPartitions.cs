/*
 * Builds the target-disk partition bar on the formatter tab. A WPF grid gets one column per target
 * partition, sized in pixels in proportion to the partition's length, and each column gets a
 * progress column, a caption and, when resizable, a splitter. A master reset (status 0) first
 * reloads the device list and the target partition set. Add (2) and remove (1) skip the reload and
 * re-lay out the set already in memory. During layout, scalable partitions have their lengths
 * recomputed from their pixel widths, and the per-column lookup tables (target column, format,
 * caption, minimum size) are refilled; shared fields such as mPartCount, mMinimumPartitionCapacity
 * and mCurrentCloseColumn are read and written along the way.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Input;
using Alphaleonis.Win32.Filesystem;

using BackupUtilities;
using BackupUtilities.Shared;
using BackupSettings.Resources;
using BackupSettings.Dialogs;
using BackupSettings.Model;
using BackupSettings.Shared;
using Shared;

namespace BackupSettings
{
    public partial class CtrlFormatter : UserControl
    {
        /// <summary>
        /// Displays partition structures.
        /// </summary>
        public void DisplayTargetPartitionStructure(int addRemoveStatus)
        {
            // RemoveSplitterBars runs before the column definitions are cleared, so the grid is
            // rebuilt from an empty column set and progCol below can index the new columns from
            // zero.
            RemoveSplitterBars();
            grdTab5TrgParts.ColumnDefinitions.Clear();//clear the grid of columns
            grdTab5TrgParts.Visibility = Visibility.Visible;

            // progCol is the index of the next grid column to fill, totTargetGridSize the pixels
            // not yet handed to a column, gridColumns the width of the current column and
            // actualCalcDevSize the running sum of widths added.
            ulong progCol;
            ulong totTargetGridSize;
            ulong gridColumns;
            ulong actualCalcDevSize;

            // Only status 0 reloads devices and partitions; remove (1) and add (2) go straight to
            // the layout below with the partition set already held in mTargetPartitions.
            if (addRemoveStatus == 0) //master reset
            {
                try
                {
                    // A new System.Threading.Timer calls IsDefaultPartitionsChanged on a pool
                    // thread, first after 5 seconds and then every 2 seconds; the reference is
                    // held in mDefaultConfigTimer so it is not collected.
                    mDefaultConfigTimer = new Timer(new CheckConfigChangeThread().IsDefaultPartitionsChanged, null, 5000, 2000);
                    //update target devices
                    if (!mMainWin.mDevice.IsVhdDevice) //if target is vhd, don't change it or hide/refresh the devices info page because it will only show one virtual device which is created by backup
                    {
                        // The list's DataContext is cleared and rebound around LoadDevices so the
                        // view picks up the new collection, and the saved selection is put back
                        // afterwards unless this is a restore process or nothing was selected
                        // (-1).
                        int selIndex = mMainWin.mBootTargetPage.listView1.SelectedIndex;//save selected device
                        mMainWin.mBootTargetPage.listView1.DataContext = null;
                        //update target devices
                        mMainWin.devices._devices = mMainWin.devices.LoadDevices(mMainWin.mBootTargetPage.mIsFlashDriveList,
                            false, false);  //do not START restore or check for recovery imgages
                        // mDevice is repointed at the reloaded target device, so the signature
                        // passed to LoadPartitions below comes from the fresh device list.
                        mMainWin.mDevice = mMainWin.devices.mTargetDevicePtr;
                     
                        mMainWin.mBootTargetPage.listView1.DataContext = mMainWin.devices._devices;
                        if (!MainWindow.ArgsIsRestoreProcess)
                        {
                            if (selIndex != -1)
                            {
                                mMainWin.mBootTargetPage.listView1.SelectedIndex = selIndex;
                            }
                        }
                    }
                    //update target partition info
                    mTargetPartitions = LoadPartitions(mMainWin.mDevice.DeviceSignature);
               
                    // When no partition set exists for the device's signature, both the working
                    // set and the original are loaded with a fixed fallback signature instead.
                    if (mTargetPartitions == null)
                    {
                        mTargetPartitions = LoadPartitions("0x00000000");
                        mTargetPartitionsOrig = LoadPartitions("0x00000000");
                    }
                    else
                    {
                        mTargetPartitionsOrig = LoadPartitions(mMainWin.mDevice.DeviceSignature);//need to keep a copy to detect changes so formatting is reset
                    }

                    // If even the fallback load gives nothing, the target is flagged too small and
                    // layout stops. The warning popup appears only from the second failure in a
                    // row on, because any successful load clears mBailRequired: a first failure
                    // sets it to 1 and returns silently, and a second makes it 2 and shows the
                    // message.
                    if (mTargetPartitions == null)
                    {
                        mIsTargetDevTooSmall = true;
                        ++mBailRequired;

                        if (mBailRequired > 1)
                        {
                            PopupDialog pd = new PopupDialog(SkinSettingsAccess.ProductName, AppStrings.Ssd_MsgTargetWontFit, false);
                            pd.ShowDialog();
                        }

                        // Returning here leaves the grid cleared and visible with no columns.
                        return; 
                    } else
                    {
                        mBailRequired = 0;
                    }

                    // mClosedPartitionNumber later picks the MaxFreeSpace style for a free-space
                    // column at that position.
                    mClosedPartitionNumber = GetClosedPartitionNumber();

                    // The pixels that scale with partition size are what remains after every
                    // partition reserves mMinimumGridSize. For example, a 1000-pixel grid with 4
                    // partitions and a 10-pixel minimum leaves 960 pixels to share in proportion
                    // to length.
                    mTotalDiskPixelSize = mTotalGridSize - mPartCount * mMinimumGridSize;

                    // mIsGpt is reset from the source device on every master reset, whatever the
                    // target device is.
                    mIsGpt = mMainWin.devices.mSourceDevicePtr.IsGptDevice;//reset to source value
                }
                catch (Exception err)
                {
                    // A failure here is logged. The layout below still runs with whatever
                    // partition sets and sizes already exist, unless there is no partition set.
                    MainWindow.mAppLog.LogError("DisplayTargetPartitionStructure: Load partitions section exception error=" + err.Message);
                    if (mTargetPartitions == null)
                    {
                        return;
                    }
                }
            }

            lblTab5Calculating.Visibility = Visibility.Hidden;
            MainWindow.mAppLog.LogText("DisplayTargetPartitionStructure: Entry -> Partition Count=" + mPartCount.ToString());

            progCol = 0;

            totTargetGridSize = mTotalGridSize;

            gridColumns = 0;

            actualCalcDevSize = 0;

            // All 16 bars, volume labels and captions are hidden first, so slots not filled again
            // by the loop below stay hidden when the partition set shrinks.
            pb1.Visibility = Visibility.Hidden;
            pb2.Visibility = Visibility.Hidden;
            pb3.Visibility = Visibility.Hidden;
            pb4.Visibility = Visibility.Hidden;
            pb5.Visibility = Visibility.Hidden;
            pb6.Visibility = Visibility.Hidden;
            pb7.Visibility = Visibility.Hidden;
            pb8.Visibility = Visibility.Hidden;
            pb9.Visibility = Visibility.Hidden;
            pb10.Visibility = Visibility.Hidden;
            pb11.Visibility = Visibility.Hidden;
            pb12.Visibility = Visibility.Hidden;
            pb13.Visibility = Visibility.Hidden;
            pb14.Visibility = Visibility.Hidden;
            pb15.Visibility = Visibility.Hidden;
            pb16.Visibility = Visibility.Hidden;

            tbVol1.Visibility = Visibility.Hidden;
            tbVol2.Visibility = Visibility.Hidden;
            tbVol3.Visibility = Visibility.Hidden;
            tbVol4.Visibility = Visibility.Hidden;
            tbVol5.Visibility = Visibility.Hidden;
            tbVol6.Visibility = Visibility.Hidden;
            tbVol7.Visibility = Visibility.Hidden;
            tbVol8.Visibility = Visibility.Hidden;
            tbVol9.Visibility = Visibility.Hidden;
            tbVol10.Visibility = Visibility.Hidden;
            tbVol11.Visibility = Visibility.Hidden;
            tbVol12.Visibility = Visibility.Hidden;
            tbVol13.Visibility = Visibility.Hidden;
            tbVol14.Visibility = Visibility.Hidden;
            tbVol15.Visibility = Visibility.Hidden;
            tbVol16.Visibility = Visibility.Hidden;

            tbCap1.Visibility = Visibility.Hidden;
            tbCap2.Visibility = Visibility.Hidden;
            tbCap3.Visibility = Visibility.Hidden;
            tbCap4.Visibility = Visibility.Hidden;
            tbCap5.Visibility = Visibility.Hidden;
            tbCap6.Visibility = Visibility.Hidden;
            tbCap7.Visibility = Visibility.Hidden;
            tbCap8.Visibility = Visibility.Hidden;
            tbCap9.Visibility = Visibility.Hidden;
            tbCap10.Visibility = Visibility.Hidden;
            tbCap11.Visibility = Visibility.Hidden;
            tbCap12.Visibility = Visibility.Hidden;
            tbCap13.Visibility = Visibility.Hidden;
            tbCap14.Visibility = Visibility.Hidden;
            tbCap15.Visibility = Visibility.Hidden;
            tbCap16.Visibility = Visibility.Hidden;

            // table lookup to column number
            mColumnLookup[0] = 0;//[unconfigured column #]=target column #
            // A reset value of 0 maps every unconfigured column to target column 0 until the loop
            // overwrites the slots it lays out. In this table and the three that follow, one entry
            // is indexed through mMaxPartitions rather than a literal.
            mColumnLookup[1] = 0;
            mColumnLookup[2] = 0;
            mColumnLookup[3] = 0;
            mColumnLookup[4] = 0;
            mColumnLookup[5] = 0;
            mColumnLookup[6] = 0;
            mColumnLookup[7] = 0;
            mColumnLookup[8] = 0;
            mColumnLookup[9] = 0;
            mColumnLookup[10] = 0;
            mColumnLookup[11] = 0;
            mColumnLookup[12] = 0;
            mColumnLookup[13] = 0;
            mColumnLookup[14] = 0;
            mColumnLookup[mMaxPartitions] = 0;
            mColumnLookup[16] = 0;

            // table lookup to column format
            mFormatLookup[0] = "";//[unconfigured column #]=configured format type (NTFS, EXFAT, FAT32)
            // An empty string marks a column with no configured format; the loop fills
            // mFormatLookup[progCol] from each partition's Format.
            mFormatLookup[1] = "";
            mFormatLookup[2] = "";
            mFormatLookup[3] = "";
            mFormatLookup[4] = "";
            mFormatLookup[5] = "";
            mFormatLookup[6] = "";
            mFormatLookup[7] = "";
            mFormatLookup[8] = "";
            mFormatLookup[9] = "";
            mFormatLookup[10] = "";
            mFormatLookup[11] = "";
            mFormatLookup[12] = "";
            mFormatLookup[13] = "";
            mFormatLookup[14] = "";
            mFormatLookup[mMaxPartitions] = "";
            mFormatLookup[16] = "";

            // table lookup of partition caption textblocks
            mTextBlockLookup[0] = tbCap1;//[unconfigured column #]=caption textblock
            // Captions default to slot order, with column n getting tbCap n+1, and the loop may
            // remap a column to the caption of a later scalable partition; no entry 16 is set in
            // this table.
            mTextBlockLookup[1] = tbCap2;
            mTextBlockLookup[2] = tbCap3;
            mTextBlockLookup[3] = tbCap4;
            mTextBlockLookup[4] = tbCap5;
            mTextBlockLookup[5] = tbCap6;
            mTextBlockLookup[6] = tbCap7;
            mTextBlockLookup[7] = tbCap8;
            mTextBlockLookup[8] = tbCap9;
            mTextBlockLookup[9] = tbCap10;
            mTextBlockLookup[10] = tbCap11;
            mTextBlockLookup[11] = tbCap12;
            mTextBlockLookup[12] = tbCap13;
            mTextBlockLookup[13] = tbCap14;
            mTextBlockLookup[14] = tbCap15;
            mTextBlockLookup[mMaxPartitions] = tbCap16;

            // table lookup to column size 
            mMinPartSizeLookup[0, 0] = mMinimumVolumeSize;//set to minimum initially so subsequent calculations are ok
            // Column 0 of this two-column table holds each partition's minimum size in bytes and
            // starts at mMinimumVolumeSize. The loop replaces it for partitions whose source has a
            // drive letter, or whose unlettered source partition is smaller; column 1 is not reset
            // here.
            mMinPartSizeLookup[1, 0] = mMinimumVolumeSize;
            mMinPartSizeLookup[2, 0] = mMinimumVolumeSize;
            mMinPartSizeLookup[3, 0] = mMinimumVolumeSize;
            mMinPartSizeLookup[4, 0] = mMinimumVolumeSize;
            mMinPartSizeLookup[5, 0] = mMinimumVolumeSize;
            mMinPartSizeLookup[6, 0] = mMinimumVolumeSize;
            mMinPartSizeLookup[7, 0] = mMinimumVolumeSize;
            mMinPartSizeLookup[8, 0] = mMinimumVolumeSize;
            mMinPartSizeLookup[9, 0] = mMinimumVolumeSize;
            mMinPartSizeLookup[10, 0] = mMinimumVolumeSize;
            mMinPartSizeLookup[11, 0] = mMinimumVolumeSize;
            mMinPartSizeLookup[12, 0] = mMinimumVolumeSize;
            mMinPartSizeLookup[13, 0] = mMinimumVolumeSize;
            mMinPartSizeLookup[14, 0] = mMinimumVolumeSize;
            mMinPartSizeLookup[mMaxPartitions, 0] = mMinimumVolumeSize;
            mMinPartSizeLookup[16, 0] = mMinimumVolumeSize;


            //reclaculate spacing based on any volume protected by user
            totTargetGridSize = mTotalGridSize;
            // mMinimumPartitionCapacity collects the capacity of partitions too small to earn a
            // pixel, and it is subtracted from mDeviceCapacity whenever pixel widths are turned
            // back into lengths.
            mMinimumPartitionCapacity = 0;

            // Partitions become grid columns in list order, and progCol advances once per
            // partition at the end of the splitter step.
            foreach (DevicePartitions t in mTargetPartitions)
            {
                string srcLetter = string.Empty;
                DriveInfo drvInfo = null;
                ulong excludedDateSizeTotal = 0;

                try
                {
                    // Target partition n pairs with source entry n-1 of the zero-based source
                    // list. The count test keeps a larger target from indexing past the source
                    // list, and a partition with no source drive letter keeps srcLetter empty and
                    // drvInfo null.
                    if (t.PartitionNumber <= mSourcePartitions.Count &&//prevents out of rage error
                        mSourcePartitions[(int)t.PartitionNumber - 1].DriveLetter != string.Empty)
                    {
                        // The letter is upper-cased and given a root path, for example "C:\",
                        // which serves both as the DriveInfo root and as the key into the folder
                        // buckets.
                        srcLetter = mSourcePartitions[(int)t.PartitionNumber - 1].DriveLetter.ToUpper() + ":\\";
                        drvInfo = new DriveInfo(srcLetter);

                        // Protected data shrinks a column only when the target was found too small
                        // and the user has a folder bucket for this drive letter; the bucket's
                        // selected size then becomes excludedDateSizeTotal.
                        if (t.PartitionNumber <= mSourcePartitions.Count &&//prevents out of rage error
                            mIsTargetDevTooSmall &&
                            ScanningForDataExclusion.Inst.mFolderBuckets.Contains(srcLetter))//has user selected protect criteria
                        {//if yes, reduce column size
                            mUserChangesMade = true;

                            excludedDateSizeTotal = (ScanningForDataExclusion.Inst.mFolderBuckets[srcLetter] as ScanningForDataExclusion.DictFolderBucket).SizeSelected;

                            //for OS drive must do Libraries protected data as well
                            if (srcLetter[0] == GetSpecialFolderPath.GetWindowsFolder()[0])
                            {
                                // The library bucket's size is always added for the Windows drive.
                                // The temp and recycle-bin totals are added only when their
                                // checkboxes on the reduce-transfer page exist and are checked.
                                excludedDateSizeTotal += ((ScanningForDataExclusion.Inst.mFolderBuckets[ScanningForDataExclusion.Inst.LIBRARY_ICON + "\\"]) as ScanningForDataExclusion.DictFolderBucket).SizeSelected;
                                if (mMainWin.mReduceTransferPage.chkRemoveTemp != null && mMainWin.mReduceTransferPage.chkRemoveTemp.IsChecked == true)
                                {
                                    excludedDateSizeTotal += ScanningForDataExclusion.Inst.mTempFolderTotal;
                                }
                                if (mMainWin.mReduceTransferPage.chkEmptyRecycleBin != null && mMainWin.mReduceTransferPage.chkEmptyRecycleBin.IsChecked == true)
                                {
                                    excludedDateSizeTotal += ScanningForDataExclusion.Inst.mRecycleBinTotal;
                                }
                            }
                        }
                    }
                }
                catch (Exception err)
                {
                    // A failure here returns from the whole method, so later partitions get no
                    // column and the close-button and end-column steps after the loop do not run.
                    MainWindow.mAppLog.LogText("DisplayTargetPartitionStructure: Exception error in DriveInfo section=" + err.Message);

                    if (err.InnerException != null)
                    {
                        MainWindow.mAppLog.LogText("DisplayTargetPartitionStructure: InnerException error in DriveInfo section=" +
                            err.InnerException.Message);
                    }

                    return;
                }

                MainWindow.mAppLog.LogText("DisplayTargetPartitionStructure: Partition #" +
                    t.PartitionNumber + " -> Excluded size=" + excludedDateSizeTotal.ToString("n0"));

                // pc stays null when PartitionNumber is outside 1 to 16, and the progress-column
                // call further down then throws into that section's catch, which only logs.
                ProgressColumn pc = null;

                switch (t.PartitionNumber)
                {
                    // Each case bundles the slot's bar, volume label, caption, format-progress
                    // text and used-space text and rectangle into a ProgressColumn, and keeps it
                    // in the matching mPc field.
                    case 1:
                        mPc1 = new ProgressColumn(pb1, tbVol1, tbCap1, tbTab5FormatProgress1,
                                                 tbUsed1, rectUsed1);
                        pc = mPc1;
                        break;

                    case 2:
                        mPc2 = new ProgressColumn(pb2, tbVol2, tbCap2, tbTab5FormatProgress2,
                                                tbUsed2, rectUsed2);
                        pc = mPc2;
                        break;

                    case 3:
                        mPc3 = new ProgressColumn(pb3, tbVol3, tbCap3, tbTab5FormatProgress3,
                                                tbUsed3, rectUsed3);
                        pc = mPc3;
                        break;

                    case (4):
                        mPc4 = new ProgressColumn(pb4, tbVol4, tbCap4, tbTab5FormatProgress4,
                                                tbUsed4, rectUsed4);
                        pc = mPc4;
                        break;

                    case (5):
                        mPc5 = new ProgressColumn(pb5, tbVol5, tbCap5, tbTab5FormatProgress5,
                                                tbUsed5, rectUsed5);
                        pc = mPc5;
                        break;

                    case (6):
                        mPc6 = new ProgressColumn(pb6, tbVol6, tbCap6, tbTab5FormatProgress6,
                                                tbUsed6, rectUsed6);
                        pc = mPc6;
                        break;

                    case (7):
                        mPc7 = new ProgressColumn(pb7, tbVol7, tbCap7, tbTab5FormatProgress7,
                                                tbUsed7, rectUsed7);
                        pc = mPc7;
                        break;

                    case (8):
                        mPc8 = new ProgressColumn(pb8, tbVol8, tbCap8, tbTab5FormatProgress8,
                                                tbUsed8, rectUsed8);
                        pc = mPc8;
                        break;

                    case (9):
                        mPc9 = new ProgressColumn(pb9, tbVol9, tbCap9, tbTab5FormatProgress9,
                                                tbUsed9, rectUsed9);
                        pc = mPc9;
                        break;

                    case (10):
                        mPc10 = new ProgressColumn(pb10, tbVol10, tbCap10, tbTab5FormatProgress10,
                                                tbUsed10, rectUsed10);
                        pc = mPc10;
                        break;

                    case (11):
                        mPc11 = new ProgressColumn(pb11, tbVol11, tbCap11, tbTab5FormatProgress11,
                                                 tbUsed11, rectUsed11);
                        pc = mPc11;
                        break;

                    case (12):
                        mPc12 = new ProgressColumn(pb12, tbVol12, tbCap12, tbTab5FormatProgress12,
                                                tbUsed12, rectUsed12);
                        pc = mPc12;
                        break;

                    case (13):
                        mPc13 = new ProgressColumn(pb13, tbVol13, tbCap13, tbTab5FormatProgress13,
                                                 tbUsed13, rectUsed13);
                        pc = mPc13;
                        break;

                    case (14):
                        mPc14 = new ProgressColumn(pb14, tbVol14, tbCap14, tbTab5FormatProgress14,
                                                tbUsed14, rectUsed14);
                        pc = mPc14;
                        break;

                    case (15):
                        mPc15 = new ProgressColumn(pb15, tbVol15, tbCap15, tbTab5FormatProgress15,
                                                tbUsed15, rectUsed15);
                        pc = mPc15;
                        break;

                    case (16):
                        // Slot 16 has no used-space text or rectangle, so null is passed for both.
                        mPc16 = new ProgressColumn(pb16, tbVol16, tbCap16, tbTab5FormatProgress16,
                                                  null, null);
                        pc = mPc16;
                        break;
                }

                ulong xdriveSize = 0;
                try
                {
                    uint myPartCount = mPartCount;
                    // On an add, a trailing free-space partition with non-zero length raises the
                    // local count by one, so partition number mPartCount + 1 is treated as the
                    // last one in the width test below.
                    if (addRemoveStatus == 2 &&
                        mTargetPartitions[mTargetPartitions.Count - 1].VolumeLabel.Equals(AppStrings.CreateVol_FreeSpace) &&
                        mTargetPartitions[mTargetPartitions.Count - 1].PartitionLength != 0)
                    {
                        ++myPartCount;
                    }
                    //Note: add in Shrink Adjustment factor, to preserve SpaceSelected file size
                    xdriveSize = ScanningForDataExclusion.Inst.GetDriveSizeAdjustment(srcLetter);

                    // The adjusted drive size minus the excluded data gives this partition's
                    // minimum in bytes. When the exclusion reaches or passes the adjustment, the
                    // fixed 409600 * 512 is used instead of an unsigned subtraction that would
                    // wrap.
                    if (xdriveSize <= excludedDateSizeTotal)
                    {
                        xdriveSize = 409600 * 512; //force error closed
                        MainWindow.mAppLog.LogText("DisplayTargetPartitionStructure: Nagative partition size adjusted to 500MB");
                    }
                    else
                    {
                        xdriveSize = xdriveSize - excludedDateSizeTotal;
                    }


                    // The last partition takes all remaining pixels, unless it is a closed
                    // recovery image (empty GptName and a length of 8388608 * 512), so rounding
                    // leaves no gap at the right end. Every other column gets its length's share
                    // of mTotalDiskPixelSize; for example, length 250 on capacity 1000 with 960
                    // pixels gives 240.
                    if (t.PartitionNumber == myPartCount &&
                        (t.GptName == string.Empty && t.PartitionLength == 8388608UL * 512) == false)//A) last column and closed recovery image B) must be !closed (otherwise there will be leftover grid width)
                    {
                        gridColumns = totTargetGridSize;
                    }
                    else //set the width of each column
                    {
                        gridColumns = Convert.ToUInt64(Convert.ToDouble(t.PartitionLength) / Convert.ToDouble(mDeviceCapacity) * Convert.ToDouble(mTotalDiskPixelSize));
                    }

                    // A partition whose share rounds down to 0 pixels adds its capacity to
                    // mMinimumPartitionCapacity. That is its full length when nothing is excluded,
                    // otherwise the adjusted drive size minus the exclusion.
                    if (gridColumns == 0)
                    {
                        if (excludedDateSizeTotal == 0)
                        {
                            mMinimumPartitionCapacity += t.PartitionLength;
                        }
                        else if (xdriveSize > excludedDateSizeTotal)//always should be due to above xdrivesize test
                        {
                            mMinimumPartitionCapacity += ScanningForDataExclusion.Inst.GetDriveSizeAdjustment(srcLetter) - excludedDateSizeTotal;
                        }
                    }

                    // Every column but the last gets mMinimumGridSize on top of its share,
                    // matching the reservation taken out of mTotalDiskPixelSize; in the example
                    // above 240 becomes 250, and the remaining grid pixels drop by that amount.
                    if (t.PartitionNumber != myPartCount &&
                        totTargetGridSize != 0)
                    {
                        gridColumns += mMinimumGridSize;
                    }

                    totTargetGridSize = totTargetGridSize - gridColumns;
                }
                catch (Exception err)
                {
                    // As with the drive section, a sizing failure returns from the method and
                    // stops the layout at this partition.
                    MainWindow.mAppLog.LogText("DisplayTargetPartitionStructure: Exception error in partition sizing section=" + err.Message);

                    if (err.InnerException != null)
                    {
                        MainWindow.mAppLog.LogText("DisplayTargetPartitionStructure: InnerException error in partition sizing section=" +
                                err.InnerException.Message);
                    }

                    return;
                }

                MainWindow.mAppLog.LogText("DisplayTargetPartitionStructure: Partition #" +
                    t.PartitionNumber + " -> Column pixel size=" + gridColumns.ToString("n0"));

                MainWindow.mAppLog.LogText("DisplayTargetPartitionStructure: Partition #" +
                    t.PartitionNumber + " -> Remaining grid pixels=" + totTargetGridSize.ToString("n0"));

                // minSize is the column's minimum pixel width and curMin its minimum in bytes;
                // both keep these defaults for partitions with no source drive letter.
                ulong minSize = mMinimumGridSize;
                ulong curMin = 0;

                try
                {
                    //Calculate minPartSizeLookup[] for stopping Column at selected boundary
                    if (t.PartitionNumber <= mSourcePartitions.Count)//protects of source is smaller than target
                    {
                        if (mSourcePartitions[(int)t.PartitionNumber - 1].DriveLetter != string.Empty)
                        {
                            //need this for non-open partition reduction

                            mMinPartSizeLookup[t.PartitionNumber - 1, 0] = xdriveSize;

                            // Column 1 of the table stores the source drive's free space plus the
                            // excluded data, or 2000 plus the excluded data when the drive is not
                            // ready.
                            mMinPartSizeLookup[t.PartitionNumber - 1, 1] = (drvInfo.IsReady == false
                                ? 2000 : (ulong)drvInfo.TotalFreeSpace) + excludedDateSizeTotal;

                            // The byte minimum is converted to 512-byte units, scaled to pixels
                            // like the column width and padded with mMinimumGridSize. For example,
                            // 51,200,000 bytes is 100,000 units; with a capacity of 1,000,000
                            // units and 960 pixels that gives 96 pixels, plus 10 makes 106.
                            minSize = Convert.ToUInt64(Convert.ToDouble(mMinPartSizeLookup[t.PartitionNumber - 1, 0] / (uint)512) / Convert.ToDouble(mDeviceCapacity) * Convert.ToDouble(mTotalDiskPixelSize) + mMinimumGridSize);

                            curMin = mMinPartSizeLookup[t.PartitionNumber - 1, 0];

                            // With the numbers above, a 90-pixel column would get a MinWidth of 91
                            // instead of 106.
                            if (minSize > gridColumns)
                            {
                                minSize = gridColumns + 1;//make it just bigger than current width so it doesn't get star leftover by making it difficult to shrunk by users
                            }
                        }
                        else if (mSourcePartitions[(int)t.PartitionNumber - 1].PartitionLength * (uint)512 < mMinPartSizeLookup[t.PartitionNumber - 1, 0])
                        {
                            //emulates a NTFS mounted partitions
                            //can't use drvInfo because doesn't exist on VHDs
                            mMinPartSizeLookup[t.PartitionNumber - 1, 0] = mSourcePartitions[(int)t.PartitionNumber - 1].PartitionLength * (uint)512;
                        }
                    }

                    MainWindow.mAppLog.LogText("DisplayTargetPartitionStructure: Partition #" +
                        t.PartitionNumber + " -> GridColumns=" + gridColumns.ToString());

                    MainWindow.mAppLog.LogText("DisplayTargetPartitionStructure: Partition #" +
                        t.PartitionNumber + " -> minSize    =" + minSize.ToString("n0"));

                    // Four cases follow. A closed recovery image is pixel-fixed at its width with
                    // minSize as its floor. A static partition is locked to its width. Free space
                    // is a star column that can shrink to nothing. Any other partition is a star
                    // column that cannot go below minSize. Star columns use their pixel count as a
                    // weight, so they keep the computed proportions among themselves.
                    if (t.PartitionLength == 8388608UL * 512 && t.GptName == string.Empty)//this is a Closed Recovery Image
                    {
                        grdTab5TrgParts.ColumnDefinitions.Add(new ColumnDefinition()
                        {
                            Width = new GridLength(gridColumns, GridUnitType.Pixel),
                            MinWidth = minSize,
                            MaxWidth = gridColumns
                        });
                    }
                    else if (t.StaticSize)
                    {
                        grdTab5TrgParts.ColumnDefinitions.Add(new ColumnDefinition()
                        {
                            Width = new GridLength(gridColumns, GridUnitType.Pixel),
                            MinWidth = gridColumns,
                            MaxWidth = gridColumns
                        });
                    }
                    else if (t.VolumeLabel == AppStrings.CreateVol_FreeSpace)
                    {
                        grdTab5TrgParts.ColumnDefinitions.Add(new ColumnDefinition()
                        {
                            Width = new GridLength(gridColumns, GridUnitType.Star),
                            MinWidth = 0//free space doesn't reduce size per se
                        });
                    }
                    else
                    {
                        grdTab5TrgParts.ColumnDefinitions.Add(new ColumnDefinition()
                        {
                            Width = new GridLength(gridColumns, GridUnitType.Star),
                            MinWidth = minSize//came from above calculation
                        });
                    }

                    actualCalcDevSize += gridColumns;
                }
                catch (Exception err)
                {
                    // Failures in this section are only logged and the loop continues, so a
                    // partition can end up without its column definition.
                    MainWindow.mAppLog.LogError("DisplayTargetPartitionStructure: Free space section exception error=" + err.Message);
                }

                // Only scalable partitions have PartitionLength recomputed from the column's pixel
                // width; static partitions keep the length they were loaded or set with.
                if (t.StaticSize == false)
                {//grid analysis based on scalable volumes
                    try
                    {
                        // On a remove, mPartCount is lowered for this calculation and raised again
                        // at the end of the block, so the pixel pool reserves one fewer minimum.
                        if (addRemoveStatus == 1)//remove
                        {
                            --mPartCount;
                        }

                        ulong partSize = 0;

                        //check for errored columns
                        if (grdTab5TrgParts.ColumnDefinitions[(int)progCol].MinWidth != 0)
                        {
                            // A column with a minimum width first drops its reserved
                            // mMinimumGridSize, then takes its share of the capacity not held by
                            // zero-pixel partitions. For example, 250 pixels with 10 reserved, in
                            // a 1000-pixel grid with 4 partitions (960 available) and a capacity
                            // of 1,000,000 with nothing held back, gives 240 / 960 of it, which is
                            // 250,000.
                            partSize = (ulong)((Convert.ToDouble(gridColumns - mMinimumGridSize) / (mTotalGridSize - mPartCount * mMinimumGridSize)) * (mDeviceCapacity - mMinimumPartitionCapacity));//Convert to section keeps floating parts
                        }
                        else
                        {
                            // A zero-MinWidth column, which is free space, that spans the whole
                            // pixel pool takes the entire device capacity; otherwise its full
                            // width, with no minimum removed, is scaled the same way.
                            if (gridColumns == mTotalGridSize - mPartCount * mMinimumGridSize)
                            {
                                partSize = mDeviceCapacity;
                            }
                            else
                            {
                                partSize = (ulong)((Convert.ToDouble(gridColumns)
                                    / (mTotalGridSize - mPartCount * mMinimumGridSize)) * (mDeviceCapacity - mMinimumPartitionCapacity));//Convert to section keeps floating parts
                            }

                            // On an add, mPartCount is raised once a zero-MinWidth column is
                            // reached, and the higher count stays in effect for the rest of the
                            // loop and for the totals after it.
                            if (addRemoveStatus == 2) //add
                            {
                                ++mPartCount;
                            }
                        }

                        // The length is written only when it is non-zero and this column does not
                        // leave exactly the reserved minimums unclaimed in the grid.
                        if (partSize != 0 && mTotalGridSize - gridColumns != mPartCount * mMinimumGridSize)//this error resets to 0 the last scalable partition
                        {
                            t.PartitionLength = partSize;
                        }

                        if (addRemoveStatus == 1)//remove
                        {
                            ++mPartCount;
                        }
                    }
                    catch (Exception err)
                    {
                        MainWindow.mAppLog.LogError("DisplayTargetPartitionStructure: Grid column sextion exception error=" + err.Message);
                    }
                }

                try
                {
                    // columnNumber becomes the index of the first scalable partition at or after
                    // progCol, or stays at mPartCount when all of them are static; for example,
                    // with partitions 0 and 1 static and 2 scalable, column 0 maps to 2.
                    int columnNumber = (int)mPartCount;

                    // i runs up to mPartCount inclusive but only indexes partitions below
                    // mPartCount, which keeps the final pass from reading past the counted
                    // partitions.
                    for (int i = (int)progCol; i < mPartCount + 1; i++)
                    {
                        if (i < mPartCount)
                        {
                            if (mTargetPartitions[i].StaticSize == true)
                            {
                            }
                            else
                            {
                                columnNumber = i;
                                break;
                            }
                        }
                    }

                    mColumnLookup[progCol] = columnNumber;//[unconfigured column #]=target column #
                    // The format comes from the target partition with this number, which is t
                    // itself when numbers run 1, 2, 3 in list order.
                    mFormatLookup[progCol] = mTargetPartitions[t.PartitionNumber - 1].Format;//[unconfigured column #]=configured format type (NTFS, EXFAT, FAT32)

                    // table lookup of partition caption textblocks
                    switch (columnNumber)
                    {
                        // The caption chosen belongs to columnNumber, one-based in the control
                        // names; a columnNumber of 16 or more matches no case and leaves the value
                        // set before the loop.
                        case 0:
                            mTextBlockLookup[progCol] = tbCap1;//[unconfigured column #]=caption textblock
                            break;

                        case 1:
                            mTextBlockLookup[progCol] = tbCap2;
                            break;

                        case 2:
                            mTextBlockLookup[progCol] = tbCap3;
                            break;

                        case 3:
                            mTextBlockLookup[progCol] = tbCap4;
                            break;

                        case 4:
                            mTextBlockLookup[progCol] = tbCap5;
                            break;

                        case 5:
                            mTextBlockLookup[progCol] = tbCap6;
                            break;

                        case 6:
                            mTextBlockLookup[progCol] = tbCap7;
                            break;

                        case 7:
                            mTextBlockLookup[progCol] = tbCap8;
                            break;

                        case 8:
                            mTextBlockLookup[progCol] = tbCap9;
                            break;

                        case 9:
                            mTextBlockLookup[progCol] = tbCap10;
                            break;

                        case 10:
                            mTextBlockLookup[progCol] = tbCap11;
                            break;

                        case 11:
                            mTextBlockLookup[progCol] = tbCap12;
                            break;

                        case 12:
                            mTextBlockLookup[progCol] = tbCap13;
                            break;

                        case 13:
                            mTextBlockLookup[progCol] = tbCap14;
                            break;

                        case 14:
                            mTextBlockLookup[progCol] = tbCap15;
                            break;

                        case 15:
                            mTextBlockLookup[progCol] = tbCap16;
                            break;
                    }


                    // Free space uses the MaxFreeSpace style in slot 16 or at the closed partition
                    // number, and the plain free-space style elsewhere. Its caption shows only the
                    // size, from PartitionLength in 512-byte units.
                    if (t.VolumeLabel.Equals(AppStrings.CreateVol_FreeSpace))
                    {
                        if (t.PartitionNumber == 16 ||
                            t.PartitionNumber == mClosedPartitionNumber)
                        {
                            pc.CreateProgressColumn((Style)FindResource("MaxFreeSpaceProgressStyle"),
                                AppStrings.CreateVol_FreeSpace, ExtensionMethods.ToFileSize(t.PartitionLength * 512),
                                (int)progCol);
                        }
                        else
                        {
                            pc.CreateProgressColumn((Style)FindResource("FreeSpaceProgressStyle"),
                                AppStrings.CreateVol_FreeSpace, ExtensionMethods.ToFileSize(t.PartitionLength * 512),
                                (int)progCol);
                        }
                    }
                    else if (t.Maintenance)
                    {
                        // Maintenance partitions get the normal style without minimum sizes; every
                        // other partition also passes minSize and curMin to CreateProgressColumn.
                        pc.CreateProgressColumn((Style)FindResource("NormalProgressStyle"),
                            t.VolumeLabel, ExtensionMethods.ToFileSize(t.PartitionLength * 512) + " " + t.Format,
                            (int)progCol);
                    }
                    else
                    {
                        pc.CreateProgressColumn((Style)FindResource("NormalProgressStyle"),
                            t.VolumeLabel, ExtensionMethods.ToFileSize(t.PartitionLength * 512) + " " + t.Format,
                            (int)progCol, minSize, curMin);
                    }

                    MainWindow.mAppLog.LogText("DisplayTargetPartitionStructure: Partition #" +
                                                t.PartitionNumber + " -> Set ProgressBar -> OK");


                }
                catch (Exception err)
                {
                    MainWindow.mAppLog.LogError("DisplayTargetPartitionStructure: Column length section exception error=" + err.Message);
                }

                try//only for scalable columns
                {//for GridSplitter and GridResizeBehavior
                    // mTargetPartitions[t.PartitionNumber] is the next partition, because numbers
                    // are one-based and the list is zero-based. A first or last partition needs a
                    // splitter when it is scalable and not free space. A middle one needs one when
                    // it is scalable and the next partition is scalable, or is the last, or the
                    // one after it is scalable; the last-partition test comes first so the index
                    // after next is not read then.
                    bool canResize = false;

                    if (t.PartitionNumber == 1 || t.PartitionNumber == mPartCount)
                    {
                        if (!mTargetPartitions[t.PartitionNumber - 1].StaticSize)
                        {
                            if (t.VolumeLabel.Equals(AppStrings.CreateVol_FreeSpace))
                            {//no need to resize free space
                            }
                            else
                            {
                                canResize = true;
                            }
                        }
                    }
                    else
                    {
                        if (!mTargetPartitions[t.PartitionNumber - 1].StaticSize)
                        {
                            if (!mTargetPartitions[t.PartitionNumber].StaticSize ||
                                t.PartitionNumber + 1 == mPartCount || !mTargetPartitions[t.PartitionNumber + 1].StaticSize)
                            {
                                canResize = true;
                            }
                        }
                    }

                    if (canResize)
                    {
                        // The splitter is placed at the left edge of the following column (progCol
                        // + 1), on the border between this partition and the next. Its preview is
                        // off, and its mouse handlers are attached before it is added to the grid.
                        GridSplitter gs = new GridSplitter();
                        gs.Background = Brushes.Transparent;
                        gs.Margin = new Thickness(-1, 0, 1, -28);//no extra space at end
                        gs.HorizontalAlignment = HorizontalAlignment.Left;
                        gs.VerticalAlignment = VerticalAlignment.Stretch;
                        gs.MouseMove += new MouseEventHandler(ProgressSplitter_MouseMove);
                        gs.PreviewMouseLeftButtonDown += new MouseButtonEventHandler(ProgressSplitter_LeftButtonDown);
                        gs.PreviewMouseLeftButtonUp += new MouseButtonEventHandler(ProgressSplitter_LeftButtonUp);

                        // A splitter for the last partition, or one next to a scalable neighbour,
                        // moves width between this column and the next. When the next partition is
                        // static, PreviousAndNext skips that static column, where the splitter
                        // sits, and trades width between the columns on either side of it.
                        if (t.PartitionNumber == mPartCount)
                        {
                            gs.ResizeBehavior = GridResizeBehavior.PreviousAndCurrent;
                        }
                        else if (t.PartitionNumber < mPartCount && mTargetPartitions[t.PartitionNumber].StaticSize == true)
                        {
                            gs.ResizeBehavior = GridResizeBehavior.PreviousAndNext;
                        }
                        else
                        {
                            gs.ResizeBehavior = GridResizeBehavior.PreviousAndCurrent;
                        }

                        gs.ShowsPreview = false;
                        gs.Style = (Style)FindResource("gridSplitterVerticalStyle");
                        Grid.SetColumn(gs, (int)progCol + 1);

                        // mSplitterIndex keeps the child index of the most recent splitter, and
                        // mSplitterCount the number added in total.
                        mSplitterIndex = grdTab5TrgParts.Children.Add(gs);
                        ++mSplitterCount;
                    }

                    // progCol advances only here, after the splitter step, so an exception earlier
                    // in this try leaves the index unchanged for the next partition.
                    ++progCol;
                }
                catch (Exception err)
                {
                    MainWindow.mAppLog.LogError("DisplayTargetPartitionStructure: Splitter section exception error=" + err.Message);
                }
            }

            //CLOSE
            if (addRemoveStatus != 1 && progCol != 0)
            {
                try
                {
                    //Usually DisplayTargetPartitionStructure is called on a remove status column deletion
                    //so shift the BtnClose to the lat position from where it was at.
                    if (addRemoveStatus != 2) //add
                    {//When a column is added the BtnClose wasn't being moved back because the CurrentColumn had already been incremented
                        Grid.SetColumn(btnClose, (int)progCol - 1);
                        mCurrentCloseColumn = progCol;
                    }
                    else
                    {
                        Grid.SetColumn(btnClose, (int)progCol - 2);
                        mCurrentCloseColumn = progCol - 1;
                    }

                    //always add a free space column to indicate the end of the grid if the last one isn't it
                    if (mTargetPartitions[mTargetPartitions.Count - 1].VolumeLabel.Equals(AppStrings.CreateVol_FreeSpace) == false)
                    {
                        // When the list does not end in free space, an extra zero-width star
                        // column at index progCol marks the grid's end and gets a free-space
                        // progress column in slot progCol + 1, with no size text.
                        grdTab5TrgParts.ColumnDefinitions.Add(new ColumnDefinition()
                        {
                            Width = new GridLength(0, GridUnitType.Star),
                            MinWidth = 0
                        });

                        mColumnLookup[progCol] = (int)progCol;//[unconfigured column #]=target column #

                        string theStyle = "FreeSpaceProgressStyle";

                        // Slot 16 (progCol 15) or the closed partition position takes the
                        // MaxFreeSpace style; case 15 below uses it regardless of theStyle.
                        if (progCol == 15 || (int)progCol == mClosedPartitionNumber)
                            theStyle = "MaxFreeSpaceProgressStyle";

                        // mCurrent - 1 is just progCol; a progCol of 16 or more matches no case,
                        // so no progress column is created for the end column.
                        ulong mCurrent = progCol + 1;
                        switch (mCurrent - 1)
                        {
                            case 0:
                                mPc1 = new ProgressColumn(pb1, tbVol1, tbCap1, tbTab5FormatProgress1, null, null);
                                mPc1.CreateProgressColumn((Style)FindResource(theStyle), AppStrings.CreateVol_FreeSpace, null, (int)progCol);
                                break;
                            case 1:
                                mPc2 = new ProgressColumn(pb2, tbVol2, tbCap2, tbTab5FormatProgress2, null, null);
                                mPc2.CreateProgressColumn((Style)FindResource(theStyle), AppStrings.CreateVol_FreeSpace, null, (int)progCol);
                                break;
                            case 2:
                                mPc3 = new ProgressColumn(pb3, tbVol3, tbCap3, tbTab5FormatProgress3, null, null);
                                mPc3.CreateProgressColumn((Style)FindResource(theStyle), AppStrings.CreateVol_FreeSpace, null, (int)progCol);
                                break;
                            case 3:
                                mPc4 = new ProgressColumn(pb4, tbVol4, tbCap4, tbTab5FormatProgress4, null, null);
                                mPc4.CreateProgressColumn((Style)FindResource(theStyle), AppStrings.CreateVol_FreeSpace, null, (int)progCol);
                                break;
                            case 4:
                                mPc5 = new ProgressColumn(pb5, tbVol5, tbCap5, tbTab5FormatProgress5, null, null);
                                mPc5.CreateProgressColumn((Style)FindResource(theStyle), AppStrings.CreateVol_FreeSpace, null, (int)progCol);
                                break;
                            case 5:
                                mPc6 = new ProgressColumn(pb6, tbVol6, tbCap6, tbTab5FormatProgress6, null, null);
                                mPc6.CreateProgressColumn((Style)FindResource(theStyle), AppStrings.CreateVol_FreeSpace, null, (int)progCol);
                                break;
                            case 6:
                                mPc7 = new ProgressColumn(pb7, tbVol7, tbCap7, tbTab5FormatProgress7, null, null);
                                mPc7.CreateProgressColumn((Style)FindResource(theStyle), AppStrings.CreateVol_FreeSpace, null, (int)progCol);
                                break;
                            case 7:
                                mPc8 = new ProgressColumn(pb8, tbVol8, tbCap8, tbTab5FormatProgress8, null, null);
                                mPc8.CreateProgressColumn((Style)FindResource(theStyle), AppStrings.CreateVol_FreeSpace, null, (int)progCol);
                                break;
                            case 8:
                                mPc9 = new ProgressColumn(pb9, tbVol9, tbCap9, tbTab5FormatProgress9, null, null);
                                mPc9.CreateProgressColumn((Style)FindResource(theStyle), AppStrings.CreateVol_FreeSpace, null, (int)progCol);
                                break;
                            case 9:
                                mPc10 = new ProgressColumn(pb10, tbVol10, tbCap10, tbTab5FormatProgress10, null, null);
                                mPc10.CreateProgressColumn((Style)FindResource(theStyle), AppStrings.CreateVol_FreeSpace, null, (int)progCol);
                                break;
                            case 10:
                                mPc11 = new ProgressColumn(pb11, tbVol11, tbCap11, tbTab5FormatProgress11, null, null);
                                mPc11.CreateProgressColumn((Style)FindResource(theStyle), AppStrings.CreateVol_FreeSpace, null, (int)progCol);
                                break;
                            case 11:
                                mPc12 = new ProgressColumn(pb12, tbVol12, tbCap12, tbTab5FormatProgress12, null, null);
                                mPc12.CreateProgressColumn((Style)FindResource(theStyle), AppStrings.CreateVol_FreeSpace, null, (int)progCol);
                                break;
                            case 12:
                                mPc13 = new ProgressColumn(pb13, tbVol13, tbCap13, tbTab5FormatProgress13, null, null);
                                mPc13.CreateProgressColumn((Style)FindResource(theStyle), AppStrings.CreateVol_FreeSpace, null, (int)progCol);
                                break;
                            case 13:
                                mPc14 = new ProgressColumn(pb14, tbVol14, tbCap14, tbTab5FormatProgress14, null, null);
                                mPc14.CreateProgressColumn((Style)FindResource(theStyle), AppStrings.CreateVol_FreeSpace, null, (int)progCol);
                                break;
                            case 14:
                                mPc15 = new ProgressColumn(pb15, tbVol15, tbCap15, tbTab5FormatProgress15, null, null);
                                mPc15.CreateProgressColumn((Style)FindResource(theStyle), AppStrings.CreateVol_FreeSpace, null, (int)progCol);
                                break;
                            case 15:
                                mPc16 = new ProgressColumn(pb16, tbVol16, tbCap16, tbTab5FormatProgress16, null, null);
                                mPc16.CreateProgressColumn((Style)FindResource("MaxFreeSpaceProgressStyle"), AppStrings.CreateVol_FreeSpace, null, (int)progCol);
                                break;
                        }
                    }
                }
                catch (Exception err)
                {
                    MainWindow.mAppLog.LogError("DisplayTargetPartitionStructure: Free space column section exception error=" + err.Message);
                }
            }

            if (addRemoveStatus == 0)
            {
                // Only a master reset refreshes the display totals: the capacity not held by
                // zero-pixel partitions, and the pixel pool left after the per-partition minimums,
                // both using the counts as they stand after the loop.
                mAvailDisplayCapacity = mDeviceCapacity - mMinimumPartitionCapacity;
                mAvailDisplayPixels = mTotalGridSize - mPartCount * mMinimumGridSize;
            }

            lblTab5Calculating.Visibility = Visibility.Hidden;// hide calculating label when all sizing done
            stackDefaultParts.Visibility = Visibility.Visible;

            // mIsSourceDiskReady is set at the end of every layout that runs through, including
            // add and remove passes.
            mIsSourceDiskReady = true;
        }
	}
}
