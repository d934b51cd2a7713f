/*
 * Plain data for one class's result list: the class identity, course length, climb and control
 * codes, counts from entries through finishers, and the ranked items.
 */
using System;
using MiniReader.Helpers;

namespace MiniReader.Entities.Event
{
    public class ResultList
    {
        public Guid ClassId { get; set; }
        public int ClassIdNumber { get; set; }
        public string ClassName { get; set; }

        public int CourseLengthMeters { get; set; }
        public int CourseClimbMeters { get; set; }
        public string[] CourseControlCodes { get; set; }

        public int EntriesCount { get; set; }
        public int CompetitorsCount { get; set; }
        public int StartersCount { get; set; }
        public int FinishersCount { get; set; }
        public ResultListItem[] ResultListItems { get; set; }
    }

    public class ResultListItem
    {
        /// <summary>
        /// Tied items share a Position, and OnlineResults reads equal adjacent positions as a tie.
        /// </summary>
        public int Position { get; set; }
        public EntryRecord EntryRecord { get; set; }
    }
}
