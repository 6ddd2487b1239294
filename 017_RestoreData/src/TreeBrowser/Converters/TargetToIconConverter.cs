/*
 * Chooses the pack URI of a drive image for a backup target and returns it as a string for the
 * binding to turn into an image. Selected targets get the checked ("-chk") variant and unselected
 * ones the plain variant. Both branches test the target's properties in the same order: source
 * device, SD card, flash drive, disconnected, USB, mapped network, network, the "Locked" volume
 * label, and finally a default drive image.
 */
using System;
using System.Globalization;
using System.Windows.Data;

using BackupSettings.Model;

namespace RestoreData.TreeBrowser.Converters
{

    [ValueConversion(typeof(string), typeof(System.Windows.Media.ImageSource))]
    public class TargetToIconConverter : IValueConverter
    {

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The value must be a BackupTargets; anything else, null included, leaves target null
            // and the first property read throws.
            BackupTargets target = value as BackupTargets;

            // The test order decides ties: a disconnected flash drive shows the flash image
            // because IsFlashDrive is tested before IsConnected.
            if (target.IsTargetSelected)
            {
                if (target.IsSourceDevice)
                {
                    return "pack://application:,,,/AppImages;component/Images/HDD-src-chk.png";
                }
                else if (target.IsSdDevice)
                {
                    return "pack://application:,,,/AppImages;component/Images/HDD-SD-chk-small.png";
                }
                else if (target.IsFlashDrive)
                {
                    return "pack://application:,,,/AppImages;component/Images/HDD-flash-chk.png";
                }
                else if (target.IsConnected == false)
                {
                    return "pack://application:,,,/AppImages;component/Images/HDD-disconnect-chk.png";
                }
                else if (target.IsUsbDevice)
                {
                    return "pack://application:,,,/AppImages;component/Images/HDD-chk2.png";
                }
                else if (target.IsMappedNetworkDevice)
                {
                    return "pack://application:,,,/AppImages;component/Images/Network-map-chk.png";
                }
                else if (target.IsNetworkDevice)
                {
                    return "pack://application:,,,/AppImages;component/Images/Network-large-chk.png";
                }
                else if (target.VolumeLabel == "Locked")
                {
                    return "pack://application:,,,/AppImages;component/Images/HDD-disconnect-chk.png";
                }
                else
                {
                    return "pack://application:,,,/AppImages;component/Images/HDD-brw-chk.png";
                }
            }
            else
            {
                // Same test order as the selected branch, so a target keeps its kind of image when
                // only its selection changes; here USB drives use the small HDD image.
                if (target.IsSourceDevice)
                {
                    return "pack://application:,,,/AppImages;component/Images/HDD-src.png";
                }
                else if (target.IsSdDevice)
                {
                    return "pack://application:,,,/AppImages;component/Images/HDD-SD-small.png";
                }
                else if (target.IsFlashDrive)
                {
                    return "pack://application:,,,/AppImages;component/Images/HDD-flash.png";
                }
                else if (target.IsConnected == false)
                {
                    return "pack://application:,,,/AppImages;component/Images/HDD-disconnect.png";
                }
                else if (target.IsUsbDevice)
                {
                    return "pack://application:,,,/AppImages;component/Images/HDD-small.png";
                }
                else if (target.IsMappedNetworkDevice)
                {
                    return "pack://application:,,,/AppImages;component/Images/Network-map.png";
                }
                else if (target.IsNetworkDevice)
                {
                    return "pack://application:,,,/AppImages;component/Images/Network-large.png";
                }
                else if (target.VolumeLabel == "Locked")
                {
                    return "pack://application:,,,/AppImages;component/Images/HDD-disconnect.png";
                }
                else
                {
                    return "pack://application:,,,/AppImages;component/Images/HDD.png";
                }
            }
        }

        public object ConvertBack(object value, Type targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

    }

}
