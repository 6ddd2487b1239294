/*
 * Turns a backup job's stored schedule into Windows Task Scheduler tasks, removes them again, and
 * builds a few one-off tasks that start helper programs at logon or after a short delay.
 * CreateBackupJobSchedule reads the job's BackupSchedule from the shared BackupConfig instance and
 * runs CreateTriggerList twice, once for incremental runs and once for full runs. fullBackupMask
 * decides the split, so every configured time lands in exactly one of the two tasks. Each job task
 * starts ScheduleLauncher.exe from the program's own folder with the job GUID on its command line.
 * Task names are built from Logging.GetProductString, the job GUID and a suffix, and the remove
 * methods find tasks only by rebuilding those same strings, so the formats must stay in step. Each
 * method opens its own TaskService and disposes it before returning.
 */
using System;

using Microsoft.Win32.TaskScheduler;

using Alphaleonis.Win32.Filesystem;

using BackupUtilities;

namespace BackupServer
{
    /// <summary>
    /// Has no instance fields, so every call works straight against the scheduler and the shared
    /// BackupConfig.
    /// </summary>
    public class BackupScheduler
    {
        #region Public properties and methods

        public BackupScheduler()
        {
        }

        /// <summary>
        /// Returns 0 when both passes finish, or the HRESULT of the exception that stopped them. A
        /// failure in the full pass leaves an incremental task already registered in the first pass
        /// in place.
        /// </summary>
        public int CreateBackupJobSchedule(Guid jobGuid)
        {
            int hr = 0;
            try
            {
                using (TaskService ts = new TaskService())
                {
                    // The schedule is read once here, but the shutdown and backup-type flags below
                    // are read again through the same indexer.
                    BackupUtilities.BackupConfig.BackupSchedule backupSchedule = BackupUtilities.BackupConfig.Instance[jobGuid].Schedule;
                    // Pass 0 builds the incremental task and pass 1 the full task; the pass number
                    // also picks the name suffix and the extra switch.
                    for (int isFull = 0; isFull < 2; isFull++)
                    {
                        TaskDefinition td = ts.NewTask();

                        td.RegistrationInfo.Description = Logging.GetProductString + " Backup Schedule";

                        // On systems other than XP, the task uses S4U logon, so it can run whether
                        // or not the user is logged on without a stored password. On XP the
                        // principal keeps its defaults.
                        if (!OSVersionInfo.IsWinXp32or64)
                            td.Principal.LogonType = TaskLogonType.S4U;

                        // The battery settings are cleared and WakeToRun is set, so a scheduled
                        // backup still starts on battery power and can wake the machine.
                        td.Settings.DisallowStartIfOnBatteries = false;
                        td.Settings.StopIfGoingOnBatteries = false;
                        td.Settings.WakeToRun = true;

                        if (!OSVersionInfo.IsWinXp32or64)
                            td.Principal.RunLevel = TaskRunLevel.Highest;

                        // Fills td.Triggers only with the times whose full/incremental bit matches
                        // this pass.
                        CreateTriggerList(backupSchedule, td, (isFull == 1));

                        // A pass with no matching times registers nothing. Nothing in this method
                        // deletes a task of that name left from earlier, so it stays as it was.
                        if (td.Triggers.Count > 0)
                        {
                            // The launcher is looked up beside the running assembly.
                            string directory = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                            string arguments = string.Empty;
                            string taskPath = string.Empty;

                            // arguments holds the quoted executable path and taskPath holds its
                            // command line; ExecAction takes them in that order, followed by the
                            // working directory.
                            arguments = "\"" + directory + "\\ScheduleLauncher.exe\"";
                            taskPath = "/GUID " + jobGuid.ToString();
                            if (BackupUtilities.BackupConfig.Instance[jobGuid].Schedule.IsShutdownOnComplete)
                                taskPath += " /shutdown";
                            // Example: with shutdown on, the full pass of a data backup gets
                            // "/GUID <guid> /shutdown /TASKSCHEDULER /FULL", while the incremental
                            // pass of the same job ends at /TASKSCHEDULER.
                            taskPath += " /TASKSCHEDULER";
                            // The full pass adds /FULL when IsDataBackup is set and /FullSystem
                            // otherwise.
                            if (isFull == 1)
                                taskPath = (BackupUtilities.BackupConfig.Instance[jobGuid].Schedule.IsDataBackup) ? taskPath + " /FULL" : taskPath + " /FullSystem";

                            td.Actions.Add(new ExecAction(arguments, taskPath, directory));

                            string taskName2 = string.Empty;
                            // Gives "<product> - <guid> - Incremental" or "<product> - <guid> -
                            // Full", the exact strings RemoveBackupJobSchedule rebuilds to delete
                            // them.
                            taskName2 = Logging.GetProductString + " - " + jobGuid + " - " + (isFull == 0 ? "Incremental" : "Full");
                            // Registering under an existing name replaces that task. The
                            // definition is then read back from the scheduler and registered a
                            // second time under the same name.
                            ts.RootFolder.RegisterTaskDefinition(taskName2, td);
            
                            td = ts.GetTask(taskName2).Definition;
                            ts.RootFolder.RegisterTaskDefinition(taskName2, td);
                        }
                    }
                }
            }
            catch (System.Exception err)
            {
                // Any failure, from reading the config through registration, ends both passes and
                // is reported as an HRESULT.
                hr = System.Runtime.InteropServices.Marshal.GetHRForException(err);
                BackupServer.mServerLog.LogError("CreateBackupJobSchedule: ThreadProc Exception=" + hr);
            }

            return hr;
        }

