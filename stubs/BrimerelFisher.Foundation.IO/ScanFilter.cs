// Stand-in for the vendor's raw-file reader (see README.md): scan filters are words separated by
// white space, such as "FTMS + p ESI Full ms [100.00-1000.00]".
using System;
using System.Collections.Generic;
using System.Globalization;

namespace BrimerelFisher.Foundation.IO
{
	public class ScanFilter
	{
		private readonly string[] m_words;

		private ScanFilter(string[] words, Range[] massRanges)
		{
			m_words = words;
			MassRanges = massRanges;
		}

		/// <summary>
		/// The filter's [low-high] words.
		/// </summary>
		internal Range[] MassRanges { get; private set; }

		public static bool ValidateFilterString(string text)
		{
			return Parse(text) != null;
		}

		public static ScanFilter FromString(string text)
		{
			ScanFilter filter = Parse(text);
			if (filter == null)
			{
				throw new FormatException("Not a valid scan filter: " + text);
			}
			return filter;
		}

		/// <summary>
		/// A scan matches when every word of this filter is among the scan's words.
		/// </summary>
		internal bool Matches(ScanFilter scan)
		{
			foreach (string word in m_words)
			{
				if (Array.IndexOf(scan.m_words, word) < 0)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// The normal form: single spaces, two decimals in [low-high] words and before '@'.
		/// </summary>
		public override string ToString()
		{
			return string.Join(" ", m_words);
		}

		/// <summary>
		/// Valid when exactly one word is ms or ms2 to ms9, every [low-high] word holds two
		/// numbers with low not above high, and every word with '@' starts with a number; null
		/// otherwise.
		/// </summary>
		private static ScanFilter Parse(string text)
		{
			if (text == null)
			{
				return null;
			}
			string[] words = text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
			var massRanges = new List<Range>();
			int msWords = 0;
			for (int index = 0; index < words.Length; ++index)
			{
				string word = words[index];
				double low, high;
				if (word == "ms" || (word.Length == 3 && word.StartsWith("ms") && word[2] >= '2' && word[2] <= '9'))
				{
					msWords++;
				}
				if (word.StartsWith("["))
				{
					string[] bounds = word.EndsWith("]") ? word.Substring(1, word.Length - 2).Split('-') : new string[0];
					if (bounds.Length != 2 || !TryParseNumber(bounds[0], out low) || !TryParseNumber(bounds[1], out high) || low > high)
					{
						return null;
					}
					massRanges.Add(new Range(low, high));
					words[index] = "[" + Format(low) + "-" + Format(high) + "]";
				}
				else if (word.Contains("@"))
				{
					int at = word.IndexOf('@');
					if (!TryParseNumber(word.Substring(0, at), out low))
					{
						return null;
					}
					words[index] = Format(low) + word.Substring(at);
				}
			}
			return msWords == 1 ? new ScanFilter(words, massRanges.ToArray()) : null;
		}

		private static bool TryParseNumber(string text, out double number)
		{
			return double.TryParse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out number);
		}

		private static string Format(double number)
		{
			return number.ToString("0.00", CultureInfo.InvariantCulture);
		}
	}
}
