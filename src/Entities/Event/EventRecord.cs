/*
 * Maps one event to a row of the EventRecords table. Settings, race data and class and course data
 * are ignored as columns and stored as byte arrays: each is serialized on every read of its
 * Serialized property and rebuilt when sqlite-net sets that property from a loaded row. Enums are
 * stored as their names and dates as Unix values; creation and modification dates use the UTC
 * helpers, and start and end dates use the other pair. A new record names itself after today's
 * date and ends on the day it starts.
 */
using System;
using System.Globalization;
using System.Xml.Serialization;
using MiniReader.Helpers;
using SQLite;

namespace MiniReader.Entities.Event
{
    [Table(TABLE_NAME)]
    public class EventRecord : Record
    {
        public const string TABLE_NAME = "EventRecords";
        /// <summary>
        /// DataFormat defaults to this version, while the setter lets a loaded row keep its
        /// stored value so older formats can be detected.
        /// </summary>
        public const int DATA_FORMAT_VERSION = 5;
        public int DataFormat { get; set; } = DATA_FORMAT_VERSION;
        /// <summary>
        /// Formats the local date with the invariant culture as year-month-day, so the default name
        /// looks the same under every device locale.
        /// </summary>
        public string Name { get; set; } = "Event " + string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd}", DateTime.Now);
        [Ignore]
        public DateTime CreatedDate { get; set; } = DateTime.Now;
        [Ignore]
        public DateTime LastModifiedDate { get; set; } = DateTime.Now;
        [Ignore]
        public DateTime StartDate { get; set; } = DateTime.Today;
        /// <summary>
        /// A counter for entry numbers, kept in the event row; nothing in this class advances it.
        /// </summary>
        public int NextEntryRecordIdNumber { get; set; } = 1;
        [Ignore]
        public EventSettings EventSettings { get; set; } = new EventSettings();
        [Ignore]
        public RaceData RaceData { get; set; } = new RaceData();
        [Ignore]
        public ClassCourseData ClassCourseData { get; set; } = new ClassCourseData();

        [Ignore]
        public UploadState ResultsUploadState { get; set; }
        public string ResultsUploadStateText { get { return ResultsUploadState.ToString(); } set { ResultsUploadState = GetEnumValueFromText<UploadState>(value); } }
        [Ignore]
        public EventState State { get; set; }
        public string StateText { get { return State.ToString(); } set { State = GetEnumValueFromText<EventState>(value); } }
        [Ignore]
        public EventRecordType Type { get; set; }
        public string TypeText { get { return Type.ToString(); } set { Type = GetEnumValueFromText<EventRecordType>(value); } }

        /// <summary>
        /// Plain stored values that this class does not compute.
        /// </summary>
        public int NumberOfEntryRecords { get; set; }
        public int NumberOfCardDataRecords { get; set; }

        [Ignore]
        public DateTime EndDate { get; set; }

        // Database
        public long CreatedDateUnix { get { return TimeHelper.GetUtcUnixTimeFromDateTime(CreatedDate); } set { CreatedDate = TimeHelper.GetUtcDateTimeFromUnixTime(value); } }
        public long LastModifiedDateUnix { get { return TimeHelper.GetUtcUnixTimeFromDateTime(LastModifiedDate); } set { LastModifiedDate = TimeHelper.GetUtcDateTimeFromUnixTime(value); } }
        public long StartDateUnix { get { return TimeHelper.GetUnixTimeFromDateTime(StartDate); } set { StartDate = TimeHelper.GetDateTimeFromUnixTime(value); } }
        /// <summary>
        /// The setter converts the result with ToLocalTime, which the StartDate setter does not do.
        /// </summary>
        public long EndDateUnix { get { return TimeHelper.GetUnixTimeFromDateTime(EndDate); } set { EndDate = TimeHelper.GetDateTimeFromUnixTime(value).ToLocalTime(); } }

        public byte[] SerializedEventSettings
        {
            get
            {
                return SerializeObjectToByteArray(this.EventSettings);
            }
            set
            {
                this.EventSettings = DeserializeObjectFromByteArray<EventSettings>(value);
            }
        }
        public byte[] SerializedRaceData
        {
            get
            {
                return SerializeObjectToByteArray(this.RaceData);
            }
            set
            {
                this.RaceData = DeserializeObjectFromByteArray<RaceData>(value);
            }
        }
        /// <summary>
        /// Every read serializes the whole ClassCourseData again, so reading this property
        /// repeatedly repeats that work.
        /// </summary>
        public byte[] SerializedClassCourseData
        {
            get
            {
                return SerializeObjectToByteArray(this.ClassCourseData);
            }
            set
            {
                this.ClassCourseData = DeserializeObjectFromByteArray<ClassCourseData>(value);
            }
        }
        

        /// <summary>
        /// Runs after the property initializers, so StartDate is already today at midnight when
        /// EndDate is derived from it through TimeHelper and ZeroTime is copied from it. A row
        /// loaded from the table overwrites these defaults through the column setters.
        /// </summary>
        public EventRecord()
        {
            EndDate = TimeHelper.GetOneMillisecondBeforeMidnight(StartDate);
            this.RaceData.ZeroTime = this.StartDate; 
        }

        public enum EventRecordType
        {
            MobileReader,
            Orienteering,
        }
        public enum EventState
        {
            Active,
        }
        public enum UploadState
        {
            NotPublished,
            OutOfDate,
            UpToDate,
        }
    }
}
