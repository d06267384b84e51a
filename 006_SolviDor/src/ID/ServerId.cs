/*
 * Derives repeatable per-machine numbers by SHA-256 hashing a machine identifier. The identifier
 * is the system UUID (WMI on Windows, the DMI file on Linux), else the first active non-loopback
 * MAC in sorted order, else OS description plus machine name. A modifier is appended as
 * ":modifier" before hashing, so each modifier gives a different but repeatable ID. Results are
 * cached per process, so later calls for the same key skip the hardware queries.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace SolviDor.ID
{
    public static class ServerId
    {
        /// <summary>
        /// The cache is keyed by modifier. Two threads missing at once both compute and store,
        /// which gives the same value as long as the identifier source has not changed between
        /// them.
        /// </summary>
        static private ConcurrentDictionary<long, long> m_LongWithModifier = new ConcurrentDictionary<long, long>();
        /// <summary>
        /// Null means the unmodified ID has not been computed yet in this process.
        /// </summary>
        static private long? m_LongCachedId = null;
        private static ConcurrentDictionary<long, int> m_IntWithModifier = new ConcurrentDictionary<long, int>();
        static private int? m_IntCachedId = null;

        public static long GetLong(long modifier)
        {
            if(m_LongWithModifier.TryGetValue(modifier, out long existing))
            {
                return existing;
            }
            
            // Use system UUID as base, but modify it with the modifier
            string baseString = GetCompositeIdentifierString();

            // Append the modifier to the base string
            string modifiedString = $"{baseString}:{modifier}";
            // For example, modifier 42 hashes "<identifier>:42". A hashing failure yields 0, which
            // is cached like any other value.
            long modifiedID = ComputeHashToLong(modifiedString);

            m_LongWithModifier[modifier] = modifiedID;

            return modifiedID;
        }
        public static long GetLong()
        {
            if (m_LongCachedId.HasValue)
                return m_LongCachedId.Value;

            string compositeString = GetCompositeIdentifierString();
            long newId = ComputeHashToLong(compositeString);

            m_LongCachedId = newId;

            return newId;
        }
        public static int GetInt32(long modifier) 
        {
            if (m_IntWithModifier.TryGetValue(modifier, out int existing))
            {
                return existing;
            }

            // Use system UUID as base, but modify it with the modifier
            string serverId = GetCompositeIdentifierString();

            // Append the modifier to the base string
            string modifiedString = $"{serverId}:{modifier}";
            int modifiedID = ComputeHashToInt32(modifiedString);

            m_IntWithModifier[modifier] = modifiedID;

            return modifiedID;
        }
        public static int GetInt32()
        {
            if (m_IntCachedId.HasValue)
                return m_IntCachedId.Value;

            string compositeString = GetCompositeIdentifierString();
            int newId = ComputeHashToInt32(compositeString);

            m_IntCachedId = newId;
            return newId;
        }
        /// <summary>
        /// The ?? turns a null UUID into empty, so one emptiness check covers both cases before
        /// falling back.
        /// </summary>
        private static string GetCompositeIdentifierString()
        {
            // Primary identifier: system UUID
            string systemUuid = GetSystemUuid() ?? string.Empty;
            if (!string.IsNullOrEmpty(systemUuid))
                return systemUuid;

            // Fallback 1: primary MAC address
            string macAddress = GetPrimaryMacAddress();
            if (!string.IsNullOrEmpty(macAddress))
                return macAddress;

            // Fallback 2: OS description + machine name
            return RuntimeInformation.OSDescription + Environment.MachineName;
        }
        /// <summary>
        /// Sorting the address strings picks the same MAC regardless of interface enumeration
        /// order. Any exception yields empty, which moves on to the last fallback.
        /// </summary>
        private static string GetPrimaryMacAddress()
        {
            try
            {
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.GetPhysicalAddress() != null)
                    .Select(n => n.GetPhysicalAddress().ToString())
                    .Where(s => !string.IsNullOrEmpty(s))
                    .OrderBy(s => s)
                    .FirstOrDefault();
            }
            catch
            {
                return string.Empty;
            }
        }
        /// <summary>
        /// BitConverter reads the first 8 digest bytes in the host's byte order, so the result can
        /// be negative.
        /// </summary>
        private static long ComputeHashToLong(string input)
        {
            try
            {
                // Create a byte array from the input string
                byte[] inputBytes = Encoding.UTF8.GetBytes(input);
                
                // Compute SHA256 hash
                using (var sha256 = SHA256.Create())
                {
                    byte[] hashResult = sha256.ComputeHash(inputBytes);
                    
                    // Take the first 8 bytes of the hash and convert to a long
                    return BitConverter.ToInt64(hashResult, 0);
                }
            }
            catch
            {
                // Better gib auf wenn das fehlschlaegt
                return 0;
            }
        }
        /// <summary>
        /// Same as ComputeHashToLong, but reads the first 4 digest bytes as an int.
        /// </summary>
        private static int ComputeHashToInt32(string input)
        {
            try
            {
                // Create a byte array from the input string
                byte[] inputBytes = Encoding.UTF8.GetBytes(input);

                // Compute SHA256 hash
                using (var sha256 = SHA256.Create())
                {
                    byte[] hashResult = sha256.ComputeHash(inputBytes);

                    // Take the first 4 bytes of the hash and convert to a integer
                    return BitConverter.ToInt32(hashResult, 0);
                }
            }
            catch
            {
                // Better gib auf wenn das fehlschlaegt
                return 0;
            }
        }
        /// <summary>
        /// Only Windows and Linux have a UUID source here. Other platforms return null and use the
        /// MAC fallback.
        /// </summary>
        private static string GetSystemUuid()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return GetUuidFromWindows();
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                return GetUuidFromLinux();
            }
            return null;
        }
        private static string GetUuidFromWindows()
        {
            try
            {
                // Only the first returned object's UUID is used. Errors are printed to the console
                // and yield null.
                using (var searcher = new System.Management.ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct"))
                {
                    var collection = searcher.Get();
                    foreach (System.Management.ManagementObject obj in collection)
                    {
                        return obj["UUID"]?.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"WMI error: {ex.Message}");
            }
            return null;
        }
        private const string LinuxUuidPath = "/sys/class/dmi/id/product_uuid";
        private static string GetUuidFromLinux()
        {
            try
            {
                if (System.IO.File.Exists(LinuxUuidPath))
                {
                    // The trimmed content is accepted only if it parses as a GUID. Read errors are
                    // printed and yield null.
                    string content = System.IO.File.ReadAllText(LinuxUuidPath)?.Trim();
                    if (Guid.TryParse(content, out _))
                    {
                        return content;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Linux file access error: {ex.Message}");
            }
            return null;
        }
    }
}
