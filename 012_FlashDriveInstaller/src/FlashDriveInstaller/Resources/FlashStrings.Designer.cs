namespace FlashDriveInstaller.Resources
{
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class FlashStrings
    {
        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal FlashStrings()
        {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new global::System.Resources.ResourceManager("FlashDriveInstaller.Resources.FlashStrings", typeof(FlashStrings).Assembly);
                }

                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        public static string App_Msg_CancelBackup
        {
            get { return ResourceManager.GetString("App_Msg_CancelBackup", resourceCulture); }
        }

        public static string Button_Exit
        {
            get { return ResourceManager.GetString("Button_Exit", resourceCulture); }
        }

        public static string Errors_DeviceGeneric
        {
            get { return ResourceManager.GetString("Errors_DeviceGeneric", resourceCulture); }
        }

        public static string Errors_FlashDriveTooSmall
        {
            get { return ResourceManager.GetString("Errors_FlashDriveTooSmall", resourceCulture); }
        }

        public static string Errors_NoDeviceList
        {
            get { return ResourceManager.GetString("Errors_NoDeviceList", resourceCulture); }
        }

        public static string Errors_ServiceConnect
        {
            get { return ResourceManager.GetString("Errors_ServiceConnect", resourceCulture); }
        }

        public static string Help_CompletePage
        {
            get { return ResourceManager.GetString("Help_CompletePage", resourceCulture); }
        }

        public static string Help_CompletePageHdr
        {
            get { return ResourceManager.GetString("Help_CompletePageHdr", resourceCulture); }
        }

        public static string Help_DevicePage
        {
            get { return ResourceManager.GetString("Help_DevicePage", resourceCulture); }
        }

        public static string Help_DevicePageHdr
        {
            get { return ResourceManager.GetString("Help_DevicePageHdr", resourceCulture); }
        }

        public static string Help_FormattingPage
        {
            get { return ResourceManager.GetString("Help_FormattingPage", resourceCulture); }
        }

        public static string Help_FormattingPageHdr
        {
            get { return ResourceManager.GetString("Help_FormattingPageHdr", resourceCulture); }
        }

        public static string Help_ProgressPage
        {
            get { return ResourceManager.GetString("Help_ProgressPage", resourceCulture); }
        }

        public static string Help_ProgressPageHdr
        {
            get { return ResourceManager.GetString("Help_ProgressPageHdr", resourceCulture); }
        }

        public static string Help_StartPage
        {
            get { return ResourceManager.GetString("Help_StartPage", resourceCulture); }
        }

        public static string Page2_msgFlashWarning
        {
            get { return ResourceManager.GetString("Page2_msgFlashWarning", resourceCulture); }
        }

        public static string Page2_tbNoDevSel
        {
            get { return ResourceManager.GetString("Page2_tbNoDevSel", resourceCulture); }
        }

        public static string Page2_tbTargetFlash
        {
            get { return ResourceManager.GetString("Page2_tbTargetFlash", resourceCulture); }
        }

        public static string Page2_tbTitle2Flash
        {
            get { return ResourceManager.GetString("Page2_tbTitle2Flash", resourceCulture); }
        }

        public static string Page2_tbTitle2FlashComplete
        {
            get { return ResourceManager.GetString("Page2_tbTitle2FlashComplete", resourceCulture); }
        }

        public static string Page2_tbTitle2FlashInit
        {
            get { return ResourceManager.GetString("Page2_tbTitle2FlashInit", resourceCulture); }
        }

        public static string Page2_tbTitleFlash
        {
            get { return ResourceManager.GetString("Page2_tbTitleFlash", resourceCulture); }
        }

        public static string ProgressPage_Prompt2
        {
            get { return ResourceManager.GetString("ProgressPage_Prompt2", resourceCulture); }
        }

        public static string ProgressPage_Title
        {
            get { return ResourceManager.GetString("ProgressPage_Title", resourceCulture); }
        }

        public static string StartPage_Message
        {
            get { return ResourceManager.GetString("StartPage_Message", resourceCulture); }
        }

        public static string StartPage_Title
        {
            get { return ResourceManager.GetString("StartPage_Title", resourceCulture); }
        }
    }
}
