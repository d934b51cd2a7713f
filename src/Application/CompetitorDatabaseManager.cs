/*
 * Synchronises locally stored competitor databases with SportidentCenter in both directions, for
 * users allowed to do so. A download fetches the center's list and deletes local databases missing
 * from it. It then imports unknown databases in full, asks for only the changes since LastDownload
 * for known ones, and raises UpdateCompleted afterwards. An upload sends, per local database, only
 * the competitors changed after LastUpload and stamps LastUpload on success. Both directions take
 * the same lock, so an upload never runs during a download, and the LastDownload and LastUpload
 * stamps on each record decide what the next run exchanges.
 */
using MiniReader.Application.Event;
using MiniReader.Entities.Center;
using MiniReader.Entities.Event;
using MiniReader.Helpers;
using SPORTident;
using System;
using System.Collections.Generic;
using System.Linq;
using static MiniReader.Entities.Event.CompetitorDatabaseRecord;
using CenterClasses = global::center;

namespace MiniReader.Application
{
    public static class CompetitorDatabaseManager
    {
        /// <summary>
        /// Raised with a null sender and null args, and only when a download run reaches its end. A
        /// missing permission or a null list skips it.
        /// </summary>
        public static event EventHandler UpdateCompleted;

        public static void DownloadCompetitorDatabases()
        {
            if (!SportidentCenter.CurrentUser.MaySynchronizeCompetitorDatabases) return;

            AppManager.ShowDebugToast("Downloading competitor databases ...");
            lock (_updateInProgressLock)
            {
                // A null list aborts the whole download before anything local is deleted. An empty
                // array, by contrast, would mark every local database as obsolete.
                CompetitorDatabaseGetResponse[] competitorDatabases = SportidentCenter.CompetitorDatabases.GetCompetitorDatabases(SportidentCenter.CurrentUser.UserId);
                if (competitorDatabases == null)
                    return;

                // Both steps use the same response. Deletion removes only local records whose Id
                // is absent from it, so it never touches a database the import step is about to
                // handle.
                DeleteObsoleteCompetitorDatabaseRecords(competitorDatabases);
                ImportAndUpdateCompetitorDatabaseRecords(competitorDatabases);
            }
            // Raised outside the lock so handlers run without holding it. The early return above
            // means it fires only when the list was fetched.
            OnUpdateCompleted();
        }

        public static void UploadCompetitorDatabases()
        {
            if (!SportidentCenter.CurrentUser.MaySynchronizeCompetitorDatabases) return;

            AppManager.ShowDebugToast("Uploading competitor databases ...");
            List<CompetitorDatabaseRecord> competitorDatabaseRecords = StaticDatabase.GetAllCompetitorDatabaseRecords();
            // Each record is uploaded by Id, and the upload re-reads it under the lock. Changes
            // made between this listing and the upload are therefore still included.
            foreach (CompetitorDatabaseRecord competitorDatabaseRecord in competitorDatabaseRecords)
                UploadCompetitorDatabase(competitorDatabaseRecord.Id);
        }

        private static void UploadCompetitorDatabase(Guid competitorDatabaseId)
        {
            if (!SportidentCenter.CurrentUser.MaySynchronizeCompetitorDatabases) return;

            lock (_updateInProgressLock)
            {
                CompetitorDatabaseRecord competitorDatabaseRecord = StaticDatabase.GetCompetitorDatabaseRecord(competitorDatabaseId);
                // Null here means there is nothing to send: the record is gone, the count query
                // returned -1, or no competitor changed since LastUpload.
                CenterClasses.CompetitorDatabase competitorDatabaseUpdateObject = CreateCompetitorDatabaseUpdateObject(competitorDatabaseRecord);
                if (competitorDatabaseUpdateObject == null)
                    return;

                // The request time, not the completion time, becomes LastUpload, and only after
                // the center accepts the update. A failed post leaves LastUpload as it was, so the
                // same changes are offered again next time.
                DateTime timeOfUpdateRequest = DateTime.Now;
                bool updateSuccessful = SportidentCenter.CompetitorDatabases.PostCompetitorDatabaseUpdate(SportidentCenter.CurrentUser.UserId, competitorDatabaseUpdateObject);
                if (updateSuccessful)
                {
                    competitorDatabaseRecord.LastUpload = timeOfUpdateRequest;
                    StaticDatabase.UpdateCompetitorDatabaseRecord(competitorDatabaseRecord);
                }
            }
        }

