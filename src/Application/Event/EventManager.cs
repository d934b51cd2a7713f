/*
 * Keeps the currently loaded event in static state and routes reads and writes of its records
 * through EventDatabase. It also evaluates card punches into split times and results, builds one
 * result list per class, and prints receipts on a Bluetooth printer. LoadEvent must run first: it
 * stores the Android context used for most resource strings and sets EventId, and the EventRecord
 * property is looked up from EventId on each access. Imports, class assignment from cards and
 * evaluation change ClassCourseData and entry records in memory, and Results.UpdateResultLists
 * rebuilds the lists, raises ResultListChanged and may schedule a delayed upload. Event-data
 * changes are serialized on one lock, and print jobs on AppManager.PrinterSemaphore.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Android.App;
using Android.Content;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Java.Net;
using Java.Security;
using Java.Util;
using MiniReader.Activities;
using MiniReader.Application.Center;
using MiniReader.Application.Deprecated;
using MiniReader.Application.Printing;
using MiniReader.Entities;
using MiniReader.Entities.Center;
using MiniReader.Entities.Event;
using CourseData = MiniReader.Entities.XML.IofDefinitions.CourseData;
using MiniReader.Helpers;
using SPORTident;
using Attribute = System.Attribute;
using Object = Java.Lang.Object;

namespace MiniReader.Application.Event
{
    // This class holds/gets/writes loaded event data. Every access to the database should use this class. 
    internal static class EventManager
    {
        public const string TAG = "EventManager";

        /// <summary>
        /// Android context stored by LoadEvent. Default class and course names, labels, messages
        /// and plural strings below all read resources through it, and a static field starts as
        /// null, so those calls need an event to have been loaded first.
        /// </summary>
        private static Android.Content.Context _baseContext;

        /// <summary>
        /// Id of the loaded event. Only LoadEvent assigns it, and the entry, card-data and event
        /// queries of the current event are keyed by it.
        /// </summary>
        public static Guid EventId { get; private set; }

        /// <summary>
        /// Not a stored copy: each read calls EventDatabase.GetEventRecord with the current
        /// EventId, so the many EventRecord reads inside one method each go through that call.
        /// Results and the upload timer check it for null before using it.
        /// </summary>
        public static EventRecord EventRecord => EventDatabase.GetEventRecord(EventId);

        /// <summary>
        /// Monitor lock shared by LoadEvent, the course imports, the index-revision update and
        /// result-list rebuilding. A C# lock is reentrant on the same thread, and ImportCourseData
        /// relies on that when it calls UpdateImportedIndexRevisionIdIfRequiredAndAllowed while
        /// already holding it.
        /// </summary>
        private static object _eventDataLock = new object();

        /// <summary>
        /// Entry point for switching events. The context is stored before the lock is taken, then
        /// the private overload does all loading while holding _eventDataLock, so an import or
        /// result rebuild on another thread cannot interleave with a half-loaded event.
        /// </summary>
        public static void LoadEvent(Android.Content.Context baseContext, Guid eventId)
        {
            _baseContext = baseContext;
            lock (_eventDataLock)
            {
                LoadEvent(eventId);
            }
        }

        /// <summary>
        /// Order matters. EventId is set and the cache cleared before any lookup. The event, entry
        /// and (for orienteering only) card-data records are read, the stored card-data count is
        /// refreshed, and center data is merged. Result lists are then rebuilt from that data, and
        /// the file handling comes last.
        /// </summary>
        private static void LoadEvent(Guid eventId)
        {
            EventId = eventId;

            // Runs before any lookup for the new EventId, so the reads that follow do not start
            // from lookups made for the previously loaded event.
            EventDatabase.ClearCache();

            // Init data structures
            EventDatabase.GetEventRecord(EventId);
            // The return values are discarded; these calls are made only so the records get read
            // before the later steps. Card data records are read only for orienteering events.
            EventDatabase.GetAllEntryRecords(EventId);
            if (EventRecord.Type == EventRecord.EventRecordType.Orienteering)
            {
                EventDatabase.GetAllCardDataRecords(EventId);
            }
            // Runs after the reads above and takes the freshly looked-up EventRecord as its
            // argument.
            EventDatabase.UpdateNumberOfCardDataRecordsFromDatabase(EventRecord);

            // Update with data from center
            if (EventRecord.Type == EventRecord.EventRecordType.Orienteering && EventRecord.EventSettings.IsLinkedWithCenter)
            {DateTime t = DateTime.Now;
                // Only orienteering events linked to a center event are synced. t and u bracket
                // the call so the Info log reports its duration in milliseconds; for example, t at
                // 10:00:00.000 and u at 10:00:00.250 log 250.
                UpdateEventRecordWithDataFromCenter();DateTime u = DateTime.Now;Logger.Info(TAG, "TIMETEST", $"GetEventDataFromCenter {(u - t).TotalMilliseconds}");
            }

            // Update results
            Results.UpdateResultLists();

            // Create/Download/Read ocad or iof files, download course and map informations
            OcadFileManager.Initialize(_baseContext);
            // Both catch blocks only log a warning, so file or download problems never abort
            // loading, and the event stays loaded with the data read above.
            try
            {
                // start with ocad file (because the LoadEvent functions scan the complete ocad file and auto generate classes and courses if necessary
                OcadFileManager.SetEvent(eventId);
                // SetEvent runs for every event type. Course and map downloads start only for an
                // orienteering event that is linked with a center event while the app-wide
                // SyncCoursesAndMaps setting is on.
                if (EventRecord.Type == EventRecord.EventRecordType.Orienteering && EventRecord.EventSettings.IsLinkedWithCenter && AppManager.Settings.SyncCoursesAndMaps)
                {
                    OcadFileManager.CheckForUpdatesAndStartDownloading();
                }
            }
            catch (OcadFileManager.InvalidStateException ex)
            {
                Logger.Warn(TAG, nameof(LoadEvent), ex);
            }
            catch (Exception ex)
            {
                Logger.Warn(TAG, nameof(LoadEvent), ex);
            }
        }

        /// <summary>
        /// Fetches the center event whose id is stored in EventSettings.CenterEventId. A null
        /// response leaves the record untouched and writes nothing.
        /// </summary>
        public static void UpdateEventRecordWithDataFromCenter()
        {
            EventGetResponseInfo response = SportidentCenter.Event.GetEvent(EventRecord.EventSettings.CenterEventId);
            if (response == null)
            {
                return;
            }
            UpdateEventRecordWithDataFromCenter(response);
        }
        
        /// <summary>
        /// Compares the twelve synced fields and writes to the database only when at least one of
        /// them differs, so a repeated sync with unchanged data causes no update. Start and end are
        /// compared by date only. A missing owner counts as id 0 with a null login, which matches
        /// what the setters store.
        /// </summary>
        public static void UpdateEventRecordWithDataFromCenter(EventGetResponseInfo response)
        {
            if (EventRecord.Name != response.name ||
                EventRecord.StartDate.Date != response.startDate ||
                EventRecord.EndDate.Date != response.endDate ||
                EventRecord.EventSettings.Timezone != response.timezone ||
                EventRecord.EventSettings.IsPublic != response.isPublic ||
                EventRecord.EventSettings.PublishResults != response.publishResults ||
                EventRecord.EventSettings.PublishCourses != response.publishCourses ||
                EventRecord.EventSettings.HasPublishedResults != response.hasPublishedResults ||
                EventRecord.EventSettings.HasPublishedCourses != response.hasPublishedCourses ||
                EventRecord.EventSettings.ResultsPublicUrl != response.shortUrl ||
                EventRecord.EventSettings.OwnerId != (response.info?.owner?.id ?? 0) ||
                EventRecord.EventSettings.OwnerLoginName != response.info?.owner?.login)
            {
                // Copies every synced field, then saves with the FullRecord update type, because
                // name, dates and settings may all have changed.
                UpdateEventRecordWithDataFromCenter(EventRecord, response);
                EventDatabase.UpdateEventRecord(EventRecord, EventDatabase.EventRecordUpdateType.FullRecord);
            }
        }

        /// <summary>
        /// Changing the start date also moves RaceData.ZeroTime to it. Evaluation uses ZeroTime as
        /// the reference date when an entry has no stored one. An unchanged start date leaves a
        /// custom ZeroTime alone.
        /// </summary>
        public static void UpdateEventRecordWithDataFromCenter(EventRecord record, EventGetResponseInfo response)
        {
            record.Name = response.name;
            if (response.startDate != record.StartDate)
            {
                record.StartDate = response.startDate;
                record.RaceData.ZeroTime = record.StartDate;
            }
            // response.endDate is passed through TimeHelper.GetOneMillisecondBeforeMidnight. The
            // change check in the overload above compares only EndDate.Date with the response
            // value.
            record.EndDate = TimeHelper.GetOneMillisecondBeforeMidnight(response.endDate);

            UpdateEventSettingsWithDataFromCenter(record, response);
        }

        /// <summary>
        /// Copies only the settings. The results upload also uses this to fill in a missing public
        /// results URL. It changes the record in memory and leaves saving to the caller.
        /// </summary>
        public static void UpdateEventSettingsWithDataFromCenter(EventRecord record, EventGetResponseInfo response)
        {
            record.EventSettings.CenterEventId = response.id;
            record.EventSettings.Timezone = response.timezone;
            record.EventSettings.IsPublic = response.isPublic;
            record.EventSettings.PublishResults = response.publishResults;
            record.EventSettings.PublishCourses = response.publishCourses;
            record.EventSettings.HasPublishedResults = response.hasPublishedResults;
            record.EventSettings.HasPublishedCourses = response.hasPublishedCourses;
            record.EventSettings.ResultsPublicUrl = response.shortUrl;
            record.EventSettings.OwnerId = response.info?.owner?.id ?? 0;
            record.EventSettings.OwnerLoginName = response.info?.owner?.login;
        }

        public static Class GetAssignedClass(EntryRecord entryRecord)
        {
            return GetClass(entryRecord.ClassId);
        }

        /// <summary>
        /// Guid.Empty and unknown ids both give null instead of throwing, so callers must
        /// null-check. An entry whose class was dropped by an import resolves to null here.
        /// </summary>
        public static Class GetClass(Guid classId)
        {
            if (classId == Guid.Empty)
            {
                return null;
            }
            if (!EventRecord.ClassCourseData.Classes.TryGetValue(classId, out var cls))
            {
                return null;
            }
            return cls;
        }

        /// <summary>
        /// Null when either the class or its course cannot be found; evaluation then treats the
        /// entry as having no course.
        /// </summary>
        public static Course GetAssignedCourse(EntryRecord entryRecord)
        {
            Class assignedClass = GetAssignedClass(entryRecord);
            if (assignedClass != null)
            {
                return GetCourse(assignedClass.CourseId);
            }
            return null;
        }

        /// <summary>
        /// Same null rules as GetClass, applied to the Courses dictionary.
        /// </summary>
        public static Course GetCourse(Guid courseId)
        {
            if (courseId == Guid.Empty)
            {
                return null;
            }
            if (!EventRecord.ClassCourseData.Courses.TryGetValue(courseId, out var course))
            {
                return null;
            }
            return course;
        }

        /// <summary>
        /// Event data for PrintingStateChanged. The print routines call SetPrintingState with
        /// Printing before waiting for the printer and with NotPrinting when they finish.
        /// </summary>
        public class PrintingChangedEventArgs : EventArgs
        {
            public enum ChangeType
            {
                Printing = 0,
                NotPrinting = 1
            }

            public PrintingChangedEventArgs(ChangeType type)
            {
                Type = type;
            }

            public  ChangeType Type { get; private set; }

            /// <summary>
            /// Raises the static event declared on EventManager with a null sender. The
            /// null-conditional invoke skips the call when nobody has subscribed.
            /// </summary>
            public static void SetPrintingState(ChangeType type)
            {
                var e = new PrintingChangedEventArgs(type);
                PrintingStateChanged?.Invoke(null, e);
            }
        }
        /// <summary>
        /// Static event, so subscribers stay registered until they unsubscribe. Handlers run on
        /// whichever thread calls SetPrintingState, which for the print routines is a worker
        /// thread.
        /// </summary>
        public static event EventHandler<PrintingChangedEventArgs> PrintingStateChanged;
        
        /// <summary>
        /// Works on the loaded event's ClassCourseData. It matches a card's punch sequence to an
        /// existing course, creates classes and courses with unique names, and imports IOF course
        /// data. The creation helpers only change memory; callers persist the changes with
        /// EventDatabase.UpdateEventRecord.
        /// </summary>
        public static class Classes
        {
            /// <summary>
            /// Returns true only when the entry ends up with a class. An entry that already has a
            /// real class is left alone, and an exact punch match is tried first. Otherwise a new
            /// class and course with default names are built from the card's punches; for example,
            /// punches 31, 31, 45 give course codes 31 and 45. The new data is saved with a fresh
            /// LastModification before the entry's ClassId is set. The entry itself is not saved
            /// here.
            /// </summary>
            public static bool AutoAssignClassOrCreateNewClass(EntryRecord entryRecord, SportidentCard card)
            {
                if (entryRecord.ClassId != Class.UNASSIGNED_CLASS_ID)
                {
                    return false;
                }
                if (AutoAssignClass(entryRecord, card))
                {
                    return true;
                }
                string className = GetValidNameForNewClass();
                string courseName = GetValidNameForNewCourse();
                var controlCodes = GetControlCodesFromCardIgnoreRepeatedPunches(card);
                // If any card code fails ValidationHelper's check, the method returns before
                // anything is added to ClassCourseData.
                if (!ValidationHelper.ContainsOnlyValidControlNumbers(controlCodes))
                {
                    return false;
                }
                var cls = CreateNewClassCourse(className, courseName, controlCodes);
                if (cls != null)
                {
                    EventRecord.ClassCourseData.LastModification = DateTime.UtcNow;
                    EventDatabase.UpdateEventRecord(EventRecord, EventDatabase.EventRecordUpdateType.ClassCourseData);
                    entryRecord.ClassId = cls.Id;
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Assigns only when ClassId is Guid.Empty. A class found by SelectClassByPunches is
            /// written to the entry in memory, and nothing is saved.
            /// </summary>
            public static bool AutoAssignClass(EntryRecord entryRecord, SportidentCard card)
            {
                if (entryRecord.ClassId != Guid.Empty)
                {
                    return false;
                }
                Class cls = SelectClassByPunches(card);
                if (cls != null)
                {
                    entryRecord.ClassId = cls.Id;
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Walks the classes in dictionary order. It returns the first one whose course's first
            /// default section lists exactly the card's control codes in the same order, after
            /// consecutive repeats are collapsed. The unassigned class, and classes whose course or
            /// section is missing, are skipped; no match gives null. Example: card 31, 32, 32, 33
            /// matches section 31, 32, 33 but not 31, 33.
            /// </summary>
            public static Class SelectClassByPunches(SportidentCard card)
            {
                SerializableDictionary<Guid, Course> courses = EventRecord.ClassCourseData.Courses;
                SerializableDictionary<Guid, CourseSection> courseSections = EventRecord.ClassCourseData.CourseSections;
                var controlCodes = GetControlCodesFromCardIgnoreRepeatedPunches(card);
                foreach (Class cls in EventRecord.ClassCourseData.Classes.Values)
                {
                    if (cls.Id == Class.UNASSIGNED_CLASS_ID || !courses.TryGetValue(cls.CourseId, out var course))
                    {
                        continue;
                    }
                    if (!courseSections.TryGetValue(course.DefaultCourseVariant.SectionIds[0], out var section))
                    {
                        continue;
                    }
                    if (ControlCodesMatchCourseSection(controlCodes, section))
                    {
                        return cls;
                    }
                }
                return null;
            }

            /// <summary>
            /// Returns null when the name already exists (exact, case-sensitive compare). The
            /// course id is stored as given, without checking that such a course exists.
            /// </summary>
            public static Class CreateNewClass(string className, Guid courseId)
            {
                if (DoesClassNameAlreadyExist(className))
                {
                    return null;
                }
                var cls = new Class { Name = className, CourseId = courseId };
                EventRecord.ClassCourseData.SetClassIdNumber(cls);
                EventRecord.ClassCourseData.Classes.Add(cls.Id, cls);
                return cls;
            }

            /// <summary>
            /// Builds section, course and class together. The section is created first so the
            /// course's default variant can point at section.Id, and the class points at course.Id.
            /// Id numbers are assigned before each object goes into its dictionary. Returns null
            /// and changes nothing when either name is taken. Length and climb default to 0 metres.
            /// </summary>
            public static Class CreateNewClassCourse(string className, string courseName, string[] controlCodes, int length = 0, int climb = 0)
            {
                if (DoesClassNameAlreadyExist(className))
                {
                    return null;
                }
                if (DoesCourseNameAlreadyExist(courseName))
                {
                    return null;
                }
                var section = new CourseSection { ControlCodes = controlCodes, LengthMeters = length, ClimbMeters = climb };
                var course = new Course { Name = courseName, DefaultCourseVariant = new Course.CourseVariant(section.Id) };
                var cls = new Class { Name = className, CourseId = course.Id };
                EventRecord.ClassCourseData.SetCourseSectionIdNumber(section);
                EventRecord.ClassCourseData.SetCourseIdNumber(course);
                EventRecord.ClassCourseData.SetClassIdNumber(cls);
                EventRecord.ClassCourseData.CourseSections.Add(section.Id, section);
                EventRecord.ClassCourseData.Classes.Add(cls.Id, cls);
                EventRecord.ClassCourseData.Courses.Add(course.Id, course);
                return cls;
            }

            /// <summary>
            /// Same as CreateNewClassCourse without the class; the returned course can then be
            /// linked to a class made with CreateNewClass.
            /// </summary>
            public static Course CreateNewCourse(string courseName, string[] controlCodes, int length = 0, int climb = 0)
            {
                if (DoesCourseNameAlreadyExist(courseName))
                {
                    return null;
                }
                var section = new CourseSection { ControlCodes = controlCodes, LengthMeters = length, ClimbMeters = climb };
                var course = new Course { Name = courseName, DefaultCourseVariant = new Course.CourseVariant(section.Id) };
                EventRecord.ClassCourseData.SetCourseSectionIdNumber(section);
                EventRecord.ClassCourseData.SetCourseIdNumber(course);
                EventRecord.ClassCourseData.CourseSections.Add(section.Id, section);
                EventRecord.ClassCourseData.Courses.Add(course.Id, course);
                return course;
            }

            /// <summary>
            /// Linear scan using ordinal, case-sensitive string equality, so "A1" and "a1" count as
            /// different names.
            /// </summary>
            public static bool DoesClassNameAlreadyExist(string className)
            {
                foreach (Class cls in EventRecord.ClassCourseData.Classes.Values)
                {
                    if (cls.Name == className)
                    {
                        return true;
                    }
                }
                return false;
            }

            public static bool DoesCourseNameAlreadyExist(string courseName)
            {
                foreach (Course course in EventRecord.ClassCourseData.Courses.Values)
                {
                    if (course.Name == courseName)
                    {
                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// Returns the first class with an exactly equal name, or Guid.Empty when there is
            /// none. If two classes share a name, dictionary enumeration order decides which id
            /// comes back.
            /// </summary>
            public static Guid SelectClassIdByClassName(string className)
            {
                foreach (Class cls in EventRecord.ClassCourseData.Classes.Values)
                {
                    if (cls.Name == className)
                    {
                        return cls.Id;
                    }
                }
                return Guid.Empty;
            }

            /// <summary>
            /// Unknown ids, Guid.Empty included, give the unassigned-class display name instead of
            /// null.
            /// </summary>
            public static string GetClassName(Guid classId)
            {
                if (!EventRecord.ClassCourseData.Classes.TryGetValue(classId, out var cls))
                {
                    return Class.UNASSIGNED_CLASS_NAME;
                }
                return cls.Name;
            }

            /// <summary>
            /// Reads punches in card order up to the first null or empty slot, and drops a punch
            /// whose code equals the one just before it, so repeated punching at one control counts
            /// once. Repeats that are not adjacent stay: 31, 32, 31 gives three codes. The first
            /// punch is compared against a default CardPunchData.
            /// </summary>
            public static string[] GetControlCodesFromCardIgnoreRepeatedPunches(SportidentCard card)
            {
                var controls = new List<string>();
                var lastPunch = new CardPunchData();
                foreach (CardPunchData punch in card.ControlPunchList)
                {
                    if (punch == null || punch.IsMissingOrEmpty)
                    {
                        break;
                    }
                    if (lastPunch.CodeNumber != punch.CodeNumber)
                    {
                        controls.Add(punch.CodeNumber.ToString());
                    }
                    lastPunch = punch;
                }
                return controls.ToArray();
            }

            /// <summary>
            /// Handles a download where only the index revision changed. If the courses revision
            /// already matches the imported one and the index revision differs, it records the new
            /// index revision, aligns the map file name with map availability, saves, and rebuilds
            /// the results. The eventId check drops a result meant for a previously loaded event
            /// instead of writing it into the current one.
            /// </summary>
            public static void UpdateImportedIndexRevisionIdIfRequiredAndAllowed(Guid eventId, string indexRevisionId,
                string coursesRevisionId, bool mapFileIsAvailable)
            {
                lock (_eventDataLock)
                {
                    if (eventId != EventRecord.Id)
                    {
                        return;
                    }
                    if (coursesRevisionId == EventRecord.ClassCourseData.ImportedCoursesRevisionId &&
                        indexRevisionId != EventRecord.ClassCourseData.ImportedIndexRevisionId)
                    {
                        EventRecord.ClassCourseData.UpdateImportedIndexRevisionId(indexRevisionId);
                        if (EventRecord.ClassCourseData.HasMapFile != mapFileIsAvailable)
                        {
                            // Only two values are used: the fixed map file name when a map is
                            // available, and null otherwise.
                            EventRecord.ClassCourseData.SetMapFileName(mapFileIsAvailable ? "map-1.png" : null);
                        }
                        EventDatabase.UpdateEventRecord(EventRecord, EventDatabase.EventRecordUpdateType.ClassCourseData);
                        Results.UpdateResultLists();
                    }
                }
            }

            /// <summary>
            /// Imports only when the event id still matches and the event does not already have
            /// both more than one class and at least one entry. For example, one class with fifty
            /// entries still imports, but two classes with one entry do not.
            /// </summary>
            public static void ImportCourseDataIfEventIdMatchesAndEventHasNotStarted(Guid eventId, CourseData courseData,
                string indexRevisionId, string coursesRevisionId, bool mapFileIsAvailable)
            {
                lock (_eventDataLock)
                {
                    if (eventId != EventRecord.Id)
                    {
                        return;
                    }
                    if (EventRecord.ClassCourseData.Classes.Count > 1 && EventDatabase.GetAllEntryRecords(eventId).Count > 0)
                    {
                        return;
                    }
                    ImportCourseData(courseData, indexRevisionId, coursesRevisionId, mapFileIsAvailable);
                }
            }

            /// <summary>
            /// An unchanged courses revision means the course content is already imported, so only
            /// the index-revision update runs. Otherwise the first RaceCourseData becomes a
            /// ClassCourseDataUpdate, which is applied; entries are reassigned and re-evaluated,
            /// the event is saved and the result lists are rebuilt. An empty RaceCourseData array
            /// is ignored. Exceptions during the import are logged as warnings and not rethrown.
            /// </summary>
            public static void ImportCourseData(CourseData courseData, string indexRevisionId, string coursesRevisionId,
                bool mapFileIsAvailable)
            {
                lock (_eventDataLock)
                {
                    // The nested call takes _eventDataLock again on the same thread; Monitor
                    // reentrancy lets it proceed without blocking.
                    if (coursesRevisionId == EventRecord.ClassCourseData.ImportedCoursesRevisionId)
                    {
                        UpdateImportedIndexRevisionIdIfRequiredAndAllowed(EventId, indexRevisionId, coursesRevisionId,
                            mapFileIsAvailable);
                        return;
                    }
                    if (courseData.RaceCourseData.Length == 0)
                    {
                        return;
                    }
                    var update = new ClassCourseDataUpdate(EventRecord.ClassCourseData);
                    try
                    {
                        // A missing createTime is passed on as DateTime.MinValue.
                        DateTime createTime = courseData.createTimeSpecified ? courseData.createTime : DateTime.MinValue;
                        update.ImportIofRaceCourseData(courseData.RaceCourseData[0], indexRevisionId, coursesRevisionId,
                            createTime, mapFileIsAvailable);
                        EventRecord.ClassCourseData.ImportClassCourseData(update);
                        UpdateEntryRecords(update);
                        EventDatabase.UpdateEventRecord(EventRecord, EventDatabase.EventRecordUpdateType.ClassCourseData);
                        Results.UpdateResultLists();
                    }
                    catch (Exception e)
                    {
                        Logger.Warn(TAG, nameof(ImportCourseData), e);
                    }
                }
            }

            /// <summary>
            /// Runs after ImportClassCourseData. An entry whose class is not among the imported
            /// classes moves to the unassigned class. Every entry is then re-evaluated against its
            /// possibly new course and saved one by one.
            /// </summary>
            private static void UpdateEntryRecords(ClassCourseDataUpdate update)
            {
                var entryRecords = EventDatabase.GetAllEntryRecords(EventId);
                foreach (EntryRecord entryRecord in entryRecords)
                {
                    if (!update.NewClasses.Any(c => c.Id == entryRecord.ClassId))
                    {
                        entryRecord.ClassId = Class.UNASSIGNED_CLASS_ID;
                    }
                    Evaluation.EvaluateIndividualResult(entryRecord);
                    EventDatabase.UpdateEntryRecord(entryRecord);
                }
            }
            
            /// <summary>
            /// Appends 1, 2, 3 and so on to the localized default class name and returns the first
            /// unused result. If the names ending in 1 and 2 exist, the one ending in 3 comes back.
            /// The loop ends because only finitely many classes exist.
            /// </summary>
            public static string GetValidNameForNewClass()
            {
                for (int i = 1;; i++)
                {
                    string name = _baseContext.GetString(Resource.String.default_name_class) + i;
                    if (!DoesClassNameAlreadyExist(name))
                    {
                        return name;
                    }
                }
            }
            
            /// <summary>
            /// Same numbering scheme as GetValidNameForNewClass, checked against course names.
            /// </summary>
            public static string GetValidNameForNewCourse()
            {
                for (int i = 1; ; i++)
                {
                    string name = _baseContext.GetString(Resource.String.default_name_course) + i;
                    if (!DoesCourseNameAlreadyExist(name))
                    {
                        return name;
                    }
                }
            }

            /// <summary>
            /// Exact positional match. Different lengths fail at once; codes are then compared with
            /// ordinal string Equals, so "031" does not match "31".
            /// </summary>
            private static bool ControlCodesMatchCourseSection(string[] controlCodes, CourseSection courseSection)
            {
                if (controlCodes.Length != courseSection.ControlCodes.Length)
                {
                    return false;
                }
                for (int i = 0; i < controlCodes.Length; i++)
                {
                    if (!controlCodes[i].Equals(courseSection.ControlCodes[i]))
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// UI-facing helpers: count and length strings, default classes, entry creation from read
        /// cards, and the print routines. The print routines run on worker threads and serialize on
        /// AppManager.PrinterSemaphore.
        /// </summary>
        public static class Activities
        {
            /// <summary>
            /// The class count leaves out the unassigned class when it exists, so 5 classes
            /// including it are reported as 4. Competitor and finisher totals come from the last
            /// Results.UpdateCounts run.
            /// </summary>
            public static string GetClassesAndCompetitorsAndFinishersString()
            {
                int classesCount = EventRecord.ClassCourseData.Classes.Count;
                if (EventRecord.ClassCourseData.Classes.ContainsKey(Class.UNASSIGNED_CLASS_ID))
                {
                    classesCount--;
                }

                int competitors = EventManager.Results.CompetitorsCount;
                int finishers = EventManager.Results.FinishersCount;
                string classesStr = _baseContext.Resources.GetQuantityString(Resource.Plurals.classes_numbered, classesCount, classesCount);
                string competitorsStr = _baseContext.Resources.GetQuantityString(Resource.Plurals.competitors_numbered, competitors, competitors);
                string finishersStr = _baseContext.Resources.GetQuantityString(Resource.Plurals.finishers_numbered, finishers, finishers);
                return classesStr + " / " + competitorsStr + " / " + finishersStr;
            }

            /// <summary>
            /// The plural form, and the number Android formats into it, come from competitorsCount.
            /// string.Format then puts finishersCount into any .NET {0} left in that text.
            /// </summary>
            public static string GetFinishersAndCompetitorsString(int finishersCount, int competitorsCount)
            {
                string format = _baseContext.Resources.GetQuantityString(Resource.Plurals.finishers_of_competitors, competitorsCount, competitorsCount);
                return string.Format(format, finishersCount);
            }

            /// <summary>
            /// Lengths below 1000 m are shown in metres. Longer ones are shown in kilometres,
            /// rounded to one decimal with Math.Round's default to-even rule and the current
            /// culture's number format. Climb follows after " / " only when both values are
            /// positive. Examples: (850, 120) gives "850 m / 120 m", (4300, 0) gives "4.3 km", (0,
            /// 150) gives "150 m", and (0, 0) gives an empty string.
            /// </summary>
            public static string GetLengthAndClimbString(int lengthMeters, int climbMeters)
            {
                string result = string.Empty;
                if (lengthMeters > 0)
                {
                    if (lengthMeters < 1000)
                    {
                        result += $"{lengthMeters} m";
                    }
                    else
                    {
                        result += $"{Math.Round(lengthMeters / 1000.0, 1)} km";
                    }
                    if (climbMeters > 0)
                    {
                        result += " / ";
                    }
                }
                if (climbMeters > 0)
                {
                    result += $"{climbMeters} m";
                }
                return result;
            }

            /// <summary>
            /// Appends the pluralized control count, with " / " in front only when there is length
            /// or climb text; (0, 0, 12) gives just the control text.
            /// </summary>
            public static string GetLengthAndClimbAndControlsString(int lengthMeters, int climbMeters, int controlsCount)
            {
                string result = GetLengthAndClimbString(lengthMeters, climbMeters);
                if (result.Length > 0)
                {
                    result += " / ";
                }
                result += _baseContext.Resources.GetQuantityString(Resource.Plurals.controls_numbered, controlsCount, controlsCount);
                return result;
            }

            /// <summary>
            /// First tries auto-assignment by punches, creating a class and course when
            /// AutoGenerateCourses is also on. If the entry is still unassigned, it falls back to
            /// the event's single real class. With AutoAssignClasses off, only the fallback runs.
            /// The entry is changed in memory only.
            /// </summary>
            public static void AssignClassByCardDataRecordCreateNewIfNecessary(EntryRecord entryRecord, CardDataRecord cardDataRecord)
            {
                if (EventRecord.EventSettings.AutoAssignClasses)
                {
                    if (EventRecord.EventSettings.AutoGenerateCourses)
                    {
                        // Auto create new class if requested and if it not already exists
                        Classes.AutoAssignClassOrCreateNewClass(entryRecord, cardDataRecord.RawCardData.SportidentCard);
                    }
                    else
                    {
                        Classes.AutoAssignClass(entryRecord, cardDataRecord.RawCardData.SportidentCard);
                    }
                }
                if (entryRecord.ClassId == Class.UNASSIGNED_CLASS_ID)
                {
                    // If the event has exactly 2 classes (unassigned + 1 new) we will link the card automatically to this unassinged class
                    entryRecord.ClassId = GetDefaultClassIdForNewEntry();
                }
            }

            /// <summary>
            /// Exactly two classes means the unassigned class plus one real class; any other count,
            /// a lone unassigned class included, gives the unassigned id. Example: {unassigned, A}
            /// gives A's id, while {unassigned, A, B} gives the unassigned id.
            /// </summary>
            public static Guid GetDefaultClassIdForNewEntry()
            {
                if (EventRecord.ClassCourseData.Classes.Values.Count != 2)
                {
                    return Class.UNASSIGNED_CLASS_ID;
                }
                Class defaultClass = EventRecord.ClassCourseData.Classes.Values.FirstOrDefault(cls => cls.Id != Class.UNASSIGNED_CLASS_ID);
                return defaultClass?.Id ?? Class.UNASSIGNED_CLASS_ID;
            }

            public static string GetDefaultClassNameForNewEntry()
            {
                return Classes.GetClassName(GetDefaultClassIdForNewEntry());
            }

            /// <summary>
            /// Null input gives null. Otherwise the entry is built from the card without replacing
            /// an empty first name, and it is linked to the card data record through
            /// ResultData.CardDataRecordId.
            /// </summary>
            public static EntryRecord CreateEntryRecordFromCardDataRecord(CardDataRecord cardDataRecord)
            {
                if (cardDataRecord == null)
                {
                    return null;
                }
                EntryRecord entryRecord = CreateEntryRecordFromCard(cardDataRecord.RawCardData.SportidentCard, false);
                entryRecord.ResultData.CardDataRecordId = cardDataRecord.Id;
                return entryRecord;
            }

            /// <summary>
            /// Personal data is copied only when the event setting allows it and StaticDatabase
            /// does not list the card as a rental. A Card5 card never supplies an organisation, and
            /// null names and city become empty strings. With replaceEmptyNameWithSiid, a blank
            /// first name is replaced by the card number. The record is not saved here.
            /// </summary>
            public static EntryRecord CreateEntryRecordFromCard(SportidentCard card, bool replaceEmptyNameWithSiid)
            {
                var entryRecord = new EntryRecord()
                {
                    EventId = EventId,
                    CardNumber = card.Siid,
                    Type = EntryRecord.EntryRecordType.Single
                };
                if (EventRecord.EventSettings.ReadPersonalDataFromCard &&
                    !StaticDatabase.IsRentalCard(card.Siid))
                { 
                    entryRecord.FirstName = card.PersonalData.FirstName ?? string.Empty;
                    entryRecord.FamilyName = card.PersonalData.LastName ?? string.Empty;
                    entryRecord.PersonalData.Organisation = card.CardType == CardType.Card5 ? string.Empty : card.PersonalData.Club;
                    entryRecord.PersonalData.YearOfBirth = StringHelper.GetYearOfBirthFromPersonalCardDataString(card.PersonalData.DateOfBirth);
                    entryRecord.PersonalData.City = card.PersonalData.City ?? string.Empty;
                }
                if (replaceEmptyNameWithSiid && string.IsNullOrWhiteSpace(entryRecord.FirstName))
                {
                    entryRecord.FirstName = card.Siid;
                }
                return entryRecord;
            }

            /// <summary>
            /// When the entry id cannot be loaded, this shows the individual-result error toast and
            /// prints nothing; otherwise printing continues on a worker thread.
            /// </summary>
            public static void StartPrintIndividualResultThread(ActivityBaseClass activity, Guid entryId)
            {
                var entryRecord = EventDatabase.GetEntryRecord(entryId, false);
                if (entryRecord == null)
                {
                    activity.ShowToast(_baseContext.GetString(Resource.String.msg_error_printing_individual_result));
                    return;
                }
                StartPrintIndividualResultThread(activity, entryRecord);
            }

            /// <summary>
            /// A new thread is used because printing blocks on PrinterSemaphore and on the
            /// Bluetooth connection. The caller returns at once, and errors appear later as toasts.
            /// </summary>
            public static void StartPrintIndividualResultThread(ActivityBaseClass activity, EntryRecord entryRecord)
            {
                var thread = new Thread(() => PrintIndividualResult(activity, entryRecord));
                thread.Start();
            }

            public static void StartPrintResultListThread(ActivityBaseClass activity, ResultList resultList)
            {
                var thread = new Thread(() => PrintResultList(activity, resultList));
                thread.Start();
            }

            /// <summary>
            /// async void on a worker thread. Exceptions while the job is built are caught here and
            /// shown as a toast. Sending goes through PrintOrReturnErrorMessage, and its non-null
            /// return is shown as the toast text. With debugging enabled, the text chunks of the
            /// job are also shown before sending.
            /// </summary>
            private async static void PrintIndividualResult(ActivityBaseClass activity, EntryRecord entryRecord)
            {
                PrintJob printJob;
                try
                {
                    printJob = CreateIndividualResultPrintJob(entryRecord);

                    if (AppManager.Settings.DebuggingEnabled)
                    {
                        // Print debugging
                        var debugStrBuilder = new StringBuilder();
                        debugStrBuilder.AppendLine("[ Print job ]\n");
                        foreach (byte[] bytes in printJob.GetData())
                        {
                            // Empty chunks and chunks whose first byte is one of the three listed
                            // values are skipped, so only the remaining chunks are decoded as
                            // ASCII for the debug toast.
                            if (bytes.Length == 0 || bytes[0] == 0x1B || bytes[0] == 0x1C || bytes[0] == 0x1D)
                            {
                                continue;
                            }
                            debugStrBuilder.Append(Encoding.ASCII.GetString(bytes));
                        }
                        activity.ShowToast(debugStrBuilder.ToString());
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(TAG, nameof(PrintIndividualResult), ex);
                    activity.ShowToast(_baseContext.GetString(Resource.String.msg_error_printing_individual_result) + " " + _baseContext.GetString(Resource.String.msg_error));
                    return;
                }
                string error = await PrintOrReturnErrorMessage(printJob);
                if (error != null)
                {
                    activity.ShowToast(error);
                }
            }

            /// <summary>
            /// Layout: event name and rule, competitor and card number, the double-height result
            /// line, one row per split, then the results link and QR code when results are
            /// published, and finally logo and footer. An entry without split times gets two blank
            /// lines after the result and returns early, with no footer.
            /// </summary>
            private static PrintJob CreateIndividualResultPrintJob(EntryRecord entryRecord)
            {
                var printJob = new PrintJob();

                // Event Name
                printJob.AddTextLine(EventRecord.Name);
                printJob.AddHorizontalLine();

                // Competitor and card number
                printJob.AddTextLine(entryRecord.FullName);
                printJob.AddTextLine(_baseContext.GetString(Resource.String.label_card_nr) + " " + entryRecord.CardNumber);
                printJob.AddLineFeed();

                // Result (status and run time)
                printJob.SetCharacterSize(PrintJob.CharacterSize.DoubleHeight);
                printJob.AddTextLine(string.Format(_baseContext.GetString(Resource.String.msg_result_p_is), EventManager.Results.GetResultString(entryRecord)));
                printJob.SetCharacterSize(PrintJob.CharacterSize.Default);
                printJob.AddLineFeed();

                // Split Times
                printJob.AddLineFeed();

                // Split times table
                bool isDecisecondsSetting = EventRecord.RaceData.TimeResolution != Entities.Event.TimeResolution.Seconds;
                if (entryRecord.ResultData.SplitTimes == null)
                {
                    printJob.AddLineFeed();
                    printJob.AddLineFeed();
                    return printJob;
                }
                printJob.SetAnchorPoints(new byte[] { 9 }); // Only one tab @ 9 character
                // Each row fills nine characters before the time columns. Without a control code,
                // the label is left-padded to 3, clipped to 8 and followed by a tab to the anchor;
                // with a code, it is 3 + space + 4 + space. The split time then takes 11
                // characters, and the total takes 11, or 10 when AppManager.UseDeciseconds is
                // false.
                foreach (SplitTime split in entryRecord.ResultData.SplitTimes)
                {
                    string splitNr = string.Empty, controlCode = string.Empty, timeDiff = string.Empty, timeTotal = string.Empty;
                    // Clear and check splits are never printed. Additional start or finish splits
                    // are also dropped, so only the start and finish used for the run time appear.
                    if (split.IsClearPunch || split.IsCheckPunch)
                    {
                        continue;
                    }
                    if (split.IsStartPunch)
                    {
                        if (split.Status == SplitTime.SplitTimeStatus.Additional)
                        {
                            continue;
                        }
                        // The start row prints the clock time itself, while the finish and control
                        // rows print spans measured from the previous split and from the start.
                        if (split.ClockTime != DateTime.MinValue)
                        {
                            splitNr = _baseContext.GetString(Resource.String.label_start);
                            timeTotal = TimeHelper.GetTimeString(split.ClockTime, isDecisecondsSetting);
                        }
                    }
                    else if (split.IsFinishPunch)
                    {
                        if (split.Status == SplitTime.SplitTimeStatus.Additional)
                        {
                            continue;
                        }
                        if (split.ClockTime != DateTime.MinValue)
                        {
                            splitNr = _baseContext.GetString(Resource.String.label_finish);
                            timeDiff = TimeHelper.GetTimeSpanString(split.DiffToPrevious, isDecisecondsSetting);
                            timeTotal = TimeHelper.GetTimeSpanString(split.DiffToStart, isDecisecondsSetting);
                        }
                    }
                    else
                    {
                        // A missing control prints the missing-punch text in the total column. An
                        // additional punch prints only its time since the start, and a matched
                        // punch prints both split and running time. An additional punch with
                        // neither a clock time nor a start difference leaves every time column
                        // empty.
                        splitNr = split.ControlNumber;
                        controlCode = split.ControlCode;
                        if (split.Status.Equals(SplitTime.SplitTimeStatus.Missing))
                        {
                            timeTotal = _baseContext.Resources.GetString(Resource.String.result_missing_punch);
                        }
                        else if (split.Status.Equals(SplitTime.SplitTimeStatus.Additional))
                        {
                            if (split.ClockTime != DateTime.MinValue || split.DiffToStart != TimeSpan.MinValue)
                            {
                                // Case: Additional punch and valid time
                                timeTotal = TimeHelper.GetTimeSpanString(split.DiffToStart, isDecisecondsSetting);
                            } 
                            // else: Case: additional punch but not evaluatable --> empty
                        }
                        else if (split.ClockTime != DateTime.MinValue || split.DiffToStart != TimeSpan.MinValue)
                        {
                            timeDiff = TimeHelper.GetTimeSpanString(split.DiffToPrevious, isDecisecondsSetting);
                            timeTotal = TimeHelper.GetTimeSpanString(split.DiffToStart, isDecisecondsSetting);
                        }
                    }
                    // Rows whose four fields all stayed empty, such as a start or finish without a
                    // clock time, are skipped instead of printing a blank line.
                    if ((splitNr + controlCode + timeDiff + timeTotal).Length == 0)
                    {
                        continue;
                    }
                    if (controlCode.Length == 0)
                    {
                        string paddedSplitNr = printJob.PadLeftText(splitNr, 3);
                        printJob.AddClippedText(paddedSplitNr, 8);
                        printJob.AddHorizontalTab();
                    }
                    else
                    {
                        printJob.AddClippedPaddedLeftText(splitNr, 3);
                        printJob.AddText(" ");
                        printJob.AddClippedPaddedLeftText(controlCode, 4);
                        printJob.AddText(" ");
                    }
                    printJob.AddClippedPaddedLeftText(timeDiff, 11);
                    if (AppManager.UseDeciseconds)
                    {
                        printJob.AddClippedPaddedLeftText(timeTotal, 11);
                    }
                    else
                    {
                        printJob.AddClippedPaddedLeftText(timeTotal, 10);
                    }
                    printJob.AddLineFeed();
                }

                // The link section appears only once the center reports published results. The URL
                // is printed underlined and then as a QR code; underline mode is reset in between
                // so the rest is not underlined.
                if (EventRecord.EventSettings.HasPublishedResults)
                { 
                    printJob.AddTextLine(_baseContext.GetString(Resource.String.msg_result_online_labled_result_link));
                    printJob.SetUnderlineMode(PrintJob.UnderlineMode.StrongUnderline);
                    printJob.AddTextLine(EventRecord.EventSettings.ResultsPublicUrl);
                    printJob.SetUnderlineMode(PrintJob.UnderlineMode.NoUnderline);
                    printJob.AddLineFeed();
                    printJob.AddQrCode(EventRecord.EventSettings.ResultsPublicUrl, PrintJob.QrCodeErrorCorrectionLevel.L, PrintJob.QrCodeScale.M);
                }

                // Footer
                printJob.AddSportidentLogo(_baseContext);
                printJob.AddSportidentAppFooter();
                printJob.AddLineFeed();
                printJob.AddLineFeed();
                printJob.AddLineFeed();
                return printJob;
            }

            /// <summary>
            /// Only builds the list item through Session.GenerateNormalItemFromCard with false as
            /// the second argument; nothing is sent to a printer.
            /// </summary>
            public static CardListNormalItem PrintCardData(CardDataRecord record)
            {
                return Session.GenerateNormalItemFromCard(record, false);
            }

            /// <summary>
            /// Runs the card-item printout on a new thread, so the semaphore wait and the Bluetooth
            /// work happen off the caller's thread.
            /// </summary>
            public static void StartNewPrintCardDataThread(ActivityBaseClass activity, CardListNormalItem item)
            {
                var thread = new Thread(() => PrintCardListNormalItem(activity, item));
                thread.Start();
            }

            /// <summary>
            /// Follows the same sequence as PrintOrReturnErrorMessage, but shows errors as toasts
            /// directly and success as a debug toast. Every early return in the outer try still
            /// passes the outer finally, which resets the printing state and releases
            /// PrinterSemaphore. The inner finally disconnects and runs only once a printer object
            /// exists. NotPrinting can therefore be raised twice for one job.
            /// </summary>
            private async static void PrintCardListNormalItem(ActivityBaseClass activity, CardListNormalItem item)
            {
                EventManager.PrintingChangedEventArgs.SetPrintingState(EventManager.PrintingChangedEventArgs.ChangeType.Printing);
                // Blocks this worker thread while another print job holds the semaphore; the
                // matching Release is in the outer finally.
                AppManager.PrinterSemaphore.Wait();
                try
                {
                    string address = AppManager.Settings.PrinterAddress;
                    if (string.IsNullOrEmpty(address))
                    {
                        activity.ShowToast(_baseContext.Resources.GetString(Resource.String.msg_error_no_printer_in_settings));
                        return;
                    }
                    if (!BluetoothPrinter.BluetoothAdapterIsEnabled)
                    {
                        activity.ShowToast(_baseContext.Resources.GetString(Resource.String.msg_error_printer_connection_failed) + " " + _baseContext.Resources.GetString(Resource.String.msg_error_no_bluetooth));
                        return;
                    }
                    try
                    {
                        // ??= looks the device up by address only when AppManager.Printer is still
                        // null, so a printer object is created once and then reused. A
                        // BluetoothException from the lookup ends the job with the
                        // connection-failed toast.
                        AppManager.Printer ??= BluetoothPrinter.GetBluetoothPrinterByAddress(address);
                    }
                    catch (BluetoothException)
                    {
                        activity.ShowToast(_baseContext.Resources.GetString(Resource.String.msg_error_printer_connection_failed));
                        return;
                    }
                    if (AppManager.Printer == null)
                    {
                        activity.ShowToast(_baseContext.Resources.GetString(Resource.String.msg_error_printer_connection_failed));
                        return;
                    }
                    try
                    {
                        Logger.LocalDebug(TAG, "PrintCardListNormalItem", "Connecting ...");
                        await AppManager.Printer.Connect();
                        Logger.LocalDebug(TAG, "PrintCardListNormalItem", "... done.");
                        if (!AppManager.Printer.IsConnected)
                        {
                            activity.ShowToast(_baseContext.Resources.GetString(Resource.String.msg_error_printing));
                            return;
                        }
                        // The job is built only after a successful connection. Each chunk is
                        // awaited in turn, so commands and text reach the printer in order.
                        PrintJob printJob = CreateCardListItemPrintJob(activity, item);
                        var data = printJob.GetData();
                        foreach (byte[] bytes in data)
                        {
                            await AppManager.Printer.Write(bytes);
                        }
                        activity.ShowDebugToast(_baseContext.Resources.GetString(Resource.String.msg_printout_sent_to_printer));
                    }
                    catch (BluetoothException ex)
                    {
                        Logger.Warn(TAG, nameof(PrintCardListNormalItem), ex);
                        activity.ShowToast(_baseContext.Resources.GetString(Resource.String.msg_error_printing) + " " + _baseContext.Resources.GetString(Resource.String.msg_error_connection_failure));
                    }
                    catch (PrinterNotSupportedException ex)
                    {
                        Logger.Warn(TAG, nameof(PrintCardListNormalItem), ex);
                        activity.ShowToast(_baseContext.Resources.GetString(Resource.String.msg_error_printing) + " " + _baseContext.Resources.GetString(Resource.String.msg_error_printer_not_supported));
                    }
                    catch (PrintingException)
                    {
                        activity.ShowToast(_baseContext.Resources.GetString(Resource.String.msg_error_printing) + " " + _baseContext.Resources.GetString(Resource.String.msg_error_umkown));
                    }
                    catch (SemaphoreFullException ex)
                    {
                        Logger.Error(TAG, nameof(PrintCardListNormalItem), ex);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(TAG, nameof(PrintCardListNormalItem), ex);
                        activity.ShowToast(_baseContext.Resources.GetString(Resource.String.msg_error_printing) + " " + _baseContext.Resources.GetString(Resource.String.msg_error));
                    }
                    finally
                    {
                        EventManager.PrintingChangedEventArgs.SetPrintingState(EventManager.PrintingChangedEventArgs.ChangeType.NotPrinting);
                        AppManager.Printer.Disconnect();
                        Logger.LocalDebug(TAG, "PrintCardListNormalItem", "Disconnected");
                    }
                }
                finally
                {
                    try
                    {
                        EventManager.PrintingChangedEventArgs.SetPrintingState(EventManager.PrintingChangedEventArgs.ChangeType.NotPrinting);
                        AppManager.PrinterSemaphore.Release();
                    }
                    catch (SemaphoreFullException ex)
                    {
                        Logger.Error(TAG, nameof(PrintCardListNormalItem), ex);
                    }
                }
            }

            /// <summary>
            /// Two layouts. An autosend item with one or two children becomes a single line built
            /// from its first child: name padded right to 14, number padded left to 4, time padded
            /// left to 12. Any other item gets a full receipt with name, card, double-height result
            /// and one row per child. PadLeft and PadRight never shorten text, so a long value
            /// pushes the later columns right.
            /// </summary>
            private static PrintJob CreateCardListItemPrintJob(ActivityBaseClass activity, CardListNormalItem item)
            {
                var printJob = new PrintJob();

                // Detect if this is an auto-send autosend item (pseudo receipt)
                bool isAutoSendItem = item.IsAutosendData && (item.Children.Count == 1 || item.Children.Count == 2);

                // Pseudo receipt
                if (isAutoSendItem)
                {
                    string name = item.Name.Replace('[', '(').Replace(']', ')');
                    string code = item.Children[0].Text1;
                    string no = item.Children[0].Text2;
                    string time = item.Children[0].Text3;
                    // "CN 31" becomes "31". The four codes CLR, CHK, STA and FIN replace the
                    // number, so those punches are labelled by their kind.
                    if (no.StartsWith("CN "))
                    {
                        no = no.Substring(3);
                    }
                    if (code == "CLR" || code == "CHK" || code == "STA" || code == "FIN")
                    {
                        no = code;
                    }
                    printJob.AddText(name.PadRight(14, ' '));
                    printJob.AddText(no.PadLeft(4, ' '));
                    printJob.AddText(time.PadLeft(12, ' '));
                    printJob.AddLineFeed();
                    return printJob;
                }

                // Id and time
                printJob.AddTextLine(item.Name);
                printJob.AddTextLine("SI-Card " + item.Subtitle);
                printJob.AddLineFeed();

                // Result data
                printJob.SetCharacterSize(PrintJob.CharacterSize.DoubleHeight);
                printJob.AddTextLine("Result: " + item.Time);
                printJob.SetCharacterSize(PrintJob.CharacterSize.Default);
                printJob.AddLineFeed();
                printJob.AddLineFeed();

                // Controls data
                foreach (CardListNormalItemExpand childItem in item.Children)
                {
                    // The four child texts fill the same columns as the individual-result
                    // printout: split number, control code, split time and total. A leading "CN "
                    // is stripped from the code, as in the single-line layout.
                    string splitNr = childItem.Text1;
                    string controlCode = childItem.Text2;
                    string timeDiff = childItem.Text3;
                    string timeTotal = childItem.Text4;
                    if (controlCode.StartsWith("CN "))
                    {
                        controlCode = controlCode.Substring(3);
                    }
                    printJob.AddText(splitNr.PadLeft(3, ' '));
                    printJob.AddText(" ");
                    printJob.AddText(controlCode.PadLeft(4, ' '));
                    printJob.AddText(" ");
                    printJob.AddText(timeDiff.PadLeft(11, ' '));
                    printJob.AddText("");
                    if (AppManager.UseDeciseconds)
                    {
                        printJob.AddText(timeTotal.PadLeft(11, ' '));
                    }
                    else
                    {
                        printJob.AddText(timeTotal.PadLeft(10, ' '));
                    }
                    printJob.AddLineFeed();
                }
                if (!isAutoSendItem)
                {
                    printJob.AddSportidentLogo(activity);
                    printJob.AddSportidentAppFooter();
                    printJob.AddLineFeed();
                }
                printJob.AddLineFeed();
                printJob.AddLineFeed();
                return printJob;
            }

            /// <summary>
            /// Builds the list job, turning any build error into a generic printing toast, and
            /// hands it to PrintOrReturnErrorMessage; a non-null return is shown as a toast.
            /// </summary>
            private async static void PrintResultList(ActivityBaseClass activity, ResultList resultList)
            {
                PrintJob printJob;
                try
                {
                    printJob = CreateResultListPrintJob(activity, resultList);
                }
                catch (Exception ex)
                {
                    Logger.Error(TAG, nameof(PrintResultList), ex);
                    activity.ShowToast(_baseContext.GetString(Resource.String.msg_error_printing) + " " + _baseContext.GetString(Resource.String.msg_error));
                    return;
                }
                string error = await PrintOrReturnErrorMessage(printJob);
                if (error != null)
                {
                    activity.ShowToast(error);
                }
            }

            /// <summary>
            /// Prints the event name, the class name in double height, and the course length, climb
            /// and control count. One line per result item follows, then a finishers-of-competitors
            /// footer. Anchors at 4 and 22 form three columns: position right-aligned in 3
            /// characters, name clipped to 17, and result right-aligned in 10.
            /// </summary>
            private static PrintJob CreateResultListPrintJob(Context context, ResultList resultList)
            {
                var printJob = new PrintJob();

                // Event Name
                printJob.AddTextLine(EventRecord.Name);
                printJob.AddHorizontalLine();

                // Class/Course name
                printJob.SetCharacterSize(PrintJob.CharacterSize.DoubleHeight);
                printJob.AddTextLine(resultList.ClassName);
                printJob.SetCharacterSize(PrintJob.CharacterSize.Default);
                string lengthAndClimbAndControls = GetLengthAndClimbAndControlsString(resultList.CourseLengthMeters,
                    resultList.CourseClimbMeters, resultList.CourseControlCodes.Length);
                if (lengthAndClimbAndControls.Length > 0)
                {
                    printJob.AddTextLine(lengthAndClimbAndControls);
                }
                printJob.AddLineFeed();
                printJob.AddLineFeed();

                printJob.SetAnchorPoints(new byte[] {4, 22});
                foreach (ResultListItem resultListItem in resultList.ResultListItems)
                {
                    // Only ranked items show a position such as "1." or "2."; every other item has
                    // Position 0 and prints an empty column.
                    string position = resultListItem.Position > 0 ? $"{resultListItem.Position}." : string.Empty;
                    string competitorName = resultListItem.EntryRecord.FullName;
                    string resultString = Results.GetResultString(resultListItem.EntryRecord);
                    printJob.AddClippedPaddedLeftText(position, 3);
                    printJob.AddHorizontalTab();
                    printJob.AddClippedText(competitorName, 17);
                    printJob.AddHorizontalTab();
                    printJob.AddClippedPaddedLeftText(resultString, 10);
                    printJob.AddLineFeed();
                }

                // List footer
                printJob.AddTextLine(GetFinishersAndCompetitorsString(resultList.FinishersCount, resultList.CompetitorsCount));
                printJob.AddLineFeed();
                printJob.AddSportidentLogo(_baseContext);
                printJob.AddSportidentAppFooter();
                printJob.AddLineFeed();
                printJob.AddLineFeed();
                return printJob;
            }

            /// <summary>
            /// Prints the event name, a QR code of the given content and the content as text, on a
            /// worker thread through the same semaphore-guarded send path as the other print jobs.
            /// </summary>
            public static void StartPrintQrCode(ActivityBaseClass activity, string content)
            {
                var thread = new Thread(() => PrintQrCode(activity, content));
                thread.Start();
            }

            private async static void PrintQrCode(ActivityBaseClass activity, string content)
            {
                PrintJob printJob;
                try
                {
                    printJob = new PrintJob();
                    printJob.AddTextLine(EventRecord.Name);
                    printJob.AddLineFeed();
                    printJob.AddQrCode(content, PrintJob.QrCodeErrorCorrectionLevel.L, PrintJob.QrCodeScale.L);
                    printJob.AddText(content);
                    printJob.AddLineFeed();
                    printJob.AddLineFeed();
                    printJob.AddLineFeed();
                    printJob.AddSportidentLogo(_baseContext);
                    printJob.AddSportidentAppFooter();
                    printJob.AddLineFeed();
                    printJob.AddLineFeed();
                }
                catch (Exception ex)
                {
                    Logger.Error(TAG, nameof(PrintQrCode), ex);
                    activity.ShowToast(_baseContext.GetString(Resource.String.msg_error_printing) + " " + _baseContext.GetString(Resource.String.msg_error));
                    return;
                }
                string error = await PrintOrReturnErrorMessage(printJob);
                if (error != null)
                {
                    activity.ShowToast(error);
                }
            }

            /// <summary>
            /// Shared send path. It marks printing as started, waits on PrinterSemaphore, checks
            /// the configured address and the Bluetooth adapter, gets or reuses AppManager.Printer,
            /// connects and writes each chunk. It returns null on success or a localized error text
            /// otherwise. A return inside the inner try still runs the inner finally (state reset
            /// and disconnect) before the outer finally, which releases the semaphore once for
            /// every path that passed Wait.
            /// </summary>
            private async static Task<string> PrintOrReturnErrorMessage(PrintJob printJob)
            {
                EventManager.PrintingChangedEventArgs.SetPrintingState(EventManager.PrintingChangedEventArgs.ChangeType.Printing);
                AppManager.PrinterSemaphore.Wait();
                try
                {
                    string address = AppManager.Settings.PrinterAddress;
                    if (string.IsNullOrEmpty(address))
                    {
                        return _baseContext.GetString(Resource.String.msg_error_no_printer_in_settings);
                    }
                    if (!BluetoothPrinter.BluetoothAdapterIsEnabled)
                    {
                        return _baseContext.GetString(Resource.String.msg_error_printer_connection_failed) + " " + _baseContext.GetString(Resource.String.msg_error_no_bluetooth);
                    }
                    try
                    {
                        // Same create-once rule as in PrintCardListNormalItem: a cached printer is
                        // reused, and a lookup failure returns the connection-failed text.
                        AppManager.Printer ??= BluetoothPrinter.GetBluetoothPrinterByAddress(address);
                    }
                    catch (BluetoothException)
                    {
                        return _baseContext.GetString(Resource.String.msg_error_printer_connection_failed);
                    }
                    if (AppManager.Printer == null)
                    {
                        return _baseContext.GetString(Resource.String.msg_error_printer_connection_failed);
                    }
                    try
                    {
                        // Connect is awaited and IsConnected checked afterwards. A connect that
                        // completes without a connection returns the plain printing-error text
                        // instead of throwing.
                        await AppManager.Printer.Connect();
                        if (!AppManager.Printer.IsConnected)
                        {
                            return _baseContext.GetString(Resource.String.msg_error_printing);
                        }
                        var data = printJob.GetData();
                        foreach (byte[] bytes in data)
                        {
                            await AppManager.Printer.Write(bytes);
                        }
                        return null;
                    }
                    catch (BluetoothException ex)
                    {
                        Logger.Warn(TAG, nameof(PrintOrReturnErrorMessage), ex);
                        return _baseContext.GetString(Resource.String.msg_error_printing) + " " + _baseContext.GetString(Resource.String.msg_error_connection_failure);
                    }
                    catch (PrinterNotSupportedException ex)
                    {
                        Logger.Warn(TAG, nameof(PrintOrReturnErrorMessage), ex);
                        return _baseContext.GetString(Resource.String.msg_error_printing) + " " + _baseContext.GetString(Resource.String.msg_error_printer_not_supported);
                    }
                    catch (PrintingException)
                    {
                        return _baseContext.GetString(Resource.String.msg_error_printing) + " " + _baseContext.GetString(Resource.String.msg_error_umkown);
                    }
                    catch (SemaphoreFullException ex)
                    {
                        // SemaphoreFullException maps to the printer-not-available text; any other
                        // unexpected exception is logged as an error and returns the generic
                        // message.
                        Logger.Error(TAG, nameof(PrintOrReturnErrorMessage), ex);
                        return _baseContext.GetString(Resource.String.msg_error_printer_not_available);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(TAG, nameof(PrintOrReturnErrorMessage), ex);
                        return _baseContext.GetString(Resource.String.msg_error_printing) + " " + _baseContext.GetString(Resource.String.msg_error);
                    }
                    finally
                    {
                        EventManager.PrintingChangedEventArgs.SetPrintingState(EventManager.PrintingChangedEventArgs.ChangeType.NotPrinting);
                        AppManager.Printer.Disconnect();
                    }
                }
                finally
                {
                    try
                    {
                        EventManager.PrintingChangedEventArgs.SetPrintingState(EventManager.PrintingChangedEventArgs.ChangeType.NotPrinting);
                        AppManager.PrinterSemaphore.Release();
                    }
                    catch (SemaphoreFullException ex)
                    {
                        Logger.Error(TAG, nameof(PrintOrReturnErrorMessage), ex);
                    }
                }
            }
        }

        /// <summary>
        /// Builds one ResultList per class from the entry records and keeps event-wide counters as
        /// the sum over all lists. It raises ResultListChanged for inserts, updates and removals,
        /// each with a UTC tick timestamp. When the event publishes results, it uploads them after
        /// a delay of UPLOAD_DELAY_MS that restarts with every change.
        /// </summary>
        public static class Results
        {
            /// <summary>
            /// Handlers can set WasHandled to mark that they consumed the change. Timestamp holds
            /// the value of Results.Timestamp when the event was raised, so receivers can order
            /// changes.
            /// </summary>
            public class ResultListChangedEventArgs : EventArgs
            {
                public enum ChangeType
                {
                    Inserted = 0,
                    Updated = 1,
                    Removed = 2
                }

                public ResultListChangedEventArgs(ChangeType type, ResultList resultList, long timestamp)
                {
                    Type = type;
                    ResultList = resultList;
                    Timestamp = timestamp;
                }

                public ChangeType Type { get; private set; }

                public bool WasHandled { get; set; } = false;

                public ResultList ResultList { get; private set; }

                public long Timestamp { get; private set; }
            }

            /// <summary>
            /// Keyed by class id. UpdateResultLists rebuilds it completely; UpdateResultList and
            /// RemoveResultList change one class at a time.
            /// </summary>
            public static Dictionary<Guid, ResultList> ResultLists { get; }= new Dictionary<Guid, ResultList>();

            /// <summary>
            /// These event-wide totals are recomputed by UpdateCounts as sums over ResultLists, so
            /// they reflect the last rebuild rather than the database.
            /// </summary>
            public static int EntriesCount { get; private set; } = 0;

            public static int CompetitorsCount { get; private set; } = 0;

            public static int StartersCount { get; private set; } = 0;

            public static int FinishersCount { get; private set; } = 0;

            public static event EventHandler<ResultListChangedEventArgs> ResultListChanged;

            /// <summary>
            /// UTC ticks of the most recently raised ResultListChanged.
            /// </summary>
            public static long Timestamp { get; private set; }

            // To avoid sending results too often
            private static System.Timers.Timer _resultsUploadTimer = new System.Timers.Timer(UPLOAD_DELAY_MS) { };
            /// <summary>
            /// The interval of the results upload timer above.
            /// </summary>
            private const int UPLOAD_DELAY_MS = 3000;

            /// <summary>
            /// Wires the upload timer's handler once per process. The timer's initializer can use
            /// UPLOAD_DELAY_MS even though it is declared later, because a const is a compile-time
            /// value and not initialized in field order.
            /// </summary>
            static Results()
            {
                _resultsUploadTimer.Elapsed += _resultsUploadTimer_Elapsed;
            }

            /// <summary>
            /// Full rebuild in three passes under the lock. First it raises Removed for lists whose
            /// class no longer exists. Then it remembers class ids that had no list yet. Finally it
            /// clears and rebuilds every class, raising Inserted for the remembered ids and Updated
            /// for the rest. Returns early when no event record is available.
            /// </summary>
            public static void UpdateResultLists()
            {
                if (EventRecord == null)
                {
                    return; // Prevent null references when deleting an event
                }
                lock (_eventDataLock)
                {
                    // Remove obsolete classes
                    foreach (ResultList resultList in ResultLists.Values)
                    {
                        if (!EventRecord.ClassCourseData.Classes.ContainsKey(resultList.ClassId))
                        {
                            var type = ResultListChangedEventArgs.ChangeType.Removed;
                            OnResultListChanged(type, resultList);
                        }
                    }

                    // Collect classes without a result list yet
                    var insertedClassResultLists = new List<Guid>();
                    foreach (Class cls in EventRecord.ClassCourseData.Classes.Values)
                    {
                        if (!ResultLists.ContainsKey(cls.Id))
                        {
                            insertedClassResultLists.Add(cls.Id);
                        }
                    }

                    // Update results
                    ResultLists.Clear();
                    foreach (Class cls in EventRecord.ClassCourseData.Classes.Values)
                    {
                        UpdateResultListWithoutInvokingOnChangedEvent(cls);
                        // A class that the rebuild skipped because its course or first section is
                        // missing has no entry after Clear, so no event is raised for it.
                        if (!ResultLists.ContainsKey(cls.Id))
                        {
                            continue;
                        }
                        if (insertedClassResultLists.Contains(cls.Id))
                        {
                            var type = ResultListChangedEventArgs.ChangeType.Inserted;
                            OnResultListChanged(type, ResultLists[cls.Id]);
                        }
                        else
                        {
                            var type = ResultListChangedEventArgs.ChangeType.Updated;
                            OnResultListChanged(type, ResultLists[cls.Id]);
                        }
                    }
                }
            }

            /// <summary>
            /// Removes one class's list and recomputes the totals, then raises Removed and
            /// schedules an upload. The list object is captured before the lock so handlers still
            /// receive it. Removed is raised and the upload scheduled even when the recheck inside
            /// the lock finds the key already gone.
            /// </summary>
            public static void RemoveResultList(Guid classId)
            {
                if (!ResultLists.ContainsKey(classId))
                {
                    return;
                }
                ResultList removedResultList = ResultLists[classId];
                lock (_eventDataLock)
                {
                    // Refind it because the user could already have removed it after the result list change events
                    if (ResultLists.ContainsKey(classId))
                    {
                        ResultLists.Remove(classId);
                        UpdateCounts();
                    }
                }
                var type = ResultListChangedEventArgs.ChangeType.Removed;
                OnResultListChanged(type, removedResultList);
                PublishResultsIfRequired();
            }

            /// <summary>
            /// Rebuilds one class's list. The change type is chosen before the rebuild: Inserted
            /// when no list existed yet, Updated otherwise. Unknown class ids, and classes whose
            /// course data is missing, raise nothing. Totals are recomputed afterwards.
            /// </summary>
            public static void UpdateResultList(Guid classId)
            {
                if (!EventRecord.ClassCourseData.Classes.TryGetValue(classId, out Class cls))
                {
                    return;
                }
                var type = ResultListChangedEventArgs.ChangeType.Updated;
                if (!ResultLists.ContainsKey(cls.Id))
                {
                    type = ResultListChangedEventArgs.ChangeType.Inserted;
                }
                UpdateResultListWithoutInvokingOnChangedEvent(cls);
                if (!ResultLists.ContainsKey(cls.Id))
                {
                    return;
                }
                OnResultListChanged(type, ResultLists[cls.Id]);
                UpdateCounts();
            }

            /// <summary>
            /// Under the lock, this finds the class's course and the first section of its default
            /// variant, collects the result items and stores a new ResultList for the class. The
            /// unassigned class needs no course and gets length 0, climb 0 and no control codes.
            /// The code array is cloned, so changing the section's array in place does not alter
            /// the list. The upload is scheduled outside the lock.
            /// </summary>
            private static void UpdateResultListWithoutInvokingOnChangedEvent(Class resultClass)
            {
                lock (_eventDataLock)
                {
                    Course course = null;
                    CourseSection section = null;
                    if (resultClass.Id != Class.UNASSIGNED_CLASS_ID)
                    {
                        if (!EventRecord.ClassCourseData.Courses.TryGetValue(resultClass.CourseId, out course) ||
                            !EventRecord.ClassCourseData.CourseSections.TryGetValue(course.DefaultCourseVariant.SectionIds[0], out section))
                        {
                            return;
                        }
                    }
                    ResultListItem[] resultListItems = GetResultListItems(resultClass, out int entriesCount, out int competitorsCount,
                        out int startersCount, out int finishersCount);
                    ResultLists[resultClass.Id] = new ResultList()
                    {
                        ClassId = resultClass.Id,
                        ClassIdNumber = resultClass.ClassIdNumber,
                        ClassName = resultClass.Name,
                        CourseLengthMeters = course != null ? section.LengthMeters : 0,
                        CourseClimbMeters = course != null ? section.ClimbMeters : 0,
                        CourseControlCodes = course != null ? (string[])section.ControlCodes.Clone() : new string[0],
                        EntriesCount = entriesCount,
                        CompetitorsCount = competitorsCount,
                        StartersCount = startersCount,
                        FinishersCount = finishersCount,
                        ResultListItems = resultListItems
                    };
                    UpdateCounts();
                }
                PublishResultsIfRequired();
            }

            private static void OnResultListChanged(ResultListChangedEventArgs.ChangeType type, ResultList resultList)
            {
                Timestamp = DateTime.UtcNow.Ticks;
                var e = new ResultListChangedEventArgs(type, resultList, Timestamp);
                ResultListChanged?.Invoke(null, e);
            }

            /// <summary>
            /// Resets all four totals to zero and sums them over every list; lists with 10 and 5
            /// competitors give CompetitorsCount 15.
            /// </summary>
            private static void UpdateCounts()
            {
                EntriesCount = 0;
                CompetitorsCount = 0;
                StartersCount = 0;
                FinishersCount = 0;
                foreach (KeyValuePair<Guid, ResultList> keyValuePair in ResultLists)
                {
                    EntriesCount += keyValuePair.Value.EntriesCount;
                    CompetitorsCount += keyValuePair.Value.CompetitorsCount;
                    StartersCount += keyValuePair.Value.StartersCount;
                    FinishersCount += keyValuePair.Value.FinishersCount;
                }
            }

            /// <summary>
            /// entriesCount counts every entry of the class. Auto, Inactive and DidNotStart count
            /// as competitors only, Active also adds a starter, and each completed status (OK
            /// through Finished, DidNotFinish and Disqualified included) adds a competitor, a
            /// starter and a finisher. DidNotStart and unnamed statuses are not listed. Example:
            /// Auto, Active, OK and DidNotStart give entries 4, competitors 4, starters 2,
            /// finishers 1 and three listed items.
            /// </summary>
            private static ResultListItem[] GetResultListItems(Class resultClass, out int entriesCount, out int competitorsCount,
                out int startersCount, out int finishersCount)
            {
                entriesCount = 0;
                competitorsCount = 0;
                startersCount = 0;
                finishersCount = 0;
                List<EntryRecord> entryRecords = EventDatabase.GetEntryRecordsByClassId(EventId, resultClass.Id);
                if (entryRecords == null)
                {
                    return new ResultListItem[0];
                }
                entriesCount = entryRecords.Count;

                // Count entries and collect the ones shown in the result list
                var listedEntryRecords = new List<EntryRecord>();
                foreach (EntryRecord entryRecord in entryRecords)
                {
                    ResultStatus status = entryRecord.ResultStatus;
                    if (status == ResultStatus.Auto || status == ResultStatus.Inactive || status == ResultStatus.DidNotStart)
                    {
                        competitorsCount++;
                        if (status != ResultStatus.DidNotStart)
                        {
                            listedEntryRecords.Add(entryRecord);
                        }
                    }
                    else if (status == ResultStatus.Active)
                    {
                        competitorsCount++;
                        startersCount++;
                        listedEntryRecords.Add(entryRecord);
                    }
                    else if (status == ResultStatus.OK || status == ResultStatus.Overtime ||
                        status == ResultStatus.MissingPunch || status == ResultStatus.DidNotFinish ||
                        status == ResultStatus.Disqualified || status == ResultStatus.SportingWithdrawal ||
                        status == ResultStatus.NotCompeting || status == ResultStatus.Finished)
                    {
                        competitorsCount++;
                        startersCount++;
                        finishersCount++;
                        listedEntryRecords.Add(entryRecord);
                    }
                }
                if (resultClass.Id == Class.UNASSIGNED_CLASS_ID)
                {
                    return GetResultListItemsForUnassignedClass(listedEntryRecords);
                }
                return GetResultListItemsForRaceFormIndividual(listedEntryRecords);
            }

            /// <summary>
            /// Unassigned entries are not ranked: they are sorted by first name, with null names
            /// first, and each gets Position 0.
            /// </summary>
            private static ResultListItem[] GetResultListItemsForUnassignedClass(List<EntryRecord> entryRecords)
            {
                var resultListItems = new List<ResultListItem>();
                entryRecords.Sort(CompareCompetitorResultsByFirstName);
                foreach (EntryRecord entryRecord in entryRecords)
                {
                    var resultListItem = new ResultListItem() { EntryRecord = entryRecord, Position = 0 };
                    resultListItems.Add(resultListItem);
                }
                return resultListItems.ToArray();
            }

            /// <summary>
            /// Sorts by status group and run time, then ranks with ties. Equal OK run times share a
            /// position, and the next different time skips ahead. Example: 30:00, 30:00, 31:00 give
            /// 1, 1, 3, because sameRunTimeCount reaches 2 on the tie and is added when 31:00
            /// arrives. Entries with any other status get Position 0 and, thanks to the sort, come
            /// after the OK ones.
            /// </summary>
            private static ResultListItem[] GetResultListItemsForRaceFormIndividual(List<EntryRecord> entryRecords)
            {
                var resultListItems = new List<ResultListItem>();
                entryRecords.Sort(CompareCompetitorResultsByRunTime);
                int position = 0;
                int sameRunTimeCount = 1;
                // Starting at MaxValue makes the first OK entry open a new position, 0 + 1 = 1.
                TimeSpan previousRunTime = TimeSpan.MaxValue;
                foreach (EntryRecord entryRecord in entryRecords)
                {
                    var resultListItem = new ResultListItem() { EntryRecord = entryRecord };
                    if (entryRecord.ResultStatus == ResultStatus.OK)
                    {
                        TimeSpan runTime = entryRecord.ResultData.RunTime;
                        if (runTime == previousRunTime)
                        {
                            // Same time: same position
                            sameRunTimeCount++;
                        }
                        else
                        {
                            position += sameRunTimeCount;
                            sameRunTimeCount = 1;
                        }
                        resultListItem.Position = position;
                        previousRunTime = runTime;
                    }
                    else
                    {
                        resultListItem.Position = 0;
                    }
                    resultListItems.Add(resultListItem);
                }
                return resultListItems.ToArray();
            }

            /// <summary>
            /// Nulls sort first. Equal statuses compare by run time only when both are OK;
            /// otherwise they are equal. For different statuses, the first entry of the fixed order
            /// below that either side has decides: OK, Overtime, MissingPunch, DidNotFinish,
            /// Disqualified, SportingWithdrawal, NotCompeting. Statuses outside that list, such as
            /// Finished or Active, sort after every listed one and equal to each other.
            /// </summary>
            private static int CompareCompetitorResultsByRunTime(EntryRecord r1, EntryRecord r2)
            {
                if (r1 == null)
                {
                    return r2 != null ? -1 : 0;
                }
                if (r2 == null)
                {
                    return 1;
                }
                if (r1.ResultStatus == r2.ResultStatus)
                {
                    if (r1.ResultStatus == ResultStatus.OK)
                    {
                        return r1.ResultData.RunTime.CompareTo(r2.ResultData.RunTime);
                    }
                    return 0;
                }

                // Order of the status groups
                ResultStatus[] statusOrder =
                {
                    ResultStatus.OK,
                    ResultStatus.Overtime,
                    ResultStatus.MissingPunch,
                    ResultStatus.DidNotFinish,
                    ResultStatus.Disqualified,
                    ResultStatus.SportingWithdrawal,
                    ResultStatus.NotCompeting
                };
                foreach (ResultStatus status in statusOrder)
                {
                    if (r1.ResultStatus == status)
                    {
                        return -1;
                    }
                    if (r2.ResultStatus == status)
                    {
                        return 1;
                    }
                }
                return 0;
            }

            /// <summary>
            /// Null records and null first names sort first; other names compare with
            /// string.CompareTo, which uses the current culture.
            /// </summary>
            private static int CompareCompetitorResultsByFirstName(EntryRecord r1, EntryRecord r2)
            {
                if (r1 == null || r1.FirstName == null)
                {
                    return r2 != null && r2.FirstName != null ? -1 : 0;
                }
                if (r2 == null || r2.FirstName == null)
                {
                    return 1;
                }
                return r1.FirstName.CompareTo(r2.FirstName);
            }
            
            /// <summary>
            /// Text for the result column. Auto and Inactive give empty text. OK shows the run
            /// time, and Finished, which evaluation gives when there is no usable course, shows the
            /// same time in parentheses. A run time of TimeSpan.MaxValue, which evaluation uses for
            /// "no finish", shows the finished text instead. TimeHelper gets the deciseconds flag
            /// whenever the event resolution is not Seconds.
            /// </summary>
            public static string GetResultString(EntryRecord entryRecord)
            {
                bool isDecisecondsSetting = EventRecord.RaceData.TimeResolution != Entities.Event.TimeResolution.Seconds;
                switch (entryRecord.ResultStatus)
                {
                    case ResultStatus.Auto:
                    case ResultStatus.Inactive:
                        return string.Empty;
                    case ResultStatus.Active:
                        return _baseContext.Resources.GetString(Resource.String.result_active);
                    case ResultStatus.OK:
                    case ResultStatus.Finished:
                        TimeSpan runTime = entryRecord.ResultData.RunTime;
                        if (runTime == TimeSpan.MaxValue)
                        {
                            return _baseContext.Resources.GetString(Resource.String.result_finished);
                        }
                        string timeStr = TimeHelper.GetTimeSpanString(runTime, isDecisecondsSetting);
                        if (entryRecord.ResultStatus != ResultStatus.OK)
                        {
                            timeStr = "(" + timeStr + ")";
                        }
                        return timeStr;
                    case ResultStatus.DidNotStart:
                        return _baseContext.Resources.GetString(Resource.String.result_didnotstart);
                    case ResultStatus.DidNotFinish:
                        return _baseContext.Resources.GetString(Resource.String.result_didnotfinish);
                    case ResultStatus.MissingPunch:
                        return _baseContext.Resources.GetString(Resource.String.result_missing_punch);
                    case ResultStatus.Disqualified:
                        return _baseContext.Resources.GetString(Resource.String.result_disqualified);
                    case ResultStatus.Overtime:
                        return _baseContext.Resources.GetString(Resource.String.result_overtime);
                    case ResultStatus.NotCompeting:
                        return _baseContext.Resources.GetString(Resource.String.result_not_competing);
                    case ResultStatus.SportingWithdrawal:
                        return _baseContext.Resources.GetString(Resource.String.result_sportin_withdrawal);
                    default:
                        return string.Empty;
                }
            }

            /// <summary>
            /// Uploads only for a signed-in user with upload permission, which is re-fetched once
            /// when missing. Any exception while building or posting is logged and gives false. A
            /// valid latest revision saves the upload state as UpToDate. When that revision is also
            /// the published one, a missing public URL is taken from the center event. The latest
            /// revision, or -1 if absent, is saved with the settings. activity may be null, and
            /// then no toast appears.
            /// </summary>
            public static bool TryToUploadResults(ActivityBaseClass activity)
            {
                if (!SportidentCenter.CurrentUser.SignedIn)
                {
                    return false;
                }
                if (!SportidentCenter.CurrentUser.MayUploadResults)
                {
                    SportidentCenter.RetrieveUserInformation();
                    if (!SportidentCenter.CurrentUser.MayUploadResults)
                    {
                        return false;
                    }
                }
                PublicationStatusGetResponse responseInfo;
                try
                {
                    var results = GetResultsForPublishing();
                    responseInfo = SportidentCenter.Event.PostResults(EventRecord, results);
                }
                catch (Exception ex)
                {
                    Logger.Error(TAG, nameof(TryToUploadResults), ex);
                    return false;
                }
                if (responseInfo?.latest != null && responseInfo.latest.isValid)
                {
                    // Save successfully uploaded results revision
                    EventRecord.ResultsUploadState = EventRecord.UploadState.UpToDate;
                    EventDatabase.UpdateEventRecord(EventRecord, EventDatabase.EventRecordUpdateType.ResultsUploadState);

                    // Get latest newly published results public url
                    if (responseInfo.published != null && responseInfo.published.isValid && 
                        responseInfo.published.revision == responseInfo.latest.revision)
                    {
                        // The event is fetched only when no URL is stored yet. The settings copied
                        // from the response are written by the EventSettings update further down.
                        if (EventRecord.EventSettings.ResultsPublicUrl == null)
                        {
                            EventGetResponseInfo response = SportidentCenter.Event.GetEvent(EventRecord.EventSettings.CenterEventId);
                            if (response != null)
                            {
                                EventManager.UpdateEventSettingsWithDataFromCenter(EventRecord, response);
                            }
                        }
                        Logger.Info(TAG, nameof(TryToUploadResults), "Successfully published results.");
                        activity?.ShowToast(activity.Resources.GetString(Resource.String.msg_result_upload_successfull));
                    }
                    else
                    {
                        Logger.Info(TAG, nameof(TryToUploadResults), "Successfully uploaded results.");
                        activity?.ShowToast(activity.Resources.GetString(Resource.String.msg_result_upload_successfull_not_public));
                    }

                    // Save the revision in the event settings
                    EventRecord.EventSettings.ResultsRevision = responseInfo.latest.revision ?? -1; // to prevent too many error cases if center crashes
                    EventDatabase.UpdateEventRecord(EventRecord, EventDatabase.EventRecordUpdateType.EventSettings);
                    return true;
                }
                Logger.Info(TAG, nameof(TryToUploadResults), "Failed to upload results.");
                activity?.ShowToast(activity.Resources.GetString(Resource.String.msg_result_upload_failed));
                return false;
            }

            /// <summary>
            /// Converts the current ResultLists into the upload payload through OnlineResults.
            /// </summary>
            private static center.Results GetResultsForPublishing()
            {
                var onlineResults = new OnlineResults(EventRecord, ResultLists);
                return onlineResults.GetResults();
            }

            // If there was a down time of the data center, sending results can raise too many requests. So we delay the send - and that's enough
            private static void PublishResultsIfRequired()
            {
                if (!EventRecord.EventSettings.PublishResults)
                {
                    return;
                }
                // Stop followed by Start restarts the full UPLOAD_DELAY_MS wait, so changes at 0
                // s, 1 s and 2 s lead to a single upload at about 5 s.
                _resultsUploadTimer.Stop();
                _resultsUploadTimer.Start();
            }

            /// <summary>
            /// System.Timers.Timer repeats by default, so the handler stops it first. Elapsed runs
            /// on a thread-pool thread. The upload then gets its own thread, and it is skipped when
            /// no event is loaded or the SyncResults setting is off.
            /// </summary>
            private static void _resultsUploadTimer_Elapsed(object sender, ElapsedEventArgs e)
            {
                _resultsUploadTimer.Stop();
                if (EventRecord == null || !AppManager.Settings.SyncResults)
                {
                    return;
                }
                var thread = new Thread(() => TryToUploadResults());
                thread.Start();
            }

            /// <summary>
            /// Variant without an activity, used by the timer. Any exception is logged as a warning
            /// instead of escaping the upload thread.
            /// </summary>
            public static void TryToUploadResults()
            {
                try
                {
                    TryToUploadResults(null);
                }
                catch (Exception ex)
                {
                    Logger.Warn(TAG, nameof(TryToUploadResults), ex);
                }
            }
        }

        /// <summary>
        /// Turns an entry's card data, time overrides and assigned course into split times, a
        /// result status and a run time. CalculateSplitTimesAndGetResult does the matching, and
        /// EvaluateIndividualResult copies the outcome into the entry record, which the caller
        /// saves.
        /// </summary>
        public static class Evaluation
        {
            /// <summary>
            /// Class and course may be null; evaluation still produces clear, check, start, finish
            /// and additional splits. The Inactive and DidNotStart overrides, and an Auto entry
            /// with no card data and no finish, get run time MaxValue and no split times. The
            /// reference date is stored only when raw card data and split times exist; the
            /// evaluation reads it back later to date card punches the same way.
            /// </summary>
            public static void EvaluateIndividualResult(EntryRecord entryRecord)
            {
                Class cls = GetClass(entryRecord.ClassId);
                Course course = cls == null ? null : GetCourse(cls.CourseId);
                EvaluationResultData evaluationResultData = CalculateSplitTimesAndGetResult(entryRecord.ResultData, cls, course);

                entryRecord.ReadoutTime = TimeHelper.GetUnixTimeFromDateTime(evaluationResultData.ReadoutTime);
                entryRecord.ResultStatus = GetResultStatus(evaluationResultData, entryRecord.ResultData.ResultStatusOverride);
                entryRecord.ResultData.RunTime = GetRunTime(evaluationResultData);
                entryRecord.ResultData.SplitTimes = evaluationResultData.SplitTimes;
                entryRecord.ResultData.SplitTimesEvaluationStatus = evaluationResultData.EvaluationStatus;
                if (entryRecord.ResultData.ResultStatusOverride == ResultStatus.Inactive ||
                    entryRecord.ResultData.ResultStatusOverride == ResultStatus.DidNotStart)
                {
                    entryRecord.ResultData.RunTime = TimeSpan.MaxValue;
                    entryRecord.ResultData.SplitTimes = null;
                }
                else if (evaluationResultData.EvaluationStatus == CompetitorResultData.EvaluationStatus.NoCardData &&
                    evaluationResultData.Finish == null &&
                    entryRecord.ResultData.ResultStatusOverride == ResultStatus.Auto)
                {
                    // DNS: max time, no split times
                    entryRecord.ResultData.RunTime = TimeSpan.MaxValue;
                    entryRecord.ResultData.SplitTimes = null;
                }
                // Save reference date time for later clock time updates
                // E.g. if the device clock is changed retrospectively, we can update clock times to fix 12/24-hour errors
                if (entryRecord.ResultData.HasRawCardData && entryRecord.ResultData.SplitTimes != null)
                {
                    entryRecord.ResultData.SplitTimesEvaluationReferenceDateTime = evaluationResultData.ReferenceDateTime;
                }
            }

            /// <summary>
            /// Decides in this order. A manual override other than Auto always wins. Without a
            /// finish, the result is Auto when there is no card data and DidNotFinish otherwise. A
            /// finish without a usable course gives Finished. A missing start or any missing
            /// control gives MissingPunch, and everything else is OK. Example: finish present,
            /// course valid, one control missing gives MissingPunch.
            /// </summary>
            private static ResultStatus GetResultStatus(EvaluationResultData evaluationResultData, ResultStatus resultStatusOverride)
            {
                if (resultStatusOverride != ResultStatus.Auto)
                {
                    return resultStatusOverride;
                }
                if (evaluationResultData.Finish == null)
                {
                    if (evaluationResultData.EvaluationStatus == CompetitorResultData.EvaluationStatus.NoCardData)
                    {
                        return ResultStatus.Auto;
                    }
                    else 
                    {
                        return ResultStatus.DidNotFinish;
                    }
                }
                if (evaluationResultData.EvaluationStatus == CompetitorResultData.EvaluationStatus.NoCourseData)
                {
                    return ResultStatus.Finished;
                }
                if (evaluationResultData.Start == null || evaluationResultData.MissingControlsCount > 0)
                {
                    return ResultStatus.MissingPunch;
                }
                return ResultStatus.OK;
            }

            /// <summary>
            /// DiffToStart stays MinValue when no start split existed, so a missing finish and a
            /// finish without a start both give MaxValue, which GetResultString shows as the
            /// finished text.
            /// </summary>
            private static TimeSpan GetRunTime(EvaluationResultData evaluationResultData)
            {
                if (evaluationResultData.Finish == null)
                {
                    return TimeSpan.MaxValue;
                }
                TimeSpan runTime = evaluationResultData.Finish.DiffToStart;
                if (!runTime.Equals(TimeSpan.MinValue))
                {
                    return runTime;
                }
                return TimeSpan.MaxValue;
            }

            /// <summary>
            /// Returns only the split times; the passed result data is not changed.
            /// </summary>
            public static SplitTime[] CalculateAndGetSplitTimes(CompetitorResultData resultData, Class cls, Course course)
            {
                EvaluationResultData evaluationResultData = CalculateSplitTimesAndGetResult(resultData, cls, course);
                return evaluationResultData.SplitTimes;
            }

            /// <summary>
            /// Builds the split list in output order: clear, check, start candidates, course
            /// controls with additional punches in between, trailing additional punches, finish. A
            /// card override replaces the raw card data. Controls are matched only when the class
            /// and course use default evaluation and the first default section is found; otherwise
            /// every control punch is listed as additional. The status is NoCardData only when no
            /// card was found and start or finish is missing.
            /// </summary>
            private static EvaluationResultData CalculateSplitTimesAndGetResult(CompetitorResultData resultData, Class cls, Course course)
            {
                var evaluationResultData = new EvaluationResultData();

                SportidentCard card = GetCardData(resultData);

                // 1. Parse data source
                // Start and end punches existence
                bool hasValidCardData = true;
                // Card5, SIAC and SIFC are flagged here; the flag is passed on as has12HoursFormat
                // and turns on the AM/PM correction in CreateSplitTime.
                bool hasCardPre2015Personality = false;
                if (card == null)
                {
                    hasValidCardData = false;
                    // An empty SportidentCard lets the punch loops below run without null checks,
                    // while hasValidCardData keeps its clear, check, start and finish punches from
                    // being read.
                    card = new SportidentCard();
                }
                else
                {
                    hasCardPre2015Personality = card.CardType == CardType.Card5 || card.CardType == CardType.SIAC || card.CardType == CardType.SIFC;
                }

                // Data source
                bool hasBackupCardData = resultData.CardDataOverride != null;
                // Splits from an override card are tagged CardOverride instead of Card, and only
                // Card-tagged punches go through the date and 12-hour corrections in
                // CreateSplitTime.
                SplitTime.SplitTimeSource cardDataSource = hasBackupCardData ? SplitTime.SplitTimeSource.CardOverride : SplitTime.SplitTimeSource.Card;

                // Time reference data as basis for any cycle/day calculations
                DateTime referenceDateTime = resultData.SplitTimesEvaluationReferenceDateTime;
                // An entry evaluated before keeps its stored reference date; a new one starts from
                // the race zero time, which follows the event start date.
                if (referenceDateTime == DateTime.MinValue)
                {
                    referenceDateTime = EventRecord.RaceData.ZeroTime;
                }
                evaluationResultData.ReferenceDateTime = referenceDateTime;

                // Course data source
                bool hasValidCourseFound = true;

                // Only classic orienteering course data can be evaluated
                if (cls == null || course == null || 
                    course.Type != Course.CourseType.Default ||
                    cls.EvaluationType != Class.ClassEvaluationType.Default)
                {
                    // A class evaluation type or course type other than Default makes the course
                    // unusable for checking, which later gives status NoCourseData.
                    hasValidCourseFound = false;
                }

                // Control codes available?
                CourseSection courseSection = null;
                // Only the first section of the default variant is used. A null section list, or a
                // section type other than Default, marks the course unusable. A section id missing
                // from CourseSections leaves courseSection null.
                if (hasValidCourseFound)
                {
                    if (course.DefaultCourseVariant.SectionIds == null)
                    {
                        hasValidCourseFound = false;
                    }
                    else
                    {
                        Guid courseSectionId = course.DefaultCourseVariant.SectionIds[0];
                        if (EventRecord.ClassCourseData.CourseSections.TryGetValue(courseSectionId, out courseSection))
                        {
                            if (courseSection.Type != CourseSection.SectionType.Default)
                            {
                                hasValidCourseFound = false;
                            }
                        }
                    }
                }
                // Control matching runs whenever a section was found, even one whose type made the
                // course unusable; the result then still gets status NoCourseData.
                bool hasControlCodes = courseSection != null;

                // 2. Create split times

                var splitTimes = new List<SplitTime>();

                // Clear                
                SplitTime referenceSplit = null, startSplit = null, finishSplit = null;
                // Clear and check come only from the card. When one is missing, a split from
                // SplitTime.CreateMissingSplitTime is added instead, and it does not affect the
                // status.
                if (!hasValidCardData || card.ClearPunch.IsMissingOrEmpty)
                {
                    splitTimes.Add(CreateMissingSplitTime("CLR"));
                }
                else
                {
                    splitTimes.Add(CreateSplitTime(referenceDateTime, "CLR", SplitTime.SplitTimeStatus.OK, card.ClearPunch, cardDataSource, hasCardPre2015Personality));
                }
                // Check
                if (!hasValidCardData || card.CheckPunch.IsMissingOrEmpty)
                {
                    splitTimes.Add(CreateMissingSplitTime("CHK"));
                }
                else
                {
                    splitTimes.Add(CreateSplitTime(referenceDateTime, "CHK", SplitTime.SplitTimeStatus.OK, card.CheckPunch, cardDataSource, hasCardPre2015Personality));
                }

                // Get all relevant start times
                // Start time override
                if (resultData.StartTimeOverride != DateTime.MinValue)
                {
                    // Start priority: the start time override, then the class mass start or else
                    // the start-list time, then the card's start punch. The first one available
                    // becomes the start and the reference for the first control, and later ones
                    // are kept as Additional STA splits. Example: start list 10:00 and card start
                    // 10:00:12 means the start-list time is used and the punch is shown as
                    // additional.
                    referenceSplit = startSplit = CreateSplitTime(referenceDateTime, "STA", SplitTime.SplitTimeStatus.OK, resultData.StartTimeOverride, SplitTime.SplitTimeSource.StartTimeOverride);
                    splitTimes.Add(startSplit);
                }

                // Start times from entry list or balk times from start station
                if (cls != null && cls.MassStartTime != DateTime.MinValue)
                {
                    if (referenceSplit == null)
                    {
                        referenceSplit = startSplit = CreateSplitTime(referenceDateTime, "STA", SplitTime.SplitTimeStatus.OK, cls.MassStartTime, SplitTime.SplitTimeSource.ClassMassStartTime);
                        splitTimes.Add(startSplit);
                    }
                    else
                    {
                        splitTimes.Add(CreateSplitTime(referenceDateTime, "STA", SplitTime.SplitTimeStatus.Additional, cls.MassStartTime, SplitTime.SplitTimeSource.ClassMassStartTime));
                    }
                }
                else if (resultData.StartListStartTime != DateTime.MinValue)
                {
                    if (referenceSplit == null)
                    {
                        referenceSplit = startSplit = CreateSplitTime(referenceDateTime, "STA", SplitTime.SplitTimeStatus.OK, resultData.StartListStartTime, SplitTime.SplitTimeSource.StartList);
                        splitTimes.Add(startSplit);
                    }
                    else
                    {
                        splitTimes.Add(CreateSplitTime(referenceDateTime, "STA", SplitTime.SplitTimeStatus.Additional, resultData.StartListStartTime, SplitTime.SplitTimeSource.StartList));
                    }
                }
                // Start punch
                if (hasValidCardData && !card.StartPunch.IsMissingOrEmpty)
                {
                    if (referenceSplit == null)
                    {
                        referenceSplit = startSplit = CreateSplitTime(referenceDateTime, "STA", SplitTime.SplitTimeStatus.OK, card.StartPunch, cardDataSource, hasCardPre2015Personality);
                        splitTimes.Add(startSplit);
                    }
                    else
                    {
                        splitTimes.Add(CreateSplitTime(referenceDateTime, "STA", SplitTime.SplitTimeStatus.Additional, card.StartPunch, cardDataSource, hasCardPre2015Personality));
                    }
                }
                if (referenceSplit == null)
                {
                    // Create missing start
                    splitTimes.Add(CreateMissingSplitTime("STA"));
                }

                // Controls
                int controlSequence = 0, controlIndex = 0, missingControlsCount = 0;
                // Greedy in-order matching. For each course control, the card is searched forward
                // from controlIndex for the first punch with that code, stopping at an empty slot.
                // A hit turns the skipped punches into Additional splits and moves controlIndex
                // past the hit. A miss adds a Missing split and keeps controlIndex. Example:
                // course 31, 32, 33 with punches 31, 45, 33 gives 31 OK, 32 missing, 45
                // additional, 33 OK, in that order.
                if (hasControlCodes)
                {
                    foreach (string controlCode in courseSection.ControlCodes)
                    {
                        // controlSequence numbers course positions from 1 and becomes the printed
                        // split number; additional punches get an empty number.
                        controlSequence++;

                        // Get punch index
                        int punchIndex = -1;
                        for (int i = controlIndex; i < card.ControlPunchList.Count; i++)
                        {
                            CardPunchData punch = card.ControlPunchList[i];
                            if (punch == null || punch.IsMissingOrEmpty)
                            {
                                break;
                            }
                            if (controlCode.Equals(punch.CodeNumber.ToString()))
                            {
                                punchIndex = i;
                                break;
                            }
                        }
                        if (punchIndex != -1)
                        {
                            // Add additional punches
                            for (int i = controlIndex; i < punchIndex; i++)
                            {
                                CardPunchData punch = card.ControlPunchList[i];
                                if (punch == null || punch.IsMissingOrEmpty)
                                {
                                    break;
                                }
                                string additionalControlNumber = string.Empty;
                                splitTimes.Add(CreateSplitTime(referenceDateTime, additionalControlNumber, 
                                    SplitTime.SplitTimeStatus.Additional, punch, cardDataSource, 
                                    hasCardPre2015Personality, referenceSplit, startSplit));
                            }

                            CardPunchData selectedPunch = card.ControlPunchList[punchIndex];
                            var split = CreateSplitTime(referenceDateTime, controlSequence.ToString(), 
                                SplitTime.SplitTimeStatus.OK, selectedPunch, cardDataSource, 
                                hasCardPre2015Personality, referenceSplit, startSplit);
                            splitTimes.Add(split);
                            // Only a split with a real clock time becomes the new reference, so a
                            // timeless punch does not break the next split's difference or date
                            // base.
                            if (split.ClockTime != DateTime.MinValue)
                            {
                                referenceSplit = split;
                            }

                            controlIndex = punchIndex + 1;
                        }
                        else
                        {
                            // Create missing punch
                            splitTimes.Add(CreateMissingSplitTime(controlSequence.ToString(), controlCode));
                            missingControlsCount++;
                        }
                    }
                }

                // Additional punches at end
                for (int i = controlIndex; i < card.ControlPunchList.Count; i++)
                {
                    // Punches after the last matched control, or all punches when no section was
                    // found, are listed as additional and timed against the last reference split.
                    CardPunchData punch = card.ControlPunchList[i];
                    if (punch == null || punch.IsMissingOrEmpty)
                    {
                        break;
                    }
                    string additionalControlNumber = string.Empty;
                    splitTimes.Add(CreateSplitTime(referenceDateTime, additionalControlNumber, 
                        SplitTime.SplitTimeStatus.Additional, punch, cardDataSource, 
                        hasCardPre2015Personality, referenceSplit, startSplit));
                }

                // Finish punch / Finish time override / Missing finish
                if (hasValidCardData && !card.FinishPunch.IsMissingOrEmpty)
                {
                    // The card finish is the finish unless a finish time override exists. In that
                    // case the punch is kept as an additional FIN and the override added below is
                    // used. Example: card 11:42:10 with override 11:41:55 means the run time ends
                    // at 11:41:55.
                    if (resultData.FinishTimeOverride == DateTime.MinValue)
                    {
                        finishSplit = CreateSplitTime(referenceDateTime, "FIN", SplitTime.SplitTimeStatus.OK, card.FinishPunch, cardDataSource, hasCardPre2015Personality, referenceSplit, startSplit);
                        splitTimes.Add(finishSplit);
                    }
                    else
                    {
                        splitTimes.Add(CreateSplitTime(referenceDateTime, "FIN", SplitTime.SplitTimeStatus.Additional, card.FinishPunch, cardDataSource, hasCardPre2015Personality, referenceSplit, startSplit));
                    }
                }
                if (resultData.FinishTimeOverride != DateTime.MinValue)
                {
                    finishSplit = CreateSplitTime(referenceDateTime, "FIN", SplitTime.SplitTimeStatus.OK,
                        resultData.FinishTimeOverride, SplitTime.SplitTimeSource.FinishTimeOverride, 
                        referenceSplit, startSplit);
                    splitTimes.Add(finishSplit);
                }
                if (finishSplit == null)
                {
                    splitTimes.Add(CreateMissingSplitTime("FIN"));
                }

                // Read-out time
                if (hasValidCardData)
                {
                    evaluationResultData.ReadoutTime = card.ReadoutDateTime;
                }
                else
                {
                    evaluationResultData.ReadoutTime = DateTime.MinValue;
                }

                // Return result of the evaluation
                evaluationResultData.SplitTimes = splitTimes.ToArray();
                evaluationResultData.MissingControlsCount = missingControlsCount;
                evaluationResultData.Start = startSplit;
                evaluationResultData.Finish = finishSplit;

                // NoCardData needs both a missing card and an incomplete start/finish pair. An
                // entry with start and finish overrides but no card is still checked against its
                // course, and every control then counts as missing.
                if (!hasValidCardData && (startSplit == null || finishSplit == null))
                {
                    evaluationResultData.EvaluationStatus = CompetitorResultData.EvaluationStatus.NoCardData;
                }
                else if (!hasValidCourseFound)
                {
                    evaluationResultData.EvaluationStatus = CompetitorResultData.EvaluationStatus.NoCourseData;
                }
                else
                {
                    evaluationResultData.EvaluationStatus = CompetitorResultData.EvaluationStatus.Ok;
                }

                return evaluationResultData;
            }

            /// <summary>
            /// An override card wins over the raw card record. A raw card id that no longer
            /// resolves to a record gives null, meaning no card data.
            /// </summary>
            private static SportidentCard GetCardData(CompetitorResultData resultData)
            {
                SportidentCard card = null;
                if (resultData.HasRawCardData)
                {
                    Guid cardDataRecordId = resultData.CardDataRecordId;
                    CardDataRecord record = EventDatabase.GetCardDataRecord(cardDataRecordId);
                    card = record?.RawCardData.SportidentCard;
                }
                if (resultData.CardDataOverride != null)
                {
                    card = resultData.CardDataOverride.SportidentCard;
                }
                return card;
            }

            /// <summary>
            /// Wraps a bare time (override, mass start or start list) in a CardPunchData so the
            /// punch overload computes clock time and differences. The 12-hour flag is false, and
            /// these callers never pass the Card source, so no date correction applies.
            /// </summary>
            private static SplitTime CreateSplitTime(DateTime referenceDateTime, string controlNumber, 
                SplitTime.SplitTimeStatus status, DateTime time, SplitTime.SplitTimeSource dataSource, 
                SplitTime previous = null, SplitTime start = null)
            {
                var punch = new CardPunchData(0, 0, string.Empty, time);
                return CreateSplitTime(referenceDateTime, controlNumber, status, punch, dataSource,
                    false, previous, start);
            }

            /// <summary>
            /// The clock time comes from the punch. The differences to the previous split and to
            /// the start stay MinValue when there is no punch time or no such split. Only for the
            /// Card source is the date rebuilt: the time of day is placed on the reference date,
            /// which is the previous split's clock time when one exists, moved forward to the
            /// punch's stored weekday. Times are truncated to the event resolution before any
            /// difference is taken.
            /// </summary>
            private static SplitTime CreateSplitTime(DateTime referenceDateTime, string controlNumber,
                SplitTime.SplitTimeStatus status, CardPunchData punch, SplitTime.SplitTimeSource dataSource,
                bool has12HoursFormat, SplitTime previous = null, SplitTime start = null)
            {
                DateTime clockTime = DateTime.MinValue;
                TimeSpan diffToPrevious = TimeSpan.MinValue;
                TimeSpan diffToStart = TimeSpan.MinValue;
                if (punch != null && punch.PunchDateTime != DateTime.MinValue)
                {
                    // For all punches a date time with the correct TimeOfDay is stored.
                    // If the data source is a card, the TimeOfDay is relevant and the dates might be wrong.
                    // Depending on if the station is pre-2015 (imported with 12hour clock) we care about that.
                    // If the punch holds a weekday, the punch date is moved to the nearest matching weekday.

                    // Create date time with card data (restore/restize dates)
                    DateTime dateTime = punch.PunchDateTime;
                    if (dataSource == SplitTime.SplitTimeSource.Card)
                    {
                        // Update referenceDateTime
                        if (previous != null)
                        {
                            referenceDateTime = previous.ClockTime;
                        }

                        // Create date time using the weekday stored in a card
                        if (punch.DayOfWeek != SPORTident.DayOfWeek.NoDayOfWeek &&
                            (int)referenceDateTime.DayOfWeek != (int)punch.DayOfWeek)
                        {
                            // Add days to the reference date time until DayOfWeek equals the Spor-Ident weekday
                            int daysToAdd = (int)punch.DayOfWeek - (int)referenceDateTime.DayOfWeek;
                            // Forward distance in days to the punch weekday, used only when it is
                            // below 6. Example: reference day value 5 and punch day value 1 give
                            // -4 + 7 = 3 days ahead. A punch one weekday earlier gives 6 and stays
                            // on the reference date.
                            daysToAdd = (daysToAdd > 0) ? daysToAdd : daysToAdd + 7;
                            if (daysToAdd < 6)
                            {
                                referenceDateTime = referenceDateTime.AddDays(daysToAdd);
                            }
                        }
                        DateTime referenceDate = referenceDateTime.Date;
                        dateTime = referenceDate.Add(punch.PunchDateTime.TimeOfDay);
                    }

                    // Convert to target time resolution
                    clockTime = GetDateTimeWithDefinedTimeResolution(dateTime);

                    // Diff to previous
                    if (previous != null)
                    {
                        diffToPrevious = clockTime.Subtract(previous.ClockTime);

                        // Read-out from card case and try to adjust for AM/PM clock and missing date information AND try to cover changes from a day to the next day
                        // --> try to fix date, and never subtract more than 14 hours -> so add 12 hours maximum
                        if (dataSource == SplitTime.SplitTimeSource.Card)
                        {
                            // For 12-hour cards, more than 14 h backwards means the next day (+24
                            // h), and 2 to 14 h backwards means the PM half (+12 h). So previous
                            // 11:50 with punch 00:05 gives -11:45, and the punch becomes 12:05.
                            // For cards without a weekday, more than 2 h backwards means the next
                            // day: 23:55 then 00:03 becomes 00:03 the following day, 8 minutes
                            // later. The difference is then recomputed.
                            if ((has12HoursFormat && diffToPrevious < TimeSpan.FromHours(-14)) ||
                                (!has12HoursFormat && punch.DayOfWeek == SPORTident.DayOfWeek.NoDayOfWeek && diffToPrevious < TimeSpan.FromHours(-2)))
                            { // Change to the next day
                                clockTime = clockTime.AddHours(24);
                            }
                            else if (has12HoursFormat && diffToPrevious < TimeSpan.FromHours(-2))
                            {
                                clockTime = clockTime.AddHours(12);
                            }
                            diffToPrevious = clockTime.Subtract(previous.ClockTime);
                        }
                    }

                    // Diff to start (running time)
                    if (start != null)
                    {
                        // Running time against the chosen start's clock time, using the clock time
                        // as corrected above.
                        diffToStart = clockTime.Subtract(start.ClockTime);
                    }
                }
                // A CodeNumber of 0 or less gives an empty control code.
                return new SplitTime()
                {
                    ControlNumber = controlNumber,
                    ControlCode = punch.CodeNumber > 0 ? punch.CodeNumber.ToString() : string.Empty,
                    ClockTime = clockTime,
                    DiffToPrevious = diffToPrevious, // Difference to previous punch
                    DiffToStart = diffToStart,   // Difference to start punch
                    Status = status,
                    Source = dataSource,
                };
            }

            private static SplitTime CreateMissingSplitTime(string controlNumber, string controlCode = "")
            {
                return SplitTime.CreateMissingSplitTime(controlNumber, controlCode);
            }

            /// <summary>
            /// Truncates the sub-second part to the event resolution without rounding; 12:00:05.678
            /// becomes .600 for Deciseconds, .670 for Centiseconds and .000 for Seconds. Because
            /// the value is rebuilt from its parts, sub-millisecond ticks are dropped and Kind is
            /// Unspecified. Any resolution not listed is treated as Seconds.
            /// </summary>
            private static DateTime GetDateTimeWithDefinedTimeResolution(DateTime dateTime)
            {
                switch (EventRecord.RaceData.TimeResolution)
                {
                    case Entities.Event.TimeResolution.Deciseconds:
                        int decisecond = (int)(Math.Floor(dateTime.Millisecond / 100.0)) * 100;
                        return new DateTime(dateTime.Year, dateTime.Month, dateTime.Day,
                            dateTime.Hour, dateTime.Minute, dateTime.Second, decisecond);
                    case Entities.Event.TimeResolution.Centiseconds:
                        int centisecond = (int)(Math.Floor(dateTime.Millisecond / 10.0)) * 10;
                        return new DateTime(dateTime.Year, dateTime.Month, dateTime.Day,
                            dateTime.Hour, dateTime.Minute, dateTime.Second, centisecond);
                    case Entities.Event.TimeResolution.Milliseconds:
                        return new DateTime(dateTime.Year, dateTime.Month, dateTime.Day,
                            dateTime.Hour, dateTime.Minute, dateTime.Second, dateTime.Millisecond);
                    case Entities.Event.TimeResolution.Seconds:
                    default:
                        return new DateTime(dateTime.Year, dateTime.Month, dateTime.Day,
                            dateTime.Hour, dateTime.Minute, dateTime.Second, 0);
                }
            }

            /// <summary>
            /// Outcome of one evaluation. Start and Finish are the splits used for the run time
            /// (null when missing), SplitTimes is the full list, and ReferenceDateTime is the date
            /// base used, which EvaluateIndividualResult stores back.
            /// </summary>
            private class EvaluationResultData
            {
                public CompetitorResultData.EvaluationStatus EvaluationStatus { get; set; }

                public SplitTime Start { get; set; }

                public SplitTime Finish { get; set; }

                public SplitTime[] SplitTimes { get; set; }

                public int MissingControlsCount { get; set; }

                public DateTime ReadoutTime { get; set; }

                public DateTime ReferenceDateTime { get; set; } = DateTime.MinValue;
            }
        }
    }
}
