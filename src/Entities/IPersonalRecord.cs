/*
 * Person records: a card number, names and personal data, plus a read-only full name, on top of
 * IRecord's Guid.
 */
using MiniReader.Entities.Event;
using ProtoBuf;

namespace MiniReader.Entities {

    public interface IPersonalRecord : IRecord {
        string CardNumber { get; set; }
        string FirstName { get; set; }
        string FamilyName { get; set; }
        CompetitorPersonalData PersonalData { get; set; }

        string FullName { get; }
    }

}
