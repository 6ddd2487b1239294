using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Shared;

namespace BackupSettings.Dialogs
{
    /// <summary>
    /// Interaction logic for ChangePasswordDialog.xaml
    /// </summary>
    public partial class ChangePasswordDialog : Window
    {
        #region Variables
        /// <summary>
        /// Bound by the XAML to the strength label's text; left empty when the password is shorter
        /// than the minimum.
        /// </summary>
        public static readonly DependencyProperty PasswordStrengthProperty = DependencyProperty.Register("PasswordStrength", typeof(string),typeof(ChangePasswordDialog));
        public static readonly DependencyProperty PasswordStrengthColorProperty = DependencyProperty.Register("PasswordStrengthColor", typeof(SolidColorBrush),typeof(ChangePasswordDialog));
        /// <summary>
        /// Defaults to false so OK starts disabled until both boxes agree and meet the minimum
        /// length.
        /// </summary>
        public static readonly DependencyProperty IsPasswordMatchProperty = DependencyProperty.Register("IsPasswordMatch", typeof(Boolean), typeof(ChangePasswordDialog), new PropertyMetadata(false));
        public string PasswordStrength { get { return (string)GetValue(PasswordStrengthProperty); } set { SetValue(PasswordStrengthProperty, value); } }
        public SolidColorBrush PasswordStrengthColor { get { return (SolidColorBrush)GetValue(PasswordStrengthColorProperty); } set { SetValue(PasswordStrengthColorProperty, value); } }
        /// <summary>
        /// The setter also drives btnOk, so setting this property directly is the only path that
        /// enables OK; a binding that bypasses the CLR setter would not toggle the button.
        /// </summary>
        public bool IsPasswordMatch
        {
            get { return (bool)GetValue(IsPasswordMatchProperty); }
            set
            {
                SetValue(IsPasswordMatchProperty, value);
                btnOk.IsEnabled = value;
            }
        }
        /// <summary>
        /// Captured once when the type is first used, so it refers to whatever the main window was
        /// at that moment.
        /// </summary>
        static MainWindow mMainWin = Application.Current.MainWindow as MainWindow;

        private bool mIgnoreChange = false;
        #endregion

        public ChangePasswordDialog()
        {
            // The group policy read must run before InitializeComponent, because the
            // PasswordChanged handlers that read mGpPasswordMinimum can fire while the XAML loads.
            Owner = Application.Current.MainWindow;
            ReadGroupPolicyPasswordRequirements();
            InitializeComponent();
            DataContext = this;
        }

        #region Button Handlers
        private void btnYes_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
        private void btnNo_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
        #endregion

        #region Keypress Event Handlers
        private void pbPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Setting pbPassword.Password below raises PasswordChanged again; this flag swallows
            // exactly that one event so the trimmed value is not checked twice.
            if (mIgnoreChange == true)
            {
                mIgnoreChange = false;
                return; // Skip below logic after we ignore one change
            }

            // Only the last character is removed, which assumes the disallowed character was typed
            // at the end. A pasted string with several disallowed characters loses only its final
            // one.
            if (CheckInvalidCharacter() == true)
            {
                mIgnoreChange = true;
                pbPassword.Password = pbPassword.Password.Substring(0, pbPassword.Password.Length - 1);
                // Moves the caret to the end, since assigning Password resets the selection.
                SetSelection(pbPassword, pbPassword.Password.Length, 0);
                System.Console.Beep(5000, 250);
            }
            else if (pbPassword.Password.Length >= mGpPasswordMinimum)
            {
                CheckPasswordStrength();
                // The match is rechecked here too, so editing the first box after the verify box
                // still updates OK.
                IsPasswordMatch = pbPassword.Password.Equals(pbVerify.Password) == true;
            }
            else
            {
                IsPasswordMatch = false;
                PasswordStrength = String.Empty;
            }
        }

        /// <summary>
        /// PasswordBox exposes no public Select, so the non-public instance method is invoked
        /// through reflection. This throws if that member is missing or renamed.
        /// </summary>
        private void SetSelection(System.Windows.Controls.PasswordBox passwordBox, int start, int length)
        {
            passwordBox.GetType().GetMethod("Select", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(passwordBox, new object[] { start, length });
        }

        private void pbVerify_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Only the verify box's length is checked here. Equality with pbPassword means both
            // boxes have the same length.
            IsPasswordMatch = pbVerify.Password.Length >= mGpPasswordMinimum && pbVerify.Password.Equals(pbPassword.Password) == true;
        }
        #endregion

        #region UpdatePasswordSecurity

