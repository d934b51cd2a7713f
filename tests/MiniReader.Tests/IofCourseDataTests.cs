/*
 * Checks that an IOF 3.0 CourseData document, read with XmlSerializer, becomes classes, courses,
 * course sections, controls and a map. A ClassCourseDataUpdate is built on the ClassCourseData it
 * fills, and the race course data is imported into that update.
 * ClassCourseData.ImportClassCourseData then takes the update over. The new controls and maps are
 * read from the update, and the classes, courses and revision id from the data.
 */
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using MiniReader.Application.Event;
using MiniReader.Entities.Event;
using MiniReader.Entities.XML.IofDefinitions;
using Xunit;

namespace MiniReader.Tests
{
	public class IofCourseDataTests
	{
		/// <summary>
		/// One start control with a map position, one control with only a geographic position, and
		/// one course from S1 via 31 to F1. F1 is named in the course but never declared as a
		/// Control. The map corners are 300 mm apart across (310 - 10) and 210 mm down (290 - 80).
		/// </summary>
		private const string COURSES_XML = @"<?xml version=""1.0"" encoding=""UTF-8""?>
<CourseData xmlns=""http://www.orienteering.org/datastandard/3.0"" iofVersion=""3.0"" createTime=""2024-05-04T10:00:00Z"" creator=""OCAD"">
  <Event><Name>Test</Name></Event>
  <RaceCourseData>
    <Map>
      <Scale>10000</Scale>
      <MapPositionTopLeft x=""10"" y=""290"" unit=""mm""/>
      <MapPositionBottomRight x=""310"" y=""80"" unit=""mm""/>
      <Extensions><PositionTopLeft lng=""8.5"" lat=""47.4""/></Extensions>
    </Map>
    <Control type=""Start""><Id>S1</Id><Position lng=""8.51"" lat=""47.41""/><MapPosition x=""20"" y=""30""/></Control>
    <Control><Id>31</Id><Position lng=""8.52"" lat=""47.42""/></Control>
    <Course>
      <Id>7</Id>
      <Name>A</Name>
      <Length>2500</Length>
      <CourseControl type=""Start""><Control>S1</Control></CourseControl>
      <CourseControl type=""Control""><Control>31</Control><LegLength>300</LegLength></CourseControl>
      <CourseControl type=""Finish""><Control>F1</Control></CourseControl>
    </Course>
    <ClassCourseAssignment><ClassName>H21</ClassName><CourseName>A</CourseName></ClassCourseAssignment>
  </RaceCourseData>
</CourseData>";

		[Fact]
		public void CoursesFileIsImportedIntoClassesCoursesControlsAndMap()
		{
			// Read as OcadFileManager.GetCourseData reads the courses file, imported as EventManager.Classes.ImportCourseData does.
			var courseData = (CourseData)new XmlSerializer(typeof(CourseData)).Deserialize(new StringReader(COURSES_XML));
			var classCourseData = new ClassCourseData();
			var update = new ClassCourseDataUpdate(classCourseData);
			// The index and courses revision ids passed here are the ones the last assert finds
			// stored on the data.
			update.ImportIofRaceCourseData(courseData.RaceCourseData[0], "index-1", "courses-1", courseData.createTime, true);
			classCourseData.ImportClassCourseData(update);

			Entities.Event.Class h21 = classCourseData.Classes.Values.Single(c => c.Name == "H21");
			Entities.Event.Course course = classCourseData.Courses[h21.CourseId];
			// The start and finish come from the CourseControl types and stay out of the section's
			// control codes.
			Assert.Equal(("A", "7", "S1", "F1"), (course.Name, course.ImportedCourseId, course.DefaultCourseVariant.StartControl, course.DefaultCourseVariant.FinishControl));
			CourseSection section = classCourseData.CourseSections[course.DefaultCourseVariant.SectionIds[0]];
			Assert.Equal(new[] { "31" }, section.ControlCodes);
			// The section takes the course's Length of 2500, not the 300 m leg, and a climb of 0,
			// since the document gives none.
			Assert.Equal((2500, 0), (section.LengthMeters, section.ClimbMeters));

			// New controls follow the document's order, and only declared Control elements become
			// controls, so F1 is absent.
			Assert.Equal(new[] { "S1", "31" }, update.NewControls.Select(c => c.ControlId));
			Assert.Equal(47.42f, update.NewControls[1].Coordinates.Lat);
			Entities.Event.Map map = Assert.Single(update.NewMaps);
			// Width 300 and height 210 are the differences of the map corners in mm, and the
			// top-left latitude comes from the Extensions element.
			Assert.Equal(("map-1.png", 300f, 210f, 47.4f), (map.FileName, map.WidthMm, map.HeightMm, map.TopLeft.Lat));
			Assert.Equal("courses-1", classCourseData.ImportedCoursesRevisionId);
		}
	}
}
