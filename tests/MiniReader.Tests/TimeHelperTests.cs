/*
 * Checks how the time helpers format clock times and spans with and without tenths of a second.
 */
using System;
using MiniReader.Helpers;
using Xunit;

namespace MiniReader.Tests
{
	public class TimeHelperTests
	{
		[Fact]
		public void TimeTextsFollowTheResolution()
		{
			var clock = new DateTime(2024, 5, 4, 9, 5, 7, 890);
			// 890 ms shows as .8, so tenths are truncated, not rounded.
			Assert.Equal("09:05:07.8", TimeHelper.GetTimeString(clock, true));
			Assert.Equal("1:02:03.9", TimeHelper.GetTimeSpanString(clock.AddHours(-1).AddMinutes(-2).AddSeconds(-3).AddMilliseconds(-990), clock, true));
			Assert.Equal("-0:04", TimeHelper.GetTimeSpanString(TimeSpan.FromSeconds(-4), false));
		}
	}
}