        /// <summary>
        /// Adds to td one trigger for each nonzero slot in bs.triggers whose fullBackupMask bit
        /// matches isFull. Slot 0 with bit 0 is the daily time. The weekday slots are indexed by
        /// the JobScheduleDayOfWeek value and use mask bits from bit 1 upward. Slots 8 to 38, with
        /// bits 8 to 38, are days 1 to 31 of the month. Every trigger starts today at the decoded
        /// time.
        /// </summary>
        private void CreateTriggerList(BackupUtilities.BackupConfig.BackupSchedule bs, TaskDefinition td, bool isFull)
        {
            int nTrigger = bs.triggers[0];
            if (nTrigger != 0)
            {
                bool dailyIsFull = (bs.fullBackupMask & 1) == 1;
                // The two-sided test puts a slot in the full pass when its bit is set and in the
                // incremental pass when it is clear.
                if ((isFull && dailyIsFull) ||
                    (!isFull && !dailyIsFull))
                {
                    // Each slot packs the hour above the low byte and the minute in it. Example:
                    // 3614 (14*256+30) gives 14:30. An hour of 24 becomes 0, so 6144 schedules
                    // midnight while staying nonzero, since 0 marks an empty slot.
                    int hr = (nTrigger >> 8) == 24 ? 0 : (nTrigger >> 8);
                    int min = nTrigger & 255;

                    // DailyTrigger(1) repeats every day from the start boundary, which sets
                    // today's date and the decoded time of day.
                    td.Triggers.Add(new DailyTrigger(1)
                    {
                        StartBoundary = new DateTime(DateTime.Now.Year,
                            DateTime.Now.Month,
                            DateTime.Now.Day,
                            hr,
                            min,
                            0)
                    });
                }
            }

            // Weekday bits start at bit 1 (value 2), just above the daily bit.
            UInt64 mask = (UInt64)2;
            for (BackupUtilities.BackupConfig.JobScheduleDayOfWeek dayOfWeek = BackupUtilities.BackupConfig.JobScheduleDayOfWeek.SUNDAY; dayOfWeek <= BackupUtilities.BackupConfig.JobScheduleDayOfWeek.SATURDAY; dayOfWeek++)
            {
                bool dayIsFull = (bs.fullBackupMask & mask) != 0;
                if ((isFull && dayIsFull) ||
                    (!isFull && !dayIsFull))
                {
                    nTrigger = bs.triggers[(int)dayOfWeek];
                    if (nTrigger != 0)
                    {
                        int hr = (nTrigger >> 8) == 24 ? 0 : (nTrigger >> 8);
                        int min = nTrigger & 255;

                        td.Triggers.Add(new WeeklyTrigger((DaysOfTheWeek)GetDayOfWeek(dayOfWeek),
                            1)
                        {
                            StartBoundary = new DateTime(DateTime.Now.Year,
                            DateTime.Now.Month,
                            DateTime.Now.Day,
                            hr,
                            min,
                            0)
                        });
                    }
                }
                // The shift sits outside the if, so bit and day stay aligned even for days that
                // get no trigger.
                mask <<= 1;
            }

            // Monthly bits start at bit 8 (256), so the slot index and the bit number are the
            // same, from 8 to 38.
            mask = (UInt64)256;
            for (byte monthlyDayOfMonth = 8; monthlyDayOfMonth <= 38; monthlyDayOfMonth++)
            {
                bool dayIsFull = (bs.fullBackupMask & mask) != 0;
                if ((isFull && dayIsFull) ||
                    (!isFull && !dayIsFull))
                {
                    nTrigger = bs.triggers[monthlyDayOfMonth];
                    if (nTrigger != 0)
                    {
                        int hr = (nTrigger >> 8) == 24 ? 0 : (nTrigger >> 8);
                        int min = nTrigger & 255;

                        // Example: slot 22 with bit 22 set in fullBackupMask gives a full-pass
                        // trigger on day 15 (22 - 7) of every month.
                        td.Triggers.Add(new MonthlyTrigger((Int32)(monthlyDayOfMonth - 7), MonthsOfTheYear.AllMonths)
                        {
                            StartBoundary = new DateTime(DateTime.Now.Year,
                            DateTime.Now.Month,
                            DateTime.Now.Day,
                            hr,
                            min,
                            0)
                        });
                    }
                }
                mask <<= 1;
            }
        }

