/*
 * Maps one card read-out to a row of the CardDataRecords table. The sqlite-net Ignore attribute
 * keeps the enum, DateTime and object properties out of the columns. Each of them is stored
 * through a paired text, Unix-time or byte-array property instead; its getter converts on every
 * read, and its setter rebuilds the ignored value when a row is loaded.
 */
using System;
using System.Xml.Serialization;
using ProtoBuf;
using SQLite;

namespace MiniReader.Entities.Event
{
    [Table(TABLE_NAME)]
    public class CardDataRecord : Record
    {
        public const string TABLE_NAME = "CardDataRecords";
        [Ignore]
        public DateTime CreatedTime { get; set; } = DateTime.Now;
        public Guid EventId { get; set; }
        public bool UploadSuccessful { get; set; }
        [Ignore]
        public CardDataRecordType Type { get; set; }
        /// <summary>
        /// Persists the enum as its name and parses it back through the base class helper.
        /// </summary>
        public string TypeText { get { return Type.ToString(); } set { Type = GetEnumValueFromText<CardDataRecordType>(value); } }
        public long CreatedTimeUnix { get { return Helpers.TimeHelper.GetUtcUnixTimeFromDateTime(CreatedTime); } set { CreatedTime = Helpers.TimeHelper.GetUtcDateTimeFromUnixTime(value); } }

        [Ignore]
        public CardData RawCardData { get; set; } = new CardData();
        /// <summary>
        /// Serializes RawCardData anew on each get, so later changes to the object are written the
        /// next time the row is saved.
        /// </summary>
        public byte[] SerializedRawCardData
        {
            get
            {
                return SerializeObjectToByteArray(RawCardData);
            }
            set
            {
                RawCardData = DeserializeObjectFromByteArray<CardData>(value);
            }
        }
        [Ignore]
        public CardLogData LogData { get; set; } = new CardLogData();
        public byte[] SerializedCardLogData
        {
            get
            {
                return SerializeObjectToByteArray(LogData);
            }
            set
            {
                LogData = DeserializeObjectFromByteArray<CardLogData>(value);
            }
        }

        public CardDataRecord()
        {
        }

        public enum CardDataRecordType
        {
            Default
        }
    }
}
