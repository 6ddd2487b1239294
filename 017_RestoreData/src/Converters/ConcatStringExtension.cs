/*
 * A binding converter that puts the bound value, turned to text with Convert.ToString, in place of
 * each "%s" in the converter parameter; for example, parameter "Size: %s" with value 5 gives
 * "Size: 5".
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace RestoreData.Converters
{
    public class ConcatStringExtension : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string passed_value = System.Convert.ToString(value);
            
            return ((parameter as string).Replace("%s", passed_value));
        }

        public object ConvertBack(object value, Type targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
