/*
 * Two selectors over a fixed set of items. RoundRobinTemplate<T> wraps ConcurrentRingBuffer and
 * either cycles through its array via the buffer's shared counter, or picks a fixed slot from a
 * token hash or an integer without advancing that counter. RoundRobinTemplate2 builds a weighted
 * schedule once, at construction. It then walks that schedule with a ConcurrentCounter, skipping
 * items that report themselves invalid.
 */
using System.Collections.Generic;

namespace SolviDor.DataStructures
{
    public class RoundRobinTemplate<T> where T : System.IComparable
    {
        private ConcurrentRingBuffer<T> m_Buffer;

        public RoundRobinTemplate(List<T> initData)
        {
            m_Buffer = new ConcurrentRingBuffer<T>(initData);
        }
        public RoundRobinTemplate(List<T> initData, bool strict)
        {
            m_Buffer = new ConcurrentRingBuffer<T>(initData, strict);
        }
        public RoundRobinTemplate(T[] initData)
        {
            m_Buffer = new ConcurrentRingBuffer<T>(initData);
        }
        public RoundRobinTemplate(T[] initData, bool strict) 
        {
            m_Buffer = new ConcurrentRingBuffer<T>(initData, strict);
        }
        public int Length
        {
            get
            {
                if (m_Buffer != null)
                    return m_Buffer.Length;
                return 0;
            }
        }

        /// <summary>
        /// The hash modulo the length picks a stable slot, so the same token maps to the same item
        /// as long as the array is unchanged. With length zero it falls back to GetNext, where the
        /// empty buffer's counter returns -1 and the result is default(T).
        /// </summary>
        public T GetShard(string shardingToken)
        {
            int length = Length;
            if(length > 0)
            {
                var hash = StringHash.ComputeUnsigned(shardingToken);
                int index = (int)(hash % (ulong)length);
                return m_Buffer.Buffer[index];
            }
            return GetNext();
        }
        public T GetShard(int val)
        {
            int length = Length;
            if(length > 0)
            {
                // Casting both operands to uint maps negative values into range. For example, val
                // -1 becomes 4294967295, which with length 3 gives index 0.
                int index = (int)((uint)val % (uint)length);
                return m_Buffer.Buffer[index];
            }
            return GetNext();
        }
        public T GetNext()
        {
            return m_Buffer.Get();
        }
        /// <summary>
        /// A lastValue equal to default counts as having no previous pick, so the call simply
        /// advances.
        /// </summary>
        public T GetNext(T lastValue)
        {
            if (EqualityComparer<T>.Default.Equals(lastValue, default))
                return GetNext();

            return GetOther(lastValue);
        }
        /// <summary>
        /// Advances the shared counter up to Length times and returns the first item whose
        /// CompareTo reports a difference from lastValue. If every slot compares equal, it returns
        /// default. Each attempt also moves the cycle on for every other caller.
        /// </summary>
        public T GetOther(T lastValue)
        {
            for (int i = 0; i < m_Buffer.Length; ++i)
            {
                T next = GetNext();
                if (next.CompareTo(lastValue) != 0)
                    return next;
            }

            return default;
        }

        public T[] GetList()
        {
            return m_Buffer.GetList();
        }
    }

    public class RoundRobinTemplate2
    {
        List<RoundRobinItem> m_Items;
        int[] m_Schedule;
        ConcurrentCounter m_Counter;

        /// <summary>
        /// Each round, every item's score grows by its weight (at least 1). The highest score wins,
        /// with ties going to the lowest index, and the winner then loses the total weight. Example
        /// with weights A=2, B=1 (total 3): scores 2,1 pick A (A becomes -1); then 1,2 pick B (B
        /// becomes -1); then 3,0 pick A, giving the schedule A,B,A. An empty list yields an empty
        /// schedule.
        /// </summary>
        public RoundRobinTemplate2(List<RoundRobinItem> initData)
        {
            m_Items = initData;
            int N = initData.Count;

            int[] current = new int[N];
            int totalWeight = 0;

            // Initialize
            for (int i = 0; i < N; i++)
            {
                int weight = System.Math.Max(1, initData[i].Weight);
                current[i] = 0;
                totalWeight += weight;
            }

            var schedule = new List<int>(totalWeight);

            // Create schedule
            for (int round = 0; round < totalWeight; round++)
            {
                int best = -1;

                for (int i = 0; i < N; i++)
                {
                    current[i] += System.Math.Max(1, initData[i].Weight);

                    // The strict comparison keeps the earlier index when scores tie.
                    if (best == -1 || current[i] > current[best])
                        best = i;
                }

                // Every item gains a total of totalWeight per round, and the winner loses exactly
                // that, so the scores always sum to zero.
                current[best] -= totalWeight;
                schedule.Add(best);
            }

            m_Schedule = schedule.ToArray();
            m_Counter = ConcurrentCounter.Init(m_Schedule.Length);
        }

        public int Length => m_Schedule.Length;

        /// <summary>
        /// Makes at most one pass over the schedule, taking each slot from the shared counter. It
        /// returns null when no item in that pass is valid or the schedule is empty. Concurrent
        /// callers share the counter, so one caller's pass can skip slots taken by others.
        /// </summary>
        public RoundRobinItem GetNext()
        {
            // Lock-free atomic
            for (int i = 0; i < m_Schedule.Length; i++)
            {
                int index = m_Counter.GetNext();
                var item = m_Items[m_Schedule[index]];

                if (item.IsValid())
                    return item;
            }

            return null;
        }
        /// <summary>
        /// Prefers a valid item that is not the same reference as last. When the only valid items
        /// seen are last itself, it returns the first valid one, so last can be returned again. It
        /// returns null when none is valid.
        /// </summary>
        public RoundRobinItem GetNext(RoundRobinItem last)
        {
            if (last == null) 
                return GetNext();

            RoundRobinItem firstGoodOne = null;

            // Lock-free atomic
            for (int i = 0; i < m_Schedule.Length; i++)
            {
                int index = m_Counter.GetNext();
                var item = m_Items[m_Schedule[index]];

                if (item.IsValid())
                {
                    if (firstGoodOne == null)
                        firstGoodOne = item;

                    if(!ReferenceEquals(item, last))
                        return item;
                }
            }

            return firstGoodOne;
        }
    }
}
