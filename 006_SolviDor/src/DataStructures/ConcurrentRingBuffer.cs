using System;
using System.Collections.Generic;

namespace SolviDor.DataStructures
{
    /// <summary>
    /// Implements a ring buffer / circular array.
    /// 
    /// When getting an element, the returned element will be the one on index 0 for the first call, 
    /// index 1 for the second call and so on, until the index reaches the size of the queue minus one. 
    /// When the maximum index is reached, the index restarts at zero again.
    /// 
    /// Useful for Round-Robin-Load Balancing.
    /// </summary>
    /// <typeparam name="T">Type of the elements that should be circulated.</typeparam>
    public class ConcurrentRingBuffer<T>
    {
        /// <summary>
        /// Not readonly on purpose. Calling GetNext on a readonly struct field would work on a
        /// defensive copy, and the position would never advance.
        /// </summary>
        private ConcurrentCounter m_Counter;
        internal T[] Buffer { get; private set; }
        /// <summary>
        /// Initializes the RingQueue with default elements.
        /// </summary>
        /// <param name="size">The maximal amount of elements the queue itself will contain (conceptually).</param>
        public ConcurrentRingBuffer(int size)
        {
            // The size sets both the array length and the wrap point. Size 0 gives a counter that
            // keeps returning -1.
            Buffer = new T[size];
            m_Counter = ConcurrentCounter.Init(size);
        }

        public ConcurrentRingBuffer(int size, bool strict)
        {
            Buffer = new T[size];
            m_Counter = ConcurrentCounter.Init(size, strict);
        }

        public ConcurrentRingBuffer(List<T> elements)
        {
            // ToArray copies the list, so later changes to the list are not seen.
            Buffer = elements.ToArray();
            m_Counter = ConcurrentCounter.Init(Buffer.Length);
        }
        public ConcurrentRingBuffer(List<T> elements, bool strict)
        {
            Buffer = elements.ToArray();
            m_Counter = ConcurrentCounter.Init(Buffer.Length, strict);
        }

        public ConcurrentRingBuffer(T[] elements)
        {
            // The array is kept by reference, so the caller's later writes to it show through.
            Buffer = elements;
            m_Counter = ConcurrentCounter.Init(Buffer.Length);
        }
        public ConcurrentRingBuffer(T[] elements, bool strict)
        {
            Buffer = elements;
            m_Counter = ConcurrentCounter.Init(Buffer.Length, strict);
        }

        public int Length 
        { 
            get
            {
                if (Buffer != null) return Buffer.Length;
                return 0;
            }
        }
        public T this[int key]
        {
            get { return Buffer[key]; }
            set { Buffer[key] = value; }
        }

        /// <summary>
        /// Puts something on the queue.
        /// </summary>
        /// <param name="obj">The object to put on the queue.</param>
        public void Set(T obj)
        {
            // Set and Get advance the same counter. After one Set into index 0, the next Get reads
            // index 1.
            int next = m_Counter.GetNext();
            Buffer[next] = obj;
        }

        /// <summary>
        /// Gets the next element.
        /// 
        /// For the first call it's index 0, second call index 1, third call index 2 etc.
        /// </summary>
        /// <returns>The next element in order.</returns>
        public T Get()
        {
            int next = m_Counter.GetNext();
            // A negative index only comes from an empty buffer, where the counter never leaves -1.
            return next < 0 ? default : Buffer[next];
        }

        public T[] GetList()
        {
            // Returns the internal array, not a copy.
            return Buffer;
        }
    }
}
