/*
 * Picks a small icon for a device row and returns it as a pack URI string into the AppImages
 * assembly. Whether the device is selected chooses between the checked and unchecked image sets.
 * Within each set the device kind is tested in a fixed order. Conversion is one-way only.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using BackupSettings.Model;


namespace BackupSettings.Converters
{
    [ValueConversion(typeof(string), typeof(ImageSource))]
    public class DeviceToIconConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            Devices device = value as Devices;
            // Anything that is not a Devices object, including null, gets the checked plain-disk
            // icon rather than null.
            if (device == null) return "pack://application:,,,/AppImages;component/Images/HDD-chk.png";

            if (device.IsDeviceSelected)
            {
                // Kinds are tested SD, then removable, then VHD, so a selected device flagged as
                // both SD and removable shows the SD image. The unchecked branch keeps the same
                // order.
                if (device.IsSdDevice) return "pack://application:,,,/AppImages;component/Images/HDD-SD-chk-small.png";
                if (device.IsRemovableMedia) return "pack://application:,,,/AppImages;component/Images/HDD-flash-chk.png";
                if (device.IsVhdDevice) return "pack://application:,,,/AppImages;component/Images/HDD-chk-vhd.png";
                return "pack://application:,,,/AppImages;component/Images/HDD-chk.png";
            }
            else
            {
                if (device.IsSdDevice) return "pack://application:,,,/AppImages;component/Images/HDD-SD-small.png";
                if (device.IsRemovableMedia) return "pack://application:,,,/AppImages;component/Images/HDD-flash.png";
                if (device.IsVhdDevice) return "pack://application:,,,/AppImages;component/Images/HDD-small-vhd.png";
                return "pack://application:,,,/AppImages;component/Images/HDD-small.png";
            }
        }

        public object ConvertBack(object value, Type targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
