/*
 * Compares two whole arrays, or equal-length ranges of them, element by element with the default
 * equality comparer for T.
 */
using System;
using System.Collections.Generic;

namespace SolviDor.Utils
{
	public static class ArrayCompare
	{
		public static bool Compare<T>(T[] a1, T[] a2)
		{
			// Same reference or both null.
			if (ReferenceEquals(a1, a2)) return true;

			// One is null and the other is not.
			if ((a1 == null) || (a2 == null)) return false;

			if (a1.Length != a2.Length) return false;
			return Compare<T>(a1, 0, a2, 0, a1.Length);
		}

		public static bool Compare<T>(T[] a1, int startIndex1, T[] a2, int startIndex2, int length)
		{
			if (a1 == null || a2 == null) return false;
			if (ReferenceEquals(a1, a2) && startIndex1 == startIndex2) return true;

			// The uint casts turn a negative start into a huge value, so a start of -1 fails this
			// test. A start equal to Length passes only when length is 0, which gives an empty
			// range and true.
			if ((uint)startIndex1 > (uint)a1.Length
				|| (uint)startIndex2 > (uint)a2.Length
				|| startIndex1 + length > a1.Length
				|| startIndex2 + length > a2.Length)
			{
				return false;
			}

			EqualityComparer<T> comp = EqualityComparer<T>.Default;
			int endIndex = startIndex1 + length;
			// it walks a1 and i walks a2 in lockstep, so both ranges advance by one element per
			// step.
			for (int i = startIndex2, it = startIndex1; it < endIndex; it++, i++)
			{
				if (!comp.Equals(a1[it], a2[i])) return false;
			}
			return true;
		}
	}
}
