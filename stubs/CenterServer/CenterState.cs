// Stands in for the online Center: the accounts, events, files, results and competitor databases
// that the Center holds for the app. Everything lives in memory, seeded from CenterSeed/seed.json.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MiniReader.Entities.Center;

namespace CenterServer
{
    internal class CenterState
    {
        public const int ACCESS_TOKEN_LIFETIME_SECONDS = 3600;
        public const string EVENT_TYPE_UNDEFINED = EventGetResponseInfo.EVENT_TYPE_OTHER;

        public readonly object Lock = new object();
        public VersionsGetResponse Versions { get; private set; }
        public List<User> Users { get; private set; }
        public List<CenterEvent> Events { get; private set; } = new List<CenterEvent>();
        public List<CompetitorDatabase> CompetitorDatabases { get; private set; } = new List<CompetitorDatabase>();
        public Dictionary<(int UserId, string Path), StoredFile> UserFiles { get; } = new Dictionary<(int, string), StoredFile>();

        private readonly Dictionary<string, (int UserId, DateTime Expires)> _accessTokens = new Dictionary<string, (int, DateTime)>();
        private readonly Dictionary<string, int> _refreshTokens = new Dictionary<string, int>();

        public static CenterState Load(string seedFolder)
        {
            var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
            var seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(Path.Combine(seedFolder, "seed.json")), options);
            var state = new CenterState() { Versions = seed.Versions, Users = seed.Users };
            foreach (var user in state.Users)
            {
                user.Account.apiKey = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            }
            foreach (var seedEvent in seed.Events)
            {
                var centerEvent = state.AddEvent(seedEvent.OwnerId, seedEvent);
                if (seedEvent.FilesFolder != null)
                {
                    centerEvent.AddFolder(Path.Combine(seedFolder, seedEvent.FilesFolder), seedEvent.FilesFolder);
                }
            }
            foreach (var database in seed.CompetitorDatabases)
            {
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                database.LastModification = now;
                foreach (var competitor in database.Competitors)
                {
                    database.Stored[competitor.Uuid] = competitor.ToMessage(now);
                }
                state.CompetitorDatabases.Add(database);
            }
            return state;
        }

        #region accounts and tokens

        public User FindUser(int userId) => Users.FirstOrDefault(u => u.Account.id == userId);

        /// <summary>
        /// Null when the login is unknown or the password is wrong.
        /// </summary>
        public OAuthResponse GrantPassword(string login, string password)
        {
            var user = Users.FirstOrDefault(u => string.Equals(u.Account.login, login, StringComparison.OrdinalIgnoreCase));
            return user != null && user.Password == password ? IssueTokens(user.Account.id, null) : null;
        }

        /// <summary>
        /// Refresh tokens stay valid until the server stops; a new access token is issued each time.
        /// </summary>
        public OAuthResponse GrantRefreshToken(string refreshToken)
        {
            return refreshToken != null && _refreshTokens.TryGetValue(refreshToken, out int userId) ? IssueTokens(userId, refreshToken) : null;
        }

        public int? UserOfAccessToken(string accessToken)
        {
            if (accessToken != null && _accessTokens.TryGetValue(accessToken, out var token) && token.Expires > DateTime.UtcNow)
            {
                return token.UserId;
            }
            return null;
        }

        private OAuthResponse IssueTokens(int userId, string refreshToken)
        {
            string accessToken = NewToken();
            _accessTokens[accessToken] = (userId, DateTime.UtcNow.AddSeconds(ACCESS_TOKEN_LIFETIME_SECONDS));
            if (refreshToken == null)
            {
                refreshToken = NewToken();
                _refreshTokens[refreshToken] = userId;
            }
            return new OAuthResponse()
            {
                access_token = accessToken,
                token_type = "Bearer",
                refresh_token = refreshToken,
                expires_in = ACCESS_TOKEN_LIFETIME_SECONDS,
                scope = "account events files competitor-databases",
            };
        }

        private static string NewToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        #endregion

        #region events

