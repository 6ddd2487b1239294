namespace AboutBox.Resources
{
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class AboutBoxStrings
    {
        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal AboutBoxStrings()
        {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new global::System.Resources.ResourceManager("AboutBox.Resources.AboutBoxStrings", typeof(AboutBoxStrings).Assembly);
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

        public static string About_Logging
        {
            get { return ResourceManager.GetString("About_Logging", resourceCulture); }
        }

        public static string Trial_Activate
        {
            get { return ResourceManager.GetString("Trial_Activate", resourceCulture); }
        }

        public static string Trial_Expired
        {
            get { return ResourceManager.GetString("Trial_Expired", resourceCulture); }
        }

        public static string Upgrade_Version
        {
            get { return ResourceManager.GetString("Upgrade_Version", resourceCulture); }
        }
    }
}
