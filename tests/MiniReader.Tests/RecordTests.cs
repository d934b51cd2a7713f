using System;
using Record = MiniReader.Entities.Record;
using MiniReader.Entities.Event;
using SQLite;
using Xunit;

namespace MiniReader.Tests
{
	public class RecordTests
	{
		[Fact]
		public void BlobHelpersRoundTripAGuidAndAnEntity()
		{
			// ASelectCompetitor hands a competitor id to AEditCompetitor as a blob.
			Guid id = Guid.NewGuid();
			Assert.Equal(id, Record.DeserializeObjectFromByteArray<Guid>(Record.SerializeObjectToByteArray(id)));

			// The course blob keeps its variants dictionary although the constructor is skipped.
			var course = new Course { Name = "A", CourseIdNumber = 3 };
			course.DefaultCourseVariant = new Course.CourseVariant(Guid.NewGuid(), "S1", "F1");
			Course loaded = Record.DeserializeObjectFromByteArray<Course>(Record.SerializeObjectToByteArray(course));
			Assert.Equal(course.Id, loaded.Id);
			Assert.Equal("F1", loaded.DefaultCourseVariant.FinishControl);
			Assert.Equal(course.DefaultCourseVariant.SectionIds, loaded.DefaultCourseVariant.SectionIds);
		}

		[Fact]
		public void StaticDatabaseRowsKeepIdBlobAndTimesInSqlite()
		{
			using var db = new SQLiteConnection(":memory:", SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex, true);
			db.CreateTable<CompetitorDatabaseRecord>();
			db.CreateTable<CompetitorRecord>();

			var database = new CompetitorDatabaseRecord { Name = "Club", Type = CompetitorDatabaseRecord.CompetitorDatabaseType.Imported };
			db.Insert(database);
			var competitor = new CompetitorRecord
			{
				CompetitorDatabaseId = database.Id,
				FirstName = "Anna",
				FamilyName = "Berg",
				LastModification = new DateTime(2024, 5, 4, 10, 0, 0, DateTimeKind.Utc),
				PersonalData = new CompetitorPersonalData { YearOfBirth = "1990" }
			};
			db.Insert(competitor);

			// StaticDatabase reads rows by the id's bytes and queries the stored columns.
			CompetitorDatabaseRecord loadedDatabase = db.Get<CompetitorDatabaseRecord>(database.Id.ToByteArray());
			Assert.Equal(CompetitorDatabaseRecord.CompetitorDatabaseType.Imported, loadedDatabase.Type);
			Assert.Equal(0, loadedDatabase.LastUploadUnix);
			CompetitorRecord loaded = db.Get<CompetitorRecord>(competitor.Id.ToByteArray());
			Assert.Equal("1990", loaded.PersonalData.YearOfBirth);
			Assert.Equal(competitor.LastModification, loaded.LastModification);
			Assert.Equal(1, db.ExecuteScalar<int>("SELECT COUNT(*) FROM CompetitorRecords WHERE CompetitorDatabaseId = ? AND LastModificationUnix > ?", database.Id, 1714816799));
		}
	}
}
