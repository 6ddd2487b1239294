using System;
using System.Windows.Data;
using System.Reflection;
using BackupUtilities;
using BackupSettings.Resources;
using Shared;


namespace BackupSettings.Converters
{
    public class RetrieveVersion : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var copyRight = ((AssemblyCopyrightAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyCopyrightAttribute), false)).Copyright;

            if (!SoftwareTrial.IsTrial)
            {
                return SkinSettingsAccess.ProductName + "\r\n" +
                       AppStrings.App_Version + ": " + Assembly.GetEntryAssembly().GetName().Version + "\r\n\r\n" +
                       copyRight;
            }
            else
            {
                var trialMessage = AppStrings.Trial_Tooltip_Header.Replace("@", SoftwareTrial.TrialDaysRemaining.ToString());
                return SkinSettingsAccess.ProductName + "\r\n" +
                       AppStrings.App_Version + ": " + Assembly.GetEntryAssembly().GetName().Version + "\r\n" +
                       trialMessage + "\r\n\r\n" + copyRight;
            }                                                     
        }

        public object ConvertBack(object value, Type targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
