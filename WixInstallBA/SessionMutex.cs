// ---------------------------------------------------------------
// Class : - SessionMutex
// ---------------------------------------------------------------
// Summary :
//    One named mutex per user session and bundle, taken at start:
//    a second instance does not own it
// ---------------------------------------------------------------
namespace WixInstallBA
{
    using System.Threading;

    public class SessionMutex
    {
        private static SessionMutex s_sessionMutex;
        private readonly Mutex _mutex;

        private SessionMutex(string bundleName)
        {
            // Local\ limits the name to the user session. A backslash is not allowed after the
            // prefix, so bundle "A\B" becomes "Local\WixInstallBA.A_B".
            this._mutex = new Mutex(false, @"Local\WixInstallBA." + bundleName.Replace('\\', '_'));
            try
            {
                // WaitOne(0) does not block; it returns false while another instance holds the
                // mutex.
                this.IsMutexOwned = this._mutex.WaitOne(0);
            }
            catch (AbandonedMutexException)
            {
                // A mutex abandoned by an exited instance passes ownership to this thread.
                this.IsMutexOwned = true;
            }
        }

        public bool IsMutexOwned { get; private set; }

        public static SessionMutex GetSessionMutex()
        {
            // This is null until Take runs.
            return s_sessionMutex;
        }

        public void ReleaseMutex()
        {
            // The mutex is released at most once. Mutex.ReleaseMutex must run on the thread that
            // acquired it.
            if (this.IsMutexOwned)
            {
                this.IsMutexOwned = false;
                this._mutex.ReleaseMutex();
            }
        }

        internal static void Take(string bundleName)
        {
            s_sessionMutex = new SessionMutex(bundleName);
        }
    }
}
