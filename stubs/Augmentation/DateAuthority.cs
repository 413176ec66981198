// Stand-in for Augmentation.dll's date authority (outside code that can't be had here): parses the
// free-text dates of genealogy data with only the members that AugmentationNormalizer calls.
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Augmentation.Authorities.DateAuthority
{
	/// <summary>
	/// A parsed date: Year is Int16.MinValue where the text holds none, Month and Day 0 where absent.
	/// </summary>
	public class Date
	{
		public short Year = Int16.MinValue;
		public int Month;
		public int Day;
	}

	/// <summary>
	/// Parses "12 JAN 1850", "Jan 12, 1850", "Jan 1850", "1850", "1850-01-12", "12/1/1850", "abt 1850" and the like.
	/// </summary>
	public class DateParser
	{
		private static readonly Regex IsoDate = new Regex(@"^\s*(\d{3,4})-(\d{1,2})(?:-(\d{1,2}))?");
		private static readonly Regex Token = new Regex(@"[A-Za-z]+|\d+");

		public Date ParseInvariant(string dateString)
		{
			Date date = new Date();
			if (string.IsNullOrEmpty(dateString))
			{
				return date;
			}
			Match iso = IsoDate.Match(dateString);
			if (iso.Success)
			{
				date.Year = short.Parse(iso.Groups[1].Value);
				date.Month = ValidOrZero(int.Parse(iso.Groups[2].Value), 12);
				date.Day = iso.Groups[3].Success ? ValidOrZero(int.Parse(iso.Groups[3].Value), 31) : 0;
				return date;
			}
			int firstSmallNumber = 0;
			int secondSmallNumber = 0;
			foreach (Match token in Token.Matches(dateString))
			{
				string text = token.Value;
				if (char.IsLetter(text[0]))
				{
					int month = MonthOf(text);
					if (month != 0 && date.Month == 0)
					{
						date.Month = month;
					}
				}
				else if (text.Length >= 3 && date.Year == Int16.MinValue)
				{
					date.Year = short.Parse(text);
				}
				else if (text.Length < 3 && firstSmallNumber == 0)
				{
					firstSmallNumber = int.Parse(text);
				}
				else if (text.Length < 3 && secondSmallNumber == 0)
				{
					secondSmallNumber = int.Parse(text);
				}
			}
			if (date.Month == 0 && secondSmallNumber != 0)
			{
				// All numbers, day first: 12/1/1850
				date.Month = ValidOrZero(secondSmallNumber, 12);
			}
			date.Day = ValidOrZero(firstSmallNumber, 31);
			return date;
		}

		private static int ValidOrZero(int value, int max)
		{
			return value >= 1 && value <= max ? value : 0;
		}

		private static int MonthOf(string word)
		{
			if (word.Length < 3)
			{
				return 0;
			}
			string[] names = CultureInfo.InvariantCulture.DateTimeFormat.MonthNames;
			for (int month = 0; month < 12; month++)
			{
				if (names[month].StartsWith(word, StringComparison.OrdinalIgnoreCase))
				{
					return month + 1;
				}
			}
			return 0;
		}
	}
}