        public CenterEvent AddEvent(int ownerId, EventPostRequest request)
        {
            var centerEvent = new CenterEvent()
            {
                Id = request is SeedEvent seedEvent ? seedEvent.Id : Events.Select(e => e.Id).DefaultIfEmpty(1000).Max() + 1,
                OwnerId = ownerId,
                Guid = Guid.NewGuid().ToString(),
                Created = DateTime.UtcNow,
                LinkedWithApp = request.linkedWithApp,
                IsPublic = request.isPublic,
                PublishResults = request.publishResults,
                EventType = request.eventType ?? EVENT_TYPE_UNDEFINED,
                OrganisationId = request.organisationId ?? FindUser(ownerId)?.Account.organisations?.FirstOrDefault()?.id ?? 0,
            };
            centerEvent.Update(request.name, request.timezone, request.startDate, request.endDate);
            Events.Add(centerEvent);
            return centerEvent;
        }

        public EventGetResponseInfo Describe(CenterEvent centerEvent)
        {
            return new EventGetResponseInfo()
            {
                id = centerEvent.Id,
                name = centerEvent.Name,
                startDate = centerEvent.StartDate,
                endDate = centerEvent.EndDate,
                slug = centerEvent.Slug,
                eventType = centerEvent.EventType,
                timezone = centerEvent.Timezone,
                ownerId = centerEvent.OwnerId,
                organisationId = centerEvent.OrganisationId,
                guid = centerEvent.Guid,
                isPublic = centerEvent.IsPublic,
                publishResults = centerEvent.PublishResults,
                publishCourses = centerEvent.PublishCourses,
                hasPublishedResults = centerEvent.PublishResults && centerEvent.PublishedResults != null,
                hasPublishedCourses = centerEvent.PublishCourses && centerEvent.Files.Keys.Any(name => name.EndsWith(".xml")),
                linkedWithApp = centerEvent.LinkedWithApp,
                shortUrl = centerEvent.ShortUrl,
                info = new EventGetResponseInfo.Info()
                {
                    owner = new EventGetResponseInfo.Owner() { id = centerEvent.OwnerId, login = FindUser(centerEvent.OwnerId)?.Account.login },
                },
            };
        }

        public PublicationStatusGetResponse PublicationStatus(CenterEvent centerEvent)
        {
            return new PublicationStatusGetResponse()
            {
                latest = new PublicationStatusGetResponse.StatusInformation() { revision = centerEvent.LatestRevision, isValid = centerEvent.LatestIsValid },
                published = new PublicationStatusGetResponse.StatusInformation() { revision = centerEvent.PublishedRevision, isValid = centerEvent.PublishedResults != null },
            };
        }

        #endregion

        /// <summary>
        /// Only a test's own call gives a subscription: no route, setting or seed value does.
        /// </summary>
        public void GiveSubscription(int userId, bool onlineResults)
        {
            var account = FindUser(userId).Account;
            account.trialSubscriptionAvailable = false;
            account.subscription = new AccountGetResponse.Subscription()
            {
                subscriptionType = new AccountGetResponse.Subscription.SubscriptionType()
                {
                    id = 1,
                    name = "test",
                    prettyName = "Test subscription",
                    period = 12,
                    featuresMaximumAthletes = 500,
                    featuresOnlineResults = onlineResults,
                },
                startDate = DateTime.UtcNow.Date,
                endDate = DateTime.UtcNow.Date.AddYears(1),
                activated = true,
                active = true,
            };
        }

        /// <summary>
        /// Takes back what GiveSubscription gave: the user is unpaid again, as seeded.
        /// </summary>
        public void TakeSubscription(int userId)
        {
            var account = FindUser(userId).Account;
            account.trialSubscriptionAvailable = true;
            account.subscription = null;
        }

        #region stored data

        public class User
        {
            public string Password { get; set; }
            public AccountGetResponse Account { get; set; }
        }

        public class CenterEvent
        {
            public int Id { get; set; }
            public int OwnerId { get; set; }
            public string Guid { get; set; }
            public DateTime Created { get; set; }
            public string Name { get; private set; }
            public string Slug { get; private set; }
            public string Timezone { get; private set; }
            public DateTime StartDate { get; private set; }
            public DateTime EndDate { get; private set; }
            public string EventType { get; set; }
            public int OrganisationId { get; set; }
            public string LinkedWithApp { get; set; }
            public bool IsPublic { get; set; }
            public bool PublishResults { get; set; }
            public bool PublishCourses { get; set; }
            public Dictionary<string, StoredFile> Files { get; } = new Dictionary<string, StoredFile>();

