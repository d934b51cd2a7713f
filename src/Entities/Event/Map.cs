using System;
using ProtoBuf;

namespace MiniReader.Entities.Event
{
    /// <summary>
    /// A map of the event's course data: its file, its size on paper and the coordinates of its
    /// corners.
    /// </summary>
    [Serializable]
    [ProtoContract(UseProtoMembersOnly = true, SkipConstructor = true)]
    public class Map : IRecord
    {
        [ProtoMember(1)]
        public Guid Id { get; set; } = Guid.NewGuid();
        [ProtoMember(2)]
        public int MapIdNumber { get; set; } = -1;
        [ProtoMember(3)]
        public string Name { get; set; }
        [ProtoMember(4)]
        public string FileName { get; set; }
        [ProtoMember(5)]
        public float WidthMm { get; set; }
        [ProtoMember(6)]
        public float HeightMm { get; set; }
        [ProtoMember(7)]
        public Coordinates TopLeft { get; set; }
        [ProtoMember(8)]
        public Coordinates TopRight { get; set; }
        [ProtoMember(9)]
        public Coordinates BottomLeft { get; set; }
        [ProtoMember(10)]
        public Coordinates BottomRight { get; set; }
    }
}
