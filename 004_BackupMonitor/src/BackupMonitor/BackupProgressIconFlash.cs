/*
 * Relays an event-handler callback to whatever parameterless action is stored in the static
 * delegate field.
 */
using BackupUtilities;
using System;
using System.Timers;

namespace BackupMonitor
{
    public class BackupProgressIconFlash
    {
        public delegate void IconFlashDelegate();
        public static IconFlashDelegate mIconFlashCallback = null;

        public static void IconFlashCallback(Object myObject, EventArgs myEventArgs)
        {
            // Until the delegate is assigned, each call does nothing.
            if (mIconFlashCallback != null)
            {
                mIconFlashCallback();
            }
        }
    }
}