            public int? LatestRevision { get; private set; }
            public bool LatestIsValid { get; private set; }
            public byte[] LatestResults { get; private set; }
            public int? PublishedRevision { get; private set; }
            public center.Results PublishedResults { get; private set; }
            public string ShortCode { get; private set; }
            public string ShortUrl { get; private set; }

            public void Update(string name, string timezone, DateTime startDate, DateTime endDate)
            {
                Name = name;
                Slug = new string(name.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray()).Trim('-');
                Timezone = timezone;
                // Events are kept by day, written without a time zone offset.
                StartDate = DateTime.SpecifyKind(startDate.Date, DateTimeKind.Unspecified);
                EndDate = DateTime.SpecifyKind((endDate < startDate ? startDate : endDate).Date, DateTimeKind.Unspecified);
            }

            /// <summary>
            /// Each upload is a new revision; it is valid when it parses as results of the known
            /// file format, and it is published at once while results publication is on.
            /// </summary>
            public void AddResults(byte[] data, string origin)
            {
                LatestRevision = (LatestRevision ?? 0) + 1;
                LatestResults = data;
                LatestIsValid = ParseResults(data) != null;
                PublishLatestResultsIfWanted(origin);
            }

            public void PublishLatestResultsIfWanted(string origin)
            {
                if (!PublishResults || !LatestIsValid)
                {
                    return;
                }
                PublishedRevision = LatestRevision;
                PublishedResults = ParseResults(LatestResults);
                if (ShortCode == null)
                {
                    ShortCode = Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant();
                    ShortUrl = origin + "/r/" + ShortCode;
                }
            }

            private static center.Results ParseResults(byte[] data)
            {
                try
                {
                    var results = ProtoBuf.Serializer.Deserialize<center.Results>(new MemoryStream(data));
                    return results.fileFormat == 1 && results.eventDefinition?.eventInfo != null ? results : null;
                }
                catch (ProtoBuf.ProtoException)
                {
                    return null;
                }
            }

