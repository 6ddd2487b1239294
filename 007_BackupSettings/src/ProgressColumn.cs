/*
 * Wraps an existing set of WPF controls (a progress bar, volume, capacity, percent and used-space
 * text blocks, and a used-space rectangle) and places them in one grid column with their text
 * filled in. The constructor only stores the controls and zeroes the used-space values.
 * CreateProgressColumn does the work, and its six-argument overload first stores the used-space
 * values that the four-argument overload then reads from the fields.
 */
using BackupUtilities;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace BackupSettings
{
    public class ProgressColumn
    {
        private ProgressBar mPb;
        private TextBlock mVol;
        private TextBlock mCap;
        private TextBlock mPercent;
        private TextBlock mUsed;
        private Rectangle mRectUsed;
        private ulong mUsedSpaceGrid;
        private ulong mUsedSpaceSize;

        public ProgressColumn(ProgressBar pb, TextBlock tbVol, TextBlock tbCap, TextBlock tbPercent, TextBlock tbUsed, System.Windows.Shapes.Rectangle rectUsed)
        {
            this.mPb = pb;
            this.mVol = tbVol;
            this.mCap = tbCap;
            this.mPercent = tbPercent;
            this.mUsed = tbUsed;
            this.mRectUsed = rectUsed;
            this.mUsedSpaceGrid = 0;
            this.mUsedSpaceSize = 0;
        }

        /// <summary>
        /// The values must be stored before delegating, because the shorter overload reads the
        /// fields, not parameters.
        /// </summary>
        public void CreateProgressColumn(Style pbStyle, string tbVolText, string tbCapText, int column, ulong usedSpaceGrid, ulong usedSpaceSize)
        {
            this.mUsedSpaceGrid = usedSpaceGrid;
            this.mUsedSpaceSize = usedSpaceSize;
            this.CreateProgressColumn(pbStyle, tbVolText, tbCapText, column);
        }

        /// <summary>
        /// Called directly, this uses whatever used-space values were stored earlier, which are
        /// zero after construction.
        /// </summary>
        public void CreateProgressColumn(Style pbStyle, string tbVolText, string tbCapText, int column)
        {
            // A null style leaves the bar's current style in place.
            if (pbStyle != null)
                this.mPb.Style = pbStyle;

            this.mPb.Visibility = Visibility.Visible;
            this.mVol.Visibility = Visibility.Visible;
            this.mCap.Visibility = Visibility.Visible;
            // A zero used size skips both the rectangle and the text, so mUsed keeps its previous
            // text. usedSpaceGrid is taken as the rectangle width in WPF units, unchanged.
            if (this.mRectUsed != null && this.mUsedSpaceSize > 0)
            {
                this.mRectUsed.Width = this.mUsedSpaceGrid;
                this.mUsed.Text = this.mUsedSpaceSize.ToFileSize(1) + " " + Resources.AppStrings.Page2_tbUsedSpace;
            }

            // mPercent is moved to the column, but its visibility is left as it was, and mUsed is
            // not moved.
            Grid.SetColumn(this.mPb, column);
            Grid.SetColumn(this.mPercent, column);
            Grid.SetColumn(this.mVol, column);
            Grid.SetColumn(this.mCap, column);
            this.mVol.Text = tbVolText;
            this.mCap.Text = tbCapText;
        }
    }
}
