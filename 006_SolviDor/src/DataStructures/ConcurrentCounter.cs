using System.Threading;

namespace SolviDor.DataStructures
{
    /// <summary>
    /// This is a struct, so every copy has its own position. Holders must call GetNext on a mutable
    /// field, not on a copy or a readonly field, or the advance is lost.
    /// </summary>
    public struct ConcurrentCounter
    {
        // Implements a counter that:
        //  - Increments on each call
        //  - Is thread-safe
        //  - Wraps at 'size'
        //  - Never blocks (lock-free, no sleep)

        private int m_diff;
        private int m_counter;

        /// <summary>
        /// if strict == true: Packt solange countdowns im Spin-Lock waehrend ein Lock liegt, bis die Sperre geloescht wird.
        /// if strict == false: Prueft ob waehrend eines Counter-Locks mehr als 100ms vergangen sind, ist mehr Zeit vergangen, wird das
        /// Lock ignoriert und das Element direkt zurueckgegeben.
        /// </summary>
        public bool Strict;

        public static ConcurrentCounter Init()
        {
            ConcurrentCounter newCounter = new ConcurrentCounter();
            // With the default size the counter runs 0 to int.MaxValue - 2 before it wraps, so
            // oldVal + 1 never overflows.
            newCounter.m_diff = int.MaxValue - 1;
            // Starting at -1 makes the first GetNext return 0.
            newCounter.m_counter = -1;
            newCounter.Strict = true;
            return newCounter;
        }
        public static ConcurrentCounter Init(int elements)
        {
            ConcurrentCounter newCounter = new ConcurrentCounter();
            newCounter.m_diff = elements;
            newCounter.m_counter = -1;
            newCounter.Strict = true;
            return newCounter;
        }
        public static ConcurrentCounter Init(int elements, bool strict)
        {
            ConcurrentCounter newCounter = new ConcurrentCounter();
            newCounter.m_diff = elements;
            newCounter.m_counter = -1;
            newCounter.Strict = strict;
            return newCounter;
        }
        public int GetNext()
        {
            if (Strict == true)
                return GetNextStrict();

            return GetNextNonStrict();
        }

        private int GetNextStrict() // Don't respect a timeout
        {
            // A size of zero or less would make % divide by zero. Here the current value is
            // returned without advancing, which is -1 unless it was set otherwise.
            if(m_diff <= 0)
                return m_counter;

            // Implements a counter that:
            //  - Increments on each call
            //  - Is thread-safe
            //  - Wraps at m_diff
            //  - Never blocks (lock-free, no sleep)

            int oldVal;
            int newVal;
            do
            {
                // If another thread changed m_counter between this read and the swap,
                // CompareExchange fails and the loop retries with the fresh value. For size 3 the
                // sequence is 0, 1, 2, 0.
                oldVal = m_counter;
                newVal = (oldVal + 1) % m_diff;
            }
            while (oldVal != Interlocked.CompareExchange(ref m_counter, newVal, oldVal));

            return newVal;
        }

        private int GetNextNonStrict()
        {
            if (m_diff <= 0)
                return m_counter;

            // Implements a counter that:
            //  - Increments on each call
            //  - Is thread-safe
            //  - Wraps at m_diff
            //  - Never blocks indefinitely
            //  - Lock-free under low contention
            //  - Non-strict: only tries to update the counter for 100ms

            int oldVal;
            int newVal;
            double elapsed;

            ValueStopwatch sw = ValueStopwatch.StartNew();

            do
            {
                oldVal = m_counter;
                newVal = (oldVal + 1) % m_diff;
                // Once more than 100 ms have passed, the && skips the CompareExchange and the loop
                // exits. The returned newVal may then never have been stored, so two callers can
                // get the same value.
                elapsed = sw.GetElapsedTime().TotalMilliseconds;
            }
            while (elapsed <= 100 && oldVal != Interlocked.CompareExchange(ref m_counter, newVal, oldVal));

            return newVal;
        }

        /// <summary>
        /// Puts the counter back to -1 so the next GetNext returns 0. It exits at once if it is
        /// already -1.
        /// </summary>
        public void Reset()
        {
            int oldVal;

            do
            {
                oldVal = m_counter;

                if (-1 == oldVal)
                    return;
            }
            while (oldVal != Interlocked.CompareExchange(ref m_counter, -1, oldVal));
        }
    }
}
