namespace BackupSettings.Resources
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
                    resourceMan = new ResourceManager("BackupSettings.Resources.AppStrings", typeof(AppStrings).Assembly);
                }
                return resourceMan;
            }
        }

        public static CultureInfo Culture { get; set; }

        public static string Activate_Tooltip_Header { get { return ResourceManager.GetString("Activate_Tooltip_Header", Culture); } }
        public static string Activate_Tooltip_Line2 { get { return ResourceManager.GetString("Activate_Tooltip_Line2", Culture); } }
        public static string Activate_Tooltip_Line3 { get { return ResourceManager.GetString("Activate_Tooltip_Line3", Culture); } }
        public static string Activate_Tooltip_Line4 { get { return ResourceManager.GetString("Activate_Tooltip_Line4", Culture); } }
        public static string Activate_Tooltip_Line5 { get { return ResourceManager.GetString("Activate_Tooltip_Line5", Culture); } }
        public static string Activate_Tooltip_Line6 { get { return ResourceManager.GetString("Activate_Tooltip_Line6", Culture); } }
        public static string Activate_Tooltip_Line7 { get { return ResourceManager.GetString("Activate_Tooltip_Line7", Culture); } }
        public static string App_Backup { get { return ResourceManager.GetString("App_Backup", Culture); } }
        public static string App_BackupDevice { get { return ResourceManager.GetString("App_BackupDevice", Culture); } }
        public static string App_Calculating { get { return ResourceManager.GetString("App_Calculating", Culture); } }
        public static string App_Complete { get { return ResourceManager.GetString("App_Complete", Culture); } }
        public static string App_Configure { get { return ResourceManager.GetString("App_Configure", Culture); } }
        public static string App_Data { get { return ResourceManager.GetString("App_Data", Culture); } }
        public static string App_DateCreated { get { return ResourceManager.GetString("App_DateCreated", Culture); } }
        public static string App_Disconnected { get { return ResourceManager.GetString("App_Disconnected", Culture); } }
        public static string App_DriveLetter { get { return ResourceManager.GetString("App_DriveLetter", Culture); } }
        public static string App_MaintVol { get { return ResourceManager.GetString("App_MaintVol", Culture); } }
        public static string App_Msg_CancelBackup { get { return ResourceManager.GetString("App_Msg_CancelBackup", Culture); } }
        public static string App_Msg_NoBootableDrive { get { return ResourceManager.GetString("App_Msg_NoBootableDrive", Culture); } }
        public static string App_Msg_NoRestoredDrive { get { return ResourceManager.GetString("App_Msg_NoRestoredDrive", Culture); } }
        public static string App_OsVersion { get { return ResourceManager.GetString("App_OsVersion", Culture); } }
        public static string App_PcName { get { return ResourceManager.GetString("App_PcName", Culture); } }
        public static string App_Product { get { return ResourceManager.GetString("App_Product", Culture); } }
        public static string App_RegBackup { get { return ResourceManager.GetString("App_RegBackup", Culture); } }
        public static string App_Restore { get { return ResourceManager.GetString("App_Restore", Culture); } }
        public static string App_ShadowCopy { get { return ResourceManager.GetString("App_ShadowCopy", Culture); } }
        public static string App_System { get { return ResourceManager.GetString("App_System", Culture); } }
        public static string App_SystemBackup { get { return ResourceManager.GetString("App_SystemBackup", Culture); } }
        public static string App_Transfer { get { return ResourceManager.GetString("App_Transfer", Culture); } }
        public static string App_Unidentified { get { return ResourceManager.GetString("App_Unidentified", Culture); } }
        public static string App_UserName { get { return ResourceManager.GetString("App_UserName", Culture); } }
        public static string App_Version { get { return ResourceManager.GetString("App_Version", Culture); } }
        public static string BackupResult_Cancel { get { return ResourceManager.GetString("BackupResult_Cancel", Culture); } }
        public static string BackupResult_DriveFull { get { return ResourceManager.GetString("BackupResult_DriveFull", Culture); } }
        public static string BackupResult_Inaccessible { get { return ResourceManager.GetString("BackupResult_Inaccessible", Culture); } }
        public static string BackupResult_Incomplete { get { return ResourceManager.GetString("BackupResult_Incomplete", Culture); } }
        public static string BackupResult_NoChanges { get { return ResourceManager.GetString("BackupResult_NoChanges", Culture); } }
        public static string BackupResult_ShadowCopy { get { return ResourceManager.GetString("BackupResult_ShadowCopy", Culture); } }
        public static string BackupResult_Unavailable { get { return ResourceManager.GetString("BackupResult_Unavailable", Culture); } }
        public static string Button_AddJob { get { return ResourceManager.GetString("Button_AddJob", Culture); } }
        public static string Button_Browse { get { return ResourceManager.GetString("Button_Browse", Culture); } }
        public static string Button_EditJob { get { return ResourceManager.GetString("Button_EditJob", Culture); } }
        public static string Button_EditSchedule { get { return ResourceManager.GetString("Button_EditSchedule", Culture); } }
        public static string Button_LaunchBackup { get { return ResourceManager.GetString("Button_LaunchBackup", Culture); } }
        public static string Button_OK { get { return ResourceManager.GetString("Button_OK", Culture); } }
        public static string Button_RemoveJob { get { return ResourceManager.GetString("Button_RemoveJob", Culture); } }
        public static string Button_Yes { get { return ResourceManager.GetString("Button_Yes", Culture); } }
        public static string Cdp_ExtExists { get { return ResourceManager.GetString("Cdp_ExtExists", Culture); } }
        public static string Cdp_ExtMissing { get { return ResourceManager.GetString("Cdp_ExtMissing", Culture); } }
        public static string CreateVol_ClickForNewVol { get { return ResourceManager.GetString("CreateVol_ClickForNewVol", Culture); } }
        public static string CreateVol_FreeSpace { get { return ResourceManager.GetString("CreateVol_FreeSpace", Culture); } }
        public static string CreateVol_MaintNoFreeSpace { get { return ResourceManager.GetString("CreateVol_MaintNoFreeSpace", Culture); } }
        public static string CreateVol_NewVolume { get { return ResourceManager.GetString("CreateVol_NewVolume", Culture); } }
        public static string CreateVol_NoExpansion { get { return ResourceManager.GetString("CreateVol_NoExpansion", Culture); } }
        public static string Encrypt_AutoUnlock { get { return ResourceManager.GetString("Encrypt_AutoUnlock", Culture); } }
        public static string Encrypt_Caption { get { return ResourceManager.GetString("Encrypt_Caption", Culture); } }
        public static string Encrypt_ChangePassword { get { return ResourceManager.GetString("Encrypt_ChangePassword", Culture); } }
        public static string Encrypt_Enable { get { return ResourceManager.GetString("Encrypt_Enable", Culture); } }
        public static string Encrypt_InProgress { get { return ResourceManager.GetString("Encrypt_InProgress", Culture); } }
        public static string Encrypt_Level { get { return ResourceManager.GetString("Encrypt_Level", Culture); } }
        public static string Encrypt_Lock { get { return ResourceManager.GetString("Encrypt_Lock", Culture); } }
        public static string Encrypt_Msg_Key { get { return ResourceManager.GetString("Encrypt_Msg_Key", Culture); } }
        public static string Encrypt_Msg_LockError { get { return ResourceManager.GetString("Encrypt_Msg_LockError", Culture); } }
        public static string Encrypt_Msg_PasswordChanged { get { return ResourceManager.GetString("Encrypt_Msg_PasswordChanged", Culture); } }
        public static string Encrypt_Msg_PasswordError { get { return ResourceManager.GetString("Encrypt_Msg_PasswordError", Culture); } }
        public static string Encrypt_Msg_PasswordRule { get { return ResourceManager.GetString("Encrypt_Msg_PasswordRule", Culture); } }
        public static string Encrypt_Msg_WrongPassword { get { return ResourceManager.GetString("Encrypt_Msg_WrongPassword", Culture); } }
        public static string Encrypt_Password { get { return ResourceManager.GetString("Encrypt_Password", Culture); } }
        public static string Encrypt_RecoveryFolder { get { return ResourceManager.GetString("Encrypt_RecoveryFolder", Culture); } }
        public static string Encrypt_RecoveryIdHeader { get { return ResourceManager.GetString("Encrypt_RecoveryIdHeader", Culture); } }
        public static string Encrypt_StatusLocked { get { return ResourceManager.GetString("Encrypt_StatusLocked", Culture); } }
        public static string Encrypt_StatusUnlocked { get { return ResourceManager.GetString("Encrypt_StatusUnlocked", Culture); } }
        public static string Encrypt_ToolTipMain { get { return ResourceManager.GetString("Encrypt_ToolTipMain", Culture); } }
        public static string Encrypt_ToolTipMainHelp { get { return ResourceManager.GetString("Encrypt_ToolTipMainHelp", Culture); } }
        public static string Encrypt_TrialOptions { get { return ResourceManager.GetString("Encrypt_TrialOptions", Culture); } }
        public static string Encrypt_Unlock { get { return ResourceManager.GetString("Encrypt_Unlock", Culture); } }
        public static string Encrypt_Verify { get { return ResourceManager.GetString("Encrypt_Verify", Culture); } }
        public static string Errors_DeviceGeneric { get { return ResourceManager.GetString("Errors_DeviceGeneric", Culture); } }
        public static string Errors_FlashDriveTooSmall { get { return ResourceManager.GetString("Errors_FlashDriveTooSmall", Culture); } }
        public static string Errors_FormatterFailed { get { return ResourceManager.GetString("Errors_FormatterFailed", Culture); } }
        public static string Errors_Generic { get { return ResourceManager.GetString("Errors_Generic", Culture); } }
        public static string Errors_InvalidOs { get { return ResourceManager.GetString("Errors_InvalidOs", Culture); } }
        public static string Errors_NoDeviceList { get { return ResourceManager.GetString("Errors_NoDeviceList", Culture); } }
        public static string Errors_ServiceConnect { get { return ResourceManager.GetString("Errors_ServiceConnect", Culture); } }
        public static string Errors_SourceTargetSame { get { return ResourceManager.GetString("Errors_SourceTargetSame", Culture); } }
        public static string FlashBoot_RebootRequired { get { return ResourceManager.GetString("FlashBoot_RebootRequired", Culture); } }
        public static string Help_10_ReduceTransferPage1 { get { return ResourceManager.GetString("Help_10_ReduceTransferPage1", Culture); } }
        public static string Help_10_ReduceTransferPage2 { get { return ResourceManager.GetString("Help_10_ReduceTransferPage2", Culture); } }
        public static string Help_11_VhdManagerPage1 { get { return ResourceManager.GetString("Help_11_VhdManagerPage1", Culture); } }
        public static string Help_11_VhdManagerPage1_Edit { get { return ResourceManager.GetString("Help_11_VhdManagerPage1_Edit", Culture); } }
        public static string Help_11_VhdManagerPage2 { get { return ResourceManager.GetString("Help_11_VhdManagerPage2", Culture); } }
        public static string Help_11_VhdManagerPage2_Edit { get { return ResourceManager.GetString("Help_11_VhdManagerPage2_Edit", Culture); } }
        public static string Help_12_FlashDrivePage1 { get { return ResourceManager.GetString("Help_12_FlashDrivePage1", Culture); } }
        public static string Help_12_FlashDrivePage2 { get { return ResourceManager.GetString("Help_12_FlashDrivePage2", Culture); } }
        public static string Help_13_JobManagerPage1 { get { return ResourceManager.GetString("Help_13_JobManagerPage1", Culture); } }
        public static string Help_13_JobManagerPage2 { get { return ResourceManager.GetString("Help_13_JobManagerPage2", Culture); } }
        public static string Help_1_InitPage1 { get { return ResourceManager.GetString("Help_1_InitPage1", Culture); } }
        public static string Help_1_InitPage2 { get { return ResourceManager.GetString("Help_1_InitPage2", Culture); } }
        public static string Help_1_InitPage2_Backup { get { return ResourceManager.GetString("Help_1_InitPage2_Backup", Culture); } }
        public static string Help_1_InitPage2_NoPe { get { return ResourceManager.GetString("Help_1_InitPage2_NoPe", Culture); } }
        public static string Help_1_InitPage2_SysOrVhd { get { return ResourceManager.GetString("Help_1_InitPage2_SysOrVhd", Culture); } }
        public static string Help_2_FlashPage1 { get { return ResourceManager.GetString("Help_2_FlashPage1", Culture); } }
        public static string Help_2_FlashPage2 { get { return ResourceManager.GetString("Help_2_FlashPage2", Culture); } }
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
        public static string Help_TT_LaunchOptions_NoBootMenu { get { return ResourceManager.GetString("Help_TT_LaunchOptions_NoBootMenu", Culture); } }
        public static string ItemBrowser_BackupTab { get { return ResourceManager.GetString("ItemBrowser_BackupTab", Culture); } }
        public static string ItemBrowser_NodeNetwork { get { return ResourceManager.GetString("ItemBrowser_NodeNetwork", Culture); } }
        public static string JobManager_Remove { get { return ResourceManager.GetString("JobManager_Remove", Culture); } }
        public static string JobName_Data { get { return ResourceManager.GetString("JobName_Data", Culture); } }
        public static string JobName_System { get { return ResourceManager.GetString("JobName_System", Culture); } }
        public static string Misc_DeviceUnidentified { get { return ResourceManager.GetString("Misc_DeviceUnidentified", Culture); } }
        public static string Misc_Minute { get { return ResourceManager.GetString("Misc_Minute", Culture); } }
        public static string Page1_msgCdRequired { get { return ResourceManager.GetString("Page1_msgCdRequired", Culture); } }
        public static string Page1_msgFlashOK { get { return ResourceManager.GetString("Page1_msgFlashOK", Culture); } }
        public static string Page1_msgRebootWarning { get { return ResourceManager.GetString("Page1_msgRebootWarning", Culture); } }
        public static string Page1_tbTitle { get { return ResourceManager.GetString("Page1_tbTitle", Culture); } }
        public static string Page2_msgDynamicDrv { get { return ResourceManager.GetString("Page2_msgDynamicDrv", Culture); } }
        public static string Page2_msgFlashWarning { get { return ResourceManager.GetString("Page2_msgFlashWarning", Culture); } }
        public static string Page2_msgInvalidateJob { get { return ResourceManager.GetString("Page2_msgInvalidateJob", Culture); } }
        public static string Page2_msgInvalidateJob2 { get { return ResourceManager.GetString("Page2_msgInvalidateJob2", Culture); } }
        public static string Page2_tbCapacity { get { return ResourceManager.GetString("Page2_tbCapacity", Culture); } }
        public static string Page2_tbModel { get { return ResourceManager.GetString("Page2_tbModel", Culture); } }
        public static string Page2_tbNoDevSel { get { return ResourceManager.GetString("Page2_tbNoDevSel", Culture); } }
        public static string Page2_tbTargetCaption { get { return ResourceManager.GetString("Page2_tbTargetCaption", Culture); } }
        public static string Page2_tbTargetFlash { get { return ResourceManager.GetString("Page2_tbTargetFlash", Culture); } }
        public static string Page2_tbTitle { get { return ResourceManager.GetString("Page2_tbTitle", Culture); } }
        public static string Page2_tbTitle2 { get { return ResourceManager.GetString("Page2_tbTitle2", Culture); } }
        public static string Page2_tbTitle2Flash { get { return ResourceManager.GetString("Page2_tbTitle2Flash", Culture); } }
        public static string Page2_tbTitle2FlashComplete { get { return ResourceManager.GetString("Page2_tbTitle2FlashComplete", Culture); } }
        public static string Page2_tbTitle2FlashInit { get { return ResourceManager.GetString("Page2_tbTitle2FlashInit", Culture); } }
        public static string Page2_tbTitle3 { get { return ResourceManager.GetString("Page2_tbTitle3", Culture); } }
        public static string Page2_tbTitle4 { get { return ResourceManager.GetString("Page2_tbTitle4", Culture); } }
        public static string Page2_tbTitleFlash { get { return ResourceManager.GetString("Page2_tbTitleFlash", Culture); } }
        public static string Page2_tbUsedSpace { get { return ResourceManager.GetString("Page2_tbUsedSpace", Culture); } }
        public static string Page3_tbTitleBackup { get { return ResourceManager.GetString("Page3_tbTitleBackup", Culture); } }
        public static string Page3_tbTitleRestore { get { return ResourceManager.GetString("Page3_tbTitleRestore", Culture); } }
        public static string Page3_tbTitleTransfer { get { return ResourceManager.GetString("Page3_tbTitleTransfer", Culture); } }
        public static string Page4_PartitionWarning { get { return ResourceManager.GetString("Page4_PartitionWarning", Culture); } }
        public static string Page4_tbTitle { get { return ResourceManager.GetString("Page4_tbTitle", Culture); } }
        public static string Page4_tbTitle3 { get { return ResourceManager.GetString("Page4_tbTitle3", Culture); } }
        public static string Page5_tbCalculating { get { return ResourceManager.GetString("Page5_tbCalculating", Culture); } }
        public static string Page5_tbRegBackup { get { return ResourceManager.GetString("Page5_tbRegBackup", Culture); } }
        public static string Page5_tbShadowCopy { get { return ResourceManager.GetString("Page5_tbShadowCopy", Culture); } }
        public static string Page5_tbTitleBackup { get { return ResourceManager.GetString("Page5_tbTitleBackup", Culture); } }
        public static string Page5_tbTitleRestore { get { return ResourceManager.GetString("Page5_tbTitleRestore", Culture); } }
        public static string Page5_tbTitleTransfer { get { return ResourceManager.GetString("Page5_tbTitleTransfer", Culture); } }
        public static string Page5_tbTransferData { get { return ResourceManager.GetString("Page5_tbTransferData", Culture); } }
        public static string Page6_msgRestoreDone { get { return ResourceManager.GetString("Page6_msgRestoreDone", Culture); } }
        public static string Page6_tbCapBackupRate { get { return ResourceManager.GetString("Page6_tbCapBackupRate", Culture); } }
        public static string Page6_tbCapBackupStats { get { return ResourceManager.GetString("Page6_tbCapBackupStats", Culture); } }
        public static string Page6_tbCapBackupTotal { get { return ResourceManager.GetString("Page6_tbCapBackupTotal", Culture); } }
        public static string Page6_tbCapTransferRate { get { return ResourceManager.GetString("Page6_tbCapTransferRate", Culture); } }
        public static string Page6_tbCapTransferStats { get { return ResourceManager.GetString("Page6_tbCapTransferStats", Culture); } }
        public static string Page6_tbCapTransferTotal { get { return ResourceManager.GetString("Page6_tbCapTransferTotal", Culture); } }
        public static string Page6_tbPurgeVersions { get { return ResourceManager.GetString("Page6_tbPurgeVersions", Culture); } }
        public static string Page6_tbResultError { get { return ResourceManager.GetString("Page6_tbResultError", Culture); } }
        public static string Page6_tbResultNoDevice { get { return ResourceManager.GetString("Page6_tbResultNoDevice", Culture); } }
        public static string Page6_tbResultOkBackup { get { return ResourceManager.GetString("Page6_tbResultOkBackup", Culture); } }
        public static string Page6_tbResultOkRestore { get { return ResourceManager.GetString("Page6_tbResultOkRestore", Culture); } }
        public static string Page6_tbResultOkTransfer { get { return ResourceManager.GetString("Page6_tbResultOkTransfer", Culture); } }
        public static string Page6_tbTitle2Backup { get { return ResourceManager.GetString("Page6_tbTitle2Backup", Culture); } }
        public static string Page6_tbTitle2Restore { get { return ResourceManager.GetString("Page6_tbTitle2Restore", Culture); } }
        public static string Page6_tbTitle2Transfer { get { return ResourceManager.GetString("Page6_tbTitle2Transfer", Culture); } }
        public static string Page6_tbTitleBackup { get { return ResourceManager.GetString("Page6_tbTitleBackup", Culture); } }
        public static string Page6_tbTitleBackupFailed { get { return ResourceManager.GetString("Page6_tbTitleBackupFailed", Culture); } }
        public static string Page6_tbTitleBackupFull { get { return ResourceManager.GetString("Page6_tbTitleBackupFull", Culture); } }
        public static string Page6_tbTitleRestoreFailed { get { return ResourceManager.GetString("Page6_tbTitleRestoreFailed", Culture); } }
        public static string Page6_tbTitleTransfer { get { return ResourceManager.GetString("Page6_tbTitleTransfer", Culture); } }
        public static string Page6_tbTitleTransferFailed { get { return ResourceManager.GetString("Page6_tbTitleTransferFailed", Culture); } }
        public static string Scheduler_Create { get { return ResourceManager.GetString("Scheduler_Create", Culture); } }
        public static string Scheduler_Daily { get { return ResourceManager.GetString("Scheduler_Daily", Culture); } }
        public static string Scheduler_DayOfMonth { get { return ResourceManager.GetString("Scheduler_DayOfMonth", Culture); } }
        public static string Scheduler_EveryDay { get { return ResourceManager.GetString("Scheduler_EveryDay", Culture); } }
        public static string Scheduler_EveryWeekday { get { return ResourceManager.GetString("Scheduler_EveryWeekday", Culture); } }
        public static string Scheduler_Monthly { get { return ResourceManager.GetString("Scheduler_Monthly", Culture); } }
        public static string Scheduler_Weekly { get { return ResourceManager.GetString("Scheduler_Weekly", Culture); } }
        public static string Scheduler_chkOff { get { return ResourceManager.GetString("Scheduler_chkOff", Culture); } }
        public static string Ssd_MsgTargetWontFit { get { return ResourceManager.GetString("Ssd_MsgTargetWontFit", Culture); } }
        public static string Ssd_Msg_DataFits { get { return ResourceManager.GetString("Ssd_Msg_DataFits", Culture); } }
        public static string Ssd_Msg_DataFitsNot { get { return ResourceManager.GetString("Ssd_Msg_DataFitsNot", Culture); } }
        public static string Trial_Tooltip_Header { get { return ResourceManager.GetString("Trial_Tooltip_Header", Culture); } }
        public static string Trial_Tooltip_Line1 { get { return ResourceManager.GetString("Trial_Tooltip_Line1", Culture); } }
        public static string Trial_Tooltip_Line2 { get { return ResourceManager.GetString("Trial_Tooltip_Line2", Culture); } }
        public static string Trial_Tooltip_Line3 { get { return ResourceManager.GetString("Trial_Tooltip_Line3", Culture); } }
        public static string Trial_Tooltip_Line4 { get { return ResourceManager.GetString("Trial_Tooltip_Line4", Culture); } }
        public static string Trial_Tooltip_Line6 { get { return ResourceManager.GetString("Trial_Tooltip_Line6", Culture); } }
        public static string Trial_UnavailOptions { get { return ResourceManager.GetString("Trial_UnavailOptions", Culture); } }
        public static string Vhd_BrowseDesc { get { return ResourceManager.GetString("Vhd_BrowseDesc", Culture); } }
        public static string Vhd_ColBackups { get { return ResourceManager.GetString("Vhd_ColBackups", Culture); } }
        public static string Vhd_ColStatus { get { return ResourceManager.GetString("Vhd_ColStatus", Culture); } }
        public static string Vhd_Delete { get { return ResourceManager.GetString("Vhd_Delete", Culture); } }
        public static string Vhd_DeleteWarning2 { get { return ResourceManager.GetString("Vhd_DeleteWarning2", Culture); } }
        public static string Vhd_Detach { get { return ResourceManager.GetString("Vhd_Detach", Culture); } }
        public static string Vhd_FreeSpace { get { return ResourceManager.GetString("Vhd_FreeSpace", Culture); } }
        public static string Vhd_HostFolder { get { return ResourceManager.GetString("Vhd_HostFolder", Culture); } }
        public static string Vhd_Msg_EraseHost { get { return ResourceManager.GetString("Vhd_Msg_EraseHost", Culture); } }
        public static string Vhd_NoBackups { get { return ResourceManager.GetString("Vhd_NoBackups", Culture); } }
        public static string Vhd_PageTitle { get { return ResourceManager.GetString("Vhd_PageTitle", Culture); } }
    }
}