        /*
         * MinimumPIN:
         *  Key: SOFTWARE\Policies\Microsoft\FVE
         *  DWORD: MinimumPIN
         *  Data Type: Integer
         *  Mandatory: No
         * + Value: Enter the minimum number of digits (4-20)
         * 
         * - Configure minimum PIN length for startup: Enabled 
         * - Minimum characters: 8 
         * - Configure TPM startup PIN: Enabled 
         * - Allow startup PIN with TPM: Allow Pin 
         * - Minimum PIN length: 8
         * - Require additional authentication at startup: Enabled
         * - Allow BitLocker without a compatible TPM (requires a password or a startup key on a USB flash drive).: Allow Bitlocker
         * - Configure use of passwords for operating system drives: Enabled
         *   - Require password complexity: Enabled
         *   - Configure password complexity for operating system drives: Enhanced PINS must be enabled if password complexity is required.
         * 
         *  HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Microsoft\FVE
         *  EnableNonTPM (REG_DWORD) = 0x00000001 (1)
         *  ActiveDirectoryBackup (REG_DWORD) = 0x00000000 (0)
         *  RequireActiveDirectoryBackup (REG_DWORD) = 0x00000000 (0)
         *  PassphraseComplexity (REG_DWORD) = 0x00000001 (1)
         *  MinimumPIN (REG_DWORD) = 0x00000008 (8)
         *  MinimumPasssphraseLength (REG_DWORD) = 0x00000008 (8)
         *  UseEnhancedPin (REG_DWORD) = 0x00000001 (1)
         *  RecoveryKeyMessageSource (REG_DWORD) = 0x00000002 (2)
         *  RecoveryKeyMessage (REG_SZ) = BACKUP SOFTWARE
         *  UseTPM (REG_DWORD) = 0 if BitLocker start-up key is required. 2 if user can select
         *  UseTPMKey (REG_DWORD) = 0 if BitLocker start-up key is required. 1 if a start-up key can be selected.
         *  UseTPMPIN (REG_DWORD) = 0 if BitLocker start-up key is required. 1 if start-up key can be selected.
         *  UseTPMKeyPIN (REG_DWORD) = 0 if BitLocker start-up key is required. 1 if start-up key can be selected.
     *      *  EncryptionMethod (REG_DWORD) = 
            https://msdn.microsoft.com/en-us/library/dd875529.aspx
            8000 = GPT partition
                      0 = 128-bit Counter mode
                      1 = 256-Bit Counter mode
            8001 = Dynamic partition
                      0 = 128-bit Cipher-block chaining
                      1 = 256-Bit Cipher-block chaining     
         */
        bool mGpIsEnhancedPin = true; // Default to stricter password
        /// <summary>
        /// The policy can only raise this floor. A MinimumPIN of 6 keeps 8, and 12 makes it 12.
        /// </summary>
        int mGpPasswordMinimum = 8; // Default to bitlocker's minimum
        private void ReadGroupPolicyPasswordRequirements()
        {
            try
            {
                string key = @"SOFTWARE\Policies\Microsoft\FVE";
                // Opened read-only. A missing key leaves both defaults in place.
                Microsoft.Win32.RegistryKey mKeyMain = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(key, false);
                if (mKeyMain != null)
                {
                    try
                    {
                        object res = mKeyMain.GetValue("MinimumPIN");
                        // The value is unboxed as int, so a DWORD works. Any other stored type
                        // throws and is caught just below, which keeps the default.
                        if (res != null && (int)res > mGpPasswordMinimum)
                            mGpPasswordMinimum = (int)res;
                    }
                    catch (Exception e)
                    {
                        MainWindow.mAppLog.LogError("ReadGroupPolicyPasswordRequirements: MinimumPIN exception error=" + e.Message);
                    }

                    try
                    {
                        // Any value other than 1 turns enhanced PIN off, and that enables the
                        // character restrictions in CheckInvalidCharacter.
                        object res = mKeyMain.GetValue("UseEnhancedPin");
                        if (res != null)
                            mGpIsEnhancedPin = (int)res == 1;
                    }
                    catch (Exception e)
                    {
                        MainWindow.mAppLog.LogError("ReadGroupPolicyPasswordRequirements: UseEnhancedPin exception error=" + e.Message);
                    }
                }
            }
            catch (Exception e)
            {
                MainWindow.mAppLog.LogError("ReadGroupPolicyPasswordRequirements: Exception error=" + e.Message);
            }
        }