        private static void ImportAndUpdateCompetitorDatabaseRecords(CompetitorDatabaseGetResponse[] competitorDatabases)
        {
            foreach (CompetitorDatabaseGetResponse competitorDatabase in competitorDatabases)
            {
                // A null result is treated as a database new to this device and selects the
                // full-import branch.
                CompetitorDatabaseRecord competitorDatabaseRecord = StaticDatabase.GetCompetitorDatabaseRecord(competitorDatabase.uuid);
                // Taken before the request and stored as LastDownload, so the next run asks for
                // changes since this moment.
                DateTime timeOfDownloadRequest = DateTime.Now;
                if(competitorDatabaseRecord == null)
                { // New competitor database
                    CompetitorDatabaseGetResponse competitorDatabaseDump = SportidentCenter.CompetitorDatabases.GetCompetitorDatabase(SportidentCenter.CurrentUser.UserId, competitorDatabase.uuid);
                    if (competitorDatabaseDump != null)
                        ImportCompetitorDatabase(competitorDatabaseDump, timeOfDownloadRequest);
                }
                else
                { // Existing competitor database
                    // Passing the stored LastDownload asks for changes since the previous
                    // download. The response is applied as a delta through its deletedUuids and
                    // competitors.
                    CompetitorDatabaseGetResponse competitorDatabaseChange = SportidentCenter.CompetitorDatabases.GetCompetitorDatabase(SportidentCenter.CurrentUser.UserId, competitorDatabase.uuid, competitorDatabaseRecord.LastDownload);
                    if (competitorDatabaseChange != null)
                        UpdateCompetitorDatabase(competitorDatabaseRecord, competitorDatabaseChange, timeOfDownloadRequest);
                }
            }
        }

        private static void DeleteObsoleteCompetitorDatabaseRecords(CompetitorDatabaseGetResponse[] competitorDatabases)
        {
            // Find all competitor databases that do not exist anymore on the center
            List<CompetitorDatabaseRecord> localCompetitorDatabaseRecords = StaticDatabase.GetAllCompetitorDatabaseRecords();
            // Example: local Ids {A, B, C} checked against center uuids {A, C} mark only B as
            // obsolete.
            List<CompetitorDatabaseRecord> localObsoleteCompetitorDatabaseRecords = localCompetitorDatabaseRecords.FindAll(r => !competitorDatabases.Any(db => db.uuid == r.Id));
            localObsoleteCompetitorDatabaseRecords.ForEach(r => StaticDatabase.DeleteCompetitorDatabaseRecord(r.Id));
        }

        private static void ImportCompetitorDatabase(CompetitorDatabaseGetResponse competitorDatabase, DateTime timeOfDownloadRequest)
        {
            CompetitorDatabaseRecord competitorDatabaseRecord = CreateCompetitorDatabaseRecord(competitorDatabase);
            competitorDatabaseRecord.LastDownload = timeOfDownloadRequest;

            // All competitor records are built before anything is written. The database record is
            // then inserted ahead of its competitors, which carry its Id.
            CompetitorRecord[] competitorRecords = new CompetitorRecord[competitorDatabase.competitors.Length];
            for (int i = 0; i < competitorDatabase.competitors.Length; i++)
            {
                CompetitorDatabaseGetResponse.Competitor competitor = competitorDatabase.competitors[i];
                competitorRecords[i] = CreateCompetitorRecord(competitor, competitorDatabaseRecord.Id);
            }

            StaticDatabase.InsertCompetitorDatabaseRecord(competitorDatabaseRecord);
            StaticDatabase.InsertCompetitorRecords(competitorRecords);
        }

        private static CompetitorDatabaseRecord CreateCompetitorDatabaseRecord(CompetitorDatabaseGetResponse competitorDatabase)
        {
            return new CompetitorDatabaseRecord
            {
                Id = competitorDatabase.uuid,
                CenterUserId = SportidentCenter.CurrentUser.UserId,
                Type = CenterTypeToCompetitorDatabaseType(competitorDatabase.type),
                Name = competitorDatabase.name,
                LastModification = competitorDatabase.lastModification,
            };
        }

