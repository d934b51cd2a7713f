/*
 * Stores events, their entry records and their card data records in one SQLite file through a
 * static class. Each call opens a fresh connection and holds one shared lock for the database
 * work. In memory it caches data for a single event: the last fetched event record, that event's
 * entry list, a card data list (possibly only one page of it) and a card data count. Mutating
 * methods write to the database first. Private On... helpers then patch the caches, update the
 * owning event record's modification time, upload state or statistics, and raise the public static
 * change events. Initialize must run before anything else: it creates the tables, seeds the
 * migration history and steps through migrations up to CURRENT_DATA_FORMAT_VERSION, backing up the
 * file around each step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MiniReader.Entities;
using MiniReader.Entities.Event;
using SQLite;
using MiniReader.Entities.Migration;
using MiniReader.Entities.Migration.Event;
using MiniReader.Helpers;
using static MiniReader.Application.Event.EventDatabase;

namespace MiniReader.Application.Event
{
    /// <summary>
    /// Static facade over the event database: every public method is self-contained, opening and
    /// disposing its own connection, while the cached fields below are shared by all callers.
    /// </summary>
    internal static class EventDatabase
    {
        /// <summary>
        /// Passed as the first argument to every Logger call in this class.
        /// </summary>
        public const string TAG = "EventDatabase";

        /// <summary>
        /// Target of the migration loop: a brand-new database is seeded with this version, an older
        /// one is migrated one step at a time until its highest migration record equals it, and
        /// GetMigration must have a case for every version up to it.
        /// </summary>
        public const int CURRENT_DATA_FORMAT_VERSION = 2;

        /// <summary>
        /// All four events are raised with a null sender, since there is no instance; they fire
        /// only after the database write succeeded and the caches were patched.
        /// </summary>
        public static event EventHandler<EventRecordChangedEventArgs> DatabaseEventRecordChanged;
        public static event EventHandler<RecordChangedEventArgs<EntryRecord>> DatabaseEntryRecordChanged;
        public static event EventHandler<RecordChangedEventArgs<CardDataRecord>> DatabaseCardDataRecordChanged;
        public static event EventHandler<RecordsChangedEventArgs> ManyCardDataRecordsChanged;

        #region Database management methods
        /// <summary>
        /// Order matters: the tables must exist and the migration history must be seeded before the
        /// migration loop can read the highest recorded version.
        /// </summary>
        public static void Initialize()
        {
            CreateTablesIfNotExist();
            PerformMigrationsIfNecessary();
        }

        /// <summary>
        /// Resets the data cached for the current event; -1 marks the card data count as unknown.
        /// The card list offset and maximum count are not touched here.
        /// </summary>
        public static void ClearCache()
        {
            _cachedEventRecord = null;
            _cachedEntryRecordsList = null;
            _cachedCardDataRecordsList = null;
            _cachedCardDataRecordsCount = -1;
        }
        #endregion

        #region Base methods for EventRecord
        /// <summary>
        /// Stamps both dates with the current time before inserting. On a one-row insert the new
        /// record becomes the cached event record and an Inserted event is raised; any exception is
        /// logged and reported as false.
        /// </summary>
        public static bool InsertEventRecord(EventRecord record)
        {
            lock (_lock)
            {
                using (SQLiteConnection db = GetDatabaseConnection())
                {
                    int numberOfInsertedRecords;
                    try
                    {
                        record.CreatedDate = DateTime.Now;
                        record.LastModifiedDate = DateTime.Now;
                        numberOfInsertedRecords = db.Insert(record);
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn(TAG, nameof(InsertEventRecord), ex);
                        return false;
                    }

                    if (numberOfInsertedRecords == 1)
                    {
                        // The caller's instance is cached as is, so later cache hits in
                        // GetEventRecord return this same object.
                        _cachedEventRecord = record;
                        OnDatabaseEventRecordChanged(new EventRecordChangedEventArgs(ChangeType.Inserted, record));
                        return true;
                    }
                    return false;
                }
            }
        }
        /// <summary>
        /// Returns the cached instance when the id matches; otherwise clears all caches and loads
        /// the row by its primary key. An empty id is logged with up to ten stack frames as extras
        /// and yields null, as does a failed lookup.
        /// </summary>
        public static EventRecord GetEventRecord(Guid id)
        {
            if (id == Guid.Empty)
            {
                Dictionary<string, string> extras = new Dictionary<string, string>();
                System.Diagnostics.StackFrame[] frames = new System.Diagnostics.StackTrace().GetFrames();
                // Stops at ten frames or the end of the stack, whichever comes first; each frame
                // is stored under a key such as StackTrace0, StackTrace1.
                for (int i = 0; i < frames.Length && i < 10; i++)
                {
                    extras.Add(string.Format("StackTrace{0}", i), frames[i].ToString());
                }

                Logger.Warn(TAG, nameof(GetEventRecord), new ArgumentException("id is empty"), null, extras);
                return null;
            }

            // A cache hit skips the lock and the database entirely and hands back the shared
            // instance, so changes a caller makes to it are seen by every later caller.
            if (CheckIfEventIdMatchesCachedEventRecord(id))
            {
                return _cachedEventRecord;
            }

            // The entry list, card list and count are all tied to the cached event, so switching
            // to another event has to drop them before the new record is cached.
            ClearCache();

            lock (_lock)
            {
                using (SQLiteConnection db = GetDatabaseConnection())
                {
                    try
                    {
                        // Primary keys are stored as the Guid's byte array, so lookups pass
                        // id.ToByteArray(). Get throws when no row exists, which the catch below
                        // turns into a null result.
                        _cachedEventRecord = db.Get<EventRecord>(id.ToByteArray());
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn(TAG, nameof(GetEventRecord), ex);
                        _cachedEventRecord = null;
                    }
                    return _cachedEventRecord;
                }
            }
        }

        /// <summary>
        /// Writes either the whole record or only the columns named by updateType, then raises an
        /// Updated event carrying that type. The modification date is refreshed on the record first
        /// and written as LastModifiedDateUnix in every partial statement.
        /// </summary>
        public static bool UpdateEventRecord(EventRecord record, EventRecordUpdateType updateType = EventRecordUpdateType.FullRecord)
        {
            lock (_lock)
            {
                using (SQLiteConnection db = GetDatabaseConnection())
                {
                    try
                    {
                        record.LastModifiedDate = DateTime.Now;

                        // A full update or a class/course change invalidates uploaded results:
                        // UpToDate becomes OutOfDate and any other state is kept. The
                        // ClassCourseData statement writes this state in the same row update.
                        if (updateType == EventRecordUpdateType.FullRecord ||
                             updateType == EventRecordUpdateType.ClassCourseData)
                        {
                            if (record.ResultsUploadState == EventRecord.UploadState.UpToDate)
                            {
                                record.ResultsUploadState = EventRecord.UploadState.OutOfDate;
                            }
                        }

                        // The partial branches do not look at the affected row count, so a missing
                        // row only yields false through the default branch; in every branch an
                        // exception is logged and yields false.
                        switch (updateType)
                        {
                            case EventRecordUpdateType.BaseData:
                                db.Execute(@"UPDATE EventRecords SET StateText = ?, TypeText = ?, Name = ?, StartDateUnix = ?, EndDateUnix = ?, SerializedRaceData = ?, LastModifiedDateUnix = ? WHERE Uuid = ?",
                                    record.StateText,
                                    record.TypeText,
                                    record.Name,
                                    record.StartDateUnix,
                                    record.EndDateUnix,
                                    record.SerializedRaceData,
                                    record.LastModifiedDateUnix,
                                    record.Uuid);
                                break;
                            case EventRecordUpdateType.EventSettings:
                                db.Execute(@"UPDATE EventRecords SET SerializedEventSettings = ?, LastModifiedDateUnix = ? WHERE Uuid = ?",
                                    record.SerializedEventSettings,
                                    record.LastModifiedDateUnix,
                                    record.Uuid);
                                break;
                            case EventRecordUpdateType.ClassCourseData:
                                db.Execute(@"UPDATE EventRecords SET SerializedClassCourseData = ?, ResultsUploadStateText = ?, LastModifiedDateUnix = ? WHERE Uuid = ?",
                                    record.SerializedClassCourseData,
                                    record.ResultsUploadState,
                                    record.LastModifiedDateUnix,
                                    record.Uuid);
                                break;
                            case EventRecordUpdateType.RaceData:
                                db.Execute(@"UPDATE EventRecords SET SerializedRaceData = ?, LastModifiedDateUnix = ? WHERE Uuid = ?",
                                    record.SerializedRaceData,
                                    record.LastModifiedDateUnix,
                                    record.Uuid);
                                break;
                            case EventRecordUpdateType.ResultsUploadState:
                                db.Execute(@"UPDATE EventRecords SET ResultsUploadStateText = ?, LastModifiedDateUnix = ? WHERE Uuid = ?",
                                    record.ResultsUploadState.ToString(),
                                    record.LastModifiedDateUnix,
                                    record.Uuid);
                                break;
                            case EventRecordUpdateType.NextEntryRecordIdNumber:
                                db.Execute(@"UPDATE EventRecords SET NextEntryRecordIdNumber = ?, LastModifiedDateUnix = ? WHERE Uuid = ?",
                                    record.NextEntryRecordIdNumber,
                                    record.LastModifiedDateUnix,
                                    record.Uuid);
                                break;
                            case EventRecordUpdateType.Statistics:
                                db.Execute(@"UPDATE EventRecords SET NumberOfEntryRecords = ?, NumberOfCardDataRecords = ?, LastModifiedDateUnix = ? WHERE Uuid = ?",
                                    record.NumberOfEntryRecords,
                                    record.NumberOfCardDataRecords,
                                    record.LastModifiedDateUnix,
                                    record.Uuid);
                                break;
                            case EventRecordUpdateType.LastModifiedDate:
                                db.Execute(@"UPDATE EventRecords SET LastModifiedDateUnix = ? WHERE Uuid = ?",
                                    record.LastModifiedDateUnix,
                                    record.Uuid);
                                break;
                            // FullRecord, the first enum member, lands here, and so does any value
                            // without its own case. db.Update writes every mapped column by
                            // primary key and returns the number of rows changed.
                            default:
                                int numberOfUpdatedRows = db.Update(record);
                                if (numberOfUpdatedRows < 1)
                                {
                                    return false;
                                }
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn(TAG, nameof(UpdateEventRecord), ex);
                        return false;
                    }

                    // The update type lets listeners tell which columns changed without reloading
                    // the record.
                    OnDatabaseEventRecordChanged(new EventRecordChangedEventArgs(ChangeType.Updated, updateType, record));
                    return true;
                }
            }
        }

        /// <summary>
        /// Returns every event record; null signals a failed query, so callers can tell it from an
        /// empty list.
        /// </summary>
        public static List<EventRecord> GetEventRecords()
        {
            lock (_lock)
            {
                using (SQLiteConnection db = GetDatabaseConnection())
                {
                    try
                    {
                        return db.Table<EventRecord>().Select(r => r).ToList();
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn(TAG, nameof(GetEventRecords), ex);
                        return null;
                    }
                }
            }
        }

        public static List<EventRecord> GetEventRecords(EventRecord.EventRecordType type)
        {
            lock (_lock)
            {
                using (SQLiteConnection db = GetDatabaseConnection())
                {
                    try
                    {
                        // The enum name is computed outside the lambda so the query compares
                        // TypeText against a plain string value.
                        string typeText = type.ToString();
                        return db.Table<EventRecord>().Where(r => r.TypeText.Equals(typeText)).ToList();
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn(TAG, nameof(GetEventRecords), ex);
                        return null;
                    }
                }
            }
        }

        /// <summary>
        /// Deletes the event row and, only if exactly one row went away, every entry and card data
        /// row whose EventId matches. This method has no try block, so a missing event (Get throws)
        /// or a database error reaches the caller.
        /// </summary>
        public static bool DeleteEventRecord(Guid eventId)
        {
            lock (_lock)
            {
                using (SQLiteConnection db = GetDatabaseConnection())
                {
                    EventRecord deletedEventRecord;
                    // Deleting the cached event also clears all caches, so nothing left in memory
                    // still refers to the removed event.
                    if (_cachedEventRecord != null && _cachedEventRecord.Id == eventId)
                    {
                        deletedEventRecord = _cachedEventRecord;
                        ClearCache();
                    }
                    else
                    {
                        deletedEventRecord = db.Get<EventRecord>(eventId.ToByteArray());
                    }

                    int numberOfDeletedRows = db.Delete(deletedEventRecord);

                    if (numberOfDeletedRows == 1)
                    {
                        // The child rows are removed by EventId with two plain statements after
                        // the event row is gone; the three deletes do not share a transaction.
                        db.Execute(@"DELETE FROM EntryRecords WHERE EventId = ?", eventId);
                        db.Execute(@"DELETE FROM CardDataRecords WHERE EventId = ?", eventId);

                        OnDatabaseEventRecordChanged(new EventRecordChangedEventArgs(ChangeType.Removed, deletedEventRecord));
                        return true;
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// Hands out the event's running id number and advances it. For example,
        /// NextEntryRecordIdNumber 5 gives the record 5 and stores 6 on the event. This runs inside
        /// InsertEntryRecord's lock; C# locks are re-entrant for the same thread, so the nested
        /// GetEventRecord and UpdateEventRecord calls do not block. The counter is persisted before
        /// the entry insert runs.
        /// </summary>
        private static void SetEntryRecordIdNumber(EntryRecord record)
        {
            EventRecord eventRecord = GetEventRecord(record.EventId);
            record.RecordIdNumber = eventRecord.NextEntryRecordIdNumber;

            eventRecord.NextEntryRecordIdNumber++;
            UpdateEventRecord(eventRecord, EventRecordUpdateType.NextEntryRecordIdNumber);
        }

        private static void UpdateNumberOfEntryRecords(EventRecord eventRecord)
        {
            // Compares references: only the cached event instance is updated, and only while its
            // entry list is loaded, because the count is taken from that list.
            if (_cachedEventRecord != eventRecord || _cachedEntryRecordsList == null)
            {
                return;
            }
            eventRecord.NumberOfEntryRecords = _cachedEntryRecordsList.Count;
            UpdateEventRecord(eventRecord, EventRecordUpdateType.Statistics);
        }

        /// <summary>
        /// Stores the card data count on the event and persists it with the Statistics update; for
        /// the cached event the count may come from _cachedCardDataRecordsCount rather than a fresh
        /// query.
        /// </summary>
        public static void UpdateNumberOfCardDataRecordsFromDatabase(EventRecord eventRecord)
        {
            eventRecord.NumberOfCardDataRecords = GetCardDataRecordsCount(eventRecord.Id); 
            UpdateEventRecord(eventRecord, EventRecordUpdateType.Statistics);
        }

        private static void OnDatabaseEventRecordChanged(EventRecordChangedEventArgs eventArgs)
        {
            DatabaseEventRecordChanged?.Invoke(null, eventArgs);
        }

        /// <summary>
        /// True only when an event is cached and its Id equals eventId; every list and count cache
        /// below is trusted only after this check.
        /// </summary>
        private static bool CheckIfEventIdMatchesCachedEventRecord(Guid eventId)
        {
            if (_cachedEventRecord != null && _cachedEventRecord.Id == eventId)
            {
                return true;
            }
            return false;
        }
        #endregion

        #region Base methods for EntryRecord
        /// <summary>
        /// Assigns the event-scoped id number, then inserts. An insert exception is logged and
        /// leaves the count at 0, so the method returns false. On success
        /// OnDatabaseEntryRecordChanged patches the cache and the event before listeners run.
        /// </summary>
        public static bool InsertEntryRecord(EntryRecord record)
        {
            lock (_lock)
            {
                using (SQLiteConnection db = GetDatabaseConnection())
                {
                    SetEntryRecordIdNumber(record);

                    int numberOfInsertedRecords = 0;
                    try
                    {
                        numberOfInsertedRecords = db.Insert(record);
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn(TAG, nameof(InsertEntryRecord), ex);
                    }

                    if (numberOfInsertedRecords == 1)
                    {
                        OnDatabaseEntryRecordChanged(new RecordChangedEventArgs<EntryRecord>(ChangeType.Inserted, record));
                        return true;
                    }
                    return false;
                }
            }
        }
        /// <summary>
        /// Returns true only when exactly one row was updated. There is no try block, so database
        /// exceptions reach the caller.
        /// </summary>
        public static bool UpdateEntryRecord(EntryRecord record)
        {
            lock (_lock)
            {
                using (SQLiteConnection db = GetDatabaseConnection())
                {
                    int numberOfUpdatedRows = db.Update(record);
                    if (numberOfUpdatedRows == 1)
                    {
                        OnDatabaseEntryRecordChanged(new RecordChangedEventArgs<EntryRecord>(ChangeType.Updated, record));
                        return true;
                    }

                    return false;
                }
            }
        }

        public static bool DeleteEntryRecord(EntryRecord record)
        {
            lock (_lock)
            {
                using (SQLiteConnection db = GetDatabaseConnection())
                {
                    int numberOfDeletedRows = db.Delete(record);
                    if (numberOfDeletedRows == 1)
                    {
                        OnDatabaseEntryRecordChanged(new RecordChangedEventArgs<EntryRecord>(ChangeType.Removed, record));
                        return true;
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// Looks in the cached entry list first unless doNotLoadFromCache is set, then falls back
        /// to a primary-key lookup. An empty id, a missing row and a database error all return
        /// null, the first two with a logged warning.
        /// </summary>
        public static EntryRecord GetEntryRecord(Guid id, bool doNotLoadFromCache = false)
        {
            if (id == Guid.Empty)
            {
                Dictionary<string, string> extras = new Dictionary<string, string>();
                System.Diagnostics.StackFrame[] frames = new System.Diagnostics.StackTrace().GetFrames();
                for (int i = 0; i < frames.Length && i < 10; i++)
                {
                    extras.Add(String.Format("StackTrace{0}", i), frames[i].ToString());
                }

                Logger.Warn(TAG, "GetEntryRecord", new ArgumentException("id is empty"), null, extras);
                return null;
            }

            // The cache is searched without comparing event ids, since entry ids are Guids; a miss
            // in the cache still goes to the database.
            if (!doNotLoadFromCache && _cachedEntryRecordsList != null)
            {

                EntryRecord entryRecord = _cachedEntryRecordsList.Find(x => x.Id.Equals(id));
                if (entryRecord != null)
                { 
                    return entryRecord; 
                }
            }

            lock (_lock)
            {
                using (SQLiteConnection db = GetDatabaseConnection())
                {
                    try
                    {
                        return db.Get<EntryRecord>(id.ToByteArray());
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn(TAG, nameof(GetEntryRecord), ex);
                        return null;
                    }
                }
            }
        }
        /// <summary>
        /// Same lookup order as GetEntryRecord, but it uses Find, which returns null for a missing
        /// row instead of throwing. There is no empty-id check and no try block.
        /// </summary>
        public static EntryRecord FindEntryRecord(Guid id, bool doNotLoadFromCache = false)
        {
            if (!doNotLoadFromCache && _cachedEntryRecordsList != null)
            {
                EntryRecord entryRecord = _cachedEntryRecordsList.Find(x => x.Id.Equals(id));
                if (entryRecord != null)
                { 
                    return entryRecord; 
                }
            }

            lock (_lock)
            {
                using (SQLiteConnection db = GetDatabaseConnection())
                {
                    return db.Find<EntryRecord>(id.ToByteArray());
                }
            }
        }

        public static List<EntryRecord> GetEntryRecordsByClassId(Guid eventId, Guid classId)
        {
            // With the event cached and its entries loaded, the class filter runs in memory;
            // FindAll returns a new list holding the cached instances.
            if (CheckIfEventIdMatchesCachedEventRecord(eventId) && _cachedEntryRecordsList != null)
            {
                return _cachedEntryRecordsList.FindAll(x => x.ClassId.Equals(classId));
            }

            lock (_lock)
            {
                using (SQLiteConnection db = GetDatabaseConnection())
                {
                    try
                    {
                        // Falls back to filtering the table by both class id and event id, so
                        // entries of other events with the same class id are excluded.
                        return db.Table<EntryRecord>().Where(r => r.ClassId.Equals(classId)).Where(r => r.EventId.Equals(eventId)).ToList();
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn(TAG, nameof(GetEntryRecordsByClassId), ex);
                        return null;
                    }
                }
            }
        }

        /// <summary>
        /// Returns a new list each call, so callers can add or remove items without touching the
        /// cache; the record objects themselves are shared.
        /// </summary>
        public static List<EntryRecord> GetAllEntryRecords(Guid eventId)
        {
            if (CheckIfEventIdMatchesCachedEventRecord(eventId) && _cachedEntryRecordsList != null)
            {
                return new List<EntryRecord>(_cachedEntryRecordsList);
            }

            lock (_lock)
            {
                using (SQLiteConnection db = GetDatabaseConnection())
                {
                    try
                    {
                        // The query runs only when ToList is called. It is stored as the entry
                        // cache only for the cached event; entries of any other event are returned
                        // without caching.
                        var result = db.Table<EntryRecord>().Where(r => r.EventId.Equals(eventId));
                        if (CheckIfEventIdMatchesCachedEventRecord(eventId))
                        {
                            _cachedEntryRecordsList = result.ToList();
                        }
                        else
                        {
                            return result.ToList();
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn(TAG, nameof(GetAllEntryRecords), ex);
                        _cachedEntryRecordsList = null;
                    }
                    return new List<EntryRecord>(_cachedEntryRecordsList);
                }
            }
        }

        /// <summary>
        /// Returns the first entry of the event whose card number equals cardNumber, or null when
        /// there is none; with the event cached and its entries loaded, the search runs in memory.
        /// </summary>
        public static EntryRecord GetEntryRecordByCardNumber(Guid eventId, string cardNumber)
        {
            if (CheckIfEventIdMatchesCachedEventRecord(eventId) && _cachedEntryRecordsList != null)
            {
                return _cachedEntryRecordsList.Find(x => x.CardNumber.Equals(cardNumber));
            }

            lock (_lock)
            {
                using (SQLiteConnection db = GetDatabaseConnection())
                {
                    try
                    {
                        return db.Table<EntryRecord>().Where(r => r.CardNumber.Equals(cardNumber)).Where(r => r.EventId.Equals(eventId)).FirstOrDefault();
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn(TAG, nameof(GetEntryRecordByCardNumber), ex);
                        return null;
                    }
                }
            }
        }

        /// <summary>
        /// Always queries the database and returns every match, so duplicate card numbers within
        /// one event all show up; null means the query failed.
        /// </summary>
        public static List<EntryRecord> GetEntryRecordsByCardNumber(Guid eventId, string cardNumber)
        {
            lock (_lock)
            {
                using (SQLiteConnection db = GetDatabaseConnection())
                {
                    try
                    {
                        return db.Table<EntryRecord>().Where(r => r.CardNumber.Equals(cardNumber)).Where(r => r.EventId.Equals(eventId)).ToList();
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn(TAG, nameof(GetEntryRecordsByCardNumber), ex);
                        return null;
                    }
                }
            }
        }

        /// <summary>
        /// Runs for every entry insert, update and delete before the public event. It first marks
        /// the event's uploaded results as out of date (UpToDate becomes OutOfDate), then patches
        /// the cached entry list and the event's statistics or modification time. GetEventRecord
        /// returns the cached instance when the entry belongs to the cached event, which
        /// UpdateNumberOfEntryRecords needs for its reference check.
        /// </summary>
        private static void UpdateEventRecordAndCachedEntryRecordsList(RecordChangedEventArgs<EntryRecord> e)
        {
            EventRecord eventRecord = GetEventRecord(e.Record.EventId);

            if (eventRecord.ResultsUploadState == EventRecord.UploadState.UpToDate)
            {
                eventRecord.ResultsUploadState = EventRecord.UploadState.OutOfDate;
                EventDatabase.UpdateEventRecord(eventRecord, EventRecordUpdateType.ResultsUploadState);
            }

            // Without a loaded entry list there is nothing to patch; the statistics are then left
            // as they are in the database.
            if (_cachedEntryRecordsList == null)
            {
                return;
            }

            switch (e.ChangeType)
            {
                case ChangeType.Inserted:
                    _cachedEntryRecordsList.Add(e.Record);
                    UpdateNumberOfEntryRecords(eventRecord);
                    break;
                case ChangeType.Updated:
                    // The updated record replaces the cached one at the same index, so list order
                    // is kept.
                    int i = _cachedEntryRecordsList.FindIndex(x => x.Id.Equals(e.Record.Id));
                    if (i >= 0)
                    {
                        _cachedEntryRecordsList[i] = e.Record;
                    }
                    else
                    {
                        Logger.Error(TAG, nameof(UpdateEventRecordAndCachedEntryRecordsList), "Cached EntryRecord not found.");
                        // Thrown after the database write already succeeded, so the calling
                        // UpdateEntryRecord or InsertEntryRecord ends with this exception instead
                        // of returning true.
                        throw new Exception();
                    }
                    // Insert and remove persist through the Statistics update, which also writes
                    // LastModifiedDateUnix; an update changes no count, so only the date is
                    // written.
                    eventRecord.LastModifiedDate = DateTime.Now;
                    UpdateEventRecord(eventRecord, EventRecordUpdateType.LastModifiedDate);
                    break;
                case ChangeType.Removed:
                    _cachedEntryRecordsList.Remove(_cachedEntryRecordsList.Find(x => x.Id == e.Record.Id));
                    UpdateNumberOfEntryRecords(eventRecord);
                    break;
            }

        }
        /// <summary>
        /// The cache and the event record are brought up to date first, so handlers reading through
        /// this class already see the change.
        /// </summary>
        private static void OnDatabaseEntryRecordChanged(RecordChangedEventArgs<EntryRecord> eventArgs)
        {
            UpdateEventRecordAndCachedEntryRecordsList(eventArgs);
            DatabaseEntryRecordChanged?.Invoke(null, eventArgs);
        }

        #endregion

        #region Base methods for CardDataRecord
        /// <summary>
        /// Inserts one card data row and returns true only for a one-row insert; there is no try
        /// block, so database exceptions reach the caller.
        /// </summary>
        public static bool InsertCardDataRecord(CardDataRecord record)
        {
            lock (_lock)
            {
                using (SQLiteConnection db = GetDatabaseConnection())
                {
                    int numberOfInsertedRecords = db.Insert(record);
                    if (numberOfInsertedRecords == 1)
                    {
                        OnDatabaseCardDataRecordChanged(new RecordChangedEventArgs<CardDataRecord>(ChangeType.Inserted, record));
                        return true;
                    }
                    return false;
                }
            }
        }

        public static bool UpdateCardDataRecord(CardDataRecord record)
        {
            lock (_lock)
            {
                using (SQLiteConnection db = GetDatabaseConnection())
                {
                    int numberOfUpdatedRows = db.Update(record);
                    if (numberOfUpdatedRows == 1)
                    {
                        OnDatabaseCardDataRecordChanged(new RecordChangedEventArgs<CardDataRecord>(ChangeType.Updated, record));
                        return true;
                    }
                    return false;
                }
            }
        }
        /// <summary>
        /// Updates all records in one transaction and treats the batch as successful only if every
        /// record updated a row. For example, 10 records with 9 updated rows returns false and
        /// raises no events. An empty list gives 0 == 0 and returns true with no events.
        /// </summary>
        public static bool UpdateCardDataRecords(List<CardDataRecord> records, bool triggerRecordChangedEvent = true)
        {
            lock (_lock)
            {
                using (SQLiteConnection db = GetDatabaseConnection())
                {
                    int numberOfUpdatedRows = db.UpdateAll(records, runInTransaction: true);
                    // When triggerRecordChangedEvent is false, neither the cache patching nor the
                    // event is run for these records.
                    if (numberOfUpdatedRows == records.Count)
                    {
                        if (triggerRecordChangedEvent)
                        {
                            foreach (CardDataRecord record in records)
                            {
                                OnDatabaseCardDataRecordChanged(new RecordChangedEventArgs<CardDataRecord>(ChangeType.Updated, record));
                            }
                        }
                        return true;
                    }

                    return false;
                }
            }
        }

        public static bool DeleteCardDataRecord(CardDataRecord record)
        {
            lock (_lock)
            {
                using (SQLiteConnection db = GetDatabaseConnection())
                {
                    int numberOfDeletedRows = db.Delete(record);
                    if (numberOfDeletedRows == 1)
                    {
                        OnDatabaseCardDataRecordChanged(new RecordChangedEventArgs<CardDataRecord>(ChangeType.Removed, record));
                        return true;
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// Looks in the cached card list first without comparing event ids, then falls back to a
        /// primary-key lookup; an empty id, a missing row or an error return null.
        /// </summary>
        public static CardDataRecord GetCardDataRecord(Guid id)
        {
            if (id == Guid.Empty)
            {
                Dictionary<string, string> extras = new Dictionary<string, string>();
                System.Diagnostics.StackFrame[] frames = new System.Diagnostics.StackTrace().GetFrames();
                for (int i = 0; i < frames.Length && i < 10; i++)
                {
                    extras.Add(String.Format("StackTrace{0}", i), frames[i].ToString());
                }

                Logger.Warn(TAG, nameof(GetCardDataRecord), new ArgumentException("id is empty"), null, extras);
                return null;
            }

            if (_cachedCardDataRecordsList != null)
            {
                CardDataRecord cardDataRecord = _cachedCardDataRecordsList.Find(x => x.Id.Equals(id));
                if (cardDataRecord != null)
                {
                    return cardDataRecord;
                }
            }

            lock (_lock)
            {
                using (SQLiteConnection db = GetDatabaseConnection())
                {
                    try
                    {
                        return db.Get<CardDataRecord>(id.ToByteArray());
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn(TAG, nameof(GetCardDataRecord), ex);
                        return null;
                    }
                }
            }
        }

        /// <summary>
        /// Returns every card of the event, newest first by CreatedTimeUnix. For the cached event
        /// the result also becomes the card cache, replacing any partial page.
        /// </summary>
        public static List<CardDataRecord> GetAllCardDataRecords(Guid eventId)
        {
            if (CheckIfEventIdMatchesCachedEventRecord(eventId) && _cachedCardDataRecordsList != null)
            {
                // The cache list object itself is handed out here, not a copy as in
                // GetAllEntryRecords.
                return _cachedCardDataRecordsList;
            }

            lock (_lock)
            {
                using (SQLiteConnection db = GetDatabaseConnection())
                {
                    try
                    {
                        var result = db.Table<CardDataRecord>().Where(r => r.EventId.Equals(eventId)).OrderByDescending(c => c.CreatedTimeUnix);
                        if (CheckIfEventIdMatchesCachedEventRecord(eventId))
                        {
                            _cachedCardDataRecordsList = result.ToList();
                            // A full list starts at the newest card, so the offset is 0 and later
                            // inserts can be put at its front.
                            _cachedCardDataRecordsListOffset = 0;
                        }
                        else
                        {
                            return result.ToList();
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn(TAG, nameof(GetAllCardDataRecords), ex);
                        _cachedCardDataRecordsList = null;
                    }
                    return _cachedCardDataRecordsList;
                }
            }
        }

        /// <summary>
        /// Returns the ids of the event's cards whose upload flag matches, or null when the query
        /// fails.
        /// </summary>
        public static List<Guid> GetCardDataRecordIds(Guid eventId, bool uploadSuccessful)
        {
            lock (_lock)
            {
                using (SQLiteConnection db = GetDatabaseConnection())
                {
                    try
                    {
                        // Only the Uuid column is selected, so the mapped objects carry just their
                        // Id. The event id is bound as its string form and the flag as 1 or 0.
                        var result = db.Query<CardDataRecord>(@"SELECT Uuid FROM CardDataRecords WHERE EventId = ? AND UploadSuccessful = ?",
                            eventId.ToString(), (uploadSuccessful ? 1 : 0));
                        return result.Select(r => r.Id).ToList();
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn(TAG, nameof(GetCardDataRecordIds), ex);
                    }
                    return null;
                }
            }
        }

        /// <summary>
        /// Card data count of the cached event; -1 means unknown and forces a query.
        /// </summary>
        private static int _cachedCardDataRecordsCount = -1;
        /// <summary>
        /// For the cached event the count is answered from cache or queried once and kept; for any
        /// other event it is queried each call and not cached.
        /// </summary>
        public static int GetCardDataRecordsCount(Guid eventId)
        {
            if (CheckIfEventIdMatchesCachedEventRecord(eventId) && _cachedCardDataRecordsCount != -1)
            {
                return _cachedCardDataRecordsCount;
            }

            lock (_lock)
            {
                using (SQLiteConnection db = GetDatabaseConnection())
                {
                    try
                    {
                        var result = db.Table<CardDataRecord>().Where(r => r.EventId.Equals(eventId));
                        if (CheckIfEventIdMatchesCachedEventRecord(eventId))
                        {
                            _cachedCardDataRecordsCount = result.Count();
                        }
                        else
                        {
                            return result.Count();
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn(TAG, nameof(GetCardDataRecordsCount), ex);
                        if (CheckIfEventIdMatchesCachedEventRecord(eventId))
                        {
                            _cachedCardDataRecordsCount = -1;
                        }
                    }
                    return _cachedCardDataRecordsCount;
                }
            }
        }

        /// <summary>
        /// Counts the event's cards by upload flag directly in the database, never cached; -1 means
        /// the query failed.
        /// </summary>
        public static int GetCardDataRecordsCount(Guid eventId, bool uploadSuccessful)
        {
            lock (_lock)
            {
                using (SQLiteConnection db = GetDatabaseConnection())
                {
                    try
                    {
                        return db.Table<CardDataRecord>().Where(r => r.EventId.Equals(eventId)).Where(r => r.UploadSuccessful.Equals(uploadSuccessful)).Count();
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn(TAG, nameof(GetCardDataRecordsCount), ex);
                        return -1;
                    }
                }
            }
        }

        /// <summary>
        /// Position of the cached card list's first item in the event's newest-first order; 0 means
        /// the list starts at the newest card.
        /// </summary>
        private static int _cachedCardDataRecordsListOffset = 0;
        /// <summary>
        /// Size limit applied after an insert grows the card cache; -1 disables it. With the
        /// default 0, the first insert that reaches a cached list drops it, since a non-empty list
        /// always exceeds 0.
        /// </summary>
        private static int _cachedCardDataRecordsListMaxCount = 0;

        /// <summary>
        /// Sets the limit used by UpdateCachedCardDataRecordsListAfterInsert; pass -1 to keep the
        /// cache at any size.
        /// </summary>
        public static void SetCachedCardDataRecordsListMaxCount(int limit)
        {
            _cachedCardDataRecordsListMaxCount = limit;
        }

        /// <summary>
        /// Decides whether the cached card page can answer a request for count cards starting at
        /// offset. Example with offset 0 and count 50: a cache of 60 answers it; a cache of 30
        /// answers it only if the event has fewer than 50 cards in total; otherwise the database is
        /// queried.
        /// </summary>
        private static bool CheckCachedCardDataRecordsListOffsetMatching(Guid eventId, int offset, int count)
        {
            if (_cachedCardDataRecordsListOffset != offset)
            {
                Logger.Debug(TAG, nameof(CheckCachedCardDataRecordsListOffsetMatching), "Offset not matching -> db");
                return false;
            }
            if (_cachedCardDataRecordsList == null)
            {
                Logger.Debug(TAG, nameof(CheckCachedCardDataRecordsListOffsetMatching), "no cache -> db");
                return false;
            }
            if (_cachedCardDataRecordsList.Count >= count)
            {
                Logger.Debug(TAG, nameof(CheckCachedCardDataRecordsListOffsetMatching), "cached list bigger than acessed area -> cache");
                return true;
            }
            if (GetCardDataRecordsCount(eventId) < count)
            {
                Logger.Debug(TAG, nameof(CheckCachedCardDataRecordsListOffsetMatching), "database size smaler than accessed area -> cache");
                return true;
            }

            Logger.Debug(TAG, nameof(CheckCachedCardDataRecordsListOffsetMatching), "else -> db");

            return false;
        }

        /// <summary>
        /// Returns the ids for a page of the event's cards and loads that page into the card cache.
        /// It only works for the cached event: for any other event it logs a warning and returns
        /// null. When the cache is reused, the ids of the whole cached list are returned, which may
        /// be more than count.
        /// </summary>
        public static List<Guid> GetCardDataRecordIdsAndLoadCache(Guid eventId, int offset, int count)
        {
            if (CheckIfEventIdMatchesCachedEventRecord(eventId) && _cachedCardDataRecordsList != null && CheckCachedCardDataRecordsListOffsetMatching(eventId, offset, count))
            {
                Logger.Debug(TAG, nameof(GetCardDataRecordIdsAndLoadCache), "return cache");
                return _cachedCardDataRecordsList.Select(x => x.Id).ToList();
            }

            lock (_lock)
            {
                using (SQLiteConnection db = GetDatabaseConnection())
                {
                    try
                    {
                        // Newest first, then paged: offset 20 and count 10 yields the 21st to 30th
                        // newest cards of the event.
                        var result = db.Table<CardDataRecord>().OrderByDescending(r => r.CreatedTimeUnix).Where(r => r.EventId.Equals(eventId));
                        if (CheckIfEventIdMatchesCachedEventRecord(eventId))
                        {
                            Logger.Debug(TAG, nameof(GetCardDataRecordIdsAndLoadCache), "create cache from db");
                            _cachedCardDataRecordsList = result.Skip(offset).Take(count).ToList();
                            _cachedCardDataRecordsListOffset = offset;
                        }
                        else
                        {
                            Logger.Warn(TAG, nameof(GetCardDataRecordIdsAndLoadCache), "Could not load Cache if event Id does not match!");
                            return null;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn(TAG, nameof(GetCardDataRecordIdsAndLoadCache), ex);
                        _cachedCardDataRecordsList = null;
                    }
                    return _cachedCardDataRecordsList.Select(x => x.Id).ToList();
                }
            }
        }

        /// <summary>
        /// Marks every card of the event as not uploaded in one statement. It returns early when
        /// the event is missing or no row changed. Otherwise it refreshes the event's modification
        /// date, sets the flag on cached cards in place and raises one bulk event. Errors are
        /// logged and swallowed.
        /// </summary>
        public static void ResetUploadSuccessfulStatusForAllCardDataRecords(Guid eventId)
        {
            lock (_lock)
            {
                using (SQLiteConnection db = GetDatabaseConnection())
                {
                    try
                    {
                        // Called while holding the lock; the nested lock inside GetEventRecord is
                        // re-entered. For a non-cached event this also clears all caches, so the
                        // in-place patch below then finds no list.
                        EventRecord eventRecord = GetEventRecord(eventId);
                        if (eventRecord == null)
                        {
                            Logger.Warn(TAG, nameof(ResetUploadSuccessfulStatusForAllCardDataRecords), "EventRecord does not exist.");
                            return;
                        }

                        int numberOfUpdatedRows = db.Execute(@"UPDATE CardDataRecords SET UploadSuccessful = ? WHERE EventId = ?", false, eventId);
                        if (numberOfUpdatedRows == 0)
                        {
                            return;
                        }

                        eventRecord.LastModifiedDate = DateTime.Now;
                        UpdateEventRecord(eventRecord, EventRecordUpdateType.LastModifiedDate);

                        // Patching the cached objects in place lets the bulk event keep the cache,
                        // which is signalled with cachedRecordsUpdated set to true.
                        if (_cachedCardDataRecordsList != null)
                        {
                            foreach (CardDataRecord cardDataRecord in _cachedCardDataRecordsList)
                            {
                                if (cardDataRecord.EventId == eventId)
                                {
                                    cardDataRecord.UploadSuccessful = false;
                                }
                            }
                        }

                        OnManyCardDataRecordsChanged(new RecordsChangedEventArgs(ChangeType.Updated, numberOfUpdatedRows), true);
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn(TAG, nameof(ResetUploadSuccessfulStatusForAllCardDataRecords), ex);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// When the caller has not patched the cache itself, the card list is dropped; the count is
        /// also dropped unless the change was an update, since updates never change the number of
        /// rows.
        /// </summary>
        private static void OnManyCardDataRecordsChanged(RecordsChangedEventArgs eventArgs, bool cachedRecordsUpdated = false)
        {
            if (!cachedRecordsUpdated)
            {
                _cachedCardDataRecordsList = null;

                if (eventArgs.ChangeType != ChangeType.Updated)
                {
                    _cachedCardDataRecordsCount = -1;
                }
            }

            ManyCardDataRecordsChanged?.Invoke(null, eventArgs);
        }

        /// <summary>
        /// Patches the card cache and the event's modification date before handlers run, matching
        /// the entry-record path.
        /// </summary>
        private static void OnDatabaseCardDataRecordChanged(RecordChangedEventArgs<CardDataRecord> eventArgs)
        {
            UpdateCachedCardDataRecordsList(eventArgs);
            DatabaseCardDataRecordChanged?.Invoke(null, eventArgs);
        }

        /// <summary>
        /// Refreshes the owning event's modification date, then adjusts the cached count and list
        /// to the single-record change.
        /// </summary>
        private static void UpdateCachedCardDataRecordsList(RecordChangedEventArgs<CardDataRecord> e)
        {
            // If the card belongs to an event other than the cached one, this call clears all
            // caches, so the count and list checks below are skipped for that event.
            EventRecord eventRecord = GetEventRecord(e.Record.EventId);
            eventRecord.LastModifiedDate = DateTime.Now;
            UpdateEventRecord(eventRecord, EventRecordUpdateType.LastModifiedDate);

            // The count and the list are tracked separately: a known count follows each insert,
            // whether the list is cached or not.
            if (e.ChangeType == ChangeType.Inserted && _cachedCardDataRecordsCount != -1)
            {
                _cachedCardDataRecordsCount++;
            }

            if (_cachedCardDataRecordsList == null)
            {
                return;
            }

            switch (e.ChangeType)
            {
                case ChangeType.Inserted:
                    UpdateCachedCardDataRecordsListAfterInsert(e.Record);
                    if (_cachedCardDataRecordsCount != -1)
                    {
                        // Runs only when a count is known, checking it against
                        // GetCardDataRecordsCount after the increment above.
                        DetectCacheFailures(e.Record.EventId);
                    }
                    break;
                case ChangeType.Updated:
                    int i = _cachedCardDataRecordsList.FindIndex(x => x.Id.Equals(e.Record.Id));
                    if (i >= 0)
                    {
                        _cachedCardDataRecordsList[i] = e.Record;
                    }
                    else
                    {
                        Logger.Debug(TAG, nameof(UpdateCachedCardDataRecordsList), "access not cached item.");
                    }
                    break;
                case ChangeType.Removed:
                    _cachedCardDataRecordsList.Remove(_cachedCardDataRecordsList.Find(x => x.Id == e.Record.Id));
                    // The cached count is reduced only in this branch, that is, only while a card
                    // list is cached.
                    _cachedCardDataRecordsCount--;
                    break;
            }
        }

        /// <summary>
        /// Compares the cached count read on entry with the value GetCardDataRecordsCount reports
        /// for the event. On a mismatch it logs both numbers and an error built from a new
        /// exception.
        /// </summary>
        private static void DetectCacheFailures(Guid eventId)
        {
            int cacheCount = _cachedCardDataRecordsCount;
            int dbCount = GetCardDataRecordsCount(eventId);

            if (dbCount != cacheCount)
            {
                var ex = new Exception("Cache Failure");
                Logger.Info(TAG, nameof(DetectCacheFailures), string.Format("[Cache failure]"));
                Logger.Info(TAG, nameof(DetectCacheFailures), string.Format(string.Format("[Cache failure](DB:{0} Cahce:{1} StackTr:{2}", dbCount, cacheCount, ex.StackTrace)));
                Logger.Error(TAG, nameof(DetectCacheFailures), ex);
            }
        }

        /// <summary>
        /// Keeps a cached page consistent after an insert. A new card is the newest, so it is put
        /// at the front only when the page starts at the newest card (offset 0); a page further
        /// back is left as it is. Then the size limit is enforced. Example with a limit of 50: a
        /// 50-item list at offset 0 grows to 51 and is dropped, so the next read reloads it.
        /// </summary>
        private static void UpdateCachedCardDataRecordsListAfterInsert(CardDataRecord record)
        {
            if(_cachedCardDataRecordsListOffset == 0)
            {
                _cachedCardDataRecordsList.Insert(0, record);
            }

            if (_cachedCardDataRecordsListMaxCount != -1 &&
                _cachedCardDataRecordsList.Count > _cachedCardDataRecordsListMaxCount)
            {
                _cachedCardDataRecordsList = null;
            }
        }

        #endregion

        #region Migration methods
        /// <summary>
        /// Records that the database is now at dataFormatVersion, stamped with the current time.
        /// </summary>
        private static bool InsertMigrationRecord(int dataFormatVersion)
        {
            return InsertMigrationRecord(new MigrationRecord()
            {
                DataFormatVersion = dataFormatVersion,
                MigrationDate = DateTime.Now
            });
        }

        /// <summary>
        /// True when at least one row was inserted; an exception is logged and gives false, which
        /// the callers here do not check.
        /// </summary>
        private static bool InsertMigrationRecord(MigrationRecord record)
        {
            lock (_lock)
            {
                using (SQLiteConnection db = GetDatabaseConnection())
                {
                    try
                    {
                        if (db.Insert(record) > 0)
                        {
                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn(TAG, nameof(InsertMigrationRecord), ex);
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// Reads the highest recorded data format version, or null when the history is empty or
        /// unreadable; PerformMigrationsIfNecessary treats null as an invalid history.
        /// </summary>
        private static MigrationRecord GetMigrationRecordWithMaxDataFormatVersion()
        {
            lock (_lock)
            {
                using (SQLiteConnection db = GetDatabaseConnection())
                {
                    try
                    {
                        return (from r in db.Table<MigrationRecord>() orderby r.DataFormatVersion descending select r).FirstOrDefault();
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn(TAG, "GetRecordsCount", ex);
                        return null;
                    }
                }
            }
        }
        #endregion

        #region Private helper methods
        /// <summary>
        /// Single lock guarding every database call and cache change in this class. C# locks are
        /// re-entrant for the owning thread, so the nested calls made from inside locked methods
        /// (for example InsertEntryRecord → SetEntryRecordIdNumber → GetEventRecord) run without
        /// blocking; each nested call opens its own additional connection.
        /// </summary>
        private static object _lock = new object();

        /// <summary>
        /// Describes a bulk change by kind and row count only, without the records themselves;
        /// ResetUploadSuccessfulStatusForAllCardDataRecords raises it with the number of updated
        /// rows.
        /// </summary>
        public class RecordsChangedEventArgs : EventArgs
        {
            public ChangeType ChangeType { get; protected set; }
            public int AffectedRecordsCount { get; protected set; }

            public RecordsChangedEventArgs(ChangeType changeType, int affectedRecordsCount)
            {
                ChangeType = changeType;
                AffectedRecordsCount = affectedRecordsCount;
            }
        }

        /// <summary>
        /// Carries one inserted, updated or removed record; the cache-patching helpers use its Id
        /// and EventId.
        /// </summary>
        public class RecordChangedEventArgs<T> : EventArgs where T : Record
        {
            public ChangeType ChangeType { get; protected set; }
            public T Record { get; protected set; }

            public RecordChangedEventArgs(ChangeType changeType, T record)
            {
                ChangeType = changeType;
                Record = record;
            }
        }

        /// <summary>
        /// Adds which columns an update touched. The two-argument constructor, used for inserts and
        /// deletes, leaves UpdateType at its default, FullRecord.
        /// </summary>
        public class EventRecordChangedEventArgs : RecordChangedEventArgs<EventRecord>
        {
            public EventRecordUpdateType UpdateType { get; protected set; }

            public EventRecordChangedEventArgs(ChangeType changeType, EventRecord record) : base(changeType, record)
            {

            }

            public EventRecordChangedEventArgs(ChangeType changeType, EventRecordUpdateType updateType, EventRecord record) : base(changeType, record)
            {
                UpdateType = updateType;
            }
        }

        /// <summary>
        /// Counts migration records on the caller's connection; -1 signals a failed query, which
        /// CreateTablesIfNotExist does not treat as an empty history.
        /// </summary>
        private static int GetMigrationRecordsCount(SQLiteConnection db)
        {
            try
            {
                return db.Table<MigrationRecord>().Select(r => r).Count();
            }
            catch (Exception ex)
            {
                Logger.Warn(TAG, "GetRecordsCount", ex);
                return -1;
            }
        }

        /// <summary>
        /// Opens a new read-write connection each call, creating the file when it is absent, with
        /// SQLite's serialized mutex mode; every caller disposes it through a using block.
        /// </summary>
        private static SQLiteConnection GetDatabaseConnection()
        {
            return new SQLiteConnection(GetDatabasePath(), SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex);
        }

        private static string GetDatabasePath()
        {
            return AppManager.EventDatabasePath;
        }

        /// <summary>
        /// The three caches below all belong to _cachedEventRecord's event; GetEventRecord and
        /// DeleteEventRecord clear them when that event changes or is deleted.
        /// </summary>
        private static EventRecord _cachedEventRecord = null;
        private static List<EntryRecord> _cachedEntryRecordsList = null;
        private static List<CardDataRecord> _cachedCardDataRecordsList = null;

        /// <summary>
        /// Creates the migration table first and seeds an empty history before the other tables
        /// exist. An existing EventRecords table then means an older database, seeded as version 1
        /// so the migration loop upgrades it; a new file is seeded with the current version and
        /// needs no migration. CreateTable&lt;EventRecord&gt; must come after this check, or the
        /// table would always exist.
        /// </summary>
        private static void CreateTablesIfNotExist()
        {
            lock (_lock)
            {
                using (SQLiteConnection db = GetDatabaseConnection())
                {
                    db.CreateTable<MigrationRecord>();
                    if (GetMigrationRecordsCount(db) == 0)
                    {
                        if (CheckIfTableExists(db, "EventRecords"))
                        {
                            InsertMigrationRecord(1);
                        }
                        else
                        {
                            InsertMigrationRecord(CURRENT_DATA_FORMAT_VERSION);
                        }
                    }
                    db.CreateTable<EventRecord>();
                    db.CreateTable<EntryRecord>();
                    db.CreateTable<CardDataRecord>();
                }
            }
        }

        /// <summary>
        /// GetTableInfo lists a table's columns, so an empty or null result means the table is
        /// absent; any exception is also reported as absent.
        /// </summary>
        public static bool CheckIfTableExists(SQLiteConnection db, string tableName)
        {
            try
            {
                var tableInfos = db.GetTableInfo(tableName);
                return (tableInfos != null && tableInfos.Count > 0); 
            } catch
            {
                return false;
            }
        }

        /// <summary>
        /// Migrates one version at a time until the highest recorded version equals the current
        /// one. Example: seeded 1 with current 2 runs PerformMigration(2), which records 2, and the
        /// next pass stops. An empty history or a version newer than this code throws.
        /// </summary>
        private static void PerformMigrationsIfNecessary()
        {
            while (true)
            {
                MigrationRecord record = GetMigrationRecordWithMaxDataFormatVersion();
                if (record == null ||
                    record.DataFormatVersion > CURRENT_DATA_FORMAT_VERSION)
                {
                    throw new Exception("Invalid migration history");
                }
                else if (record.DataFormatVersion == CURRENT_DATA_FORMAT_VERSION)
                {
                    break;
                }
                else
                {
                    PerformMigration(record.DataFormatVersion + 1);
                }
            }
        }

        /// <summary>
        /// Runs one migration step with a file-level safety net. The migration is resolved first,
        /// so an unknown version throws before any backup is made. The file is then copied, and the
        /// before hook, SQL statements, after hook and new migration record run in order. On any
        /// exception the copy is written back over the database and the exception is rethrown; on
        /// success the copy is deleted.
        /// </summary>
        private static void PerformMigration(int targetDataFormatVersion)
        {
            IMigration orderedMigration = GetMigration(targetDataFormatVersion);

            CreateBackup();

            try
            {
                orderedMigration.ExecuteBefore();
                ExecuteSqlQueries(orderedMigration.GetSqlQueries());
                orderedMigration.ExecuteAfter();
                InsertMigrationRecord(targetDataFormatVersion);
                DeleteBackup();
            }
            catch (Exception e)
            {
                RestoreBackup();
                throw e;
            }
        }

        /// <summary>
        /// Maps a target version to the migration that produces it; every version from 1 to
        /// CURRENT_DATA_FORMAT_VERSION needs a case here.
        /// </summary>
        private static IMigration GetMigration(int dataFormatVersion)
        {
            switch (dataFormatVersion)
            {
                case 1:
                    return new Migration001();
                case 2:
                    return new Migration002();
                default:
                    throw new ArgumentException("Invalid data format version.");
            }
        }

        /// <summary>
        /// Runs the statements in order on one connection without a transaction; the first failing
        /// statement throws and the rest are skipped, leaving PerformMigration to restore the
        /// backup.
        /// </summary>
        private static void ExecuteSqlQueries(string[] queries)
        {
            lock (_lock)
            {
                using (SQLiteConnection db = GetDatabaseConnection())
                {
                    foreach (string query in queries)
                    {
                        db.Execute(query);
                    }
                }
            }
        }

        /// <summary>
        /// The backup sits next to the database file with a ".migration-backup" suffix;
        /// RestoreBackup and DeleteBackup build the same path.
        /// </summary>
        private static void CreateBackup()
        {
            string sourcePath = GetDatabasePath();
            string destinationPath = GetDatabasePath() + ".migration-backup";
            AndroidHelper.CopyFile(sourcePath, destinationPath);
        }

        /// <summary>
        /// Copies the backup over the database file; AppManager.EventDatabasePath is the same path
        /// GetDatabasePath returns.
        /// </summary>
        private static void RestoreBackup()
        {
            string sourcePath = AppManager.EventDatabasePath + ".migration-backup";
            string destinationPath = AppManager.EventDatabasePath;
            AndroidHelper.CopyFile(sourcePath, destinationPath);
        }

        private static void DeleteBackup()
        {
            AndroidHelper.DeleteFile(GetDatabasePath() + ".migration-backup");
        }

        /// <summary>
        /// Selects which columns UpdateEventRecord writes: each member except FullRecord has its
        /// own UPDATE statement, and FullRecord, the default value, writes the whole record.
        /// </summary>
        public enum EventRecordUpdateType
        {
            FullRecord,
            BaseData,
            EventSettings,
            ClassCourseData,
            RaceData,
            ResultsUploadState,
            NextEntryRecordIdNumber,
            Statistics,
            LastModifiedDate
        }

        /// <summary>
        /// Kind of change reported in every change event; OnManyCardDataRecordsChanged keeps the
        /// cached count only for Updated.
        /// </summary>
        public enum ChangeType
        {
            Inserted,
            Updated,
            Removed
        }
        #endregion
    }
}
