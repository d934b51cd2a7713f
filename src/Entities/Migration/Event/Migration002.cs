namespace MiniReader.Entities.Migration.Event
{
    /// <summary>
    /// Version 1 to 2. CreateTable has already added the columns that version 1 lacked, and they
    /// hold NULL in the old rows. The event list selects events by TypeText and shows the stored
    /// entry and readout counts, so these are filled in: the enum texts with the values that the
    /// rows load as, and the counts from the entry and card data tables.
    /// </summary>
    internal class Migration002 : IMigration
    {
        /// <summary>
        /// EventId columns hold Guid.ToString(), while Uuid holds Guid.ToByteArray(), whose first
        /// three groups are little-endian.
        /// </summary>
        private const string EVENT_ID_FROM_UUID = "lower(hex(substr(EventRecords.Uuid, 4, 1)) || hex(substr(EventRecords.Uuid, 3, 1)) || hex(substr(EventRecords.Uuid, 2, 1)) || hex(substr(EventRecords.Uuid, 1, 1)) || '-' || hex(substr(EventRecords.Uuid, 6, 1)) || hex(substr(EventRecords.Uuid, 5, 1)) || '-' || hex(substr(EventRecords.Uuid, 8, 1)) || hex(substr(EventRecords.Uuid, 7, 1)) || '-' || hex(substr(EventRecords.Uuid, 9, 2)) || '-' || hex(substr(EventRecords.Uuid, 11, 6)))";

        public string[] GetSqlQueries()
        {
            return new string[]
            {
                @"UPDATE EventRecords SET TypeText = COALESCE(TypeText, 'MobileReader'), StateText = COALESCE(StateText, 'Active'), ResultsUploadStateText = COALESCE(ResultsUploadStateText, 'NotPublished')",
                @"UPDATE EventRecords SET NumberOfEntryRecords = (SELECT COUNT(*) FROM EntryRecords WHERE EntryRecords.EventId = " + EVENT_ID_FROM_UUID + @"), NumberOfCardDataRecords = (SELECT COUNT(*) FROM CardDataRecords WHERE CardDataRecords.EventId = " + EVENT_ID_FROM_UUID + @") WHERE NumberOfEntryRecords IS NULL OR NumberOfCardDataRecords IS NULL",
            };
        }

        public void ExecuteBefore()
        {
        }

        public void ExecuteAfter()
        {
        }
    }
}
