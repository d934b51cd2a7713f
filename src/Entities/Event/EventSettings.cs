/*
 * Per-event options, saved as one protobuf message inside an event row. They cover the link to a
 * remote event, entry and card handling, class and course automation, publication state,
 * competitor database use and owner details. Sentinel values mark an unset link: CenterEventId -1
 * and CompetitorDatabaseId Guid.Empty, which the two derived flags test.
 */
using System;
using System.Xml.Serialization;
using ProtoBuf;

namespace MiniReader.Entities.Event
{
    /// <summary>
    /// SkipConstructor skips the initializers when reading, so a member missing from stored data
    /// comes back as its type default. A message written before a member with a true or -1
    /// initializer was added therefore reads that member as false or 0.
    /// </summary>
    [Serializable, ProtoContract(UseProtoMembersOnly = true, SkipConstructor = true)]
    public class EventSettings
    {
        [ProtoMember(1)]
        public int CenterEventId { get; set; } = -1;
        [ProtoMember(2)]
        public string CenterEventLabel { get; set; } = "";
        [ProtoMember(3)]
        public string Timezone { get; set; }
        [ProtoMember(5)]
        public bool AutoUploadPunchData { get; set; } = false;

        // Event/Entry
        [ProtoMember(7)]
        public bool ReadPersonalDataFromCard { get; set; } = true;
        [ProtoMember(8)]
        public bool AskForPersonalData { get; set; } = true;

        // Classes and Courses
        [ProtoMember(11)]
        public bool AutoGenerateCourses { get; set; } = true;
        [ProtoMember(12)]
        public bool AutoAssignClasses { get; set; } = true;
        [ProtoMember(13)]
        public bool AllowCardReuse { get; set; } = true;

        // Publication
        [ProtoMember(16)]
        public bool IsPublic { get; set; }
        [ProtoMember(17)]
        public bool PublishResults { get; set; }
        [ProtoMember(18)]
        public string ResultsPublicUrl { get; set; }
        [ProtoMember(19)]
        public int ResultsRevision { get; set; } = -1;
        [ProtoMember(20)]
        public bool PublishCourses { get; set; }

        // Competitor database
        [ProtoMember(21)]
        public Guid CompetitorDatabaseId { get; set; } = Guid.Empty;

        [ProtoMember(25)]
        public bool AddEntriesToCompetitorDatabase { get; set; }
        [ProtoMember(26)]
        public bool UpdateEntriesInCompetitorDatabase { get; set; }

        // User
        [ProtoMember(31)]
        public int OwnerId { get; set; }
        [ProtoMember(32)]
        public string OwnerLoginName { get; set; }

        // Additional publish data
        [ProtoMember(35)]
        public bool UseStagingEnvironment { get; set; }
        [ProtoMember(41)]
        public bool HasPublishedResults { get; set; }
        [ProtoMember(42)]
        public bool HasPublishedCourses { get; set; }


        /// <summary>
        /// Derived only: neither a proto member nor written by XmlSerializer.
        /// </summary>
        [XmlIgnore]
        public bool IsLinkedWithCenter
        {
            get
            {
                return CenterEventId != -1;
            }
        }
        [XmlIgnore]
        public bool UseCompetitorDatabase
        {
            get
            {
                return CompetitorDatabaseId != Guid.Empty;
            }
        }
    }
}
