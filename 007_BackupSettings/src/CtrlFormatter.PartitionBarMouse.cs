/*
 * Handles mouse interaction with a row of fifteen progress bars, pb1 to pb15, each drawn in a
 * column of the grid grdTab5TrgParts. Entering a bar shows its used-space overlay and text, shows
 * a prompt on free-space bars, and shows the close button over the column that matches
 * mCurrentCloseColumn. Leaving a bar reverses those changes, and hides the close button when the
 * pointer leaves through an edge margin. Releasing the left button on the close column works out
 * the space on offer, opens a modal CreateVolume dialog and creates a partition if the user
 * confirms. Splitter button-down and button-up show and hide the used-space rectangles. All
 * handlers read the shared fields mCurrentCloseColumn and mClosedPartitionNumber, which other
 * members of the class set, and these decide which column reacts.
 */
using BackupSettings.Resources;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BackupSettings
{
    /// <summary>
    /// Interaction logic for CtrlFormatter.xaml
    /// </summary>
    public partial class CtrlFormatter : UserControl
    {
        #region Progress Bar Events

        /// <summary>
        /// Runs when the pointer enters one of the fifteen bars and shows that bar's hover details.
        /// The chain below tests the sender by reference against each bar field, so exactly one
        /// branch runs for a known bar and none for any other sender. Every branch follows the same
        /// pattern, using controls that carry the bar's number: rectUsedN, tbUsedN, tbCapN, tbVolN
        /// and tbFreN.
        /// </summary>
        private void ProgressBar_MouseEnter(
            object sender,
            MouseEventArgs e
        )
        {
            // No hover changes are made while formatting runs. ProgressBar_MouseLeave does not
            // test this flag, so a leave during formatting still hides these elements.
            if( MainWindowBindingSettings.Instance.IsFormattingStarted )
                return;

            // The prompt text is read from the resources once and used by whichever branch matches
            // the sender.
            string createNewVolString
                = AppStrings.CreateVol_ClickForNewVol;
            // Bar pb1 belongs to column 1. It shows its overlay once mCurrentCloseColumn is 1 or
            // more, and it owns the close button when that value is exactly 1.
            if( sender == pb1 )
            {
                // The overlay appears only when the used rectangle has a positive width and the
                // bar's number is at or below mCurrentCloseColumn. For bar N the test is
                // mCurrentCloseColumn > N-1. For example, with mCurrentCloseColumn = 3, bars 1 to
                // 3 show their overlay on hover and bar 4 does not.
                if( rectUsed1.Width > 0.0d
                          && mCurrentCloseColumn > 0 )
                {
                    // The used rectangle and used text take the place of the capacity text.
                    // ProgressBar_MouseLeave makes this swap back when the rectangle width is
                    // positive.
                    rectUsed1.Visibility
                        = Visibility.Visible;
                    tbUsed1.Visibility
                        = Visibility.Visible;
                    tbCap1.Visibility
                        = Visibility.Hidden;
                }
                // A bar counts as free space when its volume text exactly matches the free-space
                // resource string, using ordinal string comparison. Only free-space bars get the
                // click prompt.
                if( tbVol1.Text.Equals(
                            AppStrings.CreateVol_FreeSpace
                        ) )
                {
                    tbFre1.Visibility = Visibility.Visible;
                    // The prompt text is written on every enter and cleared to empty on leave, so
                    // it is shown only while the pointer is over the bar.
                    tbFre1.Text = createNewVolString;
                }
                else
                {
                    // A bar that is not free space shows the close button only when its number
                    // equals mCurrentCloseColumn. Only one bar's number can match at a time.
                    if( mCurrentCloseColumn == 1 )
                        btnClose.Visibility
                            = Visibility.Visible;
                }
            }
            else if( sender == pb2 )
            {
                // Column 2 needs mCurrentCloseColumn to be at least 2 before it shows its overlay.
                if( rectUsed2.Width > 0.0d
                          && mCurrentCloseColumn > 1 )
                {
                    rectUsed2.Visibility
                        = Visibility.Visible;
                    tbUsed2.Visibility
                        = Visibility.Visible;
                    tbCap2.Visibility
                        = Visibility.Hidden;
                }
                // The same free-space test as for column 1, here for bar 2's volume text.
                if( tbVol2.Text.Equals(
                            AppStrings.CreateVol_FreeSpace
                        ) )
                {
                    tbFre2.Visibility = Visibility.Visible;
                    tbFre2.Text = createNewVolString;
                }
                else
                {
                    // Bar 2 owns the close button only when mCurrentCloseColumn is 2.
                    if( mCurrentCloseColumn == 2 )
                        btnClose.Visibility
                            = Visibility.Visible;
                }
            }
            else if( sender == pb3 )
            {
                // Column 3 shows its overlay when mCurrentCloseColumn is 3 or more.
                if( rectUsed3.Width > 0.0d
                          && mCurrentCloseColumn > 2 )
                {
                    rectUsed3.Visibility
                        = Visibility.Visible;
                    tbUsed3.Visibility
                        = Visibility.Visible;
                    tbCap3.Visibility
                        = Visibility.Hidden;
                }
                if( tbVol3.Text.Equals(
                            AppStrings.CreateVol_FreeSpace
                        ) )
                {
                    tbFre3.Visibility = Visibility.Visible;
                    tbFre3.Text = createNewVolString;
                }
                else
                {
                    // The close button appears over bar 3 only when mCurrentCloseColumn is 3.
                    if( mCurrentCloseColumn == 3 )
                        btnClose.Visibility
                            = Visibility.Visible;
                }
            }
            else if( sender == pb4 )
            {
                // Column 4 shows its overlay when mCurrentCloseColumn is 4 or more.
                if( rectUsed4.Width > 0.0d
                          && mCurrentCloseColumn > 3 )
                {
                    rectUsed4.Visibility
                        = Visibility.Visible;
                    tbUsed4.Visibility
                        = Visibility.Visible;
                    tbCap4.Visibility
                        = Visibility.Hidden;
                }
                // Bars 1 to 4 show the prompt on any free-space bar. From bar 5 on, the test also
                // checks mClosedPartitionNumber.
                if( tbVol4.Text.Equals(
                            AppStrings.CreateVol_FreeSpace
                        ) )
                {
                    tbFre4.Visibility = Visibility.Visible;
                    tbFre4.Text = createNewVolString;
                }
                else
                {
                    if( mCurrentCloseColumn == 4 )
                        btnClose.Visibility
                            = Visibility.Visible;
                }
            }
            else if( sender == pb5 )
            {
                // Column 5 shows its overlay when mCurrentCloseColumn is 5 or more.
                if( rectUsed5.Width > 0.0d
                          && mCurrentCloseColumn > 4 )
                {
                    rectUsed5.Visibility
                        = Visibility.Visible;
                    tbUsed5.Visibility
                        = Visibility.Visible;
                    tbCap5.Visibility
                        = Visibility.Hidden;
                }
                // From bar 5 on, the prompt is skipped when the bar's number equals
                // mClosedPartitionNumber, which is one-based here. That case falls into the else
                // branch, where the close button may still appear if mCurrentCloseColumn also
                // equals 5.
                if( tbVol5.Text.Equals(
                            AppStrings.CreateVol_FreeSpace
                        )
                        && mClosedPartitionNumber != 5 )
                {
                    tbFre5.Visibility = Visibility.Visible;
                    tbFre5.Text = createNewVolString;
                }
                else
                {
                    // This is reached either for a bar that is not free space or for the
                    // free-space bar numbered mClosedPartitionNumber.
                    if( mCurrentCloseColumn == 5 )
                        btnClose.Visibility
                            = Visibility.Visible;
                }
            }
            else if( sender == pb6 )
            {
                // Column 6 repeats the pattern with thresholds 5 and 6.
                if( rectUsed6.Width > 0.0d
                          && mCurrentCloseColumn > 5 )
                {
                    rectUsed6.Visibility
                        = Visibility.Visible;
                    tbUsed6.Visibility
                        = Visibility.Visible;
                    tbCap6.Visibility
                        = Visibility.Hidden;
                }
                // Free space on bar 6 gets the prompt unless mClosedPartitionNumber is 6.
                if( tbVol6.Text.Equals(
                            AppStrings.CreateVol_FreeSpace
                        )
                        && mClosedPartitionNumber != 6 )
                {
                    tbFre6.Visibility = Visibility.Visible;
                    tbFre6.Text = createNewVolString;
                }
                else
                {
                    if( mCurrentCloseColumn == 6 )
                        btnClose.Visibility
                            = Visibility.Visible;
                }
            }
            else if( sender == pb7 )
            {
                // Column 7 repeats the pattern with thresholds 6 and 7.
                if( rectUsed7.Width > 0.0d
                          && mCurrentCloseColumn > 6 )
                {
                    rectUsed7.Visibility
                        = Visibility.Visible;
                    tbUsed7.Visibility
                        = Visibility.Visible;
                    tbCap7.Visibility
                        = Visibility.Hidden;
                }
                // Free space on bar 7 gets the prompt unless mClosedPartitionNumber is 7.
                if( tbVol7.Text.Equals(
                            AppStrings.CreateVol_FreeSpace
                        )
                        && mClosedPartitionNumber != 7 )
                {
                    tbFre7.Visibility = Visibility.Visible;
                    tbFre7.Text = createNewVolString;
                }
                else
                {
                    if( mCurrentCloseColumn == 7 )
                        btnClose.Visibility
                            = Visibility.Visible;
                }
            }
            else if( sender == pb8 )
            {
                // Column 8 repeats the pattern with thresholds 7 and 8.
                if( rectUsed8.Width > 0.0d
                          && mCurrentCloseColumn > 7 )
                {
                    rectUsed8.Visibility
                        = Visibility.Visible;
                    tbUsed8.Visibility
                        = Visibility.Visible;
                    tbCap8.Visibility
                        = Visibility.Hidden;
                }
                // Free space on bar 8 gets the prompt unless mClosedPartitionNumber is 8.
                if( tbVol8.Text.Equals(
                            AppStrings.CreateVol_FreeSpace
                        )
                        && mClosedPartitionNumber != 8 )
                {
                    tbFre8.Visibility = Visibility.Visible;
                    tbFre8.Text = createNewVolString;
                }
                else
                {
                    if( mCurrentCloseColumn == 8 )
                        btnClose.Visibility
                            = Visibility.Visible;
                }
            }
            else if( sender == pb9 )
            {
                // Column 9 repeats the pattern with thresholds 8 and 9.
                if( rectUsed9.Width > 0.0d
                          && mCurrentCloseColumn > 8 )
                {
                    rectUsed9.Visibility
                        = Visibility.Visible;
                    tbUsed9.Visibility
                        = Visibility.Visible;
                    tbCap9.Visibility
                        = Visibility.Hidden;
                }
                // Free space on bar 9 gets the prompt unless mClosedPartitionNumber is 9.
                if( tbVol9.Text.Equals(
                            AppStrings.CreateVol_FreeSpace
                        )
                        && mClosedPartitionNumber != 9 )
                {
                    tbFre9.Visibility = Visibility.Visible;
                    tbFre9.Text = createNewVolString;
                }
                else
                {
                    if( mCurrentCloseColumn == 9 )
                        btnClose.Visibility
                            = Visibility.Visible;
                }
            }
            else if( sender == pb10 )
            {
                // Column 10 repeats the pattern with thresholds 9 and 10.
                if( rectUsed10.Width > 0.0d
                          && mCurrentCloseColumn > 9 )
                {
                    rectUsed10.Visibility
                        = Visibility.Visible;
                    tbUsed10.Visibility
                        = Visibility.Visible;
                    tbCap10.Visibility
                        = Visibility.Hidden;
                }
                // Free space on bar 10 gets the prompt unless mClosedPartitionNumber is 10.
                if( tbVol10.Text.Equals(
                            AppStrings.CreateVol_FreeSpace
                        )
                        && mClosedPartitionNumber != 10 )
                {
                    tbFre10.Visibility = Visibility.Visible;
                    tbFre10.Text = createNewVolString;
                }
                else
                {
                    if( mCurrentCloseColumn == 10 )
                        btnClose.Visibility
                            = Visibility.Visible;
                }
            }
            else if( sender == pb11 )
            {
                // Column 11 repeats the pattern with thresholds 10 and 11.
                if( rectUsed11.Width > 0.0d
                          && mCurrentCloseColumn > 10 )
                {
                    rectUsed11.Visibility
                        = Visibility.Visible;
                    tbUsed11.Visibility
                        = Visibility.Visible;
                    tbCap11.Visibility
                        = Visibility.Hidden;
                }
                // Free space on bar 11 gets the prompt unless mClosedPartitionNumber is 11.
                if( tbVol11.Text.Equals(
                            AppStrings.CreateVol_FreeSpace
                        )
                        && mClosedPartitionNumber != 11 )
                {
                    tbFre11.Visibility = Visibility.Visible;
                    tbFre11.Text = createNewVolString;
                }
                else
                {
                    if( mCurrentCloseColumn == 11 )
                        btnClose.Visibility
                            = Visibility.Visible;
                }
            }
            else if( sender == pb12 )
            {
                // Column 12 repeats the pattern with thresholds 11 and 12.
                if( rectUsed12.Width > 0.0d
                          && mCurrentCloseColumn > 11 )
                {
                    rectUsed12.Visibility
                        = Visibility.Visible;
                    tbUsed12.Visibility
                        = Visibility.Visible;
                    tbCap12.Visibility
                        = Visibility.Hidden;
                }
                // Free space on bar 12 gets the prompt unless mClosedPartitionNumber is 12.
                if( tbVol12.Text.Equals(
                            AppStrings.CreateVol_FreeSpace
                        )
                        && mClosedPartitionNumber != 12 )
                {
                    tbFre12.Visibility = Visibility.Visible;
                    tbFre12.Text = createNewVolString;
                }
                else
                {
                    if( mCurrentCloseColumn == 12 )
                        btnClose.Visibility
                            = Visibility.Visible;
                }
            }
            else if( sender == pb13 )
            {
                // Column 13 repeats the pattern with thresholds 12 and 13.
                if( rectUsed13.Width > 0.0d
                          && mCurrentCloseColumn > 12 )
                {
                    rectUsed13.Visibility
                        = Visibility.Visible;
                    tbUsed13.Visibility
                        = Visibility.Visible;
                    tbCap13.Visibility
                        = Visibility.Hidden;
                }
                // Free space on bar 13 gets the prompt unless mClosedPartitionNumber is 13.
                if( tbVol13.Text.Equals(
                            AppStrings.CreateVol_FreeSpace
                        )
                        && mClosedPartitionNumber != 13 )
                {
                    tbFre13.Visibility = Visibility.Visible;
                    tbFre13.Text = createNewVolString;
                }
                else
                {
                    if( mCurrentCloseColumn == 13 )
                        btnClose.Visibility
                            = Visibility.Visible;
                }
            }
            else if( sender == pb14 )
            {
                // Column 14 repeats the pattern with thresholds 13 and 14.
                if( rectUsed14.Width > 0.0d
                          && mCurrentCloseColumn > 13 )
                {
                    rectUsed14.Visibility
                        = Visibility.Visible;
                    tbUsed14.Visibility
                        = Visibility.Visible;
                    tbCap14.Visibility
                        = Visibility.Hidden;
                }
                // Free space on bar 14 gets the prompt unless mClosedPartitionNumber is 14.
                if( tbVol14.Text.Equals(
                            AppStrings.CreateVol_FreeSpace
                        )
                        && mClosedPartitionNumber != 14 )
                {
                    tbFre14.Visibility = Visibility.Visible;
                    tbFre14.Text = createNewVolString;
                }
                else
                {
                    if( mCurrentCloseColumn == 14 )
                        btnClose.Visibility
                            = Visibility.Visible;
                }
            }
            else if( sender == pb15 )
            {
                // Column 15, the last bar, shows its overlay when mCurrentCloseColumn is 15 or
                // more.
                if( rectUsed15.Width > 0.0d
                          && mCurrentCloseColumn > 14 )
                {
                    rectUsed15.Visibility
                        = Visibility.Visible;
                    tbUsed15.Visibility
                        = Visibility.Visible;
                    tbCap15.Visibility
                        = Visibility.Hidden;
                }
                // The last bar compares mClosedPartitionNumber with mMaxPartitions instead of a
                // literal number. The prompt is therefore suppressed when the closed partition
                // number equals the maximum partition count.
                if( tbVol15.Text.Equals(
                            AppStrings.CreateVol_FreeSpace
                        )
                        && mClosedPartitionNumber
                        != mMaxPartitions )
                {
                    tbFre15.Visibility = Visibility.Visible;
                    tbFre15.Text = createNewVolString;
                }
                else
                {
                    // The close button appears over bar 15 only when mCurrentCloseColumn is 15.
                    if( mCurrentCloseColumn == 15 )
                        btnClose.Visibility
                            = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Runs when the pointer leaves a bar. It hides the overlay and prompt, then decides from
        /// the exit position whether the close button should also be hidden.
        /// </summary>
        private void ProgressBar_MouseLeave(
            object sender,
            MouseEventArgs e
        )
        {
            // These defaults stay in place unless the sender is the bar in the close column. With
            // X = 0 the test at the end is true (0 <= 5), so leaving any other bar always hides
            // the close button.
            Point mouse_pos = new Point();
            double col_width = 0;
            // Each branch reverses what ProgressBar_MouseEnter showed for the same bar number.
            if( sender == pb1 )
            {
                // The swap is undone only when the used rectangle has width, which mirrors the
                // width test on enter. A zero-width bar keeps its capacity text as it was.
                if( rectUsed1.Width > 0.0d )
                {
                    rectUsed1.Visibility
                        = Visibility.Hidden;
                    tbUsed1.Visibility
                        = Visibility.Hidden;
                    tbCap1.Visibility
                        = Visibility.Visible;
                }
                // The prompt is hidden and emptied whatever the bar's state, because enter may
                // have set it.
                tbFre1.Visibility
                    = Visibility.Hidden;
                // The text is emptied as well as hidden, so later enters write the prompt fresh.
                tbFre1.Text
                    = "";
                // The exit position is recorded only for the bar that owns the close button. The
                // position is measured relative to that bar.
                if( mCurrentCloseColumn == 1 )
                {
                    mouse_pos
                        = e.GetPosition( pb1 );
                    // Grid columns are zero-based, so bar N reads its width from
                    // ColumnDefinitions[N-1]. ActualWidth is the width after layout, in
                    // device-independent units.
                    col_width
                        = grdTab5TrgParts
                          .ColumnDefinitions[0]
                          .ActualWidth;
                }
            }
            else if( sender == pb2 )
            {
                if( rectUsed2.Width > 0.0d )
                {
                    rectUsed2.Visibility
                        = Visibility.Hidden;
                    tbUsed2.Visibility
                        = Visibility.Hidden;
                    tbCap2.Visibility
                        = Visibility.Visible;
                }
                tbFre2.Visibility
                    = Visibility.Hidden;
                tbFre2.Text
                    = "";
                // Bar 2 records its exit position and reads its width from column index 1 when it
                // owns the close button.
                if( mCurrentCloseColumn == 2 )
                {
                    mouse_pos
                        = e.GetPosition( pb2 );
                    col_width
                        = grdTab5TrgParts
                          .ColumnDefinitions[1]
                          .ActualWidth;
                }
            }
            else if( sender == pb3 )
            {
                if( rectUsed3.Width > 0.0d )
                {
                    rectUsed3.Visibility
                        = Visibility.Hidden;
                    tbUsed3.Visibility
                        = Visibility.Hidden;
                    tbCap3.Visibility
                        = Visibility.Visible;
                }
                tbFre3.Visibility
                    = Visibility.Hidden;
                tbFre3.Text
                    = "";
                // Bar 3 uses column index 2.
                if( mCurrentCloseColumn == 3 )
                {
                    mouse_pos
                        = e.GetPosition( pb3 );
                    col_width
                        = grdTab5TrgParts
                          .ColumnDefinitions[2]
                          .ActualWidth;
                }
            }
            else if( sender == pb4 )
            {
                if( rectUsed4.Width > 0.0d )
                {
                    rectUsed4.Visibility
                        = Visibility.Hidden;
                    tbUsed4.Visibility
                        = Visibility.Hidden;
                    tbCap4.Visibility
                        = Visibility.Visible;
                }
                tbFre4.Visibility
                    = Visibility.Hidden;
                tbFre4.Text
                    = "";
                // Bar 4 uses column index 3.
                if( mCurrentCloseColumn == 4 )
                {
                    mouse_pos
                        = e.GetPosition( pb4 );
                    col_width
                        = grdTab5TrgParts
                          .ColumnDefinitions[3]
                          .ActualWidth;
                }
            }
            else if( sender == pb5 )
            {
                if( rectUsed5.Width > 0.0d )
                {
                    rectUsed5.Visibility
                        = Visibility.Hidden;
                    tbUsed5.Visibility
                        = Visibility.Hidden;
                    tbCap5.Visibility
                        = Visibility.Visible;
                }
                tbFre5.Visibility
                    = Visibility.Hidden;
                tbFre5.Text
                    = "";
                // Bar 5 uses column index 4.
                if( mCurrentCloseColumn == 5 )
                {
                    mouse_pos
                        = e.GetPosition( pb5 );
                    col_width
                        = grdTab5TrgParts
                          .ColumnDefinitions[4]
                          .ActualWidth;
                }
            }
            else if( sender == pb6 )
            {
                if( rectUsed6.Width > 0.0d )
                {
                    rectUsed6.Visibility
                        = Visibility.Hidden;
                    tbUsed6.Visibility
                        = Visibility.Hidden;
                    tbCap6.Visibility
                        = Visibility.Visible;
                }
                tbFre6.Visibility
                    = Visibility.Hidden;
                tbFre6.Text
                    = "";
                // Bar 6 uses column index 5.
                if( mCurrentCloseColumn == 6 )
                {
                    mouse_pos
                        = e.GetPosition( pb6 );
                    col_width
                        = grdTab5TrgParts
                          .ColumnDefinitions[5]
                          .ActualWidth;
                }
            }
            else if( sender == pb7 )
            {
                if( rectUsed7.Width > 0.0d )
                {
                    rectUsed7.Visibility
                        = Visibility.Hidden;
                    tbUsed7.Visibility
                        = Visibility.Hidden;
                    tbCap7.Visibility
                        = Visibility.Visible;
                }
                tbFre7.Visibility
                    = Visibility.Hidden;
                tbFre7.Text
                    = "";
                // Bar 7 uses column index 6.
                if( mCurrentCloseColumn == 7 )
                {
                    mouse_pos
                        = e.GetPosition( pb7 );
                    col_width
                        = grdTab5TrgParts
                          .ColumnDefinitions[6]
                          .ActualWidth;
                }
            }
            else if( sender == pb8 )
            {
                if( rectUsed8.Width > 0.0d )
                {
                    rectUsed8.Visibility
                        = Visibility.Hidden;
                    tbUsed8.Visibility
                        = Visibility.Hidden;
                    tbCap8.Visibility
                        = Visibility.Visible;
                }
                tbFre8.Visibility
                    = Visibility.Hidden;
                tbFre8.Text
                    = "";
                // Bar 8 uses column index 7.
                if( mCurrentCloseColumn == 8 )
                {
                    mouse_pos
                        = e.GetPosition( pb8 );
                    col_width
                        = grdTab5TrgParts
                          .ColumnDefinitions[7]
                          .ActualWidth;
                }
            }
            else if( sender == pb9 )
            {
                if( rectUsed9.Width > 0.0d )
                {
                    rectUsed9.Visibility
                        = Visibility.Hidden;
                    tbUsed9.Visibility
                        = Visibility.Hidden;
                    tbCap9.Visibility
                        = Visibility.Visible;
                }
                tbFre9.Visibility
                    = Visibility.Hidden;
                tbFre9.Text
                    = "";
                // Bar 9 uses column index 8.
                if( mCurrentCloseColumn == 9 )
                {
                    mouse_pos
                        = e.GetPosition( pb9 );
                    col_width
                        = grdTab5TrgParts
                          .ColumnDefinitions[8]
                          .ActualWidth;
                }
            }
            else if( sender == pb10 )
            {
                if( rectUsed10.Width > 0.0d )
                {
                    rectUsed10.Visibility
                        = Visibility.Hidden;
                    tbUsed10.Visibility
                        = Visibility.Hidden;
                    tbCap10.Visibility
                        = Visibility.Visible;
                }
                tbFre10.Visibility
                    = Visibility.Hidden;
                tbFre10.Text
                    = "";
                // Bar 10 uses column index 9.
                if( mCurrentCloseColumn == 10 )
                {
                    mouse_pos
                        = e.GetPosition( pb10 );
                    col_width
                        = grdTab5TrgParts
                          .ColumnDefinitions[9]
                          .ActualWidth;
                }
            }
            else if( sender == pb11 )
            {
                if( rectUsed11.Width > 0.0d )
                {
                    rectUsed11.Visibility
                        = Visibility.Hidden;
                    tbUsed11.Visibility
                        = Visibility.Hidden;
                    tbCap11.Visibility
                        = Visibility.Visible;
                }
                tbFre11.Visibility
                    = Visibility.Hidden;
                tbFre11.Text
                    = "";
                // Bar 11 uses column index 10.
                if( mCurrentCloseColumn == 11 )
                {
                    mouse_pos
                        = e.GetPosition( pb11 );
                    col_width
                        = grdTab5TrgParts
                          .ColumnDefinitions[10]
                          .ActualWidth;
                }
            }
            else if( sender == pb12 )
            {
                if( rectUsed12.Width > 0.0d )
                {
                    rectUsed12.Visibility
                        = Visibility.Hidden;
                    tbUsed12.Visibility
                        = Visibility.Hidden;
                    tbCap12.Visibility
                        = Visibility.Visible;
                }
                tbFre12.Visibility
                    = Visibility.Hidden;
                tbFre12.Text
                    = "";
                // Bar 12 uses column index 11.
                if( mCurrentCloseColumn == 12 )
                {
                    mouse_pos
                        = e.GetPosition( pb12 );
                    col_width
                        = grdTab5TrgParts
                          .ColumnDefinitions[11]
                          .ActualWidth;
                }
            }
            else if( sender == pb13 )
            {
                if( rectUsed13.Width > 0.0d )
                {
                    rectUsed13.Visibility
                        = Visibility.Hidden;
                    tbUsed13.Visibility
                        = Visibility.Hidden;
                    tbCap13.Visibility
                        = Visibility.Visible;
                }
                tbFre13.Visibility
                    = Visibility.Hidden;
                tbFre13.Text
                    = "";
                // Bar 13 uses column index 12.
                if( mCurrentCloseColumn == 13 )
                {
                    mouse_pos
                        = e.GetPosition( pb13 );
                    col_width
                        = grdTab5TrgParts
                          .ColumnDefinitions[12]
                          .ActualWidth;
                }
            }
            else if( sender == pb14 )
            {
                if( rectUsed14.Width > 0.0d )
                {
                    rectUsed14.Visibility
                        = Visibility.Hidden;
                    tbUsed14.Visibility
                        = Visibility.Hidden;
                    tbCap14.Visibility
                        = Visibility.Visible;
                }
                tbFre14.Visibility
                    = Visibility.Hidden;
                tbFre14.Text
                    = "";
                // Bar 14 uses column index 13.
                if( mCurrentCloseColumn == 14 )
                {
                    mouse_pos
                        = e.GetPosition( pb14 );
                    col_width
                        = grdTab5TrgParts
                          .ColumnDefinitions[13]
                          .ActualWidth;
                }
            }
            else if( sender == pb15 )
            {
                if( rectUsed15.Width > 0.0d )
                {
                    rectUsed15.Visibility
                        = Visibility.Hidden;
                    tbUsed15.Visibility
                        = Visibility.Hidden;
                    tbCap15.Visibility
                        = Visibility.Visible;
                }
                tbFre15.Visibility
                    = Visibility.Hidden;
                tbFre15.Text
                    = "";
                // Bar 15 uses column index 14, the last of the fifteen columns this handler reads.
                if( mCurrentCloseColumn == 15 )
                {
                    mouse_pos
                        = e.GetPosition( pb15 );
                    col_width
                        = grdTab5TrgParts
                          .ColumnDefinitions[14]
                          .ActualWidth;
                }
            }
            // The close button is hidden when the pointer exits within 5 units of the left or
            // right edge, or outside a vertical band from just above 0 to 48. Example: with a
            // column width of 200, an exit at X = 197 passes 197 > 195 and hides the button. An
            // exit at X = 100, Y = 20 fails every test and leaves the button visible.
            if( mouse_pos.X <= 5.0d
                      || mouse_pos.X > col_width - 5.0d
                      || mouse_pos.Y <= 0
                      || mouse_pos.Y > 48.0d )
            {
                btnClose.Visibility
                    = Visibility.Hidden;
            }
        }
        #endregion

        #region Splitter/Closing Events

        /// <summary>
        /// Runs on left-button release over a bar. It acts only on the close column, where it
        /// prepares the size limits, runs the CreateVolume dialog and creates the partition if the
        /// user confirms.
        /// </summary>
        private void ProgressBar_MouseLeftButtonUp(
            object sender,
            MouseButtonEventArgs e
        )
        {
            // GetCell maps the grid-relative click point to a column index and can set
            // clickToRight through the ref argument. This method does not read that flag
            // afterwards.
            bool clickToRight = false;
            int columnClicked = GetCell(
                e.GetPosition( grdTab5TrgParts ),
                ref clickToRight
            );
            // Clicks on any column other than mCurrentCloseColumn are ignored, and in that case no
            // adorner is shown.
            if( columnClicked != ( int ) mCurrentCloseColumn )
                return;
            // The adorner stays up while the modal dialog runs and is removed at the end of this
            // method.
            ShowAdorner();
            ulong availableSpace = 0;
            // When the close column is 0, the whole device capacity is offered.
            if( mCurrentCloseColumn == 0 )
            {
                availableSpace = mDeviceCapacity;
            }
            else
            {
                // This is an exact floating-point comparison. A column that takes up all the
                // display pixels is given the full device capacity instead of a computed share, so
                // no rounding can make it short.
                if( grdTab5TrgParts
                   .ColumnDefinitions[columnClicked]
                   .ActualWidth
                        == mAvailDisplayPixels )
                {
                    availableSpace = mDeviceCapacity;
                }
                else
                {
                    // Otherwise the column's share of the pixels is scaled to the displayable
                    // capacity and truncated to a whole number by the ulong cast. Example: a width
                    // of 200 out of 800 pixels with 1000 units of capacity gives 0.25 * 1000 =
                    // 250.
                    availableSpace
                        = ( ulong ) ( grdTab5TrgParts
                           .ColumnDefinitions[columnClicked]
                           .ActualWidth
                                     / mAvailDisplayPixels
                                     * mAvailDisplayCapacity );
                }
            }

            // The lower size limit comes from the first entry of the lookup row for the clicked
            // column. It may be raised further below.
            ulong minAvailableSpace
                = mMinPartSizeLookup[columnClicked, 0];

            // These defaults apply to columns beyond the original partition count: a new-volume
            // label, the full available space as the starting size, and no maintenance flag.
            string volumeLabel = AppStrings.CreateVol_NewVolume;
            ulong initialSize = availableSpace;
            bool isMaintenancePartition = false;

            // Columns that existed in the original layout take their label and maintenance flag
            // from the saved partition list, indexed by the same zero-based column number.
            if( columnClicked < mPartCountOrig )
            {
                volumeLabel
                    = mTargetPartitionsOrig[columnClicked]
                      .VolumeLabel;
                isMaintenancePartition
                    = mTargetPartitionsOrig[columnClicked]
                      .Maintenance;
                // A maintenance partition starts at its original length, whatever width its column
                // shows.
                if( isMaintenancePartition )
                {
                    initialSize
                        = mTargetPartitionsOrig[columnClicked]
                          .PartitionLength;
                }
                else
                {
                    // A static-size partition starts at the size its column's width represents,
                    // using the same proportion as above. A partition that is not static keeps the
                    // full available space as its starting size.
                    if( mTargetPartitionsOrig[columnClicked]
                              .StaticSize )
                    {
                        initialSize
                            = ( ulong ) ( grdTab5TrgParts
                             .ColumnDefinitions[columnClicked]
                             .ActualWidth
                                          / mAvailDisplayPixels
                                          * mAvailDisplayCapacity );
                        // The proportional size is capped at the partition's original length.
                        // Example: if the column works out to 300 but the original length is 256,
                        // the dialog starts at 256.
                        if( initialSize
                            > mTargetPartitionsOrig[
                                columnClicked]
                              .PartitionLength )
                        {
                            initialSize
                                = mTargetPartitionsOrig[
                                        columnClicked]
                                  .PartitionLength;
                        }
                    }
                }
            }

            // Ordinary volumes are never offered a minimum below mMinimumVolumeSize. Maintenance
            // partitions keep the lookup value even when it is smaller.
            if( minAvailableSpace < mMinimumVolumeSize
                      && !isMaintenancePartition )
                minAvailableSpace = mMinimumVolumeSize;

            // The dialog receives the clicked bar, the available, initial and minimum sizes, and
            // the label. The last two flags report whether the column index equals mMaxPartitions
            // and whether the one-based column number equals mClosedPartitionNumber.
            Dialogs.CreateVolume dlg
                = new Dialogs.CreateVolume(
                      sender as ProgressBar,
                      availableSpace,
                      initialSize,
                      minAvailableSpace,
                      volumeLabel,
                      isMaintenancePartition,
                      columnClicked == mMaxPartitions,
                      columnClicked + 1
                          == mClosedPartitionNumber
                  )
                {
                    Owner = mMainWin
                };
            // ShowDialog blocks until the modal dialog closes. The owner window is set so the
            // dialog stays tied to the main window.
            bool? dlgResult = dlg.ShowDialog();

            // Only a true result creates the partition. Both false and null (closed without a
            // result) leave the layout unchanged.
            if( dlgResult != null && dlgResult == true )
            {
                // The size and label come from the dialog's own getters, so any values the user
                // edited are the ones used.
                CreateNewPartition(
                    dlg.GetVolumeSize(),
                    dlg.GetVolumeLabel()
                );
            }

            // The adorner is removed on both the confirm and the cancel path.
            HideAdorner();
        }

        /// <summary>
        /// On button-down over a splitter, the used rectangles are revealed for bar 1 up to bar
        /// mCurrentCloseColumn, so the used amounts can be seen while resizing.
        /// </summary>
        private void ProgressSplitter_LeftButtonDown(
            object sender,
            MouseEventArgs e
        )
        {
            // A negative close column shows nothing. Any other value at least reveals the first
            // rectangle.
            if( mCurrentCloseColumn < 0 )
                return;
            // Rectangle 1 is shown even when mCurrentCloseColumn is 0.
            rectUsed1.Visibility
                = Visibility.Visible;
            // The combined test only passes at 2 or above, so a value of 1 reveals rectangle 1
            // alone. Each level of nesting adds the next rectangle. For example, a value of 4
            // reveals rectangles 1 to 4 and stops at the test for 5.
            if( mCurrentCloseColumn >= 1
                      && mCurrentCloseColumn >= 2 )
            {
                rectUsed2.Visibility
                    = Visibility.Visible;
                if( mCurrentCloseColumn >= 3 )
                {
                    rectUsed3.Visibility
                        = Visibility.Visible;
                    if( mCurrentCloseColumn >= 4 )
                    {
                        rectUsed4.Visibility
                            = Visibility.Visible;
                        if( mCurrentCloseColumn >= 5 )
                        {
                            rectUsed5.Visibility
                                = Visibility.Visible;
                            if( mCurrentCloseColumn >= 6 )
                            {
                                rectUsed6.Visibility
                                    = Visibility.Visible;
                                if( mCurrentCloseColumn >= 7 )
                                {
                                    rectUsed7.Visibility
                                        = Visibility.Visible;
                                    if( mCurrentCloseColumn >= 8 )
                                    {
                                        rectUsed8.Visibility
                                            = Visibility.Visible;
                                        if( mCurrentCloseColumn >= 9 )
                                        {
                                            rectUsed9.Visibility
                                                = Visibility.Visible;
                                            if( mCurrentCloseColumn >= 10 )
                                            {
                                                rectUsed10.Visibility
                                                    = Visibility.Visible;
                                                if( mCurrentCloseColumn >= 11 )
                                                {
                                                    rectUsed11.Visibility
                                                        = Visibility.Visible;
                                                    if( mCurrentCloseColumn >= 12 )
                                                    {
                                                        rectUsed12.Visibility
                                                            = Visibility.Visible;
                                                        if( mCurrentCloseColumn >= 13 )
                                                        {
                                                            rectUsed13.Visibility
                                                                = Visibility.Visible;
                                                            if( mCurrentCloseColumn >= 14 )
                                                            {
                                                                rectUsed14.Visibility
                                                                    = Visibility.Visible;
                                                                // The innermost level reveals rectangle 15 only when
                                                                // mCurrentCloseColumn is 15 or more.
                                                                if( mCurrentCloseColumn >= 15 )
                                                                {
                                                                    rectUsed15.Visibility
                                                                        = Visibility.Visible;
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// On button-up, all fifteen used rectangles are hidden, whether or not button-down had
        /// shown them.
        /// </summary>
        private void ProgressSplitter_LeftButtonUp(
            object sender,
            MouseEventArgs e
        )
        {
            rectUsed1.Visibility
                = Visibility.Hidden;
            rectUsed2.Visibility
                = Visibility.Hidden;
            rectUsed3.Visibility
                = Visibility.Hidden;
            rectUsed4.Visibility
                = Visibility.Hidden;
            rectUsed5.Visibility
                = Visibility.Hidden;
            rectUsed6.Visibility
                = Visibility.Hidden;
            rectUsed7.Visibility
                = Visibility.Hidden;
            rectUsed8.Visibility
                = Visibility.Hidden;
            rectUsed9.Visibility
                = Visibility.Hidden;
            rectUsed10.Visibility
                = Visibility.Hidden;
            rectUsed11.Visibility
                = Visibility.Hidden;
            rectUsed12.Visibility
                = Visibility.Hidden;
            rectUsed13.Visibility
                = Visibility.Hidden;
            rectUsed14.Visibility
                = Visibility.Hidden;
            rectUsed15.Visibility
                = Visibility.Hidden;
        }
        #endregion
    }
}
