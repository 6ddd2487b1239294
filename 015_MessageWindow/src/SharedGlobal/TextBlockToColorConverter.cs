/*
 * Returns the theme's ColorSecondaryText brush for every binding, whatever value is bound.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Data;
using System.Windows.Media;

namespace SharedGlobal
{
    [ValueConversion(typeof(string), typeof(string))]
    public class TextBlockToColorConverter : IValueConverter
    {
        [SuppressMessage("Stye", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string str = string.Empty;
            // A parameter that is neither a string nor null makes this cast throw
            // InvalidCastException.
            string str_param = (string)parameter;

            // BrushConverter turns the stored string, such as "#FF336699", into a SolidColorBrush
            // of that color.
            return (Brush)new BrushConverter().ConvertFromString(str = Shared.SkinSettingsAccess.resourceMap["ColorSecondaryText"]);
        }

        public object ConvertBack(object value, Type targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
