using System;
using MiniReader.Helpers;
using Xunit;

namespace MiniReader.Tests
{
	public class TimeHelperTests
	{
		[Fact]
		public void UnixSecondsKeepThePointInTimeOrTheWallClock()
		{
			var local = new DateTime(2024, 5, 4, 10, 30, 15, DateTimeKind.Local);
			long utcSeconds = TimeHelper.GetUtcUnixTimeFromDateTime(local);
			Assert.Equal(new DateTimeOffset(local).ToUnixTimeSeconds(), utcSeconds);
			DateTime utc = TimeHelper.GetUtcDateTimeFromUnixTime((ulong)utcSeconds);
			Assert.Equal(DateTimeKind.Utc, utc.Kind);
			Assert.Equal(local.ToUniversalTime(), utc);

			// The wall-clock variant stores 10:30:15 as read and loads it as local time, so the
			// event's end date survives its ToLocalTime on load.
			long wallSeconds = TimeHelper.GetUnixTimeFromDateTime(local);
			Assert.Equal(1714818615, wallSeconds);
			Assert.Equal(local, TimeHelper.GetDateTimeFromUnixTime(wallSeconds).ToLocalTime());
			Assert.Equal(1714818615000UL, TimeHelper.GetUnixTimeFromDateTimeAsUlong(local) * 1000);
		}

		[Fact]
		public void TimeTextsFollowTheResolution()
		{
			var clock = new DateTime(2024, 5, 4, 9, 5, 7, 890);
			Assert.Equal("09:05:07", TimeHelper.GetTimeString(clock, false));
			Assert.Equal("09:05:07.8", TimeHelper.GetTimeString(clock, true));
			Assert.Equal("5:07", TimeHelper.GetTimeSpanString(new TimeSpan(0, 0, 5, 7, 890), false));
			Assert.Equal("1:02:03.9", TimeHelper.GetTimeSpanString(clock.AddHours(-1).AddMinutes(-2).AddSeconds(-3).AddMilliseconds(-990), clock, true));
			Assert.Equal("-0:04", TimeHelper.GetTimeSpanString(TimeSpan.FromSeconds(-4), false));
			// No time (the MinValue marks) reads as nothing.
			Assert.Equal("", TimeHelper.GetTimeString(DateTime.MinValue, false) + TimeHelper.GetTimeSpanString(TimeSpan.MinValue, true));
			Assert.Equal(new DateTime(2024, 5, 4, 23, 59, 59, 999), TimeHelper.GetOneMillisecondBeforeMidnight(clock));
		}
	}
}
