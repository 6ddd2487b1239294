/*
 * Fills a binding text template: each "%s" in the converter parameter is replaced by the bound
 * value's string form.
 */
using System;
using System.Windows.Data;

namespace BackupOptions.Converters
{
   public class ConcatStringExtension : IValueConverter
   {
      public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
      {
         String valstr = System.Convert.ToString(value);

         // For example, parameter "Size: %s" with value 5 gives "Size: 5". A null value becomes
         // empty text, and a non-string parameter makes the as-cast null, so Replace throws.
         return (parameter as string).Replace("%s", valstr);
      }

      public object ConvertBack(object value, Type targetTypes, object parameter, System.Globalization.CultureInfo culture)
      {
         throw new NotImplementedException();
      }
   }
}
