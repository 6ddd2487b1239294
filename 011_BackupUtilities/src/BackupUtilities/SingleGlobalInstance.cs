using System;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace BackupUtilities
{
    /// <summary>
    /// Holds the machine-wide mutex "Global\name" for the life of a using block, so processes of
    /// every user serialize on the same file. Throws TimeoutException when the wait runs out; a
    /// mutex left by a process that died counts as acquired.
    /// </summary>
    public class SingleGlobalInstance : IDisposable
    {
        private Mutex mMutex;
        private bool mHasHandle;

        public SingleGlobalInstance(string name, int milliseconds)
        {
            mMutex = new Mutex(false, "Global\\" + name);

            // Everyone may wait on it, so the service and the user programs share one lock.
            MutexSecurity security = new MutexSecurity();
            security.AddAccessRule(new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                MutexRights.FullControl, AccessControlType.Allow));
            mMutex.SetAccessControl(security);

            try
            {
                mHasHandle = mMutex.WaitOne(milliseconds < 0 ? Timeout.Infinite : milliseconds, false);
            }
            catch (AbandonedMutexException)
            {
                mHasHandle = true;
            }

            if (!mHasHandle)
            {
                mMutex.Close();
                throw new TimeoutException("Timeout waiting for the global lock " + name);
            }
        }

        public void Dispose()
        {
            if (mHasHandle)
            {
                mMutex.ReleaseMutex();
                mHasHandle = false;
            }
            mMutex.Close();
        }
    }
}
