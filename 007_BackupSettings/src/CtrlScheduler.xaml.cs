using System;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using BackupSettings.Model;
using BackupSettings.Resources;
using BackupUtilities;

namespace BackupSettings
{
    /// <summary>
    /// Interaction logic for CtrlScheduler.xaml: one CalendarDate tile per slot of the job's
    /// BackupSchedule.triggers ([0] daily, [1..7] Sunday..Saturday, [8..38] days 1..31 of the
    /// month); tile n has the mask bit 1 &lt;&lt; n.
    /// </summary>
    public partial class CtrlScheduler : UserControl
    {
        private static MainWindow mMainWin = Application.Current.MainWindow as MainWindow;

        public FlashingCaption mFlashingTextBinding = new FlashingCaption();

        /// <summary>
        /// The job's fullBackupMask while it is edited; the tiles set and clear their bits.
        /// </summary>
        public ulong mBackupMask;
        public BackupType mBackupType;

        private readonly CalendarDate[] mTiles = new CalendarDate[39];
        private Guid mJobId;

        public CtrlScheduler()
        {
            InitializeComponent();
            SchedulerCaption.DataContext = mFlashingTextBinding;
            mMainWin.FormatText(ref SchedulerCaption, MainWindow.UiType.SmallCaption);

            string[] dayNames = CultureInfo.CurrentCulture.DateTimeFormat.DayNames;
            for (int slot = 0; slot < mTiles.Length; slot++)
            {
                CalendarDate tile = new CalendarDate { Name = "calSlot" + slot, mTriggerIndex = 1UL << slot, ControlColor = "LightGray", ControlColorLow = "SteelBlue" };
                if (slot == 0)
                {
                    tile.DayOfWeek = AppStrings.Scheduler_Daily;
                    tile.mTitle = AppStrings.Scheduler_EveryDay;
                }
                else if (slot < 8)
                {
                    tile.DayOfWeek = CultureInfo.CurrentCulture.DateTimeFormat.AbbreviatedDayNames[slot - 1];
                    tile.mTitle = AppStrings.Scheduler_EveryWeekday.Replace("@", dayNames[slot - 1]);
                }
                else
                {
                    tile.DayOfMonth = (slot - 7).ToString();
                    tile.mTitle = AppStrings.Scheduler_DayOfMonth.Replace("@", (slot - 7).ToString());
                }
                mTiles[slot] = tile;
                (slot < 8 ? gridWeek : gridMonth).Children.Add(tile);
            }

            InitializeSchedule();
        }

        /// <summary>
        /// Shows the current job's schedule. Jobs that always run full (VHD system backups) get no
        /// full/incremental choice in the time selector.
        /// </summary>
        public void InitializeSchedule()
        {
            try
            {
                BackupJobs job = MainWindow.mJobs.mCurrentJob;
                mJobId = job.JobId;
                mBackupType = job.IsVhdSystemBackup ? BackupType.FullBackup : (job.IsDataBackup ? BackupType.DataBackup : BackupType.SystemBackup);
                mBackupMask = job.Schedule.fullBackupMask;
                for (int slot = 0; slot < mTiles.Length; slot++)
                {
                    int trigger = job.Schedule.triggers[slot];
                    mTiles[slot].SetControlColor(trigger == 0 ? AppStrings.Scheduler_chkOff
                        : DateTime.Today.Add(new TimeSpan((trigger >> 8) % 24, trigger & 0xFF, 0)).ToShortTimeString());
                }
            }
            catch (Exception ex)
            {
                MainWindow.mAppLog.LogError("InitializeSchedule: Exception=" + ex.Message);
            }
        }

        /// <summary>
        /// A tile got a new time (text as the tile shows it); the off caption clears its slot.
        /// </summary>
        public void UpdateTriggerList(ulong triggerIndex, bool isFullBackup, string time)
        {
            int slot = 0;
            while ((triggerIndex >> slot) > 1)
            {
                slot++;
            }
            BackupSchedule schedule = MainWindow.mJobs.mCurrentJob.Schedule;
            schedule.triggers[slot] = (time == AppStrings.Scheduler_chkOff || time == string.Empty) ? 0 : ToTrigger(time);
            schedule.triggerCount = Array.FindAll(schedule.triggers, trigger => trigger != 0).Length;
            MainWindow.mAppLog.LogText("UpdateTriggerList: slot=" + slot + " time=" + time + " full=" + isFullBackup);
        }

        /// <summary>
        /// Rebuilds the job's triggers from the tiles (a removed tile only cleared its mask bit),
        /// saves the job and has the server rebuild its tasks ("/R" removes them when no trigger
        /// is left).
        /// </summary>
        public void FlushAndRebuildSchedule()
        {
            try
            {
                BackupJobs job = MainWindow.mJobs.mCurrentJob;
                // The page still shows another job's schedule until it is displayed again.
                if (job == null || job.JobId != mJobId)
                {
                    return;
                }

                for (int slot = 0; slot < mTiles.Length; slot++)
                {
                    string time = mTiles[slot].tbScheduleTime.Text;
                    job.Schedule.triggers[slot] = (time == AppStrings.Scheduler_chkOff || time == string.Empty) ? 0 : ToTrigger(time);
                }
                job.Schedule.triggerCount = Array.FindAll(job.Schedule.triggers, trigger => trigger != 0).Length;
                job.Schedule.fullBackupMask = mBackupMask;
                job.FlushJobChanges();

                PipeServer.MessageStruct message = new PipeServer.MessageStruct();
                message.id = PipeServer.MessageFlag.CreateSchedule;
                message.message = "/GUID " + job.JobId + (job.Schedule.triggerCount == 0 ? " /R" : string.Empty);
                MainWindow.mServicePipe.SendMessage(message);
                MainWindow.mAppLog.LogText("FlushAndRebuildSchedule: SendMessage=CreateSchedule triggers=" + job.Schedule.triggerCount + " mask=0x" + mBackupMask.ToString("X"));
            }
            catch (Exception ex)
            {
                MainWindow.mAppLog.LogError("FlushAndRebuildSchedule: Exception=" + ex.Message);
            }
        }

        /// <summary>
        /// The schedule was turned off: every tile off and no full backups.
        /// </summary>
        public void ResetJobSchedule()
        {
            mBackupMask = 0;
            foreach (CalendarDate tile in mTiles)
            {
                tile.SetControlColor(AppStrings.Scheduler_chkOff);
            }
        }

        /// <summary>
        /// hour &lt;&lt; 8 | minute; midnight is hour 24, since 0 means "off".
        /// </summary>
        private static int ToTrigger(string time)
        {
            DateTime dt = DateTime.Parse(time, Thread.CurrentThread.CurrentCulture);
            return ((dt.Hour == 0 ? 24 : dt.Hour) << 8) | dt.Minute;
        }
    }
}
