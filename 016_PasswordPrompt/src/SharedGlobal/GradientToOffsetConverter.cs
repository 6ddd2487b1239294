/*
 * Returns a gradient offset as a double, read from the skin resource map. The converter parameter
 * names the entry: five known names each read their own entry, and any other parameter reads
 * "PointMainGradientOffset1". The bound value is never used, and the converter works one way only.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace SharedGlobal
{
    [ValueConversion(typeof(string), typeof(string))]
    public class GradientToOffsetConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double result = 0;
            string resourceName = (string)parameter;
            switch (resourceName)
            {
                case "PointMainGradientOffset1":
                case "PointMainGradientOffset2":
                case "PointMainGradientOffset3":
                case "PointMainGradientOffset4":
                case "PointMainGradientOffset5":
                    // Invariant culture, so an entry such as "0.5" parses the same under any
                    // locale.
                    result = System.Convert.ToDouble(Shared.SkinSettingsAccess.resourceMap[resourceName], CultureInfo.InvariantCulture);
                    break;
                default:
                    // A null parameter also lands here, because a string switch on null takes the
                    // default branch.
                    result = System.Convert.ToDouble(Shared.SkinSettingsAccess.resourceMap["PointMainGradientOffset1"], CultureInfo.InvariantCulture);
                    break;
            }

            return (result);
        }

        public object ConvertBack(object value, Type targetTypes, object parameter, CultureInfo culture)
        {
            // One-way only: converting back always throws.
            throw new NotSupportedException();
        }
    }
}
