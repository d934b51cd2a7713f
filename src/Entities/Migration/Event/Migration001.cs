namespace MiniReader.Entities.Migration.Event
{
    /// <summary>
    /// Version 1 is the format of the event tables before migrations were recorded. A database
    /// with event tables and no history is stamped with it, so there is nothing to change.
    /// </summary>
    internal class Migration001 : IMigration
    {
        public string[] GetSqlQueries()
        {
            return new string[0];
        }

        public void ExecuteBefore()
        {
        }

        public void ExecuteAfter()
        {
        }
    }
}
