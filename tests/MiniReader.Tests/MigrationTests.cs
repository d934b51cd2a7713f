using System;
using MiniReader.Entities.Migration.Event;
using SQLite;
using Xunit;

namespace MiniReader.Tests
{
	public class MigrationTests
	{
		[Fact]
		public void Migration002FillsTheColumnsThatTheEventListReads()
		{
			using var db = new SQLiteConnection(":memory:");
			// A version 1 file, after CreateTable has added the version 2 columns with NULL.
			db.Execute("CREATE TABLE EventRecords (Uuid blob primary key not null, Name varchar, TypeText varchar, StateText varchar, ResultsUploadStateText varchar, NumberOfEntryRecords integer, NumberOfCardDataRecords integer)");
			db.Execute("CREATE TABLE EntryRecords (Uuid blob primary key not null, EventId varchar)");
			db.Execute("CREATE TABLE CardDataRecords (Uuid blob primary key not null, EventId varchar)");
			Guid eventId = Guid.NewGuid();
			db.Execute("INSERT INTO EventRecords (Uuid, Name) VALUES (?, 'Old')", eventId.ToByteArray());
			db.Execute("INSERT INTO EventRecords (Uuid, Name) VALUES (?, 'Empty')", Guid.NewGuid().ToByteArray());
			// EventDatabase binds EventId as a Guid, which is stored as its text.
			foreach (string table in new[] { "EntryRecords", "EntryRecords", "CardDataRecords" })
			{
				db.Execute("INSERT INTO " + table + " (Uuid, EventId) VALUES (?, ?)", Guid.NewGuid().ToByteArray(), eventId);
			}

			foreach (string query in new Migration002().GetSqlQueries())
			{
				db.Execute(query);
			}

			Assert.Equal(1, db.ExecuteScalar<int>("SELECT COUNT(*) FROM EventRecords WHERE TypeText = 'MobileReader' AND StateText = 'Active' AND ResultsUploadStateText = 'NotPublished' AND Uuid = ?", eventId.ToByteArray()));
			Assert.Equal(2, db.ExecuteScalar<int>("SELECT NumberOfEntryRecords FROM EventRecords WHERE Name = 'Old'"));
			Assert.Equal(1, db.ExecuteScalar<int>("SELECT NumberOfCardDataRecords FROM EventRecords WHERE Name = 'Old'"));
			Assert.Equal(0, db.ExecuteScalar<int>("SELECT NumberOfEntryRecords FROM EventRecords WHERE Name = 'Empty'"));
		}
	}
}
