/*
 * Carries the fields sent to create an event through the Events endpoint; no id is included.
 */
using System;

namespace MiniReader.Entities.Center
{
    /// <summary>
    /// File model of the 'Events' endpoint.
    /// </summary>
    public class EventPostRequest
    {
        public string name { get; set; }
        public string linkedWithApp { get; set; }
        public bool isPublic { get; set; }
        public bool publishResults { get; set; }
        public string timezone { get; set; }
        public DateTime startDate { get; set; }
        public DateTime endDate { get; set; }
        public string eventType { get; set; }
        /// <summary>
        /// Nullable, so the request can leave the organisation unset.
        /// </summary>
        public int? organisationId { get; set; }
    }
}
