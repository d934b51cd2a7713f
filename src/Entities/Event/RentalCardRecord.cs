namespace MiniReader.Entities.Event
{
    /// <summary>
    /// One of the rental cards that StaticDatabase lists in memory; it is not stored in SQLite.
    /// </summary>
    public class RentalCardRecord
    {
        public string CardNumber { get; set; }
        public string Label { get; set; }
    }
}
