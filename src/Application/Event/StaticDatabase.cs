/*
 * Keeps competitor databases and their competitor records in a local SQLite file, opening a new
 * connection for each call, and puts two in-memory caches in front of it. One cache holds every
 * competitor database record once GetAllCompetitorDatabaseRecords has loaded them. The other holds
 * the competitor records of a single competitor database, the one picked by the last successful
 * GetCompetitorRecords call. Writes go to SQLite first and then patch or drop the matching cache,
 * so reads served from memory still see the change. Database work runs under one shared lock, but
 * cache hits are answered before the lock is taken. A fixed in-memory list of rental card numbers
 * backs the card lookups.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SQLite;
using MiniReader.Helpers;
using MiniReader.Entities.Event;

namespace MiniReader.Application.Event
{
    /// <summary>
    /// Provides functions to access the static SQLite-Database.
    /// </summary>
    static class StaticDatabase
    {
        /// <summary>
        /// Tag passed to every Logger call made in this class.
        /// </summary>
        public const string TAG = "StaticDatabase";

        /// <summary>
        /// Shared by every method that opens a connection. Monitor locks are reentrant, so
        /// UpdateCompetitorRecord can call helpers that lock again on the same thread without
        /// blocking.
        /// </summary>
        private static object _lock = new object();

        /// <summary>
        /// Drops the tables.
        /// </summary>
        public static void DropTables()
        {
            // Drops both tables but leaves the caches alone, so cached lists can outlive the
            // tables until ClearCache runs.
            using var connection = GetDatabaseConnection();
            connection.DropTable<CompetitorDatabaseRecord>();
            connection.DropTable<CompetitorRecord>();
        }

        public static void CreateTablesIfNotExist()
        {
            using var connection = GetDatabaseConnection();
            // CreateTable only creates a table when it is absent, so this can run at every start
            // without touching existing rows.
            connection.CreateTable<CompetitorDatabaseRecord>();
            connection.CreateTable<CompetitorRecord>();
        }

        public static void ClearCache()
        {
            // With the id set to Guid.Empty and the list set to null,
            // CheckIfCompetitorRecordsListIsCached returns false for every id, so the next read
            // reloads from SQLite.
            _cachedCompetitorRecordsListCompetitorDatabaseId = Guid.Empty;
            _cachedCompetitorDatabaseRecordsList = null;
            _cachedCompetitorRecordsList = null;
        }
        /// <summary>
        /// Null means not loaded. Only GetAllCompetitorDatabaseRecords fills it, and callers
        /// receive this same list instance, so their changes to it change the cache.
        /// </summary>
        private static List<CompetitorDatabaseRecord> _cachedCompetitorDatabaseRecordsList = null;

        public static bool InsertCompetitorDatabaseRecord(CompetitorDatabaseRecord record)
        {
            lock (_lock)
            {
                using var connection = GetDatabaseConnection();
                // The whole list is dropped instead of patched, so the next
                // GetAllCompetitorDatabaseRecords reloads it with the new row. This happens even
                // when the insert then fails.
                _cachedCompetitorDatabaseRecordsList = null;

                int result = connection.Insert(record);
                // Insert reports how many rows it added, and only exactly one counts as success.
                if (result == 1)
                    return true;
                else
                    return false;
            }
        }

        public static bool UpdateCompetitorDatabaseRecord(CompetitorDatabaseRecord record)
        {
            lock (_lock)
            {
                using var connection = GetDatabaseConnection();
                try
                {
                    // The UTC stamp is written to the caller's object before the update, so it
                    // stays changed even when the update matches no row or throws.
                    record.LastModification = DateTime.UtcNow;
                    int result = connection.Update(record);
                    // Zero affected rows means no stored row has this record's key.
                    if (result < 1)
                        return false;
                }
                catch (Exception e)
                {
                    Logger.Error(TAG, nameof(UpdateCompetitorDatabaseRecord), e);
                    return false;
                }

                return true;
            }
        }

        public static CompetitorDatabaseRecord GetCompetitorDatabaseRecord(Guid id, bool doNotLoadFromCache = false)
        {
            // Guid.Empty is rejected before the cache or SQLite is touched. The caller gets null
            // and a warning is logged.
            if (id.Equals(Guid.Empty))
            {
                Logger.Warn(TAG, nameof(GetCompetitorRecord), new ArgumentException("id is empty"));
                return null;
            }

            // Load from Cache:
            if (!doNotLoadFromCache && _cachedCompetitorDatabaseRecordsList != null)
            {
                // A cache miss is not final: the record may have been added after the list was
                // loaded, so the code falls through to SQLite.
                var cachedResult = _cachedCompetitorDatabaseRecordsList.Find(x => x.Id.Equals(id));
                if (cachedResult != null)
                    return cachedResult;
            }

            lock (_lock)
            {
                using var connection = GetDatabaseConnection();

                try
                {
                    // The key is passed as the Guid's byte array. Get throws when no row has that
                    // key, and the catch turns that into a logged warning and null. A row found
                    // here is not added to the cache.
                    return connection.Get<CompetitorDatabaseRecord>(id.ToByteArray());
                }
                catch (Exception e)
                {
                    Logger.Warn(TAG, "GetCompetitorDbRecord", e);
                    return null;
                }
            }
        }

        public static List<CompetitorDatabaseRecord> GetAllCompetitorDatabaseRecords()
        {
            // A loaded list, even an empty one, is returned without opening a connection.
            if (_cachedCompetitorDatabaseRecordsList != null)
                return _cachedCompetitorDatabaseRecordsList;

            lock (_lock)
            {
                using var connection = GetDatabaseConnection();

                try
                {
                    var q = from r in connection.Table<CompetitorDatabaseRecord>()
                            select r;
                    // The query result becomes the cache, so later calls and
                    // GetCompetitorDatabasesLastSyncDateTime work from memory.
                    _cachedCompetitorDatabaseRecordsList = q.ToList();
                }
                catch (Exception e)
                {
                    Logger.Warn(TAG, nameof(GetAllCompetitorDatabaseRecords), e);
                    // On failure the cache stays unloaded and the caller receives null, not an
                    // empty list.
                    _cachedCompetitorDatabaseRecordsList = null;
                }

                return _cachedCompetitorDatabaseRecordsList;
            }
        }

        public static bool DeleteCompetitorDatabaseRecord(Guid id)
        {
            lock (_lock)
            {
                using var connection = GetDatabaseConnection();
                // Both caches are dropped, because deleting a database also removes its competitor
                // records below.
                ClearCache();
                int result = connection.Delete<CompetitorDatabaseRecord>(id.ToByteArray());
                if (result == 1)
                {
                    // Child rows are removed only when the parent row really existed. The id is
                    // bound to the ? parameter.
                    connection.Execute("DELETE FROM CompetitorRecords WHERE CompetitorDatabaseId = ?", id);
                    return true;
                }
                else
                    return false;
            }
        }

        /// <summary>
        /// Stamps the parent competitor database record with a new LastModification after one of
        /// its competitor records changed, and mirrors the new time into the cached list.
        /// </summary>
        private static void UpdateCompetitorDatabaseRecordLastLocalModification(Guid id)
        {
            lock (_lock)
            {
                // Bypassing the cache reads the stored row, so the update writes what SQLite holds
                // plus the new UTC stamp set by UpdateCompetitorDatabaseRecord.
                var competitorList = GetCompetitorDatabaseRecord(id, true);
                if (competitorList == null)
                {
                    Logger.Error(TAG, nameof(UpdateCompetitorDatabaseRecord), "Failed to load CompetitorDatabaseRecord.");
                    return;
                }
                // The cached entry is a different object from the one just updated, so its
                // timestamp is copied over by hand. Nothing is copied when the update fails or the
                // list is not loaded.
                if (UpdateCompetitorDatabaseRecord(competitorList) && _cachedCompetitorDatabaseRecordsList != null)
                {
                    var cachedRecord = _cachedCompetitorDatabaseRecordsList.Find(x => x.Id.Equals(id));
                    if (cachedRecord != null)
                        cachedRecord.LastModification = competitorList.LastModification;
                }
            }
        }

        /// <summary>
        /// Returns the latest sync time of all competitor databases, taking for each record the
        /// later of its download and upload Unix times. For example, records (download 100, upload
        /// 200) and (download 300, upload 50) give 200 and 300, so the result is the UTC time for
        /// 300. With no cached records the result is DateTime.MinValue.
        /// </summary>
        public static DateTime GetCompetitorDatabasesLastSyncDateTime()
        {
            if (_cachedCompetitorDatabaseRecordsList != null)
            {
                var q = from x in _cachedCompetitorDatabaseRecordsList
                        select x.LastDownloadUnix > x.LastUploadUnix ? x.LastDownloadUnix : x.LastUploadUnix;
                if (q.Count() > 0)
                {
                    long lastSyncUnix = q.Max();
                    return TimeHelper.GetUtcDateTimeFromUnixTime(lastSyncUnix);
                }
                else
                    return DateTime.MinValue;
            }

            lock (_lock)
            {
                using var connection = GetDatabaseConnection();

                try
                {
                    // SQlite does not  support DateTime max and min functions, but unix-time is Int64 and supports that, thus the build-in functions will work.
                    // For the records that have never been downloaded LastUploadUnix is used instead:
                    var unixDownloadQuery = from r in connection.Table<CompetitorDatabaseRecord>()
                            select r;
                    // Each column is reduced to its own maximum, and the larger of the two is
                    // used. This gives the same result as the per-record comparison in the cached
                    // branch: 300 against 200 in the example above.
                    var lastDownloadTimes = from r in connection.Table<CompetitorDatabaseRecord>()
                                            select r.LastDownloadUnix;
                    var lastUpdateTimes = from r in connection.Table<CompetitorDatabaseRecord>()
                                            select r.LastUploadUnix;

                    var latestUploadUnix = lastUpdateTimes.Max();
                    var latestDownloadUnix = lastDownloadTimes.Max();
                    if (latestDownloadUnix > latestUploadUnix)
                    {
                        return TimeHelper.GetUtcDateTimeFromUnixTime(latestDownloadUnix);
                    }
                    else
                    {
                        return TimeHelper.GetUtcDateTimeFromUnixTime(latestUploadUnix);
                    }
                }
                catch (Exception e)
                {
                    Logger.Warn(TAG, nameof(GetAllCompetitorDatabaseRecords), e);
                    // After any failure the database record cache is also dropped and the method
                    // returns DateTime.MinValue.
                    _cachedCompetitorDatabaseRecordsList = null;
                }

                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Adds one competitor record. When it is stored and its competitor database is the cached
        /// one, it is also appended to the cached list.
        /// </summary>
        public static bool InsertCompetitorRecord(CompetitorRecord record, bool updateLastModification = true)
        {
            lock (_lock)
            {
                using var connection = GetDatabaseConnection();

                // Stamps the current local time. Passing false keeps whatever LastModification the
                // record already carries.
                if (updateLastModification)
                    record.LastModification = DateTime.Now;

                int result = connection.Insert(record);
                if (result == 1)
                {
                    if (CheckIfCompetitorRecordsListIsCached(record.CompetitorDatabaseId))
                        _cachedCompetitorRecordsList.Add(record);
                    return true;
                }
                else
                    return false;
            }
        }

        public static bool InsertCompetitorRecords(CompetitorRecord[] records)
        {
            lock (_lock)
            {
                using var connection = GetDatabaseConnection();

                // InsertAll returns the number of rows added, and any count above zero counts as
                // success. LastModification is left as given.
                int result = connection.InsertAll(records);
                // The caching loop stops at the first record whose competitor database is not the
                // cached one, so records after it are not added to the cache even if they match.
                if (result > 0)
                {
                    // Caching:
                    foreach (var record in records)
                    {
                        // Only add to cache if the record is for the currently cached list:
                        if (!CheckIfCompetitorRecordsListIsCached(record.CompetitorDatabaseId))
                            break;
                        _cachedCompetitorRecordsList.Add(record);
                    }
                    return true;
                }
                else
                    return false;
            }
        }

        /// <summary>
        /// Writes a changed competitor record, then touches its parent database record, then
        /// replaces the cached copy. The first step that fails returns false before the later steps
        /// run.
        /// </summary>
        public static bool UpdateCompetitorRecord(CompetitorRecord record, bool updateLastModification = true)
        {
            lock (_lock)
            {
                using var connection = GetDatabaseConnection();

                if (updateLastModification)
                    record.LastModification = DateTime.Now;

                int result = connection.Update(record);
                if (result < 1)
                    return false;

                // Runs inside this method's lock. The helper's own lock and the connections it
                // opens nest inside the outer ones.
                UpdateCompetitorDatabaseRecordLastLocalModification(record.CompetitorDatabaseId);

                // Caching:
                if (CheckIfCompetitorRecordsListIsCached(record.CompetitorDatabaseId))
                {
                    // The cached entry is matched by Id and replaced with the caller's instance.
                    // If no cached entry matches, the cache is left as it is.
                    int cachedRecordIndex = _cachedCompetitorRecordsList.FindIndex(x => x.Id.Equals(record.Id));
                    if (cachedRecordIndex >= 0)
                        _cachedCompetitorRecordsList[cachedRecordIndex] = record;
                }
                return true;
            }
        }

        /// <summary>
        /// Same lookup order as GetCompetitorDatabaseRecord: reject Guid.Empty, try the
        /// single-database cache unless bypassed, then read SQLite, returning null when no row has
        /// the key.
        /// </summary>
        public static CompetitorRecord GetCompetitorRecord(Guid id, bool doNotLoadFromCache = false)
        {
            if (id.Equals(Guid.Empty))
            {
                Logger.Warn(TAG, nameof(GetCompetitorRecord), new ArgumentException("id is empty"));
                return null;
            }

            // Load from Cache:
            if (!doNotLoadFromCache && _cachedCompetitorRecordsList != null)
            {
                var cachedResult = _cachedCompetitorRecordsList.Find(x => x.Id.Equals(id));
                if (cachedResult != null)
                    return cachedResult;
            }

            lock (_lock)
            {
                using var connection = GetDatabaseConnection();

                try
                {
                    return connection.Get<CompetitorRecord>(id.ToByteArray());
                }
                catch (Exception e)
                {
                    Logger.Warn(TAG, nameof(GetCompetitorRecord), e);
                    return null;
                }
            }
        }

        /// <summary>
        /// This method is for testing purpose only!
        /// </summary>
        public static List<CompetitorRecord> Temporary_GetAllCompetitorRecords()
        {
            // Always reads every competitor record of every database from SQLite and never uses or
            // fills the cache.
            lock (_lock)
            {
                using var connection = GetDatabaseConnection();

                try
                {
                    var q = from r in connection.Table<CompetitorRecord>()
                            select r;
                    return q.ToList();
                }
                catch (Exception e)
                {
                    Logger.Warn(TAG, nameof(Temporary_GetAllCompetitorRecords), e);
                    return null;
                }
            }
        }

        public static int GetCompetitorRecordsCount(Guid competitorDatabaseId)
        {
            // When this database's list is cached, its Count answers without a query.
            if (CheckIfCompetitorRecordsListIsCached(competitorDatabaseId))
                return _cachedCompetitorRecordsList.Count;
            lock (_lock)
            {
                using var connection = GetDatabaseConnection();

                try
                {
                    var q = from r in connection.Table<CompetitorRecord>()
                            where r.CompetitorDatabaseId.Equals(competitorDatabaseId)
                            select r;
                    return q.Count();
                }
                catch (Exception e)
                {
                    Logger.Error(TAG, nameof(GetCompetitorRecordsCount), e);
                    // -1 tells a failed count apart from a database that has no records.
                    return -1;
                }
            }
        }

        /// <summary>
        /// Id of the competitor database whose records are in _cachedCompetitorRecordsList. It only
        /// counts while that list is non-null.
        /// </summary>
        private static Guid _cachedCompetitorRecordsListCompetitorDatabaseId;
        private static List<CompetitorRecord> _cachedCompetitorRecordsList = null;

        /// <summary>
        /// Loads the competitor records of one competitor database, sorted by first name and then
        /// family name, and makes them the new cache. Any other database's cached list is replaced.
        /// </summary>
        public static List<CompetitorRecord> GetCompetitorRecords(Guid competitorDatabaseId)
        {
            if (CheckIfCompetitorRecordsListIsCached(competitorDatabaseId))
                return _cachedCompetitorRecordsList;
            lock (_lock)
            {
                using var connection = GetDatabaseConnection();

                try
                {
                    var q = from r in connection.Table<CompetitorRecord>()
                            where r.CompetitorDatabaseId.Equals(competitorDatabaseId)
                            orderby r.FirstName, r.FamilyName
                            select r;
                    // The id and the list are set together, so
                    // CheckIfCompetitorRecordsListIsCached never pairs a list with the wrong
                    // database.
                    _cachedCompetitorRecordsListCompetitorDatabaseId = competitorDatabaseId;
                    _cachedCompetitorRecordsList = q.ToList();
                }
                catch (Exception e)
                {
                    Logger.Warn(TAG, nameof(GetCompetitorRecords), e);
                    _cachedCompetitorRecordsList = null;
                    // On failure both fields are reset, and the method returns null.
                    _cachedCompetitorRecordsListCompetitorDatabaseId = Guid.Empty;
                }

                return _cachedCompetitorRecordsList;
            }
        }

        public static List<CompetitorRecord> GetCompetitorRecordsThatAreOutOfSyncWithCenter(Guid competitorDatabaseId, DateTime lastUpload)
        {
            // The comparison is strict. For example, with a last upload at Unix time 1000, a
            // record modified at 1000 is left out and one modified at 1001 is returned.
            var lastUploadUnix = TimeHelper.GetUtcUnixTimeFromDateTime(lastUpload);
            if (CheckIfCompetitorRecordsListIsCached(competitorDatabaseId))
                return _cachedCompetitorRecordsList.FindAll(r => r.LastModificationUnix > lastUploadUnix);

            lock (_lock)
            {
                using var connection = GetDatabaseConnection();

                try
                {
                    var q = from r in connection.Table<CompetitorRecord>()
                            where r.CompetitorDatabaseId.Equals(competitorDatabaseId) && r.LastModificationUnix > lastUploadUnix
                            select r;
                    return q.ToList();
                }
                catch (Exception e)
                {
                    Logger.Warn(TAG, nameof(GetCompetitorRecordsThatAreOutOfSyncWithCenter), e);
                    return null;
                }
            }
        }

        /// <summary>
        /// Matches first and family name with exact string equality. On a query failure it returns
        /// an empty list, unlike the null returned by the other readers.
        /// </summary>
        public static List<CompetitorRecord> GetCompetitorRecordsByName(Guid competitorDatabaseId, string firstName, string familyName)
        {
            if (CheckIfCompetitorRecordsListIsCached(competitorDatabaseId))
                return _cachedCompetitorRecordsList.FindAll(r => r.FirstName.Equals(firstName) && r.FamilyName.Equals(familyName));

            lock (_lock)
            {
                using var connection = GetDatabaseConnection();

                try
                {
                    var q = from r in connection.Table<CompetitorRecord>()
                            where r.CompetitorDatabaseId.Equals(competitorDatabaseId) && r.FirstName.Equals(firstName) && r.FamilyName.Equals(familyName)
                            select r;
                    return q.ToList();
                }
                catch (Exception e)
                {
                    Logger.Warn(TAG, nameof(GetCompetitorRecordsByName), e);
                }
                return new List<CompetitorRecord>();
            }
        }

        public static bool DeleteCompetitorRecord(Guid id)
        {
            lock (_lock)
            {
                using var connection = GetDatabaseConnection();

                int result = connection.Delete<CompetitorRecord>(id.ToByteArray());
                if (result == 1)
                {
                    // The record is removed from the cache whatever database the cache belongs to.
                    // If it is not cached, Find returns null and Remove does nothing.
                    if (_cachedCompetitorRecordsList != null)
                        _cachedCompetitorRecordsList.Remove(_cachedCompetitorRecordsList.Find(x => x.Id == id));
                    return true;
                }
                else
                    return false;
            }
        }

        /// <summary>
        /// Checks of the current list that is cached is for the specified competitor database.
        /// </summary>
        private static bool CheckIfCompetitorRecordsListIsCached(Guid competitorDatabaseId)
        {
            // Both conditions are needed, because ClearCache and a failed load leave the id at
            // Guid.Empty with no list.
            return _cachedCompetitorRecordsList != null && _cachedCompetitorRecordsListCompetitorDatabaseId == competitorDatabaseId;
        }

        #region Rental Card Management

        /// <summary>
        /// Fixed in memory and never written to SQLite. Each entry pairs a card number with a
        /// label.
        /// </summary>
        private static readonly List<RentalCardRecord> _rentalCards = new List<RentalCardRecord>()
        {
            new RentalCardRecord() { CardNumber = "7206368", Label = "SI Test" },
            new RentalCardRecord() { CardNumber = "1400266", Label = "SI Test" },
            new RentalCardRecord() { CardNumber = "61296", Label = "Trainingssset" },
            new RentalCardRecord() { CardNumber = "62156", Label = "Trainingssset (f)" },
            new RentalCardRecord() { CardNumber = "62223", Label = "Trainingssset" },
            new RentalCardRecord() { CardNumber = "62232", Label = "Trainingssset" },
            new RentalCardRecord() { CardNumber = "64728", Label = "Trainingssset" },
            new RentalCardRecord() { CardNumber = "251781", Label = "Trainingssset" },
            new RentalCardRecord() { CardNumber = "251782", Label = "Trainingssset" },
            new RentalCardRecord() { CardNumber = "251783", Label = "Trainingssset (f)" },
            new RentalCardRecord() { CardNumber = "251784", Label = "Trainingssset (f)" },
            new RentalCardRecord() { CardNumber = "251785", Label = "Trainingssset" },
            new RentalCardRecord() { CardNumber = "251786", Label = "Trainingssset" },
            new RentalCardRecord() { CardNumber = "251787", Label = "Trainingssset" },
            new RentalCardRecord() { CardNumber = "251788", Label = "Trainingssset" },
            new RentalCardRecord() { CardNumber = "251789", Label = "Trainingssset" },
            new RentalCardRecord() { CardNumber = "251790", Label = "Trainingssset" },
            new RentalCardRecord() { CardNumber = "251791", Label = "Trainingssset" },
            new RentalCardRecord() { CardNumber = "251792", Label = "Trainingssset" },
            new RentalCardRecord() { CardNumber = "251793", Label = "Trainingssset" },
            new RentalCardRecord() { CardNumber = "251794", Label = "Trainingssset" },
            new RentalCardRecord() { CardNumber = "251795", Label = "Trainingssset" },
            new RentalCardRecord() { CardNumber = "251796", Label = "Trainingssset (f)" },
            new RentalCardRecord() { CardNumber = "251797", Label = "Trainingssset" },
            new RentalCardRecord() { CardNumber = "251798", Label = "Trainingssset" },
            new RentalCardRecord() { CardNumber = "251799", Label = "Trainingssset" },
            new RentalCardRecord() { CardNumber = "251800", Label = "Trainingssset" },
            new RentalCardRecord() { CardNumber = "413298", Label = "Trainingssset (?)" },
            new RentalCardRecord() { CardNumber = "2060321", Label = "Trainingssset" },
            new RentalCardRecord() { CardNumber = "2060322", Label = "Trainingssset" },
            new RentalCardRecord() { CardNumber = "2060323", Label = "Trainingssset" },
            new RentalCardRecord() { CardNumber = "2060324", Label = "Trainingssset" },
            new RentalCardRecord() { CardNumber = "2060325", Label = "Trainingssset" },
            new RentalCardRecord() { CardNumber = "2060326", Label = "Trainingssset" },
            new RentalCardRecord() { CardNumber = "2060327", Label = "Trainingssset" },
            new RentalCardRecord() { CardNumber = "2060328", Label = "Trainingssset" },
            new RentalCardRecord() { CardNumber = "2060329", Label = "Trainingssset" },
            new RentalCardRecord() { CardNumber = "2060330", Label = "Trainingssset" },
            new RentalCardRecord() { CardNumber = "63371", Label = "Auswertung" },
            new RentalCardRecord() { CardNumber = "57905", Label = "Auswertung" },
            new RentalCardRecord() { CardNumber = "224502", Label = "Auswertung" },
            new RentalCardRecord() { CardNumber = "2033830", Label = "Auswertung" },
            new RentalCardRecord() { CardNumber = "2800147", Label = "ComCard Up" },
            new RentalCardRecord() { CardNumber = "2800464", Label = "ComCard Up" },
            new RentalCardRecord() { CardNumber = "2800467", Label = "ComCard Up" },
            new RentalCardRecord() { CardNumber = "2800468", Label = "ComCard Up" },
            new RentalCardRecord() { CardNumber = "2800481", Label = "ComCard Up" },
            new RentalCardRecord() { CardNumber = "2800482", Label = "ComCard Up" },
            new RentalCardRecord() { CardNumber = "2800482", Label = "ComCard Up" },
            new RentalCardRecord() { CardNumber = "2800498", Label = "ComCard Up" },
            new RentalCardRecord() { CardNumber = "2800506", Label = "ComCard Up" },
            new RentalCardRecord() { CardNumber = "2800507", Label = "ComCard Up" },
            new RentalCardRecord() { CardNumber = "2800508", Label = "ComCard Up" },
            new RentalCardRecord() { CardNumber = "2800512", Label = "ComCard Up" },
        };

        /// <summary>
        /// Null or empty input returns null without a search. Otherwise the first entry whose card
        /// number is exactly equal is returned, or null when none matches.
        /// </summary>
        public static RentalCardRecord GetRentalCardRecordByCardNumber(string cardNumber)
        {
            if (string.IsNullOrEmpty(cardNumber))
                return null;
            return _rentalCards.Find(r => r.CardNumber.Equals(cardNumber));
        }

        /// <summary>
        /// True only when the card number is found in _rentalCards.
        /// </summary>
        public static bool IsRentalCard(string cardNumber)
        {
            return GetRentalCardRecordByCardNumber(cardNumber) != null;
        }
        #endregion

        /// <summary>
        /// Gets a databse connection with the correct flags.
        /// </summary>
        private static SQLiteConnection GetDatabaseConnection()
        {
            // A new connection is made on each call, and callers dispose it with using. The flags
            // create the file when it is missing and open it for reading and writing with full
            // mutexing. The last argument asks sqlite-net to store DateTime values as ticks.
            return new SQLiteConnection(GetDatabasePath(), SQLiteOpenFlags.Create | SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.FullMutex, true);
        }

        private static string GetDatabasePath()
        {
            // The path comes from AppManager on every call and is not cached here.
            return AppManager.StaticDatabasePath;
        }
    }
}
