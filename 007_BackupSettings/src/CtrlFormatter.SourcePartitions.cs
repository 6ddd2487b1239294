/*
 * Lays out the source device's partitions as grid columns sized by their share of the device, and
 * highlights one free-space bar under an adorner. DisplaySourcePartitionStructure loads the
 * partition list for the source device's signature. It then sizes one column per numbered
 * partition in two passes and moves that partition's bar and two text blocks into the column.
 * ShowAdorner and HideAdorner both choose a bar from the shared fields mCurrentCloseColumn and
 * mClosedPartitionNumber, so those must not change between the two calls if the highlighted bar is
 * to be restored. TurnSourceDeviceTooltipsOff clears the styles of the fifteen source bars.
 */
namespace BackupSettings
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Media.Animation;
    using static BackupSettings.MainWindow;
    using BackupSettings.Model;
    using System.Resources;
    using static BackupUtilities.NativeMethods;
    using BackupSettings.Properties;
    using BackupUtilities;


    /// <summary>
    /// Partition Formatter User Control Form
    /// </summary>
    public partial class CtrlFormatter : UserControl
    {
        #region FORMATTER METHODS
        
        /// <summary>
        /// Calculate and display source device partition widths
        /// </summary>
        public void DisplaySourcePartitionStructure()
        {
            // Removes the columns left by an earlier run, so the column indexes handed out below
            // start again at zero.
            if (grdTab5SrcParts.ColumnDefinitions.Count > 0)
            {
                grdTab5SrcParts.ColumnDefinitions.RemoveRange(0, grdTab5SrcParts.ColumnDefinitions.Count);
            }

            // Replaces mSourcePartitions on every call. The fields mPartCount, mTotalGridSize,
            // mDeviceCapacity and mMinimumGridSize are read below as they stand, since none of
            // them is assigned in this method.
            mSourcePartitions = LoadPartitions(mMainWin.devices.mSourceDevicePtr.DeviceSignature);
            lblTab5SrcCalculating.Visibility = Visibility.Hidden;
            mAppLog.LogText($"{nameof(DisplaySourcePartitionStructure)}: Entry -> Partition Count={mPartCount.ToString()}");
            
            // The column index given to the next placed partition. It counts only partitions that
            // receive a column, so it can differ from PartitionNumber.
            ulong gridCount = 0;    // Grid column count
            ulong totalDevSize = mTotalGridSize; // Total size of device converted to UINT64
            ulong gridRemaining = totalDevSize; // Total size/space remaining
            // Counts partitions given a proportional rather than a minimum width. When it ends at
            // 1, the second pass gives that partition the whole reduced width.
            ulong gridColumns = 0;  // Number of grid columns
            ulong currPartitionW = 0;
            // Number of the last partition, in list order, that got a proportional width. In the
            // second pass it takes whatever width is left, so rounding leaves no gap at the right
            // edge.
            ulong lastPartitionNum = 0;
            ulong minsSpaceCount = 0; // Count of partitions displaying minimum width
            ulong totGridColumns = 0; // Count of total grid columns
            // Indexed by PartitionNumber, so it is sized to hold the highest number in the list.
            bool[] useMinimum = new bool[mSourcePartitions.Select(p => p.PartitionNumber).DefaultIfEmpty().Max() + 1];
            // First pass: decides which partitions are too narrow and must be drawn at
            // mMinimumGridSize, and which get a proportional share. Each share is taken from the
            // width left after the minimums reserved so far, so every narrow partition found
            // shrinks the base for those after it. With an empty list the array has one entry and
            // both loops do nothing.
            foreach (DevicePartitions dp in mSourcePartitions)
            {
                // The partition whose number equals mPartCount ends the pass. It is checked
                // against the width still unclaimed instead of being sized, and the loop stops
                // there, so list entries after it are not examined.
                if (dp.PartitionNumber == mPartCount)
                {
                    // If not min space
                    if (gridRemaining > mMinimumGridSize)
                    {
                        // Enough unclaimed width remains, so the final partition counts as
                        // proportional and becomes the one that absorbs leftover width.
                        lastPartitionNum = dp.PartitionNumber;
                        gridColumns++;
                    }
                    else
                    {
                        useMinimum[dp.PartitionNumber] = true;
                        minsSpaceCount++; 
                    }
                    currPartitionW = gridRemaining;
                    break;
                }
                // Width = PartitionLength / mDeviceCapacity × (total width − minimums reserved so
                // far). Example: total 1000, minimum 50, capacity 1000, lengths 20, 480 and 500,
                // mPartCount 3. Partition 1 gets 20, which is below 50, so it is marked and
                // clamped to 50. Partition 2 then gets 480/1000 × 950 = 456.
                currPartitionW = Convert.ToUInt64(Convert.ToDouble(dp.PartitionLength) / Convert.ToDouble(mDeviceCapacity) * Convert.ToDouble(totalDevSize - mMinimumGridSize * minsSpaceCount) );                
                if (currPartitionW < mMinimumGridSize)
                {
                    // Too narrow: flagged so the second pass treats it as a minimum-width
                    // partition, and counted so that later shares use a smaller base.
                    useMinimum[dp.PartitionNumber] = true;
                    currPartitionW = mMinimumGridSize;
                    minsSpaceCount++;
                }
                else
                {
                    lastPartitionNum = dp.PartitionNumber;
                    gridColumns++;
                }
                // gridRemaining never reaches zero or wraps below it. When a width would use it
                // all, it is reset to the minimum, so the final partition's check still has a
                // value to compare. In the example it goes 1000 → 950 → 494, and partition 3
                // passes that check.
                if (gridRemaining > currPartitionW) gridRemaining -= currPartitionW;
                else gridRemaining = mMinimumGridSize;
                
            }
            // Second pass works on the width left after taking out one minimum per marked
            // partition, which is 1000 − 50 = 950 in the example.
            totalDevSize = totalDevSize - (minsSpaceCount * mMinimumGridSize);
            gridRemaining = totalDevSize;
            foreach (DevicePartitions dp in mSourcePartitions)
            {
                // Partition number 0 gets no column and does not advance gridCount.
                if (dp.PartitionNumber == 0) continue;

                // Calculate relative grid width
                if (lastPartitionNum == dp.PartitionNumber)
                {
                    // The last proportional partition takes all width not already subtracted by
                    // the proportional ones before it, absorbing rounding. In the example that is
                    // 950 − 456 = 494.
                    currPartitionW = gridRemaining;
                }
                else if (useMinimum[dp.PartitionNumber])
                {
                    // A marked partition is drawn at exactly the minimum when StaticSize is set.
                    // Otherwise it gets its share of the reduced width plus the minimum: 20/1000 ×
                    // 950 + 50 = 69 in the example. Neither case subtracts from gridRemaining, so
                    // the last partition's width does not shrink for them.
                    if (dp.StaticSize)
                        currPartitionW =  mMinimumGridSize;
                    else
                        currPartitionW = Convert.ToUInt64(Convert.ToDouble(dp.PartitionLength) / Convert.ToDouble(mDeviceCapacity) * Convert.ToDouble(totalDevSize)) + mMinimumGridSize;
                }
                else
                {
                    // A lone proportional partition fills the whole reduced width. Otherwise the
                    // partition gets its share (456 for partition 2), and that share is subtracted
                    // from what the last partition will receive.
                    if (gridColumns == 1) currPartitionW = totalDevSize;
                    else currPartitionW = Convert.ToUInt64(Convert.ToDouble(dp.PartitionLength) / Convert.ToDouble(mDeviceCapacity) * Convert.ToDouble(totalDevSize));
                    gridRemaining -= currPartitionW;
                }
                // Widths within 15 of the minimum snap down to it. A width of 69 is kept, while
                // one of 65 becomes 50.
                if (currPartitionW <= mMinimumGridSize + 15) currPartitionW = mMinimumGridSize;
                mAppLog.LogText($"{nameof(DisplaySourcePartitionStructure)}: Partition #{dp.PartitionNumber} -> GridColumns={currPartitionW.ToString()}");
                // GridLength(double) creates a pixel-unit column, so the widths above are used
                // directly as pixel counts; columns follow list order.
                grdTab5SrcParts.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(currPartitionW) });
                totGridColumns += currPartitionW;
                // Each partition number from 1 to 15 owns a fixed bar (pbsN) and a volume and a
                // capacity text block. These are shown and moved into the column just added. Any
                // other number still gets a column, but no controls are placed in it.
                switch (dp.PartitionNumber)
                {
                    case 1:
                        {

                            pbs1.Visibility = Visibility.Visible;
                            Grid.SetColumn(pbs1, (int)gridCount);
                            // Volume text reads "(X:) label" when a drive letter is present,
                            // otherwise the label alone.
                            tbSrcVol1.Text = (dp.DriveLetter != string.Empty) ? "(" + dp.DriveLetter + ":) " + dp.VolumeLabel : dp.VolumeLabel;
                            Grid.SetColumn(tbSrcVol1, (int)gridCount);
                            // The length is multiplied by 512 before ToFileSize formats it, and
                            // the format name follows after a space.
                            tbSrcCap1.Text = (dp.PartitionLength * 512).ToFileSize() + " " + dp.Format;
                            Grid.SetColumn(tbSrcCap1, (int)gridCount);
                            break;
                        }
                    case 2:
                        {

                            pbs2.Visibility = Visibility.Visible;
                            Grid.SetColumn(pbs2, (int)gridCount);
                            tbSrcVol2.Text = (dp.DriveLetter != string.Empty) ? "(" + dp.DriveLetter + ":) " + dp.VolumeLabel : dp.VolumeLabel;
                            Grid.SetColumn(tbSrcVol2, (int)gridCount);
                            tbSrcCap2.Text = (dp.PartitionLength * 512).ToFileSize() + " " + dp.Format;
                            Grid.SetColumn(tbSrcCap2, (int)gridCount);
                            break;

                        }
                    case 3:
                        {

                            pbs3.Visibility = Visibility.Visible;
                            Grid.SetColumn(pbs3, (int)gridCount);
                            tbSrcVol3.Text = (dp.DriveLetter != string.Empty) ? "(" + dp.DriveLetter + ":) " + dp.VolumeLabel : dp.VolumeLabel;
                            Grid.SetColumn(tbSrcVol3, (int)gridCount);
                            tbSrcCap3.Text = (dp.PartitionLength * 512).ToFileSize() + " " + dp.Format;
                            Grid.SetColumn(tbSrcCap3, (int)gridCount);
                            break;

                        }
                    case 4:
                        {

                            pbs4.Visibility = Visibility.Visible;
                            Grid.SetColumn(pbs4, (int)gridCount);
                            tbSrcVol4.Text = (dp.DriveLetter != string.Empty) ? "(" + dp.DriveLetter + ":) " + dp.VolumeLabel : dp.VolumeLabel;
                            Grid.SetColumn(tbSrcVol4, (int)gridCount);
                            tbSrcCap4.Text = (dp.PartitionLength * 512).ToFileSize() + " " + dp.Format;
                            Grid.SetColumn(tbSrcCap4, (int)gridCount);
                            break;

                        }
                    case 5:
                        {

                            pbs5.Visibility = Visibility.Visible;
                            Grid.SetColumn(pbs5, (int)gridCount);
                            tbSrcVol5.Text = (dp.DriveLetter != string.Empty) ? "(" + dp.DriveLetter + ":) " + dp.VolumeLabel : dp.VolumeLabel;
                            Grid.SetColumn(tbSrcVol5, (int)gridCount);
                            tbSrcCap5.Text = (dp.PartitionLength * 512).ToFileSize() + " " + dp.Format;
                            Grid.SetColumn(tbSrcCap5, (int)gridCount);
                            break;

                        }
                    case 6:
                        {

                            pbs6.Visibility = Visibility.Visible;
                            Grid.SetColumn(pbs6, (int)gridCount);
                            tbSrcVol6.Text = (dp.DriveLetter != string.Empty) ? "(" + dp.DriveLetter + ":) " + dp.VolumeLabel : dp.VolumeLabel;
                            Grid.SetColumn(tbSrcVol6, (int)gridCount);
                            tbSrcCap6.Text = (dp.PartitionLength * 512).ToFileSize() + " " + dp.Format;
                            Grid.SetColumn(tbSrcCap6, (int)gridCount);
                            break;

                        }
                    case 7:
                        {

                            pbs7.Visibility = Visibility.Visible;
                            Grid.SetColumn(pbs7, (int)gridCount);
                            tbSrcVol7.Text = (dp.DriveLetter != string.Empty) ? "(" + dp.DriveLetter + ":) " + dp.VolumeLabel : dp.VolumeLabel;
                            Grid.SetColumn(tbSrcVol7, (int)gridCount);
                            tbSrcCap7.Text = (dp.PartitionLength * 512).ToFileSize() + " " + dp.Format;
                            Grid.SetColumn(tbSrcCap7, (int)gridCount);
                            break;

                        }
                    case 8:
                        {

                            pbs8.Visibility = Visibility.Visible;
                            Grid.SetColumn(pbs8, (int)gridCount);
                            tbSrcVol8.Text = (dp.DriveLetter != string.Empty) ? "(" + dp.DriveLetter + ":) " + dp.VolumeLabel : dp.VolumeLabel;
                            Grid.SetColumn(tbSrcVol8, (int)gridCount);
                            tbSrcCap8.Text = (dp.PartitionLength * 512).ToFileSize() + " " + dp.Format;
                            Grid.SetColumn(tbSrcCap8, (int)gridCount);
                            break;

                        }
                    case 9:
                        {

                            pbs9.Visibility = Visibility.Visible;
                            Grid.SetColumn(pbs9, (int)gridCount);
                            tbSrcVol9.Text = (dp.DriveLetter != string.Empty) ? "(" + dp.DriveLetter + ":) " + dp.VolumeLabel : dp.VolumeLabel;
                            Grid.SetColumn(tbSrcVol9, (int)gridCount);
                            tbSrcCap9.Text = (dp.PartitionLength * 512).ToFileSize() + " " + dp.Format;
                            Grid.SetColumn(tbSrcCap9, (int)gridCount);
                            break;

                        }
                    case 10:
                        {

                            pbs10.Visibility = Visibility.Visible;
                            Grid.SetColumn(pbs10, (int)gridCount);
                            tbSrcVol10.Text = (dp.DriveLetter != string.Empty) ? "(" + dp.DriveLetter + ":) " + dp.VolumeLabel : dp.VolumeLabel;
                            Grid.SetColumn(tbSrcVol10, (int)gridCount);
                            tbSrcCap10.Text = (dp.PartitionLength * 512).ToFileSize() + " " + dp.Format;
                            Grid.SetColumn(tbSrcCap10, (int)gridCount);
                            break;

                        }
                    case 11:
                        {

                            pbs11.Visibility = Visibility.Visible;
                            Grid.SetColumn(pbs11, (int)gridCount);
                            tbSrcVol11.Text = (dp.DriveLetter != string.Empty) ? "(" + dp.DriveLetter + ":) " + dp.VolumeLabel : dp.VolumeLabel;
                            Grid.SetColumn(tbSrcVol11, (int)gridCount);
                            tbSrcCap11.Text = (dp.PartitionLength * 512).ToFileSize() + " " + dp.Format;
                            Grid.SetColumn(tbSrcCap11, (int)gridCount);
                            break;

                        }
                    case 12:
                        {

                            pbs12.Visibility = Visibility.Visible;
                            Grid.SetColumn(pbs12, (int)gridCount);
                            tbSrcVol12.Text = (dp.DriveLetter != string.Empty) ? "(" + dp.DriveLetter + ":) " + dp.VolumeLabel : dp.VolumeLabel;
                            Grid.SetColumn(tbSrcVol12, (int)gridCount);
                            tbSrcCap12.Text = (dp.PartitionLength * 512).ToFileSize() + " " + dp.Format;
                            Grid.SetColumn(tbSrcCap12, (int)gridCount);
                            break;

                        }
                    case 13:
                        {

                            pbs13.Visibility = Visibility.Visible;
                            Grid.SetColumn(pbs13, (int)gridCount);
                            tbSrcVol13.Text = (dp.DriveLetter != string.Empty) ? "(" + dp.DriveLetter + ":) " + dp.VolumeLabel : dp.VolumeLabel;
                            Grid.SetColumn(tbSrcVol13, (int)gridCount);
                            tbSrcCap13.Text = (dp.PartitionLength * 512).ToFileSize() + " " + dp.Format;
                            Grid.SetColumn(tbSrcCap13, (int)gridCount);
                            break;

                        }
                    case 14:
                        {

                            pbs14.Visibility = Visibility.Visible;
                            Grid.SetColumn(pbs14, (int)gridCount);
                            tbSrcVol14.Text = (dp.DriveLetter != string.Empty) ? "(" + dp.DriveLetter + ":) " + dp.VolumeLabel : dp.VolumeLabel;
                            Grid.SetColumn(tbSrcVol14, (int)gridCount);
                            tbSrcCap14.Text = (dp.PartitionLength * 512).ToFileSize() + " " + dp.Format;
                            Grid.SetColumn(tbSrcCap14, (int)gridCount);
                            break;

                        }
                    case 15:
                        {

                            pbs15.Visibility = Visibility.Visible;
                            Grid.SetColumn(pbs15, (int)gridCount);
                            tbSrcVol15.Text = (dp.DriveLetter != string.Empty) ? "(" + dp.DriveLetter + ":) " + dp.VolumeLabel : dp.VolumeLabel;
                            Grid.SetColumn(tbSrcVol15, (int)gridCount);
                            tbSrcCap15.Text = (dp.PartitionLength * 512).ToFileSize() + " " + dp.Format;
                            Grid.SetColumn(tbSrcCap15, (int)gridCount);
                            break;
                        }
                }
                mAppLog.LogText($"{nameof(DisplaySourcePartitionStructure)}: Partition #{dp.PartitionNumber} -> Set ProgressBar -> OK");
                // Advanced only after a column has been added, which keeps the controls' column
                // indexes in step with ColumnDefinitions.
                gridCount++;
            }
            // Hidden again once every column and control has been placed.
            lblTab5SrcCalculating.Visibility = Visibility.Hidden;

        }

        /// <summary>
        /// Disable tooltips on Source Device
        /// </summary>
        public void TurnSourceDeviceTooltipsOff()
        {
        
            // A null Style makes each bar fall back to its implicit or default style, dropping
            // every setter and trigger the explicit style supplied.
            pbs1.Style = null;
            pbs2.Style = null;
            pbs3.Style = null;
            pbs4.Style = null;
            pbs5.Style = null;
            pbs6.Style = null;
            pbs7.Style = null;
            pbs8.Style = null;
            pbs9.Style = null;
            pbs10.Style = null;
            pbs11.Style = null;
            pbs12.Style = null;
            pbs13.Style = null;
            pbs14.Style = null;
            pbs15.Style = null;

        }

        /// <summary>
        /// Highlight the selected free space bar and show the adorner
        /// </summary>
        private void ShowAdorner()
        {
            // mCurrentCloseColumn is zero-based, so adding 1 selects bar pbN; column 0 selects
            // pb1. The chosen bar becomes the adorner's ExcludeItem and is given an always-on
            // style.
            switch (mCurrentCloseColumn + 1)
            {
                case 1:
                    mMainWin.mAdroner.ExcludeItem = pb1;
                    // FindResource looks up the key through this control, its ancestors and
                    // application resources, and throws if the key is absent, so these style keys
                    // must exist.
                    pb1.Style = (Style)FindResource("AlwaysOnProgressStyle");
                    break;
                case 2:
                    mMainWin.mAdroner.ExcludeItem = pb2;
                    pb2.Style = (Style)FindResource("AlwaysOnProgressStyle");
                    break;
                case 3:
                    mMainWin.mAdroner.ExcludeItem = pb3;
                    pb3.Style = (Style)FindResource("AlwaysOnProgressStyle");
                    break;
                case 4:
                    mMainWin.mAdroner.ExcludeItem = pb4;
                    pb4.Style = (Style)FindResource("AlwaysOnProgressStyle");
                    break;
                case 5:
                    mMainWin.mAdroner.ExcludeItem = pb5;
                    // From bar 5 onward, a bar whose number equals mClosedPartitionNumber gets the
                    // Max variant of the style instead.
                    if (mClosedPartitionNumber == 5) pb5.Style = (Style)FindResource("MaxAlwaysOnProgressStyle");
                    else pb5.Style = (Style)FindResource("AlwaysOnProgressStyle");
                    break;
                case 6:
                    mMainWin.mAdroner.ExcludeItem = pb6;
                    if (mClosedPartitionNumber == 6) pb6.Style = (Style)FindResource("MaxAlwaysOnProgressStyle");
                    else pb6.Style = (Style)FindResource("AlwaysOnProgressStyle");
                    break;
                case 7:
                    mMainWin.mAdroner.ExcludeItem = pb7;
                    if (mClosedPartitionNumber == 7) pb7.Style = (Style)FindResource("MaxAlwaysOnProgressStyle");
                    else pb7.Style = (Style)FindResource("AlwaysOnProgressStyle");
                    break;
                case 8:
                    mMainWin.mAdroner.ExcludeItem = pb8;
                    if (mClosedPartitionNumber == 8) pb8.Style = (Style)FindResource("MaxAlwaysOnProgressStyle");
                    else pb8.Style = (Style)FindResource("AlwaysOnProgressStyle");
                    break;
                case 9:
                    mMainWin.mAdroner.ExcludeItem = pb9;
                    if (mClosedPartitionNumber == 9) pb9.Style = (Style)FindResource("MaxAlwaysOnProgressStyle");
                    else pb9.Style = (Style)FindResource("AlwaysOnProgressStyle");
                    break;
                case 10:
                    mMainWin.mAdroner.ExcludeItem = pb10;
                    if (mClosedPartitionNumber == 10) pb10.Style = (Style)FindResource("MaxAlwaysOnProgressStyle");
                    else pb10.Style = (Style)FindResource("AlwaysOnProgressStyle");
                    break;
                case 11:
                    mMainWin.mAdroner.ExcludeItem = pb11;
                    if (mClosedPartitionNumber == 11) pb11.Style = (Style)FindResource("MaxAlwaysOnProgressStyle");
                    else pb11.Style = (Style)FindResource("AlwaysOnProgressStyle");
                    break;
                case 12:
                    mMainWin.mAdroner.ExcludeItem = pb12;
                    if (mClosedPartitionNumber == 12) pb12.Style = (Style)FindResource("MaxAlwaysOnProgressStyle");
                    else pb12.Style = (Style)FindResource("AlwaysOnProgressStyle");
                    break;
                case 13:
                    mMainWin.mAdroner.ExcludeItem = pb13;
                    if (mClosedPartitionNumber == 13) pb13.Style = (Style)FindResource("MaxAlwaysOnProgressStyle");
                    else pb13.Style = (Style)FindResource("AlwaysOnProgressStyle");
                    break;
                case 14:
                    mMainWin.mAdroner.ExcludeItem = pb14;
                    if (mClosedPartitionNumber == 14) pb14.Style = (Style)FindResource("MaxAlwaysOnProgressStyle");
                    else pb14.Style = (Style)FindResource("AlwaysOnProgressStyle");
                    break;
                case 15:
                    mMainWin.mAdroner.ExcludeItem = pb15;
                    // Bar 15 compares mClosedPartitionNumber with mMaxPartitions, not with a
                    // literal number.
                    if (mClosedPartitionNumber == mMaxPartitions) pb15.Style = (Style)FindResource("MaxAlwaysOnProgressStyle");
                    else pb15.Style = (Style)FindResource("AlwaysOnProgressStyle");
                    break;
                case 16:
                    mMainWin.mAdroner.ExcludeItem = pb16;
                    if (mClosedPartitionNumber == 16) pb16.Style = (Style)FindResource("MaxAlwaysOnProgressStyle");
                    else pb16.Style = (Style)FindResource("AlwaysOnProgressStyle");
                    break;
                case 17:
                    mMainWin.mAdroner.ExcludeItem = pb9;
                    pb9.Style = (Style)FindResource("MaxAlwaysOnProgressStyle");
                    break;
            }
            // The adorner is attached to MainDock's adorner layer even when no case matched. In
            // that case ExcludeItem keeps whichever bar it held before, and no style changes.
            mMainWin.mAdroner.ExcludeItemParent = mMainWin.MainDock;
            AdornerLayer.GetAdornerLayer(mMainWin.MainDock).Add(mMainWin.mAdroner);
        }

        /// <summary>
        /// Restore the selected free space bar and remove the adorner
        /// </summary>
        private void HideAdorner()
        {
            // Must see the same mCurrentCloseColumn and mClosedPartitionNumber as the matching
            // ShowAdorner call. Otherwise a different bar is restored, and the highlighted one
            // keeps its always-on style.
            switch (mCurrentCloseColumn + 1)
            {
                case 1:
                    mMainWin.mAdroner.ExcludeItem = pb1;
                    // Puts back the free-space style the bar wears when it is not highlighted.
                    pb1.Style = (Style)FindResource("FreeSpaceProgressStyle");
                    break;
                case 2:
                    mMainWin.mAdroner.ExcludeItem = pb2;
                    pb2.Style = (Style)FindResource("FreeSpaceProgressStyle");
                    break;
                case 3:
                    mMainWin.mAdroner.ExcludeItem = pb3;
                    pb3.Style = (Style)FindResource("FreeSpaceProgressStyle");
                    break;
                case 4:
                    mMainWin.mAdroner.ExcludeItem = pb4;
                    pb4.Style = (Style)FindResource("FreeSpaceProgressStyle");
                    break;
                case 5:
                    mMainWin.mAdroner.ExcludeItem = pb5;
                    // From bar 5 onward, a bar matching mClosedPartitionNumber returns to the Max
                    // free-space variant, mirroring the choice made in ShowAdorner.
                    if (mClosedPartitionNumber == 5) pb5.Style = (Style)FindResource("MaxFreeSpaceProgressStyle");
                    else pb5.Style = (Style)FindResource("FreeSpaceProgressStyle");
                    break;
                case 6:
                    mMainWin.mAdroner.ExcludeItem = pb6;
                    if (mClosedPartitionNumber == 6) pb6.Style = (Style)FindResource("MaxFreeSpaceProgressStyle");
                    else pb6.Style = (Style)FindResource("FreeSpaceProgressStyle");
                    break;
                case 7:
                    mMainWin.mAdroner.ExcludeItem = pb7;
                    if (mClosedPartitionNumber == 7) pb7.Style = (Style)FindResource("MaxFreeSpaceProgressStyle");
                    else pb7.Style = (Style)FindResource("FreeSpaceProgressStyle");
                    break;
                case 8:
                    mMainWin.mAdroner.ExcludeItem = pb8;
                    if (mClosedPartitionNumber == 8) pb8.Style = (Style)FindResource("MaxFreeSpaceProgressStyle");
                    else pb8.Style = (Style)FindResource("FreeSpaceProgressStyle");
                    break;
                case 9:
                    mMainWin.mAdroner.ExcludeItem = pb9;
                    if (mClosedPartitionNumber == 9) pb9.Style = (Style)FindResource("MaxFreeSpaceProgressStyle");
                    else pb9.Style = (Style)FindResource("FreeSpaceProgressStyle");
                    break;
                case 10:
                    mMainWin.mAdroner.ExcludeItem = pb10;
                    if (mClosedPartitionNumber == 10) pb10.Style = (Style)FindResource("MaxFreeSpaceProgressStyle");
                    else pb10.Style = (Style)FindResource("FreeSpaceProgressStyle");
                    break;
                case 11:
                    mMainWin.mAdroner.ExcludeItem = pb11;
                    if (mClosedPartitionNumber == 11) pb11.Style = (Style)FindResource("MaxFreeSpaceProgressStyle");
                    else pb11.Style = (Style)FindResource("FreeSpaceProgressStyle");
                    break;
                case 12:
                    mMainWin.mAdroner.ExcludeItem = pb12;
                    if (mClosedPartitionNumber == 12) pb12.Style = (Style)FindResource("MaxFreeSpaceProgressStyle");
                    else pb12.Style = (Style)FindResource("FreeSpaceProgressStyle");
                    break;
                case 13:
                    mMainWin.mAdroner.ExcludeItem = pb13;
                    if (mClosedPartitionNumber == 13) pb13.Style = (Style)FindResource("MaxFreeSpaceProgressStyle");
                    else pb13.Style = (Style)FindResource("FreeSpaceProgressStyle");
                    break;
                case 14:
                    mMainWin.mAdroner.ExcludeItem = pb14;
                    if (mClosedPartitionNumber == 14) pb14.Style = (Style)FindResource("MaxFreeSpaceProgressStyle");
                    else pb14.Style = (Style)FindResource("FreeSpaceProgressStyle");
                    break;
                case 15:
                    mMainWin.mAdroner.ExcludeItem = pb15;
                    if (mClosedPartitionNumber == mMaxPartitions) pb15.Style = (Style)FindResource("MaxFreeSpaceProgressStyle");
                    else pb15.Style = (Style)FindResource("FreeSpaceProgressStyle");
                    break;
                case 16:
                    mMainWin.mAdroner.ExcludeItem = pb16;
                    pb16.Style = (Style)FindResource("MaxFreeSpaceProgressStyle");
                    break;
            }
            // Removes the adorner from MainDock's layer, the same layer ShowAdorner added it to.
            AdornerLayer.GetAdornerLayer(mMainWin.MainDock).Remove(mMainWin.mAdroner);
        }
        #endregion
    }
}
