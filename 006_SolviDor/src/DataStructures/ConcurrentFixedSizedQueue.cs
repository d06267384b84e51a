/*
 * A concurrent queue that caps its own length by dropping items from the head whenever an Enqueue
 * or a new MaxQueueLength pushes Count past the limit. Trimming runs after the add, so other
 * threads can briefly see one or more items over the cap.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace SolviDor.DataStructures
{
    public class ConcurrentFixedSizedQueue<T> : ConcurrentQueue<T>
    {
        public int MaxQueueLength
        {
            get { return _MaxQueueLength; }
            set
            {
                _MaxQueueLength = value;
                CheckSize();
            }
        }
        /// <summary>
        /// The parameterless and collection constructors keep this default. The collection
        /// constructor does not trim, so an oversized initial collection stays until the next
        /// Enqueue or MaxQueueLength set.
        /// </summary>
        private int _MaxQueueLength = int.MaxValue / 2;

        public ConcurrentFixedSizedQueue(int maxQueueLength) : base()
        {
            _MaxQueueLength = maxQueueLength;
        }

        public ConcurrentFixedSizedQueue() : base() { }

        public ConcurrentFixedSizedQueue(IEnumerable<T> collection) : base(collection) { }

        /// <summary>
        /// This hides rather than overrides the base method, so only calls made through this type
        /// trigger trimming.
        /// </summary>
        public new void Enqueue(T item)
        {
            base.Enqueue(item);
            CheckSize();
        }

        /// <summary>
        /// TryDequeue removes from the head, so the oldest items go first. For example, with a cap
        /// of 3 holding A, B, C, enqueuing D leaves B, C, D.
        /// </summary>
        private void CheckSize()
        {
            //Make sure we don't exceed the maximum queue length
            while (Count > _MaxQueueLength)
            {
                T _;
                TryDequeue(out _);
            }
        }
    }
}
