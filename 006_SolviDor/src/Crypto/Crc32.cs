/*
 * Computes the standard reflected CRC-32 over bytes or UTF-8 text and returns it as four
 * big-endian bytes or eight uppercase hex digits. The polynomial is 0xEDB88320, and the initial
 * and final XOR value is 0xFFFFFFFF. The lookup table is built once, when the class is first used,
 * and every call shares it. Null input gives null at every entry point.
 */
using System;
using System.Text;

namespace SolviDor.Crypto
{
	public static class CRC32
	{
		static readonly uint[] Table = CreateTable();

		private static uint[] CreateTable()
		{
			uint[] table = new uint[256];
			for (uint n = 0; n < 256; n++)
			{
				uint c = n;
				for (int k = 0; k < 8; k++)
				{
					if ((c & 1) != 0)
					{
						c = (c >> 1) ^ 0xEDB88320;
					}
					else
					{
						c = c >> 1;
					}
				}
				table[n] = c;
			}
			return table;
		}

		public static byte[] Compute(byte[] data)
		{
			if (data == null)
			{
				return null;
			}

			uint crc = 0xFFFFFFFF;
			foreach (byte b in data)
			{
				// One table lookup per byte handles eight bits at once; for example, the ASCII
				// string "123456789" ends as CBF43926.
				crc = Table[(crc ^ b) & 0xFF] ^ (crc >> 8);
			}
			crc ^= 0xFFFFFFFF;
			byte[] bValue = { (byte)(crc >> 24), (byte)(crc >> 16), (byte)(crc >> 8), (byte)crc };
			return bValue;
		}

		public static byte[] Compute(string data)
		{
			if (data == null)
			{
				return null;
			}

			byte[] btVersion = Encoding.UTF8.GetBytes(data);

			return Compute(btVersion);
		}

		public static string ComputeToString(byte[] data)
		{
			if (data == null)
			{
				return null;
			}

			byte[] btVersionCrc32 = Compute(data);

			return String.Format("{0:X02}{1:X02}{2:X02}{3:X02}", btVersionCrc32[0], btVersionCrc32[1], btVersionCrc32[2], btVersionCrc32[3]);
		}

		public static string ComputeToString(string data)
		{
			if (data == null)
			{
				return null;
			}

			byte[] btVersion = Encoding.UTF8.GetBytes(data);

			return ComputeToString(btVersion);
		}
	}
}
