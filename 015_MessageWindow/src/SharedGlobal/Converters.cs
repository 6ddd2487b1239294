/*
 * WPF value converters that ignore the bound value and read gradient settings from the shared skin
 * resource map, picking the entry by the converter parameter. One parses a stored number into a
 * double offset. The other parses stored point text into a Point. Both parse with the invariant
 * culture, so a dot is always the decimal mark. Unrecognised parameters fall back to the first
 * offset or the start point.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Data;

namespace SharedGlobal
{
    [ValueConversion(typeof(string), typeof(string))]
    public class GradientToOffsetConverter : IValueConverter
    {
        /// <summary>
        /// The bound value is never read; only the parameter chooses which map entry to parse. A
        /// null parameter casts to null and lands in the default branch, while a non-string
        /// parameter throws on the cast.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double result = 0;
            switch ((string)parameter)
            {
                case "PointMainGradientOffset1":
                    result = System.Convert.ToDouble(Shared.SkinSettingsAccess.resourceMap["PointMainGradientOffset1"], CultureInfo.InvariantCulture);
                    break;
                case "PointMainGradientOffset2":
                    result = System.Convert.ToDouble(Shared.SkinSettingsAccess.resourceMap["PointMainGradientOffset2"], CultureInfo.InvariantCulture);
                    break;
                case "PointMainGradientOffset3":
                    result = System.Convert.ToDouble(Shared.SkinSettingsAccess.resourceMap["PointMainGradientOffset3"], CultureInfo.InvariantCulture);
                    break;
                case "PointMainGradientOffset4":
                    result = System.Convert.ToDouble(Shared.SkinSettingsAccess.resourceMap["PointMainGradientOffset4"], CultureInfo.InvariantCulture);
                    break;
                case "PointMainGradientOffset5":
                    result = System.Convert.ToDouble(Shared.SkinSettingsAccess.resourceMap["PointMainGradientOffset5"], CultureInfo.InvariantCulture);
                    break;
                // Any other parameter falls back to the first offset instead of failing.
                default:
                    result = System.Convert.ToDouble(Shared.SkinSettingsAccess.resourceMap["PointMainGradientOffset1"], CultureInfo.InvariantCulture);
                    break;
            }
            return result;
        }

        /// <summary>
        /// Converting back is unsupported and throws, so this converter only works in one-way
        /// bindings.
        /// </summary>
        public object ConvertBack(object value, Type targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    [ValueConversion(typeof(string), typeof(string))]
    public class GradientToPoint : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            switch ((string)parameter)
            {
                case "PointMainGradientStart":
                    // Braces, letters and equals signs are stripped before splitting on the comma,
                    // so a stored value such as {X=0.5,Y=1} becomes 0.5,1 and yields Point(0.5,
                    // 1).
                    var start = Regex.Replace(Shared.SkinSettingsAccess.resourceMap["PointMainGradientStart"], "[\\{\\}a-zA-Z=]", "").Split(',');
                    return new Point(System.Convert.ToDouble(start[0], CultureInfo.InvariantCulture), System.Convert.ToDouble(start[1], CultureInfo.InvariantCulture));
                case "PointMainGradientEnd":
                    var end = Regex.Replace(Shared.SkinSettingsAccess.resourceMap["PointMainGradientEnd"], "[\\{\\}a-zA-Z=]", "").Split(',');
                    return new Point(System.Convert.ToDouble(end[0], CultureInfo.InvariantCulture), System.Convert.ToDouble(end[1], CultureInfo.InvariantCulture));
                // An unknown parameter reuses the start point.
                default:
                    var stard = Regex.Replace(Shared.SkinSettingsAccess.resourceMap["PointMainGradientStart"], "[\\{\\}a-zA-Z=]", "").Split(',');
                    return new Point(System.Convert.ToDouble(stard[0], CultureInfo.InvariantCulture), System.Convert.ToDouble(stard[1], CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Like the offset converter, converting back is unsupported and throws.
        /// </summary>
        public object ConvertBack(object value, Type targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
