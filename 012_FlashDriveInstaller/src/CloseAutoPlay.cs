/*
 * Watches for certain Windows popup windows, such as AutoPlay, mixed-content, Recycle Bin and
 * "Location is not available" dialogs, and closes them by hiding or minimizing them and then
 * sending WM_CLOSE. A shared static timer, mWindowCheckTimer, drives the checks. The parameterless
 * start polls every second and runs each check on the WPF dispatcher, while the bool overload
 * polls every five seconds directly on the timer's thread. The interval overload also starts a
 * second timer whose tick stops both timers. The start methods create a check timer only when none
 * exists, and all errors are logged instead of thrown.
 */
using System;
using System.Threading;
using System.Timers;
public class CloseAutoPlay
{
    /// <summary>
    /// Shared polling timer set by either start overload and cleared by StopClosePopupThread; null
    /// means no checking is active.
    /// </summary>
    private static System.Timers.Timer mWindowCheckTimer;
    /// <summary>
    /// Deadline timer created by the interval overload; null when no deadline is pending.
    /// </summary>
    private static System.Timers.Timer mIntervalTimer;
    /// <summary>
    /// The interval is in milliseconds, so passing 30000 stops checking about 30 seconds after the
    /// call. If checking is already running, only the deadline is added. A second call while a
    /// deadline is pending leaves the first deadline in place.
    /// </summary>
    public static void StartClosePopupThread(int interval)
    {
        try
        {
            // Starts or keeps the one-second dispatcher-based polling before arming the deadline.
            StartClosePopupThread();

            if (mIntervalTimer == null)
            {
                mIntervalTimer = new System.Timers.Timer(interval);
                mIntervalTimer.Elapsed += new ElapsedEventHandler(ClosePopupThreadAfterInterval);
                mIntervalTimer.Enabled = true;
            }
        }
        catch (Exception ex)
        {
            Logging log = new Logging(Logging.LogFile.Formatter);
            log.LogError("StartClosePopupThread (interval): Exception error=" + ex.Message);
        }
    }
    /// <summary>
    /// Each tick goes through ClosePopups, so a WPF Application.Current with a dispatcher must
    /// exist when the timer fires.
    /// </summary>
    public static void StartClosePopupThread()
    {
        try
        {
            if (mWindowCheckTimer == null)
            {
                mWindowCheckTimer = new System.Timers.Timer(1000);
                mWindowCheckTimer.Elapsed += new ElapsedEventHandler(ClosePopups);
                mWindowCheckTimer.Enabled = true;
                if ( Logging.IsDetailedLogging )
                { 
                    Logging log = new Logging(Logging.LogFile.Formatter);
                    log.LogText("StartClosePopupThread: Auto-close popups STARTED!");
                }
            }
        }
        catch (Exception ex)
        {
            Logging log = new Logging(Logging.LogFile.Formatter);
            log.LogError("StartClosePopupThread: Exception error=" + ex.Message);
        }
    }
    /// <summary>
    /// Polls every 5000 ms and calls ClosePopupWindows on the timer's pool thread, with no
    /// dispatcher involved.
    /// </summary>
    public static void StartClosePopupThread(bool noInvoke)
    {
        try
        {
            if (mWindowCheckTimer == null)
            {
                mWindowCheckTimer = new System.Timers.Timer(5000);
                mWindowCheckTimer.Elapsed += new ElapsedEventHandler(ClosePopupWindows);
                mWindowCheckTimer.Enabled = true;
                if ( Logging.IsDetailedLogging )
                { 
                    Logging log = new Logging(Logging.LogFile.Formatter);
                    log.LogText("StartClosePopupThread: Auto-close popups STARTED!");
                }
            }
        }
        catch (Exception ex)
        {
            Logging log = new Logging(Logging.LogFile.Formatter);
            log.LogError("StartClosePopupThread: Exception error=" + ex.Message);
        }
    }
    /// <summary>
    /// Runs on a thread-pool thread. It stops polling, then stops and clears its own timer so a
    /// later interval call can arm a fresh deadline.
    /// </summary>
    private static void ClosePopupThreadAfterInterval(object source, ElapsedEventArgs e)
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
            Logging log = new Logging(Logging.LogFile.Formatter);
            log.LogError("ClosePopupThreadAfterInterval: Exception error=" + ex.Message);
        }
    }

    /// <summary>
    /// Nulling the field lets the next start call create a new timer. A tick already running on
    /// another thread is not interrupted by Stop.
    /// </summary>
    public static void StopClosePopupThread()
    {
        try
        {
            if (mWindowCheckTimer != null)
            {
                mWindowCheckTimer.Stop();
                mWindowCheckTimer = null;
                if ( Logging.IsDetailedLogging )
                { 
                    Logging log = new Logging(Logging.LogFile.Formatter);
                    log.LogText("StopClosePopupThread: Auto-close popups STOPPED!");
                }
            }
        }
        catch (Exception ex)
        {
            Logging log = new Logging(Logging.LogFile.Formatter);
            log.LogError("StopClosePopupThread: Exception error=" + ex.Message);
        }
    }

    /// <summary>
    /// Invoke blocks the timer thread until the check finishes on the UI thread. If
    /// Application.Current is null, the resulting exception is caught and logged.
    /// </summary>
    public static void ClosePopups(Object source, ElapsedEventArgs e)
    {
        try
        {
            System.Windows.Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                    new ThreadStart(delegate
                    {
                        ClosePopupWindows(source, e);
                    })); 
        }
        catch (Exception ex)
        {
            Logging log = new Logging(Logging.LogFile.Formatter);
            log.LogError("ClosePopups: Exception error=" + ex.Message);
        }
    }

    /// <summary>
    /// At most one window is closed per call. Captions are tried in order, and the first window
    /// found is the one acted on.
    /// </summary>
    public static void ClosePopupWindows(Object source, ElapsedEventArgs e)
    {
        try
        {
            if ( OSVersionInfo.IsWinXp32or64 )
            {
                IntPtr windowHandle = IntPtr.Zero;
                // With no class given, FindWindow matches a top-level window whose title is
                // exactly this string.
                windowHandle = NativeMethods.FindWindow(IntPtr.Zero, "Autoplay");               // English
                if (windowHandle == IntPtr.Zero)
                {
                    windowHandle = NativeMethods.FindWindow(IntPtr.Zero, "自動再生");            // Japanese
                }
                if (windowHandle == IntPtr.Zero)
                {
                    windowHandle = NativeMethods.FindWindow(IntPtr.Zero, "Mixed Content");       // English
                }
                if (windowHandle == IntPtr.Zero)
                {
                    windowHandle = NativeMethods.FindWindow(IntPtr.Zero, "混在したコンテンツ"); // Japanese
                }
                if (windowHandle == IntPtr.Zero)
                {
                    windowHandle = NativeMethods.FindWindow(IntPtr.Zero, "Microsoft Windows");   // Caption when someone clicks on Drive from Network Explorer
                }
                if (windowHandle == IntPtr.Zero)
                {
                    windowHandle = NativeMethods.FindWindow(IntPtr.Zero, "Recycle Bin");         // English
                }
                // The window is minimized first, then sent WM_CLOSE. SendMessage waits until the
                // window has handled the message.
                if ( windowHandle != IntPtr.Zero )
                {
                    NativeMethods.ShowWindow(windowHandle, NativeMethods.ShowWindowCommand.Minimize);
                    NativeMethods.SendMessage(windowHandle, NativeMethods.WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                }
                else
                {
                    // Fallback for the first top-level window of class #32770. It is closed only
                    // if its title contains ":)" and not "Format", so "Removable Disk (E:)" is
                    // closed while a title containing "Format" is left open.
                    windowHandle = NativeMethods.FindWindowByClass("#32770", null);
                    if ( windowHandle != IntPtr.Zero )
                    {
                       System.Text.StringBuilder sb = new System.Text.StringBuilder(300);
                       NativeMethods.GetWindowText(windowHandle, sb, 300);
                       if ( sb.ToString().Contains(":)") && !sb.ToString().Contains("Format") )
                       {
                            NativeMethods.ShowWindow(windowHandle, NativeMethods.ShowWindowCommand.Minimize);
                            NativeMethods.SendMessage(windowHandle, NativeMethods.WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                       }
                    }
                }
            }
            else
            {
                // Windows 7 or 8
                IntPtr windowHandle = IntPtr.Zero;
                // This branch matches "AutoPlay" with a capital P, unlike the XP spelling
                // "Autoplay", and has no English "Mixed Content" entry.
                windowHandle = NativeMethods.FindWindow(IntPtr.Zero, "AutoPlay");     // English
                if (windowHandle == IntPtr.Zero) 
                {
                    windowHandle = NativeMethods.FindWindow(IntPtr.Zero, "自動再生");   // Japanese
                }
                if (windowHandle == IntPtr.Zero)
                {
                    windowHandle = NativeMethods.FindWindow(IntPtr.Zero, "混在したコンテンツ"); // Japanese
                }
                if (windowHandle == IntPtr.Zero)
                {
                    windowHandle = NativeMethods.FindWindow(IntPtr.Zero, "Microsoft Windows");   // Caption when someone clicks on Drive from Network Explorer
                }
                if (windowHandle == IntPtr.Zero)
                {
                    windowHandle = NativeMethods.FindWindow(IntPtr.Zero, "Recycle Bin");   // Caption when someone clicks on Drive from Network Explorer
                }
                if (windowHandle == IntPtr.Zero)
                {
                    windowHandle = NativeMethods.FindWindow(IntPtr.Zero, "Location is not available");   // Caption when someone clicks on Drive from Network Explorer
                }
                if (windowHandle == IntPtr.Zero)
                {
                    windowHandle = NativeMethods.FindWindow(IntPtr.Zero, "場所が利用できません"); // Caption when someone clicks on Drive from Network Explorer
                }
                if (windowHandle == IntPtr.Zero)
                {
                    // Last resort is the first window of class CabinetWClass, checked by its title
                    // below.
                    windowHandle = NativeMethods.FindWindowByClass("CabinetWClass", null);
                    if (windowHandle != IntPtr.Zero)
                    {
                        System.Text.StringBuilder sb = new System.Text.StringBuilder(300);
                        NativeMethods.GetWindowText(windowHandle, sb, 300);
                        // To verify this is the popup, search for text/string containing :) within the X position of the icon pos.
                        // guessing that Windows is now using a colon as separator after every title...fortunately the 
                        // formart expection also uses the character, so we are checking for that, too.
                        // There is some odd display like (D: "Macintosh HD" (Sigma) s TObject), if so we will just
                        // check the end for a colon ":" and drive letter before the colon, or contain "Location is not available".
                        if ((sb.ToString().Contains(":)") || sb.ToString().EndsWith(":\\") || sb.ToString().Contains("Location is not available")))   // Drive letter encrypted getting the Locked window popup
                        {
                            // Do nothing...all good
                        }
                        else
                        {
                            // A non-matching window of this class ends the tick without closing
                            // anything, and the BitLocker check below is skipped.
                            return;
                        }
                    }
                }
                // Unlike the XP branch, the window is hidden rather than minimized, and every
                // close is logged regardless of detailed logging.
                if (windowHandle != IntPtr.Zero)
                {
                    Logging log = new Logging(Logging.LogFile.Formatter);
                    log.LogText("ClosePopupWindows: Found Window to Close");
                    NativeMethods.ShowWindow(windowHandle, NativeMethods.ShowWindowCommand.Hide);
                    NativeMethods.SendMessage(windowHandle, NativeMethods.WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                }
                else if ( OSVersionInfo.IsWin7 )	// Will likely show on Windows 8 too, so don't show window...popup returns with Win8
                {
                    windowHandle = NativeMethods.FindWindowByClass("CabinetWClass", null);
                    if (windowHandle != IntPtr.Zero)
                    {
                        System.Text.StringBuilder sbLocked = new System.Text.StringBuilder(300);
                        NativeMethods.GetWindowText(windowHandle, sbLocked, 300);
                        // Only a window whose title contains "BitLocker Drive Encryption" is
                        // closed here.
                        if (sbLocked.ToString().Contains("BitLocker Drive Encryption"))   // When user removes lock, and doesn't want to unlock
                        {
                            Logging log = new Logging(Logging.LogFile.Formatter);
                            log.LogText("ClosePopupWindows: Found Window to Close");
                            NativeMethods.ShowWindow(windowHandle, NativeMethods.ShowWindowCommand.Hide);
                            NativeMethods.SendMessage(windowHandle, NativeMethods.WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Logging log = new Logging(Logging.LogFile.Formatter);
            log.LogError("ClosePopupWindows: Exception error=" + ex.Message);
        }
    }
}
