namespace RestoreData.Resources
{
    using System.Globalization;
    using System.Resources;

    /// <summary>
    /// The program's strings (Resources/AppStrings.resx).
    /// </summary>
    public static class AppStrings
    {
        private static ResourceManager resourceMan;

        public static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new ResourceManager("RestoreData.Resources.AppStrings", typeof(AppStrings).Assembly);
                }
                return resourceMan;
            }
        }

        public static CultureInfo Culture { get; set; }

        public static string App_Backup { get { return ResourceManager.GetString("App_Backup", Culture); } }
        public static string App_Transfer { get { return ResourceManager.GetString("App_Transfer", Culture); } }
        public static string App_Version { get { return ResourceManager.GetString("App_Version", Culture); } }
        public static string Button_AddJob { get { return ResourceManager.GetString("Button_AddJob", Culture); } }
        public static string Button_EditJob { get { return ResourceManager.GetString("Button_EditJob", Culture); } }
        public static string Button_EditSchedule { get { return ResourceManager.GetString("Button_EditSchedule", Culture); } }
        public static string Button_LaunchBackup { get { return ResourceManager.GetString("Button_LaunchBackup", Culture); } }
        public static string Button_RemoveJob { get { return ResourceManager.GetString("Button_RemoveJob", Culture); } }
        public static string Encrypt_Msg_Key_Win7 { get { return ResourceManager.GetString("Encrypt_Msg_Key_Win7", Culture); } }
        public static string Encrypt_ToolTipMain { get { return ResourceManager.GetString("Encrypt_ToolTipMain", Culture); } }
        public static string Encrypt_ToolTipMainHelp { get { return ResourceManager.GetString("Encrypt_ToolTipMainHelp", Culture); } }
        public static string Errors_SourceTargetSame { get { return ResourceManager.GetString("Errors_SourceTargetSame", Culture); } }
        public static string Help_10_ReduceTransferPage1 { get { return ResourceManager.GetString("Help_10_ReduceTransferPage1", Culture); } }
        public static string Help_10_ReduceTransferPage2 { get { return ResourceManager.GetString("Help_10_ReduceTransferPage2", Culture); } }
        public static string Help_12_FlashDrivePage1 { get { return ResourceManager.GetString("Help_12_FlashDrivePage1", Culture); } }
        public static string Help_12_FlashDrivePage2 { get { return ResourceManager.GetString("Help_12_FlashDrivePage2", Culture); } }
        public static string Help_13_JobManagerPage1 { get { return ResourceManager.GetString("Help_13_JobManagerPage1", Culture); } }
        public static string Help_13_JobManagerPage2 { get { return ResourceManager.GetString("Help_13_JobManagerPage2", Culture); } }
        public static string Help_1_InitPage1 { get { return ResourceManager.GetString("Help_1_InitPage1", Culture); } }
        public static string Help_1_InitPage2_Backup { get { return ResourceManager.GetString("Help_1_InitPage2_Backup", Culture); } }
        public static string Help_2_TargetPage1 { get { return ResourceManager.GetString("Help_2_TargetPage1", Culture); } }
        public static string Help_2_TargetPage2 { get { return ResourceManager.GetString("Help_2_TargetPage2", Culture); } }
        public static string Help_3_ConfigPage1 { get { return ResourceManager.GetString("Help_3_ConfigPage1", Culture); } }
        public static string Help_3_ConfigPage2 { get { return ResourceManager.GetString("Help_3_ConfigPage2", Culture); } }
        public static string Help_4_ConfirmPage1 { get { return ResourceManager.GetString("Help_4_ConfirmPage1", Culture); } }
        public static string Help_4_ConfirmPage2 { get { return ResourceManager.GetString("Help_4_ConfirmPage2", Culture); } }
        public static string Help_5_FormatPage1 { get { return ResourceManager.GetString("Help_5_FormatPage1", Culture); } }
        public static string Help_5_FormatPage2 { get { return ResourceManager.GetString("Help_5_FormatPage2", Culture); } }
        public static string Help_6_TransferPage1 { get { return ResourceManager.GetString("Help_6_TransferPage1", Culture); } }
        public static string Help_6_TransferPage2 { get { return ResourceManager.GetString("Help_6_TransferPage2", Culture); } }
        public static string Help_7_ResultsPage1 { get { return ResourceManager.GetString("Help_7_ResultsPage1", Culture); } }
        public static string Help_7_ResultsPage2 { get { return ResourceManager.GetString("Help_7_ResultsPage2", Culture); } }
        public static string Help_8_OptionsPage1 { get { return ResourceManager.GetString("Help_8_OptionsPage1", Culture); } }
        public static string Help_8_OptionsPage2 { get { return ResourceManager.GetString("Help_8_OptionsPage2", Culture); } }
        public static string Help_9_SchedulerPage1 { get { return ResourceManager.GetString("Help_9_SchedulerPage1", Culture); } }
        public static string Help_9_SchedulerPage2 { get { return ResourceManager.GetString("Help_9_SchedulerPage2", Culture); } }
        public static string Help_TT_JobManager_AddJob { get { return ResourceManager.GetString("Help_TT_JobManager_AddJob", Culture); } }
        public static string Help_TT_JobManager_EditJob { get { return ResourceManager.GetString("Help_TT_JobManager_EditJob", Culture); } }
        public static string Help_TT_JobManager_EditSchedule { get { return ResourceManager.GetString("Help_TT_JobManager_EditSchedule", Culture); } }
        public static string Help_TT_JobManager_LaunchBackup { get { return ResourceManager.GetString("Help_TT_JobManager_LaunchBackup", Culture); } }
        public static string Help_TT_JobManager_RemoveJob { get { return ResourceManager.GetString("Help_TT_JobManager_RemoveJob", Culture); } }
        public static string ItemBrowser_NodeNetwork { get { return ResourceManager.GetString("ItemBrowser_NodeNetwork", Culture); } }
        public static string Trial_Tooltip_Header { get { return ResourceManager.GetString("Trial_Tooltip_Header", Culture); } }
    }
}
