/*
 * Two one-way binding converters that build product-specific display text. ProductStringSubstitute
 * replaces each "@" in the bound string with the transfer or backup word, chosen by the
 * cloning-software flag of the main window's backup configuration. RetrieveVersion ignores its
 * input and returns the product name, a version label and the entry assembly's version, adding a
 * trial line when the software runs as a trial.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Windows.Data;

using RestoreData.Resources;
using Shared;
using BackupUtilities;


namespace RestoreData.Converters
{
    class ProductStringSubstitute : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any parameter other than "L", including "l", keeps the word's original casing; a
            // parameter that is not a string makes the call throw.
            if ((parameter as string).Equals("L"))
            {
                return ((value as string).Replace("@", MainWindow.Instance.mBackupConfig.ConfigCloningSoftware ? AppStrings.App_Transfer.ToLower() : AppStrings.App_Backup.ToLower()));
            }
            else
            {
                return ((value as string).Replace("@", MainWindow.Instance.mBackupConfig.ConfigCloningSoftware ? AppStrings.App_Transfer : AppStrings.App_Backup));
            }

        }

        public object ConvertBack(object value, Type targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
    public class RetrieveVersion : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!SoftwareTrial.IsTrial)
            {
                return (SkinSettingsAccess.ProductName + " " + AppStrings.App_Version + ": " + Assembly.GetEntryAssembly().GetName().Version.ToString() + "         ");
            }
            else
            {
                // The trial line is the tooltip header with its "@" replaced by the remaining
                // days, placed on a new line after the padded version text.
                return (SkinSettingsAccess.ProductName + " " + AppStrings.App_Version + ": " + Assembly.GetEntryAssembly().GetName().Version.ToString() + "         " + "\r\n" + AppStrings.Trial_Tooltip_Header.Replace("@", SoftwareTrial.TrialDaysRemaining.ToString()));
            }
        }

        public object ConvertBack(object value, Type targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
