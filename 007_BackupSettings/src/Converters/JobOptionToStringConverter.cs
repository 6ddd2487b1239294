/*
 * Turns a backup job into a short type label when the parameter is "0". A null or non-job value,
 * or any other parameter, yields "No".
 */
using System;
using System.Windows.Data;
using BackupSettings.Model;
using BackupSettings.Resources;


namespace BackupSettings.Converters
{
    [ValueConversion(typeof(Model.BackupJobs), typeof(string))]
    public class JobOptionToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string strReturnType = "No";

            BackupJobs backupJob = value as BackupJobs;
            if (backupJob != null)
            {
                // The parameter must be non-null whenever the value is a job, because ToString is
                // called on it without a check.
                switch (parameter.ToString())
                {
                    case "0":
                        // Flags are tested in the order VHD system, system, then cloud, so a job
                        // flagged as both VHD system and system reads "VHD".
                        if (backupJob.IsVhdSystemBackup) return "VHD";
                        if (backupJob.IsSystemBackup) return AppStrings.App_System;
                        if (backupJob.IsCloudBackup) return "Cloud";
                        return AppStrings.App_Data;
                }
            }

            return strReturnType;
        }

        public object ConvertBack(object value, Type targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
