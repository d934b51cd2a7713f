using System;
using System.Globalization;

namespace MiniReader.Helpers
{
	/// <summary>
	/// Conversions between DateTime and Unix seconds, and the time texts shown and printed.
	/// The Utc methods store a point in time (a DateTime of unspecified kind counts as local time)
	/// and load it as UTC. The other methods store the wall-clock time as it reads and load it as
	/// local time.
	/// </summary>
	internal static partial class TimeHelper
	{
		private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		public static long GetUtcUnixTimeFromDateTime(DateTime dateTime)
		{
			return GetUnixTimeFromDateTime(dateTime.ToUniversalTime());
		}

		public static ulong GetUtcUnixTimeFromDateTimeAsUlong(DateTime dateTime)
		{
			return (ulong)GetUtcUnixTimeFromDateTime(dateTime);
		}

		public static DateTime GetUtcDateTimeFromUnixTime(long unixTime)
		{
			return UnixEpoch.AddSeconds(unixTime);
		}

		public static DateTime GetUtcDateTimeFromUnixTime(ulong unixTime)
		{
			return GetUtcDateTimeFromUnixTime((long)unixTime);
		}

		public static long GetUnixTimeFromDateTime(DateTime dateTime)
		{
			return (dateTime.Ticks - UnixEpoch.Ticks) / TimeSpan.TicksPerSecond;
		}

		public static ulong GetUnixTimeFromDateTimeAsUlong(DateTime dateTime)
		{
			return (ulong)GetUnixTimeFromDateTime(dateTime);
		}

		public static DateTime GetDateTimeFromUnixTime(long unixTime)
		{
			return DateTime.SpecifyKind(GetUtcDateTimeFromUnixTime(unixTime), DateTimeKind.Local);
		}

		/// <summary>
		/// 23:59:59.999 of the given day.
		/// </summary>
		public static DateTime GetOneMillisecondBeforeMidnight(DateTime day)
		{
			return day.Date.AddDays(1).AddMilliseconds(-1);
		}

		public static string GetIsoDateString(DateTime dateTime)
		{
			return dateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// The clock time as HH:mm:ss, with tenths of a second when deciseconds is set.
		/// DateTime.MinValue (no time) gives an empty text.
		/// </summary>
		public static string GetTimeString(DateTime clockTime, bool deciseconds)
		{
			if (clockTime == DateTime.MinValue)
			{
				return string.Empty;
			}
			return clockTime.ToString(deciseconds ? "HH:mm:ss.f" : "HH:mm:ss", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// An elapsed time as m:ss, or h:mm:ss from one hour on, with tenths of a second when
		/// deciseconds is set; the tenths are cut, not rounded. TimeSpan.MinValue, the mark of a
		/// split without a time that callers format before they check it, gives an empty text.
		/// </summary>
		public static string GetTimeSpanString(TimeSpan timeSpan, bool deciseconds)
		{
			if (timeSpan == TimeSpan.MinValue)
			{
				return string.Empty;
			}
			string sign = timeSpan < TimeSpan.Zero ? "-" : string.Empty;
			timeSpan = timeSpan.Duration();
			string text = timeSpan.TotalHours >= 1
				? string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}:{2:00}", (int)timeSpan.TotalHours, timeSpan.Minutes, timeSpan.Seconds)
				: string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}", timeSpan.Minutes, timeSpan.Seconds);
			if (deciseconds)
			{
				text += "." + (timeSpan.Milliseconds / 100);
			}
			return sign + text;
		}

		public static string GetTimeSpanString(DateTime from, DateTime to, bool deciseconds)
		{
			return GetTimeSpanString(to - from, deciseconds);
		}

		/// <summary>
		/// The abbreviated weekday name in the given language, or in the current culture when no
		/// language is set.
		/// </summary>
		public static string GetAbbreviatedDayName(DateTime dateTime, string languageCode)
		{
			CultureInfo culture = string.IsNullOrEmpty(languageCode) ? CultureInfo.CurrentCulture : new CultureInfo(languageCode);
			return culture.DateTimeFormat.GetAbbreviatedDayName(dateTime.DayOfWeek);
		}
	}
}
