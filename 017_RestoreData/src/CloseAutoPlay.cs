/*
 * Closes system pop-ups that appear while a restore runs, such as AutoPlay dialogs, disk prompts
 * and Explorer windows for removable drives, by polling for them on a timer. A single static
 * polling timer is shared by three start methods and one stop method, so the first start call
 * fixes its period and handler until a stop clears it. The interval overload adds a deadline timer
 * that stops the polling after the given time. Each tick runs ClosePopupWindows, either marshalled
 * onto the WPF dispatcher or straight on the timer thread. It closes at most one matching window
 * per tick.
 */
using Alphaleonis.Win32.Filesystem;
using System;
using System.Text;
using System.Windows;
using System.Windows.Threading;

namespace RestoreData
{
    public class CloseAutoPlay
    {
        /// <summary>
        /// Non-null only while polling runs. While it is set, every start overload returns without
        /// change, so a 1-second dispatcher timer and a 5-second direct timer never run together.
        /// </summary>
        private static System.Timers.Timer mWindowCheckTimer;
        /// <summary>
        /// Deadline timer. It is non-null only between an interval start and its first Elapsed,
        /// when ClosePopupThreadAfterInterval stops and clears it.
        /// </summary>
        private static System.Timers.Timer mIntervalTimer;

        /// <summary>
        /// StartClosePopupThread
        /// </summary>
        /// <param name="interval">in milliseconds</param>
        public static void StartClosePopupThread(int interval)
        {
            try
            {
                // If polling was already started by the noInvoke overload, that 5-second timer is
                // kept, and the deadline below stops it instead.
                StartClosePopupThread();

                // A pending deadline is not replaced, so a second call with another interval keeps
                // the first one. Example: StartClosePopupThread(30000) polls every second and
                // stops polling about 30 seconds later.
                if (mIntervalTimer == null)
                {
                    mIntervalTimer = new System.Timers.Timer(interval); //milliseconds
                    mIntervalTimer.Elapsed += new System.Timers.ElapsedEventHandler(ClosePopupThreadAfterInterval);
                    mIntervalTimer.Enabled = true;
                }
            }
            catch (Exception ex)
            {
                Logging log = new Logging(Logging.LogFile.RestoreData);
                log.LogError("StartClosePopupThread (interval): Exception error=" + ex.Message);
            }
        }


        /// <summary>
        /// StartClosePopupThread
        /// </summary>
        public static void StartClosePopupThread()
        {
            try
            {
                if (mWindowCheckTimer == null)
                {
                    // System.Timers.Timer raises Elapsed on a thread-pool thread. ClosePopups is
                    // the handler that carries each tick onto the UI dispatcher.
                    mWindowCheckTimer = new System.Timers.Timer(1000); //milliseconds
                    mWindowCheckTimer.Elapsed += new System.Timers.ElapsedEventHandler(ClosePopups);
                    mWindowCheckTimer.Enabled = true;


                    if (Logging.IsDetailedLogging)
                    {
                        Logging log = new Logging(Logging.LogFile.RestoreData);
                        log.LogText("StartClosePopupThread: Auto-close popups STARTED!");
                    }

                }
            }
            catch (Exception ex)
            {
                Logging log = new Logging(Logging.LogFile.RestoreData);
                log.LogError("StartClosePopupThread: Exception error=" + ex.Message);
            }
        }
                

        /// <summary>
        /// StartClosePopupThread
        /// </summary>
        /// <param name="noInvoke">Use ClosePopupWindows with slower interval NO Dispatcher Invoke </param>
        public static void StartClosePopupThread(bool noInvoke)
        {
            try
            {
                if (mWindowCheckTimer == null)
                {
                    // Here ClosePopupWindows is the handler itself, so each 5-second tick runs on
                    // the thread-pool thread without touching the dispatcher.
                    mWindowCheckTimer = new System.Timers.Timer(5000); //milliseconds
                    mWindowCheckTimer.Elapsed += new System.Timers.ElapsedEventHandler(ClosePopupWindows);
                    mWindowCheckTimer.Enabled = true;


                    if (Logging.IsDetailedLogging)
                    {
                        Logging log = new Logging(Logging.LogFile.RestoreData);
                        log.LogText("StartClosePopupThread: Auto-close popups STARTED!");
                    }

                }
            }
            catch (Exception ex)
            {
                Logging log = new Logging(Logging.LogFile.RestoreData);
                log.LogError("StartClosePopupThread: Exception error=" + ex.Message);
            }
        }


