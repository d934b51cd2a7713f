/*
 * Converts a card punch to and from a form that protobuf can store. protobuf-net writes this
 * surrogate in place of CardPunchData and uses the two implicit operators when writing and when
 * reading. Ten members are stored by field number. When reading, the code number, operating mode,
 * SIID and punch time go through the constructor, and the other six through setters. Null maps to
 * null in both directions.
 */
using System;
using ProtoBuf;
using SPORTident;

namespace MiniReader.Entities.Surrogates
{
    /// <summary>
    /// Stores a CardPunchData for protobuf; registered in MiniReaderApp.OnCreate. SiidValue, TimeSI
    /// and IsMissingOrEmpty follow from the stored members.
    /// </summary>
    [ProtoContract(UseProtoMembersOnly = true)]
    public class CardPunchDataSurrogate
    {
        /// <summary>
        /// Field numbers define the stored format; changing or reusing one breaks the reading of
        /// blobs already written.
        /// </summary>
        [ProtoMember(1)]
        public string Siid { get; set; }

        [ProtoMember(2)]
        public uint CodeNumber { get; set; }

        /// <summary>
        /// Enum members are stored as their numeric values, so renumbering an enum changes the
        /// meaning of stored punches.
        /// </summary>
        [ProtoMember(3)]
        public OperatingMode OperatingMode { get; set; }

        [ProtoMember(4)]
        public DateTime PunchDateTime { get; set; }

        [ProtoMember(5)]
        public DateTime ReadoutDateTime { get; set; }

        [ProtoMember(6)]
        public SPORTident.DayOfWeek DayOfWeek { get; set; }

        [ProtoMember(7)]
        public uint StationSerial { get; set; }

        [ProtoMember(8)]
        public uint MemoryPointer { get; set; }

        [ProtoMember(9)]
        public PunchDataSource Source { get; set; }

        [ProtoMember(10)]
        public byte[] RawValue { get; set; }

        /// <summary>
        /// Called when writing. Only the ten members below are copied; nothing else of the punch is
        /// kept.
        /// </summary>
        public static implicit operator CardPunchDataSurrogate(CardPunchData punch)
        {
            if (punch == null)
            {
                return null;
            }

            return new CardPunchDataSurrogate
            {
                Siid = punch.Siid,
                CodeNumber = punch.CodeNumber,
                OperatingMode = punch.OperatingMode,
                PunchDateTime = punch.PunchDateTime,
                ReadoutDateTime = punch.ReadoutDateTime,
                DayOfWeek = punch.DayOfWeek,
                StationSerial = punch.StationSerial,
                MemoryPointer = punch.MemoryPointer,
                Source = punch.Source,
                RawValue = punch.RawValue,
            };
        }

        public static implicit operator CardPunchData(CardPunchDataSurrogate surrogate)
        {
            if (surrogate == null)
            {
                return null;
            }

            // The object initializer runs after the constructor, so these six setters overwrite
            // any values the constructor gave those members.
            return new CardPunchData(surrogate.CodeNumber, surrogate.OperatingMode, surrogate.Siid, surrogate.PunchDateTime)
            {
                ReadoutDateTime = surrogate.ReadoutDateTime,
                DayOfWeek = surrogate.DayOfWeek,
                StationSerial = surrogate.StationSerial,
                MemoryPointer = surrogate.MemoryPointer,
                Source = surrogate.Source,
                RawValue = surrogate.RawValue,
            };
        }
    }
}
