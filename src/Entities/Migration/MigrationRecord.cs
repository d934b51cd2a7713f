using System;
using SQLite;

namespace MiniReader.Entities.Migration
{
    /// <summary>
    /// One row per data format version that the event database has reached.
    /// </summary>
    [Table("MigrationRecords")]
    public class MigrationRecord
    {
        public int DataFormatVersion { get; set; }
        public DateTime MigrationDate { get; set; }
    }
}
