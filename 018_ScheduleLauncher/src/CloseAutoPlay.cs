using BackupUtilities;

using System;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

using Timer = System.Timers.Timer;

namespace BackupUtilities
{
	/// <summary>
	/// Closes AutoPlay, Explorer and related dialogs by polling top-level windows on a timer. All
	/// state is static, so at most one poller runs per process at a time.
	/// </summary>
	public class CloseAutoPlay
	{
		/// <summary>
		/// Window message that asks a window to close as if the user had dismissed it.
		/// </summary>
		private const uint WM_CLOSE = 0x0010;

		/// <summary>
		/// Polling timer. Null means no poller is running, and the Start methods test this so they
		/// never create a second one.
		/// </summary>
		private static Timer mWindowCheckTimer;
		/// <summary>
		/// Timer that stops the poller once. Null when no stop is pending.
		/// </summary>
		private static Timer mIntervalTimer;
				
		/// <summary>
		/// Starts the 1-second poller and, unless a stop is already pending, a timer that stops it
		/// after interval milliseconds. For example, 10000 stops polling after about 10 s. Zero or
		/// a negative interval makes the Timer constructor throw. That is caught and logged, and
		/// the poller started above keeps running until StopClosePopupThread.
		/// </summary>
		public static void StartClosePopupThread(int interval)
		{
			try
			{
				// start main timer;
                StartClosePopupThread();

                // of interval timer hasn't already been started
                if (mIntervalTimer == null)
				{
					mIntervalTimer = new Timer(interval);
					// System.Timers.Timer repeats by default, but the handler discards this timer
					// on its first firing, so it acts only once.
					mIntervalTimer.Elapsed += new System.Timers.ElapsedEventHandler(ClosePopupThreadAfterInterval);
					mIntervalTimer.Enabled = true;	// start interval timer
				}
			}
			catch (Exception e)
			{
                Logging mLog = new Logging(Logging.LogFile.BackupMonitor);
                mLog.LogError("StartClosePopupThread (interval): Exception error=" + e.Message);
			}
		}

        /// <summary>
        /// Polls every second and runs each check on the WPF dispatcher through ClosePopups, so
        /// Application.Current must exist.
        /// </summary>
        public static void StartClosePopupThread()
		{
			try
			{
				// incase it's already running
				if (mWindowCheckTimer == null)
				{
					mWindowCheckTimer = new Timer(1000);
					mWindowCheckTimer.Elapsed += new System.Timers.ElapsedEventHandler(ClosePopups);
					mWindowCheckTimer.Enabled = true;
                    
                    // Log only once
                    if(Logging.IsDetailedLogging)
                    {
                        Logging mLog = new Logging(Logging.LogFile.BackupMonitor);
                        mLog.LogText("StartClosePopupThread: Auto-close popups STARTED!");
                    }
                }
			}
			catch (Exception e)
			{
                Logging mLog = new Logging(Logging.LogFile.BackupMonitor);
				mLog.LogError("StartClosePopupThread: Exception error=" + e.Message);
			}
		}

