/*
 * Builds a Point from a start or end gradient entry in the skin resource map. The converter
 * parameter picks the entry, and the bound value is ignored. Each entry is cleaned of braces,
 * letters and '=' and then split at the comma into X and Y, parsed with invariant culture.
 */
using System;
using System.Windows;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Windows.Data;


namespace SharedGlobal
{
    [ValueConversion(typeof(string), typeof(string))]
    public class GradientToPoint : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            switch ((string)parameter)
            {
                // Any parameter other than "PointMainGradientEnd", including null, reads the start
                // entry.
                case "PointMainGradientStart":
                default:
                    // For example, "{X=0.5,Y=1}" becomes "0.5,1", which gives Point(0.5, 1). An
                    // entry without a comma makes index 1 throw.
                    return new Point(System.Convert.ToDouble((Regex.Replace(Shared.SkinSettingsAccess.resourceMap["PointMainGradientStart"], "[\\{\\}a-zA-Z=]", "")).Split(',')[0], CultureInfo.InvariantCulture),
                        System.Convert.ToDouble((Regex.Replace(Shared.SkinSettingsAccess.resourceMap["PointMainGradientStart"], "[\\{\\}a-zA-Z=]", "")).Split(',')[1], CultureInfo.InvariantCulture));
                case "PointMainGradientEnd":
                    // Same parsing as the start entry, applied to "PointMainGradientEnd".
                    return new Point(System.Convert.ToDouble((Regex.Replace(Shared.SkinSettingsAccess.resourceMap["PointMainGradientEnd"], "[\\{\\}a-zA-Z=]", "")).Split(',')[0], CultureInfo.InvariantCulture),
                        System.Convert.ToDouble((Regex.Replace(Shared.SkinSettingsAccess.resourceMap["PointMainGradientEnd"], "[\\{\\}a-zA-Z=]", "")).Split(',')[1], CultureInfo.InvariantCulture));
            }
        }

        public object ConvertBack(object value, Type targetTypes, object parameter, CultureInfo culture)
        {
            // One-way only: converting back always throws.
            throw new NotSupportedException();
        }
    }
}