            /// <summary>
            /// Files of the folder become the event's files under the prefix; each subfolder
            /// becomes one zip file, and index.json lists every file with its revision.
            /// </summary>
            public void AddFolder(string folder, string prefix)
            {
                foreach (var file in Directory.GetFiles(folder))
                {
                    Files[prefix + "/" + Path.GetFileName(file)] = new StoredFile(File.ReadAllBytes(file));
                }
                foreach (var subfolder in Directory.GetDirectories(folder))
                {
                    using (var zipData = new MemoryStream())
                    {
                        using (var zip = new ZipArchive(zipData, ZipArchiveMode.Create))
                        {
                            foreach (var file in Directory.GetFiles(subfolder).OrderBy(f => f))
                            {
                                zip.CreateEntryFromFile(file, Path.GetFileName(file));
                            }
                        }
                        Files[prefix + "/" + Path.GetFileName(subfolder) + ".zip"] = new StoredFile(zipData.ToArray());
                    }
                }
                var index = Files.Where(f => f.Key.StartsWith(prefix + "/")).ToDictionary(f => f.Key.Substring(prefix.Length + 1), f => new { revisionId = f.Value.RevisionId });
                Files[prefix + "/index.json"] = new StoredFile(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(index)));
            }
        }

        public class StoredFile
        {
            public StoredFile(byte[] content)
            {
                Content = content;
                Modified = DateTime.UtcNow;
                Md5 = Convert.ToHexString(MD5.HashData(content)).ToLowerInvariant();
                RevisionId = Md5.Substring(0, 16);
            }

            public byte[] Content { get; }
            public DateTime Modified { get; }
            public string Md5 { get; }
            public string RevisionId { get; }

            public EventFilesGetResponse Describe(string name, bool withContent)
            {
                return new EventFilesGetResponse()
                {
                    name = name,
                    revisionId = RevisionId,
                    source = "upload",
                    contentType = ContentTypeOf(name),
                    contentLength = Content.Length.ToString(),
                    content = withContent ? Content : null,
                    modificationDateTime = Modified,
                    uploadDateTime = Modified,
                    md5 = Md5,
                    versionHash = RevisionId,
                };
            }

            public FilePutResponse DescribeUpload(string name)
            {
                return new FilePutResponse()
                {
                    name = name,
                    contentType = ContentTypeOf(name),
                    contentLength = Content.Length,
                    revisionId = RevisionId,
                    source = "upload",
                    modificationDateTime = Modified.ToString("o"),
                    uploadDateTime = Modified,
                    md5 = Md5,
                    versionHash = RevisionId,
                };
            }

            public static string ContentTypeOf(string name)
            {
                switch (Path.GetExtension(name).ToLowerInvariant())
                {
                    case ".json": return "application/json";
                    case ".xml": return "application/xml";
                    case ".png": return "image/png";
                    case ".zip": return "application/zip";
                    case ".txt": return "text/plain";
                    default: return "application/octet-stream";
                }
            }
        }

        public class CompetitorDatabase
        {
            public Guid Uuid { get; set; }
            public int OwnerId { get; set; }
            public string Name { get; set; }
            public string Type { get; set; }
            public SeedCompetitor[] Competitors { get; set; }
            public long LastModification { get; set; }
            public Dictionary<Guid, center.Competitor> Stored { get; } = new Dictionary<Guid, center.Competitor>();
            public Dictionary<Guid, long> Deleted { get; } = new Dictionary<Guid, long>();

            /// <summary>
            /// Times are Unix seconds. With modifiedSince only the competitors changed or deleted
            /// since then are given.
            /// </summary>
            public center.CompetitorDatabase ToMessage(long? modifiedSince)
            {
                var message = new center.CompetitorDatabase()
                {
                    uuid = Uuid.ToByteArray(bigEndian: true),
                    type = Type,
                    name = Name,
                    competitorsTotalCount = Stored.Count,
                    filteredByModifiedSince = (ulong)(modifiedSince ?? 0),
                    lastModification = (ulong)LastModification,
                };
                message.competitors.AddRange(Stored.Values.Where(c => modifiedSince == null || (long)c.lastModification >= modifiedSince));
                if (modifiedSince != null)
                {
                    message.deletedUuids.AddRange(Deleted.Where(d => d.Value >= modifiedSince).Select(d => d.Key.ToByteArray(bigEndian: true)));
                }
                return message;
            }

            /// <summary>
            /// Stores the sent competitors and deletions, stamped with the server's time so that
            /// every other device gets them with its next delta.
            /// </summary>
            public void Apply(center.CompetitorDatabase update)
            {
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                foreach (var competitor in update.competitors)
                {
                    var uuid = new Guid(competitor.uuid, bigEndian: true);
                    competitor.lastModification = (ulong)now;
                    Stored[uuid] = competitor;
                    Deleted.Remove(uuid);
                }
                foreach (var deletedUuid in update.deletedUuids.Select(u => new Guid(u, bigEndian: true)))
                {
                    Stored.Remove(deletedUuid);
                    Deleted[deletedUuid] = now;
                }
                LastModification = now;
            }
        }

        public class SeedCompetitor
        {
            public Guid Uuid { get; set; }
            public string CardNumber { get; set; }
            public string FirstName { get; set; }
            public string LastName { get; set; }
            public center.PersonalData PersonalData { get; set; }

            public center.Competitor ToMessage(long lastModification) => new center.Competitor()
            {
                uuid = Uuid.ToByteArray(bigEndian: true),
                cardNumber = CardNumber,
                firstName = FirstName,
                lastName = LastName,
                personalData = PersonalData ?? new center.PersonalData(),
                lastModification = (ulong)lastModification,
            };
        }

        public class SeedEvent : EventPostRequest
        {
            public int Id { get; set; }
            public int OwnerId { get; set; }
            public string FilesFolder { get; set; }
        }

        private class Seed
        {
            public VersionsGetResponse Versions { get; set; }
            public List<User> Users { get; set; }
            public List<SeedEvent> Events { get; set; }
            public List<CompetitorDatabase> CompetitorDatabases { get; set; }
        }

        #endregion
    }
}