        private static CompetitorRecord CreateCompetitorRecord(CompetitorDatabaseGetResponse.Competitor competitor, Guid competitorDatabaseId)
        {
            return new CompetitorRecord
            {
                Id = competitor.uuid,
                CompetitorDatabaseId = competitorDatabaseId,
                CardNumber = competitor.cardNumber,
                FirstName = competitor.firstName,
                FamilyName = competitor.lastName,
                PersonalData = new CompetitorPersonalData
                {
                    MemberId = competitor.memberId,
                    Sex = competitor.sex,
                    YearOfBirth = competitor.yearOfBirth,
                    Organisation = competitor.organisation,
                    City = competitor.city,
                },
                LastModification = competitor.lastModification
            };
        }

        private static void UpdateCompetitorDatabase(CompetitorDatabaseRecord competitorDatabaseRecord, CompetitorDatabaseGetResponse competitorDatabase, DateTime timeOfDownloadRequest)
        {
            // Update timestamps

            competitorDatabaseRecord.LastDownload = timeOfDownloadRequest;

            // LastUpload moves to the download time only when no local competitor changed since
            // the last upload. With pending local changes, or a null query result, it stays put so
            // those changes still get uploaded.
            List<CompetitorRecord> competitorRecordsWithChanges = StaticDatabase.GetCompetitorRecordsThatAreOutOfSyncWithCenter(competitorDatabaseRecord.Id, competitorDatabaseRecord.LastUpload);
            if (competitorRecordsWithChanges != null && competitorRecordsWithChanges.Count == 0)
                competitorDatabaseRecord.LastUpload = timeOfDownloadRequest;

            // CenterUserId is overwritten with the current user on every update.
            competitorDatabaseRecord.CenterUserId = SportidentCenter.CurrentUser.UserId;

            // Update database meta data

            if (competitorDatabaseRecord.LastModification < competitorDatabase.lastModification)
            {
                // Name and LastModification change only if the center's copy is newer. An equal or
                // older center timestamp keeps the local name.
                competitorDatabaseRecord.Name = competitorDatabase.name;
                competitorDatabaseRecord.LastModification = competitorDatabase.lastModification;
            }            

            // Deletions are applied before inserts and updates. The database record is written
            // last, carrying the new timestamps.
            DeleteObsoleteCompetitorRecords(competitorDatabaseRecord, competitorDatabase.deletedUuids);
            UpdateCompetitorRecords(competitorDatabaseRecord, competitorDatabase.competitors);

            StaticDatabase.UpdateCompetitorDatabaseRecord(competitorDatabaseRecord);
        }

        private static void DeleteObsoleteCompetitorRecords(CompetitorDatabaseRecord competitorDatabaseRecord, Guid[] deletedCompetitorRecordIds)
        {
            foreach (Guid deletedCompetitorRecordId in deletedCompetitorRecordIds)
                StaticDatabase.DeleteCompetitorRecord(deletedCompetitorRecordId);
        }

        private static void UpdateCompetitorRecords(CompetitorDatabaseRecord competitorDatabaseRecord, CompetitorDatabaseGetResponse.Competitor[] competitors)
        {
            foreach (CompetitorDatabaseGetResponse.Competitor competitorChange in competitors)
            {
                // Looked up by competitor uuid. A null result means the competitor is new to this
                // device and is inserted.
                CompetitorRecord competitorRecord = StaticDatabase.GetCompetitorRecord(competitorChange.uuid);

                // Insert competitor
                if (competitorRecord == null)
                {
                    StaticDatabase.InsertCompetitorRecord(CreateCompetitorRecord(competitorChange, competitorDatabaseRecord.Id));
                }
                // Update competitor
                else if (competitorRecord.LastModification.ToUniversalTime() < competitorChange.lastModification.ToUniversalTime())
                { // LastModification time of center has no milliseconds precision. That's why we have to compare and update individually instead of updating the whole competitor.
                    // Example: local 10:00:00.450 UTC against center 10:00:01 UTC is older, so
                    // these fields are overwritten and take the center's timestamp. A center value
                    // of 10:00:00 is not newer and leaves the record alone.
                    competitorRecord.CardNumber = competitorChange.cardNumber;
                    competitorRecord.FirstName = competitorChange.firstName;
                    competitorRecord.FamilyName = competitorChange.lastName;
                    competitorRecord.PersonalData.MemberId = competitorChange.memberId;
                    competitorRecord.PersonalData.Sex = competitorChange.sex;
                    competitorRecord.PersonalData.YearOfBirth = competitorChange.yearOfBirth;
                    competitorRecord.PersonalData.Organisation = competitorChange.organisation;
                    competitorRecord.PersonalData.City = competitorChange.city;
                    competitorRecord.LastModification = competitorChange.lastModification;
                    StaticDatabase.UpdateCompetitorRecord(competitorRecord);
                }
            }
        }