        /// <summary>
        /// Polls every 5 seconds and calls ClosePopupWindows directly on the timer's thread-pool
        /// thread, without the dispatcher. It shares mWindowCheckTimer with the other overloads, so
        /// whichever starts first sets the period.
        /// </summary>
        public static void StartClosePopupThread(bool noInvoke)
        {
            try
            {
                // incase it's already running
                if (mWindowCheckTimer == null)
                {
                    mWindowCheckTimer = new Timer(5000); // 5 seconds is enough
                    mWindowCheckTimer.Elapsed += new System.Timers.ElapsedEventHandler(ClosePopupWindows);
                    mWindowCheckTimer.Enabled = true;

                    // Log only once
                    if (Logging.IsDetailedLogging)
                    {
                        Logging mLog = new Logging(Logging.LogFile.BackupMonitor);
                        mLog.LogText("StartClosePopupThread: Auto-close popups STARTED!");
                    }
                }
            }
            catch (Exception e)
            {
                Logging mLog = new Logging(Logging.LogFile.BackupMonitor);
                mLog.LogError("StartClosePopupThread: Exception error=" + e.Message);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. It stops polling and then clears this timer, so a later
        /// call to the interval overload can start a new one.
        /// </summary>
        private static void ClosePopupThreadAfterInterval(Object source, ElapsedEventArgs e)
		{
			try
			{
                // Stop 1st timer
                StopClosePopupThread();
		
				// stop and destroy 2nd timer
				if(mIntervalTimer != null)
				{
					mIntervalTimer.Stop();
					mIntervalTimer = null;	// at base interval timer has served its purpose
				}			
			}
			catch (Exception ex)
			{
                Logging mLog = new Logging(Logging.LogFile.BackupMonitor);
                mLog.LogError("ClosePopupThreadAfterInterval: Exception error=" + ex.Message);
			}
		}
		
		/// <summary>
		/// Does nothing when no poller is running. Nulling the timer lets the next Start create a
		/// fresh one.
		/// </summary>
		public static void StopClosePopupThread()
		{
			try
			{
				// kill the window checker timer if it exists
				if(mWindowCheckTimer != null)
				{
					mWindowCheckTimer.Stop();
					mWindowCheckTimer = null;
                    
                    // Log only once
                    if (Logging.IsDetailedLogging)
                    {
                        Logging mLog = new Logging(Logging.LogFile.BackupMonitor);
                        mLog.LogText("StopClosePopupThread: Auto-close popups STOPPED!");
                    }
                }
			}
			catch (Exception e)
			{
                Logging mLog = new Logging(Logging.LogFile.BackupMonitor);
				mLog.LogError("StopClosePopupThread: Exception error=" + e.Message);
			}
		}
				
		/// <summary>
		/// Invoke blocks the timer thread until the UI thread finishes the check. Elapsed can fire
		/// again on another thread while a slow check is still running.
		/// </summary>
		public static void ClosePopups(Object source, ElapsedEventArgs e)
		{
			try
			{
			    Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new ThreadStart(
					delegate()
					{
                        ClosePopupWindows(source, e);
						return;
					}));
			}
			catch (Exception er)
			{
                Logging mLog = new Logging(Logging.LogFile.BackupMonitor);
                mLog.LogError("ClosePopups: Exception error=" + er.Message);
			}
		}
		
		/// <summary>
		/// Closes at most one window per tick; any others wait for later ticks. FindWindow compares
		/// the whole caption, the captions are tried in the order listed, and the first hit wins.
		/// </summary>
		public static void ClosePopupWindows(Object source, ElapsedEventArgs e)
		{
			try
			{			
                // So the proper one close close for whatever OS
                if (OSVersionInfo.IsWinXp32or64)
                {
                    var mHwnd = IntPtr.Zero;

                    // Check for popups
                    mHwnd = NativeMethods.FindWindow(IntPtr.Zero, @"Autoplay");
                    // Check for foreign language - T
                    if (mHwnd == IntPtr.Zero)
                        mHwnd = NativeMethods.FindWindow(IntPtr.Zero, @"自動再生");
                    // Check for foreign language - T
                    if (mHwnd == IntPtr.Zero)
                        mHwnd = NativeMethods.FindWindow(IntPtr.Zero, @"Mixed Content");
                    // Check for foreign language - T
                    if (mHwnd == IntPtr.Zero)
                        mHwnd = NativeMethods.FindWindow(IntPtr.Zero, @"混在したコンテンツ");
                    // Check for top worthless one
                    if (mHwnd == IntPtr.Zero)
                        mHwnd = NativeMethods.FindWindow(IntPtr.Zero, @"Microsoft Windows");
                    // Check for recycle bin opening (localized?)
                    if (mHwnd == IntPtr.Zero)
                        mHwnd = NativeMethods.FindWindow(IntPtr.Zero, @"Recycle Bin");
                    // Found one close it
                    if (mHwnd != IntPtr.Zero)
                    {
                        // SendMessage waits until the target window has handled WM_CLOSE, so this
                        // tick ends only after that.
                        NativeMethods.ShowWindow(mHwnd, NativeMethods.ShowWindowCommand.WM_SHOWWINDOWMINIMIZED);
                        NativeMethods.SendMessage(mHwnd, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                    }
                    else
                    {
                        // Check for recycle bin opening with apostrophe as part of caption
                        mHwnd = NativeMethods.FindWindowByClass(@"#32770", null);
                        // #32770 is the standard dialog class. Only the first such window found is
                        // examined on each tick.
                        if (mHwnd != IntPtr.Zero)
                        {
                            StringBuilder caption = new StringBuilder(300);
                            NativeMethods.GetWindowText(mHwnd, caption, 300);
                            // Closes only captions containing ":)", and skips any that contain
                            // "Format".
                            if (caption.ToString().Contains(":)") && !caption.ToString().Contains("Format"))
                            {
                                NativeMethods.ShowWindow(mHwnd, NativeMethods.ShowWindowCommand.WM_SHOWWINDOWMINIMIZED);
                                NativeMethods.SendMessage(mHwnd, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                            }
                        }
                    }
                }
                else
                {
                    var mHwnd = IntPtr.Zero;

                    // Check for popups (localized?)
                    mHwnd = NativeMethods.FindWindow(IntPtr.Zero, @"AutoPlay");
                    // Check for foreign language - T
                    if (mHwnd == IntPtr.Zero)
                        mHwnd = NativeMethods.FindWindow(IntPtr.Zero, @"自動再生");
                    // Check for foreign language - T
                    if (mHwnd == IntPtr.Zero)
                        mHwnd = NativeMethods.FindWindow(IntPtr.Zero, @"混在したコンテンツ");
                    // Check for top worthless one
                    if (mHwnd == IntPtr.Zero)
                        mHwnd = NativeMethods.FindWindow(IntPtr.Zero, @"Microsoft Windows");
                    // Check for recycle bin opening (localized?)
                    if (mHwnd == IntPtr.Zero)
                        mHwnd = NativeMethods.FindWindow(IntPtr.Zero, @"Recycle Bin");
                    // Check for full access denied one
                    if (mHwnd == IntPtr.Zero)
                        mHwnd = NativeMethods.FindWindow(IntPtr.Zero, @"Location is not available");
                    // Check for full access denied - foreign language one
                    if (mHwnd == IntPtr.Zero)
                        mHwnd = NativeMethods.FindWindow(IntPtr.Zero, @"場所が利用できません");
                    // Find any open file explorers and close - W8 only?
                    if (mHwnd == IntPtr.Zero)
                    {
                        // Only the first Explorer window found is examined. If its caption passes
                        // none of the three tests, it is dropped so the Windows 7 check below
                        // still runs.
                        mHwnd = NativeMethods.FindWindowByClass("CabinetWClass", null);
                        if (mHwnd != IntPtr.Zero)
                        {
                            StringBuilder caption = new StringBuilder(300);
                            NativeMethods.GetWindowText(mHwnd, caption, 300);
                            // A caption ending in ":\\", e.g. "C:\\", counts as a match.
                            if (!caption.ToString().Contains(":)") && // recycle
                                !caption.ToString().EndsWith(":\\") && // this pc
                                !caption.ToString().Contains("Location is not available")) // I don't want this one!!!
                                mHwnd = IntPtr.Zero;
                        }
                    }
                    // Found one close it
                    if (mHwnd != IntPtr.Zero)
                    {
                        Logging mLog = new Logging(Logging.LogFile.BackupMonitor);
                        mLog.LogText("ClosePopupWindows: Found Window to Close");
                        // On this branch the window is hidden rather than minimised before it is
                        // closed.
                        NativeMethods.ShowWindow(mHwnd, NativeMethods.ShowWindowCommand.WM_SHOWWINDOWHIDE);
                        NativeMethods.SendMessage(mHwnd, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                        return;
                    }

                    // For windows 7
                    if(OSVersionInfo.IsWin7)
                    {
                        // Find any open file explorers and close - W8 only?
                        mHwnd = NativeMethods.FindWindowByClass("CabinetWClass", null);
                        if (mHwnd != IntPtr.Zero)
                        {
                            StringBuilder caption = new StringBuilder(300);
                            NativeMethods.GetWindowText(mHwnd, caption, 300);
                            // weird! just found out W7 launches explorer for encrypted drives
                            if (caption.ToString().Contains("BitLocker Drive Encryption"))
                            {
                                Logging mLog = new Logging(Logging.LogFile.BackupMonitor);
                                mLog.LogText("ClosePopupWindows: Found Window to Close");
                                NativeMethods.ShowWindow(mHwnd, NativeMethods.ShowWindowCommand.WM_SHOWWINDOWHIDE);
                                NativeMethods.SendMessage(mHwnd, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                            }
                        }
                    }
                }
			}
			catch (Exception er)
			{
                Logging mLog = new Logging(Logging.LogFile.BackupMonitor);
                mLog.LogError("ClosePopupWindows: Exception error=" + er.Message);
			}
		}
	}
}
