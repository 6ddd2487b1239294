/*
 * Checks a shared flag on the single CtrlFormatter instance and, once it is set, enables
 * stackDefaultParts through that control's dispatcher. Any exception is swallowed.
 */
using System;
using System.Windows.Threading;

namespace BackupSettings
{
    class CheckConfigChangeThread
    {
        private CtrlFormatter mCf = CtrlFormatter.mInstance;
        public void IsDefaultPartitionsChanged(object stateInfo)
        {
            try
            {
                if (this.mCf.mIsDefaultConfigChanged)
                {
                    // WPF controls may only be changed on their owning thread, so the change is
                    // queued at ApplicationIdle instead of being made on the calling thread.
                    mCf.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, (System.Threading.SendOrPostCallback)delegate (object c)
                    {
                        this.mCf.stackDefaultParts.IsEnabled = true;
                    }, null);
                }
            }
            catch (Exception)
            {;}
        }
    }
}
