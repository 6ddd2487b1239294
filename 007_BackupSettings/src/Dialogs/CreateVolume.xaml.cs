/*
 * Lets the user size a new volume in a dialog placed above a progress bar. The constructor stores
 * the free space and partition size (both in 512-byte units) and the minimum size (in bytes), then
 * picks a layout. OnInitialized fills the label box, places the window and writes the min, mid and
 * max size captions. The slider is read as a percentage of the partition: slider_ValueChanged
 * shows the matching size and GetVolumeSize returns it, both held at or above the minimum. When no
 * volume can be created, the slider and OK are hidden and Cancel, relabelled OK, is the only way
 * out, giving DialogResult false.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Shared;
using BackupUtilities;

namespace BackupSettings.Dialogs
{
    public partial class CreateVolume
    {
        /// <summary>
        /// Shared by every instance and set as the DataContext, so bindings in the markup read from
        /// the same settings object.
        /// </summary>
        static MainWindowBindingSettings mMwbs = MainWindowBindingSettings.Instance;
        ProgressBar mPb;
        ulong mFreeSpaceSize;
        ulong mPartitionSize;
        ulong mMinSize;
        string mVolumeLabel;
        bool mMaintenance;

        /// <summary>
        /// partSize is scaled by 512 wherever it is shown or compared with minSize, so it is read
        /// here as a count of 512-byte units, like freeSpaceSize, while minSize is in bytes.
        /// </summary>
        public CreateVolume(ProgressBar pb, ulong freeSpaceSize, ulong partSize, ulong minSize, string volLabel, bool maint, bool maxVolReached, bool noExpansionAllowed)
        {
            mPb = pb;
            mFreeSpaceSize = freeSpaceSize;
            mPartitionSize = partSize;
            mMinSize = minSize;
            mVolumeLabel = volLabel;
            mMaintenance = maint;
            InitializeComponent();
            DataContext = mMwbs;
            // The size caption colour comes from the skin's resource map as a colour string,
            // converted to a brush at runtime.
            tbCreateVolumeSize.Foreground = 
                (System.Windows.Media.Brush)(new System.Windows.Media.BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorCreateVolumeSize"]));
            //set up for a maintenance click
            if(mMaintenance)
            {
                slider.Visibility = Visibility.Hidden;
                tbCreateVolumeMin.Visibility = Visibility.Hidden;
                tbCreateVolumeMax.Visibility = Visibility.Hidden;
                tbCreateVolumeMid.Visibility = Visibility.Hidden;
                textVolume.IsEnabled = false;
                tbMaintVol.Visibility = Visibility.Visible;
                // Maintenance needs the whole partition to fit in free space; if it does not, only
                // the centred Cancel button remains and the message explains why.
                if (mPartitionSize > mFreeSpaceSize)
                {
                    btnOK.Visibility = Visibility.Hidden;
                    Grid.SetColumn(btnCancel, 0);
                    Grid.SetColumnSpan(btnCancel, 8);
                    btnCancel.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                    btnCancel.Content = BackupSettings.Resources.AppStrings.Button_OK;
                    tbMaintVol.Text = BackupSettings.Resources.AppStrings.CreateVol_MaintNoFreeSpace;
                }
            }
            //set up for a maximum volume size case
            if (maxVolReached || noExpansionAllowed || mPartitionSize * 512 < minSize )
            {
                slider.Visibility = Visibility.Hidden;
                tbCreateVolumeSize.Visibility = Visibility.Hidden;
                tbCreateVolumeMin.Visibility = Visibility.Hidden;
                tbCreateVolumeMax.Visibility = Visibility.Hidden;
                tbCreateVolumeMid.Visibility = Visibility.Hidden;
                textVolume.Visibility = Visibility.Hidden;
                tbVolumeSize.Visibility = Visibility.Hidden;
                tbVolumeLabel.Visibility = Visibility.Hidden;
                btnOK.Visibility = Visibility.Hidden;
                Grid.SetColumn(btnCancel, 0);
                Grid.SetColumnSpan(btnCancel, 8);
                btnCancel.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                btnCancel.Content = BackupSettings.Resources.AppStrings.Button_OK;
                tbMaxVols.Visibility = Visibility.Visible;
                tbMaxVols.FontSize = 20;
                // Message choice: no-expansion gets its own text in a smaller font;
                // too-small-partition reuses the no-free-space text; otherwise the text set in the
                // markup is kept.
                if (noExpansionAllowed)
                {
                    tbMaxVols.FontSize = 16;
                    tbMaxVols.Text = BackupSettings.Resources.AppStrings.CreateVol_NoExpansion;
                }
                else if( mPartitionSize * 512 < minSize )
                    tbMaxVols.Text = BackupSettings.Resources.AppStrings.CreateVol_MaintNoFreeSpace;
            }
        }
        protected override void
        OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            textVolume.Text = mVolumeLabel;
            textVolume.Focus();
            textVolume.SelectAll();

            // Places the dialog centred horizontally over the progress bar with its bottom edge on
            // the bar's top. PointToScreen gives device pixels, so both coordinates are divided by
            // the DPI scale M11; at 150% a screen X of 300 becomes 200.
            PresentationSource source = PresentationSource.FromVisual(mPb);
            Point zero = mPb.PointToScreen(new Point(0, 0));
            Left = zero.X / source.CompositionTarget.TransformToDevice.M11 + mPb.ActualWidth / 2 - this.Width / 2;
            Top = zero.Y / source.CompositionTarget.TransformToDevice.M11 - this.Height;

            tbCreateVolumeMin.Text = mMinSize.ToFileSize();
            tbCreateVolumeMax.Text = (mPartitionSize * 512).ToFileSize();
            tbCreateVolumeSize.Text = (mPartitionSize * 512).ToFileSize();
            // Midpoint caption between min and max, e.g. 100,000,000 bytes min and 1,000,000 units
            // (512,000,000 bytes) max give 306,000,000 bytes.
            tbCreateVolumeMid.Text = (((mPartitionSize * 512 - mMinSize) / 2) + mMinSize).ToFileSize();

        }
        private void
        btnOK_Click(object sender, RoutedEventArgs e)
        {
            mVolumeLabel = textVolume.ToString();
            DialogResult = true;;
        }
        private void
        btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
        /// <summary>
        /// Result is in 512-byte units: slider 0 gives mMinSize / 512; otherwise a percentage of
        /// the partition, e.g. 50 of 1,000,000 units gives 500,000, but never less than mMinSize / 512.
        /// </summary>
        public ulong
        GetVolumeSize()
        {
            // Slider 0 means the minimum size, returned as 512-byte units to match the partition
            // size.
            if (slider.Value == 0)
                return mMinSize / 512;
            else
                return Math.Max((ulong)((slider.Value / 100) * mPartitionSize), mMinSize / 512);
        }
        public string
        GetVolumeLabel()
        {
            return textVolume.Text.ToString();
        }

        private void slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // ValueChanged can fire while InitializeComponent is still running, before this field
            // is assigned.
            if (tbCreateVolumeSize != null)
            {
                if (slider.Value != 0)
                {
                    // Example: 1,000,000 units at slider 25 gives 250,000 units, shown as
                    // 128,000,000 bytes unless that is below the minimum.
                    ulong size = (UInt64)((double)mPartitionSize * (slider.Value / 100.0f));
                    // The shown size never drops below the minimum, and neither does
                    // GetVolumeSize's result.
                    if (size * 512 > mMinSize)
                        tbCreateVolumeSize.Text = (size * 512).ToFileSize();
                    else
                        tbCreateVolumeSize.Text = mMinSize.ToFileSize();
                }
                else
                    tbCreateVolumeSize.Text = mMinSize.ToFileSize();
            }
        }
    }
}
