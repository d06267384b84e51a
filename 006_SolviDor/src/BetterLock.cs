using System;
using System.Threading;

namespace SolviDor
{
    ///<summary>Granularer unabh√§nger Lock mit Timeout</summary>
    public class BetterLock : IDisposable
    {
        private bool disposed = false; //dispose called ?, keep track

        //default lock timeout in msec
        private const int DEFAULT_LOCK_TIMEOUT = 200;

        //wait timeout value in msec
        private int LockTimeoutMSec;

        //shows if the lock could be aquired
        ///<summary>Gets whether the lock is aquired or not</summary>
        public bool LockAquired { get; protected set; }

        //lock object
        private object m_lockobj = DEFAULT_LOCK_TIMEOUT;

        public BetterLock(object lockobj)
        {
            Init(lockobj, DEFAULT_LOCK_TIMEOUT);
        }

        public BetterLock(object lockobj, TimeSpan timeout)
        {
            // The cast truncates fractional milliseconds, so 1.9 ms becomes 1.
            Init(lockobj, (int)timeout.TotalMilliseconds);
        }

        public BetterLock(object lockobj, int sec, int msec)
        {
            // The parts add up, so sec=1 and msec=500 wait 1500 ms.
            Init(lockobj, ((sec * 1000) + msec));
        }

        public BetterLock(object lockobj, int msec)
        {
            Init(lockobj, msec);
        }

        private void Init(object lockobj, int tspanMSec)
        {
            m_lockobj = lockobj;
            disposed = false;
            LockTimeoutMSec = tspanMSec;
            
            LockAquired = CreateLock();
        }

        private bool CreateLock()
        {
            bool ret = false;
            try
            {
                // TryEnter gives up after LockTimeoutMSec and returns false. Any exception it
                // throws, such as for a null lock object, is swallowed, so the constructor never
                // throws and callers must check LockAquired.
                ret = Monitor.TryEnter(m_lockobj, LockTimeoutMSec);
            }
            catch (Exception)
            {
                ret = false;
            }
            return ret;
        }

        private bool DeleteLock()
        {
            bool ret = false;
            try
            {
                // Exit throws when the calling thread does not own the monitor; that case is
                // reported as false.
                Monitor.Exit(m_lockobj);
                ret = true;
            }
            catch (Exception)
            {
                ret = false;
            }
            return ret;
        }

        ~BetterLock()
        {
            // Passes false so the finalizer never calls Monitor.Exit; monitor ownership belongs to
            // the entering thread, not the finalizer thread.
            Dispose(false);
        }


        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls do nothing, so Exit runs at most once per
            // instance.
            if (disposed == false)
            { //if not already called...
                if (disposing)
                { //if this is a dispose call, release the lock
                    DeleteLock();
                }

                disposed = true;
            }
        }
    }
}
