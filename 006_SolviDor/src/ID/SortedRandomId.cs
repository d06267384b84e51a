/*
 * Builds byte IDs whose raw bytes, for one generator, compare in creation order. The layout is a
 * reserved zero byte at index 0, a 6-byte big-endian Unix-millisecond timestamp at 1–6, a 4-byte
 * machine ID at 7–10, a 2-byte sequence at 11–12, then random padding up to the requested length.
 * TimestampAndSequence supplies the timestamp and sequence under a lock, keeping timestamps
 * non-decreasing and sequences distinct within a millisecond. String forms are Base62 encodings of
 * these bytes, and the Extract methods read the fields back at the same offsets.
 */
using SolviDor.Base64;
using SolviDor.Logging;
using System;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;

namespace SolviDor.ID
{
    public sealed class SortedRandomId
    {
        private const int TimestampBytes = 6;
        private const int SequenceBytes = 2;
        private const int MachineIdBytes = 4;
        /// <summary>
        /// Matches the 2-byte sequence field. The shared generator masks with it, allowing 65536
        /// IDs per millisecond before it waits for the next one.
        /// </summary>
        private const long MaxSequence = 65535; // 2^16 - 1

        private readonly int m_machineId;
        private readonly TimestampAndSequence m_TimestampAndSequence;

        public SortedRandomId(int machineId)
        {
            m_machineId = machineId;
            m_TimestampAndSequence = new TimestampAndSequence(MaxSequence);
        }
        /// <summary>
        /// length counts encoded characters. It is checked against the Base62 length of the 13-byte
        /// minimum, then converted to a raw byte count, so extra characters become random padding
        /// bytes.
        /// </summary>
        public string CreateAsString(int length)
        {
            int minRequiredLength = TimestampBytes + SequenceBytes + MachineIdBytes + 1; // 13 bytes incl. reserved byte
            int minEncodedLength = Base62.GetEncodingLength(minRequiredLength);
            if (length < minEncodedLength)
                throw new ArgumentOutOfRangeException(nameof(length), $"length must be a minimum of {minEncodedLength} characters (required for {minRequiredLength} bytes of data).");

            int rawLength = Base62.GetRawLengthFromEncodedLength(length);
            byte[] id = Create(rawLength);
            return Base62.Encode(id);
        }

        public byte[] Create(int length)
        {
            int minRequiredLength = TimestampBytes + SequenceBytes + MachineIdBytes; // 12 bytes
            int reservedRandBytes = 0;

            // Account for reserved byte at the beginning // eine Stelle fuer einen Versionscode reservieren
            minRequiredLength += 1;
            // Computed before the check, but any negative value is rejected by the check, so the
            // padding branch sees zero or more. For example, a length of 16 gives 3 random bytes.
            int requiredRandLength = length - minRequiredLength;

            if (length < minRequiredLength)
                throw new ArgumentOutOfRangeException(nameof(length), $"length must be a minimum of {minRequiredLength} bytes.");

            (long timestamp, long sequence) = m_TimestampAndSequence.GetNext();

            byte[] id = new byte[length];
            var span = id.AsSpan();

            int idx = 0;

            // Reserve first byte for version/flags
            span[idx++] = 0x00;

            reservedRandBytes = idx;

            // Timestamp: 6 bytes starting at idx
            for (int i = 5; i >= 0; i--)
            {
                // Filled from the last of the six bytes backwards, taking the lowest 8 bits each
                // time, so the most significant byte lands first and any bits above 48 are
                // dropped.
                span[idx + i] = (byte)(timestamp & 0xFF);
                timestamp >>= 8;
            }
            idx += TimestampBytes;

            // Machine ID: 4 bytes
            span[idx++] = (byte)((m_machineId >> 24) & 0xFF);
            // The machine ID is written big-endian, so all 32 bits, including the sign bit, are
            // copied and read back exactly by ExtractMachineId.
            span[idx++] = (byte)((m_machineId >> 16) & 0xFF);
            span[idx++] = (byte)((m_machineId >> 8) & 0xFF);
            span[idx++] = (byte)(m_machineId & 0xFF);

            // Sequence: 2 bytes
            span[idx++] = (byte)((sequence >> 8) & 0xFF);
            // Only the low 16 bits of the sequence are stored, which the 65535 mask already
            // guarantees.
            span[idx++] = (byte)(sequence & 0xFF);

            // Random padding
            if (requiredRandLength > 0)
            {
                // RandomNumberGenerator fills the remaining bytes with cryptographically strong
                // random data.
                RandomNumberGenerator.Fill(span.Slice(idx, requiredRandLength));
            }

            return id;
        }
        public DateTimeOffset ExtractTimestamp(string strId)
        {
            byte[] id = Base62.Decode(strId);
            return ExtractTimestamp(id);
        }
        /// <summary>
        /// Rebuilds the value from bytes 1–6, most significant first, as Unix milliseconds. Only
        /// the minimum length of 7 is checked, so any longer array yields some timestamp.
        /// </summary>
        public DateTimeOffset ExtractTimestamp(byte[] id)
        {
            int reservedRandBytes = 1;
            if (id == null)
                throw new ArgumentException("Invalid ID");

            // Account for reserved byte at the beginning
            if (id.Length < reservedRandBytes + TimestampBytes)
                throw new ArgumentException($"Invalid ID length. Required base length is at least {reservedRandBytes + TimestampBytes} bytes.");

            long timestamp = 0;
            for (int i = 0; i < TimestampBytes; i++)
            {
                timestamp <<= 8;
                timestamp |= id[reservedRandBytes + i];
            }

            return DateTimeOffset.FromUnixTimeMilliseconds(timestamp);
        }

