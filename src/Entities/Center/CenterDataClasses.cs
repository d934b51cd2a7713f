/*
 * Plain data holders with lowercase member names for an event service: a publication-settings
 * request, a file response that carries the raw bytes alongside revision and hash fields, and an
 * event info response that extends the compact event response with timezone, ownership,
 * publication and link fields. Only the event info type holds logic, a check on the inherited
 * event type string.
 */
using System;
using MiniReader.Entities.Event;

namespace MiniReader.Entities.Center
{
    public class PublicationSettingsPostRequest
    {
        public bool isPublic { get; set; }
        public bool publishResults { get; set; }
        public bool publishCourses { get; set; }
    }

    public class EventFilesGetResponse
    {
        public string name { get; set; }
        public string revisionId { get; set; }
        public string source { get; set; }
        public string contentType { get; set; }
        public string contentLength { get; set; }
        public byte[] content { get; set; }
        public DateTime modificationDateTime { get; set; }
        public DateTime uploadDateTime { get; set; }
        public string md5 { get; set; }
        public string versionHash { get; set; }
    }

    public class EventGetResponseInfo : EventGetResponseCompact
    {
        public const string EVENT_TYPE_ORIENTEERING = "orienteering";
        public const string EVENT_TYPE_OTHER = "other";

        public string timezone { get; set; }
        public int? ownerId { get; set; }
        public int organisationId { get; set; }
        public string guid { get; set; }
        public bool isPublic { get; set; }
        public bool publishResults { get; set; }
        public bool publishCourses { get; set; }
        public bool hasPublishedResults { get; set; }
        public bool hasPublishedCourses { get; set; }
        public string linkedWithApp { get; set; }
        public string shortUrl { get; set; }
        public Info info { get; set; }

        /// <summary>
        /// True when the inherited eventType, once lowercased, equals either constant, so
        /// "Orienteering" and "OTHER" both match. A null eventType throws NullReferenceException at
        /// ToLower.
        /// </summary>
        public bool IsOfTypeOrienteeringOrUndefined
        {
            get
            {
                string t = eventType.ToLower();
                return t.Equals(EVENT_TYPE_ORIENTEERING) || t.Equals(EVENT_TYPE_OTHER);
            }
        }

        public class Info
        {
            public Owner owner { get; set; }
        }
        /// <summary>
        /// Declared beside Info rather than inside it, so it is named EventGetResponseInfo.Owner.
        /// </summary>
        public class Owner
        {
            public int id { get; set; }
            public string login { get; set; }
        }
    }
}
