/*
 * Builds the VHD host space tooltip from three text blocks on the full-system scheduler page,
 * ignoring the bound value.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Controls;


namespace BackupSettings.Converters
{
    [ValueConversion(typeof(string), typeof(string))]
    public class VhdHostTooltipConverter : IValueConverter
    {
        /// <summary>
        /// Captured once when the type is first used, so this converter must not run before the
        /// application's main window is a MainWindow, or the field stays null.
        /// </summary>
        private static MainWindow mMainWin = Application.Current.MainWindow as MainWindow;
        
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Each label is already longer than 18 characters, for example 23 for the capacity
            // label, so the padding adds nothing and the two tabs do the aligning.
            return " Host Device Capacity :".PadRight(18, ' ') + "\t\t" + mMainWin.mFullSystemSchedulerPage.tbHostCapacity.Text + "\n" +
                   " Reserved for VHDs :".PadRight(18, ' ') + "\t\t" + mMainWin.mFullSystemSchedulerPage.tbVhdTotal.Text + "\n" +
                   " Reserved for Other :".PadRight(18, ' ') + "\t\t" + mMainWin.mFullSystemSchedulerPage.tbFree.Text + "\n\n" +
                   "Move the slider to the left to reserve more space\n" +
                   "for your VHD backups. Move the slider to the right\n" +
                   "to reserve more space for other data.";
        }

        public object ConvertBack(object value, Type targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
