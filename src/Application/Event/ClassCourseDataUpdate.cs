using System;
using System.Collections.Generic;
using MiniReader.Entities.Event;
using MiniReader.Entities.XML.IofDefinitions;
using System.Xml;
using System.Linq;
using System.Globalization;
using static MiniReader.Entities.Event.Course;
using MiniReader.Application;
using Class = MiniReader.Entities.Event.Class;
using Map = MiniReader.Entities.Event.Map;
using Control = MiniReader.Entities.Event.Control;
using Course = MiniReader.Entities.Event.Course;

namespace MiniReader.Application.Event
{
    /// <summary>
    /// Update (actual) course and class data with new data
    /// </summary>
    public class ClassCourseDataUpdate
    {
        private const string TAG = nameof(ClassCourseDataUpdate);

        private ClassCourseData _currentClassCourseData;

        // Nummvern, die in der NewXYZ Liste verwendet werden
        public int NextClassIdNumber { get; private set; }
        public int NextCourseIdNumber { get; private set; }
        public int NextCourseSectionIdNumber { get; private set; }
        public int NextMapIdNumber { get; private set; }

        /// <summary>
        /// List of new course sections that are not included in the current class and course data
        /// </summary>
        public List<CourseSection> NewCourseSections { get; private set; }
        /// <summary>
        /// List of new courses that are not included in the current class and course data
        /// </summary>
        public List<Course> NewCourses { get; private set; }
        /// <summary>
        /// List of new classes that are not included in the current class and course data
        /// </summary>
        public List<Class> NewClasses { get; private set; }
        /// <summary>
        /// List of new maps that are not included in the current class and course data
        /// </summary>
        public List<Map> NewMaps { get; private set; }
        /// <summary>
        /// List of new controls that are not included in the current class and course data
        /// </summary>
        public List<Control> NewControls { get; set; }