        /// <summary>
        /// Guid.Empty removes tasks by substring match across the root folder; any other GUID
        /// deletes only that job's Incremental and Full tasks. Returns 0 in every path, because
        /// failures are only logged.
        /// </summary>
        public int RemoveBackupJobSchedule(Guid jobGuid, bool allBackupSchedules)
        {
            int hr = 0;
            using (TaskService ts = new TaskService())
            {
                if (jobGuid == Guid.Empty)
                {
                    try
                    {
                        // With allBackupSchedules true, the match needs "<product> - ". With
                        // false, the bare product string is enough, so it also catches names that
                        // contain the product string without that separator.
                        string taskStr = allBackupSchedules ? Logging.GetProductString + " - " : Logging.GetProductString;
                        foreach (Task task in ts.RootFolder.Tasks)
                        {
                            // The test is a substring match anywhere in the task name.
                            if (task.Name.IndexOf(taskStr) != -1)
                            {
                                ts.RootFolder.DeleteTask(task.Name);
                            }
                        }
                    }
                    catch (System.Exception err)
                    {
                        BackupServer.mServerLog.LogError("RemoveBackupJobSchedule: Remove all application tasks exception=" + System.Runtime.InteropServices.Marshal.GetHRForException(err));
                    }
                }
                else
                {
                    string taskName = string.Empty;
                    try
                    {
                        // Each name is checked with GetTask first, so a job that has only one of
                        // its two tasks is handled without error.
                        taskName = Logging.GetProductString + " - " + jobGuid + " - Incremental";
                        if (ts.GetTask(taskName) != null)
                        {
                            ts.RootFolder.DeleteTask(taskName);
                            BackupServer.mServerLog.LogText("RemoveBackupJobSchedule: DeleteTask -> " + taskName);
                        }
                        taskName = Logging.GetProductString + " - " + jobGuid + " - Full";
                        if (ts.GetTask(taskName) != null)
                        {
                            ts.RootFolder.DeleteTask(taskName);
                            BackupServer.mServerLog.LogText("RemoveBackupJobSchedule: DeleteTask -> " + taskName);
                        }
                    }
                    catch (System.Exception err)
                    {
                        BackupServer.mServerLog.LogError("RemoveBackupJobSchedule: Remove schedules for single job exception=" + System.Runtime.InteropServices.Marshal.GetHRForException(err));
                    }
                }
            }

            return hr;
        }

        /// <summary>
        /// Registers a task that starts workingDir\name with args at every logon, but only if no
        /// task called taskName exists yet. An existing task is left unchanged, even when its
        /// settings differ.
        /// </summary>
        public void CreateLogonScheduledTask(string taskName,
                                                    string workingDir,
                                                    string args,
                                                    string name)
        {
            try
            {
                using (TaskService ts = new TaskService())
                {
                    if (ts.GetTask(taskName) != null)
                        return;

                    TaskDefinition td = ts.NewTask();
                    if (!OSVersionInfo.IsWinXp32or64)
                        td.Principal.LogonType = TaskLogonType.S4U;
                    td.Settings.DisallowStartIfOnBatteries = false;
                    td.Settings.StopIfGoingOnBatteries = false;
                    // XP gets a 999-hour limit, while later systems get TimeSpan.Zero.
                    td.Settings.ExecutionTimeLimit = OSVersionInfo.IsWinXp32or64 ? TimeSpan.FromHours(999) : TimeSpan.Zero;
                    if (!OSVersionInfo.IsWinXp32or64)
                        td.Principal.RunLevel = TaskRunLevel.Highest;

                    td.Triggers.Add(new LogonTrigger());
                    // The executable path is quoted so a working directory containing spaces still
                    // resolves.
                    td.Actions.Add(new ExecAction("\"" + workingDir + "\\" + name + "\"",
                        args,
                        workingDir));
                    ts.RootFolder.RegisterTaskDefinition(taskName, td);                    
                }
            }
            catch (System.Exception err)
            {
                BackupServer.mServerLog.LogError("CreateLogonScheduledTask: Exception: " + System.Runtime.InteropServices.Marshal.GetHRForException(err));
            }
        }

