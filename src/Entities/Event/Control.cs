using System;
using ProtoBuf;

namespace MiniReader.Entities.Event
{
    /// <summary>
    /// A control of the event's course data, keyed by its control id.
    /// </summary>
    [Serializable]
    [ProtoContract(UseProtoMembersOnly = true, SkipConstructor = true)]
    public class Control
    {
        [ProtoMember(1)]
        public string ControlId { get; set; }
        [ProtoMember(2)]
        public Coordinates Coordinates { get; set; }
    }
}
