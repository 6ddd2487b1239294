/*
 * Builds trial and activation tooltip text chosen purely by the converter parameter. The bound
 * value is ignored, so the text only changes when the binding is re-evaluated. The trial state and
 * the professional-software flag in the global backup config decide which strings are used.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using BackupSettings.Resources;
using BackupUtilities;


namespace BackupSettings.Converters
{
    public class FormatStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            switch (parameter as string)
            {
                case "TooltipHeader":
                    // In trial mode each "@" in the header is replaced by the days remaining, so
                    // with 12 days left the text contains "12".
                    if (!SoftwareTrial.IsTrial)
                        return AppStrings.Activate_Tooltip_Header;
                    else
                        return AppStrings.Trial_Tooltip_Header.Replace("@", SoftwareTrial.TrialDaysRemaining.ToString());
                case "TooltipContent":
                    // Items are joined with CRLF plus " - ", giving a heading, a blank line, then
                    // a dashed list. The professional list has five items and the other has six,
                    // and neither depends on the trial state.
                    if (BackupConfig.Instance.ConfigProfessionalSoftware)
                        return AppStrings.Activate_Tooltip_Header + "\r\n\r\n - " +
                               AppStrings.Activate_Tooltip_Line7 + "\r\n - " +
                               AppStrings.Activate_Tooltip_Line6 + "\r\n - " +
                               AppStrings.Activate_Tooltip_Line3 + "\r\n - " +
                               AppStrings.Trial_Tooltip_Line6 + "\r\n - " +
                               AppStrings.Activate_Tooltip_Line4;
                    else
                        return AppStrings.Trial_Tooltip_Line1 + "\r\n\r\n - " +
                               AppStrings.Activate_Tooltip_Line2 + "\r\n - " +
                               AppStrings.Activate_Tooltip_Line5 + "\r\n - " +
                               AppStrings.Trial_Tooltip_Line2 + "\r\n - " +
                               AppStrings.Trial_Tooltip_Line3 + "\r\n - " +
                               AppStrings.Trial_Tooltip_Line4 + "\r\n - " +
                               AppStrings.Trial_Tooltip_Line6;

                case "TrialUnAvailOptions":
                    return "(" + AppStrings.Trial_UnavailOptions + ")";

                // An unknown or null parameter yields an empty string.
                default:
                    return string.Empty;
            }
        }

        public object ConvertBack(object value, Type targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
