/*
 * Keeps per-event copies of the course files (`index.json`, the map PNG, `courses.xml` and the
 * overlay zip) from the SPORTident Center in the app cache, in three folders: swap for downloads
 * in progress, latest for the last complete download, and imported for what the app displays.
 * `Initialize` must supply the context and `SetEvent` the event id before paths or downloads work.
 * `CheckForUpdatesAndStartDownloading` runs a background task that fetches the remote index and
 * compares its revision with the latest folder. If they differ, it deletes unlisted files,
 * downloads changed required files into swap, then moves them into latest and writes the index.
 * Afterwards the task imports course data into the event and copies latest into imported when
 * revision ids say so. `IsDownloading` blocks a second task and event changes, and two static
 * events report state and completion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using MiniReader.Entities.Center;
using MiniReader.Entities.Event;
using MiniReader.Entities.XML;
using MiniReader.Application.Event;
using MiniReader.Entities.XML.IofDefinitions;
using MiniReader.Helpers;

namespace MiniReader.Application.Center
{
    public static class OcadFileManager
    {
        private const string TAG = "OcadDownloader";
        /// <summary>
        /// Only these names from the remote index are downloaded; other listed files are ignored.
        /// Constants are substituted at compile time, so using them before their declaration is
        /// fine here.
        /// </summary>
        private static readonly string[] _requiredFiles = { "courses.xml", MAP_FILENAME, OVERLAYS_ZIP_FILENAME };
        public const string MAP_FILENAME = "map-1.png";
        /// <summary>
        /// Subfolder of the imported folder where the overlay zip is unpacked; each course overlay
        /// is `courses-svg/{courseId}.svg`.
        /// </summary>
        private const string LOCAL_OVERLAYS_FOLDER = "courses-svg/";
        private const string OVERLAYS_FILE_EXTENSION = ".svg";
        private const string LOCAL_TEMP_PREFIX = "ocad-swap";
        private const string LOCAL_LATEST_PREFIX = "ocad-latest";
        private const string LOCAL_IMPORTED_PREFIX = "ocad-imported";
        private const string CENTER_PREFIX = "ocad/";
        /// <summary>
        /// The index's revision id and modification time are kept as separate text files beside
        /// `index.json`; `GetLocalIndexFile` combines all three back into an `OcadIndexFile`.
        /// </summary>
        private const string REVISION_ID_FILENAME = "revision-id";
        private const string TIMESTAMP_FILENAME = "timestamp";
        private const string INDEX_FILENAME = "index.json";
        private const string COURSES_FILENAME = "courses.xml";
        private const string OVERLAYS_ZIP_FILENAME = "courses-svg.zip";

        [Serializable]
        public class InvalidStateException : Exception
        {
            public InvalidStateException(string message) : base(message) { }
            protected InvalidStateException(
                System.Runtime.Serialization.SerializationInfo info,
                System.Runtime.Serialization.StreamingContext context)
                : base(info, context) { }
        }

        [Serializable]
        public class DownloadFailedException : Exception
        {
            public DownloadFailedException(string message) : base(message) { }
            protected DownloadFailedException(
                System.Runtime.Serialization.SerializationInfo info,
                System.Runtime.Serialization.StreamingContext context)
                : base(info, context) { }
        }

        [Serializable]
        public class ImportFailedException : Exception
        {
            public ImportFailedException(string message) : base(message) { }
            protected ImportFailedException(
                System.Runtime.Serialization.SerializationInfo info,
                System.Runtime.Serialization.StreamingContext context)
                : base(info, context) { }
        }

        /// <summary>
        /// Needed by `EventDirectory`, so every path helper depends on `Initialize` having run.
        /// </summary>
        private static Android.Content.Context _context;
        private static bool _isDownloading;

        /// <summary>
        /// `Guid.Empty` until `SetEvent` is called; `StartDownloadTask` and `IsOnlineDataAvailable`
        /// check for it.
        /// </summary>
        public static Guid EventId { get; private set; }

        /// <summary>
        /// Queries the database on each access, so every use sees the record's current values.
        /// </summary>
        private static EventRecord EventRecord => EventDatabase.GetEventRecord(EventId);

        /// <summary>
        /// Cache path for the current event; each prefix folder lives under it.
        /// </summary>
        private static string EventDirectory =>
            new Java.IO.File(_context.CacheDir, $"/events/{EventId}").AbsolutePath;

        public static event EventHandler IsDownloadingStateChanged;

        /// <summary>
        /// Raises `IsDownloadingStateChanged` only when the value actually flips; setting true
        /// twice raises it once.
        /// </summary>
        public static bool IsDownloading
        {
            get { return _isDownloading; }
            private set
            {
                var changed = _isDownloading != value;
                _isDownloading = value;
                if (changed)
                    OnIsDownloadingStateChanged();
            }
        }

        public static event EventHandler DownloadTaskCompleted;


        /// <summary>
        /// Sets the context to get local file path.
        /// </summary>
        public static void Initialize(Android.Content.Context context)
        {
            _context = context;
        }

        /// <summary>
        /// Sets the current event id to get event specific files.
        /// </summary>
        /// <exception cref="InvalidStateException"></exception>
        public static void SetEvent(Guid eventId)
        {
            // Setting the same id returns even during a download; a different id during a download
            // throws.
            if (EventId.Equals(eventId))
                return;

            if (IsDownloading)
                throw new InvalidStateException("Cannot change event while download is in progress.");

            EventId = eventId;
        }

        /// <summary>
        /// Starts a thread to check for new ocad data.
        /// The thread will download the required files and saves them to local storage as soon
        /// local data is not up to date.
        /// </summary>
        public static void CheckForUpdatesAndStartDownloading()
        {
            // Returns at once; the work runs on a background task, and nothing starts if
            // `StartDownloadTask`'s preconditions fail.
            StartDownloadTask();
        }

        /// <summary>
        /// Checks if local ocad data is up to date with Sportident Center. The method returned false
        /// for the first time the indexFile.json does not exist locally, or as soon as the revision
        /// of the files does not match with Sportident Center.
        /// </summary>
        public static bool IsLocalDataUpToDate() => IsLocalDataUpToDate(out _);

        public static bool IsMapAvailableForImport() =>
            File.Exists(GetLocalLatestPath(INDEX_FILENAME)) && File.Exists(GetLocalLatestPath(MAP_FILENAME));

        public static bool IsMapAvailableForDisplay() =>
            File.Exists(GetLocalImportedPath(INDEX_FILENAME)) && File.Exists(GetLocalImportedPath(MAP_FILENAME));

        public static DateTime GetLocalLatestModificationDateTime() =>
            GetLocalModificationDateTime(LOCAL_LATEST_PREFIX);

        public static string GetLocalLatestIndexRevisionId() =>
            GetLocalIndexRevisionId(LOCAL_LATEST_PREFIX);

        public static string GetLocalImportedIndexRevisionId() =>
            GetLocalIndexRevisionId(LOCAL_IMPORTED_PREFIX);

        public static string GetLocalLatestCoursesRevisionId() =>
            GetLocalRevisionId(LOCAL_LATEST_PREFIX, COURSES_FILENAME);

        /// <summary>
        /// The index's own revision lives in the `revision-id` file. Any other name is looked up
        /// among the parsed index entries, returning null if the index is missing or the name is
        /// not listed.
        /// </summary>
        private static string GetLocalRevisionId(string prefix, string fileName)
        {
            if (fileName == INDEX_FILENAME)
                return GetLocalIndexRevisionId(prefix);

            var indexFile = GetLocalIndexFile(prefix);
            if (indexFile == null)
                return null;

            var file = indexFile.Files.FirstOrDefault(f => f.Name == fileName);
            return file?.RevisionId;
        }

        public static bool IsFileListAccessible()
        {
            // A null list from the Center is treated as no access to the event's `ocad/` files.
            var fileList = SportidentCenter.Event.GetPrivateFilesList(EventRecord.EventSettings.CenterEventId, CENTER_PREFIX);
            return fileList != null;
        }

        /// <summary>
        /// True only when the event record holds an index revision, latest matches it, and imported
        /// does not. For example, record "r2", latest "r2", imported "r1" gives true, so latest
        /// must be copied to imported.
        /// </summary>
        public static bool LatestFilesNeedToBeImported()
        {
            var latestIndexRevisionId = GetLocalIndexRevisionId(LOCAL_LATEST_PREFIX);
            var importedIndexRevisionId = GetLocalIndexRevisionId(LOCAL_IMPORTED_PREFIX);

            var sportidentCenterIndexRevisionId = EventRecord.ClassCourseData.ImportedIndexRevisionId;

            return sportidentCenterIndexRevisionId != null &&
                   latestIndexRevisionId == sportidentCenterIndexRevisionId &&
                   importedIndexRevisionId != sportidentCenterIndexRevisionId;
        }

        public static bool IsNewLocalCourseDataAvailable()
        {
            var latestCoursesRevisionId = GetLocalLatestCoursesRevisionId();
            var importedCoursesRevisionId = EventRecord.ClassCourseData.ImportedCoursesRevisionId;
            // False when latest has no courses revision; otherwise true whenever it differs from
            // the revision the event last imported, including when none was imported.
            return latestCoursesRevisionId != null && latestCoursesRevisionId != importedCoursesRevisionId;
        }

        public static string GetMapFilename()
        {
            return GetLocalImportedPath(MAP_FILENAME);
        }

        public static string GetImportedCourseOverlayPath(string courseId)
        {
            // For courseId "A" this gives `<event>/ocad-imported/courses-svg/A.svg`.
            return GetLocalImportedPath(LOCAL_OVERLAYS_FOLDER + courseId + OVERLAYS_FILE_EXTENSION);
        }

        /// <summary>
        /// Reads `courses.xml` from latest, not imported. A missing file, or any read or XML error,
        /// is logged and returns null.
        /// </summary>
        public static CourseData GetCourseData()
        {
            var courseDataFile = GetLocalLatestPath(COURSES_FILENAME);

            if (!File.Exists(courseDataFile))
            {
                Logger.Warn(TAG, "GetCourseData", "CourseDataFile does not exist.");
                return null;
            }

            try
            {
                var serializer = new XmlSerializer(typeof(CourseData));
                using (var fileStream = new FileStream(courseDataFile, FileMode.Open))
                {
                    var courseData = (CourseData)serializer.Deserialize(fileStream);
                    return courseData;
                }
            }
            catch (Exception e)
            {
                Logger.Warn(TAG, "GetCourseData", e.Message);
                return null;
            }
        }

        public static bool IsOnlineDataAvailable()
        {
            // Fails before any network call when no event is set.
            if (EventId == Guid.Empty)
                throw new InvalidStateException("Cannot check state if event is not set.");

            return CheckIfIndexFileForDownloadExists();
        }

        /// <summary>
        /// Rebuilds the imported folder from latest. It clears the folder, copies the courses file
        /// and the three index files, and adds the map only if the index lists it. The copy results
        /// are not checked, so a failed copy does not stop the rest.
        /// </summary>
        public static void TryToImportLocalFiles()
        {
            var indexFile = GetLocalIndexFile(LOCAL_LATEST_PREFIX);
            if (indexFile == null)
                return;

            var requiredFiles = new List<string> { COURSES_FILENAME, REVISION_ID_FILENAME, TIMESTAMP_FILENAME, INDEX_FILENAME };

            if (indexFile.Files.Any(f => f.Name == MAP_FILENAME))
                requiredFiles.Add(MAP_FILENAME);

            FileHelper.ClearDirectoryIfExists(GetLocalImportedPath());
            foreach (var file in requiredFiles)
                FileHelper.TryToCopyFile(GetLocalLatestPath(file), GetLocalImportedPath(file));

            // Overlays are unpacked rather than copied, so imported holds individual SVGs, not the
            // zip.
            if (indexFile.Files.Any(f => f.Name == OVERLAYS_ZIP_FILENAME))
            {
                var sourceFile = GetLocalLatestPath(OVERLAYS_ZIP_FILENAME);
                var targetFolder = GetLocalImportedPath(LOCAL_OVERLAYS_FOLDER);
                ZipHelper.TryToUnpackZipFile(sourceFile, targetFolder);
            }

            // Rewriting the index data gives imported the same revision id as latest, which
            // `LatestFilesNeedToBeImported` compares.
            TryToSaveIndexFile(LOCAL_IMPORTED_PREFIX, indexFile);
        }

        public static void DeleteDownloadedMapFileForDebugging()
        {
            FileHelper.DeleteFileIfExists(GetLocalLatestPath(MAP_FILENAME));
        }

        public static void DeleteImportedMapFileForDebugging()
        {
            FileHelper.DeleteFileIfExists(GetLocalImportedPath(MAP_FILENAME));
        }

        public static void DeleteImportedOverlayFilesForDebugging()
        {
            FileHelper.ClearDirectoryIfExists(GetLocalImportedPath(LOCAL_OVERLAYS_FOLDER));
        }

        public static void DeleteAllImportedFilesForDebugging()
        {
            FileHelper.ClearDirectoryIfExists(GetLocalImportedPath());
        }

        public static void DeleteAllCachedFilesForDebugging()
        {
            FileHelper.ClearDirectoryIfExists(EventDirectory);
        }

        /// <summary>
        /// Compares latest with the revision recorded on the event, not with the imported folder;
        /// this decides whether the course data import is attempted.
        /// </summary>
        private static bool IsNewLocalDataAvailable()
        {
            var latestIndexRevisionId = GetLocalIndexRevisionId(LOCAL_LATEST_PREFIX);
            var importedIndexRevisionId = EventRecord.ClassCourseData.ImportedIndexRevisionId;

            return latestIndexRevisionId != null && latestIndexRevisionId != importedIndexRevisionId;
        }

        /// <summary>
        /// Throws when the Center does not list the index, and `DownloadIndexFile` may throw too.
        /// With no local index the result is false, but `newIndexFile` is still set for the
        /// download.
        /// </summary>
        private static bool IsLocalDataUpToDate(out OcadIndexFile newIndexFile)
        {
            if (!IsOnlineDataAvailable())
                throw new DownloadFailedException("Could not retrieve index file.");

            newIndexFile = DownloadIndexFile();

            var localIndexFile = GetLocalIndexFile(LOCAL_LATEST_PREFIX);
            return localIndexFile != null && newIndexFile.RevisionId == localIndexFile.RevisionId;
        }

        private static OcadIndexFile DownloadIndexFile()
        {
            var response = SportidentCenter.Event.GetPrivateFileWithMetadata(EventRecord.EventSettings.CenterEventId, GetCenterPath(INDEX_FILENAME));

            if (response == null)
                throw new DownloadFailedException("Failed to download index file.");

            // The parse result is ignored; a null `indexFile` is what signals failure.
            OcadIndexFile.TryParse(response.revisionId, response.modificationDateTime, response.content, out var indexFile);

            if (indexFile == null)
                throw new DownloadFailedException("Failed to download index file.");

            return indexFile;
        }


        private static bool CheckIfIndexFileForDownloadExists()
        {
            // Requires an entry whose name equals the full index path; a null list counts as no
            // index.
            var eventFileList = SportidentCenter.Event.GetPrivateFilesList(EventRecord.EventSettings.CenterEventId, GetCenterPath(INDEX_FILENAME));

            if (eventFileList != null)
                return eventFileList.Any(f => f.name == GetCenterPath(INDEX_FILENAME));

            return false;
        }

        private static void StartDownloadTask()
        {
            // Skips silently when no event is set, a task is already running, or the user may not
            // download course data; no completion event is raised then.
            if (EventId == Guid.Empty || IsDownloading || !SportidentCenter.CurrentUser.MayDownloadCourseData)
                return;

            // Set before the task starts, so a call during startup already returns early.
            IsDownloading = true;
            new System.Threading.Tasks.Task(() =>
            {
                AppManager.ShowDebugToast("Checking for new course data ...");
                try
                {
                    // A return here still runs `finally`, so the import checks run both when data
                    // is up to date and after a failed download.
                    if (IsLocalDataUpToDate(out var newIndexFile))
                        return;

                    AppManager.ShowDebugToast("Downloading map files ...");
                    DeleteObsoleteFiles(newIndexFile);
                    DownloadAllRequiredFiles(newIndexFile);

                }
                catch (Exception e)
                {
                    Logger.Warn(TAG, "StartDownloadTask", e);
                }
                finally
                {
                    // Imports course data into the event first, then syncs the imported folder,
                    // then clears `IsDownloading` and raises `DownloadTaskCompleted`.
                    if (IsNewLocalDataAvailable())
                    {
                        AppManager.ShowDebugToast("Trying to import course data ...");
                        TryToImportCourseData();
                    }

                    if (LatestFilesNeedToBeImported())
                    {
                        AppManager.ShowDebugToast("Importing map files ...");
                        TryToImportLocalFiles();
                    }

                    IsDownloading = false;
                    OnDownloadTaskCompleted();
                }
            }).Start();
        }

        /// <summary>
        /// Removes files from latest whose names are not in the new index, keeping the three index
        /// files. If the old index listed "old.png" and the new one does not, "old.png" is deleted.
        /// </summary>
        private static void DeleteObsoleteFiles(OcadIndexFile newIndexFile)
        {
            var localFiles = FileHelper.GetAllFilesInDirectory(GetLocalLatestPath());
            foreach (var localFile in localFiles)
            {
                var fileName = Path.GetFileName(localFile);

                if (fileName != INDEX_FILENAME &&
                    fileName != REVISION_ID_FILENAME &&
                    fileName != TIMESTAMP_FILENAME &&
                    newIndexFile.Files.Any(f => f.Name == fileName) == false)
                    FileHelper.DeleteFileIfExists(localFile);
            }
        }

        /// <summary>
        /// Writes every file into swap first. A null download or failed write throws before
        /// anything moves, so latest keeps its previous files. Only after all succeed does
        /// `MoveTemporaryFiles` run.
        /// </summary>
        private static void DownloadAllRequiredFiles(OcadIndexFile newIndexFile)
        {
            var itemsToDownload = GetListOfFilesToDownload(newIndexFile);

            foreach (var item in itemsToDownload)
            {
                var bytes = DownloadFile(GetCenterPath(item.Name), item.RevisionId);
                var downloadTarget = GetLocalTempPath(item.Name);

                if (bytes == null || !FileHelper.TryToWriteFile(downloadTarget, bytes))
                    throw new DownloadFailedException("Failed to download file.");
            }

            MoveTemporaryFiles(newIndexFile, itemsToDownload);
        }

        /// <summary>
        /// With no local index, every required file is fetched. Otherwise a file is fetched if it
        /// is absent from the local index, missing on disk, or has a different revision. For
        /// example, local map "r1" versus new "r2" is fetched, while an unchanged courses file that
        /// is present is skipped.
        /// </summary>
        private static OcadIndexFile.OcadIndexFileItem[] GetListOfFilesToDownload(OcadIndexFile newIndexFile)
        {
            var localIndexFile = GetLocalLatestIndexFile();
            if (localIndexFile == null)
                return newIndexFile.Files.Where(f => IsRequiredFile(f.Name)).ToArray();

            return newIndexFile.Files.Where(f => IsRequiredFile(f.Name)).Where(f =>
                    localIndexFile.Files.Any(l => l.Name == f.Name) == false ||
                    File.Exists(GetLocalLatestPath(f.Name)) == false ||
                    localIndexFile.Files.First(l => l.Name == f.Name).RevisionId != f.RevisionId).ToArray();
        }

        /// <summary>
        /// The index files are deleted first, so a failure before `TryToSaveIndexFile` leaves
        /// latest with no index rather than an index describing files that were never moved.
        /// </summary>
        private static void MoveTemporaryFiles(OcadIndexFile indexFile, OcadIndexFile.OcadIndexFileItem[] downloadedFiles)
        {
            DeleteIndexFileIfExists(LOCAL_LATEST_PREFIX);

            foreach (var file in downloadedFiles)
            {
                if (!FileHelper.TryToMoveFile(GetLocalTempPath(file.Name), GetLocalLatestPath(file.Name)))
                    throw new DownloadFailedException("Failed to write file.");
            }

            if (!TryToSaveIndexFile(LOCAL_LATEST_PREFIX, indexFile))
                throw new DownloadFailedException("Failed to write index file.");
        }

        /// <summary>
        /// Both static events are raised with null sender and null args.
        /// </summary>
        private static void OnIsDownloadingStateChanged() => IsDownloadingStateChanged?.Invoke(null, null);

        private static void OnDownloadTaskCompleted() => DownloadTaskCompleted?.Invoke(null, null);

        /// <summary>
        /// Runs only if `EventManager` is on this same event and the courses file and both revision
        /// ids exist. A changed courses revision triggers a full course import; otherwise only the
        /// recorded revision ids are updated. Errors are logged, not rethrown.
        /// </summary>
        private static void TryToImportCourseData()
        {
            if (EventManager.EventId != EventId)
                return;

            var latestIndexRevisionId = GetLocalLatestIndexRevisionId();
            var latestCoursesRevisionId = GetLocalLatestCoursesRevisionId();
            var courseData = GetCourseData();

            if (courseData == null || latestIndexRevisionId == null || latestCoursesRevisionId == null)
                return;

            try
            {
                if (IsNewLocalCourseDataAvailable())
                    EventManager.Classes.ImportCourseDataIfEventIdMatchesAndEventHasNotStarted(EventId, courseData, latestIndexRevisionId, latestCoursesRevisionId, IsMapAvailableForImport());
                else
                    EventManager.Classes.UpdateImportedIndexRevisionIdIfRequiredAndAllowed(EventId, latestIndexRevisionId, latestCoursesRevisionId, IsMapAvailableForImport());

            }
            catch (Exception e)
            {
                Logger.Warn(TAG, "TryToImportCourseData", e);
            }
        }

        private static OcadIndexFile GetLocalLatestIndexFile() => GetLocalIndexFile(LOCAL_LATEST_PREFIX);

        /// <summary>
        /// Rebuilds an index from the `revision-id`, `timestamp` and `index.json` files under the
        /// given prefix.
        /// </summary>
        private static OcadIndexFile GetLocalIndexFile(string prefix)
        {
            var revisionId = GetLocalIndexRevisionId(prefix);
            var modificationDateTime = GetLocalModificationDateTime(prefix);
            var content = FileHelper.ReadAllBytesIfFileExists(GetLocalPath(prefix, INDEX_FILENAME));
            OcadIndexFile.TryParse(revisionId, modificationDateTime, content, out var indexFile);
            return indexFile;
        }

        private static DateTime GetLocalModificationDateTime(string prefix)
        {
            var timestampString = FileHelper.ReadAllTextIfFileExists(GetLocalPath(prefix, TIMESTAMP_FILENAME));

            // The file holds Unix seconds as text. A missing file or non-numeric text gives
            // `DateTime.MinValue`.
            if (timestampString == null || !long.TryParse(timestampString, out var timestamp))
                return DateTime.MinValue;

            return TimeHelper.GetUtcDateTimeFromUnixTime(timestamp);
        }

        private static string GetLocalIndexRevisionId(string prefix) =>
            FileHelper.ReadAllTextIfFileExists(GetLocalPath(prefix, REVISION_ID_FILENAME));

        private static byte[] DownloadFile(string filePath, string revisionId)
        {
            return SportidentCenter.Event.GetPrivateFile(EventRecord.EventSettings.CenterEventId, filePath, revisionId);
        }

        private static void DeleteIndexFileIfExists(string prefix)
        {
            FileHelper.DeleteFileIfExists(GetLocalPath(prefix, INDEX_FILENAME));
            FileHelper.DeleteFileIfExists(GetLocalPath(prefix, REVISION_ID_FILENAME));
            FileHelper.DeleteFileIfExists(GetLocalPath(prefix, TIMESTAMP_FILENAME));
        }

        /// <summary>
        /// Writes the timestamp, revision id and content in that order. `&amp;&amp;` stops at the
        /// first failed write and returns false, leaving earlier writes in place.
        /// </summary>
        private static bool TryToSaveIndexFile(string prefix, OcadIndexFile indexFile) =>
            FileHelper.TryToWriteFile(GetLocalPath(prefix, TIMESTAMP_FILENAME),
                TimeHelper.GetUtcUnixTimeFromDateTime(indexFile.ModificationDateTime).ToString()) &&
            FileHelper.TryToWriteFile(GetLocalPath(prefix, REVISION_ID_FILENAME), indexFile.RevisionId) &&
            FileHelper.TryToWriteFile(GetLocalPath(prefix, INDEX_FILENAME), indexFile.Content);

        private static bool IsRequiredFile(string fileName) => _requiredFiles.Contains(fileName);

        /// <summary>
        /// The empty default yields the folder itself, as used when clearing or listing a whole
        /// prefix.
        /// </summary>
        private static string GetLocalPath(string prefix, string fileName = "") =>
            Path.Combine(EventDirectory, prefix, fileName);

        private static string GetLocalTempPath(string fileName = "") =>
            Path.Combine(EventDirectory, LOCAL_TEMP_PREFIX, fileName);

        private static string GetLocalLatestPath(string fileName = "") =>
            Path.Combine(EventDirectory, LOCAL_LATEST_PREFIX, fileName);

        private static string GetLocalImportedPath(string fileName = "") =>
            Path.Combine(EventDirectory, LOCAL_IMPORTED_PREFIX, fileName);

        /// <summary>
        /// Center paths look like `ocad/index.json`; `Path.Combine` uses Android's "/" separator.
        /// </summary>
        private static string GetCenterPath(string fileName = "") =>
            Path.Combine(CENTER_PREFIX, fileName);
    }

    public class AppIsOutOfDateException : Exception
    {
        public AppIsOutOfDateException() : base()
        {
        }
    }

}
