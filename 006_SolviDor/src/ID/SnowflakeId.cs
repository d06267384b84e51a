using SolviDor.Logging;
using System;
using System.Runtime.CompilerServices;

namespace SolviDor.ID
{
    /// <summary>
    /// Layout from low bits up: 12-bit sequence, 10-bit machine id at bit 12, timestamp offset at
    /// bit 22.
    /// </summary>
    public sealed class SnowflakeId
    {
        // Standard Snowflake configuration: 41 bits timestamp + 10 bits machine ID + 12 bits sequence
        private const int TimestampBits = 41;
        private const int MachineIdBits = 10;
        private const int SequenceBits = 12;

        // Maximum values
        private const long MaxMachineId = (1L << MachineIdBits) - 1; // 1023
        /// <summary>
        /// These maximums also act as bit masks.
        /// </summary>
        private const long MaxSequence = (1L << SequenceBits) - 1; // 4095

        // Bit positions
        private const int MachineIdShift = SequenceBits;
        private const int TimestampShift = SequenceBits + MachineIdBits;

        private readonly long m_machineId;
        private readonly long m_epochMillis;
        private readonly TimestampAndSequence m_TimestampAndSequence;

        /// <summary>
        /// Creates a new Snowflake ID generator
        /// </summary>
        /// <param name="machineId">Unique machine identifier (0-1023)</param>
        /// <param name="customEpochUtc">Custom epoch (optional). If not provided, uses 2020-01-01</param>
        public SnowflakeId(long machineId, DateTime? customEpochUtc = null)
        {
            if (machineId < 0 || machineId > MaxMachineId)
                throw new ArgumentOutOfRangeException(nameof(machineId), $"machineId must be between 0 and {MaxMachineId}");

            m_machineId = machineId;
            m_TimestampAndSequence = new TimestampAndSequence(MaxSequence);

            // Use custom epoch or default to 2020-01-01 (more recent than Unix epoch)
            DateTime epoch = customEpochUtc ?? new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // new DateTimeOffset reads a DateTime of Unspecified kind as local time, so a custom
            // epoch should be UTC.
            m_epochMillis = new DateTimeOffset(epoch).ToUnixTimeMilliseconds();
        }
        /// <summary>
        /// Generates a new unique ID
        /// </summary>
        /// <returns>64-bit Snowflake ID</returns>
        public long Create()
        {
            (long timestamp, long sequence) = m_TimestampAndSequence.GetNext();
            // The 4095 limit keeps the sequence within its 12 bits.
            return BuildId(timestamp, sequence);
        }
        private long BuildId(long timestamp, long sequence)
        {
            // Build the ID:
            // Bit 0: Always 0 (sign bit)
            // Bits 1-41: Timestamp (milliseconds since epoch)
            // Bits 42-51: Machine ID
            // Bits 52-63: Sequence number
            return ((timestamp - m_epochMillis) << TimestampShift) |
                   (m_machineId << MachineIdShift) |
                   sequence;
        }
        public long ExtractMachineId(long id)
        {
            return (id >> MachineIdShift) & MaxMachineId;
        }

        /// <summary>
        /// Extracts the sequence number from an ID
        /// </summary>
        public long ExtractSequence(long id)
        {
            return id & MaxSequence;
        }

        /// <summary>
        /// Extracts the timestamp from an ID
        /// </summary>
        public DateTimeOffset ExtractTimestamp(long id)
        {
            // Shifting right drops the machine id and sequence. Adding the epoch gives Unix
            // milliseconds again.
            long timestampDiff = id >> TimestampShift;
            long timestampMillis = timestampDiff + m_epochMillis;
            return DateTimeOffset.FromUnixTimeMilliseconds(timestampMillis);
        }
    }
}
