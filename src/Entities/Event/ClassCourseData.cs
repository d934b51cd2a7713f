/*
 * Holds an event's classes, courses, course sections, controls and maps in dictionaries keyed by
 * Guid, or by control id for controls, and is stored as a protobuf message. Classes, courses and
 * sections get running id numbers from matching counters. The counters are not serialized, so they
 * are rebuilt from the highest stored numbers after reading, while an import replaces every
 * dictionary and counter at once. New instances and imports add a reserved class and course under
 * Guid.Empty, with id number 0, for competitors without a class.
 */
using System;
using System.Collections.Generic;
using MiniReader.Application.Event;
using MiniReader.Entities.Event;
using ProtoBuf;

namespace MiniReader.Entities.Event
{
    /// <summary>
    /// SkipConstructor means protobuf-net runs neither the constructor nor the property
    /// initializers when reading. The Guid.Empty entries therefore come back from the stored data
    /// instead of being added twice, and any dictionary absent from the data stays null until the
    /// after-deserialization callback.
    /// </summary>
    [Serializable, ProtoContract(UseProtoMembersOnly = true, SkipConstructor = true)]
    public class ClassCourseData
    {
        /// <summary>
        /// LastModification is not a proto member itself; it round-trips only through this Unix
        /// value, converted with the UTC helpers.
        /// </summary>
        [ProtoMember(13)]
        public long LastModificationUnix
        {
            get
            {
                return Helpers.TimeHelper.GetUtcUnixTimeFromDateTime(LastModification);
            }
            private set
            {
                LastModification = Helpers.TimeHelper.GetUtcDateTimeFromUnixTime(value);
            }
        }
        /// <summary>
        /// A view only: LastImport is serialized directly as field 14.
        /// </summary>
        public long LastImportUnix
        {
            get
            {
                return Helpers.TimeHelper.GetUtcUnixTimeFromDateTime(LastImport);
            }
            private set
            {
                LastImport = Helpers.TimeHelper.GetUtcDateTimeFromUnixTime(value);
            }
        }
        [ProtoMember(15)]
        public string ImportedCoursesRevisionId { get; private set; }
        /// <summary>
        /// A view only: ImportedCoursesLastModification is serialized directly as field 16.
        /// </summary>
        public long ImportedCoursesLastModificationUnix
        {
            get
            {
                return Helpers.TimeHelper.GetUtcUnixTimeFromDateTime(ImportedCoursesLastModification);
            }
            private set
            {
                ImportedCoursesLastModification = Helpers.TimeHelper.GetUtcDateTimeFromUnixTime(value);
            }
        }
        [ProtoMember(17)]
        public string ImportedIndexRevisionId { get; private set; }
        [ProtoMember(1)]
        public SerializableDictionary<Guid, Class> Classes { get; set; } = new SerializableDictionary<Guid, Class>();
        [ProtoMember(2)]
        public SerializableDictionary<Guid, Course> Courses { get; set; } = new SerializableDictionary<Guid, Course>();
        [ProtoMember(3)]
        public SerializableDictionary<Guid, CourseSection> CourseSections { get; set; } = new SerializableDictionary<Guid, CourseSection>();

        /// <summary>
        /// Keyed by the control's ControlId string rather than by a Guid.
        /// </summary>
        [ProtoMember(10)]
        public SerializableDictionary<string, Control> Controls { get; set; } = new SerializableDictionary<string, Control>();

        [ProtoMember(11)]
        public SerializableDictionary<Guid, Map> Maps { get; set; } = new SerializableDictionary<Guid, Map>();

        
        
        public DateTime LastModification { get; set; } = DateTime.Now;
        [ProtoMember(14)]
        public DateTime LastImport { get; private set; } = DateTime.MinValue;
        [ProtoMember(16)]
        public DateTime ImportedCoursesLastModification { get; private set; } = DateTime.MinValue;


        /// <summary>
        /// These counters hold the next id number to hand out. They are not proto members, so they
        /// are recomputed in InitializeUninitializedFieldsAfterDeserialization or copied from an
        /// import.
        /// </summary>
        public int NextClassIdNumber { get; private set; } = 1;
        public int NextCourseIdNumber { get; private set; } = 1;
        public int NextCourseSectionIdNumber { get; private set; } = 1;
        public int NextMapIdNumber { get; private set; } = 1;


