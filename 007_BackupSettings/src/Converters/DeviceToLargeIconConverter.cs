/*
 * Chooses the large icon for a device as a pack URI string by testing device flags in a fixed
 * priority order, where the first match wins. The converter parameter matters only for a plain
 * disk that matched no flag. Conversion is one-way only.
 */
using System;
using System.Windows.Data;


namespace BackupSettings.Converters
{
    [ValueConversion(typeof(string), typeof(System.Windows.Media.ImageSource))]
    public class DeviceToLargeIconConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var device = value as Model.Devices;
            string style = parameter as string;

            // Unlike the small-icon converter, a null or non-Devices value yields null, so no
            // image is shown.
            if (device == null)
                return null;

            // Source devices are tested first, so a source that is also SD or removable still
            // shows the source image, or the VHD image when it is a VHD.
            if (device.DeviceSource)                        // Source [pc]
                return device.IsVhdDevice ? "pack://application:,,,/AppImages;component/Images/HDD-vhd-large.png" : "pack://application:,,,/AppImages;component/Images/HDD-source.png";

            if (device.IsSdDevice)                          // SecureDevice [shield]
                return "pack://application:,,,/AppImages;component/Images/HDD-SD-large.png";

            if (device.IsRemovableMedia)                    // Flash [HDD flash]
                return "pack://application:,,,/AppImages;component/Images/HDD-flash-large.png";

            if (device.IsNetworkDevice)                     // NetworkDevice [network PC]
                return "pack://application:,,,/AppImages;component/Images/Network-large.png";

            if (device.IsVhdDevice)                         // VHD device
                return "pack://application:,,,/AppImages;component/Images/HDD-vhd-large.png";

            // A parameter of "1" swaps the plain disk image for the external drive image; any
            // other value, including null, keeps the default.
            if (style == "1")
                return "pack://application:,,,/AppImages;component/Images/ExtDrive2.png";

            return "pack://application:,,,/AppImages;component/Images/HDD-large.png";           // Disk [HDD]
        }

        public object ConvertBack(object value, Type targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
