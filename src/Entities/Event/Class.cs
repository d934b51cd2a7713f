/*
 * Describes a race class for protobuf storage: a Guid identity, a numeric id, a name, the course
 * it runs, three single-value enums and a mass start time. New instances get a fresh Guid and
 * numeric id -1. SkipConstructor makes deserialization bypass these initializers, so a record
 * without an Id reads back as Guid.Empty, the unassigned id, and a missing ClassIdNumber reads as
 * 0.
 */
using System;
using ProtoBuf;

namespace MiniReader.Entities.Event
{
    [Serializable]
    [ProtoContract(UseProtoMembersOnly = true, SkipConstructor = true)]
    public class Class : IRecord
    {
        /// <summary>
        /// OnlineResults skips any class with this id when it builds results.
        /// </summary>
        public static readonly Guid UNASSIGNED_CLASS_ID = Guid.Empty;
        public static readonly string UNASSIGNED_CLASS_NAME = "-";

        [ProtoMember(1)]
        public Guid Id { get; set; } = Guid.NewGuid();

        [ProtoMember(2)]
        public int ClassIdNumber { get; set; } = -1;

        [ProtoMember(3)]
        public string Name { get; set; }

        [ProtoMember(5)]
        public Guid CourseId { get; set; } = Guid.Empty;

        public enum ClassRaceForm
        {
            Individual
        }

        [ProtoMember(7)]
        public ClassRaceForm RaceForm { get; set; }

        public enum ClassResultListType
        {
            Default
        }

        [ProtoMember(9)]
        public ClassResultListType ResultListType { get; set; }

        public enum ClassEvaluationType
        {
            Default
        }

        [ProtoMember(10)]
        public ClassEvaluationType EvaluationType { get; set; }

        [ProtoMember(15)]
        public DateTime MassStartTime { get; set; } = DateTime.MinValue;
    }
}