        /// <summary>
        /// Stops the polling, then stops and clears the deadline timer on its first Elapsed. This
        /// makes the deadline act once and lets a later interval call create a fresh one.
        /// </summary>
        private static void ClosePopupThreadAfterInterval(object source, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                StopClosePopupThread();

                if (mIntervalTimer != null)
                {
                    mIntervalTimer.Stop();
                    mIntervalTimer = null;
                }
            }
            catch (Exception ex)
            {
                Logging log = new Logging(Logging.LogFile.RestoreData);
                log.LogError("ClosePopupThreadAfterInterval: Exception error=" + ex.Message);
            }
        }


        /// <summary>
        /// StopClosePopupThread
        /// </summary>
        public static void StopClosePopupThread()
        {
            try
            {
                if (mWindowCheckTimer != null)
                {
                    // Clearing the field is what allows a later start call to build a new timer.
                    // When no timer exists, this method does nothing.
                    mWindowCheckTimer.Stop();
                    mWindowCheckTimer = null;


                    if (Logging.IsDetailedLogging)
                    {
                        Logging log = new Logging(Logging.LogFile.RestoreData);
                        log.LogText("StopClosePopupThread: Auto-close popups STOPPED!");
                    }
                }
            }
            catch (Exception ex)
            {
                Logging log = new Logging(Logging.LogFile.RestoreData);
                log.LogError("StopClosePopupThread: Exception error=" + ex.Message);
            }
        }


