/*
 * Wraps a SOAP upload response for protobuf storage under member tag 9001.
 */
using System;
using MiniReader.Services;
using ProtoBuf;

namespace MiniReader.Entities.Event
{
    [Serializable]
    [ProtoContract(UseProtoMembersOnly = true, SkipConstructor = true)]
    public class CardLogData
    {
        [ProtoMember(9001)]
        public SoapInteractorResponse SoapUploadResponse { get; set; }
    }
}
