/*
 * One punch or expected control in a card's split list, stored as a protobuf message.
 * ControlNumber holds either a control's number or one of four reserved codes for clear, check,
 * start and finish punches, which the Is properties test. Unknown times are marked with the
 * MinValue of their type. CreateMissingSplitTime builds the entry for a control that has no punch.
 */
using System;
using ProtoBuf;

namespace MiniReader.Entities.Event
{
    [Serializable, ProtoContract(UseProtoMembersOnly = true, SkipConstructor = true)]
    public class SplitTime
    {
        public const string CLR = "CLR";
        public const string CHK = "CHK";
        public const string STA = "STA";
        public const string FIN = "FIN";

        [ProtoMember(1)]
        public string ControlNumber { get; set; }
        [ProtoMember(2)]
        public string ControlCode { get; set; }
        [ProtoMember(3)]
        public DateTime ClockTime { get; set; } = DateTime.MinValue;
        [ProtoMember(4)]
        public TimeSpan DiffToStart { get; set; } = TimeSpan.MinValue;
        [ProtoMember(5)]
        public TimeSpan DiffToPrevious { get; set; } = TimeSpan.MinValue;
        [ProtoMember(6)]
        public SplitTimeStatus Status { get; set; }
        [ProtoMember(7)]
        public SplitTimeSource Source { get; set; }

        /// <summary>
        /// Each comparison is exact and case-sensitive. A null ControlNumber throws
        /// NullReferenceException here.
        /// </summary>
        public bool IsClearPunch => ControlNumber.Equals(CLR);
        public bool IsCheckPunch => ControlNumber.Equals(CHK);
        public bool IsStartPunch => ControlNumber.Equals(STA);
        public bool IsFinishPunch => ControlNumber.Equals(FIN);

        /// <summary>
        /// Copies field by field. Every field is a value type or an immutable string, so the copy
        /// shares nothing changeable with the source.
        /// </summary>
        public SplitTime(SplitTime splitTime)
        {
            ControlNumber = splitTime.ControlNumber;
            ControlCode = splitTime.ControlCode;
            ClockTime = splitTime.ClockTime;
            DiffToStart = splitTime.DiffToStart;
            DiffToPrevious = splitTime.DiffToPrevious;
            Status = splitTime.Status;
            Source = splitTime.Source;
        }

        public SplitTime()
        { }

        /// <summary>
        /// Source is left at its default, Undefined, and the control code is an empty string unless
        /// one is given.
        /// </summary>
        public static SplitTime CreateMissingSplitTime(string controlNumber, string controlCode = "")
        {
            DateTime clockTime = DateTime.MinValue;
            TimeSpan timeDiff = TimeSpan.MinValue;

            return new SplitTime
            {
                ControlNumber = controlNumber,
                ControlCode = controlCode,
                ClockTime = clockTime,
                DiffToPrevious = timeDiff,
                DiffToStart = timeDiff,
                Status = SplitTimeStatus.Missing
            };
        }

        public enum SplitTimeSource
        {
            Undefined,
            Card,
            CardOverride,
            StartTimeOverride,
            FinishTimeOverride,
            StartList,
            ClassMassStartTime,
        }

        public enum SplitTimeStatus
        {
            OK,
            Missing,
            Additional,
        }
    }
}
