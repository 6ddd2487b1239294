/*
 * Two WPF value converters read gradient settings from SkinSettingsAccess.resourceMap, picking the
 * entry by the binding's ConverterParameter and ignoring the bound value.
 * GradientToOffsetConverter parses the chosen entry as a double to use as a gradient stop offset.
 * GradientToPoint strips braces, letters and equals signs from its entry and splits on commas to
 * build a Point. An unrecognised parameter falls back to the first offset or the start point. The
 * map must already hold these string entries when a binding evaluates.
 */
using Shared;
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
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double returnValue = 0;
            // A null parameter goes to the default branch, while a parameter that is not a string
            // makes this cast throw.
            string switcher = (string)parameter;
            switch (switcher)
            {
                case "PointMainGradientOffset1":
                    {
                        // Invariant culture makes a stored "0.5" read as 0.5 even where the user's
                        // locale uses a comma as the decimal separator.
                        returnValue = System.Convert.ToDouble(SkinSettingsAccess.resourceMap["PointMainGradientOffset1"], CultureInfo.InvariantCulture);
                        break;
                    }
                case "PointMainGradientOffset2":
                    {
                        returnValue = System.Convert.ToDouble(SkinSettingsAccess.resourceMap["PointMainGradientOffset2"], CultureInfo.InvariantCulture);
                        break;
                    }
                case "PointMainGradientOffset3":
                    {
                        returnValue = System.Convert.ToDouble(SkinSettingsAccess.resourceMap["PointMainGradientOffset3"], CultureInfo.InvariantCulture);
                        break;
                    }
                case "PointMainGradientOffset4":
                    {
                        returnValue = System.Convert.ToDouble(SkinSettingsAccess.resourceMap["PointMainGradientOffset4"], CultureInfo.InvariantCulture);
                        break;
                    }
                case "PointMainGradientOffset5":
                    {
                        returnValue = System.Convert.ToDouble(SkinSettingsAccess.resourceMap["PointMainGradientOffset5"], CultureInfo.InvariantCulture);
                        break;
                    }
                default:
                    {
                        returnValue = System.Convert.ToDouble(SkinSettingsAccess.resourceMap["PointMainGradientOffset1"], CultureInfo.InvariantCulture);
                        break;
                    }
            }

            return returnValue;
        }

        /// <summary>
        /// Conversion runs only from source to target; calling this throws, so bindings that use
        /// this converter must not write back.
        /// </summary>
        public object ConvertBack(object value, Type targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    [ValueConversion(typeof(string), typeof(string))]
    public class GradientToPoint : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string switcher = (string)parameter;
            switch (switcher)
            {
                case "PointMainGradientStart":
                    // Removing braces, letters and equals signs turns a stored "{X=0.5,Y=1}" into
                    // "0.5,1", which splits into the two coordinates of Point(0.5, 1); minus signs
                    // and decimal points are kept.
                    string[] sourceValueMainGradientStart = Regex.Replace(SkinSettingsAccess.resourceMap["PointMainGradientStart"], "[{}a-zA-Z=]", "").Split(',');
                    return new Point(System.Convert.ToDouble(sourceValueMainGradientStart[0], CultureInfo.InvariantCulture), System.Convert.ToDouble(sourceValueMainGradientStart[1], CultureInfo.InvariantCulture));
                case "PointMainGradientEnd":
                    string[] sourceValueMainGradientEnd = Regex.Replace(SkinSettingsAccess.resourceMap["PointMainGradientEnd"], "[{}a-zA-Z=]", "").Split(',');
                    return new Point(System.Convert.ToDouble(sourceValueMainGradientEnd[0], CultureInfo.InvariantCulture), System.Convert.ToDouble(sourceValueMainGradientEnd[1], CultureInfo.InvariantCulture));
                default:
                    string[] sourceValueDefaultGradientStart = Regex.Replace(SkinSettingsAccess.resourceMap["PointMainGradientStart"], "[{}a-zA-Z=]", "").Split(',');
                    return new Point(System.Convert.ToDouble(sourceValueDefaultGradientStart[0], CultureInfo.InvariantCulture), System.Convert.ToDouble(sourceValueDefaultGradientStart[1], CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// As with the offset converter, this throws, so only one-way bindings can use this
        /// converter.
        /// </summary>
        public object ConvertBack(object value, Type targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

    }
}
