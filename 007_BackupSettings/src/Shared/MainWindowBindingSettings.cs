using System.ComponentModel;
using System.Globalization;
using BackupUtilities;

namespace BackupSettings
{
    /// <summary>
    /// The window-wide values the XAML binds to (the window's DataContext). IsDoneButton holds a
    /// DoneButtonType value.
    /// </summary>
    public class MainWindowBindingSettings : INotifyPropertyChanged
    {
        private static MainWindowBindingSettings mInstance;
        private int mIsDoneButton;
        private bool mIsFormattingStarted;
        private bool mPauseDisplayed = true;

        public static MainWindowBindingSettings Instance
        {
            get { return mInstance ?? (mInstance = new MainWindowBindingSettings()); }
        }

        private MainWindowBindingSettings()
        {
            // The same rule as the other programs' LanguageTextBlockSetter: 1041 (ja-JP) gets its
            // own font, en-US on Windows XP another one.
            switch (CultureInfo.CurrentCulture.LCID)
            {
                case 1033:
                    FontType = OSVersionInfo.IsWinXp32or64 ? 2 : 0;
                    break;
                case 1041:
                    FontType = 1;
                    break;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public int FontType { get; set; }

        public int IsDoneButton
        {
            get { return mIsDoneButton; }
            set { mIsDoneButton = value; OnPropertyChanged("IsDoneButton"); }
        }

        public bool IsFormattingStarted
        {
            get { return mIsFormattingStarted; }
            set { mIsFormattingStarted = value; OnPropertyChanged("IsFormattingStarted"); }
        }

        /// <summary>
        /// True while the in-progress page offers Pause, false while it offers Resume.
        /// </summary>
        public bool PauseDisplayed
        {
            get { return mPauseDisplayed; }
            set { mPauseDisplayed = value; OnPropertyChanged("PauseDisplayed"); }
        }

        /// <summary>
        /// The WinPE files exist, so a rescue flash drive or CD can be made.
        /// </summary>
        public bool IsIsoFolderAvailable
        {
            get { return Logging.GetWinPeIsoPath() != string.Empty && Alphaleonis.Win32.Filesystem.Directory.Exists(Logging.GetWinPeIsoPath()); }
        }
    }

    /// <summary>
    /// A page caption the XAML binds to (Text="{Binding FlashingText}").
    /// </summary>
    public class FlashingCaption : INotifyPropertyChanged
    {
        private string mFlashingText = string.Empty;

        public event PropertyChangedEventHandler PropertyChanged;

        public string FlashingText
        {
            get { return mFlashingText; }
            set
            {
                mFlashingText = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("FlashingText"));
            }
        }
    }
}
