/*
 * Describes a course as a set of variants keyed by a variant string. Each variant lists the Guid
 * ids of its course sections plus optional start and finish controls. The empty-string key holds
 * the default variant, which the constructor creates and DefaultCourseVariant reaches. Courses are
 * protobuf messages with SkipConstructor, so the default variant of a loaded course comes only
 * from the stored dictionary.
 */
using System;
using System.Xml.Serialization;
using ProtoBuf;

namespace MiniReader.Entities.Event
{
    [Serializable, ProtoContract(UseProtoMembersOnly = true, SkipConstructor = true)]
    public class Course : IRecord
    {
        [ProtoMember(1)]
        public Guid Id { get; set; } = Guid.NewGuid();
        /// <summary>
        /// -1 means the course has no number yet; ClassCourseData.SetCourseIdNumber replaces it.
        /// </summary>
        [ProtoMember(2)]
        public int CourseIdNumber { get; set; } = -1;
        [ProtoMember(3)]
        public string Name { get; set; }
        [ProtoMember(7)]
        public CourseType Type { get; set; } = CourseType.Default;
        [ProtoMember(11)]
        public SerializableDictionary<string, CourseVariant> CourseVariants { get; set; } = new SerializableDictionary<string, CourseVariant>();
        [ProtoMember(14)]
        public string FileName { get; set; }
        [ProtoMember(15)]
        public string ImportedCourseId { get; set; }

        /// <summary>
        /// Not a proto member and ignored by XmlSerializer, so it is only a view onto the
        /// empty-string entry; setting it replaces that entry.
        /// </summary>
        [XmlIgnore]
        public CourseVariant DefaultCourseVariant
        {
            get
            {
                return CourseVariants[string.Empty];
            }
            set
            {
                CourseVariants[string.Empty] = value;
            }
        }

        public Course()
        {
            CourseVariants.Add(string.Empty, new CourseVariant());
        }

        /// <summary>
        /// The constructors fill SectionIds only for variants built in code; SkipConstructor leaves
        /// them unrun when reading.
        /// </summary>
        [ProtoContract(UseProtoMembersOnly = true, SkipConstructor = true)]
        public class CourseVariant
        {
            [ProtoMember(1)]
            public string Id { get; set; }
            [ProtoMember(3)]
            public string Name { get; set; }
            [ProtoMember(4)]
            public Guid[] SectionIds { get; set; }
            [ProtoMember(5)]
            public string StartControl { get; set; }
            [ProtoMember(6)]
            public string FinishControl { get; set; }

            public CourseVariant()
            {
                SectionIds = new Guid[0];
            }

            public CourseVariant(Guid sectionId)
            {
                SectionIds = new Guid[] { sectionId };
            }

            public CourseVariant(Guid sectionId, string startControl, string finishControl)
            {
                SectionIds = new Guid[] { sectionId };
                StartControl = startControl;
                FinishControl = finishControl;
            }
        }

        public enum CourseType
        {
            Default
        }
    }
}
