/*
 * Converts between text and numeric character references of the form &#NNN; or &#xHH;. Decode
 * replaces each well-formed reference with its character and copies everything else unchanged.
 * Encode writes each selected code point as a decimal reference, joining surrogate pairs into one
 * code point first. Null or whitespace-only input gives an empty string in both directions.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SolviDor.DataEncoding
{
	public static class DecimalEncoding
	{
		public static string Decode(string input)
		{
			if (string.IsNullOrWhiteSpace(input))
			{
				return "";
			}

			int length = input.Length;
			StringBuilder decoded = new StringBuilder(length);

			for (int i = 0; i < length; i++)
			{
				char currentChar = input[i];

				if (currentChar != '&' || i + 1 >= length || input[i + 1] != '#')
				{
					decoded.Append(currentChar);
				}
				else
				{
					int start = i + 2;
					int end = start;

					while (end < length && input[end] != ';')
					{
						end++;
					}

					// If there is no ';' before the end, or the number fails to parse or lies
					// outside 0 to 0x10FFFF, only the '&' is emitted. Scanning then resumes at the
					// '#', so the rest is copied as plain text.
					if (end == length)
					{
						decoded.Append('&');
					}
					else
					{
						var (success, codePoint) = ParseNumber(input, start, end);

						if (success && codePoint >= 0 && codePoint <= 0x10FFFF)
						{
							if (codePoint <= 0xFFFF)  // BMP character
							{
								decoded.Append((char)codePoint);
							}
							else

								// Handle code points outside BMP (e.g. emoticons
							{
								decoded.Append(char.ConvertFromUtf32(codePoint));
							}

							i = end;  // Jump after ';'
						}
						else
						{
							decoded.Append('&');
						}
					}
				}
			}

			return decoded.ToString();
		}

		private static (bool success, int codePoint) ParseNumber(string input, int start, int end)
		{
			bool success = false;
			int codePoint = -1;
			ReadOnlySpan<char> numberSpan = input.AsSpan(start, end - start);
			// A leading x or X followed by at least one character selects hex, so "&#x41;" and
			// "&#65;" both decode to 'A'.
			bool isHex = numberSpan.Length > 1 && (numberSpan[0] == 'x' || numberSpan[0] == 'X');

			if (isHex)
			{
				success = int.TryParse(
					numberSpan.Slice(1),
					NumberStyles.HexNumber,
					CultureInfo.InvariantCulture,
					out codePoint
				);
			}
			else
			{
				success = int.TryParse(
					numberSpan,
					NumberStyles.Integer,
					CultureInfo.InvariantCulture,
					out codePoint
				);
			}
			return (success, codePoint);
		}

		public static string Encode(string input, bool onlyHighChars = false)
		{
			if (string.IsNullOrWhiteSpace(input))
			{
				return "";
			}

			StringBuilder encoded = new StringBuilder(input.Length + 16);

			for (int i = 0; i < input.Length; i++)
			{
				int codePoint;
				bool isSurrogatePair = false;

				if (char.IsHighSurrogate(input[i]) && i + 1 < input.Length && char.IsLowSurrogate(input[i + 1]))
				{
					codePoint = char.ConvertToUtf32(input[i], input[i + 1]);
					isSurrogatePair = true;
				}
				else
				{
					codePoint = input[i];
				}

				if (ShouldEncode(codePoint, onlyHighChars))
				{
					// For example, 'é' becomes &#233; and U+1F600 becomes &#128512;, with the
					// pair's low surrogate skipped; an unpaired surrogate is written as its own
					// value.
					encoded.Append("&#").Append(codePoint).Append(';');

					if (isSurrogatePair)
					{
						i++;
					}
				}
				else
				{
					encoded.Append(input[i]);
				}
			}

			return encoded.ToString();
		}

		private static bool ShouldEncode(int codePoint, bool onlyHighChars)
		{
			// Anything above 128 is always encoded. When onlyHighChars is false, control
			// characters and the markup characters & < > " ' are encoded too; for example, '<'
			// becomes &#60;.
			if (codePoint > 128)  // all non-ascii character
			{
				return true;
			}

			if (onlyHighChars)
			{
				return false;
			}

			return codePoint < 32 || codePoint == '&' || codePoint == '<' || codePoint == '>' || codePoint == '"' || codePoint == '\'';
		}

		// utilisée pour les champs visible dans un navigateur
		// sinon le caractère encodé est traité comme du html
		public static string EncodeMissingSpecialCharacter(string input)
		{
			return Encode(input, true);
		}
	}
}
