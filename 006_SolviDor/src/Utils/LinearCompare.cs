using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace SolviDor.Utils
{
	/// <summary>
	/// Utility class for comparing arrays in a non-variable time manner
	/// </summary>
	/// <remarks>
	/// It is important to note that this class only compares values in a non variable manner.  It does not guarantee
	/// non-variability for such things as emptiness or length comparison.  It is also critical that lhs is the value
	/// that is an input while rhs is one that is generally known, without this order, it does not provide non-variable
	/// time comparison.
	/// </remarks>
	[Obsolete("use CryptographicOperations.FixedTimeEquals", true)]
	public static class LinearCompare
	{
		/// <summary>
		/// Two different values per type: fallback reads take [0] for lhs and [1] for rhs, so the
		/// two fallbacks never compare equal.
		/// </summary>
		private static readonly char[] temp_array_char = new char[] { 'a', 'b' };
		private static readonly byte[] temp_array_byte = new byte[] { 0x2, 0x6 };

		/// <summary>
		/// NoOptimization stops the JIT from shortening these paths, so work does not end at the
		/// first difference.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoOptimization)]
		public static bool Compare(string lhs, string rhs)
		{
			return Compare(lhs.ToCharArray(), rhs.ToCharArray());
		}

		[MethodImpl(MethodImplOptions.NoOptimization)]
		public static bool Compare(char[] lhs, char[] rhs)
		{
			return Compare_internal(lhs, rhs, temp_array_char);
		}

		[MethodImpl(MethodImplOptions.NoOptimization)]
		public static bool Compare(char[] lhs, int startIndex1, char[] rhs, int startIndex2, int length)
		{
			return Compare_internal(lhs, startIndex1, rhs, startIndex2, length, temp_array_char);
		}

		[MethodImpl(MethodImplOptions.NoOptimization)]
		public static bool Compare(byte[] lhs, byte[] rhs)
		{
			return Compare_internal(lhs, rhs, temp_array_byte);
		}

		[MethodImpl(MethodImplOptions.NoOptimization)]
		public static bool Compare(byte[] lhs, int startIndex1, byte[] rhs, int startIndex2, int length)
		{
			return Compare_internal(lhs, startIndex1, rhs, startIndex2, length, temp_array_byte);
		}

		/// <summary>
		/// A null input is swapped for the fallback array instead of returning early. The full loop
		/// still runs and result is only set false.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoOptimization)]
		private static bool Compare_internal<T>(T[] lhs, T[] rhs, T[] temp_array)
		{
			T[] lhs_array = (lhs != null) ? lhs : temp_array;
			T[] rhs_array = (rhs != null) ? rhs : temp_array;
			bool result = true;

			if (lhs == null)
			{
				lhs_array = temp_array;
				result = false;
			}
			if (rhs == null)
			{
				rhs_array = temp_array;
				result = false;
			}

			// Loop over the longer length. E.g. lengths 3 and 5 give 5 iterations, and the two
			// positions past the shorter end force false.
			int length = Math.Max(lhs_array.Length, rhs_array.Length);

			if (!Compare_internal(lhs_array, 0, rhs_array, 0, length, temp_array))
			{
				result = false;
			}

			return result;
		}

		[MethodImpl(MethodImplOptions.NoOptimization)]
		private static bool Compare_internal<T>(T[] lhs, int startIndex1, T[] rhs, int startIndex2, int length, T[] temp_array)
		{
			T[] lhs_array = lhs;
			T[] rhs_array = rhs;
			bool result = true;
			int start1;
			int start2;

			if (lhs == null)
			{
				result = false;
				lhs_array = temp_array;
			}
			if (rhs == null)
			{
				result = false;
				rhs_array = temp_array;
			}

			// An out-of-range start marks a mismatch and is reset to 0, so reads stay in bounds
			// while the loop still runs.
			if (startIndex1 < lhs_array.Length)
			{
				start1 = startIndex1;
			}
			else
			{
				result = false;
				start1 = 0;
			}
			if (startIndex2 < rhs_array.Length)
			{
				start2 = startIndex2;
			}
			else
			{
				result = false;
				start2 = 0;
			}

			EqualityComparer<T> comp = EqualityComparer<T>.Default;
			// No early exit. result is only ever cleared, so the iteration count depends on
			// length, not on where values differ.
			for (int i = 0; i < length; i++)
			{
				// Used for positions past an array's end; both still go through Equals, so each
				// iteration does the same work.
				T lhsValue = temp_array[0];
				T rhsValue = temp_array[1];
				int index1 = start1 + i;
				int index2 = start2 + i;

				if (index1 < lhs_array.Length)
				{
					lhsValue = lhs_array[index1];
				}
				else
				{
					result = false;
				}
				if (index2 < rhs_array.Length)
				{
					rhsValue = rhs_array[index2];
				}
				else
				{
					result = false;
				}

				if (!comp.Equals(lhsValue, rhsValue))
				{
					result = false;
				}
			}
			return result;
		}
	}
}
