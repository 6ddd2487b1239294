/*
 * Shows a modal window that takes a new password and its confirmation, and enables the OK button
 * only once both match and meet a minimum length. The constructor first reads a minimum length and
 * an enhanced-PIN flag from group policy registry values under the local machine, and these two
 * fields govern every keystroke check after that. Each change to the first box is screened by
 * CheckInvalidCharacter, which can strip the last character, and is otherwise rated by
 * CheckPasswordStrength into the bound PasswordStrength text and colour. Changes to the second box
 * only recompute the match flag.
 */
using BackupUtilities;
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;

using Microsoft.Win32;

namespace RestoreData.Dialogs
{
    /// <summary>
    /// ChangePasswordDialog.xaml
    /// </summary>
    public partial class ChangePasswordDialog : Window
    {
        /// <summary>
        /// Text label bound from the XAML; CheckPasswordStrength sets it to a rating name, and it
        /// is cleared to empty while the password is shorter than the minimum.
        /// </summary>
        public static readonly DependencyProperty PasswordStrengthProperty =
                DependencyProperty.Register("PasswordStrength", typeof(string), typeof(ChangePasswordDialog));

        /// <summary>
        /// Has no default value, so it stays null until a rating from 1 to 6 is reached; a rating
        /// of 0 leaves the previous colour in place.
        /// </summary>
        public static readonly DependencyProperty PasswordStrengthColorProperty =
                DependencyProperty.Register("PasswordStrengthColor", typeof(SolidColorBrush), typeof(ChangePasswordDialog));

        public static readonly DependencyProperty IsPasswordMatchProperty =
                DependencyProperty.Register("IsPasswordMatch", typeof(bool), typeof(ChangePasswordDialog), new PropertyMetadata(false));

        public string PasswordStrength {
            get { return (string)GetValue(PasswordStrengthProperty); }
            set { SetValue(PasswordStrengthProperty, value); }
        }

        public SolidColorBrush PasswordStrengthColor {
            get { return (SolidColorBrush)GetValue(PasswordStrengthColorProperty); }
            set { SetValue(PasswordStrengthColorProperty, value); }
        }

        public bool IsPasswordMatch {
            get { return (bool)GetValue(IsPasswordMatchProperty); }
            // Keeps btnOk.IsEnabled in step with the flag, but only for assignments made through
            // this CLR setter.
            set {
                SetValue(IsPasswordMatchProperty, value);
                btnOk.IsEnabled = value;
            }
        }

        /// <summary>
        /// One-shot flag set just before the handler shortens pbPassword itself, so the
        /// PasswordChanged event raised by that change is skipped once and the flag is reset.
        /// </summary>
        private bool mIgnoreChange = false;

        /// <summary>
        /// Evaluated once, when the type is first used; it is null if the main window is not a
        /// MainWindow.
        /// </summary>
        private static MainWindow mMainWin = Application.Current.MainWindow as MainWindow;

        // Default to true for backward compatibility to previous BL releases that didn't have the Enhanced Pin group policy
        private bool mGpIsEnhancedPin = true;
        /// <summary>
        /// Floor for the password length; ReadGroupPolicyPasswordRequirements can only raise it,
        /// never lower it below 8.
        /// </summary>
        private int mGpPasswordMinimum = 8;


        public ChangePasswordDialog()
        {
            // The policy read runs before InitializeComponent, so both policy fields are final
            // before the controls exist; DataContext is the window itself, so XAML bindings
            // resolve to the dependency properties above.
            this.Owner = Application.Current.MainWindow;
            ReadGroupPolicyPasswordRequirements();
            this.InitializeComponent();
            this.DataContext = this;
        }


        private void btnYes_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }


