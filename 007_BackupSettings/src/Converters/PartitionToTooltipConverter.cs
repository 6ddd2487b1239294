/*
 * Builds a tooltip for a volume bar using the bar's own Grid column as the volume index. That
 * index is passed to CtrlFormatter to get the drive letter, used space and free space.
 */
using System;
using System.Windows.Controls;
using System.Windows.Data;
using BackupSettings.Resources;
using BackupUtilities;


namespace BackupSettings.Converters
{
    [ValueConversion(typeof(string), typeof(string))]
    public class PartitionToTooltipConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            ProgressBar pb = value as ProgressBar;
            if (pb != null)
            {
                int volumeIndex = Grid.GetColumn(pb);
                string volLetter = CtrlFormatter.GetVolumeDriveLetter(volumeIndex);
                // An empty letter marks a maintenance volume, and the marker compared next marks
                // sizes that are still being calculated. Both cases return before any sizes are
                // read.
                if (volLetter == string.Empty)
                    return "  " + AppStrings.App_MaintVol + " ";

                if (volLetter == "@!#")       // Calculating //
                    return "  " + AppStrings.Page5_tbCalculating + " ";

                var usedBytes = CtrlFormatter.GetVolumeUsedSpace(volumeIndex);
                var unusedBytes = CtrlFormatter.GetVolumeFreeSpace(volumeIndex);
                // Labels are padded to 18 characters and byte counts to 25. For example, 1234567
                // used bytes show as "1,234,567 bytes" under the current thread's culture,
                // followed by the ToFileSize text in brackets.
                return "  " + (AppStrings.App_DriveLetter + " :").PadRight(18, ' ') + "\t" + volLetter + ":\\\n"
                     + "  " + (AppStrings.Page2_tbUsedSpace + " :").PadRight(18, ' ') + "\t" + (usedBytes.ToString("n0") + " bytes").PadRight(25, ' ') + "\t(" + usedBytes.ToFileSize() + ") \n"
                     + "  " + (AppStrings.CreateVol_FreeSpace + " :").PadRight(18, ' ') + "\t" + (unusedBytes.ToString("n0") + " bytes").PadRight(25, ' ') + "\t(" + unusedBytes.ToFileSize() + ") ";
            }
            return string.Empty;
        }

        public object ConvertBack(object value, Type targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
