/*
 * Maps one competitor entry to a row of the EntryRecords table. Enum and DateTime values are
 * ignored as columns and stored through text and Unix-time companions. Personal data and result
 * data are kept in byte-array columns: each is serialized from its object on every read and
 * rebuilt when a row is loaded.
 */
using System;
using System.Xml.Serialization;
using MiniReader.Helpers;
using SQLite;

namespace MiniReader.Entities.Event
{
    [Serializable, Table(TABLE_NAME)]
    public class EntryRecord : Record, IPersonalRecord, IRecord
    {
        public const string TABLE_NAME = "EntryRecords";
        /// <summary>
        /// -1 marks an entry that has no number yet.
        /// </summary>
        public int RecordIdNumber { get; set; } = -1;
        public Guid EventId { get; set; }
        [Ignore]
        public EntryRecordType Type { get; set; }
        public string TypeText { get { return Type.ToString(); } set { Type = GetEnumValueFromText<EntryRecordType>(value); } }

        [Ignore]
        public DateTime EntryTime { get; set; } = DateTime.Now;
        public string FirstName { get; set; }
        public string FamilyName { get; set; }
        /// <summary>
        /// Trims the joined text so a missing part leaves no stray space. For example, a null
        /// FirstName and FamilyName "Smith" give " Smith", which is trimmed to "Smith"; two nulls
        /// give an empty string.
        /// </summary>
        public string FullName
        {
            get
            {
                return (FirstName + " " + FamilyName).Trim();
            }
        }
        public string CardNumber { get; set; }
        public string BibNumber { get; set; }
        public Guid ClassId { get; set; }
        public string CourseVariant { get; set; }
        [Ignore]
        public ResultStatus ResultStatus { get; set; }
        public string ResultStatusText { get { return ResultStatus.ToString(); } set { ResultStatus = GetEnumValueFromText<ResultStatus>(value); } }
        /// <summary>
        /// Uses the non-UTC pair of TimeHelper conversions, unlike the UTC pair used for creation
        /// times elsewhere.
        /// </summary>
        public long EntryTimeUnix { get { return TimeHelper.GetUnixTimeFromDateTime(EntryTime); } set { EntryTime = TimeHelper.GetDateTimeFromUnixTime(value); } }
        public long ReadoutTime { get; set; } = -1;

        [Ignore]
        public CompetitorPersonalData PersonalData { get; set; } = new CompetitorPersonalData();
        public byte[] SerializedPersonalData
        {
            get
            {
                return SerializeObjectToByteArray(PersonalData);
            }
            set
            {
                PersonalData = DeserializeObjectFromByteArray<CompetitorPersonalData>(value);
            }
        }
        [Ignore]
        public CompetitorResultData ResultData { get; set; } = new CompetitorResultData();
        public byte[] SerializedResultData
        {
            get
            {
                return SerializeObjectToByteArray(ResultData);
            }
            set
            {
                ResultData = DeserializeObjectFromByteArray<CompetitorResultData>(value);
            }
        }

        public EntryRecord()
        {
        }

        public enum EntryRecordType
        {
            Single
        }
    }
}
