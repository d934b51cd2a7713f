/*
 * Race-wide values stored as a protobuf message: the location, the zero time that EventRecord's
 * constructor sets to the start date, and the time resolution.
 */
using System;
using System.Xml.Serialization;
using ProtoBuf;

namespace MiniReader.Entities.Event
{
    [Serializable, ProtoContract(UseProtoMembersOnly = true, SkipConstructor = true)]
    public class RaceData
    {
        [ProtoMember(3)]
        public string Location { get; set; }
        [ProtoMember(7)]
        public DateTime ZeroTime { get; set; }
        [ProtoMember(9)]
        public TimeResolution TimeResolution { get; set; }

        public RaceData()
        { }
    }
}