        /// <summary>
        /// Replaces any pending delay task for the job with a one-shot task that starts
        /// BackupSettings.exe for that job five minutes from now. Example: called at 10:00, the
        /// trigger fires at 10:05, expires at 12:05, and the task becomes eligible for deletion one
        /// minute later.
        /// </summary>
        public void CreateDelayedJobSchedule(Guid jobGuid)
        {
            try
            {
                using (TaskService ts = new TaskService())
                {
                    string taskName;
                    // Delete previous job if it exists
                    taskName = Logging.GetProductString + " - DELAY - " + jobGuid;
                    if (ts.GetTask(taskName) != null)
                    {
                        ts.RootFolder.DeleteTask(taskName);
                        BackupServer.mServerLog.LogText("CreateDelayedJobSchedule: Deleted previous task");
                    }

                    TaskDefinition td = ts.NewTask();
                    if (!OSVersionInfo.IsWinXp32or64)
                        td.Principal.LogonType = TaskLogonType.S4U;
                    // DeleteExpiredTaskAfter counts from the trigger's end boundary, which is set
                    // below.
                    td.Settings.DeleteExpiredTaskAfter = TimeSpan.FromMinutes(1);
                    BackupServer.mServerLog.LogText("CreateDelayedJobSchedule: Create new task");
                    td.Settings.DisallowStartIfOnBatteries = false;
                    td.Settings.StopIfGoingOnBatteries = false;
                    td.Settings.ExecutionTimeLimit = OSVersionInfo.IsWinXp32or64 ? TimeSpan.FromHours(999) : TimeSpan.Zero;
                    if (!OSVersionInfo.IsWinXp32or64)
                        td.Principal.RunLevel = TaskRunLevel.Highest;
                    BackupServer.mServerLog.LogText("CreateDelayedJobSchedule: Set task parameters");
                    using (TimeTrigger tt = new TimeTrigger())
                    {
                        td.Triggers.Add(tt);
                        tt.StartBoundary = DateTime.Now.AddMinutes(5);
                        // The end boundary closes the two-hour window for the trigger, and the
                        // one-minute deletion counts from it.
                        tt.EndBoundary = tt.StartBoundary.AddHours(2);
                    }
                    BackupServer.mServerLog.LogText("CreateDelayedJobSchedule: Create task triggers");
                    string directory = Alphaleonis.Win32.Filesystem.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                    string arguments = string.Empty;
                    string taskPath = string.Empty;

                    arguments = "\"" + directory + "\\BackupSettings.exe\"";
                    // Unlike the recurring job tasks, this command line carries no /shutdown or
                    // full-backup switch.
                    taskPath = "/GUID " + jobGuid.ToString() + " /TASKSCHEDULER";

                    td.Actions.Add(new ExecAction(arguments, taskPath, directory));
                    BackupServer.mServerLog.LogText("CreateDelayedJobSchedule: Create task launch action");

                    ts.RootFolder.RegisterTaskDefinition(taskName, td);
                    BackupServer.mServerLog.LogText("CreateDelayedJobSchedule: Register root folder task");
                    // As in CreateBackupJobSchedule, the stored definition is read back and
                    // registered again under the same name.
                    td = ts.GetTask(taskName).Definition;
                    ts.RootFolder.RegisterTaskDefinition(taskName, td);
                    BackupServer.mServerLog.LogText("CreateDelayedJobSchedule: Re-register task");
                }
            }
            catch (System.Exception err)
            {
                // Only the exception message is logged here, not an HRESULT as in the job methods.
                BackupServer.mServerLog.LogError("CreateDelayedJobSchedule: Exception: " + err.Message);
            }
        }