        private void btnNo_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }


        private void pbPassword_PasswordChanged(object sender, RoutedEventArgs e)
		{
            // Skips exactly one event, the one caused by the character-stripping assignment below.
            if (mIgnoreChange){
                mIgnoreChange = false;
                return;
            }

            // If true, reject the new character entered in the password
            if ( CheckInvalidCharacter() )
            {
                // Drops the final character, treating it as the one just typed, then places the
                // caret after the remaining text.
                mIgnoreChange = true;
                pbPassword.Password = pbPassword.Password.Substring(0, pbPassword.Password.Length - 1);
                SetSelection(pbPassword, pbPassword.Password.Length, 0);
                // Gives audible feedback for the rejection: 5000 Hz for 250 ms.
                System.Console.Beep(5000, 250);
                return;
            }

            // Example with the default minimum of 8: "abcdefg" leaves OK disabled and the label
            // blank, and the eighth character triggers rating and matching.
            if (pbPassword.Password.Length >= mGpPasswordMinimum ){
                CheckPasswordStrength();
                // Also compares against the verify box, so editing the first box after the second
                // can enable or disable OK.
                IsPasswordMatch = pbPassword.Password.Equals(pbVerify.Password);
            }else{
                IsPasswordMatch = false;
                PasswordStrength = string.Empty;
            }
		}


        /// <summary>
        /// PasswordBox has no public Select, so its non-public instance Select(start, length) is
        /// invoked through reflection.
        /// </summary>
        private void SetSelection(PasswordBox passwordBox, int start, int length)
        {
            {
                passwordBox.GetType().GetMethod("Select", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(passwordBox, new object[] { start, length });
            }
        }


        private void pbVerify_PasswordChanged(object sender, RoutedEventArgs e)
		{
			// Only the verify box's length is tested, but because the two strings must be equal,
			// this also covers the first box.
			bool enabled = (pbVerify.Password.Length >= mGpPasswordMinimum && pbVerify.Password.Equals(pbPassword.Password));
            IsPasswordMatch = enabled;
		}


        /// <summary>
        /// Returns true when the password must be refused. Under enhanced-PIN policy, which is the
        /// default, nothing is refused. Otherwise any digit, any listed symbol, or any lowercase
        /// letter anywhere in the whole password causes rejection.
        /// </summary>
        private bool CheckInvalidCharacter()
        {
            if (mGpIsEnhancedPin)
                return false;

            string numbers = "0123456789";
            if (pbPassword.Password.IndexOfAny(numbers.ToCharArray()) != -1)
                return true;

            // The string is used as a set of characters, so the brackets and backslash inside it
            // count as symbols too.
            string specialChars = "[!@#$%^&*()_+=\\[{\\]};:<>|./?,\\\\'\"-]";
            if (pbPassword.Password.IndexOfAny(specialChars.ToCharArray()) != -1)
                return true;

            // Matches when the password has at least one lowercase letter and contains no
            // whitespace at all.
            if ( Regex.IsMatch(pbPassword.Password, @"
                                      ^              # Match the start of the string
                                       (?=.*\p{Ll})  # Positive lookahead assertion, is true when there is a non-letter
                                       \S{1,}        # At least 1 non whitespace characters
                                      $              # Match the end of the string
                                     ",
                                     RegexOptions.IgnorePatternWhitespace) )
                return true;

            return false;
        }

        /*
        Password Strength
        l - one character lower case
        u - one character upper case
        s - one special character
        n - one number character
        e - a length of 12 and a length of 16 each add one more security (max 6)

        0 - None,
        1 - Weak,
        2 - Fair,
        3 - Good,
        4 - Very Good,
        5 - Great,
        6 - Excellent
        */

        private void CheckPasswordStrength()
        {
            // Awards up to six points: one each for a digit, a symbol, an uppercase letter and a
            // lowercase letter (the letter tests fail if any whitespace is present), plus one at
            // 12 characters and one more at 16. Example: "Passw0rd!abc" has 12 characters and
            // scores 5, which rates as "Great".
            int security = 0;

            string numbers = "0123456789";
            if (pbPassword.Password.IndexOfAny(numbers.ToCharArray()) != -1)
                security++;

            string specialChars = "[!@#$%^&*()_+=\\[{\\]};:<>|./?,\\\\'\"-]";
            if (pbPassword.Password.IndexOfAny(specialChars.ToCharArray()) != -1)
                security++;

            if ( Regex.IsMatch(pbPassword.Password, @"
                                      ^              # Match the start of the string
                                       (?=.*\p{Lu})  # Positive lookahead assertion, is true when there is a non-letter
                                       \S{1,}        # At least 1 non whitespace characters
                                      $              # Match the end of the string
                                     ",
                                     RegexOptions.IgnorePatternWhitespace) )
                security++;

            if ( Regex.IsMatch(pbPassword.Password, @"
                                      ^              # Match the start of the string
                                       (?=.*\p{Ll})  # Positive lookahead assertion, is true when there is a non-letter
                                       \S{1,}        # At least 1 non whitespace characters
                                      $              # Match the end of the string
                                     ",
                                     RegexOptions.IgnorePatternWhitespace) )
                ++security;

            if (pbPassword.Password.Length >= 12)
                ++security;

            if (pbPassword.Password.Length >= 16)
                ++security;

            // Only reached once the length is at least the minimum. For example, eight spaces
            // score 0, which gives "None" and leaves the colour unchanged.
            switch (security)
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

            default:
                break;
            }
        }


        /// <summary>
        /// Opens the policy key read-only; when the key is absent, both defaults stay. Each value
        /// sits in its own try block, so a failure on one still lets the other be read, and any
        /// error is only logged.
        /// </summary>
        private void ReadGroupPolicyPasswordRequirements()
        {
            try
            {
                string keyPath = @"SOFTWARE\Policies\Microsoft\FVE";
                RegistryKey key = Registry.LocalMachine.OpenSubKey(keyPath, false);
                if (key != null)
                {
                    try
                    {
                        var value = key.GetValue("MinimumPIN");
                        if (value != null)
                        {
                            // The cast assumes an integer value; any other stored type throws, is
                            // logged, and leaves the default of 8.
                            int pinLength = ((int)value);
                            if( pinLength > mGpPasswordMinimum )
                                mGpPasswordMinimum = pinLength;
                        }
                    }
                    catch (Exception err)
                    {
                        MainWindow.Instance.mAppLog.LogError($"ReadGroupPolicyPasswordRequirements: MinimumPIN exception error={err.Message}");
                    }

                    try
                    {
                        var value = key.GetValue("UseEnhancedPin");
                        if (value != null)
                        {
                            // Only a value of exactly 1 keeps enhanced mode, and any other integer
                            // turns character screening on.
                            mGpIsEnhancedPin = ((int)value == 1 ? true : false);
                        }
                    }
                    catch (Exception err)
                    {
                        MainWindow.Instance.mAppLog.LogError($"ReadGroupPolicyPasswordRequirements: UseEnhancedPin exception error={err.Message}");
                    }
                }
            }
            catch (Exception err)
            {
                MainWindow.Instance.mAppLog.LogError($"ReadGroupPolicyPasswordRequirements: Exception error={err.Message}");
            }
        }


        private void Window_MouseMove(object sender, MouseButtonEventArgs e)
        {
            // Wired to a mouse button event despite its name; DragMove lets the user drag the
            // window by its body.
            base.OnMouseLeftButtonDown(e);
            this.DragMove();
        }
    }
}
