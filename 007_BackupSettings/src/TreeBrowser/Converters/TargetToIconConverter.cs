/*
 * Chooses the image for a backup target by testing its flags in a fixed order and returning a pack
 * URI string for the first match. Selected targets get the "chk" variant of each image, and
 * unselected targets get the plain one. Source, SD and flash devices win over the connection test,
 * so a disconnected flash drive still shows the flash image. Any other disconnected device shows
 * the disconnect image before its USB or network type is considered. A connected device labelled
 * "Locked" also shows the disconnect image, and a device with none of these flags falls back to
 * the plain drive image.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;

namespace BackupSettings.TreeBrowser.Converters
{
    [ValueConversion(typeof(string), typeof(ImageSource))]
    public class TargetToIconConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var target_value = value as BackupSettings.Model.BackupTargets;
            string tmp = null;

            // Both branches test the same flags in the same order, so a new device kind needs an
            // image in each branch, placed at the same position.
            if (target_value.IsTargetSelected)
            {
                if (target_value.IsSourceDevice)
                {
                    tmp = "pack://application:,,,/AppImages;component/Images/HDD-src-chk.png";
                }
                else if (target_value.IsSdDevice)
                {
                    tmp = "pack://application:,,,/AppImages;component/Images/HDD-SD-chk-small.png";
                }
                else if (target_value.IsFlashDrive)
                {
                    tmp = "pack://application:,,,/AppImages;component/Images/HDD-flash-chk.png";
                }
                else if (!target_value.IsConnected)
                {
                    tmp = "pack://application:,,,/AppImages;component/Images/HDD-disconnect-chk.png";
                }
                else if (target_value.IsUsbDevice)
                {
                    tmp = "pack://application:,,,/AppImages;component/Images/HDD-chk2.png";
                }
                else if (target_value.IsMappedNetworkDevice)
                {
                    tmp = "pack://application:,,,/AppImages;component/Images/Network-map-chk.png";
                }
                else if (target_value.IsNetworkDevice)
                {
                    tmp = "pack://application:,,,/AppImages;component/Images/Network-large-chk.png";
                }
                else if (target_value.VolumeLabel == "Locked")
                {
                    tmp = "pack://application:,,,/AppImages;component/Images/HDD-disconnect-chk.png";
                }
                else
                {
                    tmp = "pack://application:,,,/AppImages;component/Images/HDD-brw-chk.png";
                }
            }
            else
            {
                if (target_value.IsSourceDevice)
                {
                    tmp = "pack://application:,,,/AppImages;component/Images/HDD-src.png";
                }
                else if (target_value.IsSdDevice)
                {
                    tmp = "pack://application:,,,/AppImages;component/Images/HDD-SD-small.png";
                }
                else if (target_value.IsFlashDrive)
                {
                    tmp = "pack://application:,,,/AppImages;component/Images/HDD-flash.png";
                }
                else if (!target_value.IsConnected)
                {
                    tmp = "pack://application:,,,/AppImages;component/Images/HDD-disconnect.png";
                }
                else if (target_value.IsUsbDevice)
                {
                    tmp = "pack://application:,,,/AppImages;component/Images/HDD-small.png";
                }
                else if (target_value.IsMappedNetworkDevice)
                {
                    tmp = "pack://application:,,,/AppImages;component/Images/Network-map.png";
                }
                else if (target_value.IsNetworkDevice)
                {
                    tmp = "pack://application:,,,/AppImages;component/Images/Network-large.png";
                }
                else if (target_value.VolumeLabel == "Locked")
                {
                    tmp = "pack://application:,,,/AppImages;component/Images/HDD-disconnect.png";
                }
                else
                {
                    tmp = "pack://application:,,,/AppImages;component/Images/HDD.png";
                }
            }

            // The result is a URI string, not an ImageSource; the binding target turns it into an
            // image.
            return tmp;
        }

        public object ConvertBack(object value, Type targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