        /// <summary>
        /// Returns true when the password holds a digit, a listed symbol, or a lowercase letter,
        /// but only while enhanced PIN is off. Spaces or non-listed characters make the lowercase
        /// regex fail, since \S requires the whole string to be non-whitespace.
        /// </summary>
        private bool CheckInvalidCharacter()
        {
            if (mGpIsEnhancedPin)
                return false; // No restrictions because enhanced pin passwords must support all these characters

            // Check for numbers
            string ch = "0123456789";
            if (pbPassword.Password.IndexOfAny(ch.ToCharArray()) != -1)
                return true;

            // Check for characters. I'm not sure how to split special characters from letters so simply check for all special characters and don't allow these
            ch = @"[!@#$%^&*()_+=\[{\]};:<>|./?,\\'""-]";
            if (pbPassword.Password.IndexOfAny(ch.ToCharArray()) != -1)
                return true;

            // Check for lowercase
            string expression = @"
                                      ^              # Match the start of the string
                                       (?=.*\p{Ll})  # Positive lookahead assertion, is true when there is a non-letter
                                       \S{1,}        # At least 1 non whitespace characters
                                      $              # Match the end of the string
                                     ";
            bool res = Regex.IsMatch(pbPassword.Password, expression, RegexOptions.IgnorePatternWhitespace);
            if (res)
                return true;

            // If you got this far m, all good
            return false;
        }

        /// <summary>
        /// Adds one point each for a digit, a listed symbol, an uppercase letter, a lowercase
        /// letter, length of 12 or more, and length of 16 or more, giving a score of 0 to 6. For
        /// example, "Abcdefgh1234" scores 4: uppercase, lowercase, digit, and length 12.
        /// </summary>
        private void CheckPasswordStrength()
        {
            int strengthLevel = 0;

            // Check for numbers
            string ch = "0123456789";
            if (pbPassword.Password.IndexOfAny(ch.ToCharArray()) != -1)
                strengthLevel++;

            // Check for characters
            ch = @"[!@#$%^&*()_+=\[{\]};:<>|./?,\\'""-]";
            if (pbPassword.Password.IndexOfAny(ch.ToCharArray()) != -1)
                strengthLevel++; 

            // Check for uppercase
            string expression = @"
                                      ^              # Match the start of the string
                                       (?=.*\p{Lu})  # Positive lookahead assertion, is true when there is a non-letter
                                       \S{1,}        # At least 1 non whitespace characters
                                      $              # Match the end of the string
                                     ";
            if (Regex.IsMatch(pbPassword.Password, expression, RegexOptions.IgnorePatternWhitespace))
                strengthLevel++;

            // Check for lowercase
            expression = @"
                                      ^              # Match the start of the string
                                       (?=.*\p{Ll})  # Positive lookahead assertion, is true when there is a non-letter
                                       \S{1,}        # At least 1 non whitespace characters
                                      $              # Match the end of the string
                                     ";
            if (Regex.IsMatch(pbPassword.Password, expression, RegexOptions.IgnorePatternWhitespace))
                strengthLevel++;

            // Check for password length
            if (pbPassword.Password.Length >= 12) //8 =  Good
                strengthLevel++;

            if (pbPassword.Password.Length >= 16) // 100 = Strong
                strengthLevel++;

                // Score 0 changes only the text, so the previous color stays on the brush.
                switch (strengthLevel)
                {
                    case 0:
                        PasswordStrength = "None";
                        break;
                    case 1:
                        PasswordStrength = "Weak";
                        PasswordStrengthColor = new SolidColorBrush(Colors.Red);
                        break;
                    case 2:
                        PasswordStrength = "Fair";
                        PasswordStrengthColor = new SolidColorBrush(Colors.DarkOrange);
                        break;
                    case 3:
                        PasswordStrength = "Good";
                        PasswordStrengthColor = new SolidColorBrush(Colors.Green);
                        break;
                    case 4:
                        PasswordStrength = "Very Good";
                        PasswordStrengthColor = new SolidColorBrush(Colors.Blue);
                        break;
                    case 5:
                        PasswordStrength = "Great";
                        PasswordStrengthColor = new SolidColorBrush(Colors.Blue);
                        break;
                    case 6:
                        PasswordStrength = "Excellent";
                        PasswordStrengthColor = new SolidColorBrush(Colors.Blue);
                        break;
                }
        }
        #endregion

        #region Misc
        /// <summary>
        /// Wired to MouseLeftButtonDown in the XAML, despite the name. DragMove only works while
        /// the left button is held down.
        /// </summary>
        private void Window_MouseMove(object sender, MouseButtonEventArgs e)
        {
            // Begin dragging the window
            base.OnMouseLeftButtonDown(e);
            this.DragMove();
        }
        #endregion
    }
}
