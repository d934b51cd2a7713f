/*
 * A migration step: its SQL queries, plus hooks to run before and after them.
 */
namespace MiniReader.Entities.Migration
{
    internal interface IMigration
    {
        string[] GetSqlQueries();
        void ExecuteBefore();
        void ExecuteAfter();
    }
}
