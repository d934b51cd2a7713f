/*
 * Keeps a competitor's result state: run time, manual overrides for status, card data, start and
 * finish time, and the evaluated split times. Unlike the other contracts here, this one runs the
 * constructor on deserialization. The sentinel defaults therefore hold for fields absent from the
 * stream: TimeSpan.MaxValue for run time, DateTime.MinValue for unset times and Guid.Empty for no
 * card record.
 */
using System;
using ProtoBuf;

namespace MiniReader.Entities.Event
{
    [Serializable]
    [ProtoContract(UseProtoMembersOnly = true)]
    public class CompetitorResultData
    {
        [ProtoMember(1)]
        public TimeSpan RunTime { get; set; } = TimeSpan.MaxValue;

        [ProtoMember(3)]
        public ResultStatus ResultStatusOverride { get; set; }

        [ProtoMember(5)]
        public Guid CardDataRecordId { get; set; } = Guid.Empty;

        [ProtoMember(6)]
        public CardData CardDataOverride { get; set; }

        [ProtoMember(8)]
        public DateTime SplitTimesEvaluationReferenceDateTime { get; set; } = DateTime.MinValue;

        /// <summary>
        /// Card data exists either as a stored record (a non-empty Guid) or as an override, and
        /// once either exists the card number is locked.
        /// </summary>
        public bool HasRawCardData => CardDataRecordId != Guid.Empty;
        public bool HasCardData => HasRawCardData || CardDataOverride != null;
        public bool CardNumberIsLocked => HasCardData;

        [ProtoMember(9)]
        public EvaluationStatus SplitTimesEvaluationStatus { get; set; }

        [ProtoMember(10)]
        public SplitTime[] SplitTimes { get; set; }

        [ProtoMember(12)]
        public DateTime StartListStartTime { get; set; } = DateTime.MinValue;

        [ProtoMember(14)]
        public DateTime StartTimeOverride { get; set; } = DateTime.MinValue;

        [ProtoMember(15)]
        public DateTime FinishTimeOverride { get; set; } = DateTime.MinValue;

        /// <summary>
        /// Any card data, split times, a finish override or a non-Auto status counts as result
        /// data, but a start list time alone does not.
        /// </summary>
        public bool HasResultData => HasCardData || SplitTimes != null || FinishTimeOverride != DateTime.MinValue || ResultStatusOverride != ResultStatus.Auto;

        public enum EvaluationStatus
        {
            Ok,
            NoCardData,
            NoCourseData
        }
    }
}
