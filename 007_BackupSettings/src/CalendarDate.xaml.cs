/*
 * Shows one schedule slot of a calendar as a user control whose text holds either a time or the
 * Off string. Clicking the change-time button opens a time picker beside the button. The picker's
 * result is folded into this control's bit of the scheduler page's shared 64-bit backup mask. That
 * mask is then copied into the current job's schedule, and the scheduler's trigger list is
 * refreshed. SetControlColor sets the text, swaps the two colors when the slot changes between no
 * time and a time, and reports the change through the dots callback.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using BackupSettings.Dialogs;
using BackupSettings.Resources;
using TimePicker = BackupSettings.Dialogs.TimeSelector;

namespace BackupSettings
{
    /// <summary>
    /// Interaction logic for CalendarDate.xaml
    /// </summary>
    [TemplatePart(Name = "PART_tbScheduleTime", Type = typeof (TextBlock))]
    public partial class CalendarDate : UserControl
    {
        // This will need to be unique for each instance
        public UpdateDailyAndWeeklyDotsDelegate mUpdateDotsCallback = null;
        /// <summary>
        /// Bit pattern of this slot within the scheduler page's mBackupMask: ANDing with it tests
        /// the slot, ORing sets it, and ANDing with its complement clears it.
        /// </summary>
        public ulong mTriggerIndex = 0;

        /// <summary>
        /// Registered without metadata, so each property starts at its type default, null for the
        /// strings and 0 for the ints, until XAML or code sets it.
        /// </summary>
        public static readonly DependencyProperty DayOfMonthProperty =
        DependencyProperty.Register("DayOfMonth", typeof(string), typeof(CalendarDate));
        public static readonly DependencyProperty DayOfWeekProperty =
        DependencyProperty.Register("DayOfWeek", typeof(string), typeof(CalendarDate));
        public static readonly DependencyProperty DayOfWeekSizeProperty =
        DependencyProperty.Register("DayOfWeekSize", typeof(int), typeof(CalendarDate));
        public static readonly DependencyProperty ControlColorProperty =
        DependencyProperty.Register("ControlColor", typeof(string), typeof(CalendarDate));
        public static readonly DependencyProperty ControlColorLowProperty =
        DependencyProperty.Register("ControlColorLow", typeof(string), typeof(CalendarDate));
        public static readonly DependencyProperty DailyBackupProperty =
        DependencyProperty.Register("DailyBackup", typeof(int), typeof(CalendarDate));
        public static readonly DependencyProperty WeeklyBackupProperty =
        DependencyProperty.Register("WeeklyBackup", typeof(int), typeof(CalendarDate));

        public string        DayOfMonth     { get { return (string)GetValue(DayOfMonthProperty); }
                               set { SetValue(DayOfMonthProperty, value); } }
        public string        DayOfWeek      { get { return (string)GetValue(DayOfWeekProperty); }
                               set { SetValue(DayOfWeekProperty, value); } }
        public int           DayOfWeekSize  { get { return (int)GetValue(DayOfWeekSizeProperty); }
                               set { SetValue(DayOfWeekSizeProperty, value); } }
        public string        ControlColor   { get { return (string)GetValue(ControlColorProperty); }
                               set { SetValue(ControlColorProperty, value); } }
        public string        ControlColorLow   { get { return (string)GetValue(ControlColorLowProperty); }
                               set { SetValue(ControlColorLowProperty, value); } }
        public int           DailyBackup    { get { return (int)GetValue(DailyBackupProperty); }
                               set { SetValue(DailyBackupProperty, value); } }
        public int           WeeklyBackup   { get { return (int)GetValue(WeeklyBackupProperty); }
                               set { SetValue(WeeklyBackupProperty, value); } }

        /// <summary>
        /// Static, so every instance shares the window that Application.Current.MainWindow held at
        /// type initialization; later changes to that property are not seen here.
        /// </summary>
        public static MainWindow mMainWin = Application.Current.MainWindow as MainWindow;

        public string mTitle = String.Empty;
        public bool   mIsFullBackup = true;
        /// <summary>
        /// True while ControlColor holds the no-time color; SetControlColor uses it to swap colors
        /// only when the state changes.
        /// </summary>
        private bool  mNoHour = true;

        //-----------------------------------------------------------------------------
        public CalendarDate()
        {
            this.InitializeComponent();
            // Makes the control its own binding source, so the XAML binds to the dependency
            // properties above.
            this.DataContext = this;
        }

        //-----------------------------------------------------------------------------
        public void btnChangeTime_Click(object sender, RoutedEventArgs e)
        {
            // Re-reads this slot's bit from the shared mask before the picker opens; for example,
            // mask 0b0110 with index 0b0100 gives true.
            mIsFullBackup = (mMainWin.mSchedulerPage.mBackupMask & mTriggerIndex) != 0;

            TimePicker picker = new TimePicker(mIsFullBackup,(int)mMainWin.mSchedulerPage.mBackupType)
            {
                Owner = Application.Current.MainWindow
            };

            // Get the location of the 'btnChangeTime' button in device independant pixels
            PresentationSource source = PresentationSource.FromVisual(btnChangeTime);
            Point relativePoint = this.PointToScreen(new Point(0, 0));
            Point relativePoint2 = btnChangeTime.TranslatePoint(new Point(0, 0), this);
            Point absolutePos = btnChangeTime.PointToScreen(relativePoint2);

            picker.Left = absolutePos.X / source.CompositionTarget.TransformToDevice.M11;
            // Screen points are in device pixels, and dividing by M11, the DPI scale, gives the
            // window position in DIPs. For example, X 300 at 150% scaling gives Left 200. The
            // added 36 moves the picker below the button.
            picker.Top = absolutePos.Y / source.CompositionTarget.TransformToDevice.M11 + 36;

            // The Off text has no time to parse, so the picker starts at the current time.
            // Otherwise the shown text must parse as a date-time under the current culture, or
            // DateTime.Parse throws.
            if (tbScheduleTime.Text.Equals(AppStrings.Scheduler_chkOff))
                picker.SetTime(DateTime.Now, true);
            else
                picker.SetTime(DateTime.Parse(tbScheduleTime.Text,Thread.CurrentThread.CurrentCulture), false);

            picker.tbTitle2.Text = mTitle;
            picker.ShowDialog();

            // A return of 0 leaves the text, mask and job unchanged, 2 clears the slot, and any
            // other value applies the picked time.
            if (picker.mReturn != 0)
            {
                // The slot counts as full if the picker says so or if the page's backup type is
                // full.
                mIsFullBackup = picker.mIsFull || mMainWin.mSchedulerPage.mBackupType == BackupType.FullBackup;

                if (picker.mReturn == 2)            // Trigger not wanted
                {
                    // Setting the Off text also swaps the colors back if a time was shown, and
                    // reports the dots as disabled.
                    SetControlColor(AppStrings.Scheduler_chkOff);

                    // disable the appropriate bits in the mask
                    mMainWin.mSchedulerPage.mBackupMask = mMainWin.mSchedulerPage.mBackupMask & (mTriggerIndex ^ 0xFFFFFFFFFFFFFFFF);
                    // Returning here skips the job and trigger list update below, so both are
                    // updated here before leaving.
                    MainWindow.mJobs.mCurrentJob.Schedule.fullBackupMask = mMainWin.mSchedulerPage.mBackupMask;
                    mMainWin.mSchedulerPage.UpdateTriggerList(mTriggerIndex,mIsFullBackup,tbScheduleTime.Text);
                    return;
                }
                else
                {
                    // The time shown here is what the trigger list update below reads back from
                    // tbScheduleTime.
                    SetControlColor(picker.mTimeString);

                    // Want to set both so the control will have a blue and orange dot
                    if (picker.mReturn == 1 && mIsFullBackup)
                        mMainWin.mSchedulerPage.mBackupMask = mMainWin.mSchedulerPage.mBackupMask | mTriggerIndex;
                    else
                        mMainWin.mSchedulerPage.mBackupMask = mMainWin.mSchedulerPage.mBackupMask & (mTriggerIndex ^ 0xFFFFFFFFFFFFFFFF);
                }

                // So the result will be in the job for the results window
                MainWindow.mJobs.mCurrentJob.Schedule.fullBackupMask = mMainWin.mSchedulerPage.mBackupMask;
                mMainWin.mSchedulerPage.UpdateTriggerList(mTriggerIndex,mIsFullBackup,tbScheduleTime.Text);
            }
        }

        //-----------------------------------------------------------------------------
        public void SetControlColor(string timeText)
        {
            // An empty string is treated like the Off text, so both show Off and turn the dots
            // off.
            if (timeText == AppStrings.Scheduler_chkOff || timeText == string.Empty)
            {
                tbScheduleTime.Text = AppStrings.Scheduler_chkOff;

                // No need to swap if the dots are about to be turned off
                if (!mNoHour)
                {
                    // Swaps back only when a time was shown, so setting Off twice changes the
                    // colors only on the first call.
                    var tmp = ControlColor;
                    ControlColor = ControlColorLow;
                    ControlColorLow = tmp;
                    mNoHour = true;
                }

                if (mUpdateDotsCallback != null)
                    mUpdateDotsCallback(Name, false);
            }
            else
            {
                tbScheduleTime.Text = timeText;

                // Only flip the colors if going from no hour -> an hour
                if (mNoHour)
                {
                    // Going from Off to a time swaps once; a later change such as 08:00 to 09:30
                    // only changes the text.
                    var tmp = ControlColorLow;
                    ControlColorLow = ControlColor;
                    ControlColor = tmp;
                    mNoHour = false;
                }

                if (mUpdateDotsCallback != null)
                    mUpdateDotsCallback(Name, true);
            }
        }

        //-----------------------------------------------------------------------------
        // delegate declaration
        public delegate void UpdateDailyAndWeeklyDotsDelegate(string controlName, bool enabled);
    }
}
