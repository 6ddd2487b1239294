/*
 * Formats a size in bytes as text: values below 1024 show in bytes, larger ones in whole kilobytes
 * by integer division, so 1536 gives "1 KB" and 2,500,000 gives "2,441 KB".
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace RestoreData.TreeBrowser.Converters
{
    [ValueConversion(typeof(long), typeof(long))]
    public class TruncateFilesizeConverter : IValueConverter
    {

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if ((long?)value < 1024)
            {
                return (value.ToString() + " B");
            }
            else
            {
                // The value must box a long, and "n0" takes its group separators from the current
                // thread culture, not from the culture argument.
                return (((long?)value / 1024).Value.ToString("n0") + " KB");
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException("Cannot convert back");
        }
    }
}
