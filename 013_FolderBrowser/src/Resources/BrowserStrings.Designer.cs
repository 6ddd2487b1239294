namespace FolderBrowser.Resources
{
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class BrowserStrings
    {
        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal BrowserStrings()
        {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new global::System.Resources.ResourceManager("FolderBrowser.Resources.BrowserStrings", typeof(BrowserStrings).Assembly);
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

        public static string Browser_Computer
        {
            get { return ResourceManager.GetString("Browser_Computer", resourceCulture); }
        }

        public static string Browser_Error_FreeSpace
        {
            get { return ResourceManager.GetString("Browser_Error_FreeSpace", resourceCulture); }
        }

        public static string Browser_Network
        {
            get { return ResourceManager.GetString("Browser_Network", resourceCulture); }
        }

        public static string Browser_Title
        {
            get { return ResourceManager.GetString("Browser_Title", resourceCulture); }
        }

        public static string Browser_Title_Flash
        {
            get { return ResourceManager.GetString("Browser_Title_Flash", resourceCulture); }
        }
    }
}
