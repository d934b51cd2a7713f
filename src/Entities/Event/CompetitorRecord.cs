using System;
using MiniReader.Helpers;
using SQLite;

namespace MiniReader.Entities.Event
{
    /// <summary>
    /// SQLite row of the static database: one competitor of a competitor database. The personal
    /// data is stored as a blob, and the last modification as UTC Unix seconds.
    /// </summary>
    [Table(TABLE_NAME)]
    public class CompetitorRecord : Record, IPersonalRecord
    {
        public const string TABLE_NAME = "CompetitorRecords";

        public Guid CompetitorDatabaseId { get; set; }
        public string CardNumber { get; set; }
        public string FirstName { get; set; }
        public string FamilyName { get; set; }
        public string FullName
        {
            get
            {
                return (FirstName + " " + FamilyName).Trim();
            }
        }

        [Ignore]
        public DateTime LastModification { get; set; }
        public long LastModificationUnix { get { return TimeHelper.GetUtcUnixTimeFromDateTime(LastModification); } set { LastModification = TimeHelper.GetUtcDateTimeFromUnixTime(value); } }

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
    }
}
