using System.IO;
using System.Xml.Serialization;
using MiniReader.Entities.XML.IofDefinitions;
using Xunit;

namespace MiniReader.Tests
{
	public class IofCourseDataTests
	{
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
		public void CoursesFileIsReadAsTheCourseImportReadsIt()
		{
			// Read as OcadFileManager.GetCourseData reads the courses file.
			var serializer = new XmlSerializer(typeof(CourseData));
			var courseData = (CourseData)serializer.Deserialize(new StringReader(COURSES_XML));

			Assert.True(courseData.createTimeSpecified);
			RaceCourseData race = Assert.Single(courseData.RaceCourseData);

			Map map = Assert.Single(race.Map);
			Assert.Equal(MapPositionUnit.mm, map.MapPositionTopLeft.unit);
			Assert.Equal(300, map.MapPositionBottomRight.x - map.MapPositionTopLeft.x);
			Assert.Equal("PositionTopLeft", Assert.Single(map.Extensions.Any).LocalName);

			Assert.Equal(new[] { "S1", "31" }, new[] { race.Control[0].Id.Value, race.Control[1].Id.Value });
			Assert.Equal(ControlType.Start, race.Control[0].type);
			Assert.Equal(47.42, race.Control[1].Position.lat);

			Course course = Assert.Single(race.Course);
			Assert.Equal("7", course.Id.Value);
			Assert.Equal("A", course.Name);
			Assert.True(course.LengthSpecified);
			Assert.False(course.ClimbSpecified);
			Assert.Equal(new[] { ControlType.Start, ControlType.Control, ControlType.Finish }, System.Array.ConvertAll(course.CourseControl, c => c.type));
			Assert.True(course.CourseControl[1].typeSpecified);
			Assert.Equal("31", Assert.Single(course.CourseControl[1].Control));

			ClassCourseAssignment assignment = Assert.Single(race.ClassCourseAssignment);
			Assert.Equal("H21", assignment.ClassName);
			Assert.Equal("A", assignment.CourseName);
			Assert.Null(assignment.CourseFamily);
		}
	}
}