        public int ExtractMachineId(string strId)
        {
            byte[] id = Base62.Decode(strId);
            return ExtractMachineId(id);
        }
        /// <summary>
        /// Extracts the machine id from an ID
        /// </summary>
        public int ExtractMachineId(byte[] id)
        {
            int reservedRandBytes = 1;
            int machineIdOffset = reservedRandBytes + TimestampBytes;
            // Account for reserved byte at the beginning
            if (id == null)
                throw new ArgumentException("Invalid ID");

            if (id.Length < machineIdOffset + MachineIdBytes)
                throw new ArgumentException($"Invalid ID length. Required base length is at least {machineIdOffset + MachineIdBytes} bytes.");
            // Shifting byte 7 left by 24 restores the top bit, so a negative machine ID comes back
            // unchanged.
            int machineId = ((int)id[machineIdOffset] << 24) |
                ((int)id[machineIdOffset+1] << 16) |
                ((int)id[machineIdOffset+2] << 8) |
                (int)id[machineIdOffset+3];
            return machineId;
        }

        /// <summary>
        /// Extracts the sequence from an ID
        /// </summary>
        public ushort ExtractSequence(byte[] id)
        {
            int reservedRandBytes = 1;
            int sequenceOffset = reservedRandBytes + TimestampBytes + MachineIdBytes;

            // Account for reserved byte at the beginning
            if (id == null)
                throw new ArgumentException("Invalid ID");

            if (id.Length < sequenceOffset + SequenceBytes)
                throw new ArgumentException("Invalid ID length. Cannot extract sequence.");

            // Reads bytes 11 and 12 big-endian, matching the order in which Create wrote them.
            ushort sequence = (ushort)((id[sequenceOffset] << 8) | id[sequenceOffset + 1]);

            return sequence;
        }
    }
    /// <summary>
    /// Issues (timestamp, sequence) pairs for SnowflakeId and SortedRandomId. All state is guarded
    /// by one lock, so pairs from one instance never repeat while the clock behaves within the
    /// rollback limit.
    /// </summary>
    internal sealed class TimestampAndSequence
    {
        /// <summary>
        /// Starting at -1 sends the first call down the new-millisecond branch with sequence 0.
        /// </summary>
        private long m_sequence = 0;
        private long m_lastTimestamp = -1;
        private readonly object m_syncRoot = new object();
        private const long MaxClockRollbackMillis = 5000; // 5 seconds
        private readonly long MaxSequence;

        public TimestampAndSequence(long maxSequence) 
        {
            MaxSequence = maxSequence;
        }
        /// <summary>
        /// A clock behind the last timestamp by more than 5000 ms throws; a smaller rollback spins
        /// until the clock passes the last timestamp, and then the sequence restarts at 0. Within
        /// one millisecond the sequence increments under the mask. For example, with a mask of 4095
        /// the 4097th call in a millisecond wraps to 0 and waits for the next millisecond.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public (long timestamp, long sequence) GetNext()
        {
            long timestamp = 0;
            long sequence = 0;

            lock (m_syncRoot)
            {
                timestamp = CurrentTimeMillis();

                // Handle clock rollback
                if (timestamp < m_lastTimestamp)
                {
                    long rollbackMs = m_lastTimestamp - timestamp;
                    if (rollbackMs > MaxClockRollbackMillis)
                    {
                        throw new InvalidOperationException(
                            $"Clock rolled back by {rollbackMs}ms. " +
                            $"Refusing to generate ID for {rollbackMs}ms to avoid duplicates. " +
                            $"Last ID time: {m_lastTimestamp}, Current time: {timestamp}");
                    }

                    // Wait until clock catches up
                    timestamp = WaitNextMillis(m_lastTimestamp);
                }

                if (timestamp == m_lastTimestamp)
                {
                    // Same millisecond - increment sequence
                    m_sequence = (m_sequence + 1) & MaxSequence;

                    if (m_sequence == 0)
                    {
                        // Sequence overflow - wait for next millisecond
                        timestamp = WaitNextMillis(m_lastTimestamp);
                        m_sequence = 0;
                    }
                }
                else
                {
                    // New millisecond - reset sequence
                    m_sequence = 0;
                }

                m_lastTimestamp = timestamp;
                sequence = m_sequence;
            }

            return (timestamp, sequence);
        }
        private static long CurrentTimeMillis()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// Spins while the caller still holds the lock, so other callers block until the clock
        /// advances. A warning with the stall length is logged whenever any spinning happened.
        /// </summary>
        private long WaitNextMillis(long lastTimestamp)
        {
            long timestamp = CurrentTimeMillis();
            long originalTimestamp = timestamp;
            bool waited = false;

            while (timestamp <= lastTimestamp)
            {
                Thread.SpinWait(10);
                timestamp = CurrentTimeMillis();
                waited = true;
            }

            if (waited)
            {
                long stallMs = timestamp - originalTimestamp;
                Log.Warning((string)null, "SequenceAndTimestamp", $"WARNING: Generator thread stalled for {stallMs}ms to ensure time monotonicity.");
            }

            return timestamp;
        }
    }
}
