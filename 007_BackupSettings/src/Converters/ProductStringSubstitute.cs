/*
 * Replaces each "@" in the bound string with the transfer word when the config marks cloning
 * software, and with the backup word otherwise.
 */
using System;
using System.Windows.Data;


namespace BackupSettings.Converters
{
    class ProductStringSubstitute : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The parameter "L" lowercases that word. A null parameter or a non-string value
            // throws, so both must be strings.
            if ((parameter as string).Equals("L"))      // lowercase
                return (value as string).Replace("@", MainWindow.mBackupConfig.ConfigCloningSoftware ? Resources.AppStrings.App_Transfer.ToLower() : Resources.AppStrings.App_Backup.ToLower());
            else
                return (value as string).Replace("@", MainWindow.mBackupConfig.ConfigCloningSoftware ? Resources.AppStrings.App_Transfer : Resources.AppStrings.App_Backup);
        }

        public object ConvertBack(object value, Type targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
