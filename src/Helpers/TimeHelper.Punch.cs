using System;
using SPORTident;

namespace MiniReader.Helpers
{
	/// <summary>
	/// The part of TimeHelper that reads the station SDK's punches.
	/// </summary>
	internal static partial class TimeHelper
	{
		public static DateTime GetDateTimeFromPunch(CardPunchData punch)
		{
			return punch.PunchDateTime;
		}
	}
}
