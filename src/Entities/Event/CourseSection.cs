/*
 * Describes one course section for protobuf storage: its identity, name, type, length and climb in
 * meters, and the ordered control codes.
 */
using System;
using Newtonsoft.Json;
using MiniReader.Entities;
using SQLite;
using ProtoBuf;

namespace MiniReader.Entities.Event
{
    [Serializable]
    [ProtoContract(UseProtoMembersOnly = true, SkipConstructor = true)]
    public class CourseSection : IRecord
    {
        [ProtoMember(1)]
        public Guid Id { get; set; } = Guid.NewGuid();

        [ProtoMember(2)]
        public int CourseSectionIdNumber { get; set; } = -1;

        [ProtoMember(3)]
        public string Name { get; set; }

        public enum SectionType
        {
            Default
        }

        [ProtoMember(5)]
        public SectionType Type { get; set; }

        [ProtoMember(7)]
        public int LengthMeters { get; set; }

        [ProtoMember(8)]
        public int ClimbMeters { get; set; }

        [ProtoMember(11)]
        public string[] ControlCodes = new string[0];

        /// <summary>
        /// SkipConstructor skips the empty-array initializer, and a section with no codes writes
        /// nothing, so ControlCodes would deserialize as null. This hook restores an empty array,
        /// which lets callers iterate without a null check.
        /// </summary>
        [ProtoAfterDeserialization]
        public void InitializeUninitializedFieldAfterDeserialization()
        {
            ControlCodes = ControlCodes ?? new string[0];
        }
    }
}
