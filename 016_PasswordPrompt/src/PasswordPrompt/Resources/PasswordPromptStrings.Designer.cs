namespace PasswordPrompt.Resources
{
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class PasswordPromptStrings
    {
        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal PasswordPromptStrings()
        {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new global::System.Resources.ResourceManager("PasswordPrompt.Resources.PasswordPromptStrings", typeof(PasswordPromptStrings).Assembly);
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

        public static string BitLockerStatusError
        {
            get { return ResourceManager.GetString("BitLockerStatusError", resourceCulture); }
        }

        public static string BitLockerStatusLocked
        {
            get { return ResourceManager.GetString("BitLockerStatusLocked", resourceCulture); }
        }

        public static string BitLockerStatusUnlocked
        {
            get { return ResourceManager.GetString("BitLockerStatusUnlocked", resourceCulture); }
        }

        public static string btnUnlock
        {
            get { return ResourceManager.GetString("btnUnlock", resourceCulture); }
        }
    }
}