        /// <summary>
        /// Replaces the DRIVERREBOOT task with one that starts BackupSettings.exe /LicenseOK
        /// /DriverReboot at every logon. The task stays registered until RemoveDriverRebootSchedule
        /// deletes it.
        /// </summary>
        public void CreateDriverRebootSchedule()
        {
            try
            {
                using (TaskService ts = new TaskService())
                {
                    string taskName;
                    // Delete previous job if it exists
                    taskName = Logging.GetProductString + " - DRIVERREBOOT";
                    // This name must match the one RemoveDriverRebootSchedule builds.
                    if (ts.GetTask(taskName) != null)
                    {
                        ts.RootFolder.DeleteTask(taskName);
                        BackupServer.mServerLog.LogText("CreateDriverRebootSchedule: Deleted reboot task");
                    }

                    TaskDefinition td = ts.NewTask();
                    if (!OSVersionInfo.IsWinXp32or64)
                        td.Principal.LogonType = TaskLogonType.S4U;
                    td.Settings.DisallowStartIfOnBatteries = false;
                    td.Settings.StopIfGoingOnBatteries = false;
                    td.Settings.ExecutionTimeLimit = OSVersionInfo.IsWinXp32or64 ? TimeSpan.FromHours(999) : TimeSpan.Zero;
                    if (!OSVersionInfo.IsWinXp32or64)
                        td.Principal.RunLevel = TaskRunLevel.Highest;

                    string directory = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                    td.Triggers.Add(new LogonTrigger());
                    td.Actions.Add(new ExecAction("\"" + directory + "\\BackupSettings.exe\"",
                        "/LicenseOK /DriverReboot",
                        directory));
                    ts.RootFolder.RegisterTaskDefinition(taskName, td);            
                    td = ts.GetTask(taskName).Definition;
                    ts.RootFolder.RegisterTaskDefinition(taskName, td);
                    BackupServer.mServerLog.LogText("CreateDriverRebootSchedule: Exit");
                }
            }
            catch (System.Exception err)
            {
                BackupServer.mServerLog.LogError("CreateDriverRebootSchedule: Exception: " + err.Message);
            }
        }

        public void RemoveDriverRebootSchedule()
        {
            try
            {
                using (TaskService ts = new TaskService())
                {
                    string taskName;
                    // Delete previous job if it exists
                    taskName = Logging.GetProductString + " - DRIVERREBOOT";
                    // When the task does not exist, the method only returns, so a second call
                    // changes nothing.
                    if (ts.GetTask(taskName) != null)
                    {
                        ts.RootFolder.DeleteTask(taskName);
                        BackupServer.mServerLog.LogText("RemoveDriverRebootSchedule: Deleted reboot task");
                    }
                }
            }
            catch (System.Exception err)
            {
                BackupServer.mServerLog.LogError("RemoveDriverRebootSchedule: Exception: " + err.Message);
            }
        }

        /// <summary>
        /// Maps each config day to the matching scheduler day flag. Any value outside
        /// SUNDAY..SATURDAY gives AllDays, which would make a weekly trigger fire every day.
        /// </summary>
        public static Microsoft.Win32.TaskScheduler.DaysOfTheWeek GetDayOfWeek(BackupUtilities.BackupConfig.JobScheduleDayOfWeek input)
        {
            switch (input)
            {
                case (BackupUtilities.BackupConfig.JobScheduleDayOfWeek.SUNDAY):
                    return Microsoft.Win32.TaskScheduler.DaysOfTheWeek.Sunday;
                case (BackupUtilities.BackupConfig.JobScheduleDayOfWeek.MONDAY):
                    return Microsoft.Win32.TaskScheduler.DaysOfTheWeek.Monday;
                case (BackupUtilities.BackupConfig.JobScheduleDayOfWeek.TUESDAY):
                    return Microsoft.Win32.TaskScheduler.DaysOfTheWeek.Tuesday;
                case (BackupUtilities.BackupConfig.JobScheduleDayOfWeek.WEDNESDAY):
                    return Microsoft.Win32.TaskScheduler.DaysOfTheWeek.Wednesday;
                case (BackupUtilities.BackupConfig.JobScheduleDayOfWeek.THURSDAY):
                    return Microsoft.Win32.TaskScheduler.DaysOfTheWeek.Thursday;
                case (BackupUtilities.BackupConfig.JobScheduleDayOfWeek.FRIDAY):
                    return Microsoft.Win32.TaskScheduler.DaysOfTheWeek.Friday;
                case (BackupUtilities.BackupConfig.JobScheduleDayOfWeek.SATURDAY):
                    return Microsoft.Win32.TaskScheduler.DaysOfTheWeek.Saturday;
                default:
                    return Microsoft.Win32.TaskScheduler.DaysOfTheWeek.AllDays;
            }
        }

        /// <summary>
        /// Holds the value BackupConfig.Instance returned when the class's static fields were
        /// initialized.
        /// </summary>
        public static BackupConfig mBackupConfig = BackupConfig.Instance;

        #endregion // Public properties and methods
    }
}
