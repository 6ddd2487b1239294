namespace ScheduleLauncher.Resources
{
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class LauncherStrings
    {
        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal LauncherStrings()
        {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new global::System.Resources.ResourceManager("ScheduleLauncher.Resources.LauncherStrings", typeof(LauncherStrings).Assembly);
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

        public static string Errors_ScheduledBackupFailed
        {
            get { return ResourceManager.GetString("Errors_ScheduledBackupFailed", resourceCulture); }
        }

        public static string Errors_ServiceConnect
        {
            get { return ResourceManager.GetString("Errors_ServiceConnect", resourceCulture); }
        }

        public static string Option_BootMenu_DisplayName
        {
            get { return ResourceManager.GetString("Option_BootMenu_DisplayName", resourceCulture); }
        }

        public static string Title_LaunchBackup
        {
            get { return ResourceManager.GetString("Title_LaunchBackup", resourceCulture); }
        }

        public static string Title_OnConnect
        {
            get { return ResourceManager.GetString("Title_OnConnect", resourceCulture); }
        }
    }
}
