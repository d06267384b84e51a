using System;
using System.Collections.Generic;

namespace ASignClientAvalonia.Classes
{
    /// <summary>
    /// A class to parse the data which was used to store applet updates.
    /// </summary>
    public class PersoDataParser
    {
        /// <summary>
        /// Protected list of parsed data records.
        /// </summary>
        public List<DataEntry> PersoRecords { get; protected set; }

        /// <summary>
        /// Create new instance.
        /// </summary>
        public PersoDataParser()
        {
            PersoRecords = new List<DataEntry>();
        }

        /// <summary>
        /// Parse data (Overloaded method with ECARD format.
        /// </summary>
        /// <param name="PersoData">A base64 encoded string of thea data.</param>
        /// <returns>Operation successful or not.</returns>
        public bool Parse(string PersoData)
        {
            return Parse(PersoData, PersoDataFormat.ECARD);
        }

        /// <summary>
        /// Parse b64 encoded data with specific format definition.
        /// </summary>
        /// <param name="PersoData">b64 encoded data.</param>
        /// <param name="format">format string.</param>
        /// <returns>operation successful or not.</returns>
        public bool Parse(string PersoData, PersoDataFormat format)
        {
            // PersoData must not be null. An empty string gives an empty record list and true.
            if (PersoData.Length <= 0)
            {
                return Parse(new byte[0], format);
            }

            byte[] data = null;
            try
            {
                // Invalid base64 returns false and leaves the existing records untouched.
                data = Convert.FromBase64String(PersoData);
            }
            catch (Exception)
            {
                return false;
            }

            if (data == null)
            {
                return false;
            }

            return Parse(data, format);
        }

        /// <summary>
        /// Parse data (Overloaded method with ACOS format.
        /// </summary>
        /// <param name="PersoData">A base64 encoded string of thea data.</param>
        /// <returns>Operation successful or not.</returns>
        public bool Parse(byte[] PersoData)
        {
            return Parse(PersoData, PersoDataFormat.ACOS);
        }

        /// <summary>
        /// Parse specific format.
        /// </summary>
        /// <param name="PersoData">input as byteArray.</param>
        /// <param name="format">type of format.</param>
        /// <returns>sucess or not.</returns>
        public bool Parse(byte[] PersoData, PersoDataFormat format)
        {
            // The records are reset on each call. A parse that fails partway keeps the records
            // read so far and returns false.
            PersoRecords = new List<DataEntry>();

            if (PersoData.Length == 0)
            {
                return true;
            }

            try
            {
                int index = 0;

                // The header is four bytes. Byte 1 is the record count (0 to 255); the other three
                // bytes are skipped.
                int records = PersoData[1];
                index += 2;
                index += 2;

                for (int recCounter = 0; recCounter < records; recCounter++)
                {
                    DataEntry data = new DataEntry();

                    // EF bytes 00 00 mean the record has no EF, so GenerateApduList emits no EF
                    // entry for it.
                    if (PersoData[index] == 0 && PersoData[index + 1] == 0)
                    {
                        data.ef = null;
                    }
                    else
                    {
                        data.ef = new byte[2];
                        data.ef[0] = PersoData[index];
                        data.ef[1] = PersoData[index + 1];
                    }

                    index += 2;

                    // The length byte covers the command field in both formats. In ECARD, len 10
                    // gives a 10-byte cmd and an 8-byte sig, for a 21-byte record. In ACOS, len 10
                    // gives a 9-byte cmd, skips the 10th byte and reads a 4-byte sig, for a
                    // 17-byte record.
                    int len = PersoData[index];
                    index++;
                    if (PersoDataFormat.ECARD == format)
                    {
                        data.cmd = new byte[len];
                    }
                    else
                    {
                        // An ACOS length of 0 gives a negative array size, which throws and makes
                        // Parse return false.
                        data.cmd = new byte[len - 1];
                    }

                    // Data shorter than the lengths claim throws here and is caught below.
                    Array.Copy(PersoData, index, data.cmd, 0, data.cmd.Length);
                    index += len;

                    if (PersoDataFormat.ECARD == format)
                    {
                        data.sig = new byte[8];
                    }
                    else
                    {
                        data.sig = new byte[4];
                    }

                    Array.Copy(PersoData, index, data.sig, 0, data.sig.Length);
                    index += data.sig.Length;

                    PersoRecords.Add(data);
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Generate list of APDU for installation (applet update).
        /// </summary>
        /// <returns>list of commands.</returns>
        public List<SMResponse> GenerateApduList()
        {
            List<SMResponse> apduList = new List<SMResponse>();

            foreach (var record in PersoRecords)
            {
                // For each record, the EF entry, when present, comes before its command entry.
                if (record.ef != null)
                {
                    SMResponse apdu = new SMResponse(record.ef);

                    apduList.Add(apdu);
                }

                if (record.cmd != null)
                {
                    SMResponse apdu = new SMResponse(Util.bytesToHexString(record.cmd, false), Util.bytesToHexString(record.sig, false));

                    apduList.Add(apdu);
                }
            }

            return apduList;
        }
    }
}
