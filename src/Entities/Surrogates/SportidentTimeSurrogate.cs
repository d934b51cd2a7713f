/*
 * Converts a SportidentTime to and from a two-member protobuf form through implicit operators. The
 * missing-or-empty flag is kept apart from the numeric value.
 */
using ProtoBuf;
using SPORTident.supportclasses;

namespace MiniReader.Entities.Surrogates
{
    /// <summary>
    /// Stores a SportidentTime for protobuf; registered in MiniReaderApp.OnCreate.
    /// </summary>
    [ProtoContract(UseProtoMembersOnly = true)]
    public class SportidentTimeSurrogate
    {
        [ProtoMember(1)]
        public uint Value { get; set; }

        [ProtoMember(2)]
        public bool IsMissingOrEmpty { get; set; }

        public static implicit operator SportidentTimeSurrogate(SportidentTime time)
        {
            if (time == null)
            {
                return null;
            }

            return new SportidentTimeSurrogate { Value = time.Value, IsMissingOrEmpty = time.IsMissingOrEmpty };
        }

        public static implicit operator SportidentTime(SportidentTimeSurrogate surrogate)
        {
            if (surrogate == null)
            {
                return null;
            }

            // The flag decides which constructor rebuilds the time, not the value. A missing or
            // empty time uses the parameterless constructor, and its stored Value is dropped. For
            // example, Value 0 with the flag false gives new SportidentTime(0).
            return surrogate.IsMissingOrEmpty ? new SportidentTime() : new SportidentTime(surrogate.Value);
        }
    }
}
