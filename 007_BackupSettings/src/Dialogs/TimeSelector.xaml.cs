/*
 * Asks for a time of day, and for some backup types whether the run is full or incremental. The
 * constructor sets up the layout and fills the hour, minute and AM/PM lists to suit the current
 * culture's clock. SetTime then selects the entries for a given time. Closing leaves mReturn as 0
 * (closed), 1 (OK, with mTimeString and mIsFull set) or 2 (remove), for the caller to read after
 * the window closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace BackupSettings.Dialogs
{
  public partial class TimeSelector : Window
  {
        public string mTimeString = string.Empty;
        bool mIs24HourClock;
        int mBackupType = 0;
        public int mReturn = 0;
        public bool mIsFull;

        public
        TimeSelector(bool isFullBackup, int backupType)
        {
            mBackupType = backupType;
            this.InitializeComponent();
            // Type 1 has no full/incremental choice, so those rows collapse and the window
            // shrinks.
            if (mBackupType == 1)
            {
                stackFull.Visibility = Visibility.Collapsed;
                stackInc.Visibility = Visibility.Collapsed;

                row3.Height = new GridLength(30);
                row4.Height = new GridLength(0);
                row5.Height = new GridLength(0);
                row6.Height = new GridLength(0);

                Height = 230;
                Width = 400;
            }
            else
            {
                radioFull.IsChecked = isFullBackup;
                radioInc.IsChecked = !isFullBackup;
            }
            // check for a 24 hour clock
            mIs24HourClock = !System.Globalization.DateTimeFormatInfo.CurrentInfo.ShortTimePattern.Contains("tt");
            // add hours, minutes
            int end = (mIs24HourClock) ? 23 : 12;
            // The hour list is 0..23 or 1..12, so in 24-hour mode an item's index equals its hour,
            // and in 12-hour mode the index is one less than the hour.
            for (int hour=(mIs24HourClock) ? 0 : 1; hour <= end; hour++)
                comboHour.Items.Add(hour);
            for (int minute=0; minute<=59; minute++)
                comboMinute.Items.Add(minute.ToString().PadLeft(2, '0'));
            if (!mIs24HourClock)
            {
                comboAmpm.Items.Add("AM");
                comboAmpm.Items.Add("PM");
            }

            // Backup type 2 gets a fixed label for the full option; every other type uses the
            // system-backup string.
            tbRadioFull.Text = mBackupType == 2 ? "Full-Data Backup" : BackupSettings.Resources.AppStrings.App_SystemBackup;

        }

        public void
        SetTime(DateTime dt, bool now)
        {
            // With now set, the Remove button is collapsed; otherwise both buttons are shown.
            if (now)
            {
                btnOK.Visibility = System.Windows.Visibility.Visible;
                btnRemove.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                btnOK.Visibility = System.Windows.Visibility.Visible;
                btnRemove.Visibility = System.Windows.Visibility.Visible;
            } 

            // set hour
            if( !mIs24HourClock && dt.Hour == 0 )
                comboHour.SelectedIndex = 11;
            else if (mIs24HourClock && dt.Hour == 0)
                comboHour.SelectedIndex = 0;
            else
                comboHour.SelectedIndex = (mIs24HourClock) ? dt.Hour : ((dt.Hour > 12) ? dt.Hour - 13 : dt.Hour - 1);
            // set minute
            comboMinute.SelectedIndex = dt.Minute;
            // set am/pm
            if (!mIs24HourClock)
                comboAmpm.SelectedIndex = (dt.Hour < 12) ? 0 : 1;
            else
                comboAmpm.Visibility = Visibility.Collapsed;

        }
        private void
        Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            DragMove();
        }
        private void
        btnOK_Click(object sender, RoutedEventArgs e)
        {
            mReturn = 1;
            // Built from the displayed combo texts, e.g. "3:07 PM", or "15:07" on a 24-hour clock.
            mTimeString = comboHour.Text + ":" + comboMinute.Text + ((mIs24HourClock) ? "" : " " + comboAmpm.Text);
            mIsFull = radioFull.IsChecked == true ? true : false;
            Close();
        }
        private void
        btnRemove_Click(object sender, RoutedEventArgs e)
        {
            mReturn = 2;
            Close();
        }
        private void
        Window_Activated(object sender, EventArgs e)
        {
            // Moves focus to the next focusable element each time the window is activated.
            MoveFocus(new System.Windows.Input.TraversalRequest(System.Windows.Input.FocusNavigationDirection.Next));
        }
	private void
	chkFullSystem_Checked(object sender, RoutedEventArgs e)
	{
	}
        private void
        Close_Click(object sender, RoutedEventArgs e)
        {
            // 0 marks a close without choosing OK or Remove.
            mReturn = 0;
            Close();
        }
  }
}
