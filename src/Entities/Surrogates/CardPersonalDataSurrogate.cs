/*
 * Converts a card's personal data to and from a form that protobuf can store. protobuf-net writes
 * this surrogate in place of CardPersonalData and calls the two implicit operators when writing
 * and when reading. The five text fields are copied one to one, and null maps to null in both
 * directions.
 */
using ProtoBuf;
using SPORTident.supportclasses;

namespace MiniReader.Entities.Surrogates
{
    /// <summary>
    /// Stores a CardPersonalData for protobuf; registered in MiniReaderApp.OnCreate.
    /// </summary>
    [ProtoContract(UseProtoMembersOnly = true)]
    public class CardPersonalDataSurrogate
    {
        /// <summary>
        /// Field numbers define the stored format; changing or reusing one breaks the reading of
        /// blobs already written.
        /// </summary>
        [ProtoMember(1)]
        public string FirstName { get; set; }

        [ProtoMember(2)]
        public string LastName { get; set; }

        [ProtoMember(3)]
        public string Club { get; set; }

        [ProtoMember(4)]
        public string City { get; set; }

        [ProtoMember(5)]
        public string DateOfBirth { get; set; }

        /// <summary>
        /// Called when writing. Only these five fields are copied, so only they survive a round
        /// trip.
        /// </summary>
        public static implicit operator CardPersonalDataSurrogate(CardPersonalData personalData)
        {
            if (personalData == null)
            {
                return null;
            }

            return new CardPersonalDataSurrogate
            {
                FirstName = personalData.FirstName,
                LastName = personalData.LastName,
                Club = personalData.Club,
                City = personalData.City,
                DateOfBirth = personalData.DateOfBirth,
            };
        }

        /// <summary>
        /// Called when reading. Builds a new CardPersonalData with its parameterless constructor
        /// and sets the same five fields.
        /// </summary>
        public static implicit operator CardPersonalData(CardPersonalDataSurrogate surrogate)
        {
            if (surrogate == null)
            {
                return null;
            }

            return new CardPersonalData
            {
                FirstName = surrogate.FirstName,
                LastName = surrogate.LastName,
                Club = surrogate.Club,
                City = surrogate.City,
                DateOfBirth = surrogate.DateOfBirth,
            };
        }
    }
}
