/*
 * Formats strings to fixed widths, extracts a four-digit birth year from free-form date strings,
 * and checks that text contains only valid XML characters. Year extraction tries a whole
 * four-digit year, then three-part dates, then eight-digit compact dates, then a bare two-digit
 * year.
 */
using System;
using System.Xml;
using MiniReader.Application;
using static System.Int32;

namespace MiniReader.Helpers
{
	internal static class StringHelper
	{
		public static string Clip(string str, int numberOfCharacters)
		{
			if (str.Length > numberOfCharacters)
			{
				return str.Substring(0, numberOfCharacters);
			}

			return str;
		}

		public static string ClipAndPadRight(string str, int numberOfCharacters)
		{
			if (str.Length > numberOfCharacters)
			{
				return str.Substring(0, numberOfCharacters);
			}

			return str.PadRight(numberOfCharacters, ' ');
		}

		public static string ClipAndPadLeft(string str, int numberOfCharacters)
		{
			if (str.Length > numberOfCharacters)
			{
				// Keeps the last characters when clipping: "12345" at 3 gives "345", and "7" gives
				// "  7".
				return str.Substring(str.Length - numberOfCharacters, numberOfCharacters);
			}

			return str.PadLeft(numberOfCharacters, ' ');
		}
		
		public static string GetYearOfBirthFromPersonalCardDataString(string dateOfBirth)
		{
			if (string.IsNullOrEmpty(dateOfBirth)) return string.Empty;

			if (IsValidFourDigitsYearOfBirth(dateOfBirth))
			{
				return dateOfBirth;
			}
			if (dateOfBirth.Length >= 6 && dateOfBirth.Length <= 10)
			{
				// '.', '-' and ' ' all become '/', so "12.03.1985" splits into ["12", "03",
				// "1985"] and returns "1985", and "1985-03-12" returns its first element.
				var dateElements = dateOfBirth.Replace('.', '/').Replace('-', '/').Replace(' ', '/').Split('/');
				if (dateElements.Length == 3)
				{
					if (IsValidFourDigitsYearOfBirth(dateElements[0]))
					{
						return dateElements[0];
					}
					if (IsValidFourDigitsYearOfBirth(dateElements[2]))
					{
						return dateElements[2];
					}
					if (IsValidTwoDigitsYearOfBirth(dateElements[2]))
					{
						// Two-digit years pivot on the current year: when DateTime.Now.Year - 2000
						// is 24, "85" gives "1985" and "10" gives "2010".
						if (Parse(dateElements[2]) >= DateTime.Now.Year - 2000)
						{
							return $"19{dateElements[2]}";
						}
						return $"20{dateElements[2]}";
					}
				}
				// Compact forms without separators: "19850312" returns "1985" and "12031985"
				// returns "1985".
				if (dateOfBirth.Length == 8)
				{
					if (IsValidFourDigitsYearOfBirth(dateOfBirth.Substring(0, 4)))
					{
						return dateOfBirth.Substring(0, 4);
					}
					if (IsValidFourDigitsYearOfBirth(dateOfBirth.Substring(4, 4)))
					{
						return dateOfBirth.Substring(4, 4);
					}
				}
			}
			
			if (IsValidTwoDigitsYearOfBirth(dateOfBirth))
			{
				if (Parse(dateOfBirth) >= DateTime.Now.Year - 2000)
				{
					return $"19{dateOfBirth}";
				}
				return $"20{dateOfBirth}";
			}

			return string.Empty;
		}
        
		private static bool IsValidTwoDigitsYearOfBirth(string yearOfBirth)
		{
			return yearOfBirth.Length == 2 && TryParse(yearOfBirth, out _);
		}
		
		private static bool IsValidFourDigitsYearOfBirth(string yearOfBirth)
		{
			// Only years starting with "19" or "20" are accepted, so "1850" is rejected.
			return yearOfBirth.Length == 4 && TryParse(yearOfBirth, out _) && (yearOfBirth.StartsWith("19") || yearOfBirth.StartsWith("20"));
		}

		public static bool VerifyStringForXml(string input)
		{
			try
			{
				XmlConvert.VerifyXmlChars(input);
				return true;
			}
			catch (XmlException ex)
			{
				// XmlConvert reports the first invalid character's position, which is logged
				// before returning false.
				Logger.Warn(nameof(StringHelper), nameof(VerifyStringForXml), ex, "Invalid chars in verified string", new System.Collections.Generic.Dictionary<string, string>{ { "LineNumber", ex.LineNumber.ToString()}, {"LinePosition", ex.LinePosition.ToString()} });
				return false;
			}    
		}
	}
}