        /// <summary>
        /// Runs only for instances built in code, because deserialization skips it.
        /// </summary>
        public ClassCourseData()
        {
            AddClassForUnassignedCompetitors();
        }

        /// <summary>
        /// Depends only on the index revision id set by an import or by
        /// UpdateImportedIndexRevisionId, not on any course being present. ClearAllForDebugging
        /// makes it false again.
        /// </summary>
        public bool HasImportedCourses
        {
            get
            {
                return ImportedIndexRevisionId != null;
            }
        }

        /// <summary>
        /// True as soon as one map has a non-null FileName; an empty Maps dictionary gives false.
        /// </summary>
        public bool HasMapFile
        {
            get
            {
                foreach (Map m in Maps.Values)
                {
                    if(m.FileName != null)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Writes the same file name to every map. With no maps it changes nothing, so HasMapFile
        /// stays false.
        /// </summary>
        public void SetMapFileName(string fileName)
        {
            foreach (Map m in Maps.Values)
            {
                m.FileName = fileName;
            }
        }

        /// <summary>
        /// protobuf-net calls this after reading, and it makes up for the skipped initializers.
        /// </summary>
        [ProtoAfterDeserialization]
        public void InitializeUninitializedFieldsAfterDeserialization()
        {
            Classes = Classes ?? new SerializableDictionary<Guid, Class>();
            Courses = Courses ?? new SerializableDictionary<Guid, Course>();
            CourseSections = CourseSections ?? new SerializableDictionary<Guid, CourseSection>();
            Controls = Controls ?? new SerializableDictionary<string, Control>();
            Maps = Maps ?? new SerializableDictionary<Guid, Map>();

            // Each counter ends one past the highest stored number, starting from 1. Example:
            // class numbers 0, 1 and 4 move NextClassIdNumber from 1 to 2 at number 1 and to 5 at
            // number 4, while the reserved 0 never raises it.
            NextCourseSectionIdNumber = 1;
            NextCourseIdNumber = 1;
            NextClassIdNumber = 1;
            NextMapIdNumber = 1;

            foreach (Class cls in Classes.Values)
            {
                if (NextClassIdNumber <= cls.ClassIdNumber) NextClassIdNumber = cls.ClassIdNumber + 1;
            }
            foreach (Course course in Courses.Values)
            {
                if (NextCourseIdNumber <= course.CourseIdNumber) NextCourseIdNumber = course.CourseIdNumber + 1;
            }
            foreach (CourseSection section in CourseSections.Values)
            {
                if (NextCourseSectionIdNumber <= section.CourseSectionIdNumber) NextCourseSectionIdNumber = section.CourseSectionIdNumber + 1;
            }
            foreach (Map map in Maps.Values)
            {
                if (NextMapIdNumber <= map.MapIdNumber) NextMapIdNumber = map.MapIdNumber + 1;
            }
        }

        /// <summary>
        /// -1 marks a class that has no number yet. A class that is already numbered keeps its
        /// number and the counter does not move, so a second call on the same class assigns
        /// nothing.
        /// </summary>
        public void SetClassIdNumber(Class cls)
        {
            if (cls.ClassIdNumber != -1) return;

            cls.ClassIdNumber = NextClassIdNumber;
            NextClassIdNumber++;
        }

        /// <summary>
        /// Uses the same scheme as SetClassIdNumber, with the course counter.
        /// </summary>
        public void SetCourseIdNumber(Course course)
        {
            if (course.CourseIdNumber != -1) return;

            course.CourseIdNumber = NextCourseIdNumber;
            NextCourseIdNumber++;
        }


        /// <summary>
        /// Uses the same scheme, with the section counter.
        /// </summary>
        public void SetCourseSectionIdNumber(CourseSection courseSection)
        {
            if (courseSection.CourseSectionIdNumber != -1) return;

            courseSection.CourseSectionIdNumber = NextCourseSectionIdNumber;
            NextCourseSectionIdNumber++;
        }

        /// <summary>
        /// Swaps in fresh dictionaries built from the update's lists and takes the counters from
        /// the update unchanged. The update must therefore carry counters above its own id numbers,
        /// or later Set calls would hand out numbers that are already used. The reserved unassigned
        /// entries are added after the swap because the new dictionaries hold only the listed
        /// records. Both timestamps and the three import markers are set last.
        /// </summary>
        public void ImportClassCourseData(ClassCourseDataUpdate update)
        {
            CourseSections = GetDictionaryFromRecordList(update.NewCourseSections);
            Courses = GetDictionaryFromRecordList(update.NewCourses);
            Classes = GetDictionaryFromRecordList(update.NewClasses);
            Maps = GetDictionaryFromRecordList(update.NewMaps);
            Controls = GetDictionaryFromRecordList(update.NewControls);
            NextCourseSectionIdNumber = update.NextCourseSectionIdNumber;
            NextCourseIdNumber = update.NextCourseIdNumber;
            NextClassIdNumber = update.NextClassIdNumber;
            NextMapIdNumber = update.NextMapIdNumber;
            AddClassForUnassignedCompetitors();
            LastModification = DateTime.UtcNow;
            LastImport = DateTime.UtcNow;
            ImportedCoursesRevisionId = update.ImportedCoursesRevisionId;
            ImportedCoursesLastModification = update.ImportedCoursesLastModification;
            ImportedIndexRevisionId = update.ImportedIndexRevisionId;
        }

        /// <summary>
        /// Refreshes LastImport without touching LastModification or any dictionary.
        /// </summary>
        public void UpdateImportedIndexRevisionId(string indexRevisionId)
        {
            this.ImportedIndexRevisionId = indexRevisionId;
            this.LastImport = DateTime.UtcNow;
        }

        public void UpdateImportedCoursesRevisionIdForDebugging(string coursesRevisionId)
        {
            this.ImportedCoursesRevisionId = coursesRevisionId;
        }

        /// <summary>
        /// Returns every collection, counter and import marker to its starting value. The
        /// dictionaries are left empty, without the Guid.Empty entries that the constructor adds.
        /// </summary>
        public void ClearAllForDebugging()
        {
            Classes = new SerializableDictionary<Guid, Class>();
            Courses = new SerializableDictionary<Guid, Course>();
            CourseSections = new SerializableDictionary<Guid, CourseSection>();
            Controls = new SerializableDictionary<string, Control>();
            Maps = new SerializableDictionary<Guid, Map>();

            NextCourseSectionIdNumber = 1;
            NextCourseIdNumber = 1;
            NextClassIdNumber = 1;
            NextMapIdNumber = 1;
            LastModification = DateTime.UtcNow;
            LastImport= DateTime.MinValue;
            ImportedCoursesRevisionId = null;
            ImportedCoursesLastModification= DateTime.MinValue;
            ImportedIndexRevisionId = null;
        }

        /// <summary>
        /// Keys each record by its Id. A null list throws NullReferenceException at ForEach.
        /// </summary>
        private SerializableDictionary<Guid, T> GetDictionaryFromRecordList<T>(List<T> record) where T : IRecord
        {
            SerializableDictionary<Guid, T> dict = new SerializableDictionary<Guid, T>();
            record.ForEach((T i) => dict.Add(i.Id, i));
            return dict;
        }
        /// <summary>
        /// Overload for controls, which are keyed by their ControlId string instead of a Guid.
        /// </summary>
        private SerializableDictionary<string, Control> GetDictionaryFromRecordList(List<Control> controls)
        {
            SerializableDictionary<string, Control> dict = new SerializableDictionary<string, Control>();
            controls.ForEach((Control i) => dict.Add(i.ControlId, i));
            return dict;
        }

        /// <summary>
        /// Uses Guid.Empty as the key for both entries and links the class to the course through
        /// that same key. Both entries take id number 0, below the counters' starting value of 1.
        /// </summary>
        private void AddClassForUnassignedCompetitors()
        {
            Course unassignedCourse = new Course { Id = Guid.Empty, CourseIdNumber = 0, Name = Class.UNASSIGNED_CLASS_NAME};
            Class unassignedClass = new Class { Id = Guid.Empty, ClassIdNumber = 0, Name = Class.UNASSIGNED_CLASS_NAME, CourseId = unassignedCourse.Id };
            Courses.Add(unassignedCourse.Id, unassignedCourse);
            Classes.Add(unassignedClass.Id, unassignedClass);
        }
    }
}
