/*
 * Holds a competitor's personal details as strings for protobuf storage, plus an optional link to
 * a competitor record by Guid. Sex takes the constants below, and null means unassigned.
 * SkipConstructor bypasses the Guid.Empty initializer on deserialization, but a missing
 * CompetitorRecordId still reads as Guid.Empty, so it counts as unlinked.
 */
using Newtonsoft.Json;
using SQLite;
using System;
using System.Xml.Serialization;
using MiniReader.Helpers;
using ProtoBuf;

namespace MiniReader.Entities.Event
{
    [Serializable]
    [ProtoContract(UseProtoMembersOnly = true, SkipConstructor = true)]
    public class CompetitorPersonalData
    {
        [ProtoMember(1)]
        public string MemberId { get; set; }

        public const string SEX_UNASSIGNED = null;
        public const string SEX_MALE = "M";
        public const string SEX_FEMALE = "F";

        [ProtoMember(3)]
        public string Sex { get; set; }

        [ProtoMember(5)]
        public string YearOfBirth { get; set; }

        [ProtoMember(7)]
        public string City { get; set; }

        [ProtoMember(9)]
        public string Nationality { get; set; }

        [ProtoMember(11)]
        public string Organisation { get; set; }

        /// <summary>
        /// This has no member tag, so protobuf skips it, and XmlIgnore keeps it out of XML output.
        /// </summary>
        [XmlIgnore]
        public bool IsLinkedWithCompetitorRecord => CompetitorRecordId != Guid.Empty;

        [ProtoMember(21)]
        public Guid CompetitorRecordId { get; set; } = Guid.Empty;

        public CompetitorPersonalData()
        {
        }

        /// <summary>
        /// personalData must not be null, because its properties are read directly.
        /// </summary>
        public CompetitorPersonalData(CompetitorPersonalData personalData)
        {
            MemberId = personalData.MemberId;
            Sex = personalData.Sex;
            YearOfBirth = personalData.YearOfBirth;
            City = personalData.City;
            Organisation = personalData.Organisation;
        }
    }
}