        public static void ClosePopups(object source, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                // Invoke blocks the timer thread until ClosePopupWindows finishes on the UI
                // thread. An exception from the dispatcher call is logged by the catch below.
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new System.Threading.ThreadStart(
                delegate { ClosePopupWindows(source, e); }));

            }
            catch (Exception ex)
            {
                Logging log = new Logging(Logging.LogFile.RestoreData);
                log.LogError("ClosePopups: Exception error=" + ex.Message);
            }
        }


        public static void ClosePopupWindows(object source, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                if (OSVersionInfo.IsWinXp32or64)
                {
                    // Titles are tried in order, and the first non-zero handle wins. If several
                    // pop-ups are open at once, reordering these lookups changes which one closes
                    // on this tick.
                    IntPtr hwnd = IntPtr.Zero;
                    
                    //auto play dialog may have 2 hidden windows, ignore the other window
                    hwnd = NativeMethods.FindWindow(IntPtr.Zero, "Autoplay");
                    if (hwnd == IntPtr.Zero)
                    {
                        hwnd = NativeMethods.FindWindow(IntPtr.Zero, "自動再生"); //japanese
                    }
                    if (hwnd == IntPtr.Zero)
                    {
                        hwnd = NativeMethods.FindWindow(IntPtr.Zero, "Mixed Content"); //the title bar text when multiple CDs inserted
                    }
                    if (hwnd == IntPtr.Zero)
                    {
                        hwnd = NativeMethods.FindWindow(IntPtr.Zero, "混在したコンテンツ"); //the title bar text when multiple CDs inserted (Japanese)
                    }
                    if (hwnd == IntPtr.Zero)
                    {
                        hwnd = NativeMethods.FindWindow(IntPtr.Zero, "Microsoft Windows"); //windows 7 xp with the message Unformatted disk found in drive:<-xp mode drive
                    }
                    if (hwnd == IntPtr.Zero)
                    {
                        hwnd = NativeMethods.FindWindow(IntPtr.Zero, "Recycle Bin"); //System error class 32770
                    }
                    // A title match closes one window and returns, so the class check below runs
                    // only on ticks where no title matched.
                    if (hwnd != IntPtr.Zero)
                    {                        
                        NativeMethods.ShowWindow(hwnd, NativeMethods.ShowWindowCommand.SHOW); //show it first              
                        NativeMethods.SendMessage(hwnd, NativeMethods.WM_CLOSE, IntPtr.Zero, IntPtr.Zero); //then close it
                        return;
                    }


                    //Detailed check: ALWAYS MUST USE LAST
                    //Check for specific windows class
                    hwnd = NativeMethods.FindWindowByClass("#32770", null); //dialog class
                    if (hwnd != IntPtr.Zero)
                    {
                        // GetWindowText copies at most 300 characters, so only that much of the
                        // title is tested.
                        StringBuilder builder = new StringBuilder(300);
                        NativeMethods.GetWindowText(hwnd, builder, 300);

                        // Only a dialog whose title contains ":)" and not "Format" is closed. Any
                        // other #32770 dialog is left open.
                        if (builder.ToString().Contains(":)")) //smiley face
                        {
                            if (builder.ToString().Contains("Format") == false) /*avoid any Drive format windows*/
                            {
                                NativeMethods.ShowWindow(hwnd, NativeMethods.ShowWindowCommand.SHOW); //show it first

                                NativeMethods.SendMessage(hwnd, NativeMethods.WM_CLOSE, IntPtr.Zero, IntPtr.Zero); //then close it
                            }
                        }
                    }
                }
                else //WIN 7 or later
                {
                    // This list differs from the pre-Windows 7 one: "AutoPlay" is capitalized,
                    // there is no English "Mixed Content" entry, and two "Location is not
                    // available" titles are added.
                    IntPtr hwnd = IntPtr.Zero;

                    //auto play dialog may have 2 hidden windows, ignore the other window
                    hwnd = NativeMethods.FindWindow(IntPtr.Zero, "AutoPlay");
                    if (hwnd == IntPtr.Zero)
                    {
                        hwnd = NativeMethods.FindWindow(IntPtr.Zero, "自動再生"); //japanese
                    }
                    if (hwnd == IntPtr.Zero)
                    {
                        hwnd = NativeMethods.FindWindow(IntPtr.Zero, "混在したコンテンツ"); //the title bar text when multiple CDs inserted
                    }
                    if (hwnd == IntPtr.Zero)
                    {
                        hwnd = NativeMethods.FindWindow(IntPtr.Zero, "Microsoft Windows"); //windows 7 xp with the message Unformatted disk found in drive:<-xp mode drive
                    }
                    if (hwnd == IntPtr.Zero)
                    {
                        hwnd = NativeMethods.FindWindow(IntPtr.Zero, "Recycle Bin"); //System error class 32770
                    }                                        
                    if (hwnd == IntPtr.Zero)
                    {
                        hwnd = NativeMethods.FindWindow(IntPtr.Zero, "Location is not available"); //explorer file explorer failed - removable disk
                    }
                    if (hwnd == IntPtr.Zero)
                    {
                        hwnd = NativeMethods.FindWindow(IntPtr.Zero, "場所が利用できません"); //explorer file explorer failed - removable disk (Japanese)
                    }
                    if (hwnd == IntPtr.Zero)
                    {
                        // Explorer folder windows are only a fallback when no titled pop-up was
                        // found; an unmatched Explorer window is dropped so the later checks
                        // still run.
                        hwnd = NativeMethods.FindWindowByClass("CabinetWClass", null);
                        if (hwnd != IntPtr.Zero)
                        {
                            StringBuilder builder = new StringBuilder(300);
                            NativeMethods.GetWindowText(hwnd, builder, 300);
                            
                            // The window is kept if its title contains ":)", ends in ":\" (for
                            // example "D:\"), or contains "Location is not available". A title
                            // such as "Documents" is reset to zero, so it is never closed.
                            if ((builder.ToString().Contains(":)") == false) && 
                                (builder.ToString().EndsWith(":\\") == false) && 
                                (builder.ToString().Contains("Location is not available") == false)) //look for specific explorer window
                            {
                                //Unknown explorer window, ignore 
                                hwnd = IntPtr.Zero;
                            }
                        }
                    }

                    // On this branch the window is hidden rather than shown before WM_CLOSE.
                    // SendMessage waits until the window has handled the message.
                    if (hwnd != IntPtr.Zero)
                    {
                        new Logging(Logging.LogFile.RestoreData).LogText("ClosePopupWindows: Found Window to Close");
                        
                        NativeMethods.ShowWindow(hwnd, NativeMethods.ShowWindowCommand.HIDE); //hide it first             
                        NativeMethods.SendMessage(hwnd, NativeMethods.WM_CLOSE, IntPtr.Zero, IntPtr.Zero); //then close it
                        return;
                    }


                    //Detailed check: ALWAYS MUST USE LAST
                    if (OSVersionInfo.IsWin7)
                    {
                        //Check for specific windows class: bitlocker
                        hwnd = NativeMethods.FindWindowByClass("CabinetWClass", null); //win explorer folder class
                        // This runs only on Windows 7 and only when nothing above matched. Any
                        // Explorer window found here was already rejected by the fallback, so it
                        // is closed only if its title contains "BitLocker Drive Encryption".
                        if (hwnd != IntPtr.Zero)
                        {
                            StringBuilder builder = new StringBuilder(300);
                            NativeMethods.GetWindowText(hwnd, builder, 300);

                            if (builder.ToString().Contains("BitLocker Drive Encryption")) //bitlocker system popup in W7 explorer
                            {
                                new Logging(Logging.LogFile.RestoreData).LogText("ClosePopupWindows: Found Window to Close");
                                
                                NativeMethods.ShowWindow(hwnd, NativeMethods.ShowWindowCommand.HIDE); //hide it first

                                NativeMethods.SendMessage(hwnd, NativeMethods.WM_CLOSE, IntPtr.Zero, IntPtr.Zero); //then close it
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors from the native lookups or the closing calls are logged here, not
                // rethrown, so one failed tick does not stop later ticks.
                Logging log = new Logging(Logging.LogFile.RestoreData);
                log.LogError("ClosePopupWindows: Exception error=" + ex.Message);
            }
        }
    }
}
