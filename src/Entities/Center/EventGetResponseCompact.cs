/*
 * Holds a short event summary (id, name, slug, type, and start and end dates) with no logic.
 */
using System;

namespace MiniReader.Entities.Center
{
    public class EventGetResponseCompact
    {
        public int id { get; set; }
        public string name { get; set; }
        public DateTime startDate { get; set; }
        public DateTime endDate { get; set; }
        public string slug { get; set; }
        public string eventType { get; set; }
    }
}
