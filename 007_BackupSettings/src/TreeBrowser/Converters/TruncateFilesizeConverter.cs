/*
 * Formats a byte count for display: below 1024 as bytes, otherwise as whole kilobytes with digit
 * grouping.
 */
using System;
using System.Windows.Data;

namespace BackupSettings.TreeBrowser.Converters
{
    [ValueConversion(typeof(long), typeof(long))]
    public class TruncateFilesizeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            long? kb = 1024;
            if ((long?)value < kb)
            {
                return value.ToString() + " B";
            }

            // Integer division drops the remainder, so 1536 shows as "1 KB" and 1048576 as "1,024
            // KB" under a culture that groups with commas.
            long? kilobytes = (long?)value / 1024;
            return kilobytes.Value.ToString("n0") + " KB"; 
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new System.NotSupportedException("Cannot convert back");
        }
    }
}
