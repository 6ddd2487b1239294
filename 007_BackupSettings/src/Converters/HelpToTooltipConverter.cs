/*
 * Supplies the header and body text of the help tooltip for the wizard page named by the static
 * CurrentHelp field. The bound value is ignored. The parameter "Header" selects a page's first
 * string, and any other parameter selects the second. Several strings have each "@" replaced by
 * the product name from the skin settings. The confirmation text instead takes the transfer or
 * backup word, depending on whether the config marks cloning software.
 */
using System;
using System.Windows.Data;
using BackupSettings.Resources;
using Shared;


namespace BackupSettings.Converters
{
    [ValueConversion(typeof(string), typeof(string))]
    public class HelpToTooltipConverter : IValueConverter
    {
        /// <summary>
        /// Members run from 0 to 11 in declaration order, which does not follow the numbering in
        /// the resource names; for example, VhdManagerPage is 3 but maps to the Help_11 strings. A
        /// new member needs a case in both switches.
        /// </summary>
        public enum HelpStatePages
        {
            InitialPage = 0,
            TargetDevicePage,
            FlashDrivePage,
            VhdManagerPage,
            LaunchOptionsPage,
            SchedulerPage,
            ReduceTransferPage,
            FormatConfigPage,
            ConfirmationPage,
            FormatInProcessPage,
            TransferInProgress,
            TransferComplete
        }

        /// <summary>
        /// Shared by every instance and read on each conversion. It starts on TransferComplete, so
        /// the results-page help shows until the field is changed.
        /// </summary>
        public static HelpStatePages CurrentHelp = HelpStatePages.TransferComplete;

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string strTooltipArea = parameter as string;
            // The comparison is case-sensitive and ordinal, so "header" or a null parameter falls
            // through to the body text.
            if (strTooltipArea != null && strTooltipArea.Equals("Header"))
                switch (CurrentHelp)
                {
                    case HelpStatePages.InitialPage: return AppStrings.Help_1_InitPage1.Replace("@", SkinSettingsAccess.ProductName);
                    case HelpStatePages.TargetDevicePage: return AppStrings.Help_2_TargetPage1;
                    case HelpStatePages.FlashDrivePage: return AppStrings.Help_2_FlashPage1;
                    case HelpStatePages.FormatConfigPage: return AppStrings.Help_3_ConfigPage1;
                    case HelpStatePages.ConfirmationPage: return AppStrings.Help_4_ConfirmPage1;
                    case HelpStatePages.FormatInProcessPage: return AppStrings.Help_5_FormatPage1;
                    case HelpStatePages.TransferInProgress: return AppStrings.Help_6_TransferPage1;
                    case HelpStatePages.TransferComplete: return AppStrings.Help_7_ResultsPage1;
                    case HelpStatePages.LaunchOptionsPage: return AppStrings.Help_8_OptionsPage1;
                    case HelpStatePages.SchedulerPage: return AppStrings.Help_9_SchedulerPage1;
                    case HelpStatePages.ReduceTransferPage: return AppStrings.Help_10_ReduceTransferPage1;
                    case HelpStatePages.VhdManagerPage: return AppStrings.Help_11_VhdManagerPage1;
                }
            else
                switch (CurrentHelp)
                {
                    case HelpStatePages.InitialPage: return AppStrings.Help_1_InitPage2;
                    case HelpStatePages.TargetDevicePage: return AppStrings.Help_2_TargetPage2.Replace("@", SkinSettingsAccess.ProductName);
                    case HelpStatePages.FlashDrivePage: return AppStrings.Help_2_FlashPage2.Replace("@", SkinSettingsAccess.ProductName);
                    case HelpStatePages.FormatConfigPage: return AppStrings.Help_3_ConfigPage2;
                    // Reads the static config on MainWindow, which must be set before this tooltip
                    // is shown. Uses the lowercase transfer word for cloning software and the
                    // lowercase backup word otherwise.
                    case HelpStatePages.ConfirmationPage: return MainWindow.mBackupConfig.ConfigCloningSoftware ? AppStrings.Help_4_ConfirmPage2.Replace("@", AppStrings.App_Transfer.ToLower()) : AppStrings.Help_4_ConfirmPage2.Replace("@", AppStrings.App_Backup.ToLower());
                    case HelpStatePages.FormatInProcessPage: return AppStrings.Help_5_FormatPage2;
                    case HelpStatePages.TransferInProgress: return AppStrings.Help_6_TransferPage2.Replace("@", SkinSettingsAccess.ProductName);
                    case HelpStatePages.TransferComplete: return AppStrings.Help_7_ResultsPage2.Replace("@", SkinSettingsAccess.ProductName);
                    case HelpStatePages.LaunchOptionsPage: return AppStrings.Help_8_OptionsPage2;
                    case HelpStatePages.SchedulerPage: return AppStrings.Help_9_SchedulerPage2;
                    case HelpStatePages.ReduceTransferPage: return AppStrings.Help_10_ReduceTransferPage2;
                    case HelpStatePages.VhdManagerPage: return AppStrings.Help_11_VhdManagerPage2;
                }

            // Both switches cover all twelve members, so this line is reached only for a value
            // outside the enum, such as an integer cast to it.
            return string.Empty;
        }

        public object ConvertBack(object value, Type targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
