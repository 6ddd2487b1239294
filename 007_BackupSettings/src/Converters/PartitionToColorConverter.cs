/*
 * Sets a progress bar's foreground colour as a side effect of binding. The bound value is the
 * ProgressBar itself, the parameter picks a colour key, and the colour text comes from the skin
 * resource map.
 */
using System;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace BackupSettings.Converters
{
    [ValueConversion(typeof(string), typeof(string))]
    public class PartitionToColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            ProgressBar pb = value as ProgressBar;
            if (pb != null)
            {
                var colorThemeType = String.Empty;
                var parmeterEnum = (string)parameter;

                // "2" selects the format colour, "3" the transfer colour, and "1", null or any
                // other string the partition colour. Each key has a Windows 8 variant, chosen by
                // OSVersionInfo.IsWin8. A non-string parameter fails the cast.
                switch (parmeterEnum)
                {
                    case "2":
                        colorThemeType = OSVersionInfo.IsWin8 ? global::Shared.SkinSettingsAccess.resourceMap["ColorFormatProgressWin8"] : global::Shared.SkinSettingsAccess.resourceMap["ColorFormatProgress"];
                        break;
                    case "3":
                        colorThemeType = OSVersionInfo.IsWin8 ? global::Shared.SkinSettingsAccess.resourceMap["ColorProgressTransferWin8"] : global::Shared.SkinSettingsAccess.resourceMap["ColorProgressTransfer"];
                        break;
                    case "1":
                    default:
                        colorThemeType = OSVersionInfo.IsWin8 ? global::Shared.SkinSettingsAccess.resourceMap["ColorPartitionProgressWin8"] : global::Shared.SkinSettingsAccess.resourceMap["ColorPartitionProgress"];
                        break;
                }

                // BrushConverter parses the resource text as a colour name or hex value, and the
                // method then returns null. A value that is not a ProgressBar gets an empty string
                // and no colour change.
                pb.Foreground =  (Brush)new BrushConverter().ConvertFromString(colorThemeType);
                return null;
            }
            return string.Empty;
        }

        public object ConvertBack(object value, Type targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
