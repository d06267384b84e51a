/*
 * Parses delimited text into a grid of strings. CsvReader scans one character at a time, passes
 * each finished field to CsvData.AddToken and each line end to CsvData.EndLine, then pads every
 * row to the length of the widest row. By default commas, semicolons and tabs all separate fields,
 * and CR, LF or CRLF ends a line. Each Parse call starts a fresh CsvData, so Data reflects only
 * the last input parsed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace SolviDor.CsvReader
{
	public sealed class CsvData
	{
		public CsvData()
		{
			m_data = new List<List<string>>();
			// Columns stays -1 until a line is ended; after that, EndLine keeps the largest field
			// count seen so far.
			m_Columns = -1;
			m_CurrentLine = null;
		}

		internal void AddToken(string token)
		{
			if (null == m_CurrentLine)
			{
				m_CurrentLine = new List<string>();
				m_data.Add(m_CurrentLine);
			}
			m_CurrentLine.Add(token);
		}

		internal void EndLine()
		{
			if (null == m_CurrentLine)
			{
				return;
			}

			int Columns = m_CurrentLine.Count;
			if (Columns > m_Columns)
			{
				m_Columns = Columns;
			}
			m_CurrentLine = null;
		}

		/// <summary>
		/// Padding with empty strings lets the two-index indexer reach any column below Columns on
		/// every line.
		/// </summary>
		internal void NormalizeColumns()
		{
			for (int i = 0; i < Lines; i++)
			{
				while (m_data[i].Count < m_Columns)
				{
					m_data[i].Add("");
				}
			}
		}

		public int Lines
		{
			get
			{
				return m_data.Count;
			}
		}

		public int Columns
		{
			get
			{
				return m_Columns;
			}
		}

		public List<string> this[int line]
		{
			get
			{
				if (line < 0 || line >= Lines)
				{
					return null;
				}
				return m_data[line];
			}
		}

		public string this[int line, int column]
		{
			get
			{
				if (line < 0 || line >= Lines)
				{
					return null;
				}

				if (column < 0 || column >= m_Columns)
				{
					return null;
				}
				return m_data[line][column];
			}
		}

		private List<List<string>> m_data;
		private int m_Columns = -1;
		private List<string> m_CurrentLine = null;
	}

	public sealed class CsvReader
	{
		public CsvReader()
		{
			m_data = new CsvData();
			SplittingChars = new char[] { ',', ';', '\t' };
		}

		public CsvData Data
		{
			get
			{
				return m_data;
			}
		}

		public char[] SplittingChars;

		public bool ParseFile(string filename)
		{
			FileStream stream = new FileStream(filename, FileMode.Open, FileAccess.Read);

			return Parse(stream);
		}

		public bool ParseString(string csvData)
		{
			byte[] rawdata = System.Text.Encoding.UTF8.GetBytes(csvData);
			var stream = new MemoryStream();

			stream.Write(rawdata, 0, rawdata.Length);
			stream.Position = 0;

			return Parse(stream);
		}

		public bool Parse(Stream inStream)
		{
			StreamReader reader = new StreamReader(inStream, true);
			m_data = new CsvData();
			bool newLine = true;
			StringBuilder sb = new StringBuilder();
			bool inQuote = false;
			bool ignoreNextToken = false;
			int prevChar = -1;
			int c = -1;
			while (true)
			{
				ignoreNextToken = false;
				prevChar = c;
				c = reader.Read();
				if (c < 0)
				{
					break;
				}

				// A quote opens a quoted field only at the start of a line or right after a
				// separator. It closes the field only when followed by a separator, CR, LF or the
				// end of input, and in both cases the quote itself is dropped. Inside a quoted
				// field a doubled quote yields one quote character; any other quote is kept as
				// text.
				if (34 == c)
				{
					if (false == inQuote)
					{
						if (newLine)
						{
							ignoreNextToken = true;
							inQuote = true;
						}
						else
						{
							if (IsCsvSplit(prevChar))
							{
								ignoreNextToken = true;
								inQuote = true;
							}
						}
					}
					else
					{
						if (inQuote)
						{
							int nextChar = reader.Peek();
							if (IsCsvSplit(nextChar) || 13 == nextChar || 10 == nextChar || nextChar < 0)
							{
								ignoreNextToken = true;
								inQuote = false;
							}
							else if (34 == nextChar)
							{
								c = reader.Read(); // a doubled quote stands for one
							}
						}
					}
				}

				// newLine is true only right after a line break, so the next quote test can
				// recognise a field at the start of a line. For CRLF, the CR ends the line and the
				// LF is skipped.
				newLine = (10 == c && 13 == prevChar);
				if (false == inQuote && IsCsvSplit(c))
				{
					EndToken(ref sb);
				}
				else if (false == inQuote && 13 == c)
				{
					EndToken(ref sb);
					EndLine();
					newLine = true;
				}
				else if (false == inQuote && 10 == c)
				{
					if (13 != prevChar)
					{
						EndToken(ref sb);
						EndLine();
						newLine = true;
					}
				}
				else if (false == ignoreNextToken)
				{
					sb.Append((char)c);
				}
			}

			// Input that does not end in a line break still needs its last field and line flushed;
			// as a result, empty input yields one line holding one empty field.
			if (10 != prevChar && 13 != prevChar)
			{
				EndToken(ref sb);
				EndLine();
			}

			m_data.NormalizeColumns();

			try
			{
				reader.Close();
				reader.Dispose();
				reader = null;
			}
			catch (Exception)
			{
				// not important
			}

			return true;
		}

		private void EndToken(ref StringBuilder sb)
		{
			string Token = sb.ToString();
			sb = new StringBuilder();
			m_data.AddToken(Token);
		}

		private void EndLine()
		{
			m_data.EndLine();
		}

		private bool IsCsvSplit(int c)
		{
			return SplittingChars.Contains((char)c);
		}

		private CsvData m_data;
	}
}
