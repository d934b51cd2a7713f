/*
 * Holds the latest and published status entries, each with an optional revision number and a
 * validity flag.
 */
namespace MiniReader.Entities.Center
{
    public class PublicationStatusGetResponse
    {
        public StatusInformation latest { get; set; }
        public StatusInformation published { get; set; }

        public class StatusInformation
        {
            public int? revision { get; set; } // Optional
            public bool isValid { get; set; }
        }

        public class FileMetadata
        {
            
        }
    }
}