        /// <summary>
        /// The index revision id from the IndexRevisionId IOF extension or null if not specified
        /// </summary>
        public string ImportedIndexRevisionId { get; private set; }
        /// <summary>
        /// The courses revision id courses file revision number or null if not specified
        /// </summary>
        public string ImportedCoursesRevisionId { get; private set; }
        /// <summary>
        /// The last modification of the imported course data
        /// </summary>
        public DateTime ImportedCoursesLastModification { get; private set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="classCourseData"></param>
        public ClassCourseDataUpdate(ClassCourseData classCourseData)
        {
            _currentClassCourseData = classCourseData;
        }

        /// <summary>
        /// Import data of IOF RaceCourseData XML files and
        /// reset changes from other imports.
        /// Use GetUpdatedClassCourseData to get the updated
        /// class course data after the import.
        /// </summary>
        /// <param name="data">The RaceCourseData of the Course XML file</param>
        /// <param name="indexRevisionId">The revision id of the IndexRevisionId extension of the RaceCourseData XML file (can be null)</param>
        /// <param name="coursesRevisionId">The courses file revision id from the extension of the RaceCourseData IOF XML file</param>
        /// <param name="lastModification">The last modification of the IOF XML file</param>
        /// <param name="mapFileIsAvailable">Indicator if the map file in the background is available</param>
        public void ImportIofRaceCourseData(
            RaceCourseData data, string indexRevisionId,
            string coursesRevisionId, DateTime lastModification,
            bool mapFileIsAvailable)
        {
            // Every import starts from empty lists and counters taken from the current data, so
            // repeated imports replace earlier results instead of adding to them.
            InitializeAndResetAll();

            ImportedIndexRevisionId = indexRevisionId;
            ImportedCoursesRevisionId = coursesRevisionId;
            ImportedCoursesLastModification = lastModification;

            // Add map from map
            foreach (var map in data.Map)
            {
                // A map that fails to import is logged and skipped, and the remaining maps are
                // still processed.
                try
                {
                    AddMap(map, mapFileIsAvailable);
                }
                catch (Exception ex)
                {
                    Logger.Warn(TAG, nameof(ImportIofRaceCourseData),
                        ex, null, null);
                }
            }

            // Add controls from control
            foreach (var control in data.Control)
            {
                // A control that fails to import is logged and skipped without stopping the
                // import.
                try
                {
                    AddControl(control);
                }
                catch (Exception ex)
                {
                    Logger.Warn(TAG, nameof(ImportIofRaceCourseData),
                        ex, null, null);
                }
            }

            // Courses: add course and class with same name
            // Classes: from class-course (only course files)
            if (data.ClassCourseAssignment == null ||
                data.ClassCourseAssignment.Length == 0)
            {
                foreach (var course in data.Course)
                {
                    AddCourse(course, true);
                }
            }
            else
            {
                foreach (var course in data.Course)
                {
                    AddCourse(course, false);
                }
                // Classes must be added after all courses, because AddClass finds its course by
                // name in NewCourses.
                foreach (var assignment in data.ClassCourseAssignment)
                {
                    AddClass(assignment);
                }
            }
        }

        /// <summary>
        /// Get updated entry records not using the class ids of the current class course data
        /// </summary>
        /// <param name="entryRecords">List of entry records to update</param>
        /// <returns>List of updated entry records</returns>
        public List<EntryRecord> GetEntryRecordsWithReassignedClassIds(List<EntryRecord> entryRecords)
        {
            var updatedEntryRecords = new List<EntryRecord>();
            foreach (var entryRecord in entryRecords)
            {
            }

            return updatedEntryRecords;
        }

        /// <summary>
        /// Initialize and reset all fields
        /// </summary>
        private void InitializeAndResetAll()
        {
            NewCourseSections = new List<CourseSection>();
            NewCourses = new List<Course>();
            NewClasses = new List<Class>();
            NewMaps = new List<Map>();
            NewControls = new List<Control>();

            NextCourseSectionIdNumber = _currentClassCourseData.NextCourseSectionIdNumber;
            NextCourseIdNumber = _currentClassCourseData.NextCourseIdNumber;
            NextClassIdNumber = _currentClassCourseData.NextClassIdNumber;
            // Map numbers restart at 1 on every import and are not taken from the current data.
            NextMapIdNumber = 1;
            ImportedIndexRevisionId = null;
            ImportedCoursesRevisionId = null;
            ImportedCoursesLastModification = DateTime.MinValue;
        }

        /// <summary>
        /// Add a map
        /// </summary>
        /// <param name="map">The IOF definition for a map</param>
        /// <param name="mapFileIsAvailable">Indicator if the map file in the background is available</param>
        private void AddMap(Entities.XML.IofDefinitions.Map map, bool mapFileIsAvailable)
        {
            var newMap = new Map()
            {
                MapIdNumber = NextMapIdNumber++,
                FileName = mapFileIsAvailable ? "map-1.png" : null
            };

            // Size is set only when both corners are given in millimetres. Otherwise WidthMm and
            // HeightMm stay unset.
            if (map.MapPositionTopLeft != null && map.MapPositionBottomRight != null &&
                map.MapPositionTopLeft.unit == MapPositionUnit.mm &&
                map.MapPositionBottomRight.unit == MapPositionUnit.mm)
            {
                double left = map.MapPositionTopLeft.x;
                double right = map.MapPositionBottomRight.x;
                double top = map.MapPositionTopLeft.y;
                double bottom = map.MapPositionBottomRight.y;

                // Abs makes the corner order irrelevant. For example, x values 10 and 310 give a
                // width of 300 mm.
                newMap.WidthMm = ((float)Math.Abs(right - left));
                newMap.HeightMm = ((float)Math.Abs(bottom - top));
            }

            // Corner positions come from extension elements matched by local name. Other
            // extensions are ignored, and a later element with the same name overwrites an earlier
            // one.
            XmlElement[] extensions = map.Extensions?.Any ?? Array.Empty<XmlElement>();
            foreach (var extension in extensions)
            {
                switch (extension.LocalName)
                {
                    case "PositionTopLeft": newMap.TopLeft = GetCoordinates(extension); break;
                    case "PositionTopRight": newMap.TopRight = GetCoordinates(extension); break;
                    case "PositionBottomLeft": newMap.BottomLeft = GetCoordinates(extension); break;
                    case "PositionBottomRight": newMap.BottomRight = GetCoordinates(extension); break;
                }
            }

            NewMaps.Add(newMap);
        }

        /// <summary>
        /// Add control
        /// </summary>
        /// <param name="control">The IOF definition for a control</param>
        private void AddControl(Entities.XML.IofDefinitions.Control control)
        {
            var newControl = new Control()
            {
                ControlId = control.Id?.Value,
                Coordinates = GetCoordinates(control.Position)
            };

            // Controls with a missing, empty or whitespace id are dropped.
            if (string.IsNullOrWhiteSpace(newControl.ControlId))
            {
                // Control has no id
                return;

            }

            // For duplicate ids the first control read wins, including its coordinates.
            if (NewControls.Any(c => c.ControlId == newControl.ControlId))
            {
                // control already saved
                return;
            }

            NewControls.Add(newControl);
        }

        /// <summary>
        /// Read coordinates from XML element
        /// </summary>
        /// <param name="element">The XML element</param>
        /// <returns>The coordinates</returns>
        private Coordinates GetCoordinates(XmlElement element)
        {
            // Null is returned when the element has no attributes, lacks lng or lat, or holds
            // values that cannot be parsed. Callers get no coordinates rather than an exception.
            if (!element.HasAttributes)
            {
                return null;
            }

            var lngAttribute = element.Attributes.GetNamedItem("lng");
            var latAttribute = element.Attributes.GetNamedItem("lat");

            if (lngAttribute == null || latAttribute == null)
            {
                return null;
            }

            try
            {
                return new Coordinates()
                {
                    Lng = float.Parse(lngAttribute.Value, CultureInfo.InvariantCulture),
                    Lat = float.Parse(latAttribute.Value, CultureInfo.InvariantCulture)
                };
            }
            catch
            {
                // If there is parsing error, return null
                return null;
            }
        }

        /// <summary>
        /// Read coordinates from geoposition
        /// </summary>
        /// <param name="position">The position</param>
        /// <returns>The coordinates</returns>
        private Coordinates GetCoordinates(GeoPosition position)
        {
            // A control without a position keeps null coordinates.
            if (position == null)
            {
                return null;
            }
            return new Coordinates()
            {
                Lng = (float)position.lng,
                Lat = (float)position.lat
            };
        }

        /// <summary>
        /// Add a course
        /// </summary>
        /// <param name="course">The IOF definition for a course</param>
        /// <param name="addClassWithSameName">Indicator if a class with the same name should be added</param>
        private void AddCourse(Entities.XML.IofDefinitions.Course course, bool addClassWithSameName)
        {
            // Only courses without a CourseFamily are imported, so each course name yields at most
            // one section and one course.
            if (!string.IsNullOrEmpty(course.CourseFamily))
            {
                // Ignore second and further course variant.
                return;
            }

            var existingCourse = _currentClassCourseData.Courses.Values
                .FirstOrDefault(d => d.Name == course.Name);

            var newSection = new CourseSection()
            {
                CourseSectionIdNumber = NextCourseSectionIdNumber++,
                ControlCodes = GetControlCodesFromIofCourseControls(course.CourseControl),
                LengthMeters = course.LengthSpecified ? Convert.ToInt32(course.Length) : 0,
                ClimbMeters = course.ClimbSpecified ? Convert.ToInt32(course.Climb) : 0,
            };

            var newCourse = new Course()
            {
                Id = existingCourse != null && !NewCourses.Any(c => c.Id == existingCourse.Id) ?
                    existingCourse.Id : Guid.NewGuid(),
                CourseIdNumber = existingCourse == null ? NextCourseIdNumber++ : existingCourse.CourseIdNumber,
                ImportedCourseId = course.Id.Value,
                FileName = course.Id.Value + ".svg",
                Name = course.Name,
                DefaultCourseVariant = new CourseVariant(newSection.Id,
                GetStartControlFromIofCourseControls(course.CourseControl),
                GetFinishControlFromIofCourseControls(course.CourseControl)),
            };

            NewCourseSections.Add(newSection);
            NewCourses.Add(newCourse);

            if (addClassWithSameName)
            {
                AddCourseClass(newCourse);
            }
        }

        /// <summary>
        /// Add a class
        /// </summary>
        /// <param name="course">The course to assign</param>
        private void AddCourseClass(Course course)
        {
            var existingClass = _currentClassCourseData.Classes.Values
                .FirstOrDefault(d => d.Name == course.Name);

            var newClass = new Class()
            {
                Id = existingClass != null && !NewClasses.Any(c => c.Id == existingClass.Id) ?
                    existingClass.Id : Guid.NewGuid(),
                ClassIdNumber = existingClass == null ? NextClassIdNumber++ : existingClass.ClassIdNumber,
                Name = course.Name,
                CourseId = course.Id,
            };

            NewClasses.Add(newClass);
        }

        /// <summary>
        /// Add a class
        /// </summary>
        /// <param name="assignment">The class course assignment to process</param>
        private void AddClass(ClassCourseAssignment assignment)
        {
            // Assignments that carry a CourseFamily are skipped, matching the courses skipped in
            // AddCourse.
            if (!string.IsNullOrEmpty(assignment.CourseFamily))
            {
                // Ignore second and further course variant.
                return;
            }

            // The first course in NewCourses with that name is used. Assignments to names not
            // imported, including skipped course variants, produce no class.
            var newCourse = NewCourses.FirstOrDefault(c => c.Name == assignment.CourseName);

            if (newCourse == null)
            {
                // Assignment to unknown course
                return;
            }

            var existingClass = _currentClassCourseData.Classes.Values
                .FirstOrDefault(d => d.Name == assignment.ClassName);

            var newClass = new Class()
            {
                Id = existingClass != null && !NewClasses.Any(c => c.Id == existingClass.Id) ?
                    existingClass.Id : Guid.NewGuid(),
                ClassIdNumber = existingClass == null ? NextClassIdNumber++ : existingClass.ClassIdNumber,
                Name = assignment.ClassName,
                CourseId = newCourse.Id,
            };

            NewClasses.Add(newClass);
        }

        /// <summary>
        /// Get control codes list from IOF course controls
        /// </summary>
        /// <param name="courseControls">IOF course controls</param>
        private static string[] GetControlCodesFromIofCourseControls(CourseControl[] courseControls)
        {
            if (courseControls != null)
            {
                // Only entries typed as Control that carry at least one code are kept, and only
                // their first code is used. Entries with no type specified are ignored.
                return courseControls
                    .Where(c => c.typeSpecified && c.type == ControlType.Control && c.Control.Length > 0)
                    .Select(c => c.Control[0])
                    .ToArray();
            }
            return Array.Empty<string>();
        }

        /// <summary>
        /// Get start control from IOF course controls
        /// </summary>
        /// <param name="courseControls">IOF course controls</param>
        private static string GetStartControlFromIofCourseControls(CourseControl[] courseControls)
        {
            if (courseControls == null)
            {
                return null;
            }
            // The first typed Start entry with a code wins. Null means the course has no start.
            return courseControls
                .FirstOrDefault(c => c.typeSpecified && c.type == ControlType.Start && c.Control.Length > 0)
                ?.Control[0];
        }

        /// <summary>
        /// Get finish control from IOF course controls
        /// </summary>
        /// <param name="courseControls">IOF course controls</param>
        private static string GetFinishControlFromIofCourseControls(CourseControl[] courseControls)
        {
            if (courseControls == null)
            {
                return null;
            }
            // The first typed Finish entry with a code wins. Null means the course has no finish.
            return courseControls
                .FirstOrDefault(c => c.typeSpecified && c.type == ControlType.Finish && c.Control.Length > 0)
                ?.Control[0];
        }
    }
}
