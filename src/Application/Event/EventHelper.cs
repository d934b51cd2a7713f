/*
 * Picks the earliest and latest usable split times from an array, skipping check and clear punches
 * and entries whose clock time is unset (DateTime.MinValue). Both methods return null for a null
 * array or when no entry qualifies.
 */
using System;
using MiniReader.Entities.Event;

namespace MiniReader.Application.Event
{
    static class EventHelper
    {
        public static SplitTime GetFirstSplitTimeAfterStart(SplitTime[] splitTimes)
        {
            if (splitTimes == null)
            {
                return null;
            }

            foreach (var splitTime in splitTimes)
            {
                // Start punches are excluded here, but finish punches are not.
                if (splitTime.IsCheckPunch || splitTime.IsClearPunch || splitTime.IsStartPunch || splitTime.ClockTime == DateTime.MinValue)
                {
                    continue;
                }
                return splitTime;
            }

            return null;
        }
        public static SplitTime GetLastSplitTimeBeforeFinish(SplitTime[] splitTimes)
        {
            if (splitTimes == null)
            {
                return null;
            }

            // Scans backwards, so the first qualifying entry found is the latest one. Finish
            // punches are excluded, but start punches are not.
            for (int i = splitTimes.Length -1; i >= 0; i--)
            {
                var splitTime = splitTimes[i];

                if (splitTime.IsFinishPunch || splitTime.IsCheckPunch || splitTime.IsClearPunch || splitTime.ClockTime == DateTime.MinValue)
                {
                    continue;
                }
                return splitTime;
            }

            return null;
        }


    }
}
