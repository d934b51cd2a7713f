/*
 * Carries the fields sent to update an event at Events/{eventid}; unlike the create request, it
 * has an id and no organisation or publishResults field.
 */
using System;

namespace MiniReader.Entities.Center
{
    /// <summary>
    /// File model of the 'Events/{eventid}' endpoint.
    /// </summary>
    public class EventPutRequest
    {
        public int id { get; set; }
        public string name { get; set; }
        public bool isPublic { get; set; }
        public string timezone { get; set; }
        public DateTime startDate { get; set; }
        public DateTime endDate { get; set; }
        public string eventType { get; set; }
        public string linkedWithApp { get; set; }
    }
}