        private static CompetitorDatabaseType CenterTypeToCompetitorDatabaseType(string type)
        {
            return type switch
            {
                "AUTO_GENERATED" => CompetitorDatabaseType.AutoGenerated,
                _ => CompetitorDatabaseType.Imported
            };
        }

        private static string CompetitorDatabaseTypeToCenterType(CompetitorDatabaseType type)
        {
            return type switch
            {
                CompetitorDatabaseType.AutoGenerated => "AUTO_GENERATED",
                _ => "IMPORTED"
            };
        }

        private static CenterClasses.CompetitorDatabase CreateCompetitorDatabaseUpdateObject(CompetitorDatabaseRecord competitorDatabaseRecord)
        {
            if (competitorDatabaseRecord == null)
                return null;

            // When LastUploadUnix is 0, the cutoff is moved one second past LastUpload. Otherwise
            // LastUpload is the lower bound for changed competitors as it stands.
            DateTime lastUpload = competitorDatabaseRecord.LastUploadUnix == 0 ? competitorDatabaseRecord.LastUpload.AddSeconds(1) : competitorDatabaseRecord.LastUpload;
            List<CompetitorRecord> competitorRecordsWithChanges = StaticDatabase.GetCompetitorRecordsThatAreOutOfSyncWithCenter(competitorDatabaseRecord.Id, lastUpload);
            // Total number of competitors in the database. A value of -1 is treated as a failed
            // count and stops the upload.
            int competitorRecordsCount = StaticDatabase.GetCompetitorRecordsCount(competitorDatabaseRecord.Id);
            if (competitorRecordsCount == -1 || competitorRecordsWithChanges == null || competitorRecordsWithChanges.Count == 0)
                return null;

            // filteredByModifiedSince is the earliest LastModification among the changed records;
            // for example, changes at 10:00, 10:05 and 10:02 give 10:00. competitorsTotalCount
            // carries the full count, not just the changed records.
            CenterClasses.CompetitorDatabase updateData = new CenterClasses.CompetitorDatabase
            {
                uuid = ByteHelper.GuidToCenterUuid(competitorDatabaseRecord.Id),
                type = CompetitorDatabaseTypeToCenterType(competitorDatabaseRecord.Type),
                name = competitorDatabaseRecord.Name,
                lastModification = TimeHelper.GetUtcUnixTimeFromDateTimeAsUlong(competitorDatabaseRecord.LastModification),
                filteredByModifiedSince = TimeHelper.GetUtcUnixTimeFromDateTimeAsUlong(competitorRecordsWithChanges.Select(r => r.LastModification).Min()),
                competitorsTotalCount = competitorRecordsCount
            };

            // Only changed competitors are sent, each copied field by field with its timestamp
            // converted by the same time helper.
            updateData.competitors.AddRange(competitorRecordsWithChanges.Select(r => new CenterClasses.Competitor
            {
                uuid = ByteHelper.GuidToCenterUuid(r.Id),
                firstName = r.FirstName,
                lastName = r.FamilyName,
                cardNumber = r.CardNumber,
                personalData = new CenterClasses.PersonalData
                {
                    memberId = r.PersonalData.MemberId,
                    sex = r.PersonalData.Sex,
                    yearOfBirth = r.PersonalData.YearOfBirth,
                    city = r.PersonalData.City,
                    organisation = r.PersonalData.Organisation,
                },
                lastModification = TimeHelper.GetUtcUnixTimeFromDateTimeAsUlong(r.LastModification)
            }));

            return updateData;
        }

        /// <summary>
        /// Shared by the download and each per-database upload, so the two never modify local
        /// competitor data at the same time.
        /// </summary>
        private static object _updateInProgressLock = new object();

        private static void OnUpdateCompleted()
        {
            UpdateCompleted?.Invoke(null, null);
        }
    }
}
