/*
 * Supplies three one-way WPF value converters for the monitor's tooltip. None of them reads the
 * bound value; they read shared backup state instead. That state is the elapsed-days count on the
 * BackupConfig singleton, plus the status and the booting flag held statically on
 * BackupInProgressMonitor. Because the bound value is ignored, a result changes only when the
 * binding is evaluated again after that state changes. Each ConvertBack throws
 * NotImplementedException, so these converters only work in bindings that never write a value
 * back.
 */
using System;
using System.Windows.Data;
using BackupUtilities;
using BackupMonitor.Resources;
using System.Windows.Threading;
using System.Windows.Media;
using Shared;

namespace BackupMonitor.Converters
{
    [ValueConversion(typeof(string), typeof(string))]
    public class TooltipText : IValueConverter
    {
        /// <summary>
        /// The value, parameter and culture arguments are ignored, so the text comes only from the
        /// configuration singleton.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A count of -1 is treated separately but gets the same text as 0 and 1. Only counts
            // above 1 produce the day message: for example, 5 gives "It's been 5 days since your
            // last full-system backup."
            int x = BackupConfig.Instance.ElapsedBackupDays;
            if (x == -1)
            {
                return "Backup Monitor is running";
            }
            else if (x > 1)
            {
                return "It's been X days since your last full-system backup.".Replace("X", x.ToString());
            }
            else
            {
                return "Backup Monitor is running";
            }
        }

        public object ConvertBack(object value, Type targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    [ValueConversion(typeof(ImageSource), typeof(ImageSource))]
    public class TooltipIcon : IValueConverter
    {
        /// <summary>
        /// The image is chosen from BackupInProgressMonitor._BackupStatus, not from the bound
        /// value. INBACKUP and INRESTORE share the in-progress image, DISCONNECT shares the offline
        /// image, and any other status is logged as an error.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            switch (BackupInProgressMonitor._BackupStatus)
            {
                // Each image is returned as a pack URI string pointing into the AppImages
                // assembly, not as an ImageSource object.
                case BackupStatus.BackupEngineIdle: return "pack://application:,,,/AppImages;component/Images/BubbleIdle.png";
                case BackupStatus.BackupInProgress: return "pack://application:,,,/AppImages;component/Images/BubbleInProgress.png";
                case BackupStatus.TargetDisconnected:
                case BackupStatus.NoServerResponse: return "pack://application:,,,/AppImages;component/Images/BubbleOffline.png";
                case BackupStatus.RestoreInProgress: return "pack://application:,,,/AppImages;component/Images/BubbleInProgress.png";
                default:
                    MainWindow.Inst.mMonitorLog.LogError("TooltipIcon.Convert: Invalid status encountered.");
                    return new SolidColorBrush(Colors.Black);
            }
        }

        public object ConvertBack(object value, Type targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    [ValueConversion(typeof(SolidColorBrush), typeof(SolidColorBrush))]
    public class TooltipTextColor : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The booting-backup-drive flag takes precedence over every status, so the red and
            // goldenrod warning colours are never shown while it is true.
            if (BackupInProgressMonitor._BootingBackupDrive == true)
            {
                // The skin colour is stored as a string in the resource map and parsed by
                // BrushConverter, so it must be in a form that converter accepts, such as a named
                // colour or #RRGGBB hex.
                return (SolidColorBrush)(new BrushConverter().ConvertFromString(Shared.SkinSettingsAccess.resourceMap["ColorMonitorStatus"]));
            }

            // NoServerResponse is shown in red and TargetDisconnected in goldenrod. Every other
            // status uses the same skin colour as the booting case.
            switch (BackupInProgressMonitor._BackupStatus)
            {
                case BackupStatus.NoServerResponse:
                    return new SolidColorBrush(Colors.Red);
                case BackupStatus.TargetDisconnected:
                    return new SolidColorBrush(Colors.Goldenrod);
                default:
                    return (SolidColorBrush)(new BrushConverter().ConvertFromString(Shared.SkinSettingsAccess.resourceMap["ColorMonitorStatus"]));
            }
        }

        public object ConvertBack(object value, Type targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
