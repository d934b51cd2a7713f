using System;
using ProtoBuf;

namespace MiniReader.Entities.Event
{
    /// <summary>
    /// A geographic position in degrees (WGS84).
    /// </summary>
    [Serializable]
    [ProtoContract(UseProtoMembersOnly = true, SkipConstructor = true)]
    public class Coordinates
    {
        [ProtoMember(1)]
        public float Lat { get; set; }
        [ProtoMember(2)]
        public float Lng { get; set; }
    }
}
