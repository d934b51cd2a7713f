/*
 * Holds one card reading for protobuf storage under tags 1, 3 and 5: the SPORTident card contents,
 * a single punch and an autosend flag.
 */
using System;
using SPORTident;
using ProtoBuf;

namespace MiniReader.Entities.Event
{
    [Serializable]
    [ProtoContract(UseProtoMembersOnly = true, SkipConstructor = true)]
    public class CardData
    {
        [ProtoMember(1)]
        public SportidentCard SportidentCard { get; set; }

        [ProtoMember(3)]
        public CardPunchData SinglePunch { get; set; }

        [ProtoMember(5)]
        public bool IsAutosendData { get; set; }
    }
}
