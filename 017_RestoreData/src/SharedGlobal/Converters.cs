/*
 * WPF value converters that ignore the bound value and read gradient settings from
 * SkinSettingsAccess.resourceMap, choosing the setting by the converter parameter. One returns a
 * gradient offset as a double, and the other returns a gradient start or end Point. Both work one
 * way only, and ConvertBack throws.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

using Shared;
using System.Text.RegularExpressions;

namespace SharedGlobal
{
    [ValueConversion(typeof(string), typeof(string))]
    public class GradientToOffsetConverter : IValueConverter
    {
        public object Convert(object value, Type targetType,
            object parameter, CultureInfo culture)
        {
            double myResults = 0;
            // The parameter is cast to string, so a parameter of another type throws. A null or
            // unknown key falls into the default branch and reads offset 1.
            switch ((string)parameter)
            {
                case "PointMainGradientOffset1":
                default:
                    {
                        // The invariant culture makes a stored "0.25" parse as 0.25 whatever the
                        // user's locale.
                        myResults = System.Convert.ToDouble(SkinSettingsAccess.resourceMap["PointMainGradientOffset1"], CultureInfo.InvariantCulture);
                        break;
                    }
                case "PointMainGradientOffset2":
                    {
                        myResults = System.Convert.ToDouble(SkinSettingsAccess.resourceMap["PointMainGradientOffset2"], CultureInfo.InvariantCulture);
                        break;
                    }
                case "PointMainGradientOffset3":
                    {
                        myResults = System.Convert.ToDouble(SkinSettingsAccess.resourceMap["PointMainGradientOffset3"], CultureInfo.InvariantCulture);
                        break;
                    }
                case "PointMainGradientOffset4":
                    {
                        myResults = System.Convert.ToDouble(SkinSettingsAccess.resourceMap["PointMainGradientOffset4"], CultureInfo.InvariantCulture);
                        break;
                    }
                case "PointMainGradientOffset5":
                    {
                        myResults = System.Convert.ToDouble(SkinSettingsAccess.resourceMap["PointMainGradientOffset5"], CultureInfo.InvariantCulture);
                        break;
                    }
            }
            return myResults;
        }

        public object ConvertBack(object value, Type targetTypes,
            object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    [ValueConversion(typeof(string), typeof(string))]
    public class GradientToPoint : IValueConverter
    {
        public object Convert(object value, Type targetType,
            object parameter, CultureInfo culture)
        {
            // As with the offset converter, a null or unknown parameter falls into the default
            // branch and yields the start point.
            switch ((string)parameter)
            {
                case "PointMainGradientStart":
                default:
                    {
                        // The regex strips braces, letters and '=' but keeps digits, signs, '.'
                        // and ','. For example, "{X=0.5,Y=1}" becomes "0.5,1" and yields
                        // Point(0.5, 1), while a value without a comma makes splitted[1] throw.
                        var splitted = Regex.Replace(SkinSettingsAccess.resourceMap["PointMainGradientStart"], @"[\{\}a-zA-Z=]", "").Split(',');
                        return new Point(System.Convert.ToDouble(splitted[0], CultureInfo.InvariantCulture), System.Convert.ToDouble(splitted[1], CultureInfo.InvariantCulture));
                    }
                case "PointMainGradientEnd":
                    {
                        var splitted = Regex.Replace(SkinSettingsAccess.resourceMap["PointMainGradientEnd"], @"[\{\}a-zA-Z=]", "").Split(',');
                        return new Point(System.Convert.ToDouble(splitted[0], CultureInfo.InvariantCulture), System.Convert.ToDouble(splitted[1], CultureInfo.InvariantCulture));
                    }
            }
        }

        public object ConvertBack(object value, Type targetTypes,
            object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

}
