/*
 * Converts a center.CompetitorDatabase message into a flat response model. The constructor copies
 * the scalar fields, turns the source uuids into Guid values through ByteHelper.CenterUuidToGuid,
 * and turns Unix times into UTC DateTime values through TimeHelper. Two private helpers build the
 * competitor and deleted-uuid arrays. The parameterless constructor leaves both arrays empty
 * rather than null, and the helpers keep that rule when the source lists are null.
 */
using MiniReader.Helpers;
using System;

namespace MiniReader.Entities.Center
{
    /// <summary>
    /// File model of the 'CompetitorDatabases/{uuid}' endpoint.
    /// </summary>
    public class CompetitorDatabaseGetResponse
    {
        public Guid uuid { get; set; }
        public string type { get; set; }
        public string name { get; set; }
        public DateTime lastModification { get; set; }
        public int competitorsTotalCount { get; set; }
        /// <summary>
        /// Defaults to an empty array, so a model built with the parameterless constructor never
        /// exposes null here.
        /// </summary>
        public Competitor[] competitors { get; set; } = new Competitor[0];
        public Guid[] deletedUuids { get; set; } = new Guid[0];

        public CompetitorDatabaseGetResponse() { }

        public CompetitorDatabaseGetResponse(center.CompetitorDatabase competitorDatabase)
        {
            uuid = ByteHelper.CenterUuidToGuid(competitorDatabase.uuid);
            type = competitorDatabase.type;
            name = competitorDatabase.name;
            lastModification = TimeHelper.GetUtcDateTimeFromUnixTime(competitorDatabase.lastModification);
            // Copied as given rather than computed from competitors.Length, so the two values can
            // differ.
            competitorsTotalCount = competitorDatabase.competitorsTotalCount;
            competitors = getCompetitors(competitorDatabase);
            deletedUuids = getDeletedUuids(competitorDatabase);
        }

        private Competitor[] getCompetitors(center.CompetitorDatabase competitorDatabase)
        {
            // A null source list yields an empty array, keeping the non-null rule.
            if (competitorDatabase.competitors == null)
            {
                return new Competitor[0];
            }

            // Output slot i matches source item i, so order is preserved; for example, a source
            // with 3 competitors gives a 3-element array in the same order.
            var competitors = new Competitor[competitorDatabase.competitors.Count];
            for (int i = 0; i < competitorDatabase.competitors.Count; i++)
            {
                var competitor = competitorDatabase.competitors[i];
                // Name and card number come from the competitor itself, while memberId, sex,
                // yearOfBirth, city and organisation come from its personalData.
                competitors[i] = new Competitor()
                {
                    uuid = ByteHelper.CenterUuidToGuid(competitor.uuid),
                    memberId = competitor.personalData.memberId,
                    cardNumber = competitor.cardNumber,
                    firstName = competitor.firstName,
                    lastName = competitor.lastName,
                    sex = competitor.personalData.sex,
                    yearOfBirth = competitor.personalData.yearOfBirth,
                    city = competitor.personalData.city,
                    organisation = competitor.personalData.organisation,
                    lastModification = TimeHelper.GetUtcDateTimeFromUnixTime(competitor.lastModification)
                };
            }
            return competitors;
        }

        private Guid[] getDeletedUuids(center.CompetitorDatabase competitorDatabase)
        {
            if (competitorDatabase.deletedUuids == null)
            {
                return new Guid[0];
            }

            // Each entry is converted with the same uuid helper used for competitors, keeping
            // source order.
            var deletedUuids = new Guid[competitorDatabase.deletedUuids.Count];
            for (int i = 0; i < competitorDatabase.deletedUuids.Count; i++)
            {
                deletedUuids[i] = ByteHelper.CenterUuidToGuid(competitorDatabase.deletedUuids[i]);
            }
            return deletedUuids;
        }

        public class Competitor
        {
            public Guid uuid { get; set; }
            public string memberId { get; set; }
            public string cardNumber { get; set; }
            public string firstName { get; set; }
            public string lastName { get; set; }
            public string sex { get; set; }
            public string yearOfBirth { get; set; }
            public string city { get; set; }
            public string organisation { get; set; }
            public DateTime lastModification { get; set; }
        } 
    }
}
