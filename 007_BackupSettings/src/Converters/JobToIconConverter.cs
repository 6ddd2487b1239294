/*
 * Maps a backup job and a parameter code to an icon pack URI string. Code "0" gives the job-type
 * icon, codes "1" to "4" give a check or uncheck image for one job setting, and any other code
 * gives an application or folder icon. All the work runs inside one try block, so any failure is
 * logged through the main window's log and null is returned.
 */
using System;
using System.Windows;
using System.Windows.Data;
using BackupUtilities;
using BackupSettings.Model;
using System.Windows.Media;


namespace BackupSettings.Converters
{
    [ValueConversion(typeof(string), typeof(ImageSource))]
    public class JobToIconConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                BackupJobs backupJob = value as BackupJobs;
                // A non-job value is turned into an exception so it takes the same logged,
                // null-returning path as other failures; a null parameter does the same through
                // ToString.
                if (backupJob == null)
                    throw new NotImplementedException();

                switch (parameter.ToString())
                {
                    case "0":   // Backup Job Type Icon //
                        if (backupJob.IsVhdSystemBackup) return "pack://application:,,,/AppImages;component/Images/appVhd.png";
                        // Breaking out instead of returning sends non-VHD jobs on to the system,
                        // cloud and folder checks after the switch.
                        break;
                    case "1":   // Job Destination //
                        // Get selected destination Device.SerialNo //
                        var deviceSigMap = (System.Windows.Application.Current.MainWindow as MainWindow).devices.mDeviceSigLookup;
                        // VHD system jobs are keyed by their host and other jobs by their target
                        // signature. The key is looked up in the main window's device signature
                        // map, and the check image shows when that device's IsDisableHost is true.
                        var deviceSerialNo = backupJob.IsVhdSystemBackup ? backupJob.VhdHost : backupJob.TargetSignature;
                        return deviceSigMap[deviceSerialNo].IsDisableHost ? "pack://application:,,,/AppImages;component/Images/JobCheck.png" : "pack://application:,,,/AppImages;component/Images/JobUncheck.png";
                    case "2":
                        return backupJob.IsRealTimeBackup ? "pack://application:,,,/AppImages;component/Images/JobCheck.png" : "pack://application:,,,/AppImages;component/Images/JobUncheck.png";
                    case "3":   // shutdown
                        return backupJob.IsShutdownOnComplete ? "pack://application:,,,/AppImages;component/Images/JobCheck.png" : "pack://application:,,,/AppImages;component/Images/JobUncheck.png";
                    case "4":
                        return backupJob.IsBackupMonitoring ? "pack://application:,,,/AppImages;component/Images/JobCheck.png" : "pack://application:,,,/AppImages;component/Images/JobUncheck.png";
                    default:
                        // Unlike the code "0" path, this fallback has no cloud icon.
                        return backupJob.IsSystemBackup ? "pack://application:,,,/AppImages;component/Images/app.png" : "pack://application:,,,/AppImages;component/Images/FolderClosed.png";
                }

                if (backupJob.IsSystemBackup) return "pack://application:,,,/AppImages;component/Images/app.png";
                if (backupJob.IsCloudBackup) return "pack://application:,,,/AppImages;component/Images/appCloud.png";
                return "pack://application:,,,/AppImages;component/Images/FolderClosed.png";
            }
            catch (Exception ex)
            {
                MainWindow.mAppLog.LogError("JobToIconConverter::Convert: Exception=" + ex.Message);
            }
            return null;
        }

        public object ConvertBack(object value, Type targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
