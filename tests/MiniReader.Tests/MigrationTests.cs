/*
 * Puts a version-1 event database in place of the app's file, opens it as the app's start does,
 * and checks what the migration fills in. The app's own file is moved aside first and moved back
 * in finally, so later tests in the collection find their data.
 */
using System;
using System.IO;
using System.Linq;
using MiniReader.Application;
using MiniReader.Application.Event;
using MiniReader.Entities.Event;
using SQLite;
using Xunit;

namespace MiniReader.Tests
{
	[Collection(PhoneCollection.NAME)]
	public class MigrationTests
	{
		[Fact]
		public void AnOldEventFileIsMigratedAndItsEventsAreListed()
		{
			string path = AppManager.EventDatabasePath;
			File.Move(path, path + ".aside", true);
			try
			{
				// Version 1: event tables without the migration history and without the columns that version 2 added.
				var old = new EventRecord { Name = "Old" };
				using (var db = new SQLiteConnection(path))
				{
					db.CreateTable<EventRecord>();
					db.CreateTable<EntryRecord>();
					db.CreateTable<CardDataRecord>();
					db.Insert(old);
					foreach (string column in new[] { "TypeText", "StateText", "ResultsUploadStateText", "NumberOfEntryRecords", "NumberOfCardDataRecords" })
					{
						db.Execute("ALTER TABLE EventRecords DROP COLUMN " + column);
					}
					// EntryRecords is listed twice, so the migrated event must count 2 entries and
					// 1 card data record.
					foreach (string table in new[] { "EntryRecords", "EntryRecords", "CardDataRecords" })
					{
						db.Execute("INSERT INTO " + table + " (Uuid, EventId) VALUES (?, ?)", Guid.NewGuid().ToByteArray(), old.Id);
					}
				}

				// As the app's start opens its file.
				EventDatabase.Initialize();
				EventRecord listed = EventDatabase.GetEventRecords(EventRecord.EventRecordType.MobileReader).Single();
				Assert.Equal((old.Id, "Old", 2, 1), (listed.Id, listed.Name, listed.NumberOfEntryRecords, listed.NumberOfCardDataRecords));
				// The state columns were dropped above, so these values are the ones the migration
				// gives an old event.
				Assert.Equal((EventRecord.EventState.Active, EventRecord.UploadState.NotPublished), (listed.State, listed.ResultsUploadState));
			}
			finally
			{
				File.Move(path + ".aside", path, true);
			}
		}
	}
}
